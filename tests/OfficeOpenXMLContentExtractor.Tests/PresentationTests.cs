/*
 * Builds a small presentation and checks text extraction, metadata and image extraction for it.
 * Deck lists the slides in the opposite order to their file names and gives one slide a table, a
 * picture with alt text and a chart, and when asked it also adds notes and a comment. The expected
 * strings follow the slide list order and end with the section name. The slide show test shows
 * that a different main content type changes the detected name, then gets the single image through
 * a StartExtraction, ExtractSubFile and EndExtraction session.
 */
using System.IO;
using System.Linq;
using OfficeOpenXMLContentExtractor.Example;
using OfficeOpenXMLContentExtractor.ManagedSPI;
using Xunit;

namespace OfficeOpenXMLContentExtractor.Tests
{
    public class PresentationTests : PluginTest
    {
        private const string PresentationML = "application/vnd.openxmlformats-officedocument.presentationml.";
        /// <summary>
        /// Namespace declarations shared by every part: the presentation, drawing, relationship and
        /// chart prefixes.
        /// </summary>
        private const string Ns = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"";

        private static string Para(string text) => $"<a:p><a:r><a:t>{text}</a:t></a:r></a:p>";

        /// <summary>
        /// A part with the given root element and one shape whose text body holds the given
        /// paragraphs; slides and notes both use it.
        /// </summary>
        private static string Shapes(string root, string shapes) =>
            $"<p:{root} {Ns}><p:cSld><p:spTree><p:sp><p:txBody>{shapes}</p:txBody></p:sp></p:spTree></p:cSld></p:{root}>";

        /// <summary>
        /// Two slides, slide2.xml listed first, and a section; slide2 holds a table, alt text and a
        /// chart, and when annotated also notes and a comment.
        /// </summary>
        private static MemoryStream Deck(bool annotated, string mainType = PowerPointMain, params (string, string, object)[] extraParts)
        {
            // The closing spTree tag is replaced so a table frame, a picture and a chart frame
            // follow the shape, and the chart frame points at rId1 of slide2's relationships.
            string slide2 = Shapes("sld", Para("First")).Replace("</p:spTree>",
                "<p:graphicFrame><a:graphic><a:graphicData><a:tbl><a:tr><a:tc><a:txBody>" + Para("A1") + Para("A2") + "</a:txBody></a:tc>" +
                "<a:tc><a:txBody>" + Para("B") + "</a:txBody></a:tc></a:tr></a:tbl></a:graphicData></a:graphic></p:graphicFrame>" +
                "<p:pic><p:nvPicPr><p:cNvPr id=\"3\" name=\"Pic\" descr=\"A cat\" title=\"Pet\"/></p:nvPicPr></p:pic>" +
                "<p:graphicFrame><a:graphic><a:graphicData><c:chart r:id=\"rId1\"/></a:graphicData></a:graphic></p:graphicFrame></p:spTree>");
            // The slide list names rId2 then rId1, and the relationships map rId2 to slide2 and
            // rId1 to slide1, so text follows the list and slide2 comes first.
            var parts = new (string, string, object)[]
            {
                ("ppt/presentation.xml", mainType, $"<p:presentation {Ns} xmlns:p14=\"http://schemas.microsoft.com/office/powerpoint/2010/main\">" +
                    "<p:sldIdLst><p:sldId id=\"256\" r:id=\"rId2\"/><p:sldId id=\"257\" r:id=\"rId1\"/></p:sldIdLst>" +
                    "<p:extLst><p:ext uri=\"{521415D9-36F7-43E2-AB2F-B90AF26B5E84}\"><p14:sectionLst><p14:section name=\"Intro\"/></p14:sectionLst></p:ext></p:extLst></p:presentation>"),
                ("ppt/_rels/presentation.xml.rels", null, Rels(("rId1", "slide", "slides/slide1.xml"), ("rId2", "slide", "slides/slide2.xml"), ("rId3", "commentAuthors", "commentAuthors.xml"))),
                ("ppt/slides/slide1.xml", PresentationML + "slide+xml", Shapes("sld", Para("Second"))),
                ("ppt/slides/slide2.xml", PresentationML + "slide+xml", slide2),
                ("ppt/slides/_rels/slide2.xml.rels", null, Rels(new[] { ("rId1", "chart", "../charts/chart1.xml"),
                    ("rId2", "notesSlide", "../notesSlides/notesSlide1.xml"), ("rId3", "comments", "../comments/comment1.xml") }.Take(annotated ? 3 : 1).ToArray())),
                ("ppt/charts/chart1.xml", "application/vnd.openxmlformats-officedocument.drawingml.chart+xml",
                    $"<c:chartSpace {Ns}><c:chart><c:title><c:tx><c:rich>{Para("Sales")}</c:rich></c:tx></c:title></c:chart></c:chartSpace>"),
                ("ppt/commentAuthors.xml", PresentationML + "commentAuthors+xml", $"<p:cmAuthorLst {Ns}><p:cmAuthor id=\"0\" name=\"Ann\"/></p:cmAuthorLst>"),
            };
            // The notes and comment parts exist only when annotated, matching the relationships
            // kept above.
            if (annotated)
            {
                parts = parts.Concat(new (string, string, object)[]
                {
                    ("ppt/notesSlides/notesSlide1.xml", PresentationML + "notesSlide+xml", Shapes("notes", Para("Note"))),
                    ("ppt/comments/comment1.xml", PresentationML + "comments+xml",
                        $"<p:cmLst {Ns}><p:cm authorId=\"0\" dt=\"2024-05-06T07:08:09\" idx=\"1\"><p:pos x=\"0\" y=\"0\"/><p:text>Check</p:text></p:cm></p:cmLst>"),
                }).ToArray();
            }
            // Extra parts go last; when one is _rels/.rels, Package adds no root relationships of
            // its own.
            return Package(parts.Concat(extraParts).ToArray());
        }

