#pragma warning disable 1591

namespace Microsoft.Office.Interop.Word
{

	/// <summary>
	/// TypeIdentifier with this GUID makes the runtime treat this interface as the same type as the
	/// full interop library's Window, so the GUID must match the type library exactly. In a
	/// ComImport interface, calls go by vtable slot in declaration order, so members must not be
	/// reordered or inserted.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("00020962-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.TypeIdentifier()]
	[System.Reflection.DefaultMember("Caption")]
	public interface Window
	{
		/// <summary>
		/// DispId values must match the type library's dispatch ids, or late-bound calls reach a
		/// different member.
		/// </summary>
		[System.Runtime.InteropServices.DispId(14)]
		Microsoft.Office.Interop.Word.View View {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
	}
	
	/// <summary>
	/// DefaultMember mirrors the COM default property, so indexed access maps to Item.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("0002095C-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.TypeIdentifier()]
	[System.Reflection.DefaultMember("Item")]
	public interface Words : System.Collections.IEnumerable
	{
		/// <summary>
		/// DispId -4 is the standard COM enumerator id. The custom marshaler wraps the returned
		/// IEnumVARIANT as an IEnumerator, so foreach over Words works.
		/// </summary>
		[System.Runtime.InteropServices.DispId(-4)]
        	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        	new System.Collections.IEnumerator GetEnumerator();
	}

	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.TypeIdentifier()]
	[System.Runtime.InteropServices.Guid("000209C3-0000-0000-C000-000000000046")]
	public interface WrapFormat
	{
		/// <summary>
		/// The setter takes a WdWrapType value. A value the word processor rejects fails at the COM
		/// call, not at compile time.
		/// </summary>
		[System.Runtime.InteropServices.DispId(100)]
		Microsoft.Office.Interop.Word.WdWrapType Type {get; [param: System.Runtime.InteropServices.In] set;}
	}

	/// <summary>
	/// The GUID must stay identical to the library's, since embedded-type equivalence is keyed on
	/// it. Member order follows vtable slots, the same as in Window.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("0002096B-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.TypeIdentifier()]
	[System.Reflection.DefaultMember("Name")]
	public interface _Document
	{
		[System.Runtime.InteropServices.DispId(1)]
		Microsoft.Office.Interop.Word.Application Application {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(6)]
		Microsoft.Office.Interop.Word.Tables Tables {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(9)]
		Microsoft.Office.Interop.Word.Comments Comments {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(15)]
		Microsoft.Office.Interop.Word.Sections Sections {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(16)]
		Microsoft.Office.Interop.Word.Paragraphs Paragraphs {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(20)]
		Microsoft.Office.Interop.Word.Fields Fields {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(29)]
		string FullName {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get;}
		[System.Runtime.InteropServices.DispId(1101)]
		Microsoft.Office.Interop.Word.PageSetup PageSetup {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get; [param: System.Runtime.InteropServices.In] [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] set;}
		[System.Runtime.InteropServices.DispId(41)]
		Microsoft.Office.Interop.Word.Range Content {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(42)]
		Microsoft.Office.Interop.Word.Window ActiveWindow {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(56)]
		Microsoft.Office.Interop.Word.StoryRanges StoryRanges {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(60)]
		Microsoft.Office.Interop.Word.WdProtectionType ProtectionType {get;}
		[System.Runtime.InteropServices.DispId(62)]
		Microsoft.Office.Interop.Word.Shapes Shapes {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		[System.Runtime.InteropServices.DispId(84)]
		Microsoft.Office.Interop.Word.ListParagraphs ListParagraphs {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// Forces layout to be recomputed, so page-based statistics or GoTo by page reflect edits
		/// made before this call.
		/// </summary>
		[System.Runtime.InteropServices.DispId(103)]
		void Repaginate();
		/// <summary>
		/// Start and End are optional by-ref VARIANTs. Pass Type.Missing to omit one; omitting both
		/// gives a range over the main text.
		/// </summary>
		[System.Runtime.InteropServices.DispId(2000)]
        	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		Microsoft.Office.Interop.Word.Range Range([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Start, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object End);
		/// <summary>
		/// All four arguments are optional by-ref VARIANTs, so any argument not used must still be
		/// passed as Type.Missing.
		/// </summary>
		[System.Runtime.InteropServices.DispId(115)]
        	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		Microsoft.Office.Interop.Word.Range GoTo([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object What, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Which, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Count, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Name);
		/// <summary>
		/// IncludeFootnotesAndEndnotes is an optional by-ref VARIANT; pass Type.Missing to use the
		/// word processor's default.
		/// </summary>
		[System.Runtime.InteropServices.DispId(118)]
		int ComputeStatistics([System.Runtime.InteropServices.In] Microsoft.Office.Interop.Word.WdStatistic Statistic, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object IncludeFootnotesAndEndnotes);
		[System.Runtime.InteropServices.DispId(567)]
		int CompatibilityMode {get;}
	}
}
#pragma warning restore 1591
