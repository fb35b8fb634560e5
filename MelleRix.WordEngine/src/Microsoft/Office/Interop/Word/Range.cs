using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// A contiguous span of one story. Start and End are character positions; text read through
    /// Text maps one to one onto them.
    /// </summary>
    [ComImport]
    [Guid("0002095E-0000-0000-C000-000000000046")]
    [DefaultMember("Text")]
    public interface Range
    {
        /// <summary>
        /// DispId 0 makes Text the default value of a Range. Setting it replaces the contents; a
        /// "\r" in the new text starts a new paragraph.
        /// </summary>
        string Text { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        int Start { [DispId(3)] get; [DispId(3)] [param: In] set; }
        int End { [DispId(4)] get; [DispId(4)] [param: In] set; }
        Font Font { [DispId(5)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(5)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// A new Range over the same span. Changing it leaves this one where it is.
        /// </summary>
        Range Duplicate { [DispId(6)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        WdStoryType StoryType { [DispId(7)] get; }
        Tables Tables { [DispId(50)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Words Words { [DispId(51)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Characters Characters { [DispId(53)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Cells Cells { [DispId(57)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Sections Sections { [DispId(58)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Paragraphs Paragraphs { [DispId(59)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Fields Fields { [DispId(64)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        ListFormat ListFormat { [DispId(68)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Find Find { [DispId(262)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Setting wdUpperCase changes the characters themselves, not just how they show.
        /// </summary>
        WdCharacterCase Case { [DispId(303)] get; [DispId(303)] [param: In] set; }
        WdColorIndex HighlightColorIndex { [DispId(301)] get; [DispId(301)] [param: In] set; }
        InlineShapes InlineShapes { [DispId(319)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// The next story of the same kind (for headers and footers, the next section's); null
        /// after the last one.
        /// </summary>
        Range NextStoryRange { [DispId(320)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// -1 marks the text as not to be proofed, 0 clears the mark.
        /// </summary>
        int NoProofing { [DispId(237)] get; [DispId(237)] [param: In] set; }
        WdUnderline Underline { [DispId(139)] get; [DispId(139)] [param: In] set; }
        ShapeRange ShapeRange { [DispId(311)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Document Document { [DispId(409)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        OMaths OMaths { [DispId(411)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        ContentControls ContentControls { [DispId(424)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// The range as a Flat OPC package (one XML document), formatting included.
        /// </summary>
        string WordOpenXML { [DispId(426)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        ParagraphFormat ParagraphFormat { [DispId(1102)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1102)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        PageSetup PageSetup { [DispId(1101)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1101)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }

        [DispId(100)]
        void SetRange([In] int Start, [In] int End);
        /// <summary>
        /// Direction takes a WdCollapseDirection; when it is missing the range collapses to its
        /// start. Collapsing to the end of a range that ends with a paragraph mark puts the point
        /// after that mark.
        /// </summary>
        [DispId(101)]
        void Collapse([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Direction);
        [DispId(102)]
        void InsertBefore([In, MarshalAs(UnmanagedType.BStr)] string Text);
        /// <summary>
        /// The range grows to include the inserted text.
        /// </summary>
        [DispId(104)]
        void InsertAfter([In, MarshalAs(UnmanagedType.BStr)] string Text);
        /// <summary>
        /// Unit takes a WdUnits and Count a signed number of units; a negative Count pulls the end
        /// back. Returns how far the end moved.
        /// </summary>
        [DispId(112)]
        int MoveEnd([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Unit, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Count);
        /// <summary>
        /// Type takes a WdBreakType; when it is missing Word inserts a page break. The break
        /// replaces the range when the range is not collapsed.
        /// </summary>
        [DispId(122)]
        void InsertBreak([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Type);
        /// <summary>
        /// With both arguments missing the whole range is deleted. Returns the number of units
        /// deleted.
        /// </summary>
        [DispId(127)]
        int Delete([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Unit, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Count);
        [DispId(161)]
        void InsertParagraphAfter();
        [DispId(212)]
        void InsertParagraphBefore();
        [DispId(174)]
        int ComputeStatistics([In] WdStatistic Statistic);
        /// <summary>
        /// Word's Information property, which takes a parameter. The positions relative to the
        /// page come back as a number of points inside the VARIANT.
        /// </summary>
        [DispId(313)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object get_Information([In] WdInformation Type);
        /// <summary>
        /// Makes this range the selection of its window.
        /// </summary>
        [DispId(65535)]
        void Select();
    }

    /// <summary>
    /// Int-valued flags (Bold, Italic, AllCaps, ...) read -1 for on, 0 for off and 9999999 when
    /// the range mixes both. Name reads "" when the range mixes fonts.
    /// </summary>
    [ComImport]
    [Guid("000209F5-0000-0000-C000-000000000046")]
    public interface Font
    {
        int Bold { [DispId(130)] get; [DispId(130)] [param: In] set; }
        int Italic { [DispId(131)] get; [DispId(131)] [param: In] set; }
        int SmallCaps { [DispId(133)] get; [DispId(133)] [param: In] set; }
        int AllCaps { [DispId(134)] get; [DispId(134)] [param: In] set; }
        int StrikeThrough { [DispId(135)] get; [DispId(135)] [param: In] set; }
        int DoubleStrikeThrough { [DispId(136)] get; [DispId(136)] [param: In] set; }
        WdColorIndex ColorIndex { [DispId(137)] get; [DispId(137)] [param: In] set; }
        WdUnderline Underline { [DispId(140)] get; [DispId(140)] [param: In] set; }
        /// <summary>
        /// In points. Reads 9999999 when the range mixes sizes.
        /// </summary>
        float Size { [DispId(141)] get; [DispId(141)] [param: In] set; }
        string Name { [DispId(142)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(142)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Horizontal scaling in percent; 100 is normal width.
        /// </summary>
        int Scaling { [DispId(145)] get; [DispId(145)] [param: In] set; }
        string NameOther { [DispId(154)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(154)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string NameAscii { [DispId(155)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(155)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string NameBi { [DispId(162)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(162)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        WdColor Color { [DispId(159)] get; [DispId(159)] [param: In] set; }
        /// <summary>
        /// Removes direct character formatting, back to the paragraph style's font.
        /// </summary>
        [DispId(100)]
        void Reset();
    }

    /// <summary>
    /// Indents and spacing are in points. KeepWithNext and KeepTogether are -1 for on and 0 for
    /// off.
    /// </summary>
    [ComImport]
    [Guid("000209F4-0000-0000-C000-000000000046")]
    public interface ParagraphFormat
    {
        WdParagraphAlignment Alignment { [DispId(101)] get; [DispId(101)] [param: In] set; }
        int KeepTogether { [DispId(102)] get; [DispId(102)] [param: In] set; }
        int KeepWithNext { [DispId(103)] get; [DispId(103)] [param: In] set; }
        float LeftIndent { [DispId(106)] get; [DispId(106)] [param: In] set; }
        float RightIndent { [DispId(107)] get; [DispId(107)] [param: In] set; }
        float FirstLineIndent { [DispId(108)] get; [DispId(108)] [param: In] set; }
        /// <summary>
        /// Read together with LineSpacingRule: for wdLineSpaceMultiple, 12 points is one line.
        /// </summary>
        float LineSpacing { [DispId(109)] get; [DispId(109)] [param: In] set; }
        WdLineSpacing LineSpacingRule { [DispId(110)] get; [DispId(110)] [param: In] set; }
        float SpaceBefore { [DispId(111)] get; [DispId(111)] [param: In] set; }
        float SpaceAfter { [DispId(112)] get; [DispId(112)] [param: In] set; }
        Borders Borders { [DispId(1100)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1100)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        TabStops TabStops { [DispId(1103)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1103)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// Removes direct paragraph formatting, back to the paragraph style.
        /// </summary>
        [DispId(301)]
        void Reset();
    }

    [ComImport]
    [Guid("00020958-0000-0000-C000-000000000046")]
    public interface Paragraphs : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// The document's Paragraphs include the paragraphs inside table cells.
        /// </summary>
        int Count { [DispId(2)] get; }
        Paragraph Last { [DispId(4)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Indexes are 1-based.
        /// </summary>
        Paragraph this[[In] int Index]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("00020957-0000-0000-C000-000000000046")]
    [DefaultMember("Range")]
    public interface Paragraph
    {
        /// <summary>
        /// The paragraph's text ends with its paragraph mark, "\r".
        /// </summary>
        Range Range { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        ParagraphFormat Format { [DispId(1102)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1102)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        Borders Borders { [DispId(1100)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1100)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// Count defaults to 1. Returns null after the last paragraph.
        /// </summary>
        [DispId(501)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Paragraph Next([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Count);
    }

    [ComImport]
    [Guid("00020955-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface TabStops : IEnumerable
    {
        [DispId(102)]
        void ClearAll();
    }

    [ComImport]
    [Guid("000209C0-0000-0000-C000-000000000046")]
    public interface ListFormat
    {
        /// <summary>
        /// The number or bullet as shown, e.g. "1." or "a)"; empty for a paragraph outside a list.
        /// </summary>
        string ListString { [DispId(75)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// NumberType takes a WdNumberType; when it is missing every kind of number is removed.
        /// </summary>
        [DispId(210)]
        void RemoveNumbers([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object NumberType);
    }

    /// <summary>
    /// Items are Paragraph objects: the document's paragraphs that are numbered or bulleted.
    /// </summary>
    [ComImport]
    [Guid("00020991-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface ListParagraphs : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Items are Range objects, one per story type present (main text, headers, footers, ...).
    /// The further stories of a type are reached through Range.NextStoryRange.
    /// </summary>
    [ComImport]
    [Guid("0002099C-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface StoryRanges : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport]
    [Guid("873E774B-926A-4CB1-878D-635A45187595")]
    [DefaultMember("Item")]
    public interface OMaths : IEnumerable
    {
        /// <summary>
        /// This reads Count only and does not use the enumerator.
        /// </summary>
        int Count { [DispId(101)] get; }
    }

    [ComImport]
    [Guid("000209B1-0000-0000-C000-000000000046")]
    public interface Replacement
    {
        /// <summary>
        /// Word's special codes work here as in the Find text: ^p paragraph mark, ^t tab, ^l line
        /// break, ^- optional hyphen.
        /// </summary>
        string Text { [DispId(22)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(22)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(31)]
        void ClearFormatting();
    }
}
