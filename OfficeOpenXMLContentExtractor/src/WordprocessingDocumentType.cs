/*
 * Maps WordprocessingML main-part content types to an internal document kind, and that kind to the
 * canonical type name the extractor reports. A lookup runs in two steps: for example,
 * "application/vnd.ms-word.document.macroEnabled.main+xml" gives MacroEnabledDocument through
 * MainPartContentTypes, and MainDocumentTypes turns that into
 * "OfficeOpenXMLMacroWordprocessingML". Both tables are static and are built on first access, then
 * reused for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace OfficeOpenXMLContentExtractor
{
    class WordprocessingDocumentType
    {
        /// <summary>
        /// The longest of these four names has 37 characters, which fits the 39-character
        /// m_documentType buffer of DocumentType with room for a terminator. The macro-enabled
        /// template name uses the shorter OOXML prefix and has 34 characters.
        /// </summary>
        internal const String OFFICE_OPEN_XML_WORDPROCESSINGML_TYPE = "OfficeOpenXMLWordprocessingML";
        internal const String OFFICE_OPEN_XML_WORDPROCESSINGML_TEMPLATE_TYPE = "OfficeOpenXMLWordprocessingMLTemplate";
        internal const String OFFICE_OPEN_XML_MACRO_ENABLED_WORDPROCESSINGML_TYPE = "OfficeOpenXMLMacroWordprocessingML";
        internal const String OFFICE_OPEN_XML_MACRO_ENABLED_WORDPROCESSINGML_TEMPLATE_TYPE = "OOXMLMacroWordprocessingMLTemplate";

        /// <summary>
        /// Both fields stay null until their property getter first runs. After that they hold the
        /// one shared dictionary.
        /// </summary>
        private static Dictionary<String, WordprocessingDocument> _validMainPartContentType = null;
        private static Dictionary<WordprocessingDocument, String> _validMainDocumentType = null;

        /// <summary>
        /// Inside this class the name WordprocessingDocument means this enum, not the Open XML SDK
        /// package class of the same name.
        /// </summary>
        public enum WordprocessingDocument
        {
            Document,
            Template,
            MacroEnabledDocument,
            MacroEnabledTemplate,
        }

        /// <summary>
        /// Gets the mapping of the valid main part content types to the WordprocessingML Document types.
        /// </summary>
        internal static Dictionary<String, WordprocessingDocument> MainPartContentTypes
        {
            get
            {
                // Lazy creation means the table is built on the first read only.
                if (_validMainPartContentType == null)
                {
                    _validMainPartContentType = new Dictionary<string, WordprocessingDocument>()
                        {
                            { "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", WordprocessingDocument.Document },
                            { "application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml", WordprocessingDocument.Template },
                            { "application/vnd.ms-word.document.macroEnabled.main+xml", WordprocessingDocument.MacroEnabledDocument },
                            { "application/vnd.ms-word.template.macroEnabledTemplate.main+xml", WordprocessingDocument.MacroEnabledTemplate }
                        };
                }
                return _validMainPartContentType;
            }
        }

        /// <summary>
        /// Gets a collection of valid main part content types.
        /// </summary>
        private static ICollection<String> ValidMainPartContentTypes
        {
            get
            {
                // Keys is a live view of the dictionary, so this returns the four content-type
                // strings without copying them.
                return MainPartContentTypes.Keys;
            }
        }

        /// <summary>
        /// Determines whether the specified type is a valid main part content type.
        /// </summary>
        /// <param name="contentType">Content type to verify.</param>
        /// <returns>true if contentType is valid, false otherwise.</returns>
        internal static bool IsValidMainPartContentType(String contentType)
        {
            // The lookup uses the dictionary's default comparer, which is exact and
            // case-sensitive, so a content type that differs in case or has extra parameters
            // returns false. A null contentType throws ArgumentNullException from the key lookup.
            return ValidMainPartContentTypes.Contains(contentType);
        }

        /// <summary>
        /// Gets the mapping of the WordprocessingML Document types to the document canonical type string.
        /// </summary>
        internal static Dictionary<WordprocessingDocument, String> MainDocumentTypes
        {
            get
            {
                if (_validMainDocumentType == null)
                {
                    // Each enum value maps to exactly one constant above, for example Template to
                    // "OfficeOpenXMLWordprocessingMLTemplate".
                    _validMainDocumentType = new Dictionary<WordprocessingDocument, string>()
                        {
                            { WordprocessingDocument.Document, OFFICE_OPEN_XML_WORDPROCESSINGML_TYPE },
                            { WordprocessingDocument.Template, OFFICE_OPEN_XML_WORDPROCESSINGML_TEMPLATE_TYPE },
                            { WordprocessingDocument.MacroEnabledDocument, OFFICE_OPEN_XML_MACRO_ENABLED_WORDPROCESSINGML_TYPE },
                            { WordprocessingDocument.MacroEnabledTemplate, OFFICE_OPEN_XML_MACRO_ENABLED_WORDPROCESSINGML_TEMPLATE_TYPE }
                        };
                }

                return _validMainDocumentType;
            }
        }
    }
}
