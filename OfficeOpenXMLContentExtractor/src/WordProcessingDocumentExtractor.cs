/*
 * Pulls plain text out of a WordprocessingML package by streaming each part's XML with XmlReader
 * into a FormattingStringBuilder. ExtractText writes headers and footers first, then the main
 * body, then footnotes, endnotes, comments and glossary, each gated by a request option, and
 * flushes at the end. Every part is walked with MoveToNextElement, which skips ignored subtrees.
 * ProcessTextElement dispatches nodes by local name and recurses into tables, paragraphs and runs,
 * passing down a Style that only tracks all-caps. The style dictionary is read once, on the first
 * style lookup, and drawings, diagrams, VML shapes, charts, hyperlinks and field codes add alt
 * text, link targets or the text of their own parts.
 */
namespace OfficeOpenXMLContentExtractor
{
    using DocumentFormat.OpenXml.Packaging;
    using OfficeOpenXMLContentExtractor.ManagedSPI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;

    public class WordProcessingDocumentExtractor : TextExtractor
    {
        /// <summary>
        /// Names are compared with LocalName only, so an element with one of these names is skipped
        /// in any namespace, together with its whole subtree. Several are property containers such
        /// as sectPr, tcPr and trPr. Skipping Fallback leaves the mc:Choice branch of an
        /// AlternateContent block as the one that gets walked, so content carried in both branches
        /// is written once.
        /// </summary>
        private static string[] xmlElementsToIgnoreArray = new string[] { "sectPr", "tcPr", "trPr", "rsid", "qFormat", "rFonts", "semiHidden", "tabs",
         "bodyPr", "lstStyle", "cxnLst", "bg", "whole", "extLst", "Fallback", "latentStyles", "docDefaults" };
        /// <summary>
        /// HashSet built from the list above, so the check MoveToNextElement makes on every node it
        /// reads is a constant-time lookup.
        /// </summary>
        private static HashSet<string> xmlElementsToIgnore = new HashSet<string>(xmlElementsToIgnoreArray);

        /// <summary>
        /// Cache of style definitions keyed by styleId. It stays null until GetStyle first needs a
        /// style. ReadStyles then fills it once for the life of this extractor, and after that the
        /// body walk only reads from it.
        /// </summary>
        private Dictionary<string, Style> styles;

        /// <summary>
        /// Opens the package read-only (the false argument) and stores it in the inherited package
        /// field, which every Extract method casts back to WordprocessingDocument.
        /// </summary>
        public WordProcessingDocumentExtractor(PluginContext pluginContext, Stream inputStream, ManagedSPI.Encoding outputEncoding) : base(pluginContext, outputEncoding) =>
            package = WordprocessingDocument.Open(inputStream, false);

        /// <summary>
        /// Runs one extraction in a fixed order: headers and footers, main body, then notes,
        /// comments and glossary. Header and footer text therefore comes before body text in the
        /// output. Pre- and post-processing catch XmlException section by section, but a parse
        /// error in the main body reaches the handler here, is logged as WARNING and rethrown, so
        /// the request fails.
        /// </summary>
        protected override void ExtractText(Stream outStream)
        {
            ThrowIfNull();
            // A new builder is made on each call, so no buffered text carries over from one
            // request to the next.
            var textOutput = new FormattingStringBuilder(outStream, outputEncoding, MAX_BUFFER_OUTPUT);

            try
            {
                PreTextProcess(textOutput);
                ProcessMainDocumentText(textOutput);
                PostTextProcess(textOutput);
            }
            catch (InterruptedException)
            {
                // InterruptedException ends the walk wherever it is raised, including inside the
                // header, footer or note sections, because those only catch XmlException. This
                // handler then returns normally, so the caller sees success.
                pluginContext.Logger.LogMessage(LogLevel.INFO, "Text extraction limit reached, returning success");
            }
            catch (InvalidOperationException e)
            {
                pluginContext.Logger.LogMessage(LogLevel.WARNING, "An asynchronous operation is already in progress." + e.StackTrace);
                throw e;
            }
            catch (XmlException e)
            {
                pluginContext.Logger.LogMessage(LogLevel.WARNING, "Exception occurred while parsing the XML document part" + e.StackTrace);
                throw e;
            }
        }

        /// <summary>
        /// Headers and footers each have their own try block. A malformed header part is logged at
        /// FINE and footers are still attempted. Text appended before the parse error stays in the
        /// output; only the rest of that section, including any later header parts, is skipped.
        /// </summary>
        private void PreTextProcess(FormattingStringBuilder preTextOutput)
        {
            try
            {
                //Extract the headers
                if (textExtractionOptionsForCurrentRequest.m_ExtractHeaders)
                    ExtractHeaders(preTextOutput);
            }
            catch (XmlException e)
            {
                pluginContext.Logger.LogMessage(LogLevel.FINE, "Exception occurred while parsing the XML document part" + e.StackTrace);
            }

            try
            {
                //Extract the footers
                if (textExtractionOptionsForCurrentRequest.m_ExtractFooters)
                    ExtractFooters(preTextOutput);

            }
            catch (XmlException e)
            {
                pluginContext.Logger.LogMessage(LogLevel.FINE, "Exception occurred while parsing the XML document part" + e.StackTrace);
            }

        }
        /// <summary>
        /// Uses the same per-section isolation as PreTextProcess. An XmlException in notes,
        /// comments or glossary is logged at FINE and the next section still runs. The output order
        /// follows the call order: footnotes, endnotes, comments, glossary.
        /// </summary>
        private void PostTextProcess(FormattingStringBuilder postTextOutput)
        {
            try
            {
                //Extract the notes
                if (textExtractionOptionsForCurrentRequest.m_ExtractNotes)
                    ExtractNotes(postTextOutput);

            }
            catch (XmlException e)
            {
                pluginContext.Logger.LogMessage(LogLevel.FINE, "Exception occurred while parsing the XML document part" + e.StackTrace);
            }

            try
            {
                //Extract the comments
                if (textExtractionOptionsForCurrentRequest.m_ExtractComments)
                    ExtractComments(postTextOutput);
            }
            catch (XmlException e)
            {
                pluginContext.Logger.LogMessage(LogLevel.FINE, "Exception occurred while parsing the XML document part" + e.StackTrace);
            }

            try
            {
                //Extract the glossary
                if (textExtractionOptionsForCurrentRequest.m_ExtractGlossary)
                    ExtractGlossary(postTextOutput);
            }
            catch (XmlException e)
            {
                pluginContext.Logger.LogMessage(LogLevel.FINE, "Exception occurred while parsing the XML document part" + e.StackTrace);
            }

            // Only this step flushes explicitly. It runs after notes, comments and the glossary, so it is
            // also reached when those options are off.
            postTextOutput.FlushToOutputStream();
        }

