/*
 * Declares managed views of Word's COM object-model interfaces so the engine can reach borders,
 * cells, columns, comments, documents, fields, find and replace, headers and footers, and inline
 * shapes. Each interface is bound to its COM interface by the Guid, and each member carries the
 * DispId that identifies it for IDispatch-based late-bound calls. Collections return their items
 * through DispId 0 indexers, and several of them expose Word's enumerator through DispId -4 so
 * they work with foreach. Optional parameters are passed as ref object and marshaled as VARIANTs,
 * so a caller can leave any of them unset and Word applies its own default.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Only line style, width and colour are declared; each is a read/write property whose setter
    /// marshals its value in only.
    /// </summary>
    [ComImport]
    [Guid("0002093B-0000-0000-C000-000000000046")]
    [DefaultMember("Visible")]
    public interface Border
    {
        /// <summary>
        /// The WdLineStyle, WdLineWidth and WdColor enums cross as plain integers, so their values
        /// must match Word's own constants.
        /// </summary>
        WdLineStyle LineStyle { [DispId(3)] get; [DispId(3)] [param: In] set; }
        WdLineWidth LineWidth { [DispId(4)] get; [DispId(4)] [param: In] set; }
        WdColor Color { [DispId(7)] get; [DispId(7)] [param: In] set; }
    }

    /// <summary>
    /// Border collection for a cell or a group of cells, reached through Cell.Borders or
    /// Cells.Borders and read one side at a time through the indexer.
    /// </summary>
    [ComImport]
    [Guid("0002093C-0000-0000-C000-000000000046")]
    public interface Borders : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard new-enumerator id; the custom marshaler wraps the IEnumVARIANT
        /// that Word returns in a .NET IEnumerator, and new hides the inherited IEnumerable member
        /// so foreach binds to this one.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// Typed as int rather than bool, so callers pass and read Word's numeric value directly.
        /// </summary>
        int Enable { [DispId(2)] get; [DispId(2)] [param: In] set; }
        /// <summary>
        /// Indexed by WdBorderType, which picks one side such as top, bottom or an inside edge,
        /// instead of by position.
        /// </summary>
        Border this[[In] WdBorderType Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// A single table cell; Range is its default member, so late-bound callers that use the cell as
    /// a value get its range.
    /// </summary>
    [ComImport]
    [Guid("0002094E-0000-0000-C000-000000000046")]
    [DefaultMember("Range")]
    public interface Cell
    {
        /// <summary>
        /// The cell's content range, which the other interfaces here use as their anchor for
        /// comments, fields and searches.
        /// </summary>
        Range Range { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        int RowIndex { [DispId(4)] get; }
        int ColumnIndex { [DispId(5)] get; }
        /// <summary>
        /// Width and the four paddings are floats in points.
        /// </summary>
        float Width { [DispId(6)] get; [DispId(6)] [param: In] set; }
        WdCellVerticalAlignment VerticalAlignment { [DispId(1104)] get; [DispId(1104)] [param: In] set; }
        Borders Borders { [DispId(1100)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1100)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// Padding is the space between the cell border and its text, set separately for each side.
        /// </summary>
        float TopPadding { [DispId(111)] get; [DispId(111)] [param: In] set; }
        float BottomPadding { [DispId(112)] get; [DispId(112)] [param: In] set; }
        float LeftPadding { [DispId(113)] get; [DispId(113)] [param: In] set; }
        float RightPadding { [DispId(114)] get; [DispId(114)] [param: In] set; }
    }

    /// <summary>
    /// Cells in a row, column or selection; Borders set here applies to every cell in the group at
    /// once.
    /// </summary>
    [ComImport]
    [Guid("0002094A-0000-0000-C000-000000000046")]
    public interface Cells : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        int Count { [DispId(2)] get; }
        Borders Borders
        {
            [DispId(1100)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [DispId(1100)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Word collections count from 1, so Cells[1] is the first cell and index 0 is not valid.
        /// </summary>
        Cell this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("0002095D-0000-0000-C000-000000000046")]
    public interface Characters : IEnumerable
    {
        int Count { [DispId(2)] get; }
        Range this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Wraps one colour value; RGB is the default member, so late-bound code can read the colour
    /// without naming it.
    /// </summary>
    [ComImport]
    [Guid("000209C6-0000-0000-C000-000000000046")]
    [DefaultMember("RGB")]
    public interface ColorFormat
    {
        /// <summary>
        /// Packed as red + green*256 + blue*65536, for example pure red (255,0,0) is 255 and pure
        /// blue (0,0,255) is 16711680.
        /// </summary>
        int RGB { [DispId(0)] get; [DispId(0)] [param: In] set; }
    }

    [ComImport]
    [Guid("0002094F-0000-0000-C000-000000000046")]
    public interface Column
    {
        float Width { [DispId(3)] get; [DispId(3)] [param: In] set; }
        /// <summary>
        /// Unlike assigning Width, this method takes a WdRulerStyle that decides how neighbouring
        /// columns shift when this column's width changes.
        /// </summary>
        [DispId(201)]
        void SetWidth([In] float ColumnWidth, [In] WdRulerStyle RulerStyle);

        /// <summary>
        /// PreferredWidth is read according to PreferredWidthType, so the same number can mean
        /// points or a percentage; set the type first so the value is interpreted as intended.
        /// </summary>
        float PreferredWidth { [DispId(106)] get; [DispId(106)] [param: In] set; }
        WdPreferredWidthType PreferredWidthType { [DispId(107)] get; [DispId(107)] [param: In] set; }
    }

    [ComImport]
    [Guid("0002094B-0000-0000-C000-000000000046")]
    public interface Columns : IEnumerable
    {
        int Count { [DispId(2)] get; }
        Column this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Range is the comment's own text, while Scope is the span of document text the comment is
    /// attached to.
    /// </summary>
    [ComImport]
    [Guid("0002093D-0000-0000-C000-000000000046")]
    public interface Comment
    {
        Range Range { [DispId(1003)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Range Scope { [DispId(1005)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Replies to this comment (Word 2013 and later). The engine reads it late-bound, by name,
        /// so it also runs against older object models that lack it.
        /// </summary>
        Comments Replies { [DispId(1012)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(10)]
        void Delete();
    }

    [ComImport]
    [Guid("00020940-0000-0000-C000-000000000046")]
    public interface Comments : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        int Count { [DispId(2)] get; }
        /// <summary>
        /// Indexed from 1, in the same order that the enumerator yields the comments.
        /// </summary>
        Comment this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Attaches a new comment to Range; Text is optional, and when it is left out the comment
        /// is created empty and can be filled through its Range.
        /// </summary>
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Comment Add([In, MarshalAs(UnmanagedType.Interface)] Range Range, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Text);
    }

    [ComImport]
    [Guid("804CD967-F83B-432D-9446-C61A45CFEFF0")]
    [DefaultMember("Item")]
    public interface ContentControls : IEnumerable
    {
        int Count { [DispId(103)] get; }
    }

    /// <summary>
    /// The application's open documents; both adding and opening a document return the resulting
    /// Document for further calls.
    /// </summary>
    [ComImport]
    [Guid("0002096C-0000-0000-C000-000000000046")]
    public interface Documents : IEnumerable
    {
        int Count { [DispId(2)] get; }
        /// <summary>
        /// The index is a VARIANT, so it can be a 1-based position or a document name.
        /// </summary>
        Document this[[In, MarshalAs(UnmanagedType.Struct)] object Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Every argument is optional; with none set Word creates a document from its default
        /// template.
        /// </summary>
        [DispId(14)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Document Add([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Template, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object NewTemplate, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object DocumentType, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Visible);

        /// <summary>
        /// Only FileName is required; the remaining fifteen arguments take Word's defaults when
        /// they are left unset.
        /// </summary>
        [DispId(19)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Document Open([In, MarshalAs(UnmanagedType.Struct)] ref object FileName, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object ConfirmConversions, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object ReadOnly, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object AddToRecentFiles, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object PasswordDocument, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object PasswordTemplate, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Revert, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object WritePasswordDocument, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object WritePasswordTemplate, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Format, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Encoding, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Visible, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object OpenAndRepair, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object DocumentDirection, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object NoEncodingDialog, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object XMLTransform);
    }

    /// <summary>
    /// A single field in a document; Code is its default member for late-bound callers.
    /// </summary>
    [ComImport]
    [Guid("0002092F-0000-0000-C000-000000000046")]
    [DefaultMember("Code")]
    public interface Field
    {
        WdFieldType Type { [DispId(1)] get; }
        /// <summary>
        /// The range holding the field's current output, which changes when Update runs.
        /// </summary>
        Range Result { [DispId(4)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(4)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// Recalculates this one field and reports success as a bool.
        /// </summary>
        [DispId(101)]
        bool Update();
        [DispId(107)]
        void Delete();
    }

    [ComImport]
    [Guid("00020930-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface Fields : IEnumerable
    {
        int Count { [DispId(1)] get; }
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// Updates every field in the collection; the int result is zero when all succeed and
        /// otherwise points to the first field that failed.
        /// </summary>
        [DispId(101)]
        int Update();
        [DispId(105)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Field Add([In, MarshalAs(UnmanagedType.Interface)] Range Range, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Type, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Text, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object PreserveFormatting);
    }

    /// <summary>
    /// Fill for a shape; ForeColor supplies the ColorFormat whose RGB sets the colour.
    /// </summary>
    [ComImport]
    [Guid("000209C8-0000-0000-C000-000000000046")]
    public interface FillFormat
    {
        ColorFormat ForeColor { [DispId(101)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Switches the fill to a uniform solid colour.
        /// </summary>
        [DispId(15)]
        void Solid();
    }

    /// <summary>
    /// Search settings kept on a range or selection; they stay in place between searches until
    /// changed or cleared.
    /// </summary>
    [ComImport]
    [Guid("000209B0-0000-0000-C000-000000000046")]
    public interface Find
    {
        bool Forward { [DispId(10)] get; [DispId(10)] [param: In] set; }
        /// <summary>
        /// Font criteria here only take part in a search when Format is true.
        /// </summary>
        Font Font { [DispId(11)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(11)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        bool MatchCase { [DispId(14)] get; [DispId(14)] [param: In] set; }
        bool MatchWildcards { [DispId(15)] get; [DispId(15)] [param: In] set; }
        bool MatchWholeWord { [DispId(17)] get; [DispId(17)] [param: In] set; }
        string Text { [DispId(22)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(22)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        Replacement Replacement { [DispId(25)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        WdFindWrap Wrap { [DispId(27)] get; [DispId(27)] [param: In] set; }
        bool Format { [DispId(28)] get; [DispId(28)] [param: In] set; }
        /// <summary>
        /// Removes formatting criteria left by an earlier search so they do not restrict the next
        /// one.
        /// </summary>
        [DispId(31)]
        void ClearFormatting();
        /// <summary>
        /// Runs the search and returns whether a match was found; any argument that is set
        /// overrides the matching property for this call, and ReplaceWith with Replace performs
        /// replacement.
        /// </summary>
        [DispId(444)]
        bool Execute([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object FindText, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchCase, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchWholeWord, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchWildcards, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchSoundsLike, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchAllWordForms, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Forward, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Wrap, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Format, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object ReplaceWith, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Replace, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchKashida, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchDiacritics, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchAlefHamza, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object MatchControl);
    }

    /// <summary>
    /// A header or footer of one section; Range is its default member and holds its text.
    /// </summary>
    [ComImport]
    [Guid("00020985-0000-0000-C000-000000000046")]
    [DefaultMember("Range")]
    public interface HeaderFooter
    {
        Range Range { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        bool Exists { [DispId(4)] get; [DispId(4)] [param: In] set; }
        PageNumbers PageNumbers { [DispId(5)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// When true the section reuses the previous section's header or footer, so setting it
        /// false is needed before giving this section its own content.
        /// </summary>
        bool LinkToPrevious { [DispId(6)] get; [DispId(6)] [param: In] set; }
        Shapes Shapes { [DispId(7)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport]
    [Guid("00020984-0000-0000-C000-000000000046")]
    public interface HeadersFooters : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// Indexed by WdHeaderFooterIndex, which picks the primary, first-page or even-page
        /// variant.
        /// </summary>
        HeaderFooter this[[In] WdHeaderFooterIndex Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("000209A8-0000-0000-C000-000000000046")]
    public interface InlineShape
    {
        /// <summary>
        /// The range an inline shape occupies, since inline shapes sit in the text flow like
        /// characters.
        /// </summary>
        Range Range { [DispId(2)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Lets callers tell pictures apart from other inline objects before they act on or delete
        /// them.
        /// </summary>
        WdInlineShapeType Type { [DispId(6)] get; }
        [DispId(102)]
        void Delete();
    }

    [ComImport]
    [Guid("000209A9-0000-0000-C000-000000000046")]
    public interface InlineShapes : IEnumerable
    {
        int Count { [DispId(1)] get; }
        /// <summary>
        /// Indexed from 1, like the other Word collections here.
        /// </summary>
        InlineShape this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
