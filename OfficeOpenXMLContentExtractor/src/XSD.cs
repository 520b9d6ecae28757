/*
 * Collects the XML element names, attribute names and namespace prefixes that are matched while
 * walking Office Open XML parts, with one helper for reading boolean attribute values. The names
 * are grouped into nested static classes by area: comments, fields, number formats, presentations,
 * relationships, shapes, signature lines, spreadsheets, styles, text boxes and text paths. Most
 * entries are bare local names, but several carry a prefix, such as the Presentation slide lists,
 * "r:id" and "a:t"; those match only a qualified name spelled with that exact prefix. Several
 * strings repeat across groups, such as "t", "val" and "name", so their meaning depends on the
 * element and namespace being read.
 */
using System;

namespace OfficeOpenXMLContentExtractor
{
    static class XSD
    {
        /// <summary>
        /// In WordprocessingML, w:t holds run text. The same "t" string is also SpreadSheet.TAG_T
        /// and SpreadSheet.ATTR_CELL_TYPE.
        /// </summary>
        public const String TEXT = "t";
        /// <summary>
        /// w:delText holds text inside a tracked deletion. w:instrText holds a field instruction,
        /// such as a HYPERLINK field code.
        /// </summary>
        public const String DELTEXT = "delText";
        public const String INSTRTEXT = "instrText";
        public const String TABLE = "tbl";
        public const String TABLE_PROPERTIES = "tblPr";
        public const String TABLE_ROW_PROPERTIES = "trPr";
        public const String TABLE_CELL_PROPERTIES = "tcPr";
        public const String PARAGRAPH = "p";
        public const String PARAGRAPH_PROPERTIES = "pPr";
        public const String RUN = "r";
        public const String RUN_PROPERTIES = "rPr";
        public const String CARRIAGERETURN = "cr";
        /// <summary>
        /// The w:br element covers page, column and text-wrapping breaks, chosen by its type
        /// attribute, so this name alone does not tell them apart.
        /// </summary>
        public const String PAGEBREAK = "br";
        public const String TAB = "tab";
        public const String DOCPROP = "docPr";
        public const String RELATIONSHIP_IDS = "relIds";
        public const String ATTR_DESCR = "descr";
        public const String ATTR_TITLE = "title";
        public const String ATTR_COUNT = "count";
        public const String ATTR_NAME = "name";
        public const String CNVPROP = "cNvPr";
        public const String HYPERLINK = "hyperlink";
        public const String ID = "id";

        /// <summary>
        /// footnote and endnote are the note bodies in the notes parts. The two reference elements
        /// sit in runs of the main text and point to a note body by id.
        /// </summary>
        public const String FOOTNOTE = "footnote";
        public const String ENDNOTE = "endnote";
        public const String FOOTNOTEREFERENCE = "footnoteReference";
        public const String ENDNOTEREFERENCE = "endnoteReference";

        /// <summary>
        /// For a legacy checkbox form field, the default and checked child elements carry the state
        /// in their val attribute.
        /// </summary>
        public const String CHECKBOX = "checkBox";
        public const String DEFAULT = "default";
        public const String CHECKED = "checked";

        /// <summary>
        /// "val" is also defined as Style.ATTR_VAL and SpreadSheet.ATTR_VAL.
        /// </summary>
        public const String ATTR_VAL = "val";

        /// <summary>
        /// These are lowercase, while SpreadSheet.BOOL_TRUE and BOOL_FALSE are uppercase.
        /// IsBooleanAttributeTrue ignores case for "true", so both spellings match there.
        /// </summary>
        public const String BOOLEAN_ATTR_TRUE = "true";
        public const String BOOLEAN_ATTR_FALSE = "false";

