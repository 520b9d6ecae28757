/*
 * Picks the text extractor class for a document by checking which of the main-type lists of
 * WordprocessingDocumentType, SpreadsheetDocumentType and PresentationDocumentType holds its type
 * name. Returns null when none matches. An OpenXmlPackageException is logged with its stack trace
 * and rethrown.
 */
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
	public class TextExtractorFactory
	{
		/// <summary>
		/// The checks run word processing, then spreadsheet, then presentation, and the first list
		/// holding the name wins.
		/// </summary>
		public static TextExtractor CreateTextExtractor(PluginContext pluginContext, DocumentType docType, Stream inputStream, Encoding outputEncoding)
		{
			TextExtractor textExtractor = null;
			try
			{
				if (WordprocessingDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType))
				{
					textExtractor = new WordProcessingDocumentExtractor(pluginContext, inputStream, outputEncoding);
				}
				else if (SpreadsheetDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType))
				{
					textExtractor = new SpreadsheetDocumentExtractor(pluginContext, inputStream, outputEncoding);
				}
				else if (PresentationDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType))
				{
					textExtractor = new PresentationDocumentExtractor(pluginContext, inputStream, outputEncoding);
				}
			}
			catch (OpenXmlPackageException e)
			{
				pluginContext.Logger.LogMessage(LogLevel.WARNING, "package is not valid Open XML document" + e.StackTrace, "TextExtractorFactory.cs", 57);
				throw e;
			}

			return textExtractor;
		}
	}
}
