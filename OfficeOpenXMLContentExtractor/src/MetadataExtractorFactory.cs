/*
 * Chooses a metadata extractor for an Open XML package by checking the document's type against the
 * Word, spreadsheet and presentation main-document type tables in that order, and builds the first
 * match over the given stream; an invalid package is logged as a warning and rethrown.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
    public class MetadataExtractorFactory
    {
        public static MetadataExtractor CreateMetadataExtractor(PluginContext pluginContext,DocumentType docType, Stream inputStream)
        {
            // Stays null when the type is in none of the three tables, so callers get null rather
            // than an exception.
            MetadataExtractor metaDataExtractor = null;
            try
            {
                // Only the dictionary values are searched, not the keys.
                if (WordprocessingDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType))
                {
                    metaDataExtractor = new WordProcessingDocumentMetadataExtractor(pluginContext, inputStream);                       
                }
            else if (SpreadsheetDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType))
            {
                metaDataExtractor = new SpreadsheetDocumentMetadataExtractor(pluginContext, inputStream);
            }
            else if (PresentationDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType))
            {
                metaDataExtractor = new PresentationDocumentMetadataExtractor(pluginContext, inputStream);
            }
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
            {
                // The stack trace is added to the message before the exception goes back to the
                // caller.
                pluginContext.Logger.LogMessage(LogLevel.WARNING,"package is not valid Open XML document"+e.StackTrace);
                throw e;
            }
            return metaDataExtractor;
        }

    }
}
