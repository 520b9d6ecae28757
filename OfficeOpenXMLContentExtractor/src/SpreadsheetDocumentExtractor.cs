/*
 * Turns a spreadsheet package into plain text in three steps. PreTextProcess loads the shared
 * string table and the number-format style tables into fields. ProcessText walks the workbook's
 * sheet list in order and writes, for each sheet, its cell values row by row, then headers and
 * footers, drawing and chart text, and comments. It then writes defined names and pivot table
 * data. PostTextProcess flushes the buffered output. Cell values pass through
 * GetFormattedCellValue, which depends on the shared strings, the style tables and the 1904 date
 * flag, so those must be filled before any sheet is read.
 */
using System.Diagnostics;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OfficeOpenXMLContentExtractor
{
    partial class SpreadsheetDocumentExtractor : TextExtractor
    {
        private static readonly Regex DATE_TIME_FORMAT_REGEX = new Regex(@"^((?=([^\[]*\[[^\[\]]*\])*([^\[]*[ymdhs]+[^\]]*))|.*\[(h|mm|ss)\].*)", RegexOptions.Compiled);

        /// <summary>
        /// Set to false to avoid conversion of Excel number formats to their .net equivalents using the ExcelNumberFormat lib.
        /// This is done to avoid CPU load while some of the formats are processed by the library, due to its heavy usage of
        /// regex matches. 
        /// </summary>
        const bool USE_EXCEL_NUMBER_FORMAT_LIB = false;

        /// <summary>
        /// Values of a cell's t attribute as tested in GetFormattedCellValue; "d" is also assigned
        /// there to numeric cells whose style resolves to a date/time format.
        /// </summary>
        private const string CELLTYPE_BOOL = "b";
        private const string CELLTYPE_DATE = "d";
        private const string CELLTYPE_NUMBER = "n";
        private const string CELLTYPE_SHARED_STRING = "s";
        private const string CELLTYPE_ERROR = "e";
        private const string CELLTYPE_INLINESTR = "inlineStr";
        private const string CELLTYPE_FORMULA = "str";

        /// <summary>
        /// Style sections that GetStylesPart skips whole, since only number formats and the two xf
        /// lists feed the formatting table.
        /// </summary>
        private static HashSet<string> stylesSkipElementList = new HashSet<string>()
        {
            "fonts",
            "fills",
            "borders",
            "cellStyles",
            "dxfs",
            "tableStyles"
        };

        /// <summary>
        /// Element names that GetDrawingsData hands to MoveToNextElement; they hold anchoring,
        /// geometry and shape or paragraph properties rather than text.
        /// </summary>
        private static HashSet<string> drawingSkipElementList = new HashSet<string>()
        {
            "clientData",
            "contentPart",
            "ext",
            "xfrm",
            "nvGraphicFramePr",
            "from",
            "to",
            "spPr",
            "style",
            "nvSpPr",
            "grpSpPr",
            "nvGrpSpPr",
            "from",
            "to",
            "bodyPr",
            "lstSytle",
            "pPr",
            "fld",
            "endParaRPr",
            "blipFill"
        };

        /// <summary>
        /// Element names that ExtractDiagramPart hands to MoveToNextElement while walking a diagram
        /// data part.
        /// </summary>
        private static HashSet<string> diagramDataSkipElementList = new HashSet<string>()
        {
            "bg",
            "whole",
            "extLst",
            "cxnLst",
            "prSet",
            "extLst",
            "spPr",
            "bodyPr",
            "lstStyle",
            "endParaRPr",
            "pPr",
            "fld"
        };

        /// <summary>
        /// Child names of headerFooter that ExtractHeaderFooter wraps in HEADER_START/HEADER_END;
        /// footerElementList below plays the same role for FOOTER_START/FOOTER_END.
        /// </summary>
        private static HashSet<string> headerElementList = new HashSet<string>()
        {
            "evenHeader",
            "firstHeader",
            "oddHeader"
        };

        private static HashSet<string> footerElementList = new HashSet<string>()
        {
            "evenFooter",
            "firstFooter",
            "oddFooter"
        };

        /// <summary>
        /// Paragraph and run property elements in shared strings, handed to MoveToNextElement while
        /// si and t elements are read.
        /// </summary>
        private static HashSet<string> sharedStringSkipElementList = new HashSet<string>()
        {
            "pPr",
            "rPr"
        };

        /// <summary>
        /// Letters that, after an '&amp;' in header or footer text,
        /// ExtractHeaderFooterTextWithFormatting writes out as one space; any other letter code
        /// prints nothing.
        /// </summary>
        private static HashSet<char> headerFooterFormattingSpaceCodes = new HashSet<char>()
        {
            'C',
            'D',
            'F',
            'G',
            'L',
            'N',
            'R',
            'T',
            'X',
            'Y',
            'Z'
        };

        private ILogger logger;

        /// <summary>
        /// Built in PreTextProcess and queried by GetFormattedCellValue through the cell's numeric
        /// style index.
        /// </summary>
        private StyleFormattingTable styleFormatting;
        /// <summary>
        /// Slot i holds the joined text of the i-th si element. It stays null when the workbook has
        /// no shared string part, and GetFormattedCellValue then yields null for shared-string
        /// cells.
        /// </summary>
        private string[] sharedStringTable;
        /// <summary>
        /// Set from workbookPr date1904 in ProcessText before any sheet is read, then passed to
        /// date formatting so serials use the 1904 base when the workbook declares it.
        /// </summary>
        private bool isUsing1904DateSystem;

        public SpreadsheetDocumentExtractor(PluginContext pluginContext, Stream inputStream, ManagedSPI.Encoding outputEncoding) : base(pluginContext, outputEncoding)
        {
            this.logger = pluginContext.Logger;
            // Opened read-only (isEditable false) and kept in the inherited package field, which
            // the later steps cast back to SpreadsheetDocument.
            this.package = SpreadsheetDocument.Open(inputStream, false);
        }

        /// <summary>
        /// Extracts Text from an input stream containing a spreadsheet document and places it in the output stream.
        /// </summary>
        /// <param name="outStream">Output stream to which the extracted text shall be written into.</param>
        protected override void ExtractText(Stream outStream)
        {
            ThrowIfNull();
            // All extracted text goes through this builder, bounded by MAX_BUFFER_OUTPUT;
            // PostTextProcess pushes its contents to outStream.
            FormattingStringBuilder formattingOutStream = new FormattingStringBuilder(outStream, outputEncoding, MAX_BUFFER_OUTPUT);
            try
            {
                // Order matters: PreTextProcess fills the shared strings and style tables that
                // ProcessText needs to format cell values, and PostTextProcess flushes what
                // ProcessText buffered.
                PreTextProcess(formattingOutStream);
                ProcessText(formattingOutStream);
                PostTextProcess(formattingOutStream);
            }

            catch (InterruptedException)
            {
                // An InterruptedException ends extraction early and is reported as success;
                // PostTextProcess does not run on this path.
                pluginContext.Logger.LogMessage(ManagedSPI.LogLevel.INFO, "Text extraction limit reached, returning success");
            }

            catch (InvalidOperationException invalidOperation)
            {
                pluginContext.Logger.LogMessage(ManagedSPI.LogLevel.WARNING, "An asynchronous operation is already in progress." + invalidOperation.StackTrace);
                //Rethrow to enable catch at ManagedSPI call for CLR/managed exception protection
                throw invalidOperation;
            }

            catch (XmlException xmlExceptionOccurred)
            {
                // Parse errors from any part read in PreTextProcess or ProcessText arrive here,
                // since every part is read through an XmlReader.
                pluginContext.Logger.LogMessage(ManagedSPI.LogLevel.WARNING, "Exception occurred while parsing the XML document part" + xmlExceptionOccurred.StackTrace);
                //Rethrow to enable catch at ManagedSPI call for CLR/managed exception protection
                throw xmlExceptionOccurred;
            }
        }
        /// <summary>
        /// Extracts styles information from the input stream and creates the style table. 
        /// </summary>
        /// <param name="outStream"></param>
        private void PreTextProcess(FormattingStringBuilder outStream)
        {
            // The style table object is created even without a styles part, so
            // GetFormattedCellValue always has a table to query; sharedStringTable stays null
            // without a shared string part.
            WorkbookPart workbookPart = (package as SpreadsheetDocument).WorkbookPart;
            styleFormatting = new StyleFormattingTable();
            if (workbookPart.SharedStringTablePart != null)
            {
                GetSharedStringTable(workbookPart.SharedStringTablePart);
            }

            if (workbookPart.WorkbookStylesPart != null)
            {
                GetStylesPart(workbookPart.WorkbookStylesPart);
            }
        }
        /// <summary>
        /// To read the CellStyleFormats and NumberFormats and create the style table. 
        /// </summary>
        /// <param name="workbookStylesPart"></param>
        private void GetStylesPart(WorkbookStylesPart workbookStylesPart)
        {
            var watch = Stopwatch.StartNew();
            using (Stream stream = workbookStylesPart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                while (xmlReader.Read())
                {
                    if (!xmlReader.IsStartElement())
                    {
                        continue;
                    }

                    // Skip moves past a whole element, possibly onto another skipped sibling, so a
                    // loop is needed. After the last Skip the reader may sit on whitespace or an
                    // end tag, which no switch case matches.
                    while (stylesSkipElementList.Contains(xmlReader.LocalName))
                    {
                        xmlReader.Skip();
                    }

                    switch (xmlReader.LocalName)
                    {
                        // The numFmt children are read by the declared count rather than by
                        // walking the subtree, so without a count attribute no custom formats are
                        // loaded. Each numFmtId is stored with its formatCode, e.g. 164 with
                        // "yyyy-mm-dd".
                        case "numFmts":
                            if (xmlReader.HasAttributes)
                            {
                                string strcount = xmlReader.GetAttribute("count");
                                if (strcount != null)
                                {
                                    // int.Parse throws FormatException on a non-numeric count, and
                                    // ExtractText does not catch that type, so it reaches the
                                    // caller.
                                    int count = int.Parse(strcount);
                                    styleFormatting.CreateNumberFormatTable(count);
                                    for (int i = 0; i < count; i++)
                                    {
                                        xmlReader.ReadToFollowing("numFmt");
                                        styleFormatting.AddToNumberFormatTable(int.Parse(xmlReader.GetAttribute("numFmtId")), xmlReader.GetAttribute("formatCode"));
                                    }

                                }
                            }
                            break;

                        // Each cell style xf is stored at its position i with its numFmtId (0 when
                        // the attribute is absent) and its applyNumberFormat flag.
                        case "cellStyleXfs":
                            if (xmlReader.HasAttributes)
                            {
                                string strcount = xmlReader.GetAttribute("count");
                                if (strcount != null)
                                {
                                    int count = int.Parse(strcount);
                                    styleFormatting.CreateNamedStyleTable(count);
                                    // Storing numFmtIds and applyNumberFormat for each named style
                                    for (var i = 0; i < count; i++)
                                    {
                                        xmlReader.ReadToFollowing("xf");
                                        var strNumFmtId = xmlReader.GetAttribute("numFmtId");
                                        int numFmtId = 0;
                                        if (strNumFmtId != null)
                                        {
                                            numFmtId = int.Parse(strNumFmtId);
                                        }

                                        // If the element is missing, the attribute will use its default value: true
                                        // xsd:string = { 'true' | '1' | 'false' | '0' }
                                        bool applyNumFmt = true;
                                        var applyNumFmtAsString = xmlReader.GetAttribute("applyNumberFormat");
                                        if (!string.IsNullOrEmpty(applyNumFmtAsString))
                                        {
                                            // Example: applyNumberFormat="0" or "False" stores
                                            // false; "1", "true", or a missing or empty attribute
                                            // stores true.
                                            if (applyNumFmtAsString.Equals("0") || applyNumFmtAsString.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase))
                                            {
                                                applyNumFmt = false;
                                            }
                                        }
                                        styleFormatting.AddToNamedStyleTable(i, numFmtId, applyNumFmt);
                                    }
                                }
                            }
                            break;

                        // Position i in cellXfs is the number a cell's s attribute carries, which
                        // GetFormattedCellValue passes to GetFormatFromTable. applyNumberFormat
                        // and xfId are handed over unparsed, possibly null, for the table to
                        // resolve.
                        case "cellXfs":
                            string strXfCount = xmlReader.GetAttribute("count");
                            if (strXfCount != null)
                            {
                                int xfCount = int.Parse(strXfCount);
                                styleFormatting.CreateDirectStyleTable(xfCount);
                                // Storing numFmtIds and xfIds for each cell style
                                for (int i = 0; i < xfCount; i++)
                                {
                                    xmlReader.ReadToFollowing("xf");
                                    var strNumFmtId = xmlReader.GetAttribute("numFmtId");
                                    int numFmtId = 0;
                                    if (strNumFmtId != null)
                                    {
                                        numFmtId = int.Parse(strNumFmtId);
                                    }

                                    var xfId = xmlReader.GetAttribute("xfId");
                                    var strApplyNumFmtAsString = xmlReader.GetAttribute("applyNumberFormat");
                                    
                                    styleFormatting.AddToDirectStyleTable(i, numFmtId, strApplyNumFmtAsString, xfId);
                                }
                            }
                            break;
                    }
                }
            }
            watch.Stop();
        }
        /// <summary>
        /// Extracts shared string table from the input stream.
        /// </summary>
        /// <param name="sharedStringTablePart"></param>
        private void GetSharedStringTable(SharedStringTablePart sharedStringTablePart)
        {
            var watch = Stopwatch.StartNew();
            using (Stream stream = sharedStringTablePart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                // Starts at -1 so the first si makes it 0; t elements met before any si fail the
                // bounds check below and are ignored.
                int stringId = -1;
                // Upper bound on the initial table size, and the size used when sst declares
                // neither uniqueCount nor count.
                int sstIncrement = 1000;
                
                while (MoveToNextElement(xmlReader, sharedStringSkipElementList))
                {
                    if(xmlReader.IsStartElement())
                    {
                        switch (xmlReader.LocalName)
                        {
                            case "si":
                                stringId++;
                                // Doubling keeps growth cheap, and Math.Max covers a table that
                                // started at length 0. Example: 1500 strings with the initial size
                                // capped at 1000 cause one resize, to 2000, when stringId reaches
                                // 1000.
                                if (sharedStringTable != null && stringId >= sharedStringTable.Length)
                                {
                                    int newSize = Math.Max(sharedStringTable.Length * 2, stringId + 1);
                                    Array.Resize(ref sharedStringTable, newSize);
                                }
                                break;
                            case "t":
                                // A rich-text si has one t per run, so += joins the runs into one
                                // entry; on a still-null slot, += simply starts from the run's
                                // text.
                                if (sharedStringTable != null && stringId >= 0 && stringId < sharedStringTable.Length)
                                {
                                    // Without xml:space="preserve", newlines in the whole
                                    // accumulated entry become spaces so it stays on one output
                                    // line; with it they are kept.
                                    bool withInternalNewLine = false;
                                    if (xmlReader.HasAttributes)
                                    {
                                        string spaceRead = xmlReader.GetAttribute("xml:space");
                                        if (spaceRead != null && spaceRead.Equals("preserve"))
                                        {
                                            withInternalNewLine = true;
                                        }
                                        
                                    }
                                    sharedStringTable[stringId] += xmlReader.ReadElementContentAsString();
                                    if (!withInternalNewLine)
                                    {
                                        sharedStringTable[stringId] = sharedStringTable[stringId].Replace('\n', ' ');
                                    }
                                }
                                break;
                            // The sst root precedes every si, so the table exists before any entry
                            // is stored.
                            case "sst":
                                int uniqueCount = 0;
                                int count = 0;
                                if (xmlReader.HasAttributes)
                                {
                                    // Attributes are scanned only until the first uniqueCount or
                                    // count is met, and whichever is found first sets the size.
                                    while (xmlReader.MoveToNextAttribute())
                                    {
                                        if (xmlReader.LocalName == "uniqueCount")
                                        {
                                            uniqueCount = int.Parse(xmlReader.Value);
                                            break;
                                        }
                                        else if (xmlReader.LocalName == "count")
                                        {
                                            count = int.Parse(xmlReader.Value);
                                            break;
                                        }
                                    }
                                }
                                // Fallback order is uniqueCount, then count, then sstIncrement.
                                // Example: count="2500" alone gives 2500, which the Math.Min below
                                // caps at 1000; a negative value ends at 0.
                                if (uniqueCount == 0)
                                {
                                    if (count == 0)
                                    {
                                        uniqueCount = sstIncrement;
                                    }
                                    else
                                    {
                                        uniqueCount = count;
                                    }
                                }

                                // The table grows as entries are read, so the declared count only sets the initial capacity
                                sharedStringTable = new string[Math.Max(0, Math.Min(uniqueCount, sstIncrement))];
                                break;


                            default:
                                break;
                        }
                    }
                }
            }
            watch.Stop();
        }

        /// <summary>
        /// Extracts text from Worksheet, Drawings, Comments, Headers and Footers.
        /// </summary>
        /// <param name="outStream"></param>
        private void ProcessText(FormattingStringBuilder outStream)
        {
            WorkbookPart workbookPart = (package as SpreadsheetDocument).WorkbookPart;
            var watch = Stopwatch.StartNew();
            using (Stream stream = workbookPart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                // Positions on the workbook root so the scan below starts from its children.
                xmlReader.MoveToContent();

                // workbookPr is optional and comes before sheets, so the search stops at sheets.
                while (xmlReader.Read() && xmlReader.LocalName != "workbookPr" && xmlReader.LocalName != "sheets")
                {
                }
                // The empty loop above left the reader on workbookPr, on sheets, or at the end of
                // the part. date1904 is read here, so it is set before any cell is formatted.
                if (xmlReader.LocalName == "workbookPr")
                {
                    var strDate1904 = xmlReader.GetAttribute("date1904");
                    if (!string.IsNullOrEmpty(strDate1904))
                    {
                        isUsing1904DateSystem = XSD.IsBooleanAttributeTrue(strDate1904);
                    }
                }

                // When the loop already stopped on sheets, ReadToFollowing is not called, since it
                // would search past the current element.
                if ((xmlReader.LocalName == "sheets" || xmlReader.ReadToFollowing("sheets")) &&
                    xmlReader.ReadToDescendant("sheet"))
                {
                    // Sheets are written in the order the workbook lists them; each r:id names the
                    // relationship to that sheet's part.
                    do
                    {
                        var relId = xmlReader.GetAttribute("r:id");
                        var sheetName = xmlReader.GetAttribute("name");
                        GetWorkSheetData(workbookPart, relId, sheetName, outStream);
                    }while (xmlReader.ReadToNextSibling("sheet")); 
                }

                // User defined names for data in a sheet, i.e. named ranges 
                // https://docs.microsoft.com/en-us/office/open-xml/working-with-the-workbook
                if (xmlReader.ReadToFollowing("definedNames") &&
                    xmlReader.ReadToDescendant("definedName"))
                {
                    do
                    {
                        // Only each defined name is written, space-separated; its range reference
                        // is not.
                        var definedName = xmlReader.GetAttribute("name");
                        if (!string.IsNullOrEmpty(definedName))
                        {
                            outStream.Append(definedName);
                            outStream.Append(" ");
                        }
                    } while (xmlReader.ReadToNextSibling("definedName"));
                }
            }
            // Runs after the workbook reader is disposed, so pivot table text follows the defined
            // names.
            GetPivotTableData(workbookPart, outStream);
            watch.Stop();
        }
        /// <summary>
        /// Get the WorkSheet data.
        /// </summary>
        /// <param name="workBookPart">Workbook part of the document extracted from the Relationship ID.</param>
        /// <param name="relId">Relationship ID</param>
        /// <param name="name">Name of the sheet/ document from relationship id.</param>
        /// <param name="outStream">Output Stream to write the extracted text.</param>
        private void GetWorkSheetData(WorkbookPart workBookPart, string relId, string name, FormattingStringBuilder outStream)
        {
            var watch = Stopwatch.StartNew();

            // The as casts choose between the worksheet path and the chartsheet path below. A part
            // of any other type yields no text, only the trailing new line.
            var workSheetPart = workBookPart.GetPartById(relId) as WorksheetPart;

            if(workSheetPart != null)
            {
                using (Stream stream = workSheetPart.GetStream())
                using (XmlReader xmlReader = XmlReader.Create(stream))
                {
                    // Only sheetData is read as cells. Disposing its subtree reader leaves the
                    // outer reader on the sheetData end tag, so later siblings such as
                    // headerFooter can still be found.
                    xmlReader.ReadToFollowing("sheetData");
                    using (XmlReader sheetDataReader = xmlReader.ReadSubtree())
                    {
                        // type and style are captured from a c element and used by the next v or
                        // t, then cleared so they cannot leak into a later cell.
                        string type = null;
                        string style = null;
                        while (sheetDataReader.Read())
                        {
                            // Self-closing elements are passed over, so an empty <row/> adds no
                            // line, and an empty <c/> neither sets type/style nor produces a
                            // value.
                            if (sheetDataReader.IsStartElement() && !sheetDataReader.IsEmptyElement)
                            {
                                string value = null;
                                switch (sheetDataReader.LocalName)
                                {
                                    // Every non-empty row starts a new line, and each value is
                                    // followed by a tab: a row with values a and b gives a new
                                    // line, then "a\tb\t".
                                    case "row":
                                        outStream.AppendNewLine();
                                        break;
                                    case "c":
                                        if (sheetDataReader.HasAttributes)
                                        {
                                            type = sheetDataReader.GetAttribute("t");
                                            style = sheetDataReader.GetAttribute("s");
                                        }

                                        break;
                                    // Text of an inline string is written as read, without going
                                    // through GetFormattedCellValue.
                                    case "t":  // inline string
                                        value = sheetDataReader.ReadElementContentAsString();
                                        style = null;
                                        type = null;
                                        break;
                                    case "v":
                                        // The raw v text becomes display text using the type and
                                        // style captured from the enclosing c.
                                        value = GetFormattedCellValue(type, style, sheetDataReader.ReadElementContentAsString());
                                        style = null;
                                        type = null;
                                        break;
                                    default:
                                        break;
                                }

                                // null means there is nothing to write, e.g. a shared-string index
                                // outside the table.
                                if (value != null)
                                {
                                    outStream.Append(value + "\t");
                                }
                            }
                        }
                    }
                    outStream.AppendNewLine();

                    // Every headerFooter element after sheetData is handled, each through its own
                    // subtree reader.
                    while (xmlReader.ReadToFollowing("headerFooter"))
                    {
                        ExtractHeaderFooter(xmlReader, name, outStream);
                    }
                }
                // Drawing text, then comments, follow the cell grid and headers/footers of the
                // same sheet.
                GetDrawingsData(workSheetPart.DrawingsPart, outStream);
                GetCommentsData(workSheetPart.WorksheetCommentsPart, outStream);
            }
            // Chart only best effort
            else
            {
                // Chart sheets have no cell data; only their headerFooter and their drawing part
                // are read.
                var chartSheetPart = workBookPart.GetPartById(relId) as ChartsheetPart;
                if (chartSheetPart != null)
                {
                    using (Stream stream = chartSheetPart.GetStream())
                    using (XmlReader xmlReader = XmlReader.Create(stream))
                    {
                        if (xmlReader.ReadToFollowing("headerFooter"))
                        {
                            ExtractHeaderFooter(xmlReader, name, outStream);

                        }
                    }
                    GetDrawingsData(chartSheetPart.DrawingsPart, outStream);
                }
            }
            // Separates this sheet's output from the next sheet's.
            outStream.AppendNewLine();

            watch.Stop();
        }



        /// <summary>
        /// Retrieves header and footer text from the saved xml reader to an output stream. 
        /// </summary>
        /// <param name="xmlReader"></param>
        /// <param name="outStream"></param>
        private void ExtractHeaderFooter(XmlReader xmlReader, string sheetName, FormattingStringBuilder outStream)
        {
            // The subtree reader keeps the walk inside one headerFooter element.
            using (XmlReader headerFooterReader = xmlReader.ReadSubtree())
            {
                while (headerFooterReader.Read())
                {
                    if (headerFooterReader.IsStartElement())
                    {
                        //A header/ footer may contain multiple child nodes such as 
                        //<headerFooter differentOddEven="false" differentFirst="false"><oddHeader>Header text</oddHeader><oddFooter></oddFooter></headerFooter>
                        //<headerFooter scaleWithDoc="0"><oddHeader>&amp;C&amp;"Times New Roman,Bold"&amp;12&amp;UHello!&amp;U
                        //Welcome to an Excel document!</oddHeader></headerFooter>
                        while (true)
                        {
                            // ExtractHeaderFooterTextWithFormatting leaves the reader on the node
                            // after the element's end tag, often the next header or footer. The
                            // while(true) re-tests that node instead of calling Read, which would
                            // step over it. The loop ends on any other node, such as the
                            // headerFooter start tag or whitespace.
                            if (headerElementList.Contains(headerFooterReader.LocalName))
                            {
                                // Each header is framed by HEADER_START/HEADER_END on their own
                                // lines; an empty header still produces both markers.
                                outStream.Append(HEADER_START);
                                outStream.AppendNewLine();
                                ExtractHeaderFooterTextWithFormatting(headerFooterReader, sheetName, outStream);
                                outStream.AppendNewLine();
                                outStream.Append(HEADER_END);
                            }
                            else if (footerElementList.Contains(headerFooterReader.LocalName))
                            {
                                outStream.Append(FOOTER_START);
                                outStream.AppendNewLine();
                                ExtractHeaderFooterTextWithFormatting(headerFooterReader, sheetName, outStream);
                                outStream.AppendNewLine();
                                outStream.Append(FOOTER_END);
                            }
                            else
                            {
                                break;  // Break out of while(true)
                            }

                            outStream.AppendNewLine();
                        }
                    }
                }

            }

        }
        /// <summary>
        /// Remove the special characters used for formatting headers/ footers.
        /// </summary>
        /// <param name="headerFooterReader"></param>
        /// <param name="sheetName"></param>
        /// <param name="outStream"></param>
        private void ExtractHeaderFooterTextWithFormatting(XmlReader headerFooterReader, string sheetName, FormattingStringBuilder outStream)
        {
            // Reads the whole element text, moving the reader past its end tag, then walks it
            // character by character: plain text is copied and each '&' code is consumed here.
            string headerFooterText = headerFooterReader.ReadElementContentAsString();
            for (int i = 0; i < headerFooterText.Length; i++)
            {
                // Letters after '&' that match no branch below, such as U, print nothing. Traced
                // on the sample in ExtractHeaderFooter: "&C" becomes " ", the font spec and "&12"
                // vanish, and both "&U" codes are dropped, so the output is " Hello!" followed by
                // the line break and "Welcome to an Excel document!".
                if (headerFooterText[i].Equals('&'))
                {
                    i++;
                    // A lone '&' at the end of the text is dropped.
                    if (i >= headerFooterText.Length)
                    {
                        break;
                    }
                    // "&&" prints one '&'.
                    if (headerFooterText[i].Equals('&'))
                    {
                        outStream.Append("&");
                    }
                    else if (headerFooterText[i].Equals('"'))
                    {
                        // A font spec such as &"Times New Roman,Bold" is skipped up to its closing
                        // quote; the for loop's increment then steps past that quote.
                        i++;
                        while (i < headerFooterText.Length && !headerFooterText[i].Equals('"'))
                        {
                            i++;
                        }
                    }
                    else if (headerFooterText[i].Equals('K'))
                    {
                        // With the loop's own i++, exactly the six characters after K are skipped,
                        // e.g. "&KFF0000Red" prints "Red".
                        i += 6;  // Ignoring RRGGBB representation of color
                    }
                    else if (headerFooterText[i].Equals('A'))
                    {
                        outStream.Append(sheetName);// name of the worksheet
                    }
                    else if (int.TryParse(headerFooterText[i].ToString(), out _))
                    {
                        // All following digits belong to the same code, so "&12" skips both
                        // digits.
                        while (i + 1 < headerFooterText.Length && int.TryParse(headerFooterText[i + 1].ToString(), out _))
                        {
                            i++;
                        }
                    }
                    else if (headerFooterFormattingSpaceCodes.Contains(headerFooterText[i]))
                    {
                        // Letters in headerFooterFormattingSpaceCodes become one space, keeping
                        // the text on either side of the code apart.
                        outStream.Append(" ");
                    }
                }
                else
                {
                    outStream.Append(headerFooterText[i]);
                }
            }
        }

        /// <summary>
        /// Get Drawings content from the xml stream and extract the required data.
        /// </summary>
        /// <param name="drawingsPart"></param>
        /// <param name="outStream"></param>
        private void GetDrawingsData(DrawingsPart drawingsPart, FormattingStringBuilder outStream)
        {
            var watch = Stopwatch.StartNew();
            if (drawingsPart != null)
            {
                // Starts drawing text on a fresh line after whatever the sheet wrote before.
                outStream.AppendNewLine();
                using (Stream stream = drawingsPart.GetStream())
                using (XmlReader xmlReader = XmlReader.Create(stream))
                {
                    while (MoveToNextElement(xmlReader, drawingSkipElementList))
                    {
                        // Closing an xdr:sp shape adds a new line, so text from different shapes
                        // does not run together.
                        if (IsElementEnd(xmlReader, "sp", "xdr"))
                        {
                            outStream.AppendNewLine();
                        }

                        else if (xmlReader.IsStartElement())
                        {
                            if (xmlReader.LocalName.Equals("t"))
                            {
                                // Each t is appended as is, so runs of the same paragraph join
                                // directly.
                                outStream.Append(xmlReader.ReadElementString());
                            }
                            else if (xmlReader.Prefix.Equals("dgm") && xmlReader.LocalName.Equals("relIds"))
                            {
                                // Diagrams point to their data part through r:dm on dgm:relIds.
                                // The id is resolved against this drawings part and the text is
                                // read from that part.
                                var relId = xmlReader.GetAttribute("r:dm");
                                if (!string.IsNullOrEmpty(relId))
                                {
                                    ExtractDiagramPart(relId, drawingsPart, outStream);
                                }
                            }
                            else if (xmlReader.LocalName.Equals("chart"))
                            {
                                // Charts are found the same way, by r:id on the chart element, and
                                // passed to ExtractChart.
                                var relId = xmlReader.GetAttribute("r:id");
                                if (!string.IsNullOrEmpty(relId))
                                {
                                    ExtractChart(relId, drawingsPart, outStream);
                                }
                            }
                            // Drawings Alt Text
                            else if (xmlReader.LocalName.Equals("cNvPr") && xmlReader.HasAttributes)
                            {
                                // Only the descr and title attributes are written; others such as
                                // id and name are ignored. A new line closes the alt text of this
                                // element.
                                while (xmlReader.MoveToNextAttribute())
                                {
                                    if (!string.IsNullOrEmpty(xmlReader.Value))
                                    {
                                        switch (xmlReader.LocalName)
                                        {
                                            case "descr":
                                                outStream.Append(xmlReader.Value);
                                                outStream.Append(" ");
                                                break;
                                            case "title":
                                                outStream.Append(xmlReader.Value);
                                                // The attribute names are not read sequentially, so add spaces
                                                outStream.Append(" ");
                                                break;
                                        }
                                    }
                                }
                                outStream.AppendNewLine();
                            }
                        }
                    }
                }
            }
            watch.Stop();
        }

        /// <summary>
        /// Get Comments within the cells.
        /// </summary>
        /// <param name="commentsPart"></param>
        /// <param name="outStream"></param>
        private void GetCommentsData(WorksheetCommentsPart commentsPart, FormattingStringBuilder outStream)
        {
            var watch = Stopwatch.StartNew();
            if (commentsPart != null)
            {
                outStream.AppendNewLine();
                using (Stream stream = commentsPart.GetStream())
                using (XmlReader xmlReader = XmlReader.Create(stream))
                {
                    xmlReader.MoveToContent();
                    // The t runs of each comment are concatenated and followed by one new line.
                    // The subtree reader stops ReadToFollowing("t") from running into the next
                    // comment.
                    while (xmlReader.ReadToFollowing("comment"))
                    {
                        using (XmlReader commentReader = xmlReader.ReadSubtree())
                        {
                            commentReader.MoveToContent();
                            while (commentReader.ReadToFollowing("t"))
                            {
                                bool withInternalNewLine = false;
                                if (commentReader.HasAttributes)
                                {
                                    string spaceRead = commentReader.GetAttribute("xml:space");
                                    if (spaceRead != null && spaceRead.Equals("preserve"))
                                    {
                                        withInternalNewLine = true;
                                    }
                                    
                                }
                                
                                string commentText = commentReader.ReadElementString();
                                // As with shared strings, newlines become spaces unless the t
                                // element has xml:space="preserve".
                                if (!withInternalNewLine)
                                {
                                    commentText = commentText.Replace('\n', ' ');
                                }
                                outStream.Append(commentText);
                            }
                        }

                        outStream.AppendNewLine();
                    }
                }
            }
            watch.Stop();
        }

        /// <summary>
        /// Get Diagram content.
        /// </summary>
        /// <param name="relId"></param>
        /// <param name="parentPart"></param>
        /// <param name="outStream"></param>
        private void ExtractDiagramPart(string relId, OpenXmlPart parentPart, FormattingStringBuilder outStream)
        {
            // relId is resolved against the part that referenced it, here the drawings part.
            OpenXmlPart diagramPart = parentPart.GetPartById(relId);
            if (diagramPart != null)
            {
                using (Stream stream = diagramPart.GetStream())
                using (XmlReader xmlReader = XmlReader.Create(stream))
                {
                    while (MoveToNextElement(xmlReader, diagramDataSkipElementList))
                    {
                        if(xmlReader.IsStartElement())
                        {
                            // From each start element, the reader jumps to the next a:t anywhere
                            // ahead, and each text found goes on its own line.
                            if (xmlReader.ReadToFollowing("a:t"))
                            {
                                outStream.Append(xmlReader.ReadElementString());
                                outStream.AppendNewLine();
                            }
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Formats date/time value to string.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="style"></param>
        /// <param name="cellValue"></param>
        /// <returns></returns>
        private string GetFormattedCellValue(string type, string style, string cellValue)
        {
            if (cellValue == null)
            {
                return null;
            }
            // A cell without a t attribute is treated as a number, so its style can still turn it
            // into a date.
            if (type == null)
            {
                type = CELLTYPE_NUMBER;
            }

            // defaultFormatter applies when the cell has no style or the style index has no table
            // entry.
            SpreadsheetNumberFormatter format = StyleFormattingTable.defaultFormatter;
            if (style != null)
            {
                // Only numeric and date cells consult the style; strings, booleans and errors
                // ignore s. Example: t absent, s="3", and cellXfs entry 3 resolving to a date/time
                // format turn the type into "d", so the value is formatted with the 1904 flag.
                if (type == CELLTYPE_NUMBER || type == CELLTYPE_DATE)
                {
                    SpreadsheetNumberFormatter tableStyleFormatter = styleFormatting.GetFormatFromTable(int.Parse(style));
                    if (tableStyleFormatter != null)
                    {
                        format = tableStyleFormatter;
                    }

                    if (format.formatType == SpreadsheetNumberFormatter.FormatType.DATETIME)
                    {
                        type = CELLTYPE_DATE;
                    }
                }
            }

            switch (type)
            {
                // Inline strings, errors and formula string results are returned unchanged.
                case CELLTYPE_INLINESTR:
                case CELLTYPE_ERROR:
                case CELLTYPE_FORMULA:
                    break;
                case CELLTYPE_DATE:
                    cellValue = format.Format(cellValue, isUsing1904DateSystem);
                    break;
                case CELLTYPE_NUMBER:
                    cellValue = format.Format(cellValue);
                    break;
                case CELLTYPE_BOOL:
                    // Any value other than "0" prints TRUE, e.g. "1".
                    cellValue = (cellValue.Equals("0") ? "FALSE" : "TRUE");
                    break;
                case CELLTYPE_SHARED_STRING:
                    {
                        // Example: v="5" returns the sixth shared string. An index outside the
                        // table, or a table never loaded, gives null, and the cell is then left
                        // out of the output.
                        int sharedStringIndex = int.Parse(cellValue);
                        cellValue = (sharedStringTable != null && sharedStringIndex >= 0 && sharedStringIndex < sharedStringTable.Length)
                            ? sharedStringTable[sharedStringIndex]
                            : null;
                    }
                    break;
            }
            // Types not listed in the switch also return the raw value.
            return cellValue;
        }

        /// <summary>
        /// To finish processing the text, like flushing to the output stream.
        /// </summary>
        /// <param name="outStream"></param>
        private void PostTextProcess(FormattingStringBuilder outStream)
        {
            // Writes out the buffered text; ExtractText calls it only after ProcessText finishes
            // without an exception.
            outStream.FlushToOutputStream();
        }

    }
}
