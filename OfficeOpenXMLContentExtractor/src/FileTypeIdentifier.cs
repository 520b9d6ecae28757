using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using OfficeOpenXMLContentExtractor;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace ParsersMDC
{
    /// <summary>
    /// Names the type of an Open XML package from the content type of its main part.
    /// </summary>
    public static class FileTypeIdentifier
    {
        private const string OFFICE_DOCUMENT_RELATIONSHIP_TYPE = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

        /// <summary>
        /// Opens the package read-only and hands it back for the caller to close. A package whose
        /// main part is of no known type leaves the type name empty.
        /// </summary>
        public static void IdentifyFileType(PluginContext pluginContext, Stream inputStream, out DocumentType docType, out Package package)
        {
            docType = new DocumentType();
            package = Package.Open(inputStream, FileMode.Open, FileAccess.Read);

            PackageRelationship relationship = package.GetRelationshipsByType(OFFICE_DOCUMENT_RELATIONSHIP_TYPE).FirstOrDefault();
            if (relationship == null)
            {
                pluginContext.Logger.LogMessage(LogLevel.FINE, "Package has no main document part");
                return;
            }
            Uri mainPartUri = PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri);
            string contentType = package.GetPart(mainPartUri).ContentType;

            if (WordprocessingDocumentType.IsValidMainPartContentType(contentType))
            {
                docType.m_documentType = WordprocessingDocumentType.MainDocumentTypes[WordprocessingDocumentType.MainPartContentTypes[contentType]];
            }
            else if (SpreadsheetDocumentType.IsValidMainPartContentType(contentType))
            {
                docType.m_documentType = SpreadsheetDocumentType.MainDocumentTypes[SpreadsheetDocumentType.MainPartContentTypes[contentType]];
            }
            else if (PresentationDocumentType.IsValidMainPartContentType(contentType))
            {
                docType.m_documentType = PresentationDocumentType.MainDocumentTypes[PresentationDocumentType.MainPartContentTypes[contentType]];
            }
            else
            {
                pluginContext.Logger.LogMessage(LogLevel.FINE, "Unknown main part content type: " + contentType);
                return;
            }
            // These packages hold subfiles (embeddings and media).
            docType.m_isContainer = 1;
        }
    }
}
