/*
 * Opens a WordprocessingML package from a stream and hands its property parts to the base metadata
 * extractor. The constructor opens the package read-only and times the open. The overrides then
 * cast the inherited package back to the SDK's WordprocessingDocument and return the extended,
 * custom and core property sets, or the custom XML parts of the main document part. The three
 * property getters return null when a part or its Properties element is absent, so callers must
 * expect null.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Packaging;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Packaging;

namespace OfficeOpenXMLContentExtractor
{
    class WordProcessingDocumentMetadataExtractor : MetadataExtractor
    {
        public WordProcessingDocumentMetadataExtractor(PluginContext pluginContext, System.IO.Stream inputStream) : base(pluginContext)
        {
            // The stopwatch brackets only the Open call, so the stored milliseconds exclude all
            // later reading of parts.
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            // Passing false opens the package read-only. If Open throws, the constructor fails
            // before mElapsedTimePackageOpen is set.
            this.package = WordprocessingDocument.Open(inputStream, false);
            timer.Stop();
            mElapsedTimePackageOpen = timer.ElapsedMilliseconds;
        }

        protected override DocumentFormat.OpenXml.ExtendedProperties.Properties GetExtendedProperties()
        {
            // Both the part and its parsed Properties root must exist. A document with no
            // extended-properties part yields null here rather than an exception.
            if (((WordprocessingDocument)this.package).ExtendedFilePropertiesPart != null &&
                   ((WordprocessingDocument)this.package).ExtendedFilePropertiesPart.Properties != null)
            {
                return ((WordprocessingDocument)this.package).ExtendedFilePropertiesPart.Properties;
            }

            return null;
        }

        protected override DocumentFormat.OpenXml.CustomProperties.Properties GetCustomProperties()
        {
            if (((WordprocessingDocument)this.package).CustomFilePropertiesPart != null &&
                    ((WordprocessingDocument)this.package).CustomFilePropertiesPart.Properties != null)
            {
                return ((WordprocessingDocument)this.package).CustomFilePropertiesPart.Properties;
            }

            return null;
        }

        protected override System.Collections.Generic.IEnumerable<CustomXmlPart> GetCustomXMLParts()
        {
            // The result comes from the main document part, so custom XML parts attached elsewhere
            // in the package are not included.
            return ((WordprocessingDocument)this.package).MainDocumentPart.CustomXmlParts;
        }

        protected override PackageProperties GetCoreProperties()
        {
            if (((WordprocessingDocument)this.package).PackageProperties != null)
            {
                return ((WordprocessingDocument)this.package).PackageProperties;
            }

            return null;
        }
    }
}