        /// <summary>
        /// Checks if the below are true
        ///  - value is equal to '1' OR
        ///  - value is equal to 'true'
        /// Please use it in circumstances where we would prefer the implied
        /// behaviour of the boolean attribute in the XML when the attribute has not been specified.
        /// e.g.
        ///   instead of checkbox.getCheckState() != CheckState.UNCHECKED
        ///   do            !checkbox.IsChecked 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsBooleanAttributeTrue(String value)
        {
            // Traces: "1", "true" and "TRUE" give true, while "0", "false" and "" give false. "1"
            // must match exactly, so " 1" gives false. A null value throws NullReferenceException,
            // because Equals is called on value, so a missing attribute has to be handled before
            // this call.
            return value.Equals("1") || value.Equals(BOOLEAN_ATTR_TRUE, StringComparison.OrdinalIgnoreCase);
        }

        internal static class Comment
        {
            /// <summary>
            /// A WordprocessingML comment element carries its author and date as attributes.
            /// </summary>
            public const String COMMENT = "comment";
            public const String ATTR_DATE = "date";
            public const String ATTR_AUTHOR = "author";
        }

        internal static class InstrTextField
        {
            /// <summary>
            /// Field codes in instrText are uppercase by convention, so "HYPERLINK" is written that
            /// way here.
            /// </summary>
            public const String HYPERLINK = "HYPERLINK";

            internal static class Hyperlink
            {
                /// <summary>
                /// The C# literal is two characters, a backslash and the letter o. In a HYPERLINK
                /// field, this switch is followed by the ScreenTip text.
                /// </summary>
                public const String DISPLAY_TEXT_SWITCH = "\\o";
            }
        }

        internal static class Language
        {
            public const String ALL = "All";
        }

        // XML namespace prefixes
        internal static class NamespacePrefix
        {
            /// <summary>
            /// These are the conventional prefixes only. A document may bind other prefixes to the
            /// same namespaces, so matching on them relies on that convention.
            /// </summary>
            public const String DRAWINGML_ART = "a";
            public const String DRAWINGML_DIAGRAM = "dgm";
            public const String OFFICE = "o";
            public const String RELATIONSHIPS = "r";
            public const String VECTOR_MARKUP_LANGUAGE = "v";
            public const String WORDPROCESSINGML = "w";

            // Excel		
            public const String SPREADSHEETML = "x";
            /// <summary>
            /// xdr is the spreadsheet drawing anchor namespace, and c is the DrawingML chart
            /// namespace used inside chart parts.
            /// </summary>
            public const String SPREADSHEET_DRAWING = "xdr";
            public const String SPREADSHEET_CHART = "c";
            // Namespace for c14 isn't parsable to a valid prefix. currently, we
            // do not explicitly extract text from here, only recurse children.

            public const string SPREADSHEET_CHART_EXTENSION = "cx"; // For Excel Charts
        }

        internal static class NumberFormatting
        {
            /// <summary>
            /// In the styles part, numFmt entries define custom format codes keyed by numFmtId.
            /// Each xf in cellXfs points at a numFmtId and, through xfId, at an entry in
            /// cellStyleXfs. applyNumberFormat says whether the format applies.
            /// </summary>
            public const String TAG_NUMFMTS = "numFmts";
            public const String TAG_NUMFMT = "numFmt";
            public const String TAG_CELLSTYLEXFS = "cellStyleXfs";
            public const String TAG_CELLXFS = "cellXfs";
            public const String TAG_XF = "xf";
            public const String ATTR_NUM_FMT_ID = "numFmtId";
            public const String ATTR_FMT_CODE = "formatCode";
            public const String ATTR_APPLY_NUM_FMT = "applyNumberFormat";
            public const String ATTR_NAMED_STYLE_IDX = "xfId";
        }

        internal static class Presentation
        {
            // Tags
            public const String TAG_GRAPHIC = "graphic";
            /// <summary>
            /// These are DrawingML table rows and cells, the a:tr and a:tc elements of a table
            /// inside a graphic frame.
            /// </summary>
            public const String TAG_ROW = "tr";
            public const String TAG_COLUMN = "tc";
            public const String DRAWINGML_DIAGRAM = "dgm";

            // Attr
            public const String NVPR_NAME_ATTR = "name";
            public const String NVPR_DESCR_ATTR = "descr";
            public const String NVPR_TITLE_ATTR = "title";

