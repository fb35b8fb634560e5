/*
 * Declares a small subset of Word's object model, each member bound by its Word DispId and
 * marshalling so that calls reach the right COM member. Property getters carry the DispId on the
 * accessor, and TypeIdentifier lets these interfaces match Word's interop types.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [TypeIdentifier]
    [ComImport]
    [Guid("0002096B-0000-0000-C000-000000000046")]
    [DefaultMember("Name")]
    public interface _Document
    {
        /// <summary>
        /// Start and End are optional by-ref variants, and passing neither gives the whole
        /// document.
        /// </summary>
        [DispId(2000)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Range Range([In][MarshalAs(UnmanagedType.Struct)][Optional] ref object Start, [In][MarshalAs(UnmanagedType.Struct)][Optional] ref object End);

        Comments Comments { [DispId(9)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        string Name { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        string FullName { [DispId(29)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Times is an optional by-ref variant that gives how many actions to undo.
        /// </summary>
        [DispId(116)]
        bool Undo([In][MarshalAs(UnmanagedType.Struct)][Optional] ref object Times);

        Range Content { [DispId(41)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [TypeIdentifier]
    [ComImport]
    [DefaultMember("Item")]
    [Guid("00020940-0000-0000-C000-000000000046")]
    public interface Comments : IEnumerable
    {
        int Count { [DispId(2)] get; }
    }

    [ComImport]
    [Guid("00020975-0000-0000-C000-000000000046")]
    [DefaultMember("Text")]
    [TypeIdentifier]
    public interface Selection
    {
        WdSelectionType Type { [DispId(6)] get; }

        Range Range { [DispId(400)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Values run from 0 to 8 in declaration order. wdSelectionIP is 1, an insertion point with
    /// nothing selected, and wdSelectionNormal is 2.
    /// </summary>
    [TypeIdentifier("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdSelectionType")]
    [Guid("475FDD97-B63F-3209-8EB6-7250FE13BCDF")]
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

    /// <summary>
    /// Handler shape for Word's DocumentChange event, which passes no arguments.
    /// </summary>
    [TypeIdentifier("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_DocumentChangeEventHandler")]
    public delegate void ApplicationEvents4_DocumentChangeEventHandler();

    [DefaultMember("Item")]
    [ComImport]
    [TypeIdentifier]
    [Guid("0002096C-0000-0000-C000-000000000046")]
    public interface Documents : IEnumerable
    {
        int Count { [DispId(2)] get; }
    }

    /// <summary>
    /// Text is the default member, DispId 0, and it can be read and written. Setting it replaces
    /// the range's contents.
    /// </summary>
    [Guid("0002095E-0000-0000-C000-000000000046")]
    [DefaultMember("Text")]
    [TypeIdentifier]
    [ComImport]
    public interface Range
    {
        string Text { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// End is a character position, and setting it moves the end of the range.
        /// </summary>
        int End { [DispId(4)] get; [DispId(4)] [param: In] set; }
    }
}
