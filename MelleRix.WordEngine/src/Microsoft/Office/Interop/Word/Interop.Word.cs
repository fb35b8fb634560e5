/*
 * Declares a hand-written subset of Word's COM object model as ComImport interfaces, so managed
 * code can call a running Word through the objects Word hands back. It also turns off the
 * missing-XML-comment warning (CS1591) for these public declarations until the restore at the end.
 * Code reaches Word by casting a COM object to Document, which inherits every member of _Document
 * under the same GUID. From there, the document's properties lead on to Range, Window, collection
 * and page setup objects. Each member's DispId is the dispatch id Word gives it; strings cross as
 * BSTRs, objects as interface pointers, and optional arguments as by-ref VARIANTs.
 */
#pragma warning disable 1591

namespace Microsoft.Office.Interop.Word
{

	/// <summary>
	/// These declarations are the one copy of Word's object model for every assembly of the
	/// add-in, so they carry no TypeIdentifier: a type with it can't be used across assemblies.
	/// The GUID is the type library's, so a cast from Word's object finds this interface.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("00020962-0000-0000-C000-000000000046")]
	[System.Reflection.DefaultMember("Caption")]
	public interface Window
	{
		/// <summary>
		/// Returns the View object that holds how the document is shown in this window. The getter
		/// marshals it as a COM interface pointer, so it arrives as a typed View rather than as a
		/// VARIANT.
		/// </summary>
		[System.Runtime.InteropServices.DispId(14)]
		Microsoft.Office.Interop.Word.View View {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The window's Win32 handle, for owning dialogs.
		/// </summary>
		[System.Runtime.InteropServices.DispId(39)]
		int Hwnd {get;}
	}
	
	/// <summary>
	/// Word's collection of words in a range. Only enumeration is declared, so callers walk it with
	/// foreach rather than by index. Each item arrives as object, and Word yields a Range for each
	/// word, so a foreach needs a cast to Range.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("0002095C-0000-0000-C000-000000000046")]
	[System.Reflection.DefaultMember("Item")]
	public interface Words : System.Collections.IEnumerable
	{
		/// <summary>
		/// DispId -4 is DISPID_NEWENUM, the standard dispatch id for a collection's enumerator.
		/// Word returns an IEnumVARIANT, and the custom marshaler wraps it as an IEnumerator, which
		/// is what lets foreach run over Words. The new modifier hides IEnumerable.GetEnumerator,
		/// so calls made through this interface go to the COM member.
		/// </summary>
		[System.Runtime.InteropServices.DispId(-4)]
        	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        	new System.Collections.IEnumerator GetEnumerator();
	}

	/// <summary>
	/// Describes how text wraps around a shape or frame; only the wrap type is declared here.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("000209C3-0000-0000-C000-000000000046")]
	public interface WrapFormat
	{
		/// <summary>
		/// Reading gives the current wrap as a WdWrapType. Setting it passes the value one way into
		/// Word, as the In attribute marks, and changes how text flows around the object.
		/// </summary>
		[System.Runtime.InteropServices.DispId(100)]
		Microsoft.Office.Interop.Word.WdWrapType Type {get; [param: System.Runtime.InteropServices.In] set;}
	}

