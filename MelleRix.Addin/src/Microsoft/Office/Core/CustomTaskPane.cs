using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// The task pane that ICTPFactory.CreateCTP returns. Only the members the add-in uses are
    /// declared.
    /// </summary>
    [ComImport]
    [Guid("000C033B-0000-0000-C000-000000000046")]
    public interface CustomTaskPane
    {
        /// <summary>
        /// A new pane is hidden until Visible is set to true.
        /// </summary>
        bool Visible
        {
            [DispId(3)]
            get;
            [DispId(3)]
            [param: In]
            set;
        }

        /// <summary>
        /// The control Office created from the ProgId passed to CreateCTP.
        /// </summary>
        object ContentControl
        {
            [DispId(4)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }

        /// <summary>
        /// In pixels. Word rejects setting it while the pane is docked at the top or bottom.
        /// </summary>
        int Width
        {
            [DispId(6)]
            get;
            [DispId(6)]
            [param: In]
            set;
        }

        MsoCTPDockPosition DockPosition
        {
            [DispId(7)]
            get;
            [DispId(7)]
            [param: In]
            set;
        }
    }
}
