/*
 * Streams a PresentationML package's text into a FormattingStringBuilder, in the order
 * presentation.xml lists it. ExtractText first fills commentAuthors from the comment authors part
 * and then walks presentation.xml. Each master or slide id list hands its relationship ids to
 * ProcessIdList, which resolves each id to a part and streams it through ExtractPartText; a slide
 * is followed by its notes and then its comments. SmartArt data parts are reached by
 * ExtractPartText calling itself. Each part read here gets its own forward-only XmlReader, and the
 * author map must be filled before any comment is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Extracts the text of the presentation package opened in the constructor. commentAuthors is
    /// the only per-request state this class declares, and every ExtractText call rebuilds it.
    /// </summary>
    public class PresentationDocumentExtractor : TextExtractor
    {
        /// <summary>
        /// Presentation-wide formatting that holds no text.
        /// </summary>
        private static readonly HashSet<string> presentationSkipElementList = new HashSet<string>
        {
            "sldSz", "notesSz", "defaultTextStyle"
        };

        /// <summary>
        /// Formatting, layout and animation elements of slides, masters, notes and diagram data.
        /// Fields (such as the slide number) are skipped, and so is the Fallback of alternate
        /// content, whose text would repeat the Choice.
        /// </summary>
        private static readonly HashSet<string> slideSkipElementList = new HashSet<string>
        {
            "bg", "bodyPr", "lstStyle", "pPr", "rPr", "endParaRPr", "fld", "spPr", "grpSpPr", "style", "xfrm",
            "extLst", "blipFill", "tblPr", "tblGrid", "tcPr", "txStyles", "clrMap", "clrMapOvr", "timing",
            "transition", "Fallback", "cxnLst", "prSet", "whole"
        };

        /// <summary>
        /// Comment positions and extension data hold no text, so they are skipped while reading
        /// slide comments.
        /// </summary>
        private static readonly HashSet<string> commentSkipElementList = new HashSet<string>
        {
            "pos", "extLst"
        };

        // comment author id -> author name
        private Dictionary<string, string> commentAuthors;

        /// <summary>
        /// Opens the package read-only (the false argument) on the caller's stream. The package
        /// reads its parts from this stream during extraction, so the stream must stay open until
        /// then.
        /// </summary>
        public PresentationDocumentExtractor(PluginContext pluginContext, Stream inputStream, ManagedSPI.Encoding outputEncoding) : base(pluginContext, outputEncoding) =>
            package = PresentationDocument.Open(inputStream, false);

        /// <summary>
        /// Masters, then slides (each followed by its notes and comments when requested), then the
        /// section names, in the order presentation.xml lists them.
        /// </summary>
        protected override void ExtractText(Stream outStream)
        {
            ThrowIfNull();
            FormattingStringBuilder formattingOutStream = new FormattingStringBuilder(outStream, outputEncoding, MAX_BUFFER_OUTPUT);
            try
            {
                // Must run before ProcessText, because ExtractComments looks authors up in
                // commentAuthors and this call recreates that map for the current request.
                PreTextProcess();
                ProcessText(formattingOutStream);
                formattingOutStream.FlushToOutputStream();
            }
            catch (InterruptedException)
            {
                // Reaching the extraction limit is reported as success: the exception is logged at
                // info level and not rethrown.
                pluginContext.Logger.LogMessage(LogLevel.INFO, "Text extraction limit reached, returning success");
            }
            catch (InvalidOperationException invalidOperation)
            {
                pluginContext.Logger.LogMessage(LogLevel.WARNING, "An asynchronous operation is already in progress." + invalidOperation.StackTrace);
                //Rethrow to enable catch at ManagedSPI call for CLR/managed exception protection
                throw invalidOperation;
            }
            catch (XmlException xmlExceptionOccurred)
            {
                pluginContext.Logger.LogMessage(LogLevel.WARNING, "Exception occurred while parsing the XML document part" + xmlExceptionOccurred.StackTrace);
                //Rethrow to enable catch at ManagedSPI call for CLR/managed exception protection
                throw xmlExceptionOccurred;
            }
        }

        /// <summary>
        /// Reads the comment authors' names when comments are requested.
        /// </summary>
        private void PreTextProcess()
        {
            // Recreated per request so that names from an earlier document never carry over. It
            // stays empty when comments are not requested or there is no authors part, and lookups
            // in ExtractComments then miss.
            commentAuthors = new Dictionary<string, string>();
            // The null-conditional sends a package without a presentation part to the early
            // return, just like one without an authors part.
            CommentAuthorsPart authorsPart = (package as PresentationDocument).PresentationPart?.CommentAuthorsPart;
            if (!textExtractionOptionsForCurrentRequest.m_ExtractComments || authorsPart == null)
            {
                return;
            }

            using (Stream stream = authorsPart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.LocalName == XSD.Presentation.TAG_COMMENT_AUTHOR)
                    {
                        var id = xmlReader.GetAttribute(XSD.Presentation.COMMENTAUTHOR_AUTHORID_ATTR);
                        if (id != null)
                        {
                            // A duplicate id keeps the last name, because the indexer overwrites.
                            // A missing name is stored as null, which ExtractComments treats like
                            // an unknown author.
                            commentAuthors[id] = xmlReader.GetAttribute(XSD.Presentation.COMMENTAUTHOR_NAME_ATTR);
                        }
                    }
                }
            }
        }

        private void ProcessText(FormattingStringBuilder outStream)
        {
            // A package without a presentation part yields no text and no error.
            PresentationPart presentationPart = (package as PresentationDocument).PresentationPart;
            if (presentationPart == null)
            {
                return;
            }

            using (Stream stream = presentationPart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                while (MoveToNextElement(xmlReader, presentationSkipElementList))
                {
                    // The reader can stop on nodes other than start elements, since
                    // ExtractPartText relies on element ends; here only start elements matter.
                    if (xmlReader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    // Name includes the prefix, so these constants must match the qualified names
                    // as written in presentation.xml, unlike the LocalName switches elsewhere in
                    // this class.
                    switch (xmlReader.Name)
                    {
                        case XSD.Presentation.TAG_MASTERIDLIST:
                            // Masters come out before slides only because presentation.xml lists
                            // their id list first; output order follows the document.
                            ProcessIdList(xmlReader, XSD.Presentation.TAG_MASTERID, presentationPart, outStream);
                            break;
                        case XSD.Presentation.TAG_SLIDEIDLIST:
                            ProcessIdList(xmlReader, XSD.Presentation.TAG_SLIDEID, presentationPart, outStream);
                            break;
                        case XSD.Presentation.TAG_EXT_SECTIONLIST:
                            // The subtree reader keeps ReadToFollowing inside the section list.
                            // Disposing it leaves the outer reader at the end of the list, so the
                            // main loop resumes after it.
                            using (XmlReader sectionReader = xmlReader.ReadSubtree())
                            {
                                while (sectionReader.ReadToFollowing(XSD.Presentation.TAG_EXT_SECTION))
                                {
                                    // One line per section name: sections "Intro" and "Results"
                                    // add "Intro" and "Results" on two lines after all slide text.
                                    outStream.Append(sectionReader.GetAttribute(XSD.ATTR_NAME));
                                    outStream.AppendNewLine();
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts each master or slide of the list through its relationship id, and after a
        /// slide its notes and comments when they are requested.
        /// </summary>
        private void ProcessIdList(XmlReader xmlReader, string idTag, PresentationPart presentationPart, FormattingStringBuilder outStream)
        {
            // Without the subtree reader, ReadToFollowing would keep searching past the end of
            // this list into the rest of presentation.xml.
            using (XmlReader listReader = xmlReader.ReadSubtree())
            {
                while (listReader.ReadToFollowing(idTag))
                {
                    var relId = listReader.GetAttribute(XSD.Presentation.TAG_RELID);
                    // Ids that are empty or name no related part are skipped, so one dangling
                    // reference does not stop the rest of the list.
                    if (string.IsNullOrEmpty(relId) || !presentationPart.TryGetPartById(relId, out OpenXmlPart part))
                    {
                        continue;
                    }

                    ExtractPartText(part, outStream);
                    // Only slides carry notes and comments; a master's part is written alone. For
                    // each slide the order is slide text, then notes text, then comments.
                    if (part is SlidePart slidePart)
                    {
                        if (textExtractionOptionsForCurrentRequest.m_ExtractNotes && slidePart.NotesSlidePart != null)
                        {
                            ExtractPartText(slidePart.NotesSlidePart, outStream);
                        }
                        if (textExtractionOptionsForCurrentRequest.m_ExtractComments && slidePart.SlideCommentsPart != null)
                        {
                            ExtractComments(slidePart.SlideCommentsPart, outStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the text of a slide, master, notes or diagram data part: one line per paragraph,
        /// one line per table row with a tab after each cell (paragraphs of a cell joined by a
        /// space), a line of alt text (description, then title) for each shape that has one,
        /// charts, and the text of SmartArt diagrams.
        /// </summary>
        private void ExtractPartText(OpenXmlPart part, FormattingStringBuilder outStream)
        {
            // Each call owns its reader. A diagram data part is read by a nested call while this
            // reader stays open on the diagram's relationship element.
            using (Stream stream = part.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                // Paragraphs seen in the current table cell, or -1 outside a cell.
                int cellParagraphs = -1;
                while (MoveToNextElement(xmlReader, slideSkipElementList))
                {
                    // A paragraph end gives a new line only outside a table cell. Inside a cell,
                    // paragraphs are joined by the spaces written at their starts instead.
                    if (IsElementEnd(xmlReader, XSD.PARAGRAPH, XSD.NamespacePrefix.DRAWINGML_ART))
                    {
                        if (cellParagraphs < 0)
                        {
                            outStream.AppendNewLine();
                        }
                    }
                    else if (IsElementEnd(xmlReader, XSD.Presentation.TAG_COLUMN))
                    {
                        // At the end of a cell the tab closes it and cellParagraphs returns to -1,
                        // so paragraphs after the table end with new lines again. For example, a
                        // row whose cells hold paragraphs A, B and then C gives "A B", tab, "C",
                        // tab, and then the row's new line.
                        outStream.Append("\t");
                        cellParagraphs = -1;
                    }
                    else if (IsElementEnd(xmlReader, XSD.Presentation.TAG_ROW))
                    {
                        outStream.AppendNewLine();
                    }
                    else if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.LocalName)
                        {
                            case XSD.TEXT:
                                // dgm:t holds the paragraphs of a diagram point, not text.
                                if (xmlReader.Prefix == XSD.NamespacePrefix.DRAWINGML_ART)
                                {
                                    // ReadElementContentAsString consumes the run text and moves
                                    // the reader past its end element.
                                    outStream.Append(xmlReader.ReadElementContentAsString());
                                }
                                break;
                            case XSD.PARAGRAPH:
                                // The counter moves only inside a cell (short-circuit), and the
                                // post-increment tests the old value. So the first paragraph of a
                                // cell adds nothing (0 to 1) and each later one adds a space (1 to
                                // 2, and so on).
                                if (cellParagraphs >= 0 && cellParagraphs++ > 0)
                                {
                                    outStream.Append(" ");
                                }
                                break;
                            // A line break inside a cell becomes a space so that the row stays on
                            // one line.
                            case XSD.PAGEBREAK:
                                if (cellParagraphs < 0)
                                {
                                    outStream.AppendNewLine();
                                }
                                else
                                {
                                    outStream.Append(" ");
                                }
                                break;
                            case XSD.Presentation.TAG_COLUMN:
                                cellParagraphs = 0;
                                break;
                            // Writes the shape's alt text. With descr "Logo" and title "Banner"
                            // the line is "Logo Banner"; with only one of them it is just that
                            // one; with neither, nothing is written.
                            case XSD.CNVPROP:
                                var description = xmlReader.GetAttribute(XSD.Presentation.NVPR_DESCR_ATTR);
                                var title = xmlReader.GetAttribute(XSD.Presentation.NVPR_TITLE_ATTR);
                                if (!string.IsNullOrEmpty(description) || !string.IsNullOrEmpty(title))
                                {
                                    outStream.Append(description);
                                    if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(title))
                                    {
                                        outStream.Append(" ");
                                    }
                                    outStream.Append(title);
                                    outStream.AppendNewLine();
                                }
                                break;
                            // The chart's relationship id belongs to the current part, so the part
                            // is passed along for ExtractChart to resolve it.
                            case XSD.SpreadSheet.TAG_CHART_NO_PREFIX:
                                var chartRelId = xmlReader.GetAttribute(XSD.Presentation.TAG_RELID);
                                if (!string.IsNullOrEmpty(chartRelId))
                                {
                                    ExtractChart(chartRelId, part, outStream);
                                }
                                break;
                            case XSD.RELATIONSHIP_IDS:
                                var diagramRelId = xmlReader.GetAttribute(XSD.Relationship.ATTR_DATA_MODEL_WITH_PREFIX);
                                // Only the diagram-prefixed relationship element names a SmartArt
                                // diagram. Its data-model relationship leads to the part whose
                                // text is extracted by a recursive call with the same rules.
                                if (xmlReader.Prefix == XSD.Presentation.DRAWINGML_DIAGRAM && !string.IsNullOrEmpty(diagramRelId) &&
                                    part.TryGetPartById(diagramRelId, out OpenXmlPart diagramPart))
                                {
                                    ExtractPartText(diagramPart, outStream);
                                }
                                break;
                        }
                    }
                }
            }
            // Every part, including a nested diagram part, ends with one extra new line that
            // separates it from what follows.
            outStream.AppendNewLine();
        }

        /// <summary>
        /// Writes each comment as the Word comments are: "author, date" on one line, then the text.
        /// </summary>
        private void ExtractComments(SlideCommentsPart commentsPart, FormattingStringBuilder outStream)
        {
            using (Stream stream = commentsPart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                // A comment's start tag comes before its text child, so each header line is
                // written before its text.
                while (MoveToNextElement(xmlReader, commentSkipElementList))
                {
                    if (xmlReader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    switch (xmlReader.LocalName)
                    {
                        case XSD.Presentation.TAG_COMMENT:
                            var authorId = xmlReader.GetAttribute(XSD.Presentation.COMMENT_AUTHORID_ATTR);
                            // The author name and ", " are written only when the id maps to a
                            // non-empty name. Otherwise the header holds only the date attribute,
                            // for example "Author1, " plus the date, or the date alone.
                            if (authorId != null && commentAuthors.TryGetValue(authorId, out string author) && !string.IsNullOrEmpty(author))
                            {
                                outStream.Append(author);
                                outStream.Append(", ");
                            }
                            outStream.Append(xmlReader.GetAttribute(XSD.Presentation.COMMENT_DATE_ATTR));
                            outStream.AppendNewLine();
                            break;
                        case XSD.Presentation.TAG_TEXT:
                            // Writes the comment text and then a new line; reading the content
                            // moves the reader past the text element.
                            outStream.Append(xmlReader.ReadElementContentAsString());
                            outStream.AppendNewLine();
                            break;
                    }
                }
            }
        }
    }
}
