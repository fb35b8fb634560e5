/*
 * An embedded view of Word's Comments collection that exposes only Count, through dispatch ID 2,
 * plus enumeration through IEnumerable.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [ComImport]
    [TypeIdentifier]
    [Guid("00020940-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface Comments : IEnumerable
    {
        int Count
        {
            [DispId(2)]
            get;
        }
    }
}
