/*
 * An embedded view of Word's Selection: it reads and moves the start and end positions, reads the
 * selection type and the underlying Range, and reaches the PageSetup for the selected text.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    [ComImport]
    [TypeIdentifier]
    [Guid("00020975-0000-0000-C000-000000000046")]
    [DefaultMember("Text")]
    public interface Selection
    {
        int Start
        {
            [DispId(3)]
            get;
            [DispId(3)]
            [param: In]
            set;
        }

        int End
        {
            [DispId(4)]
            get;
            [DispId(4)]
            [param: In]
            set;
        }

        WdSelectionType Type
        {
            [DispId(6)]
            get;
        }

        /// <summary>
        /// Returns the page settings that apply to the selection, which can also be replaced
        /// through the setter.
        /// </summary>
        PageSetup PageSetup
        {
            [DispId(1101)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [DispId(1101)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        Range Range
        {
            [DispId(400)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Sets both ends of the selection in one call instead of assigning Start and End
        /// separately.
        /// </summary>
        [DispId(100)]
        void SetRange([In] int Start, [In] int End);
    }
}
