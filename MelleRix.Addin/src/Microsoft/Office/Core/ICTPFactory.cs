/*
 * Lets the host create a custom task pane: CreateCTP takes a control ProgID, such as the
 * TaskPaneControl one, a title and an optional parent window.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComImport]
    [Guid("000C033D-0000-0000-C000-000000000046")]
    public interface ICTPFactory
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CustomTaskPane CreateCTP([In][MarshalAs(UnmanagedType.BStr)] string CTPAxID, [In][MarshalAs(UnmanagedType.BStr)] string CTPTitle, [In][Optional][MarshalAs(UnmanagedType.Struct)] object CTPParentWindow);
    }
}
