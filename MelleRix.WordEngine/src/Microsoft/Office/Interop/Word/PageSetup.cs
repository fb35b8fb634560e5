using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [ComImport]
    [Guid("0002095A-0000-0000-C000-000000000046")]
    public interface Sections : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        int Count { [DispId(2)] get; }
        /// <summary>
        /// Indexes are 1-based; a document always has at least one section.
        /// </summary>
        Section this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("00020959-0000-0000-C000-000000000046")]
    public interface Section
    {
        /// <summary>
        /// The section's text ends with its section break, or with the document's last paragraph
        /// mark for the last section.
        /// </summary>
        Range Range { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        PageSetup PageSetup { [DispId(1101)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1101)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        HeadersFooters Headers { [DispId(121)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        HeadersFooters Footers { [DispId(122)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// The section's 1-based position in the document.
        /// </summary>
        int Index { [DispId(123)] get; }
    }

    /// <summary>
    /// Lengths are in points. The int-valued flags take -1 for on and 0 for off.
    /// </summary>
    [ComImport]
    [Guid("00020971-0000-0000-C000-000000000046")]
    public interface PageSetup
    {
        float TopMargin { [DispId(100)] get; [DispId(100)] [param: In] set; }
        float BottomMargin { [DispId(101)] get; [DispId(101)] [param: In] set; }
        float LeftMargin { [DispId(102)] get; [DispId(102)] [param: In] set; }
        float RightMargin { [DispId(103)] get; [DispId(103)] [param: In] set; }
        float Gutter { [DispId(104)] get; [DispId(104)] [param: In] set; }
        float PageWidth { [DispId(105)] get; [DispId(105)] [param: In] set; }
        float PageHeight { [DispId(106)] get; [DispId(106)] [param: In] set; }
        /// <summary>
        /// Changing the orientation swaps PageWidth and PageHeight.
        /// </summary>
        WdOrientation Orientation { [DispId(107)] get; [DispId(107)] [param: In] set; }
        float HeaderDistance { [DispId(109)] get; [DispId(109)] [param: In] set; }
        float FooterDistance { [DispId(110)] get; [DispId(110)] [param: In] set; }
        /// <summary>
        /// With mirror margins on, LeftMargin and RightMargin are the inside and outside margins.
        /// </summary>
        int MirrorMargins { [DispId(111)] get; [DispId(111)] [param: In] set; }
        int DifferentFirstPageHeaderFooter { [DispId(112)] get; [DispId(112)] [param: In] set; }
        int OddAndEvenPagesHeaderFooter { [DispId(113)] get; [DispId(113)] [param: In] set; }
        WdVerticalAlignment VerticalAlignment { [DispId(114)] get; [DispId(114)] [param: In] set; }
        WdSectionStart SectionStart { [DispId(115)] get; [DispId(115)] [param: In] set; }
        int SuppressEndnotes { [DispId(116)] get; [DispId(116)] [param: In] set; }
        LineNumbering LineNumbering { [DispId(117)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(117)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        TextColumns TextColumns { [DispId(119)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(119)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// Setting a standard size also sets PageWidth and PageHeight.
        /// </summary>
        WdPaperSize PaperSize { [DispId(120)] get; [DispId(120)] [param: In] set; }
        bool TwoPagesOnOne { [DispId(121)] get; [DispId(121)] [param: In] set; }
        WdGutterStyle GutterPos { [DispId(1206)] get; [DispId(1206)] [param: In] set; }
    }

    [ComImport]
    [Guid("00020972-0000-0000-C000-000000000046")]
    public interface LineNumbering
    {
        WdNumberingRule RestartMode { [DispId(100)] get; [DispId(100)] [param: In] set; }
        int StartingNumber { [DispId(101)] get; [DispId(101)] [param: In] set; }
        float DistanceFromText { [DispId(102)] get; [DispId(102)] [param: In] set; }
        int CountBy { [DispId(103)] get; [DispId(103)] [param: In] set; }
        /// <summary>
        /// -1 turns line numbering on, 0 off.
        /// </summary>
        int Active { [DispId(104)] get; [DispId(104)] [param: In] set; }
    }

    [ComImport]
    [Guid("00020973-0000-0000-C000-000000000046")]
    public interface TextColumns : IEnumerable
    {
        int Count { [DispId(2)] get; }
        /// <summary>
        /// Indexes are 1-based.
        /// </summary>
        TextColumn this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Makes NumColumns columns of equal width.
        /// </summary>
        [DispId(201)]
        void SetCount([In] int NumColumns);
    }

    [ComImport]
    [Guid("00020974-0000-0000-C000-000000000046")]
    public interface TextColumn
    {
        float Width { [DispId(100)] get; [DispId(100)] [param: In] set; }
        float SpaceAfter { [DispId(101)] get; [DispId(101)] [param: In] set; }
    }

    [ComImport]
    [Guid("00020986-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface PageNumbers : IEnumerable
    {
        WdPageNumberStyle NumberStyle { [DispId(3)] get; [DispId(3)] [param: In] set; }
        /// <summary>
        /// When false the section continues the previous section's numbering and StartingNumber
        /// is ignored.
        /// </summary>
        bool RestartNumberingAtSection { [DispId(6)] get; [DispId(6)] [param: In] set; }
        int StartingNumber { [DispId(7)] get; [DispId(7)] [param: In] set; }
    }
}
