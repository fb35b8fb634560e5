/*
 * Declares local copies of Word's COM types, tied to Word's own types through the GUIDs in
 * TypeIdentifier so add-in code can call Word; each interface exposes only the members listed,
 * each bound to Word by its DispId.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Members take the implicit values 0 through 8, so they must stay in this order for Word's
    /// integer values to map onto them.
    /// </summary>
    [Guid("475FDD97-B63F-3209-8EB6-7250FE13BCDF"), TypeIdentifier("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdSelectionType")]
    public enum WdSelectionType
    {
        wdNoSelection,
        wdSelectionIP,
        wdSelectionNormal,
        wdSelectionFrame,
        wdSelectionColumn,
        wdSelectionRow,
        wdSelectionBlock,
        wdSelectionInlineShape,
        wdSelectionShape
    }

    [ComImport, Guid("00020962-0000-0000-C000-000000000046"), TypeIdentifier, DefaultMember("Caption")]
    public interface Window
    {
        [DispId(39)]
        int Hwnd { get; }
    }

    /// <summary>
    /// No Item indexer is declared, so single windows are reached only by enumerating with foreach.
    /// </summary>
    [ComImport, Guid("00020961-0000-0000-C000-000000000046"), TypeIdentifier, DefaultMember("Item")]
    public interface Windows : IEnumerable
    {
        [DispId(2)]
        int Count { get; }
    }

    [ComImport, Guid("0002096B-0000-0000-C000-000000000046"), TypeIdentifier, DefaultMember("Name")]
    public interface _Document
    {
        [DispId(0)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(6)]
        Tables Tables { [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(9)]
        Comments Comments { [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(29)]
        string FullName { [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(1101)]
        PageSetup PageSetup { [DispId(1101)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1101)] [param: MarshalAs(UnmanagedType.Interface), In] set; }

        [DispId(41)]
        Range Content { [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Start and End travel as VARIANTs; pass Missing.Value to leave either to Word's default.
        /// </summary>
        [DispId(2000)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Range Range([MarshalAs(UnmanagedType.Struct), In, Optional] ref object Start, [MarshalAs(UnmanagedType.Struct), In, Optional] ref object End);

        /// <summary>
        /// Times is also an optional VARIANT; Missing.Value leaves the count to Word.
        /// </summary>
        [DispId(116)]
        bool Undo([MarshalAs(UnmanagedType.Struct), In, Optional] ref object Times);
    }
}
