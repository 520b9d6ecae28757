using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Formats a cell or chart value with a SpreadsheetML number format code. Numbers are not
    /// converted (USE_EXCEL_NUMBER_FORMAT_LIB is off) and come out as stored; only a date/time
    /// code turns the value, a serial date, into the date and time laid out after the code.
    /// </summary>
    class SpreadsheetNumberFormatter
    {
        public enum FormatType
        {
            NUMBER,
            DATETIME
        }

        public FormatType formatType;

        // Date/time parts of the format code; null unless formatType is DATETIME.
        private readonly List<Token> tokens;

        private SpreadsheetNumberFormatter(string formatCode, FormatType formatType)
        {
            this.formatType = formatType;
            if (formatType == FormatType.DATETIME)
            {
                tokens = Tokenize(formatCode);
            }
        }

        /// <summary>
        /// Creates the formatter of a format code. A code is a date/time one when
        /// SpreadsheetDocumentExtractor's DATE_TIME_FORMAT_REGEX matches it, or, for a code taken
        /// from a style, when its id is one of the built-in date/time ids 14-22 and 45-47.
        /// </summary>
        /// <param name="formatCode">Format code, such as "m/d/yyyy".</param>
        /// <param name="numFmtId">Number format id of the code; -1 when there is none.</param>
        /// <param name="isChartFormatCode">True when the code comes straight from a chart, so its id means nothing.</param>
        public static SpreadsheetNumberFormatter Create(string formatCode, int numFmtId, bool isChartFormatCode)
        {
            bool isBuiltInDateTime = !isChartFormatCode && ((numFmtId >= 14 && numFmtId <= 22) || (numFmtId >= 45 && numFmtId <= 47));
            bool isDateTime = formatCode != null && (isBuiltInDateTime || SpreadsheetDocumentExtractor.IsDateTimeFormat(formatCode));
            return new SpreadsheetNumberFormatter(formatCode, isDateTime ? FormatType.DATETIME : FormatType.NUMBER);
        }

        /// <summary>
        /// Formats a value; dates use the 1900 date system.
        /// </summary>
        public string Format(string value)
        {
            return Format(value, false);
        }

        /// <summary>
        /// Formats a value. A date/time value that parses as a serial date becomes its date and
        /// time; anything else comes out as stored.
        /// </summary>
        /// <param name="value">Value as stored in the cell.</param>
        /// <param name="date1904">True when the workbook uses the 1904 date system.</param>
        public string Format(string value, bool date1904)
        {
            double serial;
            if (formatType != FormatType.DATETIME ||
                !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) ||
                serial < 0 || serial >= (date1904 ? 2957004 : 2958466)) // beyond 9999-12-31
            {
                return value;
            }

            int fractionDigits = 0;
            bool twelveHour = false;
            foreach (Token token in tokens)
            {
                if (token.kind == '0')
                {
                    fractionDigits = Math.Min(token.count, 3);
                }
                else if (token.kind == 'a')
                {
                    twelveHour = true;
                }
            }

            // Rounded to the shown precision, so 0.999999 with "h:mm:ss" is 0:00:00 of the next day.
            long unit = (long)Math.Pow(10, 3 - fractionDigits);
            long milliseconds = (long)Math.Round(serial * 86400000 / unit) * unit;
            long days = milliseconds / 86400000;
            DateTime time = DateTime.MinValue.AddMilliseconds(milliseconds % 86400000);

            // In the 1900 system serial 1 is 1900-01-01 and serial 60 the 1900-02-29 that Excel
            // keeps although it never existed; serial 0 shows as 1900-01-00.
            DateTime date;
            int day;
            if (date1904)
            {
                date = new DateTime(1904, 1, 1).AddDays(days);
                day = date.Day;
            }
            else if (days == 0 || days == 60)
            {
                date = days == 0 ? new DateTime(1900, 1, 1) : new DateTime(1900, 2, 28);
                day = days == 0 ? 0 : 29;
            }
            else
            {
                date = new DateTime(1899, 12, days < 60 ? 31 : 30).AddDays(days);
                day = date.Day;
            }

            StringBuilder result = new StringBuilder();
            foreach (Token token in tokens)
            {
                switch (token.kind)
                {
                    case 'y':
                        result.Append(token.count <= 2 ? (date.Year % 100).ToString("00") : date.Year.ToString());
                        break;
                    case 'm': // month
                        result.Append(token.count == 1 ? date.Month.ToString()
                            : token.count == 2 ? date.Month.ToString("00")
                            : token.count == 3 ? date.ToString("MMM", CultureInfo.InvariantCulture)
                            : token.count == 4 ? date.ToString("MMMM", CultureInfo.InvariantCulture)
                            : date.ToString("MMMM", CultureInfo.InvariantCulture).Substring(0, 1));
                        break;
                    case 'd':
                        result.Append(token.count == 1 ? day.ToString()
                            : token.count == 2 ? day.ToString("00")
                            : token.count == 3 ? date.ToString("ddd", CultureInfo.InvariantCulture)
                            : date.ToString("dddd", CultureInfo.InvariantCulture));
                        break;
                    case 'h':
                        int hour = twelveHour ? (time.Hour + 11) % 12 + 1 : time.Hour;
                        result.Append(hour.ToString(token.count == 1 ? "0" : "00"));
                        break;
                    case 'n': // minute
                        result.Append(time.Minute.ToString(token.count == 1 ? "0" : "00"));
                        break;
                    case 's':
                        result.Append(time.Second.ToString(token.count == 1 ? "0" : "00"));
                        break;
                    case 'H': // [h], [m] and [s]: elapsed hours, minutes and seconds
                    case 'N':
                    case 'S':
                        long elapsed = milliseconds / (token.kind == 'H' ? 3600000 : token.kind == 'N' ? 60000 : 1000);
                        result.Append(elapsed.ToString(new string('0', token.count)));
                        break;
                    case '0': // fraction of a second
                        result.Append(time.Millisecond.ToString("000").Substring(0, fractionDigits));
                        break;
                    case 'a':
                        string amPm = token.text.Length > 3 ? (time.Hour < 12 ? "AM" : "PM") : (time.Hour < 12 ? "A" : "P");
                        result.Append(char.IsLower(token.text[0]) ? amPm.ToLowerInvariant() : amPm);
                        break;
                    default:
                        result.Append(token.text);
                        break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// A part of a date/time format code: kind is y, m (month), d, h, n (minute), s, H/N/S
        /// (elapsed [h]/[m]/[s]), 0 (fraction of a second), a (AM/PM or A/P) or L (literal text).
        /// </summary>
        private struct Token
        {
            public char kind;
            public int count;
            public string text;
        }

        /// <summary>
        /// Splits the first section of a format code into tokens. Brackets other than elapsed
        /// time ones, such as [$-409] or [Red], are dropped; quoted and backslash-escaped text is
        /// kept as literal; an m after an h or before an s is a minute.
        /// </summary>
        private static List<Token> Tokenize(string code)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < code.Length && code[i] != ';')
            {
                char c = code[i];
                char lower = char.ToLowerInvariant(c);
                int start = i;
                if (c == '"')
                {
                    int end = code.IndexOf('"', i + 1);
                    end = end < 0 ? code.Length : end;
                    tokens.Add(new Token { kind = 'L', text = code.Substring(i + 1, end - i - 1) });
                    i = end + 1;
                }
                else if (c == '\\' && i + 1 < code.Length)
                {
                    tokens.Add(new Token { kind = 'L', text = code[i + 1].ToString() });
                    i += 2;
                }
                else if (c == '[')
                {
                    int end = code.IndexOf(']', i);
                    end = end < 0 ? code.Length : end;
                    string inner = code.Substring(i + 1, end - i - 1).ToLowerInvariant();
                    if (inner.Length > 0 && "hms".IndexOf(inner[0]) >= 0 && inner.Trim(inner[0]).Length == 0)
                    {
                        tokens.Add(new Token { kind = char.ToUpperInvariant(inner[0] == 'm' ? 'n' : inner[0]), count = inner.Length });
                    }
                    i = end + 1;
                }
                else if (string.Compare(code, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0 ||
                         string.Compare(code, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    int length = code[i + 1] == '/' ? 3 : 5;
                    tokens.Add(new Token { kind = 'a', text = code.Substring(i, length) });
                    i += length;
                }
                else if ("ymdhs".IndexOf(lower) >= 0 ||
                         (c == '0' && tokens.Count > 0 && tokens[tokens.Count - 1].text == "."))
                {
                    while (i < code.Length && char.ToLowerInvariant(code[i]) == lower)
                    {
                        i++;
                    }
                    tokens.Add(new Token { kind = lower, count = i - start });
                }
                else
                {
                    tokens.Add(new Token { kind = 'L', text = c.ToString() });
                    i++;
                }
            }

            // An m is a minute when the nearest date/time part before it is an hour or the
            // nearest one after it is a second.
            for (int t = 0; t < tokens.Count; t++)
            {
                if (tokens[t].kind != 'm')
                {
                    continue;
                }
                char previous = NearestPart(tokens, t, -1);
                char next = NearestPart(tokens, t, 1);
                if (previous == 'h' || previous == 'H' || next == 's' || next == 'S')
                {
                    tokens[t] = new Token { kind = 'n', count = tokens[t].count };
                }
            }
            return tokens;
        }

        private static char NearestPart(List<Token> tokens, int index, int step)
        {
            for (int t = index + step; t >= 0 && t < tokens.Count; t += step)
            {
                if (tokens[t].kind != 'L' && tokens[t].kind != 'a')
                {
                    return tokens[t].kind;
                }
            }
            return 'L';
        }
    }
}
