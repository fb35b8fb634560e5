/*
 * Page orientation values: portrait is 0 and landscape is 1 by declared order, matching Word's
 * constants as they cross COM.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [TypeIdentifier("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdOrientation")]
    [Guid("35023E17-F1A4-3D19-A3C9-B28D30158769")]
    public enum WdOrientation
    {
        wdOrientPortrait,
        wdOrientLandscape
    }
}
