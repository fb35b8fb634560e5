using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Floating shapes. Each is anchored to a paragraph; positions and sizes are in points.
    /// </summary>
    [ComImport]
    [Guid("0002099F-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface Shapes : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        int Count { [DispId(2)] get; }

        /// <summary>
        /// Type is an MsoAutoShapeType value as an int (1 is a rectangle). Anchor is the Range
        /// whose paragraph the shape attaches to; when it is missing Word picks one.
        /// </summary>
        [DispId(10)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape AddShape([In] int Type, [In] float Left, [In] float Top, [In] float Width, [In] float Height, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Anchor);
        /// <summary>
        /// The line runs from (BeginX, BeginY) to (EndX, EndY), relative to the anchor's
        /// paragraph unless the shape's relative positions are changed afterwards.
        /// </summary>
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape AddLine([In] float BeginX, [In] float BeginY, [In] float EndX, [In] float EndY, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Anchor);
    }

    [ComImport]
    [Guid("000209A0-0000-0000-C000-000000000046")]
    public interface Shape
    {
        FillFormat Fill { [DispId(103)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        float Left { [DispId(108)] get; [DispId(108)] [param: In] set; }
        LineFormat Line { [DispId(109)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Word gives each shape a default name; the engine names its own shapes with the
        /// "MelleRix_" prefix to find them again.
        /// </summary>
        string Name { [DispId(115)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(115)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        TextFrame TextFrame { [DispId(119)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        float Top { [DispId(122)] get; [DispId(122)] [param: In] set; }
        /// <summary>
        /// An MsoShapeType value, read as an int: 1 is an autoshape, 9 a line. Code also reads it
        /// late-bound and compares it with 9.
        /// </summary>
        int Type { [DispId(123)] get; }
        float Width { [DispId(126)] get; [DispId(126)] [param: In] set; }
        Range Anchor { [DispId(200)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        WdRelativeHorizontalPosition RelativeHorizontalPosition { [DispId(300)] get; [DispId(300)] [param: In] set; }
        WdRelativeVerticalPosition RelativeVerticalPosition { [DispId(301)] get; [DispId(301)] [param: In] set; }
        /// <summary>
        /// -1 keeps the anchor on its paragraph when the shape is moved.
        /// </summary>
        int LockAnchor { [DispId(302)] get; [DispId(302)] [param: In] set; }
        WrapFormat WrapFormat { [DispId(303)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// -1 positions a shape anchored in a table cell relative to that cell.
        /// </summary>
        int LayoutInCell { [DispId(319)] get; [DispId(319)] [param: In] set; }

        [DispId(11)]
        void Delete();
        /// <summary>
        /// Replace is an optional by-ref VARIANT; true or missing replaces the current selection.
        /// </summary>
        [DispId(17)]
        void Select([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Replace);
    }

    [ComImport]
    [Guid("000209B5-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface ShapeRange : IEnumerable
    {
        /// <summary>
        /// This reads Count only and does not use the enumerator.
        /// </summary>
        int Count { [DispId(2)] get; }
    }

    [ComImport]
    [Guid("000209B2-0000-0000-C000-000000000046")]
    public interface TextFrame
    {
        float MarginBottom { [DispId(100)] get; [DispId(100)] [param: In] set; }
        float MarginLeft { [DispId(101)] get; [DispId(101)] [param: In] set; }
        float MarginRight { [DispId(102)] get; [DispId(102)] [param: In] set; }
        float MarginTop { [DispId(103)] get; [DispId(103)] [param: In] set; }
        /// <summary>
        /// The text inside the shape, a story of its own.
        /// </summary>
        Range TextRange { [DispId(1001)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport]
    [Guid("000209C4-0000-0000-C000-000000000046")]
    public interface LineFormat
    {
        ColorFormat ForeColor { [DispId(103)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// 0 is opaque and 1 fully transparent.
        /// </summary>
        float Transparency { [DispId(109)] get; [DispId(109)] [param: In] set; }
        /// <summary>
        /// Line thickness in points.
        /// </summary>
        float Weight { [DispId(111)] get; [DispId(111)] [param: In] set; }
    }
}