            /// <summary>
            /// A slide comment cm gives its author by authorId, which matches the id of a cmAuthor
            /// entry. The comment's dt and idx attributes carry its date and index.
            /// </summary>
            public const String TAG_COMMENT = "cm";
            public const String TAG_TEXT = "text";
            public const String COMMENT_AUTHORID_ATTR = "authorId";
            public const String COMMENT_DATE_ATTR = "dt";
            public const String COMMENT_INDEX_ATTR = "idx";

            public const String TAG_COMMENT_AUTHOR = "cmAuthor";
            public const String COMMENTAUTHOR_AUTHORID_ATTR = "id";
            public const String COMMENTAUTHOR_NAME_ATTR = "name";
            public const String COMMENTAUTHOR_INITIALS_ATTR = "initials";

            /// <summary>
            /// These names include the p: or p14: prefix, so they match qualified names only. The
            /// p14 section list groups slide ids into sections inside an extension element.
            /// </summary>
            public const String TAG_MASTERIDLIST = "p:sldMasterIdLst";
            public const String TAG_MASTERID = "p:sldMasterId";
            public const String TAG_SLIDEIDLIST = "p:sldIdLst";
            public const String TAG_SLIDEID = "p:sldId";

            public const String TAG_EXT_SECTIONLIST = "p14:sectionLst";
            public const String TAG_EXT_SECTION = "p14:section";
            public const String TAG_EXT_SLIDEIDLIST = "p14:sldIdLst";
            public const String TAG_EXT_SLIDEID = "p14:sldId";

            /// <summary>
            /// This is the same string as SpreadSheet.ATTR_RID. It is the relationship id that
            /// leads to the target part.
            /// </summary>
            public const String TAG_RELID = "r:id"; // Attr
        }

        internal static class Relationship
        {
            public const String ATTR_DATA_MODEL = "dm";
            /// <summary>
            /// Constant concatenation is resolved at compile time, giving "r:dm".
            /// </summary>
            public const String ATTR_DATA_MODEL_WITH_PREFIX = NamespacePrefix.RELATIONSHIPS + ":" + ATTR_DATA_MODEL;
        }

        internal static class Shape
        {
            /// <summary>
            /// A VML shape can carry alternative text in its alt attribute.
            /// </summary>
            public const String SHAPE = "shape";
            public const String ATTR_ALT = "alt";
        }

        internal static class SignatureLine
        {
            /// <summary>
            /// These are lowercase VML signature-line names. The suggested signer and its second
            /// line are attributes of the signatureline element.
            /// </summary>
            public const String SIGNATURE_LINE = "signatureline";
            public const String ATTR_SUGGESTED_SIGNER = "suggestedsigner";
            public const String ATTR_SUGGESTED_SIGNER_2 = "suggestedsigner2";
        }

        internal static class SpreadSheet
        {
            /// <summary>
            /// Cells are read from sheetData rows, where c is a cell, v is its value and t on a
            /// cell is its type. String values are looked up through the sst shared-string table of
            /// si entries holding t text.
            /// </summary>
            public const String TAG_SHEETDATA = "sheetData";
            public const String TAG_DEFINEDNAMES = "definedNames";
            public const String TAG_DEFINEDNAME = "definedName";

            public const String TAG_HEADERFOOTER = "headerFooter";

            public const String TAG_TEXTBODY = "txBody";
            public const String TAG_SST = "sst";
            public const String TAG_SI = "si";
            public const String TAG_T = "t";
            public const String TAG_VALUE = "v";
            public const String TAG_CELL = "c";
            public const String TAG_CACHEFIELDS = "cacheFields";
            public const String TAG_CACHEFIELD = "cacheField";
            /// <summary>
            /// "s" is the same string as ATTR_CELL_STYLE below, so whether it names the cell style
            /// attribute or a value of the t attribute depends on where it is compared.
            /// </summary>
            public const String TAG_INLINE_STRING = "s"; // inline string type
            public const String TAG_SHAREDITEMS = "sharedItems";
            public const String TAG_ROW = "row";
            public const String TAG_COMMENT = "comment";
            public const String TAG_SHEETS = "sheets";
            public const String TAG_SHEET = "sheet";
            public const String TAG_PIVOTCACHES = "pivotCaches";
            public const String TAG_PIVOTCACHE = "pivotCache";
            /// <summary>
            /// Unlike TAG_T, this includes the DrawingML prefix, so it matches text runs inside
            /// shapes only when that prefix is spelled a.
            /// </summary>
            public const String TAG_AT = "a:t";

