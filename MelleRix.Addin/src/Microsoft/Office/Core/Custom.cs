/*
 * Declares only the Office core interfaces the add-in needs for custom task panes and the ribbon.
 * They use the same GUIDs as the Office type library, so they match the host's objects by type
 * equivalence.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComImport]
    [Guid("000C033D-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface ICTPFactory
    {
        /// <summary>
        /// CTPAxID is the ProgID of the ActiveX control to place in the pane, and CTPParentWindow
        /// may be omitted.
        /// </summary>
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CustomTaskPane CreateCTP([In][MarshalAs(UnmanagedType.BStr)] string CTPAxID, [In][MarshalAs(UnmanagedType.BStr)] string CTPTitle, [In][MarshalAs(UnmanagedType.Struct)][Optional] object CTPParentWindow);
    }

    [ComImport]
    [Guid("000C033E-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface ICustomTaskPaneConsumer
    {
        [DispId(1)]
        void CTPFactoryAvailable([In][MarshalAs(UnmanagedType.Interface)] ICTPFactory CTPFactoryInst);
    }

    /// <summary>
    /// Values run from 0 to 4 in order, so Right is 2 and Floating is 4.
    /// </summary>
    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoCTPDockPosition")]
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft,
        msoCTPDockPositionTop,
        msoCTPDockPositionRight,
        msoCTPDockPositionBottom,
        msoCTPDockPositionFloating
    }

    [ComImport]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// Returns the ribbon XML for the given ribbon ID.
        /// </summary>
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCustomUI([In][MarshalAs(UnmanagedType.BStr)] string RibbonID);
    }

    [ComImport]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface IRibbonUI
    {
        [DispId(2)]
        void InvalidateControl([In][MarshalAs(UnmanagedType.BStr)] string ControlID);
    }
}
