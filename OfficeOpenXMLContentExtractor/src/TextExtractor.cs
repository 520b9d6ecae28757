/*
 * Turns an Open XML package into plain text for a plugin host. Subclasses implement ExtractText,
 * and callers go through ExtractTextToStream, which stores the request's options in a field, runs
 * the subclass and logs the elapsed time. WriteOutputStream encodes strings in the chosen output
 * encoding. MoveToNextElement lets ExtractChart walk forward through nested XmlReader subtrees
 * while dropping whole elements by local name. ExtractChart opens a chart part by relationship id
 * and, for each c:chart, writes its title text, the first series name, the category labels of each
 * chart group formatted with the matching axis format, and the remaining series names. The package
 * is owned by the instance and closed on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Subclasses assign package; ThrowIfNull rejects use while it is null, and Dispose closes it
    /// and resets it to null, so ThrowIfNull also throws after Dispose.
    /// </summary>
    public abstract class TextExtractor : IDisposable
    {
        public const string HEADER_START = "<header>";
        public const string HEADER_END = "</header>";

        public const string FOOTER_START = "<footer>";
        public const string FOOTER_END = "</footer>";

        /// <summary>
        /// 40960 is 40 × 1024.
        /// </summary>
        protected const long MAX_BUFFER_OUTPUT = 40960L; // 40kb threshold

        /// <summary>
        /// Supplies the logger that ExtractTextToStream uses for its timing message.
        /// </summary>
        protected PluginContext pluginContext;
        /// <summary>
        /// Owned by this instance: Dispose closes it and clears the field.
        /// </summary>
        protected OpenXmlPackage package;
        protected Encoding outputEncoding;
        /// <summary>
        /// Overwritten by every ExtractTextToStream call before ExtractText runs, so subclasses
        /// read the options of the current request from here.
        /// </summary>
        protected TextExtractionOptions textExtractionOptionsForCurrentRequest;

        /// <summary>
        /// Direct children of c:chart that are skipped with their whole subtree: protection, print,
        /// shape, style and 3D view settings, none of which are read for text here.
        /// </summary>
        private static readonly HashSet<string> chartSkipElementList = new HashSet<string>
        {
            "protection", "printSettings", "spPr", "style", "view3D", "floor", "sideWall", "backWall"
        };

        /// <summary>
        /// Children of a chart-type group such as barChart that are skipped; of the rest, only ser
        /// and axId are acted on.
        /// </summary>
        private static readonly HashSet<string> chartReaderSkipElementList = new HashSet<string>
        {
            "barDir", "dLbls", "extLst", "gapWidth", "grouping", "overlap", "serLines", "varyColors",
            "dropLines", "hiLowLines", "marker", "smooth", "upDownBars"
        };

        /// <summary>
        /// Formatting elements skipped inside title and series-name text, so their subtrees are
        /// never scanned by the v, p and t switches.
        /// </summary>
        private static readonly HashSet<string> chartTextSkipElementList = new HashSet<string>
        {
            "bodyPr", "lstStyle", "pPr", "rPr", "extLst", "layout", "spPr"
        };

        /// <summary>
        /// plotArea children skipped; dateAx, serAx and dTable are dropped here, so catAx and valAx
        /// are the only axes read.
        /// </summary>
        private static readonly HashSet<string> plotAreaReaderSkipElementList = new HashSet<string>
        {
            "layout", "dTable", "dateAx", "extLst", "serAx", "spPr"
        };

        /// <summary>
        /// Series children skipped; val, xVal and yVal are among them, so numeric series data never
        /// reaches the output, and only order, tx and cat are handled.
        /// </summary>
        private static readonly HashSet<string> seriesReaderSkipElementList = new HashSet<string>
        {
            "bubble3D", "bubblesize", "spPr", "pictureOptions", "extLst", "val", "dLbls", "dPt", "errBars", "marker",
            "smooth", "xVal", "yVal", "trendline", "explosion", "invertIfNegative"
        };

        /// <summary>
        /// ExtractTextToStream sets the request options before calling this.
        /// </summary>
        protected abstract void ExtractText(Stream outStream);

        protected TextExtractor(PluginContext pluginContext, Encoding outputEncoding)
        {
            this.pluginContext = pluginContext;
            this.outputEncoding = outputEncoding;
        }

        /// <summary>
        /// Throws InvalidOperationException while package is null, for example before a subclass
        /// sets it or after Dispose.
        /// </summary>
        protected void ThrowIfNull()
        {
            if (package == null)
            {
                throw new InvalidOperationException("Package is not initialized");
            }
        }

        /// <summary>
        /// Times only the subclass extraction and logs the milliseconds at FINEST; an exception
        /// from ExtractText propagates without a log entry.
        /// </summary>
        public void ExtractTextToStream(Stream outStream, TextExtractionOptions textExtractionOptionsForRequest)
        {
            Stopwatch sw = Stopwatch.StartNew();
            textExtractionOptionsForCurrentRequest = textExtractionOptionsForRequest;
            ExtractText(outStream);
            sw.Stop();
            pluginContext.Logger.LogMessage(LogLevel.FINEST, "Time in ms to extract text " + sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Picks the byte encoding by comparing outputEncoding with its UTF8 and UTF32 members; any
        /// other value writes UTF-16 little-endian. GetBytes returns only the encoded characters,
        /// so no byte order mark is written.
        /// </summary>
        protected void WriteOutputStream(string textOutput, Stream outputStream)
        {
            if (outputEncoding == Encoding.UTF8)
            {
                var utf8text = System.Text.Encoding.UTF8.GetBytes(textOutput);
                outputStream.Write(utf8text, 0, utf8text.Length);
            }
            else if (outputEncoding == Encoding.UTF32)
            {
                var utf32text = System.Text.Encoding.UTF32.GetBytes(textOutput);
                outputStream.Write(utf32text, 0, utf32text.Length);
            }
            else // default is UNICODE
            {
                var utf16text = System.Text.Encoding.Unicode.GetBytes(textOutput);
                // UTF-16 uses two bytes per char, surrogate halves included, so for "abc" the
                // count is 3 × 2 = 6, the same as the array length.
                int factor = 2;
                outputStream.Write(utf16text, 0, textOutput.Length * factor);
            }
        }

        /// <summary>
        /// True when the reader is on a closing tag, or on a self-closing element, whose local name
        /// matches. A prefix, when given, must also match exactly; null or empty ignores the
        /// prefix. Example: on &lt;c:title/&gt; with nodeLocalName "title" and prefix "a" it
        /// returns false.
        /// </summary>
        protected bool IsElementEnd(XmlReader reader, string nodeLocalName, string nodeNamespacePrefix = null)
        {
            // IsEmptyElement covers the <x/> form, which produces no separate EndElement node.
            var nodeTypeCheckedOut = (reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement) &&
                   (reader.LocalName == nodeLocalName);
            if (string.IsNullOrEmpty(nodeNamespacePrefix))
            {
                return nodeTypeCheckedOut;
            }
            return nodeTypeCheckedOut && reader.Prefix == nodeNamespacePrefix;
        }


        /// <summary>
        /// Advances one node, then skips whole elements whose local name is in the set, landing on
        /// the first node after them. It returns false only when that first Read finds no more
        /// nodes. Matching is by local name alone, so namespace prefixes play no part.
        /// </summary>
        protected bool MoveToNextElement(XmlReader reader, HashSet<string> xmlElementsToIgnore)
        {
            if (reader.Read())
            {
                // Skip moves past the element's subtree to its next sibling. At the end of input
                // LocalName is empty, which none of this class's sets hold, so the loop stops and
                // true is still returned.
                while (xmlElementsToIgnore.Contains(reader.LocalName))
                {
                    reader.Skip();
                }

                return true;
            }

            return false;
        }

        #region Dispose

        /// <summary>
        /// Standard dispose pattern; this class declares no finalizer, so SuppressFinalize only
        /// matters for a subclass that adds one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the package only on an explicit Dispose and clears the field, so a second Dispose
        /// does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (package != null)
                {
                    package.Close();
                    package = null;
                }
            }
        }

        #endregion  Dispose

        /// <summary>
        /// Writes the text of the chart part that parentPart links to by relId into outStream:
        /// titles, series names and category labels. A new line follows the whole part.
        /// </summary>
        protected void ExtractChart(string relId, OpenXmlPart parentPart, FormattingStringBuilder outStream)
        {
            var chartExPart = parentPart.GetPartById(relId);
            if (chartExPart != null)
            {
                // The part stream and the reader are both disposed when the part is done,
                // including when parsing throws.
                using (Stream partStream = chartExPart.GetStream())
                using (XmlReader xmlReader = XmlReader.Create(partStream))
                {
                    // Positions the reader on the root element, past the XML declaration and
                    // whitespace.
                    xmlReader.MoveToContent();
                    // ReadToFollowing matches the qualified name, so it finds elements written
                    // with the c prefix. Each match is walked in its own subtree reader, and the
                    // loop then moves on to the next c:chart in the part.
                    while (xmlReader.ReadToFollowing("c:chart"))
                    {
                        // Disposing a subtree reader leaves its parent on that element's end tag,
                        // so the parent's next Read continues after the element; every nested
                        // using below relies on this.
                        using (XmlReader chartsReader = xmlReader.ReadSubtree())
                        {
                            // Set when plotArea is entered. The loop tests it after
                            // MoveToNextElement, so once plotArea is done the walk of this chart
                            // stops and later siblings are not read.
                            bool plotAreaRead = false;
                            while (MoveToNextElement(chartsReader, chartSkipElementList) && !plotAreaRead)
                            {
                                switch (chartsReader.LocalName)
                                {
                                    // Title text: v is a cached value and ends its own line, p
                                    // starts a new line for each paragraph, and t is run text
                                    // appended as is. Example: a paragraph with runs "Q" and "1"
                                    // gives a new line, then "Q1".
                                    case "title":
                                        using (XmlReader chartTitleReader = chartsReader.ReadSubtree())
                                        {
                                            while (MoveToNextElement(chartTitleReader, chartTextSkipElementList))
                                            {
                                                switch (chartTitleReader.LocalName)
                                                {
                                                    case "v":
                                                        outStream.Append(chartTitleReader.ReadElementContentAsString());
                                                        outStream.AppendNewLine();
                                                        break;
                                                    case "p":
                                                        outStream.AppendNewLine();
                                                        break;
                                                    case "t":
                                                        outStream.Append(chartTitleReader.ReadElementContentAsString());
                                                        break;
                                                }
                                            }
                                        }
                                        break;

                                    case "plotArea":
                                        plotAreaRead = true;

                                        using (XmlReader plotAreaReader = chartsReader.ReadSubtree())
                                        {
                                            SpreadsheetNumberFormatter defaultFormatter = null; // formatter not linked to any serie, can be used for data in categories row and data in bar series
                                            // Series names from every series of every chart group,
                                            // in document order. The first is written before the
                                            // categories and the rest after them.
                                            List<string> seriesTitles = new List<string>();

                                            // axis id -> number formatter of that axis
                                            Dictionary<string, SpreadsheetNumberFormatter> linksNumberFormatIdWithFormatter = new Dictionary<string, SpreadsheetNumberFormatter>();
                                            // One entry per chart-type group: the category labels
                                            // of its order-0 series and the axis ids it refers to.
                                            // After the loop these are used to choose a formatter.
                                            List<(List<string> cats, List<string> axisIds)> contentsListOfSeries = new List<(List<string>, List<string>)>();


                                            while (MoveToNextElement(plotAreaReader, plotAreaReaderSkipElementList))
                                            {
                                                // Chart-type groups are recognised by a local name
                                                // containing "Chart", such as barChart or lineChart;
                                                // plotArea holds one group per chart type.
                                                if (plotAreaReader.LocalName.Contains("Chart"))
                                                {
                                                    List<string> categories = new List<string>();
                                                    List<string> axisIds = new List<string>();
                                                    using (XmlReader typeChartReader = plotAreaReader.ReadSubtree())
                                                    {
                                                        while (MoveToNextElement(typeChartReader, chartReaderSkipElementList))
                                                        {
                                                            switch (typeChartReader.LocalName)
                                                            {
                                                                case "ser":
                                                                    using (XmlReader serieReader = typeChartReader.ReadSubtree())
                                                                    {
                                                                        // isValidRead marks the series whose order is 0.
                                                                        // Only that series contributes category labels, so
                                                                        // each group's categories come from a single series.
                                                                        bool isValidRead = false;
                                                                        bool categoriesRead = false;

                                                                        // categoriesRead ends the walk of a series at its
                                                                        // cat element when the series is not order 0. The
                                                                        // flag is tested after MoveToNextElement, so one
                                                                        // more node is read first.
                                                                        while (MoveToNextElement(serieReader, seriesReaderSkipElementList) && !categoriesRead)
                                                                        {
                                                                            switch (serieReader.LocalName)
                                                                            {
                                                                                case "order":
                                                                                    // In a series, order comes before tx and cat, so
                                                                                    // this flag is already set when cat is reached.
                                                                                    if (serieReader.GetAttribute("val").Equals("0"))
                                                                                    {
                                                                                        isValidRead = true;
                                                                                    }
                                                                                    break;

                                                                                // Series name: a cached v value is stored for later
                                                                                // output, while p and t from a rich-text name go
                                                                                // straight into outStream at this point, ahead of
                                                                                // all categories.
                                                                                case "tx":
                                                                                    using (XmlReader serieValuesReader = serieReader.ReadSubtree())
                                                                                    {
                                                                                        while (MoveToNextElement(serieValuesReader, chartTextSkipElementList))
                                                                                        {
                                                                                            switch (serieValuesReader.LocalName)
                                                                                            {
                                                                                                case "v":
                                                                                                    seriesTitles.Add(serieValuesReader.ReadElementContentAsString());
                                                                                                    break;
                                                                                                case "p":
                                                                                                    outStream.AppendNewLine();
                                                                                                    break;
                                                                                                case "t":
                                                                                                    outStream.Append(serieValuesReader.ReadElementContentAsString());
                                                                                                    break;
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    break;

                                                                                // Reads every node under cat, not only its direct
                                                                                // children, so formatCode and v are found inside the
                                                                                // reference caches. The last formatCode seen in any
                                                                                // group becomes defaultFormatter.
                                                                                case "cat":
                                                                                    if (isValidRead)
                                                                                    {
                                                                                        using (XmlReader serieValuesReader = serieReader.ReadSubtree())
                                                                                        {
                                                                                            while (serieValuesReader.Read())
                                                                                            {
                                                                                                switch (serieValuesReader.LocalName)
                                                                                                {
                                                                                                    case "formatCode":
                                                                                                        defaultFormatter = SpreadsheetNumberFormatter.Create(serieValuesReader.ReadElementContentAsString(), -1, true); // ECMA also specifies that a value of -1 can be used (mean none) to indicate General format, and not depend on a built-in format ID
                                                                                                        break;

                                                                                                    case "v":
                                                                                                        // Labels are kept as raw strings and are formatted
                                                                                                        // only when written, after the whole plot area has
                                                                                                        // been read.
                                                                                                        categories.Add(serieValuesReader.ReadElementContentAsString());
                                                                                                        break;
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        categoriesRead = true;
                                                                                    }
                                                                                    break;
                                                                            }
                                                                        }
                                                                    }
                                                                    break;

                                                                // axId lists the axes this group is plotted on.
                                                                // Every val attribute is collected so the group can
                                                                // later be matched to a catAx formatter.
                                                                case "axId":
                                                                    if (!typeChartReader.HasAttributes)
                                                                    {
                                                                        // continue goes on to the next node of the group and
                                                                        // bypasses the break below.
                                                                        continue;
                                                                    }

                                                                    // After this loop the reader sits on an attribute;
                                                                    // the next Read in MoveToNextElement moves on to the
                                                                    // node after the element.
                                                                    while (typeChartReader.MoveToNextAttribute())
                                                                    {
                                                                        if (typeChartReader.LocalName == "val")
                                                                        {
                                                                            axisIds.Add(typeChartReader.Value);
                                                                        }
                                                                    }
                                                                    break;
                                                            }
                                                        }

                                                        contentsListOfSeries.Add((categories, axisIds));
                                                    }
                                                }
                                                else if (plotAreaReader.LocalName == "catAx")
                                                {
                                                    // Category axis: its title text is written straight
                                                    // to outStream, and its numFmt format code and its
                                                    // own axId are captured. crossAx holds the other
                                                    // axis's id but is not named axId, so it is not
                                                    // taken.
                                                    SpreadsheetNumberFormatter numberFormatter = null;
                                                    string axId = null;

                                                    using (XmlReader axisReader = plotAreaReader.ReadSubtree())
                                                    {
                                                        while (axisReader.Read())
                                                        {
                                                            switch (axisReader.LocalName)
                                                            {
                                                                case "v":
                                                                    outStream.Append(axisReader.ReadElementContentAsString());
                                                                    outStream.AppendNewLine();
                                                                    break;

                                                                case "p":
                                                                    outStream.AppendNewLine();
                                                                    break;

                                                                case "t":
                                                                    outStream.Append(axisReader.ReadElementContentAsString());
                                                                    break;

                                                                case "numFmt":
                                                                    if (!axisReader.HasAttributes)
                                                                    {
                                                                        break;
                                                                    }

                                                                    while (axisReader.MoveToNextAttribute())
                                                                    {
                                                                        if (axisReader.LocalName == "formatCode")
                                                                        {
                                                                            numberFormatter = SpreadsheetNumberFormatter.Create(axisReader.Value, -1, true);
                                                                        }
                                                                    }
                                                                    break;

                                                                case "axId":
                                                                    if (!axisReader.HasAttributes)
                                                                    {
                                                                        break;
                                                                    }

                                                                    while (axisReader.MoveToNextAttribute())
                                                                    {
                                                                        if (axisReader.LocalName == "val")
                                                                        {
                                                                            axId = axisReader.Value;
                                                                        }
                                                                    }
                                                                    break;
                                                            }
                                                        }
                                                    }

                                                    // The mapping is added only when both values were
                                                    // found. Dictionary.Add throws ArgumentException if
                                                    // two catAx elements share an axId.
                                                    if (numberFormatter != null && !string.IsNullOrEmpty(axId))
                                                    {
                                                        linksNumberFormatIdWithFormatter.Add(axId, numberFormatter);
                                                    }
                                                }
                                                else if (plotAreaReader.LocalName == "valAx")
                                                {
                                                    // Only the title text of the value axis is written.
                                                    using (XmlReader axisReader = plotAreaReader.ReadSubtree())
                                                    {
                                                        // currently we are not supporting writing the numeric data as number format ID is specified and we would need to actually parse that format and keep the numbers in that format.
                                                        while (axisReader.Read())
                                                        {
                                                            switch (axisReader.LocalName)
                                                            {
                                                                case "v":
                                                                    outStream.Append(axisReader.ReadElementContentAsString());
                                                                    outStream.AppendNewLine();
                                                                    break;

                                                                case "p":
                                                                    outStream.AppendNewLine();
                                                                    break;

                                                                case "t":
                                                                    outStream.Append(axisReader.ReadElementContentAsString());
                                                                    break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // The first series name opens the chart's label block,
                                            // followed by a literal "\n" rather than
                                            // AppendNewLine.
                                            if (seriesTitles.Count > 0)
                                            {
                                                outStream.Append(seriesTitles[0] + "\n");
                                                seriesTitles.RemoveAt(0);
                                            }

                                            // For each group, the formatter is the catAx formatter
                                            // of the group's first axis id that has one. Failing
                                            // that, it is the formatter from the last cat
                                            // formatCode; failing both,
                                            // StyleFormattingTable.defaultFormatter. Example: a
                                            // group with ids 10 and 20, where only 20 is mapped,
                                            // uses the formatter of axis 20.
                                            foreach ((List<string> cats, List<string> axisIds) contentsToAdd in contentsListOfSeries)
                                            {
                                                SpreadsheetNumberFormatter numberFormatterToUse = StyleFormattingTable.defaultFormatter;

                                                bool atLeastOneValueFound = false;
                                                foreach (var axisId in contentsToAdd.axisIds)
                                                {
                                                    if (string.IsNullOrEmpty(axisId))
                                                    {
                                                        continue;
                                                    }

                                                    SpreadsheetNumberFormatter numberFormatter;
                                                    if (linksNumberFormatIdWithFormatter.TryGetValue(axisId, out numberFormatter))
                                                    {
                                                        numberFormatterToUse = numberFormatter;
                                                        atLeastOneValueFound = true;
                                                        break;
                                                    }
                                                }

                                                if (!atLeastOneValueFound && defaultFormatter != null)
                                                {
                                                    numberFormatterToUse = defaultFormatter;
                                                }

                                                foreach (var cat in contentsToAdd.cats)
                                                {
                                                    outStream.Append(numberFormatterToUse.Format(cat));
                                                    outStream.AppendNewLine();
                                                }
                                            }

                                            // Remaining series names follow the categories.
                                            // Example: names "Sales" and "Costs" with categories
                                            // formatted as Q1 and Q2 give Sales, Q1, Q2, then
                                            // Costs, each on its own line.
                                            foreach (var seriesTitle in seriesTitles)
                                            {
                                                outStream.Append(seriesTitle + "\n");
                                            }

                                            // Leaves the switch after the plot area. Because
                                            // plotAreaRead is now set, the chart loop ends at its
                                            // next test, and the search for the next c:chart
                                            // resumes.
                                            break;
                                        }
                                }
                            }
                        }
                    }
                }

                // One new line per chart part, written after every c:chart in it has been read.
                outStream.AppendNewLine();
            }
        }
    }
}
