/*
 * Checks the plug-in's entry points on packages that PluginTest builds from raw parts. DetectType
 * names a package by the content type of its main part, and ExtractMetadata merges core, app and
 * custom properties with document management fields from a custom XML part. The error tests expect
 * named codes for a context replaced by another host's Initialize, for a document type the plug-in
 * does not handle, and for a read that runs past the timeout. Every test starts from the Host that
 * the base constructor initialized, and a test that re-initializes with other settings must
 * restore the defaults before it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OfficeOpenXMLContentExtractor.Example;
using OfficeOpenXMLContentExtractor.ManagedSPI;
using Xunit;

namespace OfficeOpenXMLContentExtractor.Tests
{
    public class EntryPointTests : PluginTest
    {
        /// <summary>
        /// The smallest Word main part used here, with one paragraph whose only run holds the text
        /// Body.
        /// </summary>
        private const string Body = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Body</w:t></w:r></w:p></w:body></w:document>";

        /// <summary>
        /// The main part always comes first, so when no extra part is named _rels/.rels, Package
        /// adds a root relationship that points at /word/document.xml.
        /// </summary>
        private static MemoryStream Docx(params (string, string, object)[] extraParts) =>
            Package(new[] { ("word/document.xml", WordMain, (object)Body) }.Concat(extraParts).ToArray());

        /// <summary>
        /// Each row pairs a main part with its content type; the same part name with a
        /// macro-enabled type gives a different name, and every package counts as a container.
        /// </summary>
        [Theory]
        [InlineData("word/document.xml", WordMain, "OfficeOpenXMLWordprocessingML")]
        [InlineData("xl/workbook.xml", ExcelMain, "OfficeOpenXMLSpreadsheetML")]
        [InlineData("ppt/presentation.xml", PowerPointMain, "OfficeOpenXMLPresentationML")]
        [InlineData("word/document.xml", "application/vnd.ms-word.document.macroEnabled.main+xml", "OfficeOpenXMLMacroWordprocessingML")]
        [InlineData("xl/workbook.xml", "application/vnd.ms-excel.sheet.macroEnabled.main+xml", "OfficeOpenXMLMacroSpreadsheetML")]
        public void DetectTypeNamesThePackageByItsMainPart(string mainPart, string contentType, string expected)
        {
            DocumentType docType = Detect(Package((mainPart, contentType, "<root/>")));
            Assert.Equal(expected, docType.m_documentType);
            Assert.Equal(1, docType.m_isContainer);
        }

        [Fact]
        public void DetectTypeGivesNoSupportedTypeForOtherFiles()
        {
            // A main part typed application/xml still detects as Success, but with no type name;
            // the null coalescing accepts either null or an empty string.
            Assert.Equal("", Detect(Package(("word/document.xml", "application/xml", "<root/>"))).m_documentType ?? "");
            // Plain bytes that are not a zip archive, so DetectType must fail with a code other
            // than Success.
            var text = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("plain text"));
            Assert.NotEqual("Success", PluginHost.CodeName(Host.DetectType(text, out _)));
        }

        [Fact]
        public void MetadataOfADocumentHoldsCoreAppCustomAndDocumentManagementProperties()
        {
            // The extra root relationships replace the one Package would add, and they reach core,
            // app and custom properties, while the custom XML item is reached through the document
            // part's own relationships, with a target relative to word/.
            var metadata = Metadata(Docx(
                ("_rels/.rels", null, Rels(("rId1", "officeDocument", "/word/document.xml"),
                    ("rId2", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "/docProps/core.xml"),
                    ("rId3", "extended-properties", "/docProps/app.xml"), ("rId4", "custom-properties", "/docProps/custom.xml"))),
                ("docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml",
                    "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>Plan</dc:title><dc:creator>Alice</dc:creator></cp:coreProperties>"),
                ("docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml",
                    "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Application>Writer</Application><Pages>3</Pages></Properties>"),
                ("docProps/custom.xml", "application/vnd.openxmlformats-officedocument.custom-properties+xml",
                    "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">" +
                    "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"2\" name=\"rightswatchmark\"><vt:lpwstr>Secret</vt:lpwstr></property>" +
                    "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"3\" name=\"Project\"><vt:lpwstr>Apollo</vt:lpwstr></property></Properties>"),
                ("word/_rels/document.xml.rels", null, Rels(("rId9", "customXml", "../customXml/item1.xml"))),
                ("customXml/item1.xml", null, "<p:properties xmlns:p=\"urn:p\"><documentManagement><Owner>Bob</Owner></documentManagement></p:properties>")));

            // Title and Author come from dc:title and dc:creator, AppName and PageCount from
            // Application and Pages in the app part.
            Assert.Equal("Plan", metadata["Title"]);
            Assert.Equal("Alice", metadata["Author"]);
            Assert.Equal("Writer", metadata["AppName"]);
            Assert.Equal("3", metadata["PageCount"]);
            // The custom property named rightswatchmark is reported as ICT_METADATA, and every
            // other custom property keeps its own name, as Project shows.
            Assert.Equal("Secret", metadata["ICT_METADATA"]);
            Assert.Equal("Apollo", metadata["Project"]);
            // Children of documentManagement in the custom XML item appear under their element
            // names.
            Assert.Equal("Bob", metadata["Owner"]);
        }

        [Fact]
        public void MetadataWithoutTheRightsMarkIsNotTagged()
        {
            // With no rightswatchmark property, ICT_METADATA is still present and holds
            // NOT_TAGGED.
            Assert.Equal("NOT_TAGGED", Metadata(Docx())["ICT_METADATA"]);
        }

        [Fact]
        public void AContextHandleFromAnEarlierInitializeIsUnknown()
        {
            using var other = new PluginHost();
            // Initializing a second host replaces the context, so every later call on Host is
            // refused with MissingFile, even after other is disposed.
            other.Initialize(AllText, default, Configuration());
            Assert.Equal("MissingFile", PluginHost.CodeName(Host.DetectType(Docx(), out _)));
            Assert.Equal("MissingFile", PluginHost.CodeName(Host.UpdatePluginConfiguration(default)));
        }

        [Fact]
        public void TextOfAnUnsupportedTypeIsAMismatch()
        {
            var docType = new DocumentType { m_documentType = "PDF" };
            // A type name the plug-in does not handle is refused by both text extraction and
            // StartExtraction.
            Assert.Equal("FileTypeMismatch", PluginHost.CodeName(Host.ExtractText(docType, AllText, Docx(), out _)));
            Assert.Equal("FileTypeMismatch", PluginHost.CodeName(Host.StartExtraction(docType, Docx(), out _, out _)));
        }

        [Fact]
        public void ASlowInputTimesOutAndAnUnparsableTimeoutKeepsThePreviousOne()
        {
            try
            {
                // The timeout becomes 1; "soon" cannot be parsed, so it leaves 1 in place rather
                // than resetting it.
                Initialize(Configuration(timeout: "1"));
                Initialize(Configuration(timeout: "soon"));
                // Every Read on the slow stream waits 50 ms, so detection runs past the timeout of
                // 1.
                Assert.Equal("Timeout", PluginHost.CodeName(Host.DetectType(new SlowStream(Docx()), out _)));
            }
            finally
            {
                // Done in finally because the timeout outlives this test; 0 is the value
                // Configuration gives every other test.
                Initialize(Configuration(timeout: "0"));
            }
            // The same slow input now succeeds, which shows that a timeout of 0 sets no limit.
            Assert.Equal("Success", PluginHost.CodeName(Host.DetectType(new SlowStream(Docx()), out _)));
        }

        /// <summary>
        /// Copies the package and sleeps before each call to either Read overload, whichever one
        /// the reader uses.
        /// </summary>
        private sealed class SlowStream : MemoryStream
        {
            /// <summary>
            /// ToArray copies the whole buffer whatever the source's position is.
            /// </summary>
            public SlowStream(MemoryStream source) : base(source.ToArray()) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                Thread.Sleep(50);
                return base.Read(buffer, offset, count);
            }

            public override int Read(Span<byte> buffer)
            {
                Thread.Sleep(50);
                return base.Read(buffer);
            }
        }
    }
}
