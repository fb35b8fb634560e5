/*
 * An embedded view of a Word Range that exposes its text and its start and end positions. Text is
 * the default member, on dispatch ID 0, and crosses COM as a BSTR in both directions.
 */
using Microsoft.Office.Core;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [ComImport]
    [TypeIdentifier]
    [Guid("0002095E-0000-0000-C000-000000000046")]
    [DefaultMember("Text")]
    public interface Range
    {
        string Text
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Start and End are character positions within the document; setting either one moves that
        /// edge of the range.
        /// </summary>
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
    }
}