	/// <summary>
	/// The GUID is the type library's. Document (below) is the interface code uses; it adds nothing
	/// to this one.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("0002096B-0000-0000-C000-000000000046")]
	[System.Reflection.DefaultMember("Name")]
	public interface _Document
	{
		/// <summary>
		/// DispId 0 is DISPID_VALUE, the default member, which DefaultMember("Name") on the
		/// interface matches. Name is the file name without its folder, while FullName adds the
		/// path.
		/// </summary>
		[System.Runtime.InteropServices.DispId(0)]
		string Name {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get;}
		/// <summary>
		/// A back-reference to the Word Application that owns this document, so code holding only a
		/// document can still reach program-wide state.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1)]
		Microsoft.Office.Interop.Word.Application Application {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The document's tables. Like Word's other collections, it is indexed from 1, not 0, so
		/// the first table is item 1.
		/// </summary>
		[System.Runtime.InteropServices.DispId(6)]
		Microsoft.Office.Interop.Word.Tables Tables {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The document's comments, one item for each comment.
		/// </summary>
		[System.Runtime.InteropServices.DispId(9)]
		Microsoft.Office.Interop.Word.Comments Comments {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The document's sections. Each section carries its own page setup, headers and footers.
		/// </summary>
		[System.Runtime.InteropServices.DispId(15)]
		Microsoft.Office.Interop.Word.Sections Sections {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The paragraphs of the document in order. Like Tables, it is indexed from 1.
		/// </summary>
		[System.Runtime.InteropServices.DispId(16)]
		Microsoft.Office.Interop.Word.Paragraphs Paragraphs {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The fields in the main text of the document.
		/// </summary>
		[System.Runtime.InteropServices.DispId(20)]
		Microsoft.Office.Interop.Word.Fields Fields {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// Document variables are stored in the file and hold text under a name.
		/// </summary>
		[System.Runtime.InteropServices.DispId(21)]
		Microsoft.Office.Interop.Word.Variables Variables {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The path plus the file name. For a new document that has never been saved, Word gives
		/// only its name, with no folder.
		/// </summary>
		[System.Runtime.InteropServices.DispId(29)]
		string FullName {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get;}
		/// <summary>
		/// It has a setter as well as a getter, so a whole PageSetup object can be assigned. Single
		/// margins and sizes are changed through the object the getter returns.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1101)]
		Microsoft.Office.Interop.Word.PageSetup PageSetup {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get; [param: System.Runtime.InteropServices.In] [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] set;}
		/// <summary>
		/// A Range over the whole main text story, the same span that Range() returns when both
		/// arguments are missing. Headers, footers and footnotes lie in other stories, which
		/// StoryRanges reaches.
		/// </summary>
		[System.Runtime.InteropServices.DispId(41)]
		Microsoft.Office.Interop.Word.Range Content {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// The window in which the document is shown; through it code reaches Hwnd for owning
		/// dialogs and the View settings.
		/// </summary>
		[System.Runtime.InteropServices.DispId(42)]
		Microsoft.Office.Interop.Word.Window ActiveWindow {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// Holds a Range for each kind of story the document has, such as headers, footers,
		/// footnotes and text boxes. Code that must reach all of the text goes through it rather
		/// than through Content alone.
		/// </summary>
		[System.Runtime.InteropServices.DispId(56)]
		Microsoft.Office.Interop.Word.StoryRanges StoryRanges {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// Read-only. It reports the current protection as a WdProtectionType, with wdNoProtection
		/// when the document can be edited freely, so code can check it before changing text.
		/// </summary>
		[System.Runtime.InteropServices.DispId(60)]
		Microsoft.Office.Interop.Word.WdProtectionType ProtectionType {get;}
		/// <summary>
		/// The floating shapes anchored in the document. Inline pictures are not in this
		/// collection.
		/// </summary>
		[System.Runtime.InteropServices.DispId(62)]
		Microsoft.Office.Interop.Word.Shapes Shapes {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// Only the paragraphs that belong to a list, such as bulleted or numbered ones, in
		/// document order.
		/// </summary>
		[System.Runtime.InteropServices.DispId(84)]
		Microsoft.Office.Interop.Word.ListParagraphs ListParagraphs {[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get;}
		/// <summary>
		/// Makes Word lay out the pages again right away. Page-based results, such as a page count
		/// from ComputeStatistics, then match the current text.
		/// </summary>
		[System.Runtime.InteropServices.DispId(103)]
		void Repaginate();
		/// <summary>
		/// Start and End are character positions counted from 0 at the start of the main story, so
		/// Range(0, 10) covers the first ten characters. Either may be Type.Missing, and with both
		/// missing the Range spans the whole story. Both are ref object, so C# callers put the
		/// values in object variables or drop ref, as C# allows for COM calls.
		/// </summary>
		[System.Runtime.InteropServices.DispId(2000)]
        	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		Microsoft.Office.Interop.Word.Range Range([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Start, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object End);
		/// <summary>
		/// What takes a WdGoToItem, Which a WdGoToDirection, Count a number, and Name a string such
		/// as a bookmark name. For example, What = wdGoToPage, Which = wdGoToAbsolute and Count = 3
		/// gives a Range at the start of page 3. Arguments that are not used are passed as
		/// Type.Missing.
		/// </summary>
		[System.Runtime.InteropServices.DispId(115)]
        	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		Microsoft.Office.Interop.Word.Range GoTo([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object What, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Which, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Count, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Name);
		/// <summary>
		/// Times is an optional by-ref VARIANT that gives how many actions to undo (one when
		/// missing). Returns false when there was nothing to undo.
		/// </summary>
		[System.Runtime.InteropServices.DispId(116)]
		bool Undo([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Times);
		/// <summary>
		/// Returns the count for one WdStatistic, such as words, pages or characters.
		/// IncludeFootnotesAndEndnotes is an optional by-ref VARIANT that holds a bool and counts
		/// as false when missing. The page count comes from the current layout, so a Repaginate
		/// call first brings it up to date.
		/// </summary>
		[System.Runtime.InteropServices.DispId(118)]
		int ComputeStatistics([System.Runtime.InteropServices.In] Microsoft.Office.Interop.Word.WdStatistic Statistic, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object IncludeFootnotesAndEndnotes);
		/// <summary>
		/// Read-only. It gives the document's compatibility mode as an int whose values are those
		/// of WdCompatibilityMode, the same kind of value that the CompatibilityMode argument of
		/// SaveAs2 takes.
		/// </summary>
		[System.Runtime.InteropServices.DispId(567)]
		int CompatibilityMode {get;}
		/// <summary>
		/// Every argument is an optional by-ref VARIANT. Range takes a WdPrintOutRange (Pages, e.g.
		/// "1-3,5", is read only with wdPrintRangeOfPages), PageType a WdPrintOutPages, and
		/// ActivePrinter a printer name; Copies is a number.
		/// </summary>
		[System.Runtime.InteropServices.DispId(445)]
		void PrintOut([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Background, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Append, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Range, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object OutputFileName, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object From, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object To, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Item, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Copies, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Pages, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object PageType, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object PrintToFile, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Collate, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object ActivePrinter, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object ManualDuplexPrint, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object PrintZoomColumn, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object PrintZoomRow, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object PrintZoomPaperWidth, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object PrintZoomPaperHeight);
		/// <summary>
		/// SaveChanges takes a WdSaveOptions value or a bool; false closes without saving.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1105)]
		void Close([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object SaveChanges, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object OriginalFormat, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object RouteDocument);
		/// <summary>
		/// FileName is the path to save to; FileFormat takes a WdSaveFormat. Every argument is an
		/// optional by-ref VARIANT.
		/// </summary>
		[System.Runtime.InteropServices.DispId(561)]
		void SaveAs2([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object FileName, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object FileFormat, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object LockComments, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Password, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object AddToRecentFiles, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object WritePassword, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object ReadOnlyRecommended, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object EmbedTrueTypeFonts, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object SaveNativePictureFormat, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object SaveFormsData, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object SaveAsAOCELetter, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object Encoding, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object InsertLineBreaks, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object AllowSubstitutions, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object LineEnding, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object AddBiDiMarks, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object CompatibilityMode);
	}

	/// <summary>
	/// The document interface that code names. It is _Document under the name Word's type library
	/// gives its coclass, with the same GUID, as in Word's interop library.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("0002096B-0000-0000-C000-000000000046")]
	public interface Document : Microsoft.Office.Interop.Word._Document
	{
	}
}
#pragma warning restore 1591
