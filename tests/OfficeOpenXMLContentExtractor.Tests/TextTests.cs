/*
 * Checks the plain text the plugin extracts from Word and Excel packages built in memory, by
 * comparing it with exact expected strings. The helpers build each package as a list of parts.
 * Related adds a relationships part for an owner, and its ids rId1, rId2, ... follow the order of
 * the given parts. Docx and Xlsx put the main document or workbook part in front, and Package
 * turns the list into a stream. The tests read the result with Text, sometimes with one AllText
 * option turned off or another output encoding, and one test calls the host directly with a byte
 * limit.
 */
using System.IO;
using System.Linq;
using OfficeOpenXMLContentExtractor.Example;
using OfficeOpenXMLContentExtractor.ManagedSPI;
using Xunit;

namespace OfficeOpenXMLContentExtractor.Tests
{
    public class TextTests : PluginTest
    {
        /// <summary>
        /// Prefix of every content type built here. Related appends the caller's suffix and "+xml",
        /// so the suffix "wordprocessingml.header" becomes a full header content type ending in
        /// "+xml".
        /// </summary>
        private const string Ox = "application/vnd.openxmlformats-officedocument.";
        private const string R = "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        /// <summary>
        /// Namespace declarations pasted into root elements. The relationships namespace is
        /// included so that r:id and r:dm attributes resolve.
        /// </summary>
        private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " + R;
        /// <summary>
        /// SpreadsheetML uses a default namespace, so workbook, sheet and styles elements carry no
        /// prefix.
        /// </summary>
        private const string S = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" " + R;
        /// <summary>
        /// Names the one sheet Data and points it at rId1, which Xlsx gives to the worksheet part.
        /// The header code &amp;A and the defined name's reference both use this name.
        /// </summary>
        private const string Sheets = "<sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId1\"/></sheets>";

        /// <summary>
        /// One paragraph with a single run. The text is inserted unescaped, so it must not contain
        /// markup characters.
        /// </summary>
        private static string P(string text) => $"<w:p><w:r><w:t>{text}</w:t></w:r></w:p>";

        // The parts related to the owner and its relationships part, the ids being rId1, rId2, ...
        // in order: each part a relationship type, a name, a content type after Ox and the content.
        private static (string, string, object)[] Related(string owner, params (string Type, string Name, string ContentType, string Content)[] parts) =>
            parts.Select(p => (p.Name, Ox + p.ContentType + "+xml", (object)p.Content))
                .Prepend((owner.Insert(owner.LastIndexOf('/') + 1, "_rels/") + ".rels", null, Rels(parts.Select((p, i) => ("rId" + (i + 1), p.Type, "/" + p.Name)).ToArray())))
                .ToArray();

        /// <summary>
        /// Puts the main document part first, then its relationships part and the given parts, so
        /// the first given part gets rId1. Related turns the owner word/document.xml into the
        /// relationships path word/_rels/document.xml.rels.
        /// </summary>
        private static MemoryStream Docx(string body, params (string, string, string, string)[] parts) =>
            Package(Related("word/document.xml", parts).Prepend(("word/document.xml", WordMain, $"<w:document {W}><w:body>{body}</w:body></w:document>")).ToArray());

        /// <summary>
        /// The part name follows the relationship type, so WordPart("header", "hdr", ...) gives
        /// word/header.xml with the suffix wordprocessingml.header and the root w:hdr. The
        /// contentType argument overrides the suffix where it differs from the type, as it does for
        /// the glossary.
        /// </summary>
        private static (string, string, string, string) WordPart(string type, string root, string content, string contentType = null) =>
            (type, $"word/{type}.xml", "wordprocessingml." + (contentType ?? type), $"<w:{root} {W}>{content}</w:{root}>");

