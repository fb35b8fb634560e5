/*
 * An add-in implements this so the host can hand it the ICTPFactory it uses to create task panes.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComImport]
    [Guid("000C033E-0000-0000-C000-000000000046")]
    public interface ICustomTaskPaneConsumer
    {
        [DispId(1)]
        void CTPFactoryAvailable([In][MarshalAs(UnmanagedType.Interface)] ICTPFactory CTPFactoryInst);
    }
}
