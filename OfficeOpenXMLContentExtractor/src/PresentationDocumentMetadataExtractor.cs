/*
 * Opens a presentation package read-only and serves its property parts to the MetadataExtractor
 * base. The constructor records in mElapsedTimePackageOpen how long the open took. Each getter
 * casts package back to a PresentationDocument and returns the extended, custom or core
 * properties, or null when that part or its root is missing. Custom XML parts come from the
 * presentation part's relationships.
 */
using DocumentFormat.OpenXml.Packaging;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Collections.Generic;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// This is a .net class that extracts the metadata of a presentation (.pptx / .pptm) document.
    /// </summary>
    class PresentationDocumentMetadataExtractor : MetadataExtractor
    {

        /// <summary>
        /// Constructor for instantiating the MetadataExtractor.
        /// </summary>
        /// <param name="pluginContext">PluginContext</param>
        /// <param name="inputStream">Input stream containing a presentation document.</param>
        public PresentationDocumentMetadataExtractor(PluginContext pluginContext, Stream inputStream)
            : base(pluginContext)
        {
            // Times only the package open, not the base constructor.
            var packageStopwatch = Stopwatch.StartNew();
            package = PresentationDocument.Open(inputStream, false);
            packageStopwatch.Stop();
            mElapsedTimePackageOpen = packageStopwatch.ElapsedMilliseconds;
        }

        protected override DocumentFormat.OpenXml.ExtendedProperties.Properties GetExtendedProperties()
        {
            PresentationDocument presentationDocument = package as PresentationDocument;
            // Both the part and its loaded root must exist; otherwise null is returned.
            if (presentationDocument.ExtendedFilePropertiesPart != null && presentationDocument.ExtendedFilePropertiesPart.Properties != null)
            {
                return presentationDocument.ExtendedFilePropertiesPart.Properties;
            }
            return null;
        }

        protected override DocumentFormat.OpenXml.CustomProperties.Properties GetCustomProperties()
        {
            PresentationDocument presentationDocument = package as PresentationDocument;
            if (presentationDocument.CustomFilePropertiesPart != null && presentationDocument.CustomFilePropertiesPart.Properties != null)
            {
                return presentationDocument.CustomFilePropertiesPart.Properties;
            }
            return null;
        }

        protected override IEnumerable<CustomXmlPart> GetCustomXMLParts()
        {
            // Custom XML parts are taken from the relationships of the presentation part, not of
            // the package.
            return (package as PresentationDocument).PresentationPart.CustomXmlParts;
        }

        protected override PackageProperties GetCoreProperties()
        {
            PresentationDocument presentationDocument = package as PresentationDocument;
            if (presentationDocument.PackageProperties != null)
            {
                return presentationDocument.PackageProperties;
            }
            return null;
        }
    }
}
