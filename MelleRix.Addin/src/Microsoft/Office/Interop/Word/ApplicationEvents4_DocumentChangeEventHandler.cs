/*
 * A parameterless delegate for Word's document-change event, matched to the host type by its
 * type-library ID and full name.
 */
namespace Microsoft.Office.Interop.Word
{
    [global::System.Runtime.InteropServices.TypeIdentifier("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_DocumentChangeEventHandler")]
    public delegate void ApplicationEvents4_DocumentChangeEventHandler();
}
