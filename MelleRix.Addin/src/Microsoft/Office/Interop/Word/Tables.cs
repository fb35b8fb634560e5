/*
 * An embedded view of Word's Tables collection that exposes only Count, through dispatch ID 2, and
 * enumeration; no other member of the Word collection can be called through this type.
 */
using Microsoft.Office.Core;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MSO = Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    [ComImport]
    [Guid("0002094D-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [DefaultMember("Item")]
    public interface Tables : IEnumerable
    {
        int Count
        {
            [DispId(2)]
            get;
        }
    }
}
