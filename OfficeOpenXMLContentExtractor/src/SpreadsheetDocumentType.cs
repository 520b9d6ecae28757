/*
 * Maps the content type of a spreadsheet package's main part to a SpreadsheetDocument kind, and
 * each kind to a document type name. Both dictionaries are built on the first read of their
 * property and reused afterwards. IsValidMainPartContentType checks a content type against the
 * first map's keys. Example:
 * "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml" maps to Workbook,
 * which maps to "OfficeOpenXMLSpreadsheetML".
 */
using System.Collections.Generic;

namespace OfficeOpenXMLContentExtractor
{
    class SpreadsheetDocumentType
    {

        /// <summary>
        /// Type names returned through MainDocumentTypes, one for each SpreadsheetDocument member.
        /// </summary>
        internal const string OFFICE_OPEN_XML_SPREADSHEETML_TYPE = "OfficeOpenXMLSpreadsheetML";
        internal const string OFFICE_OPEN_XML_SPREADSHEETML_TEMPLATE_TYPE = "OfficeOpenXMLSpreadsheetMLTemplate";
        internal const string OFFICE_OPEN_XML_MACRO_ENABLED_SPREADSHEETML_TYPE = "OfficeOpenXMLMacroSpreadsheetML";
        internal const string OFFICE_OPEN_XML_MACRO_ENABLED_SPREADSHEETML_TEMPLATE_TYPE = "OOXMLMacroSpreadsheetMLTemplate";
        internal const string OFFICE_OPEN_XML_SPREADSHEETML_ADDIN_TYPE = "OfficeOpenXMLSpreadsheetAddInML";

        /// <summary>
        /// Kinds of spreadsheet package; each member appears once as a value in
        /// MainPartContentTypes and once as a key in MainDocumentTypes.
        /// </summary>
        public enum SpreadsheetDocument
        {
            Workbook,
            Template,
            MacroEnabledWorkbook,
            MacroEnabledTemplate,
            AddIn
        }

        /// <summary>
        /// Backing fields for the two lazily built maps; each is null until its property is first
        /// read.
        /// </summary>
        static Dictionary<string, SpreadsheetDocument> _validMainPartContentType;

        static Dictionary<SpreadsheetDocument, string> _validMainDocumentType;

        internal static Dictionary<string, SpreadsheetDocument> MainPartContentTypes
        {
            get
            {
                if (_validMainPartContentType == null)
                {
                    _validMainPartContentType = new Dictionary<string, SpreadsheetDocument> {
                        {@"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml", SpreadsheetDocument.Workbook},
                        {@"application/vnd.openxmlformats-officedocument.spreadsheetml.template.main+xml", SpreadsheetDocument.Template},
                        {@"application/vnd.ms-excel.sheet.macroEnabled.main+xml", SpreadsheetDocument.MacroEnabledWorkbook},
                        {@"application/vnd.ms-excel.template.macroEnabled.main+xml", SpreadsheetDocument.MacroEnabledTemplate},
                        {@"application/vnd.ms-excel.addin.macroEnabled.main+xml", SpreadsheetDocument.AddIn}
                    };
                }

                return _validMainPartContentType;
            }
        }

        private static ICollection<string> ValidMainPartContentTypes
        {
            get
            {
                return MainPartContentTypes.Keys;
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive match under the dictionary's default string comparer, so a
        /// content type that differs only in case is rejected. A null argument throws
        /// ArgumentNullException from the key lookup.
        /// </summary>
        internal static bool IsValidMainPartContentType(string contentType)
        {
            return ValidMainPartContentTypes.Contains(contentType);
        }

        internal static Dictionary<SpreadsheetDocument, string> MainDocumentTypes
        {
            get
            {
                if (_validMainDocumentType == null)
                {
                    _validMainDocumentType = new Dictionary<SpreadsheetDocument, string>
                    {
                        {SpreadsheetDocument.Workbook, OFFICE_OPEN_XML_SPREADSHEETML_TYPE},
                        {SpreadsheetDocument.Template, OFFICE_OPEN_XML_SPREADSHEETML_TEMPLATE_TYPE},
                        {SpreadsheetDocument.MacroEnabledWorkbook, OFFICE_OPEN_XML_MACRO_ENABLED_SPREADSHEETML_TYPE},
                        {SpreadsheetDocument.MacroEnabledTemplate, OFFICE_OPEN_XML_MACRO_ENABLED_SPREADSHEETML_TEMPLATE_TYPE},
                        {SpreadsheetDocument.AddIn, OFFICE_OPEN_XML_SPREADSHEETML_ADDIN_TYPE}
                    };
                }
                return _validMainDocumentType;
            }
        }
    }
}
