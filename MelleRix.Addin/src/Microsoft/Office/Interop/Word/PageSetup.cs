/*
 * An embedded view of Word's PageSetup that reads and writes only Orientation and MirrorMargins,
 * through dispatch IDs 107 and 111.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [ComImport]
    [Guid("00020971-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface PageSetup
    {
        WdOrientation Orientation { [DispId(107)] get; [DispId(107)][param: In] set; }
        int MirrorMargins { [DispId(111)] get; [DispId(111)][param: In] set; }
    }
}