        // A workbook whose first relationship (rId1) is the sheet Data, then the given parts.
        private static MemoryStream Xlsx(string workbook, string sheet, (string, string, string, string)[] parts, params (string, string, object)[] more) =>
            Package(Related("xl/workbook.xml", parts.Prepend(("worksheet", "xl/sheet1.xml", "spreadsheetml.worksheet", $"<worksheet {S}>{sheet}</worksheet>")).ToArray())
                .Prepend(("xl/workbook.xml", ExcelMain, $"<workbook {S}>{workbook}</workbook>")).Concat(more).ToArray());

        [Fact]
        public void WordBodyGivesParagraphsTablesHyperlinkFieldsAndCheckboxes()
        {
            // A w:br breaks the line inside a run, and each table cell comes out on its own line.
            // A HYPERLINK field instruction is written in braces, with its \o tip before the link
            // text. A checkbox whose default is 1 shows as X in front of its paragraph text.
            string text = Text(Docx(P("One") + "<w:p><w:r><w:t>Two</w:t><w:br/><w:t>Three</w:t></w:r></w:p>" + $"<w:tbl><w:tr><w:tc>{P("A")}</w:tc><w:tc>{P("B")}</w:tc></w:tr></w:tbl>" +
                "<w:p><w:r><w:instrText>HYPERLINK \"http://x\" \\o \"tip\"</w:instrText></w:r><w:r><w:t>Link</w:t></w:r></w:p>" +
                "<w:p><w:r><w:fldChar w:fldCharType=\"begin\"><w:ffData><w:checkBox><w:default w:val=\"1\"/></w:checkBox></w:ffData></w:fldChar></w:r><w:r><w:t>Box</w:t></w:r></w:p>"));

            Assert.Equal("One\nTwo\nThree\nA\nB\n {HYPERLINK http://x} tipLink\nXBox\n", text);
        }

        [Theory]
        [InlineData(nameof(TextExtractionOptions.m_ExtractHeaders), "<header>\nHead\n</header>\n")]
        [InlineData(nameof(TextExtractionOptions.m_ExtractFooters), "<footer>\nFoot\n</footer>\n")]
        [InlineData(nameof(TextExtractionOptions.m_ExtractTrackedChanges), "Gone")]
        [InlineData(nameof(TextExtractionOptions.m_ExtractNotes), "1\nNote\n")]
        [InlineData(nameof(TextExtractionOptions.m_ExtractComments), "Ann, 2024-01-02T00:00:00Z\nRemark\n")]
        [InlineData(nameof(TextExtractionOptions.m_ExtractGlossary), "Gloss")]
        public void WordPartsAndDeletionsComeOnlyWithTheirOption(string option, string expected)
        {
            // A local function, so each extraction reads its own new stream from the start. The
            // body holds both deleted and kept text, and every optional part is related to the
            // document.
            MemoryStream Document() => Docx("<w:p><w:del><w:r><w:delText>Gone</w:delText></w:r></w:del><w:r><w:t>Kept</w:t></w:r></w:p>",
                WordPart("header", "hdr", P("Head")), WordPart("footer", "ftr", P("Foot")),
                WordPart("footnotes", "footnotes", $"<w:footnote w:id=\"1\">{P("Note")}</w:footnote>"),
                WordPart("comments", "comments", $"<w:comment w:id=\"0\" w:author=\"Ann\" w:date=\"2024-01-02T00:00:00Z\">{P("Remark")}</w:comment>"),
                WordPart("glossaryDocument", "glossaryDocument", $"<w:docParts><w:docPart><w:docPartBody>{P("Gloss")}</w:docPartBody></w:docPart></w:docParts>", "document.glossary"));
            // Starts from the options that extract everything and turns off only the field named
            // by the case, through reflection on this object. The object is then cast back and
            // passed as the options.
            object without = AllText;
            typeof(TextExtractionOptions).GetField(option).SetValue(without, false);

            string all = Text(Document());

            // Each expected string must appear with every option on. Turning its option off must
            // remove exactly that text and nothing else; for example, "Gone" from the deletion
            // disappears while "Kept" stays.
            Assert.Contains(expected, all);
            Assert.Equal(all.Replace(expected, ""), Text(Document(), (TextExtractionOptions)without));
        }

