using System.IO;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;

namespace OfficeOpenXMLContentExtractor
{
    partial class SpreadsheetDocumentExtractor
    {
        /// <summary>
        /// True when DATE_TIME_FORMAT_REGEX matches the format code, i.e. it formats dates or times.
        /// </summary>
        /// <param name="formatCode"></param>
        /// <returns></returns>
        internal static bool IsDateTimeFormat(string formatCode)
        {
            return DATE_TIME_FORMAT_REGEX.IsMatch(formatCode);
        }

        /// <summary>
        /// Get the pivot cache data: for each pivot cache of the workbook, one line per cache field
        /// with the field name and then its shared items, each followed by a tab.
        /// </summary>
        /// <param name="workbookPart"></param>
        /// <param name="outStream"></param>
        private void GetPivotTableData(WorkbookPart workbookPart, FormattingStringBuilder outStream)
        {
            using (Stream stream = workbookPart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                if (xmlReader.ReadToFollowing(XSD.SpreadSheet.TAG_PIVOTCACHES) &&
                    xmlReader.ReadToDescendant(XSD.SpreadSheet.TAG_PIVOTCACHE))
                {
                    do
                    {
                        var relId = xmlReader.GetAttribute(XSD.SpreadSheet.ATTR_RID);
                        var cacheDefinitionPart = workbookPart.GetPartById(relId) as PivotTableCacheDefinitionPart;
                        if (cacheDefinitionPart != null)
                        {
                            outStream.AppendNewLine();
                            GetPivotCacheFields(cacheDefinitionPart, outStream);
                        }
                    } while (xmlReader.ReadToNextSibling(XSD.SpreadSheet.TAG_PIVOTCACHE));
                }
            }
        }

        /// <summary>
        /// Writes the name and the shared items ("v" of s, n, d, b, e items) of each cache field.
        /// </summary>
        /// <param name="cacheDefinitionPart"></param>
        /// <param name="outStream"></param>
        private void GetPivotCacheFields(PivotTableCacheDefinitionPart cacheDefinitionPart, FormattingStringBuilder outStream)
        {
            using (Stream stream = cacheDefinitionPart.GetStream())
            using (XmlReader xmlReader = XmlReader.Create(stream))
            {
                while (xmlReader.ReadToFollowing(XSD.SpreadSheet.TAG_CACHEFIELD))
                {
                    outStream.Append(xmlReader.GetAttribute(XSD.ATTR_NAME) + "\t");
                    using (XmlReader cacheFieldReader = xmlReader.ReadSubtree())
                    {
                        if (cacheFieldReader.ReadToFollowing(XSD.SpreadSheet.TAG_SHAREDITEMS))
                        {
                            using (XmlReader sharedItemsReader = cacheFieldReader.ReadSubtree())
                            {
                                while (sharedItemsReader.Read())
                                {
                                    // Only the items themselves, not their children such as "x"
                                    var value = sharedItemsReader.Depth == 1 ? sharedItemsReader.GetAttribute(XSD.SpreadSheet.TAG_VALUE) : null;
                                    if (value != null)
                                    {
                                        outStream.Append(value + "\t");
                                    }
                                }
                            }
                        }
                    }
                    outStream.AppendNewLine();
                }
            }
        }
    }
}
