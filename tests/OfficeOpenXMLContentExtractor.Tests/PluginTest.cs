/*
 * Base class for the plug-in tests, built on xUnit's one instance per test: the constructor
 * initializes a fresh PluginHost with default settings, and Dispose releases it after the test.
 * Package writes a zip holding a content types part, a root relationships part when the caller
 * gives none, and the given parts, then rewinds the stream. Detect, Text and Metadata assert
 * Success at each step, so a test can use their results directly. Text and Metadata detect first,
 * then pass that same stream on to the extraction call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using OfficeOpenXMLContentExtractor.Example;
using OfficeOpenXMLContentExtractor.ManagedSPI;
using Xunit;

namespace OfficeOpenXMLContentExtractor.Tests
{
    /// <summary>
    /// Runs the plug-in through its entry points, as the example host binds them, on packages
    /// built from raw parts.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        public const string WordMain = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
        public const string ExcelMain = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml";
        public const string PowerPointMain = "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml";
        /// <summary>
        /// Prefix that Rels puts before any relationship type without a colon, so "slide" becomes
        /// the full officeDocument slide relationship type.
        /// </summary>
        public const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        /// <summary>
        /// Every text option is switched on; Text uses these whenever no options are passed.
        /// </summary>
        public static readonly TextExtractionOptions AllText = new TextExtractionOptions
        {
            m_ExtractTrackedChanges = true, m_ExtractHeaders = true, m_ExtractFooters = true,
            m_ExtractComments = true, m_ExtractGlossary = true, m_ExtractNotes = true
        };

        /// <summary>
        /// Each test instance has its own host, created before the constructor body runs Initialize
        /// on it.
        /// </summary>
        protected readonly PluginHost Host = new PluginHost();

        protected PluginTest()
        {
            // Default settings for every test; a test that needs other ones calls Initialize
            // again.
            Initialize(Configuration());
        }

        /// <summary>
        /// Streams and skip default to empty, and images to one comma-separated list of hex bytes;
        /// the heap threshold is always 200, and a timeout of 0 means no limit.
        /// </summary>
        public static PluginConfiguration Configuration(string timeout = "0", string encoding = "UTF-8", string streams = "", string skip = "", string images = "89,50,4E,47") =>
            new PluginConfiguration
            {
                m_streamConfiguration = streams, m_skipSubFilesWithSignatures = skip, m_imageSignatures = images,
                m_timeout = timeout, m_heapThreshold = "200", m_outputEncoding = encoding
            };

        protected void Initialize(PluginConfiguration configuration, ImageExtractionOptions images = default) =>
            Host.Initialize(AllText, images, configuration);

        /// <summary>
        /// A package of the given parts: each a name, a content type (null for .rels and .xml
        /// parts) and the content (a string or bytes). Without a "_rels/.rels" part, the first
        /// part is the main part.
        /// </summary>
        public static MemoryStream Package(params (string Name, string ContentType, object Content)[] parts)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed, and disposing is
            // what writes the finished zip into it.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                // Only parts with a content type get an Override; parts given null fall back to
                // the rels and xml Defaults.
                string overrides = string.Concat(parts.Where(p => p.ContentType != null)
                    .Select(p => $"<Override PartName=\"/{p.Name}\" ContentType=\"{p.ContentType}\"/>"));
                Add(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" + overrides + "</Types>");
                // Checked before the parts are written so that a caller's own root relationships
                // never appear twice; with no parts at all, parts[0] throws.
                if (!parts.Any(p => p.Name == "_rels/.rels"))
                {
                    Add(zip, "_rels/.rels", Rels(("rId1", "officeDocument", "/" + parts[0].Name)));
                }
                foreach (var part in parts)
                {
                    Add(zip, part.Name, part.Content);
                }
            }
            // Rewound so that the plug-in reads the package from its start.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// A relationships part: (id, type, target), a type without a scheme being one of the
        /// officeDocument relationships.
        /// </summary>
        public static string Rels(params (string Id, string Type, string Target)[] relationships) =>
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            string.Concat(relationships.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"{(r.Type.Contains(':') ? r.Type : Relationships + r.Type)}\" Target=\"{r.Target}\"/>")) +
            "</Relationships>";

        private static void Add(ZipArchive zip, string name, object content)
        {
            using var entry = zip.CreateEntry(name).Open();
            // Byte arrays are written unchanged and strings as UTF-8; any other content type fails
            // the cast, and null fails in GetBytes.
            byte[] bytes = content as byte[] ?? System.Text.Encoding.UTF8.GetBytes((string)content);
            entry.Write(bytes, 0, bytes.Length);
        }

        protected DocumentType Detect(Stream document)
        {
            // DetectType's code must be Success, and the detected type is returned for the
            // extraction calls.
            Assert.Equal("Success", PluginHost.CodeName(Host.DetectType(document, out DocumentType docType)));
            return docType;
        }

        protected string Text(Stream document, TextExtractionOptions? options = null)
        {
            // A null options argument falls back to AllText.
            int result = Host.ExtractText(Detect(document), options ?? AllText, document, out string text);
            Assert.Equal("Success", PluginHost.CodeName(result));
            return text;
        }

        protected Dictionary<string, string> Metadata(Stream document)
        {
            int result = Host.ExtractMetadata(Detect(document), document, out var metadata);
            Assert.Equal("Success", PluginHost.CodeName(result));
            // The map is freed once the call succeeds, and the tests only read from the returned
            // dictionary after that.
            Assert.Equal("Success", PluginHost.CodeName(Host.FreeMetadata()));
            return metadata;
        }

        public void Dispose()
        {
            // xUnit calls this after each test, so every host is released before the next test
            // creates its own.
            Host.Dispose();
        }
    }
}