        [Fact]
        public void TextFollowsTheSlideListWithTablesAltTextChartsNotesCommentsAndSections()
        {
            // Traced in order: slide2's paragraph; the table, with the two paragraphs of one cell
            // joined by a space, a tab after each cell and a newline after the row; the picture's
            // descr then title; the chart title; the note; the comment author looked up by
            // authorId, with the comment's dt, then the comment's text; slide1; and the section
            // name last.
            Assert.Equal("First\nA1 A2\tB\t\nA cat Pet\nSales\nNote\nAnn, 2024-05-06T07:08:09\nCheck\nSecond\nIntro\n", Text(Deck(true)));
        }

        [Fact]
        public void NotesAndCommentsAreLeftOutUnlessRequested()
        {
            var options = AllText;
            options.m_ExtractNotes = options.m_ExtractComments = false;
            // Only the note line and the two comment lines drop out; the slides, table, alt text,
            // chart and section stay the same.
            Assert.Equal("First\nA1 A2\tB\t\nA cat Pet\nSales\nSecond\nIntro\n", Text(Deck(true), options));
        }

        [Fact]
        public void MetadataOfAPresentationHoldsCoreAndCustomProperties()
        {
            // Not annotated, and the extra root relationships add core and custom properties to
            // the usual officeDocument one.
            var metadata = Metadata(Deck(false, PowerPointMain,
                ("_rels/.rels", null, Rels(("rId1", "officeDocument", "/ppt/presentation.xml"),
                    ("rId2", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "/docProps/core.xml"), ("rId3", "custom-properties", "/docProps/custom.xml"))),
                ("docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml",
                    "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>Deck</dc:title><dc:creator>Ann</dc:creator></cp:coreProperties>"),
                ("docProps/custom.xml", "application/vnd.openxmlformats-officedocument.custom-properties+xml",
                    "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">" +
                    "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"2\" name=\"Project\"><vt:lpwstr>Apollo</vt:lpwstr></property></Properties>")));

            Assert.Equal(("Deck", "Ann", "Apollo"), (metadata["Title"], metadata["Author"], metadata["Project"]));
        }

        [Fact]
        public void ASlideShowIsNamedAndGivesUpItsImages()
        {
            // Images are switched on before detection, with room for up to five.
            Host.UpdatePluginConfiguration(new ImageExtractionOptions { m_ShouldExtractImages = true, m_MaxNumImagesToExtract = 5 });
            // The slide show main type, plus one image part whose bytes match the default image
            // signature list from Configuration.
            var deck = Deck(false, PresentationML + "slideshow.main+xml", ("ppt/media/image1.png", "image/png", new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
            DocumentType docType = Detect(deck);
            Assert.Equal("OfficeOpenXMLPresentationMLSlideShow", docType.m_documentType);

            Assert.Equal("Success", PluginHost.CodeName(Host.StartExtraction(docType, deck, out long session, out int count)));
            // The image is the only subfile, since the deck holds no embedded objects.
            Assert.Equal(1, count);
            Assert.Equal("Success", PluginHost.CodeName(Host.ExtractSubFile(session, 0, out SubfileInfo info, out _)));
            Assert.Equal(SubFileType.PICTURE, info.m_subfileType);
            Assert.Equal("Success", PluginHost.CodeName(Host.EndExtraction(session)));
        }
    }
}
