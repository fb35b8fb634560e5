/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's Application, Documents, Document, Selection, UndoRecord, Window, View and Options.
 * Documents.Add makes an empty document (or one holding a template's text); Documents.Open
 * reads a .txt (one paragraph a line) or a .docx (see WordFiles). An undo record
 * (UndoRecord.StartCustomRecord) keeps a copy of the active document as it was; Document.Undo
 * puts back the copy of the last record (records opened inside an open one merge into it).
 * DocumentChange is raised whenever the active document changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    /// <summary>The stand-in Word. Create one, then add or open documents through Documents.</summary>
    public sealed class WordApplication : Application
    {
        internal readonly List<WordDocument> Docs = new List<WordDocument>();
        internal WordDocument Active;
        internal int Created;
        private readonly WordUndoRecord _undoRecord;
        private readonly WordOptions _options = new WordOptions();

        public WordApplication() { _undoRecord = new WordUndoRecord(this); }

        public Documents Documents => new WordDocuments(this);
        public Document ActiveDocument => ActiveOrFail;
        public Selection Selection => ActiveOrFail.Sel;
        public bool ScreenUpdating { get; set; } = true;
        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;
        public UndoRecord UndoRecord => _undoRecord;
        public Options Options => _options;
        public event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;

        private WordDocument ActiveOrFail => Active ?? throw Errors.Word("This command is not available because no document is open.");

        internal void Activate(WordDocument doc)
        {
            Active = doc;
            DocumentChange?.Invoke();
        }

        internal void Closed(WordDocument doc)
        {
            Docs.Remove(doc);
            Active = Docs.LastOrDefault();
            DocumentChange?.Invoke();
        }
    }

    internal sealed class WordOptions : Options
    {
        public bool PrintReverse { get; set; }
    }

    internal sealed class WordUndoRecord : UndoRecord
    {
        private readonly WordApplication _app;
        private int _depth;
        public WordUndoRecord(WordApplication app) { _app = app; }

        public void StartCustomRecord(string Name)
        {
            if (_depth++ == 0) _app.Active?.BeginUndoRecord(Name ?? "");
        }

        public void EndCustomRecord()
        {
            if (_depth > 0) _depth--;
        }
    }

    internal sealed class WordDocuments : Documents
    {
        private readonly WordApplication _app;
        public WordDocuments(WordApplication app) { _app = app; }

        public int Count => _app.Docs.Count;
        public IEnumerator GetEnumerator() => _app.Docs.Cast<object>().ToList().GetEnumerator();

        public Document this[object Index]
        {
            get
            {
                if (Index is string name)
                    return _app.Docs.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(d.FullName, name, StringComparison.OrdinalIgnoreCase)) ?? throw Errors.BadIndex();
                int i = Arg.Int(Index, 0);
                if (i < 1 || i > _app.Docs.Count) throw Errors.BadIndex();
                return _app.Docs[i - 1];
            }
        }

        /// <summary>A new document, empty or holding the text of the template file given.</summary>
        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            var doc = new WordDocument(_app, "Document" + ++_app.Created, "");
            string template = Arg.Str(Template, "");
            if (template.Length > 0)
            {
                if (!File.Exists(template)) throw Errors.Word("Sorry, we couldn't find your file: " + template);
                WordFiles.Load(doc, template);
            }
            _app.Docs.Add(doc);
            _app.Activate(doc);
            return doc;
        }

        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            string path = Path.GetFullPath(Arg.Str(FileName, ""));
            WordDocument open = _app.Docs.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                _app.Activate(open);
                return open;
            }
            if (!File.Exists(path)) throw Errors.Word("Sorry, we couldn't find your file: " + path);
            var doc = new WordDocument(_app, Path.GetFileName(path), path);
            WordFiles.Load(doc, path);
            _app.Docs.Add(doc);
            _app.Activate(doc);
            return doc;
        }
    }

    internal sealed class WordDocument : Document
    {
        internal readonly WordApplication App;
        internal DocState State;
        internal readonly WordSelection Sel;
        private readonly WordWindow _window = new WordWindow();
        private readonly List<KeyValuePair<string, DocState>> _undo = new List<KeyValuePair<string, DocState>>();
        private string _name, _fullName;

        public WordDocument(WordApplication app, string name, string fullName)
        {
            App = app;
            _name = name;
            _fullName = fullName;
            State = new DocState();
            State.Main = new Story(this, WdStoryType.wdMainTextStory);
            State.Main.EnsureFinalMark();
            Sel = new WordSelection(this);
        }

        public string Name => _name;
        public string FullName => string.IsNullOrEmpty(_fullName) ? _name : _fullName;
        public Application Application => App;
        public Tables Tables => new WordTables(State.Main, null);
        public Comments Comments => new WordComments(this, null);
        public Sections Sections => new WordSections(this, null, null);
        public Paragraphs Paragraphs => new WordParagraphs(State.Main, null);
        public Fields Fields => new WordFields(State.Main, null);
        public Variables Variables => new WordVariables(this);
        public Range Content => State.Main.All();
        public Window ActiveWindow => _window;
        public StoryRanges StoryRanges => new WordStoryRanges(this);
        /// <summary>
        /// This stub always reports no protection, whatever the file holds. Word returns the
        /// document's actual protection type.
        /// </summary>
        public WdProtectionType ProtectionType => WdProtectionType.wdNoProtection;
        public Shapes Shapes => new WordShapes(this, false, () => State.Main);
        public ListParagraphs ListParagraphs => new WordListParagraphs(this);
        /// <summary>
        /// This stub returns a fixed value for every document. Word returns the compatibility mode
        /// the document was saved in.
        /// </summary>
        public int CompatibilityMode => 15;

        public PageSetup PageSetup
        {
            get => new WordPageSetup(() => State.Main.Index.Sections.Select(s => s.Key).ToList());
            set => WordPageSetup.CopyInto(value, PageSetup);
        }

        /// <summary>
        /// Empty in this stub. Word repaginates the document here.
        /// </summary>
        public void Repaginate() { }

        public Range Range(ref object Start, ref object End) =>
            new WordRange(State.Main, Arg.Int(Start, 0), Arg.Int(End, State.Main.Length));

        /// <summary>GoTo a page (by the page rule in WordLayout), a section, a table or a line.</summary>
        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name)
        {
            // Name is ignored in this stub. Any item other than a section, table or line is
            // treated as a page, and a table jump counts from the first table, not from the
            // selection. Word also goes to bookmarks, fields and other items, relative to the
            // selection.
            var what = (WdGoToItem)Arg.Int(What, (int)WdGoToItem.wdGoToPage);
            var which = (WdGoToDirection)Arg.Int(Which, (int)WdGoToDirection.wdGoToFirst);
            int count = Arg.Int(Count, 1);
            Story main = State.Main;
            int current, total;
            Func<int, int> startOf;
            switch (what)
            {
                case WdGoToItem.wdGoToSection:
                    var sections = main.Index.Sections;
                    total = sections.Count;
                    current = main.Index.SectionAt(Sel.R.Story == main ? Sel.R.start : 0) + 1;
                    startOf = n => sections[n - 1].Value.Start;
                    break;
                case WdGoToItem.wdGoToTable:
                    var tables = main.Index.Tables;
                    if (tables.Count == 0) return new WordRange(main, Sel.R.start, Sel.R.start);
                    total = tables.Count;
                    current = 1;
                    startOf = n => main.Index.TableSpans[tables[n - 1]].Start;
                    break;
                case WdGoToItem.wdGoToLine:
                    var layout = WordLayout.Of(main);
                    total = layout.LineStarts.Count;
                    current = layout.LineNumber(Sel.R.Story == main ? Sel.R.start : 0);
                    startOf = n => layout.LineStarts[n - 1];
                    break;
                default:
                    var pages = WordLayout.Of(main);
                    total = pages.Pages;
                    current = pages.Page[Sel.R.Story == main ? Sel.R.start : 0];
                    startOf = pages.PageStart;
                    break;
            }
            int target = which == WdGoToDirection.wdGoToLast ? total
                : which == WdGoToDirection.wdGoToNext ? current + count
                : which == WdGoToDirection.wdGoToPrevious ? current - count
                : count;
            target = Math.Max(1, Math.Min(total, target));
            int pos = startOf(target);
            return new WordRange(main, pos, pos);
        }

        /// <summary>
        /// In this stub only snapshots made by UndoRecord.StartCustomRecord can be undone, and
        /// undoing several at once restores the earliest of them. Word also undoes ordinary edits,
        /// one step at a time.
        /// </summary>
        public bool Undo(ref object Times)
        {
            int times = Math.Max(1, Arg.Int(Times, 1));
            if (_undo.Count == 0) return false;
            DocState before = null;
            for (int i = 0; i < times && _undo.Count > 0; i++)
            {
                before = _undo[_undo.Count - 1].Value;
                _undo.RemoveAt(_undo.Count - 1);
            }
            Restore(before);
            return true;
        }

        /// <summary>
        /// IncludeFootnotesAndEndnotes is ignored in this stub. In Word, true adds footnote and
        /// endnote text to the count.
        /// </summary>
        public int ComputeStatistics(WdStatistic Statistic, ref object IncludeFootnotesAndEndnotes) =>
            WordLayout.Statistic(State.Main, 0, State.Main.Length, Statistic);

        /// <summary>No printer: with OutputFileName the printout (WordHostPrinter) goes to that file.</summary>
        public void PrintOut(ref object Background, ref object Append, ref object Range, ref object OutputFileName, ref object From,
            ref object To, ref object Item, ref object Copies, ref object Pages, ref object PageType, ref object PrintToFile,
            ref object Collate, ref object ActivePrinter, ref object ManualDuplexPrint, ref object PrintZoomColumn,
            ref object PrintZoomRow, ref object PrintZoomPaperWidth, ref object PrintZoomPaperHeight)
        {
            // Without OutputFileName this stub does nothing, and it ignores Range, From, To, Pages
            // and Copies. Word sends the document to the active printer.
            string file = Arg.Str(OutputFileName, "");
            if (file.Length > 0) File.WriteAllText(file, WordHostPrinter.Print(this));
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            // Without SaveChanges this stub closes the document unsaved and without asking. Word
            // by default prompts to save changes.
            bool save = Arg.Given(SaveChanges) && (SaveChanges is bool b ? b : Convert.ToInt32(SaveChanges) == -1);
            if (save && !string.IsNullOrEmpty(_fullName)) WordFiles.Save(this, _fullName, -1);
            App.Closed(this);
        }

        public void SaveAs2(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks,
            ref object CompatibilityMode)
        {
            string path = Path.GetFullPath(Arg.Str(FileName, FullName));
            WordFiles.Save(this, path, Arg.Int(FileFormat, -1));
            _fullName = path;
            _name = Path.GetFileName(path);
        }

        // ---- for the stand-in's own objects ----

        internal void BeginUndoRecord(string name) => _undo.Add(new KeyValuePair<string, DocState>(name, State.Clone()));

        /// <summary>
        /// Puts a copy back. The main story keeps its identity (live ranges stay on it, clamped);
        /// everything else is the copy's.
        /// </summary>
        private void Restore(DocState copy)
        {
            Story main = State.Main, old = copy.Main;
            main.RestoreFrom(old);
            foreach (CharInfo ci in main.Info) if (ci.Cell != null) ci.Cell.Table.Story = main;
            foreach (ShapeData s in copy.Shapes)
                if (s.Anchor.Story == old) s.Anchor = new WordRange(main, s.Anchor.start, s.Anchor.start);
            foreach (CommentData c in copy.Comments.SelectMany(c => new[] { c }.Concat(c.Replies)))
                c.Scope = new WordRange(main, c.Scope.start, c.Scope.end);
            copy.Main = main;
            State = copy;
            if (Sel.R.Story != main) Sel.R = new WordRange(main, 0, 0);
            Sel.Shape = null;
        }

        /// <summary>Every story: the main text, each section's own headers and footers, the text frames.</summary>
        internal IEnumerable<Story> AllStories()
        {
            yield return State.Main;
            var sections = State.Main.Index.Sections;
            for (int k = 0; k < sections.Count; k++)
                foreach (HeaderFooterData slot in sections[k].Key.Headers.Concat(sections[k].Key.Footers))
                    if (slot.Story != null && (k == 0 || !slot.LinkToPrevious)) yield return slot.Story;
            foreach (ShapeData s in State.Shapes) if (s.Text != null) yield return s.Text;
        }

        internal void SelectRange(Story story, int start, int end)
        {
            Sel.R = new WordRange(story, start, end);
            Sel.Shape = null;
        }

        internal void SelectShape(ShapeData shape)
        {
            Sel.R = new WordRange(shape.Anchor.Story, shape.Anchor.start, shape.Anchor.start);
            Sel.Shape = shape;
        }

        internal int SelectionStartIn(Story story) => Sel.R.Story == story ? Sel.R.start : 0;
    }

    internal sealed class WordSelection : Selection
    {
        private readonly WordDocument _d;
        internal WordRange R;
        internal ShapeData Shape;

        public WordSelection(WordDocument d)
        {
            _d = d;
            R = new WordRange(d.State.Main, 0, 0);
        }

        /// <summary>Setting Text replaces the selection, which then holds the new text.</summary>
        public string Text
        {
            get => R.Text;
            set { R.Text = value; Shape = null; }
        }

        public int Start { get => R.Start; set { R.Start = value; Shape = null; } }
        public int End { get => R.End; set { R.End = value; Shape = null; } }

        public WdSelectionType Type => Shape != null ? WdSelectionType.wdSelectionShape
            : R.start == R.end ? WdSelectionType.wdSelectionIP : WdSelectionType.wdSelectionNormal;

        public Sections Sections => R.Sections;
        public Paragraphs Paragraphs => R.Paragraphs;
        public Range Range => R.Dup();
        public Document Document => _d;
        public Application Application => _d.App;

        public PageSetup PageSetup
        {
            get => R.PageSetup;
            set => R.PageSetup = value;
        }

        public void SetRange(int Start, int End) { R.SetRange(Start, End); Shape = null; }
        public void Collapse(ref object Direction) { R.Collapse(ref Direction); Shape = null; }
        public void InsertBreak(ref object Type) => R.InsertBreak(ref Type);

        public void SplitTable()
        {
            CellData cell = R.start < R.Story.Length ? R.Story.Info[R.start].Cell : null;
            if (cell == null) throw Errors.Word("This command is not available: the selection is not in a table.");
            int pos = WordTable.Split(cell);
            R = new WordRange(R.Story, pos, pos);
        }

        public object get_Information(WdInformation Type) => R.get_Information(Type);
    }

    internal sealed class WordWindow : Window
    {
        private readonly WordView _view = new WordView();
        public View View => _view;
        /// <summary>
        /// Always 0 in this stub. Word returns the window's real handle.
        /// </summary>
        public int Hwnd => 0;
    }

    internal sealed class WordView : View
    {
        public WdViewType Type { get; set; } = WdViewType.wdPrintView;
        public bool ReadingLayout { get; set; }
    }
}
