using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [ComImport]
    [Guid("0002094D-0000-0000-C000-000000000046")]
    public interface Tables : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// On a Range, a Count above zero means the range lies in (or overlaps) a table.
        /// </summary>
        int Count { [DispId(2)] get; }
        /// <summary>
        /// Indexes are 1-based, in document order.
        /// </summary>
        Table this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The table replaces Range when Range is not collapsed. DefaultTableBehavior and
        /// AutoFitBehavior are optional by-ref VARIANTs; pass Missing for Word's defaults.
        /// </summary>
        [DispId(200)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Table Add([In, MarshalAs(UnmanagedType.Interface)] Range Range, [In] int NumRows, [In] int NumColumns, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object DefaultTableBehavior, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object AutoFitBehavior);
    }

    [ComImport]
    [Guid("00020951-0000-0000-C000-000000000046")]
    public interface Table
    {
        /// <summary>
        /// The table's range ends after its last end-of-row mark.
        /// </summary>
        Range Range { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Columns Columns { [DispId(100)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Rows.Count and Columns.Count raise an error on tables with merged cells that Word can't
        /// address by row or column.
        /// </summary>
        Rows Rows { [DispId(101)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Borders Borders { [DispId(1100)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1100)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        float TopPadding { [DispId(103)] get; [DispId(103)] [param: In] set; }
        float BottomPadding { [DispId(104)] get; [DispId(104)] [param: In] set; }
        float LeftPadding { [DispId(105)] get; [DispId(105)] [param: In] set; }
        float RightPadding { [DispId(106)] get; [DispId(106)] [param: In] set; }
        bool AllowAutoFit { [DispId(113)] get; [DispId(113)] [param: In] set; }
        /// <summary>
        /// The meaning of PreferredWidth depends on PreferredWidthType, which can be points or a
        /// percentage.
        /// </summary>
        float PreferredWidth { [DispId(114)] get; [DispId(114)] [param: In] set; }
        WdPreferredWidthType PreferredWidthType { [DispId(115)] get; [DispId(115)] [param: In] set; }
        /// <summary>
        /// The table's alternative-text title. The engine tags the tables it builds through it.
        /// </summary>
        string Title { [DispId(202)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(202)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Row and Column are 1-based.
        /// </summary>
        [DispId(17)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Cell Cell([In] int Row, [In] int Column);
        [DispId(200)]
        void Delete();
        [DispId(212)]
        void AutoFitBehavior([In] WdAutoFitBehavior Behavior);
    }

    [ComImport]
    [Guid("0002094C-0000-0000-C000-000000000046")]
    public interface Rows : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        int Count { [DispId(2)] get; }
        /// <summary>
        /// -1 lets a row break across pages, 0 keeps each row on one page.
        /// </summary>
        int AllowBreakAcrossPages { [DispId(3)] get; [DispId(3)] [param: In] set; }
        WdRowAlignment Alignment { [DispId(4)] get; [DispId(4)] [param: In] set; }
        /// <summary>
        /// In points. Setting it moves the rows without changing column widths.
        /// </summary>
        float LeftIndent { [DispId(7)] get; [DispId(7)] [param: In] set; }
        /// <summary>
        /// -1 makes the table float with text wrapping around it, 0 keeps it in line.
        /// </summary>
        int WrapAroundText { [DispId(12)] get; [DispId(12)] [param: In] set; }
        /// <summary>
        /// Indexes are 1-based.
        /// </summary>
        Row this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// BeforeRow is the Row to insert before; when it is missing the row goes at the end.
        /// </summary>
        [DispId(100)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Row Add([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object BeforeRow);
        /// <summary>
        /// RulerStyle decides whether the cells keep their widths as the left edge moves.
        /// </summary>
        [DispId(202)]
        void SetLeftIndent([In] float LeftIndent, [In] WdRulerStyle RulerStyle);
    }

    [ComImport]
    [Guid("00020950-0000-0000-C000-000000000046")]
    public interface Row
    {
        /// <summary>
        /// A row's text ends with its end-of-row mark, "\r\a".
        /// </summary>
        Range Range { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// -1 repeats the row as a heading on each page the table spans.
        /// </summary>
        int HeadingFormat { [DispId(5)] get; [DispId(5)] [param: In] set; }
        /// <summary>
        /// In points; read together with HeightRule.
        /// </summary>
        float Height { [DispId(7)] get; [DispId(7)] [param: In] set; }
        WdRowHeightRule HeightRule { [DispId(8)] get; [DispId(8)] [param: In] set; }
        Cells Cells { [DispId(100)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Borders Borders { [DispId(1100)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1100)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
    }
}
