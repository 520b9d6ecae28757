/*
 * Opens a spreadsheet package read-only and hands its metadata sources to the MetadataExtractor
 * base: extended, custom and core properties, and the workbook's custom XML parts. The package is
 * opened once in the constructor and shared by every getter through the inherited package field.
 */
using DocumentFormat.OpenXml.Packaging;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Collections.Generic;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// This is a .net class that extracts the metadata of a spreadsheet (.xlsx / .xlsm) document.
    /// </summary>
    class SpreadsheetDocumentMetadataExtractor : MetadataExtractor
    {

        /// <summary>
        /// Constructor for instantiating the MetadataExtractor.
        /// </summary>
        /// <param name="pluginContext">PluginContext</param>
        /// <param name="inputStream">Input stream containing a spreadsheet document.</param>
        public SpreadsheetDocumentMetadataExtractor(PluginContext pluginContext, Stream inputStream)
            : base(pluginContext)
        {
            // Only the Open call is timed, and its duration in milliseconds is kept in
            // mElapsedTimePackageOpen.
            var packageStopwatch = Stopwatch.StartNew();
            package = SpreadsheetDocument.Open(inputStream, false);
            packageStopwatch.Stop();
            mElapsedTimePackageOpen = packageStopwatch.ElapsedMilliseconds;
        }

        protected override DocumentFormat.OpenXml.ExtendedProperties.Properties GetExtendedProperties()
        {
            SpreadsheetDocument spreadSheetDocument = package as SpreadsheetDocument;
            // Returns null when the part is missing or has no properties root; GetCustomProperties
            // and GetCoreProperties follow the same null rule.
            if (spreadSheetDocument.ExtendedFilePropertiesPart != null && spreadSheetDocument.ExtendedFilePropertiesPart.Properties != null)
            {
                return spreadSheetDocument.ExtendedFilePropertiesPart.Properties;
            }
            return null;
        }

        protected override DocumentFormat.OpenXml.CustomProperties.Properties GetCustomProperties()
        {
            SpreadsheetDocument spreadSheetDocument = package as SpreadsheetDocument;
            if (spreadSheetDocument.CustomFilePropertiesPart != null && spreadSheetDocument.CustomFilePropertiesPart.Properties != null)
            {
                return spreadSheetDocument.CustomFilePropertiesPart.Properties;
            }
            return null;
        }

        protected override IEnumerable<CustomXmlPart> GetCustomXMLParts()
        {
            // Custom XML parts are taken from the workbook part, not from the package root.
            return (package as SpreadsheetDocument).WorkbookPart.CustomXmlParts;
        }

        protected override PackageProperties GetCoreProperties()
        {
            SpreadsheetDocument spreadSheetDocument = package as SpreadsheetDocument;
            if (spreadSheetDocument.PackageProperties != null)
            {
                return spreadSheetDocument.PackageProperties;
            }
            return null;
        }
    }
}