        [Fact]
        public void ADiagramInAHeaderIsFoundThroughTheHeadersRelationships()
        {
            // The diagram data is referenced by r:dm="rId1". In the document's relationships that
            // id is the header, but in the header's own relationships it is the diagram data.
            string header = "<w:p><w:r><w:drawing><a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData>" +
                "<dgm:relIds xmlns:dgm=\"http://schemas.openxmlformats.org/drawingml/2006/diagram\" r:dm=\"rId1\"/></a:graphicData></a:graphic></w:drawing></w:r></w:p>";
            // The second Related call writes word/_rels/header.xml.rels, whose rId1 points at
            // word/data1.xml.
            var document = Package(Related("word/document.xml", WordPart("header", "hdr", header)).Prepend(("word/document.xml", WordMain, $"<w:document {W}><w:body>{P("Body")}</w:body></w:document>"))
                .Concat(Related("word/header.xml", ("diagramData", "word/data1.xml", "drawingml.diagramData", "<dgm:dataModel xmlns:dgm=\"http://schemas.openxmlformats.org/drawingml/2006/diagram\" " +
                    "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><dgm:ptLst><dgm:pt modelId=\"1\"><dgm:t><a:p><a:r><a:t>Node</a:t></a:r></a:p></dgm:t></dgm:pt></dgm:ptLst></dgm:dataModel>"))).ToArray());

            // The header text comes before the body, wrapped in header tags.
            Assert.Equal("<header>\nNode\n</header>\nBody\n", Text(document));
        }

        [Theory]
        [InlineData("", "03-15-23\t2023/03/15 18:00")]
        [InlineData("<workbookPr date1904=\"1\"/>", "03-16-27\t2027/03/16 18:00")]
        public void CellsAreWrittenByTypeAndDatesByTheDateSystem(string workbookPr, string dates)
        {
            // The attribute s indexes cellXfs: style 1 carries the built-in format 14 and style 2
            // the custom format 164. Cell types matter too: t="s" with 0 gives the first shared
            // string, and t="b" with 1 gives TRUE. The fraction .75 is three quarters of a day,
            // which is 18:00, and date1904 shifts the same serial four years and a day later.
            string text = Text(Xlsx(workbookPr + Sheets,
                "<sheetData><row><c t=\"s\"><v>0</v></c><c t=\"inlineStr\"><is><t>Inline</t></is></c><c><v>3.5</v></c><c t=\"b\"><v>1</v></c><c s=\"1\"><v>45000</v></c><c s=\"2\"><v>45000.75</v></c></row></sheetData>",
                new[] { ("sharedStrings", "xl/sharedStrings.xml", "spreadsheetml.sharedStrings", $"<sst {S} count=\"1\"><si><t>Shared</t></si></sst>"),
                    ("styles", "xl/styles.xml", "spreadsheetml.styles", $"<styleSheet {S}><numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy/mm/dd hh:mm\"/></numFmts>" +
                        "<cellXfs count=\"3\"><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/><xf numFmtId=\"164\"/></cellXfs></styleSheet>") }));

            // Each cell is followed by a tab and each row ends in a newline, so the row of six
            // cells ends in a tab and a newline.
            Assert.Equal($"Shared\tInline\t3.5\tTRUE\t{dates}\t\n", text);
        }

