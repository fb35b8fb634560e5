using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Word's application object, as the add-in receives it in OnConnection. Only the members
    /// that MelleRix.WordEngine, MelleRix.Addin and MelleRix.UI call are declared.
    /// </summary>
    [ComImport]
    [Guid("00020970-0000-0000-C000-000000000046")]
    [DefaultMember("Name")]
    public interface Application
    {
        Documents Documents { [DispId(6)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Word raises an error when no document is open, so callers check Documents.Count first.
        /// </summary>
        Document ActiveDocument { [DispId(3)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Selection Selection { [DispId(5)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Turning this off stops redrawing until it is turned on again; it is not restored by
        /// Word when a macro or add-in call ends.
        /// </summary>
        bool ScreenUpdating { [DispId(26)] get; [DispId(26)] [param: In] set; }
        WdAlertLevel DisplayAlerts { [DispId(94)] get; [DispId(94)] [param: In] set; }
        /// <summary>
        /// Groups edits into one named entry on Word's undo list.
        /// </summary>
        UndoRecord UndoRecord { [DispId(484)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Options Options { [DispId(93)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Raised when a document is created or opened, or when another document becomes active.
        /// </summary>
        event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;
    }

    /// <summary>
    /// Handler for Word's DocumentChange event, which passes no arguments.
    /// </summary>
    public delegate void ApplicationEvents4_DocumentChangeEventHandler();

    /// <summary>
    /// Word's application options; only the print order is used.
    /// </summary>
    [ComImport]
    [Guid("000209B7-0000-0000-C000-000000000046")]
    public interface Options
    {
        bool PrintReverse { [DispId(23)] get; [DispId(23)] [param: In] set; }
    }

    [ComImport]
    [Guid("E598E358-2852-42D4-8775-160BD91B7244")]
    public interface UndoRecord
    {
        /// <summary>
        /// Records started while one is open are merged into it; EndCustomRecord closes the
        /// outermost one.
        /// </summary>
        [DispId(1)]
        void StartCustomRecord([In, Optional, MarshalAs(UnmanagedType.BStr)] string Name);
        [DispId(2)]
        void EndCustomRecord();
    }

    [ComImport]
    [Guid("00020961-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface Windows : IEnumerable
    {
        int Count { [DispId(2)] get; }
    }

    [ComImport]
    [Guid("000209A5-0000-0000-C000-000000000046")]
    [DefaultMember("Type")]
    public interface View
    {
        WdViewType Type { [DispId(0)] get; [DispId(0)] [param: In] set; }
        bool ReadingLayout { [DispId(42)] get; [DispId(42)] [param: In] set; }
    }

    [ComImport]
    [Guid("00020965-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    public interface Variables : IEnumerable
    {
        /// <summary>
        /// Adding a name that already exists is an error in Word.
        /// </summary>
        [DispId(7)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Variable Add([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Value);
    }

    /// <summary>
    /// What Variables.Add returns. None of its members is used.
    /// </summary>
    [ComImport]
    [Guid("00020966-0000-0000-C000-000000000046")]
    [DefaultMember("Value")]
    public interface Variable
    {
    }

    /// <summary>
    /// The selection or insertion point of the active window. Start and End are character
    /// positions in the same story as Range.
    /// </summary>
    [ComImport]
    [Guid("00020975-0000-0000-C000-000000000046")]
    [DefaultMember("Text")]
    public interface Selection
    {
        /// <summary>
        /// Setting Text replaces what is selected.
        /// </summary>
        string Text { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        int Start { [DispId(3)] get; [DispId(3)] [param: In] set; }
        int End { [DispId(4)] get; [DispId(4)] [param: In] set; }
        /// <summary>
        /// Tells what kind of selection is active, such as an insertion point or a block.
        /// </summary>
        WdSelectionType Type { [DispId(6)] get; }
        Sections Sections { [DispId(58)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Paragraphs Paragraphs { [DispId(59)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Range Range { [DispId(400)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Document Document { [DispId(1003)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Application Application { [DispId(1000)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        PageSetup PageSetup { [DispId(1101)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1101)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }

        /// <summary>
        /// Sets Start and End in a single call.
        /// </summary>
        [DispId(100)]
        void SetRange([In] int Start, [In] int End);
        /// <summary>
        /// Direction takes a WdCollapseDirection; when it is missing the selection collapses to
        /// its start.
        /// </summary>
        [DispId(101)]
        void Collapse([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Direction);
        /// <summary>
        /// Type takes a WdBreakType; when it is missing Word inserts a page break.
        /// </summary>
        [DispId(122)]
        void InsertBreak([In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Type);
        /// <summary>
        /// Splits the table at the selection's row and puts an empty paragraph between the parts.
        /// </summary>
        [DispId(154)]
        void SplitTable();
        /// <summary>
        /// Word's Information property, which takes a parameter. The positions relative to the
        /// page come back as a number of points inside the VARIANT.
        /// </summary>
        [DispId(313)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object get_Information([In] WdInformation Type);
    }
}