        /// <summary>
        /// Walks the main document part from the top. Only start elements are dispatched, so end
        /// tags, whitespace and stray text at this level are passed over. Handlers that descend
        /// (tables, paragraphs, runs) consume their children up to their own end tag, so when
        /// control comes back here the reader is already past that subtree. If the package has no
        /// main document part, no body text is written.
        /// </summary>
        private void ProcessMainDocumentText(FormattingStringBuilder textOutput)
        {
            //Process and Extract the main document body
            WordprocessingDocument documentDOM = package as WordprocessingDocument;

            var part = documentDOM.MainDocumentPart;
            if (part != null)
            {
                using (var stream = documentDOM.MainDocumentPart.GetStream())
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    // Each pass advances at least one node, so the loop ends when the part runs
                    // out.
                    while (MoveToNextElement(reader))
                    {
                        if (reader.IsStartElement())
                            ProcessElementMain(part, reader, textOutput);
                    }
                }
            }
        }

        /// <summary>
        /// Advances one node of any kind, not only elements: text, whitespace and end tags also
        /// return true. If the node's local name is in the ignore set, Skip jumps past its subtree,
        /// and this repeats while the following node is ignored as well, for example a sectPr
        /// followed directly by another ignored sibling. False comes only when Read finds no more
        /// input.
        /// </summary>
        private bool MoveToNextElement(XmlReader reader)
        {
            //Move to the next valid element.
            while (reader.Read())
            {
                while (xmlElementsToIgnore.Contains(reader.LocalName))
                    reader.Skip();

                return true;
            }

            //No more elements
            return false;
        }