            // Shapes (Charts)  /////////
            public const String TAG_SHAPE = "sp";
            /// <summary>
            /// Both forms are kept so a caller can match either the qualified name or the bare
            /// local name of a chart reference.
            /// </summary>
            public const String TAG_CHART = "c:chart";
            public const String TAG_CHART_NO_PREFIX = "chart";
            public const String TAG_WORKBOOK_PR = "workbookPr";

            public const String ATTR_UNIQUE_COUNT = "uniqueCount";
            public const String ATTR_CELL_TYPE = "t";
            public const String ATTR_CELL_STYLE = "s";

            // For calculating specific shared item index
            public const String ATTR_RID = "r:id";  // Prefix including r

            /// <summary>
            /// xml:space="preserve" tells a reader to keep leading and trailing whitespace in the
            /// element's text.
            /// </summary>
            public const String ATTR_VAL_PRESERVE = "preserve";
            public const String ATTR_SPACE = "xml:space";

            // Attributes
            public const String TAG_TITLE = "title";
            public const String TAG_PLOTAREA = "plotArea";
            public const String TAG_SHAPECHART = "Chart";
            /// <summary>
            /// A chart series ser carries idx and order, its name in tx, category data in cat and
            /// values in val. Axes are catAx and valAx, linked to series by axId.
            /// </summary>
            public const String TAG_SERIES = "ser";
            public const String TAG_CATAXIS = "catAx";
            public const String TAG_VALAXIS = "valAx";
            public const String TAG_CATAXISDATA = "cat";
            public const String TAG_SERIES_INDEX = "idx";
            public const String TAG_SERIES_ORDER = "order";
            /// <summary>
            /// This is the string "0", compared against attribute text rather than a number.
            /// </summary>
            public const String VALUE_ZERO = "0";
            public const String TAG_SERIES_TEXT = "tx";
            public const String TAG_VAL = "val";
            public const String ATTR_VAL = "val";

            // For shapes number formatting
            public const String TAG_NUMFMT = "numFmt";
            public const String TAG_FORMATCODE = "formatCode";
            public const String ATTR_FORMATCODE = "formatCode";
            public const String TAG_AXIS_ID = "axId";
            /// <summary>
            /// date1904 on workbookPr selects the 1904 date system for serial dates when true.
            /// Spreadsheet booleans use the uppercase forms below.
            /// </summary>
            public const String ATTR_DATE_1904 = "date1904";
            public const String BOOL_FALSE = "FALSE";
            public const String BOOL_TRUE = "TRUE";
        }

        internal static class Style
        {
            /// <summary>
            /// Styles form chains through basedOn, ending at docDefaults. Paragraphs, runs and
            /// tables pick a style through pStyle, rStyle and tblStyle, whose val matches a style's
            /// styleId.
            /// </summary>
            public const String BASED_ON = "basedOn";
            public const String CAPS = "caps";
            public const String DOC_DEFAULTS = "docDefaults";
            public const String PARAGRAPH_STYLE = "pStyle";
            public const String RUN_STYLE = "rStyle";
            public const String SMALL_CAPS = "smallCaps";
            public const String STYLE = "style";
            public const String TABLE_STYLE = "tblStyle";
            public const String ATTR_STYLE_ID = "styleId";

            public const String ATTR_VAL = "val";
        }

        internal static class TextBox
        {
            /// <summary>
            /// A textbox element holds its own paragraphs, so its text lies inside the shape rather
            /// than in the body.
            /// </summary>
            public const String TEXTBOX = "textbox";
        }

        internal static class TextPath
        {
            public const String TEXTPATH = "textpath";
            /// <summary>
            /// A VML textpath keeps its WordArt text in the string attribute rather than in child
            /// text.
            /// </summary>
            public const String ATTR_STRING = "string";
        }
    }
}
