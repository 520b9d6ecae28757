/*
 * Recognizes the six PresentationML main part content types (presentation, template and slide
 * show, each with or without macros) and names them. MainPartContentTypes maps a content type to a
 * value of the nested enum, and MainDocumentTypes maps that value to its type name. Both maps are
 * built on first read and then reused. For example,
 * "application/vnd.ms-powerpoint.slideshow.macroEnabled.main+xml" gives MacroEnabledSlideShow,
 * which gives "OOXMLMacroPresentationMLSlideShow".
 */
using System.Collections.Generic;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Maps a presentation main part content type to a document kind, and a document kind to its
    /// canonical type name.
    /// </summary>
    class PresentationDocumentType
    {
        /// <summary>
        /// These are the type names returned by MainDocumentTypes. The macro-enabled template and
        /// slide show names start with OOXML, not OfficeOpenXML, so they cannot be derived from the
        /// others.
        /// </summary>
        internal const string OFFICE_OPEN_XML_PRESENTATIONML_TYPE = "OfficeOpenXMLPresentationML";
        internal const string OFFICE_OPEN_XML_PRESENTATIONML_TEMPLATE_TYPE = "OfficeOpenXMLPresentationMLTemplate";
        internal const string OFFICE_OPEN_XML_PRESENTATIONML_SLIDESHOW_TYPE = "OfficeOpenXMLPresentationMLSlideShow";
        internal const string OFFICE_OPEN_XML_MACRO_ENABLED_PRESENTATIONML_TYPE = "OfficeOpenXMLMacroPresentationML";
        internal const string OFFICE_OPEN_XML_MACRO_ENABLED_PRESENTATIONML_TEMPLATE_TYPE = "OOXMLMacroPresentationMLTemplate";
        internal const string OFFICE_OPEN_XML_MACRO_ENABLED_PRESENTATIONML_SLIDESHOW_TYPE = "OOXMLMacroPresentationMLSlideShow";

        /// <summary>
        /// Inside this class the name PresentationDocument means this enum, not the Open XML SDK
        /// document class.
        /// </summary>
        public enum PresentationDocument
        {
            Presentation,
            Template,
            SlideShow,
            MacroEnabledPresentation,
            MacroEnabledTemplate,
            MacroEnabledSlideShow
        }

        /// <summary>
        /// Built by MainPartContentTypes on its first read and null until then;
        /// _validMainDocumentType is built the same way by MainDocumentTypes.
        /// </summary>
        static Dictionary<string, PresentationDocument> _validMainPartContentType;

        static Dictionary<PresentationDocument, string> _validMainDocumentType;

        internal static Dictionary<string, PresentationDocument> MainPartContentTypes
        {
            get
            {
                if (_validMainPartContentType == null)
                {
                    // Keys are compared with the dictionary's default case-sensitive comparer, so
                    // a content type must match these strings exactly, case included.
                    _validMainPartContentType = new Dictionary<string, PresentationDocument> {
                        {@"application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml", PresentationDocument.Presentation},
                        {@"application/vnd.openxmlformats-officedocument.presentationml.template.main+xml", PresentationDocument.Template},
                        {@"application/vnd.openxmlformats-officedocument.presentationml.slideshow.main+xml", PresentationDocument.SlideShow},
                        {@"application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml", PresentationDocument.MacroEnabledPresentation},
                        {@"application/vnd.ms-powerpoint.template.macroEnabled.main+xml", PresentationDocument.MacroEnabledTemplate},
                        {@"application/vnd.ms-powerpoint.slideshow.macroEnabled.main+xml", PresentationDocument.MacroEnabledSlideShow}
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
        /// True only for one of the six keys. A null content type throws ArgumentNullException from
        /// the dictionary.
        /// </summary>
        internal static bool IsValidMainPartContentType(string contentType)
        {
            return ValidMainPartContentTypes.Contains(contentType);
        }

        internal static Dictionary<PresentationDocument, string> MainDocumentTypes
        {
            get
            {
                // Each enum value has exactly one entry, so any kind taken from
                // MainPartContentTypes finds its name here.
                if (_validMainDocumentType == null)
                {
                    _validMainDocumentType = new Dictionary<PresentationDocument, string>
                    {
                        {PresentationDocument.Presentation, OFFICE_OPEN_XML_PRESENTATIONML_TYPE},
                        {PresentationDocument.Template, OFFICE_OPEN_XML_PRESENTATIONML_TEMPLATE_TYPE},
                        {PresentationDocument.SlideShow, OFFICE_OPEN_XML_PRESENTATIONML_SLIDESHOW_TYPE},
                        {PresentationDocument.MacroEnabledPresentation, OFFICE_OPEN_XML_MACRO_ENABLED_PRESENTATIONML_TYPE},
                        {PresentationDocument.MacroEnabledTemplate, OFFICE_OPEN_XML_MACRO_ENABLED_PRESENTATIONML_TEMPLATE_TYPE},
                        {PresentationDocument.MacroEnabledSlideShow, OFFICE_OPEN_XML_MACRO_ENABLED_PRESENTATIONML_SLIDESHOW_TYPE}
                    };
                }
                return _validMainDocumentType;
            }
        }
    }
}