        [Fact]
        public void WorkbookGivesHeaderFooterCommentChartDefinedNameAndPivotCache()
        {
            // In the workbook's relationships, rId1 is the sheet and rId2 the pivot cache named by
            // r:id. In the sheet's relationships, comments are rId1 and the drawing rId2, and the
            // drawing's rId1 is the chart its c:chart element points to.
            string text = Text(Xlsx(Sheets + "<definedNames><definedName name=\"Total\">Data!$A$1</definedName></definedNames><pivotCaches><pivotCache cacheId=\"1\" r:id=\"rId2\"/></pivotCaches>",
                "<sheetData/><headerFooter><oddHeader>&amp;L&amp;\"Arial,Bold\"&amp;14&amp;KFF0000Sheet &amp;A&amp;&amp;Co</oddHeader><oddFooter>Foot</oddFooter></headerFooter>",
                new[] { ("pivotCacheDefinition", "xl/pivotCache1.xml", "spreadsheetml.pivotCacheDefinition",
                    $"<pivotCacheDefinition {S}><cacheFields count=\"1\"><cacheField name=\"Region\"><sharedItems><s v=\"North\"/><s v=\"South\"/></sharedItems></cacheField></cacheFields></pivotCacheDefinition>") },
                Related("xl/sheet1.xml",
                    ("comments", "xl/comments1.xml", "spreadsheetml.comments", $"<comments {S}><commentList><comment ref=\"A1\" authorId=\"0\"><text><t>Check</t></text></comment></commentList></comments>"),
                    ("drawing", "xl/drawing1.xml", "drawing", $"<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" {R}><c:chart r:id=\"rId1\"/></xdr:wsDr>")).Concat(
                Related("xl/drawing1.xml",
                    ("chart", "xl/chart1.xml", "drawingml.chart", "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
                        "<c:chart><c:title><c:tx><c:rich><a:p><a:r><a:t>Sales</a:t></a:r></a:p></c:rich></c:tx></c:title><c:plotArea><c:barChart><c:ser><c:idx val=\"0\"/><c:order val=\"0\"/>" +
                        "<c:cat><c:strRef><c:strCache><c:pt idx=\"0\"><c:v>East</c:v></c:pt><c:pt idx=\"1\"><c:v>West</c:v></c:pt></c:strCache></c:strRef></c:cat></c:ser></c:barChart></c:plotArea></c:chart></c:chartSpace>"))).ToArray()));

            // The header codes for alignment, font, size and colour are dropped, &A becomes the
            // sheet name and && becomes one ampersand. The defined name gives its name and a
            // space, without the reference. The pivot cache field is followed by its shared items,
            // each ending in a tab.
            Assert.Equal("<header>\n Sheet Data&Co\n</header>\n<footer>\nFoot\n</footer>\nSales\nEast\nWest\nCheck\nTotal \nRegion\tNorth\tSouth\t\n", text);
        }

        [Theory]
        [InlineData("UTF-8")]
        [InlineData("UTF-16")]
        [InlineData("UTF-32")]
        public void EveryOutputEncodingGivesTheSameText(string encoding)
        {
            // Reinitialises the plugin with the given output encoding before extracting. The text
            // holds umlauts, the euro sign and a character outside the Basic Multilingual Plane,
            // which UTF-16 stores as a surrogate pair.
            Initialize(Configuration(encoding: encoding));
            Assert.Equal("Grüße €\U0001D11E\nEnd\n", Text(Docx(P("Grüße €\U0001D11E") + P("End"))));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnOutputThatTakesNoMoreEndsTheTextAtAFlushWithSuccess(bool word)
        {
            // Some 50000 characters: the builder writes once it holds more than 40960.
            MemoryStream Document() => word ? Docx(string.Concat(Enumerable.Range(0, 5000).Select(i => P("Line " + i))))
                : Xlsx(Sheets, "<sheetData>" + string.Concat(Enumerable.Range(0, 5000).Select(i => $"<row><c t=\"inlineStr\"><is><t>Cell {i}</t></is></c></row>")) + "</sheetData>", new (string, string, string, string)[0]);
            // One stream is read in full to give the reference text, and a second stream is passed
            // to the host with a limit.
            string full = Text(Document());
            var document = Document();

            // With maxBytes 1 the output takes no more text, yet the result must still be Success,
            // and cut holds what was written at the flush.
            int result = Host.ExtractText(Detect(document), AllText, document, out string cut, maxBytes: 1);

            Assert.Equal("Success", PluginHost.CodeName(result));
            // The first write comes only past 40960 characters and stops short of the full text,
            // so cut lies between these lengths and must be a prefix of the full text.
            Assert.InRange(cut.Length, 40961, full.Length - 1);
            Assert.StartsWith(cut, full);
        }
    }
}