        /// <summary>
        /// Text-bearing elements are tried first. Only when ProcessTextElement does not claim the
        /// node is the namespace prefix checked. Prefixes are compared as the literal strings
        /// written in the XML, so a part that binds these namespaces to other prefixes falls
        /// through to the default case. The style is passed down so runs nested in tables and
        /// paragraphs keep the caps setting.
        /// </summary>
        private void ProcessElementMain(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput, Style style = null)
        {
            if (ProcessTextElement(currentPart, reader, textOutput, style))
                return;

            //Process the special prefixes which indicate the xml element will have text which needs to be extracted
            switch (reader.Prefix)
            {
                case "o":
                    ProcessOfficePrefix(reader, textOutput);
                    break;
                case "dgm":
                    ProcessDiagramPrefix(currentPart, reader, textOutput);
                    break;
                case "v":
                    ProcessVmlPrefix(currentPart, reader, textOutput);
                    break;
                case "c":
                case "cx":
                    ProcessChartPrefix(currentPart, reader, textOutput);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// From the Open XML SDK.
        /// 
        ///     public enum NoteType
        ///     {
        ///         Separator,
        ///         Continuation,
        ///         Normal,
        ///     }
        /// </summary>
        private void ExtractNotes(FormattingStringBuilder output)
        {
            // Footnotes and endnotes are walked the same way. For each w:footnote or w:endnote
            // start tag the id attribute is written, and then the note's paragraphs follow through
            // ProcessTextElement as the reader moves into its children. For footnotes with ids 1
            // and 2, the output is 1, the first note's paragraphs, 2, the second note's
            // paragraphs. The body shows the same numbers through footnoteReference.
            WordprocessingDocument documentDOM = package as WordprocessingDocument;

            //Extract footnote
            var footnotesPart = documentDOM.MainDocumentPart.FootnotesPart;
            // FootnotesPart is null when the document has no footnotes, and the section is then
            // skipped.
            if (footnotesPart != null)
            {
                using (var stream = footnotesPart.GetStream())
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    // Only w-prefixed nodes are handled here. Content under other prefixes is
                    // still reached when it is nested inside a note's paragraphs.
                    while (MoveToNextElement(reader))
                    {
                        switch (reader.Prefix)
                        {
                            case "w":
                                switch (reader.LocalName)
                                {
                                    case "footnote":
                                        {
                                            if (reader.HasAttributes)
                                            {
                                                // The reader moves onto the attributes here. The
                                                // next MoveToNextElement call reads on from the
                                                // element into the note's first child.
                                                while (reader.MoveToNextAttribute())
                                                {
                                                    if (reader.LocalName == "id")
                                                    {
                                                        string footnoteId = reader.Value;
                                                        if (!string.IsNullOrEmpty(footnoteId))
                                                        {
                                                            /// Neither the Separator nor the Continuation or the Placeholder note should be extracted.
                                                            /// The -1 Id note is a combination of the Separator and Continuation notes which will imply that DLP will unnecessarily process 2 nearly equal files.
                                                            /// The 0 Id note is the Placeholder note.
                                                            ///
                                                            if (!string.IsNullOrEmpty(footnoteId) && !footnoteId.Equals("0") && !footnoteId.Equals("-1"))
                                                                output.Append(footnoteId);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        // Everything other than the note wrapper, such as its
                                        // paragraphs, goes to ProcessTextElement with
                                        // footnotesPart as the owning part. Relationship ids
                                        // inside a note, such as hyperlinks or charts in its runs,
                                        // are therefore resolved against the footnotes part rather
                                        // than the main document.
                                        ProcessTextElement(footnotesPart, reader, output);
                                        break;
                                }
                                break;
                        }
                    }
                }
            }

            //Extract endnote
            EndnotesPart endnotesPart = documentDOM.MainDocumentPart.EndnotesPart;
            // Same walk as for footnotes, applied to the endnotes part.
            if (endnotesPart != null)
            {
                using (var stream = endnotesPart.GetStream())
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    while (MoveToNextElement(reader))
                    {
                        switch (reader.Prefix)
                        {
                            case "w":
                                switch (reader.LocalName)
                                {
                                    case "endnote":
                                        {
                                            if (reader.HasAttributes)
                                            {
                                                while (reader.MoveToNextAttribute())
                                                {
                                                    if (reader.LocalName == "id")
                                                    {
                                                        string endnoteId = reader.Value;
                                                        if (!string.IsNullOrEmpty(endnoteId))
                                                        {
                                                            /// Neither the Separator nor the Continuation or the Placeholder note should be extracted.
                                                            /// The -1 Id note is a combination of the Separator and Continuation notes which will imply that DLP will unnecessarily process 2 nearly equal files.
                                                            /// The 0 Id note is the Placeholder note.
                                                            ///
                                                            if (!string.IsNullOrEmpty(endnoteId) && !endnoteId.Equals("0") && !endnoteId.Equals("-1"))
                                                                output.Append(endnoteId);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        ProcessTextElement(endnotesPart, reader, output);
                                        break;
                                }
                                break;
                        }
                    }
                }
                // One newline closes the endnotes section. It is written only when an endnotes
                // part exists.
                output.AppendNewLine();
            }
        }

        /// <summary>
        /// Unlike the other sections, the glossary is read through the SDK's typed DOM, and
        /// touching GlossaryDocument loads the whole part into memory. Each top-level child adds
        /// its InnerText, which joins the text of all its descendants with no separators.
        /// Consecutive children are appended back to back, with no newline between them.
        /// </summary>
        private void ExtractGlossary(FormattingStringBuilder output)
        {
            WordprocessingDocument documentDOM = package as WordprocessingDocument;

            // Extract glossary
            if (documentDOM.MainDocumentPart.GlossaryDocumentPart != null && documentDOM.MainDocumentPart.GlossaryDocumentPart.GlossaryDocument != null)
            {
                foreach (var openXmlElement in documentDOM.MainDocumentPart.GlossaryDocumentPart.GlossaryDocument)
                {
                    string text = openXmlElement.InnerText;
                    if (!string.IsNullOrEmpty(text))
                        output.Append(text);
                }
            }
        }

        /// <summary>
        /// For each w:comment the author and date attributes are written, and the comment's
        /// paragraphs follow through ProcessTextElement. The output follows the attribute order in
        /// the XML: author A then date D gives "A, D", while a comment whose date comes before its
        /// author gives "DA, ". Other attributes, such as id and initials, are ignored.
        /// </summary>
        private void ExtractComments(FormattingStringBuilder output)
        {
            WordprocessingDocument documentDOM = package as WordprocessingDocument;

            //Extract comments
            var commentsPart = documentDOM.MainDocumentPart.WordprocessingCommentsPart;
            if (commentsPart != null)
            {
                using (var stream = documentDOM.MainDocumentPart.WordprocessingCommentsPart.GetStream())
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    while (MoveToNextElement(reader))
                    {
                        switch (reader.Prefix)
                        {
                            case "w":
                                switch (reader.LocalName)
                                {
                                    case "comment":
                                        {
                                            if (reader.HasAttributes)
                                            {
                                                // Empty attribute values are dropped before the name
                                                // is checked, so an empty author writes neither the
                                                // name nor the comma.
                                                while (reader.MoveToNextAttribute())
                                                {
                                                    if (!string.IsNullOrEmpty(reader.Value))
                                                    {
                                                        switch (reader.LocalName)
                                                        {
                                                            case "author": //author attribute
                                                                output.Append(reader.Value);
                                                                output.Append(", ");
                                                                break;
                                                            case "date": // date attribute
                                                                output.Append(reader.Value);
                                                                break;
                                                            default: break;
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        ProcessTextElement(commentsPart, reader, output);
                                        break;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each header part is bracketed by HEADER_START and HEADER_END and followed by a newline.
        /// The markers are written whether or not the part holds any text, so three header parts
        /// give three bracketed blocks. Only w-prefixed nodes start a dispatch here; nested drawing
        /// and chart content is reached through ProcessParagraphElement and ProcessRunElement.
        /// </summary>
        private void ExtractHeaders(FormattingStringBuilder output)
        {
            WordprocessingDocument documentDOM = package as WordprocessingDocument;

            //Extract the headers
            var headerParts = documentDOM.MainDocumentPart.HeaderParts;
            if (headerParts != null)
            {
                foreach (var headerPart in headerParts)
                {
                    output.Append(HEADER_START);

                    // The reader belongs to this header part, and headerPart is passed on so
                    // relationship ids in the header resolve against it.
                    using (var stream = headerPart.GetStream())
                    using (XmlReader reader = XmlReader.Create(stream))
                    {
                        while (MoveToNextElement(reader))
                        {
                            switch (reader.Prefix)
                            {
                                case "w":
                                    ProcessTextElement(headerPart, reader, output);
                                    break;
                            }
                        }
                    }
                    output.Append(HEADER_END);
                    output.AppendNewLine();
                }
            }
        }

        /// <summary>
        /// Mirrors ExtractHeaders, with FOOTER_START and FOOTER_END around each footer part and a
        /// newline after each.
        /// </summary>
        private void ExtractFooters(FormattingStringBuilder output)
        {
            WordprocessingDocument documentDOM = package as WordprocessingDocument;


            //Extract the footers
            var footerParts = documentDOM.MainDocumentPart.FooterParts;
            if (footerParts != null)
            {
                foreach (var footerPart in footerParts)
                {
                    output.Append(FOOTER_START);

                    using (var stream = footerPart.GetStream())
                    using (XmlReader reader = XmlReader.Create(stream))
                    {
                        while (MoveToNextElement(reader))
                        {
                            switch (reader.Prefix)
                            {
                                case "w":
                                    ProcessTextElement(footerPart, reader, output);
                                    break;
                            }
                        }
                    }
                    output.Append(FOOTER_END);
                    output.AppendNewLine();
                }
            }
        }

        /// <summary>
        /// Handles o:signatureline, whose signer details are held in attributes rather than in text
        /// nodes. Each non-empty suggestedsigner or suggestedsigner2 value goes on its own line.
        /// Other o: elements write nothing.
        /// </summary>
        private void ProcessOfficePrefix(XmlReader reader, FormattingStringBuilder textOutput)
        {
            switch (reader.LocalName)
            {
                case "signatureline":
                    {
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (!string.IsNullOrEmpty(reader.Value))
                                {
                                    switch (reader.LocalName)
                                    {
                                        case "suggestedsigner":
                                        case "suggestedsigner2":
                                            textOutput.Append(reader.Value);
                                            textOutput.AppendNewLine();
                                            break;
                                        default:
                                            break;
                                    }

                                }
                                    
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// A dgm:relIds element only points at the SmartArt parts. Its dm attribute is the
        /// relationship id of the diagram data part, which holds the node text, so only that one is
        /// followed. The layout, style and colour ids are passed over.
        /// </summary>
        private void ProcessDiagramPrefix(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput)
        {
            switch (reader.LocalName)
            {
                case "relIds":
                    {
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.LocalName)
                                {
                                    case "dm":
                                        // The id is resolved against currentPart, the part in
                                        // which this element was found.
                                        string id = reader.Value;
                                        if (!string.IsNullOrEmpty(id))
                                            ExtractDiagram(id, currentPart, textOutput);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Covers legacy VML: the alt attribute of v:shape, the contents of v:textbox, and the
        /// string attribute of v:textpath. Each of the three ends with a newline after the text it
        /// writes.
        /// </summary>
        private void ProcessVmlPrefix(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput)
        {
            switch (reader.LocalName)
            {
                case "shape":
                    {
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.LocalName)
                                {
                                    case "alt":
                                        {
                                            string shapeText = reader.Value;
                                            if (!string.IsNullOrEmpty(shapeText))
                                            {
                                                textOutput.Append(shapeText);
                                                textOutput.AppendNewLine();
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    break;
                case "textbox":
                    {
                        // The text box's descendants are read here rather than back in the caller,
                        // and reading stops at the closing textbox tag. Each node goes to
                        // ProcessTextElement with no style, so caps from an enclosing table or
                        // paragraph are not applied inside the box.
                        while (MoveToNextElement(reader))
                        {
                            if (IsElementEnd(reader, "textbox"))
                            {
                                textOutput.AppendNewLine();
                                break;
                            }
                            else
                            {
                                // Nodes that ProcessTextElement does not claim are simply read
                                // past.
                                ProcessTextElement(currentPart, reader, textOutput);
                            }
                        }
                    }
                    break;
                case "textpath":
                    // MoveToNextAttribute returns false when there are no attributes, so no
                    // HasAttributes check is needed.
                    while (reader.MoveToNextAttribute())
                    {
                        switch (reader.LocalName)
                        {
                            case "string":
                                string tpVal = reader.Value;
                                if (!string.IsNullOrEmpty(tpVal))
                                {
                                    textOutput.Append(tpVal);
                                    textOutput.AppendNewLine();
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// c:chart and cx:chart name the chart part through their r:id attribute. Because the match
        /// is on LocalName, that attribute is found whatever its prefix. The id and the owning part
        /// are handed to ExtractChart.
        /// </summary>
        private void ProcessChartPrefix(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput)
        {
            switch (reader.LocalName)
            {
                case "chart":
                    {
                        while (reader.MoveToNextAttribute())
                        {
                            switch (reader.LocalName)
                            {
                                case "id":
                                    {
                                        string id = reader.Value;
                                        if (!string.IsNullOrEmpty(id))
                                            ExtractChart(id, currentPart, textOutput);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Dispatches by local name, ignoring the prefix, so w:t in the body and a:t in a diagram
        /// part take the same path. It returns true whenever it recognises the node, even if
        /// nothing is written, as with an empty t or with delText when tracked changes are off.
        /// That keeps ProcessElementMain from also trying the prefix handlers. The style is applied
        /// only to t and delText and is handed on to paragraphs and runs.
        /// </summary>
        private bool ProcessTextElement(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput, Style style = null)
        {
            switch (reader.LocalName)
            {
                case "t":
                    // ReadString leaves the reader on the end tag, so the caller's next
                    // MoveToNextElement reads the node after it, such as a br in the same run.
                    string text = reader.ReadString();
                    if (!string.IsNullOrEmpty(text))
                    {
                        // ToUpper uses the current culture, so the upper-cased form of some
                        // letters can depend on the machine's locale.
                        if (style != null && style.AllCaps)
                            text = text.ToUpper();
                        textOutput.Append(text);
                    }
                    return true;
                // delText is deleted text kept for revision tracking. When the request does not
                // ask for tracked changes, the element is still claimed but not read. Its text
                // node then comes back through MoveToNextElement, and no handler writes it.
                case "delText":
                    if (!textExtractionOptionsForCurrentRequest.m_ExtractTrackedChanges)
                        return true;
                    // ReadString stops on the delText end tag, in the same way as for t.
                    string delText = reader.ReadString();
                    if (!string.IsNullOrEmpty(delText))
                    {
                        if (style != null && style.AllCaps)
                            delText = delText.ToUpper();
                        textOutput.Append(delText);
                    }
                    return true;
                // cr and br both become a newline. The break type, such as page or column, is not
                // distinguished.
                case "cr":
                case "br":
                    textOutput.AppendNewLine();
                    return true;
                // A tab becomes a single space, so the words on either side stay apart.
                case "tab":
                    textOutput.Append(" ");
                    return true;
                case "tbl":
                    ProcessTableElement(currentPart, reader, textOutput);
                    return true;
                case "p":
                    // An empty <w:p/> has no closing tag for ProcessParagraphElement to stop at,
                    // so it is claimed without being walked.
                    if (!reader.IsEmptyElement)
                        ProcessParagraphElement(currentPart, reader, textOutput, style);
                    return true;
                case "r":
                    ProcessRunElement(currentPart, reader, textOutput, style);
                    return true;
                // wp:docPr describes a drawing. Its descr attribute is the alt text and is written
                // on its own line; the other attributes are not written.
                case "docPr":
                    if (reader.HasAttributes)
                    {
                        while (reader.MoveToNextAttribute())
                        {
                            switch (reader.LocalName)
                            {
                                case "descr":
                                    {
                                        string descr = reader.Value;
                                        if (!string.IsNullOrEmpty(descr))
                                        {
                                            textOutput.Append(descr);
                                            textOutput.AppendNewLine();
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    return true;
                case "footnoteReference":
                case "endnoteReference":
                    if (reader.HasAttributes)
                    {
                        while (reader.MoveToNextAttribute())
                        {
                            switch (reader.LocalName)
                            {
                                case "id":
                                    {
                                        string reference = reader.Value;
                                        if (!string.IsNullOrEmpty(reference))
                                        {
                                            // The leading space keeps the number off the preceding
                                            // word. For example, id 3 after "word" gives "word 3",
                                            // the same id that heads the note in ExtractNotes.
                                            textOutput.Append(" " + reference);
                                        }
                                        else
                                            break;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    return true;
                case "checkBox":
                    ProcessCheckboxElement(currentPart, reader, textOutput);
                    return true;
                // Only the r:id form is resolved; it points to an external target through a
                // reference relationship. A hyperlink with only an anchor writes nothing here. The
                // reader is left on the attributes, so the caller's loop reads the link's runs
                // afterwards, and the output is " {HYPERLINK target} " followed by the display
                // text.
                case "hyperlink":
                    {
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Prefix == "r" && reader.LocalName == "id")
                                {
                                    string hyperlinkId = reader.Value;
                                    if (!string.IsNullOrEmpty(hyperlinkId))
                                    {
                                        ExtractHyperlink(currentPart, hyperlinkId, textOutput);
                                    }
                                }
                            }
                        }
                    }
                    return true;
                case "instrText":
                    // ProcessInstrText reads the element's whole content. An empty element has
                    // nothing to parse.
                    if (!reader.IsEmptyElement)
                        ProcessInstrText(currentPart, reader, textOutput);
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Reads the legacy form field's checkBox children up to its closing tag and writes "X" for
        /// a ticked state. w:default counts when its val is true. w:checked counts when its val is
        /// true or when it has no attributes at all. If both count, the output is "XX"; a box that
        /// is neither writes nothing.
        /// </summary>
        private void ProcessCheckboxElement(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput)
        {
            while (!IsElementEnd(reader, "checkBox") && MoveToNextElement(reader))
            {
                if (reader.LocalName == "default")
                {
                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.LocalName == "val")
                        {
                            string checkBox = reader.Value;
                            if (!string.IsNullOrEmpty(checkBox) && XSD.IsBooleanAttributeTrue(checkBox))
                                textOutput.Append("X");
                        }
                    }
                }
                else if (reader.LocalName == "checked")
                {
                    // Tracks whether the element had any attributes, so that a bare <w:checked/>
                    // can be told apart from one whose val is false.
                    bool hasNoAttributes = true;
                    while (reader.MoveToNextAttribute())
                    {
                        hasNoAttributes = false;
                        if (reader.LocalName == "val")
                        {
                            string isChecked = reader.Value;
                            if (!string.IsNullOrEmpty(isChecked) && XSD.IsBooleanAttributeTrue(isChecked))
                                textOutput.Append("X");
                        }
                    }
                    if (hasNoAttributes)
                        textOutput.Append("X");
                }
            }
        }

        /// <summary>
        /// Walks a w:tbl up to its closing tag. The tblStyle named in tblPr becomes the style for
        /// every row and cell below it. It starts as a fresh copy, so caps from the enclosing
        /// context are not inherited and the cached dictionary entry is never changed. Rows, cells
        /// and their paragraphs go through ProcessElementMain with that style, and a table with no
        /// known style passes null.
        /// </summary>
        private void ProcessTableElement(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput)
        {
            Style activeStyle = null;

            while (!IsElementEnd(reader, "tbl") && MoveToNextElement(reader))
            {
                if (reader.LocalName == "tblPr")
                {
                    // The tblPr children are read inside this inner loop, so they never reach
                    // ProcessElementMain.
                    while (!IsElementEnd(reader, "tblPr") && MoveToNextElement(reader))
                    {
                        switch (reader.LocalName)
                        {
                            case "tblStyle":
                                if (reader.HasAttributes)
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        switch (reader.LocalName)
                                        {
                                            case "val": // translate the value of the tblStyle element
                                                {
                                                    string val = reader.Value;
                                                    // GetStyle loads the style definitions on its first
                                                    // call. An unknown id leaves activeStyle as it was.
                                                    if (!string.IsNullOrEmpty(val) && GetStyle(val, out Style tableStyle))
                                                        activeStyle = new Style().Copy(tableStyle);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                else
                    ProcessElementMain(currentPart, reader, textOutput, activeStyle);
            }
        }

        /// <summary>
        /// A paragraph gets a newline before and after it, so two consecutive paragraphs have two
        /// newline calls between their texts. pPr is read first, and its pStyle is layered under
        /// the incoming style, such as a table's, with Style.Resolve. Reassigning activeStyle
        /// changes only this call's copy of the reference; the caller's style is untouched. The
        /// resulting style reaches each run through ProcessElementMain.
        /// </summary>
        private void ProcessParagraphElement(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput, Style activeStyle)
        {
            textOutput.AppendNewLine();

            while (!IsElementEnd(reader, "p") && MoveToNextElement(reader))
            {
                if (reader.LocalName == "pPr")
                {
                    while (!IsElementEnd(reader, "pPr") && MoveToNextElement(reader))
                    {
                        switch (reader.LocalName)
                        {
                            case "pStyle":
                                if (reader.HasAttributes)
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        switch (reader.LocalName)
                                        {
                                            case "val":
                                                {
                                                    string val = reader.Value;
                                                    if (!string.IsNullOrEmpty(val) && GetStyle(val, out Style paraStyle))
                                                        activeStyle = Style.Resolve(activeStyle, paraStyle);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                break;
                            case "rPr":
                                // Only pStyle is used from pPr, so the paragraph-mark run
                                // properties are passed over in one Skip rather than node by node.
                                reader.Skip();
                                break;
                            default:
                                break;
                        }
                    }
                }
                else
                    ProcessElementMain(currentPart, reader, textOutput, activeStyle);
            }
            textOutput.AppendNewLine();
        }

        /// <summary>
        /// Walks a w:r to its end tag. In rPr, an rStyle is layered under the paragraph's style
        /// with Resolve. A caps or smallCaps element instead replaces the style with a new one that
        /// holds only that direct setting, and the scan of rPr ends there. Since rStyle comes
        /// before caps in rPr, a run with both ends up with the caps element's value. The remaining
        /// children (t, br, tab, drawings) are dispatched with the resulting style.
        /// </summary>
        private void ProcessRunElement(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput, Style activeStyle)
        {
            while (!IsElementEnd(reader, "r") && MoveToNextElement(reader))
            {
                if (reader.LocalName == "rPr")
                {
                    while (!IsElementEnd(reader, "rPr") && MoveToNextElement(reader))
                    {
                        if (reader.LocalName == "caps" || reader.LocalName == "smallCaps")
                        {
                            // The new style holds only this direct setting, so it takes the place
                            // of any caps value from the table, paragraph or run style.
                            activeStyle = new Style();
                            activeStyle.IsAllCapsPropertySet = true;
                            activeStyle.AllCaps = Style.ReadCapsElement(reader);
                            // Leaving the inner loop here sends any rPr siblings after caps to the
                            // outer loop, where they are dispatched as ordinary nodes.
                            break;
                        }

                        switch (reader.LocalName)
                        {
                            case "rStyle":
                                if (reader.HasAttributes)
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        switch (reader.LocalName)
                                        {
                                            case "val":
                                                {
                                                    string val = reader.Value;
                                                    if (!string.IsNullOrEmpty(val) && GetStyle(val, out Style runStyle))
                                                        activeStyle = Style.Resolve(activeStyle, runStyle);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                else
                    ProcessElementMain(currentPart, reader, textOutput, activeStyle);
            }
        }

        /// <summary>
        /// ReadInnerXml returns the element's content as markup, so an ampersand in the instruction
        /// arrives as &amp;amp;, which WriteHyperlink turns back into &amp;. The trimmed text is
        /// split at its first space into the field name and its arguments. A lone "HYPERLINK" with
        /// no arguments gives one piece and writes nothing. Only HYPERLINK is handled: its first
        /// argument, quoted or bare, is the target, and a later \o switch supplies tooltip text
        /// that is parsed the same way.
        /// </summary>
        private void ProcessInstrText(OpenXmlPart currentPart, XmlReader reader, FormattingStringBuilder textOutput)
        {
            // instrText in a field may include file paths which need to be extracted
            var text = reader.ReadInnerXml().Trim().Split(' ', 2);
            if (text.Length == 2)
            {
                switch (text[0])
                {
                    case "HYPERLINK":
                        {
                            string hyperlink = text[1].Trim();
                            StringBuilder hyperlinkSb = new StringBuilder();

                            bool isQuotedString = false;
                            // First Argument should be the link destination, followed by switches like "\o"
                            int i = 0;
                            // For the arguments "a b.docx" \o "see file": the opening quote sets
                            // isQuotedString, the space inside the quotes is kept, and the closing
                            // quote stops the loop with i on it, giving the target a b.docx. A
                            // bare target, as in a.docx \o x, stops at the first space instead.
                            for (; i < hyperlink.Length; i++)
                            {
                                var c = hyperlink[i];
                                if (c == '\"')
                                {
                                    if (isQuotedString)
                                        break;

                                    isQuotedString = true;
                                    continue;
                                }
                                else if (c == ' ')
                                {
                                    if (!isQuotedString)
                                        break;
                                }
                                hyperlinkSb.Append(c);
                            }
                            WriteHyperlink(textOutput, hyperlinkSb.ToString());

                            // "\o" switch indicates tooltip text
                            i = hyperlink.IndexOf("\\o", i);
                            if (i != -1)
                            {
                                i += "\\o".Length;
                                // Proceed till you get to the start of the quoted string
                                while (i < hyperlink.Length && hyperlink[i] == ' ') { i++; }

                                StringBuilder tooltip = new StringBuilder();
                                isQuotedString = false;

                                for (; i < hyperlink.Length; i++)
                                {
                                    var c = hyperlink[i];
                                    if (c == '\"')
                                    {
                                        if (isQuotedString)
                                            break;

                                        isQuotedString = true;
                                        continue;
                                    }
                                    else if (c == ' ')
                                    {
                                        if (!isQuotedString)
                                            break;
                                    }

                                    tooltip.Append(c);
                                }
                                // The tooltip follows the trailing space of the hyperlink marker.
                                // Without a \o switch, nothing more is written.
                                textOutput.Append(tooltip.ToString());
                            }
                        }
                        break;
                    default:
                        break;
                }

            }
        }

        /// <summary>
        /// Lazy lookup: the first call builds the whole dictionary through ReadStyles, and later
        /// calls only query it. An id that is not defined returns false with style set to null, and
        /// the callers then keep their current style.
        /// </summary>
        private bool GetStyle(string styleId, out Style style)
        {
            if (styles == null)
                ReadStyles();

            if (styles.TryGetValue(styleId, out Style outStyle))
            {
                style = outStyle;
                return true;
            }
            style = null;
            return false;
        }

        /// <summary>
        /// Reads the style tags from styles.xml and constructs a dictionary of simplified styles to be used when extracting text from document body.
        /// </summary>
        private void ReadStyles()
        {
            // Makes a single forward pass over the style definitions. Each w:style start tag with
            // a styleId begins a new Style, basedOn copies the caps fields from a parent that has
            // already been stored, the first caps or smallCaps in the style sets AllCaps, and the
            // closing style tag stores the object under its Id. A parent defined later in the file
            // therefore contributes nothing. Dictionary.Add needs each Id to be new, and a
            // repeated one raises ArgumentException.
            styles = new Dictionary<string, Style>();

            WordprocessingDocument documentDOM = package as WordprocessingDocument;

            using (var stream = documentDOM.MainDocumentPart.StyleDefinitionsPart.GetStream())
            using (XmlReader reader = XmlReader.Create(stream))
            {
                // Placeholder with an empty id. It is replaced as soon as a style tag with a
                // non-empty styleId is read.
                Style activeStyle = new Style("");
                var isAllCapsSet = false;
                while (MoveToNextElement(reader))
                {
                    // MoveToNextElement also returns end tags, and that is how the end of each
                    // style is detected here.
                    if (!reader.IsStartElement())
                    {
                        // The style's metadata is collected. Add it to the dictionary.
                        switch (reader.LocalName)
                        {
                            case "style":
                                styles.Add(activeStyle.Id, activeStyle);
                                break;
                        }
                        continue;
                    }
                    switch (reader.LocalName)
                    {
                        case "docDefaults":
                            continue;
                        case "style":
                            // Initialize a new style object with the previous parent styling as default
                            if (reader.HasAttributes)
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    switch (reader.LocalName)
                                    {
                                        case "styleId":
                                            {
                                                var styleId = reader.Value;
                                                if (!string.IsNullOrEmpty(styleId))
                                                {
                                                    activeStyle = new Style(styleId);
                                                    // The caps guard is reset only here, so a style
                                                    // element without a styleId keeps the previous
                                                    // style's object and guard.
                                                    isAllCapsSet = false;
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            break;
                        case "basedOn":
                            // This style isn't overridden at all. Copy the style information from the parent.
                            if (reader.HasAttributes)
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    switch (reader.LocalName)
                                    {
                                        case "val":
                                            {
                                                string parentStyleId = reader.Value;
                                                // Copy overwrites the caps fields, so a caps element
                                                // read after basedOn still decides the value,
                                                // because isAllCapsSet is still false at that point.
                                                if (!string.IsNullOrEmpty(parentStyleId) && styles.TryGetValue(parentStyleId, out Style parentStyle))
                                                    activeStyle.Copy(parentStyle);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            break;
                        case "caps":
                        case "smallCaps":
                            if (!isAllCapsSet) /// Just process the first caps element to ignore the parent caps element
                            {
                                isAllCapsSet = true;
                                activeStyle.IsAllCapsPropertySet = true;
                                activeStyle.AllCaps = Style.ReadCapsElement(reader);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Only DrawingML (a-prefixed) nodes of the diagram data part are dispatched, and that is
        /// where the node text sits, as a:p, a:r and a:t. Since ProcessTextElement matches local
        /// names, these take the same paragraph and run paths as body text, with a newline around
        /// each a:p.
        /// </summary>
        private void ExtractDiagram(string relationshipID, OpenXmlPart currentPart, FormattingStringBuilder textOutput)
        {
            // The relationship id belongs to the part that refers to the diagram: the body, a
            // header, a footer or a note.
            OpenXmlPart diagramPart = currentPart.GetPartById(relationshipID);
            using (var stream = diagramPart.GetStream())
            using (XmlReader reader = XmlReader.Create(stream))
            {
                while (MoveToNextElement(reader))
                {
                    switch (reader.Prefix)
                    {
                        case "a":
                            ProcessTextElement(diagramPart, reader, textOutput);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        private void ExtractHyperlink(OpenXmlPart currentPart, string relationshipId, FormattingStringBuilder textOutput)
        {
            // External hyperlink targets are recorded as reference relationships of the owning
            // part. OriginalString gives the target exactly as stored, not a normalised URI.
            var uri = currentPart.GetReferenceRelationship(relationshipId).Uri.OriginalString;
            if (!string.IsNullOrEmpty(uri))
                WriteHyperlink(textOutput, uri);
        }

        /// <summary>
        /// Frames the target as " {HYPERLINK target} ", and the surrounding spaces keep it apart
        /// from neighbouring words. For example, a&amp;amp;b becomes " {HYPERLINK a&amp;b} ".
        /// </summary>
        private void WriteHyperlink(FormattingStringBuilder textOutput, string uri)
        {
            textOutput.Append(" {HYPERLINK ");
            // Only "&amp;" is unescaped. Other XML entities in the target stay as written.
            textOutput.Append(uri.Replace("&amp;", "&"));
            textOutput.Append("} ");
        }

        /// <summary>
        /// A reduced view of a Word style that tracks one property, all caps. IsAllCapsPropertySet
        /// separates "not specified" from "explicitly off", which Resolve needs when it layers
        /// styles. Instances in the style cache are only read during the body walk; new ones are
        /// built through Copy on a fresh object or through Resolve.
        /// </summary>
        private class Style
        {
            public Style() => new Style("");

            /// <summary>
            /// Starts with caps unset, so Resolve treats this style as not specifying caps.
            /// </summary>
            public Style(string id)
            {
                Id = id;
                IsAllCapsPropertySet = false;
                AllCaps = false;
            }

            public string Id { get; }

            public bool IsAllCapsPropertySet { get; set; } // Whether the allcaps property has been set for this style or not
            public bool AllCaps { get; set; }

            /// <summary>
            /// Copies only the two caps fields into this object, leaving Id as it is, and returns
            /// this so that new Style().Copy(x) works in one expression.
            /// </summary>
            public Style Copy(Style style)
            {
                IsAllCapsPropertySet = style.IsAllCapsPropertySet;
                AllCaps = style.AllCaps;
                return this;
            }

            /// <summary>
            /// Layers lowerStyle, the more specific style of a paragraph or run, under upperStyle,
            /// the enclosing one, and always returns a new object. When both set caps the result is
            /// their XOR, so caps on twice gives off: true ^ true = false and true ^ false = true.
            /// When only the upper sets caps, its value is kept; otherwise the lower's value is
            /// used. lowerStyle must not be null; callers pass only styles found by GetStyle.
            /// </summary>
            public static Style Resolve(Style upperStyle, Style lowerStyle)
            {
                // With no enclosing style, the result is a copy, so the cached entry is never
                // handed out for later changes.
                if (upperStyle == null)
                    return new Style().Copy(lowerStyle);

                Style resultStyle = new Style();

                if (upperStyle.IsAllCapsPropertySet || lowerStyle.IsAllCapsPropertySet)
                    resultStyle.IsAllCapsPropertySet = true;

                if (upperStyle.IsAllCapsPropertySet)
                {
                    if (lowerStyle.IsAllCapsPropertySet)
                        resultStyle.AllCaps = upperStyle.AllCaps ^ lowerStyle.AllCaps;
                    else
                        resultStyle.AllCaps = upperStyle.AllCaps;
                }
                else
                    resultStyle.AllCaps = lowerStyle.AllCaps;

                return resultStyle;
            }

            /// <summary>
            /// Reads a caps or smallCaps element as an on/off flag. With no val attribute it is on,
            /// and only a val of "false" or "0" turns it off. It stops at the first val. The reader
            /// is left on an attribute, and the next Read moves on to the following node.
            /// </summary>
            public static bool ReadCapsElement(XmlReader reader)
            {
                var toggle = true;
                while (reader.MoveToNextAttribute())
                {
                    if (reader.LocalName == "val")
                    {
                        var val = reader.Value;
                        if (!string.IsNullOrEmpty(val) && (val == "false" || val == "0"))
                            toggle = false;
                        break;
                    }
                }
                return toggle;
            }
        }
    }
}
