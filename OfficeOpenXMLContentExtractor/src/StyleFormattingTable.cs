using System;
using System.Collections.Generic;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Number formats of a workbook's styles part: the custom formats (numFmts), the named styles
    /// (cellStyleXfs) and the cell styles (cellXfs) that cells refer to by their "s" index.
    /// </summary>
    class StyleFormattingTable
    {
        /// <summary>
        /// Formatter of the General format, used when a cell has no style or no known format.
        /// </summary>
        public static readonly SpreadsheetNumberFormatter defaultFormatter = SpreadsheetNumberFormatter.Create("General", 0, false);

        /// <summary>
        /// Built-in format codes of ECMA-376 18.8.30, used for ids the workbook does not define.
        /// </summary>
        private static readonly Dictionary<int, string> builtInNumberFormats = new Dictionary<int, string>()
        {
            { 0, "General" },
            { 1, "0" },
            { 2, "0.00" },
            { 3, "#,##0" },
            { 4, "#,##0.00" },
            { 9, "0%" },
            { 10, "0.00%" },
            { 11, "0.00E+00" },
            { 12, "# ?/?" },
            { 13, "# ??/??" },
            { 14, "mm-dd-yy" },
            { 15, "d-mmm-yy" },
            { 16, "d-mmm" },
            { 17, "mmm-yy" },
            { 18, "h:mm AM/PM" },
            { 19, "h:mm:ss AM/PM" },
            { 20, "h:mm" },
            { 21, "h:mm:ss" },
            { 22, "m/d/yy h:mm" },
            { 37, "#,##0 ;(#,##0)" },
            { 38, "#,##0 ;[Red](#,##0)" },
            { 39, "#,##0.00;(#,##0.00)" },
            { 40, "#,##0.00;[Red](#,##0.00)" },
            { 45, "mm:ss" },
            { 46, "[h]:mm:ss" },
            { 47, "mmss.0" },
            { 48, "##0.0E+0" },
            { 49, "@" }
        };

        private Dictionary<int, string> numberFormats = new Dictionary<int, string>();
        private int[] namedStyleNumFmtIds = new int[0];
        private bool[] namedStyleApplyNumberFormats = new bool[0];
        private int[] directStyleNumFmtIds = new int[0];

        // Formatters already created, by number format id.
        private Dictionary<int, SpreadsheetNumberFormatter> formatters = new Dictionary<int, SpreadsheetNumberFormatter>();

        public void CreateNumberFormatTable(int count)
        {
            numberFormats = new Dictionary<int, string>(count);
        }

        public void AddToNumberFormatTable(int numFmtId, string formatCode)
        {
            numberFormats[numFmtId] = formatCode;
        }

        public void CreateNamedStyleTable(int count)
        {
            namedStyleNumFmtIds = new int[count];
            namedStyleApplyNumberFormats = new bool[count];
        }

        public void AddToNamedStyleTable(int index, int numFmtId, bool applyNumberFormat)
        {
            namedStyleNumFmtIds[index] = numFmtId;
            namedStyleApplyNumberFormats[index] = applyNumberFormat;
        }

        public void CreateDirectStyleTable(int count)
        {
            directStyleNumFmtIds = new int[count];
        }

        /// <summary>
        /// Stores the number format id of a cell style. When applyNumberFormat is "0" or "false"
        /// the cell style takes the format of its named style (cellStyleXfs[xfId]), if that one
        /// applies its number format; so the named styles must be added first.
        /// </summary>
        public void AddToDirectStyleTable(int index, int numFmtId, string applyNumberFormat, string xfId)
        {
            int namedStyleIndex;
            if (applyNumberFormat != null &&
                (applyNumberFormat.Equals("0") || applyNumberFormat.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase)) &&
                int.TryParse(xfId, out namedStyleIndex) &&
                namedStyleIndex >= 0 && namedStyleIndex < namedStyleNumFmtIds.Length &&
                namedStyleApplyNumberFormats[namedStyleIndex])
            {
                numFmtId = namedStyleNumFmtIds[namedStyleIndex];
            }
            directStyleNumFmtIds[index] = numFmtId;
        }

        /// <summary>
        /// Returns the formatter of a cell style, or null when the index is not in cellXfs or its
        /// number format id is neither defined by the workbook nor built in.
        /// </summary>
        /// <param name="styleIndex">Index into cellXfs, the "s" attribute of a cell.</param>
        public SpreadsheetNumberFormatter GetFormatFromTable(int styleIndex)
        {
            if (styleIndex < 0 || styleIndex >= directStyleNumFmtIds.Length)
            {
                return null;
            }

            int numFmtId = directStyleNumFmtIds[styleIndex];
            SpreadsheetNumberFormatter formatter;
            if (!formatters.TryGetValue(numFmtId, out formatter))
            {
                string formatCode;
                if (numberFormats.TryGetValue(numFmtId, out formatCode) || builtInNumberFormats.TryGetValue(numFmtId, out formatCode))
                {
                    formatter = SpreadsheetNumberFormatter.Create(formatCode, numFmtId, false);
                }
                formatters[numFmtId] = formatter;
            }
            return formatter;
        }
    }
}
