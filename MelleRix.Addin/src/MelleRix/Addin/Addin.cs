/*
 * Connects a COM add-in to Word. Office calls the IDTExtensibility2, IRibbonExtensibility and
 * ICustomTaskPaneConsumer members to start it, build the ribbon and hand over the task-pane
 * factory, and the ribbon then invokes the public Ribbon_* callbacks. The class keeps one current
 * rule pack and its dropdown index, plus two case-insensitive maps keyed by document path or name,
 * so each document keeps the rule pack detected for it or chosen by hand. Detection, the ribbon
 * dropdown and the task pane all write the same fields and then push the value to the other two.
 * Most actions first check the license and the active document, then show WPF dialogs owned by
 * Word's main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using MelleRix.WordEngine;
using MelleRix.Core.Models;
using MelleRix.Core.Enums;
using MelleRix.Core.Serialization;
using MelleRix.License;
using MelleRix.UI.Common;
using MelleRix.UI.Personalization;
using MelleRix.UI.License;
using MelleRix.UI.Templates;
using MelleRix.UI.TaskPane;

namespace MelleRix.Addin
{
    [ComVisible(true)]
    [Guid("7F28B490-A833-4F85-B2A8-3E2A398246E1")]
    [ProgId("MelleRix.Addin")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class Addin : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>
        /// The static constructor runs before any instance exists, so the resolve hook is in place
        /// before the first dependency load. Word's process probes for assemblies next to its own
        /// executable, so loads that fail there are retried from the add-in's folder.
        /// </summary>
        static Addin()
        {
            System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(ResolveAddinAssembly);
        }

        /// <summary>
        /// Turns the requested display name into a file name and loads that file from the directory
        /// of this assembly. For example, a request for a library named X, with any version and key
        /// tokens, becomes X.dll in that folder. Returning null tells the runtime this handler
        /// found nothing. Any failure, including a malformed name, also ends in null, and the
        /// normal load error then surfaces.
        /// </summary>
        private static System.Reflection.Assembly? ResolveAddinAssembly(object? sender, System.ResolveEventArgs args)
        {
            try
            {
                // AssemblyName parses the full display name and only the simple name is kept, so
                // version, culture and key token play no part in choosing the file.
                string name = new System.Reflection.AssemblyName(args.Name).Name + ".dll";
                string? dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    string path = System.IO.Path.Combine(dir, name);
                    if (System.IO.File.Exists(path))
                    {
                        return System.Reflection.Assembly.LoadFrom(path);
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Word host object. It can still be null when callbacks run, and EnsureActiveDocument
        /// fills it from the running Word instance in that case.
        /// </summary>
        private Application _wordApp;
        /// <summary>
        /// Set only by CTPFactoryAvailable. Until then EnsureTaskPane creates nothing.
        /// </summary>
        private ICTPFactory _ctpFactory;
        /// <summary>
        /// Created at most once. Every show, hide and pressed-state query goes through this single
        /// pane.
        /// </summary>
        private Microsoft.Office.Core.CustomTaskPane _taskPane;
        /// <summary>
        /// Stays null until Ribbon_OnLoad, which is why every InvalidateControl call is guarded by
        /// a null check.
        /// </summary>
        private IRibbonUI _ribbon;
        /// <summary>
        /// The control hosted inside the pane. It is null when the pane was never created or its
        /// content has another type, and then rule and layout changes are not mirrored to it.
        /// </summary>
        private TaskPaneControl _taskPaneControl;

        private WordFormatEngine _engine = new WordFormatEngine();
        private JsonProfileRepository _profileRepo = new JsonProfileRepository();
        private LicenseManager _licenseManager = new LicenseManager();

        /// <summary>
        /// The current rule pack and its regulation dropdown index are always written together.
        /// ND30_2020 is 0, TT68_2023_BQP is 1 and HD05_VPTW is 2: GetRegulationIndexFromRulePack
        /// maps one way and Ribbon_SelectRegulation maps the other.
        /// </summary>
        private RulePackType _selectedRulePack = RulePackType.ND30_2020;
        private int _selectedRegulationIndex = 0;

        /// <summary>
        /// The organization level and document type indexes are only stored here and read back by
        /// the ribbon.
        /// </summary>
        private int _selectedOrgLevelIndex = 0;
        private int _selectedDocTypeIndex = 0;
        /// <summary>
        /// Print layout and its dropdown index move as a pair: TwoSidedMirror is index 1 and every
        /// other mode is index 0.
        /// </summary>
        private PrintLayoutMode _selectedPrintLayout = PrintLayoutMode.SingleSided;
        private int _selectedPrintLayoutIndex = 0;

        /// <summary>
        /// Thiết lập bỏ qua các thông báo/hộp thoại chờ khi chạy ngầm (Batch Mode / Test Selenium COM MACRO).
        /// </summary>
        public static bool SuppressDialogs { get; set; } = false;

        /// <summary>
        /// Static members are not exposed through the COM class interface. Automation callers
        /// therefore switch the static SuppressDialogs flag through this instance method, and the
        /// flag then applies to every instance in the process.
        /// </summary>
        public void SetSuppressDialogs(bool suppress)
        {
            SuppressDialogs = suppress;
        }
        
        /// <summary>
        /// Documents whose rule pack is settled, whether by detection or by hand.
        /// Ribbon_GetDefaultRegulation runs detection only for keys missing here. Keys compare
        /// ignoring case, so the same path in different casing counts once.
        /// </summary>
        private readonly HashSet<string> _autoDetectedDocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The rule pack for each document. It is written alongside _autoDetectedDocs on every
        /// write path, so returning to a document restores that document's own choice rather than
        /// the last one used anywhere.
        /// </summary>
        private readonly Dictionary<string, RulePackType> _docSelectedRules = new Dictionary<string, RulePackType>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the key for both maps. It uses the full name first, then the plain name when the
        /// full name is empty or reading it throws. It returns null for a null document or when
        /// both reads fail, and callers then leave the maps untouched.
        /// </summary>
        private string? GetDocumentKey(Document? doc)
        {
            if (doc == null) return null;
            try
            {
                string fullName = doc.FullName;
                if (!string.IsNullOrEmpty(fullName)) return fullName;
            }
            catch { }
            try
            {
                // Name is read only when FullName is empty or throws.
                string docName = doc.Name;
                if (!string.IsNullOrEmpty(docName)) return docName;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps a rule pack to its regulation dropdown position, and every pack other than
        /// TT68_2023_BQP and HD05_VPTW falls to 0. Ribbon_SelectRegulation holds the reverse
        /// mapping, so the two must change together.
        /// </summary>
        private int GetRegulationIndexFromRulePack(RulePackType rulePack)
        {
            switch (rulePack)
            {
                case RulePackType.TT68_2023_BQP: return 1;
                case RulePackType.HD05_VPTW: return 2;
                default: return 0; // ND30_2020 (Admin)
            }
        }

        /// <summary>
        /// If the document already has a stored rule pack, that pack is restored. Otherwise the
        /// method reads the opening text, detects the pack, records it in both maps and pushes it
        /// to the task pane and the ribbon. It returns false only for a null document, a missing
        /// key, or a failure while detecting or recording.
        /// </summary>
        private bool AutoDetectCurrentDocumentSilently(Document? doc)
        {
            if (doc == null) return false;

            string? docName = GetDocumentKey(doc);
            if (string.IsNullOrEmpty(docName)) return false;

            // Check in-memory session map first
            if (_docSelectedRules.TryGetValue(docName, out RulePackType savedRule))
            {
                _selectedRulePack = savedRule;
                _selectedRegulationIndex = GetRegulationIndexFromRulePack(savedRule);
                if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
                {
                    _taskPaneControl.ViewModel.SelectedRulePack = savedRule;
                }
                // Invalidating the dropdown makes Office query the ribbon for its state again, so
                // the control shows the restored rule pack.
                if (_ribbon != null)
                {
                    try { _ribbon.InvalidateControl("ddRegulation"); } catch { }
                }
                return true;
            }

            try
            {
                string text = "";
                try 
                { 
                    // At most the first 2500 characters are read, and a shorter document is
                    // bounded by the end of its content. For example, content ending at 800 gives
                    // Range(0, 800). An empty document or a failed read leaves text empty, and
                    // detection still runs on it.
                    int endPos = Math.Min(doc.Content.End, 2500);
                    if (endPos > 0) 
                    {
                        Range rng = doc.Range(0, endPos);
                        text = rng.Text ?? "";
                    }
                } 
                catch { }

                // The rule engine picks the pack from the text alone. Ribbon_DetectDocument makes
                // the same engine call.
                RulePackType detected = _engine.RuleEngine.DetectRulePack(text);
                _selectedRulePack = detected;
                _selectedRegulationIndex = GetRegulationIndexFromRulePack(detected);
                // Recording the result in both maps lets later document switches and ribbon
                // refreshes reuse it instead of detecting again.
                _autoDetectedDocs.Add(docName);
                _docSelectedRules[docName] = detected;

                // Sync UI
                if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
                {
                    _taskPaneControl.ViewModel.SelectedRulePack = detected;
                }
                if (_ribbon != null)
                {
                    try { _ribbon.InvalidateControl("ddRegulation"); } catch { }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Errors only go to the trace output, because this path runs without a direct user
                // action.
                System.Diagnostics.Trace.WriteLine("AutoDetectCurrentDocumentSilently Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the active document, then either reapplies its stored rule pack to the fields, the
        /// task pane and the ribbon, or detects one for a document not yet in the map. Every
        /// failure is caught and traced, so a document switch does not raise into Word.
        /// </summary>
        private void OnWordDocumentChange()
        {
            try
            {
                Document? activeDoc = null;
                try
                {
                    // ActiveDocument is read only when at least one document is open. Any COM
                    // failure leaves activeDoc null, and the method returns quietly.
                    if (_wordApp != null && _wordApp.Documents.Count > 0)
                    {
                        activeDoc = _wordApp.ActiveDocument;
                    }
                }
                catch { }

                if (activeDoc == null) return;

                string? docName = GetDocumentKey(activeDoc);
                if (string.IsNullOrEmpty(docName)) return;

                // Check in-memory session map first
                if (_docSelectedRules.TryGetValue(docName, out RulePackType savedRule))
                {
                    _selectedRulePack = savedRule;
                    _selectedRegulationIndex = GetRegulationIndexFromRulePack(savedRule);
                    if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
                    {
                        _taskPaneControl.ViewModel.SelectedRulePack = savedRule;
                    }
                    if (_ribbon != null)
                    {
                        try { _ribbon.InvalidateControl("ddRegulation"); } catch { }
                    }
                    return;
                }

                // Auto-detect for new docs
                AutoDetectCurrentDocumentSilently(activeDoc);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("OnWordDocumentChange Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs once Word has finished loading add-ins. It first creates the task pane without
        /// showing it, so the view model is wired early. It then detects the rule pack of any
        /// document already open at launch.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                // Passing false keeps the pane hidden at startup.
                EnsureTaskPane(false);
                Document? activeDoc = null;
                try
                {
                    if (_wordApp != null && _wordApp.Documents.Count > 0)
                    {
                        activeDoc = _wordApp.ActiveDocument;
                    }
                }
                catch { }

                if (activeDoc != null)
                {
                    AutoDetectCurrentDocumentSilently(activeDoc);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("OnStartupComplete Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Left empty: the interface requires it, but nothing is released or saved here.
        /// </summary>
        public void OnBeginShutdown(ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>
        /// Office hands over the factory through this call. Storing it is all that happens here,
        /// and EnsureTaskPane builds the pane later.
        /// </summary>
        public void CTPFactoryAvailable(ICTPFactory CTPFactoryInst)
        {
            _ctpFactory = CTPFactoryInst;
        }

        /// <summary>
        /// WPF dialogs need an Application object in the process, and only one can exist per
        /// AppDomain, hence the null check. Explicit shutdown mode keeps that object alive when a
        /// dialog closes; under the default mode, closing the last window would shut the
        /// application down.
        /// </summary>
        internal static void EnsureWpfApplication()
        {
            if (System.Windows.Application.Current == null)
            {
                System.Windows.Application app = new System.Windows.Application();
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            }
        }

        /// <summary>
        /// On first use, and only when the factory is present, creates the pane, docks it on the
        /// right at width 360, and initializes the hosted control with Word and the two dialog
        /// callbacks. It then seeds the view model with the current rule pack and print layout.
        /// With makeVisible false the pane keeps its current visibility. If CreateCTP itself fails,
        /// _taskPane stays null and a later call tries again.
        /// </summary>
        private void EnsureTaskPane(bool makeVisible)
        {
            if (_taskPane == null && _ctpFactory != null)
            {
                try
                {
                    // The first argument is the ProgID of the COM-registered control that Office
                    // instantiates inside the pane, so it must match that control's registration.
                    _taskPane = _ctpFactory.CreateCTP(
                        "MelleRix.Addin.TaskPaneControl",
                        "V-Format 2.0.4 - Chuẩn Hóa Văn Bản",
                        Type.Missing);
                    _taskPane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
                    _taskPane.Width = 360;

                    // ContentControl is the object Office created from the ProgID. The cast yields
                    // null for any other type, and then none of the wiring below runs.
                    _taskPaneControl = _taskPane.ContentControl as TaskPaneControl;
                    if (_taskPaneControl != null)
                    {
                        // The control receives the Word object and the dialog methods, so its
                        // buttons open the same dialogs as the ribbon, plus the spell check and
                        // the template library, which only the pane offers.
                        _taskPaneControl.Initialize(
                            _wordApp,
                            ShowPersonalizationDialog,
                            ShowLicenseDialog,
                            ShowSpellCheckDialog,
                            ShowTemplateLibraryDialog
                        );

                        if (_taskPaneControl.ViewModel != null)
                        {
                            _taskPaneControl.ViewModel.SelectedRulePack = _selectedRulePack;
                            // A rule pack chosen in the task pane counts as a manual choice. It
                            // updates the fields, overwrites the stored value for the active
                            // document and marks that document settled, so automatic detection
                            // will not replace the choice. It then refreshes the ribbon dropdown.
                            _taskPaneControl.ViewModel.OnRulePackChangedAction = (rule) =>
                            {
                                _selectedRulePack = rule;
                                _selectedRegulationIndex = GetRegulationIndexFromRulePack(rule);
                                
                                // Loud persistence & manual override enforcement
                                Document? activeDoc = null;
                                try
                                {
                                    if (_wordApp != null && _wordApp.Documents.Count > 0)
                                    {
                                        activeDoc = _wordApp.ActiveDocument;
                                    }
                                }
                                catch { }
                                string? docName = GetDocumentKey(activeDoc);
                                if (!string.IsNullOrEmpty(docName))
                                {
                                    _docSelectedRules[docName] = rule;
                                    _autoDetectedDocs.Add(docName);
                                }

                                if (_ribbon != null)
                                {
                                    try { _ribbon.InvalidateControl("ddRegulation"); } catch { }
                                }
                            };

                            _taskPaneControl.ViewModel.SelectedPrintLayout = _selectedPrintLayout;
                            // Copies the task pane's layout choice into the field pair:
                            // TwoSidedMirror gives index 1 and any other mode gives index 0. It
                            // then refreshes the ribbon's layout dropdown.
                            _taskPaneControl.ViewModel.OnPrintLayoutChangedAction = (mode) =>
                            {
                                _selectedPrintLayout = mode;
                                _selectedPrintLayoutIndex = (mode == PrintLayoutMode.TwoSidedMirror) ? 1 : 0;
                                if (_ribbon != null)
                                {
                                    try { _ribbon.InvalidateControl("ddPrintLayout"); }
                                    catch { }
                                }
                            };

                            // The pane's standardize, insert and first-run buttons.
                            WireTaskPaneActions(_taskPaneControl.ViewModel);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("EnsureTaskPane Error: " + ex.Message);
                }
            }

            if (_taskPane != null)
            {
                if (makeVisible)
                {
                    _taskPane.Visible = true;
                }
            }
        }

        /// <summary>
        /// Office asks for the ribbon XML, and the same embedded resource is returned for every
        /// RibbonID. The resource name must match the embedded path exactly. When the stream is
        /// missing or reading fails, the error is traced and null is returned.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (System.IO.Stream? stream = assembly.GetManifestResourceStream("MelleRix.Addin.Ribbon.customUI14.xml"))
                {
                    if (stream != null)
                    {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetCustomUI Error: " + ex.Message);
            }
            return null!;
        }

        /// <summary>
        /// Stores the ribbon handle that every later InvalidateControl call needs. It then detects
        /// the active document's rule pack, because a document may already be open when the ribbon
        /// loads. Failures are swallowed, so the ribbon load itself is not interrupted.
        /// </summary>
        public void Ribbon_OnLoad(IRibbonUI ribbon)
        {
            _ribbon = ribbon;

            // Auto-detect business regulation of current document on load / restart
            try
            {
                Document? activeDoc = null;
                try
                {
                    if (_wordApp != null && _wordApp.Documents.Count > 0)
                    {
                        activeDoc = _wordApp.ActiveDocument;
                    }
                }
                catch { }

                if (activeDoc != null)
                {
                    AutoDetectCurrentDocumentSilently(activeDoc);
                }
            }
            catch { }
        }

        // ================= THE TASK PANE CONTROLS =================

        public void OnToggleTaskPaneClicked(IRibbonControl control, bool isPressed)
        {
            // Toggle-button form: the ribbon passes the new pressed state, and that state becomes
            // the pane's visibility. If the pane does not exist yet, it is created and shown only
            // when the state is pressed.
            try
            {
                if (_taskPane == null)
                {
                    EnsureTaskPane(isPressed);
                }
                else
                {
                    _taskPane.Visible = isPressed;
                }
                // Invalidating the button makes Office read GetTaskPanePressed again, so the
                // pressed look follows the pane.
                if (_ribbon != null)
                {
                    _ribbon.InvalidateControl("btnToggleTaskPane");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("OnToggleTaskPaneClicked Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Plain-button form: the first click creates and shows the pane, and later clicks flip its
        /// current visibility.
        /// </summary>
        public void OnToggleTaskPaneClicked(IRibbonControl control)
        {
            try
            {
                if (_taskPane == null)
                {
                    EnsureTaskPane(true);
                }
                else
                {
                    _taskPane.Visible = !_taskPane.Visible;
                }
                if (_ribbon != null)
                {
                    _ribbon.InvalidateControl("btnToggleTaskPane");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("OnToggleTaskPaneClicked Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The button reads as pressed only when the pane exists and is visible, so before creation
        /// it is never pressed.
        /// </summary>
        public bool GetTaskPanePressed(IRibbonControl control)
        {
            return _taskPane != null && _taskPane.Visible;
        }

        // ================= THE DYNAMIC UI CONTROLS =================

        public void Ribbon_DetectDocument(IRibbonControl control)
        {
            // Explicit detection differs from the silent path: it ignores any stored choice,
            // detects again from the opening text, and overwrites the stored rule pack for the
            // document, including one picked by hand.
            if (!EnsureLicenseActive()) return;

            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                string text = "";
                try
                {
                    // Takes at most the first 2500 characters. Any read failure, including one on
                    // an empty document, leaves text empty.
                    Range rng = doc.Range(0, Math.Min(doc.Content.End, 2500));
                    text = rng.Text ?? "";
                }
                catch { }

                RulePackType detected = _engine.RuleEngine.DetectRulePack(text);
                _selectedRulePack = detected;
                _selectedRegulationIndex = GetRegulationIndexFromRulePack(detected);
                
                // Without a key the detected pack still becomes current, but nothing is stored for
                // the document.
                string? docName = GetDocumentKey(doc);
                if (!string.IsNullOrEmpty(docName))
                {
                    _autoDetectedDocs.Add(docName);
                    _docSelectedRules[docName] = detected;
                }

                if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
                {
                    _taskPaneControl.ViewModel.SelectedRulePack = detected;
                }
                if (_ribbon != null)
                {
                    try { _ribbon.InvalidateControl("ddRegulation"); } catch { }
                }

                // Phân tích và rút trích số và cơ quan ban hành
                string? detectedAgency = null;
                string? detectedNumber = null;

                if (!string.IsNullOrEmpty(text))
                {
                    // Splitting on both CR and LF and dropping empty entries turns Word's
                    // paragraph marks into one entry per non-empty line. For example, two lines
                    // with blank paragraphs between them yield exactly two entries.
                    string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        string trimmed = line.Trim();

                        // The first match wins for each value. A line taken as the number skips
                        // the agency test through continue, so one line never fills both. For
                        // example, if line one matches an agency pattern and line two a number
                        // pattern, the agency is line one and the number is line two.
                        if (detectedNumber == null)
                        {
                            if (MelleRix.Core.Common.RegexPatterns.MilitaryNumber.IsMatch(trimmed) ||
                                MelleRix.Core.Common.RegexPatterns.AdminNumber.IsMatch(trimmed) ||
                                MelleRix.Core.Common.RegexPatterns.PartyNumber.IsMatch(trimmed) ||
                                MelleRix.Core.Common.RegexPatterns.DocumentNumberGeneral.IsMatch(trimmed))
                            {
                                detectedNumber = trimmed;
                                continue;
                            }
                        }

                        if (detectedAgency == null)
                        {
                            if (MelleRix.Core.Common.RegexPatterns.MilitaryAgency.IsMatch(trimmed) ||
                                MelleRix.Core.Common.RegexPatterns.AdminAgency.IsMatch(trimmed) ||
                                MelleRix.Core.Common.RegexPatterns.PartyAgency.IsMatch(trimmed))
                            {
                                detectedAgency = trimmed;
                            }
                        }
                    }
                }

                // Under SuppressDialogs the state is still updated, and only the result dialog is
                // skipped.
                if (!SuppressDialogs)
                {
                    ShowDetectResultDialog(detected, detectedAgency, detectedNumber);
                }
            }
            catch (Exception ex)
            {
                // Errors here are not traced, and under SuppressDialogs this message is not shown
                // either.
                ShowModernError("Lỗi nhận diện văn bản: " + ex.Message);
            }
        }

        /// <summary>
        /// Answers the ribbon's query for the regulation dropdown. A document not yet settled is
        /// detected now, and a settled one copies its stored pack into the fields. The shared index
        /// is returned in both cases. With no active document, or on any failure, the last index is
        /// returned unchanged.
        /// </summary>
        public int Ribbon_GetDefaultRegulation(IRibbonControl control)
        {
            try
            {
                Document? activeDoc = null;
                try
                {
                    if (_wordApp != null && _wordApp.Documents.Count > 0)
                    {
                        activeDoc = _wordApp.ActiveDocument;
                    }
                }
                catch { }

                if (activeDoc != null)
                {
                    string? docName = GetDocumentKey(activeDoc);
                    if (!string.IsNullOrEmpty(docName))
                    {
                        // Detection runs here at most once per document key, and the stored value
                        // is reused after that.
                        if (!_autoDetectedDocs.Contains(docName))
                        {
                            AutoDetectCurrentDocumentSilently(activeDoc);
                        }
                        else
                        {
                            // Sync from per-doc map
                            if (_docSelectedRules.TryGetValue(docName, out RulePackType rule))
                            {
                                _selectedRulePack = rule;
                                _selectedRegulationIndex = GetRegulationIndexFromRulePack(rule);
                            }
                        }
                    }
                }
            }
            catch { }
            return _selectedRegulationIndex;
        }

        /// <summary>
        /// Ribbon choice of regulation: indexes 0, 1 and 2 map to ND30_2020, TT68_2023_BQP and
        /// HD05_VPTW, and any other index falls back to ND30_2020.
        /// </summary>
        public void Ribbon_SelectRegulation(IRibbonControl control, string selectedId, int selectedIndex)
        {
            _selectedRegulationIndex = selectedIndex;
            switch (selectedIndex)
            {
                case 0: _selectedRulePack = RulePackType.ND30_2020; break;
                case 1: _selectedRulePack = RulePackType.TT68_2023_BQP; break;
                case 2: _selectedRulePack = RulePackType.HD05_VPTW; break;
                default: _selectedRulePack = RulePackType.ND30_2020; break;
            }

            // Loud persistence & manual override enforcement
            try
            {
                // Storing the choice for the active document and marking it settled stops
                // Ribbon_GetDefaultRegulation and document switches from detecting over the manual
                // choice.
                Document? activeDoc = null;
                try
                {
                    if (_wordApp != null && _wordApp.Documents.Count > 0)
                    {
                        activeDoc = _wordApp.ActiveDocument;
                    }
                }
                catch { }
                string? docName = GetDocumentKey(activeDoc);
                if (!string.IsNullOrEmpty(docName))
                {
                    _docSelectedRules[docName] = _selectedRulePack;
                    _autoDetectedDocs.Add(docName);
                }
            }
            catch { }

            // The task pane is updated last, so it shows the same pack as the ribbon, where the
            // user has just made the change.
            if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
            {
                _taskPaneControl.ViewModel.SelectedRulePack = _selectedRulePack;
            }
        }

        public int Ribbon_GetDefaultOrgLevel(IRibbonControl control)
        {
            return _selectedOrgLevelIndex;
        }

        /// <summary>
        /// Only the index is kept, and Ribbon_GetDefaultOrgLevel returns it the next time the
        /// ribbon asks.
        /// </summary>
        public void Ribbon_SelectOrgLevel(IRibbonControl control, string selectedId, int selectedIndex)
        {
            _selectedOrgLevelIndex = selectedIndex;
        }

        public int Ribbon_GetDefaultDocType(IRibbonControl control)
        {
            return _selectedDocTypeIndex;
        }

        public void Ribbon_SelectDocType(IRibbonControl control, string selectedId, int selectedIndex)
        {
            _selectedDocTypeIndex = selectedIndex;
        }

        public int Ribbon_GetDefaultPrintLayout(IRibbonControl control)
        {
            return _selectedPrintLayoutIndex;
        }

        /// <summary>
        /// Index 1 selects TwoSidedMirror and every other index selects SingleSided. This is the
        /// reverse of the task pane mapping in EnsureTaskPane, and the task pane is then told the
        /// new layout.
        /// </summary>
        public void Ribbon_SelectPrintLayout(IRibbonControl control, string selectedId, int selectedIndex)
        {
            _selectedPrintLayoutIndex = selectedIndex;
            _selectedPrintLayout = (selectedIndex == 1) ? PrintLayoutMode.TwoSidedMirror : PrintLayoutMode.SingleSided;

            if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
            {
                _taskPaneControl.ViewModel.SelectedPrintLayout = _selectedPrintLayout;
            }
        }

        // ================= THE HOME CONTROLS =================

        public void Ribbon_UndoStandardize(IRibbonControl control)
        {
            // Undoes one step on the active document, since passing Missing leaves the count at
            // its default. No license check is made here. Any exception is reported to the user as
            // nothing to undo.
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                object oMissing = System.Reflection.Missing.Value;
                doc.Undo(ref oMissing);
            }
            catch
            {
                ShowModernInfo("Không có thao tác nào để hoàn tác.");
            }
        }

        // ================= THE PAGE LAYOUT & PAGE NUMBER CONTROLS =================

        public void Ribbon_OpenPageMarginDialog(IRibbonControl control)
        {
            // The margin dialog is built from the current rule pack and print layout. Its apply
            // callback captures doc, so the margins go to the document that was active when the
            // dialog opened.
            if (!EnsureLicenseActive()) return;

            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                EnsureWpfApplication();
                PageMarginDialog dialog = new PageMarginDialog(_selectedRulePack, _selectedPrintLayout);
                dialog.OnApplyMargins = (top, bottom, left, right, header, footer, landscape, currentSectionOnly, mirror) =>
                {
                    // The dialog gives millimetres, then landscape, current section only and
                    // mirror margins; ApplyCustomPageMargins takes them as they are (A4, in one
                    // undo step).
                    WordToolEngine.ApplyCustomPageMargins(doc, top, bottom, left, right, header, footer, landscape, currentSectionOnly, mirror);
                    ShowModernSuccess("Căn lề trang văn bản theo quy chuẩn mới thành công!");
                };
                // The dialog is owned by the process's main window when one exists, which keeps it
                // above Word. With a zero handle it opens unowned; the other dialogs below follow
                // the same pattern.
                System.IntPtr parentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (parentHandle != System.IntPtr.Zero)
                {
                    var win32 = new System.Windows.Interop.WindowInteropHelper(dialog);
                    win32.Owner = parentHandle;
                }
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi mở hộp thoại căn lề trang: " + ex.Message, "V-FORMAT");
            }
        }

        public void Ribbon_InsertPageNumbers(IRibbonControl control)
        {
            // The page-number dialog's callbacks capture doc, so numbering and removal act on the
            // document that was active when the dialog opened.
            if (!EnsureLicenseActive()) return;

            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                EnsureWpfApplication();
                PageNumberDialog dialog = new PageNumberDialog();
                dialog.OnApplyPageNumbering = (request) =>
                {
                    // Existing numbers are removed first, so a second run replaces them instead of
                    // adding to them.
                    WordToolEngine.RemoveAllPageNumbers(doc);
                    // A starting number is written, to the first section only, when it is greater
                    // than 1: Word keeps it in the PageNumbers of the section's primary header or
                    // footer, whichever carries the number. ApplyPageNumbering then sets the
                    // position, style and restart of every section from the request.
                    if (doc.Sections.Count > 0 && request.StartNumber > 1)
                    {
                        Section first = doc.Sections[1];
                        HeaderFooter numbered = request.Position == PageNumberPosition.TopCenter
                            ? first.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary]
                            : first.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        numbered.PageNumbers.RestartNumberingAtSection = true;
                        numbered.PageNumbers.StartingNumber = request.StartNumber;
                    }
                    WordToolEngine.ApplyPageNumbering(doc, request);
                    ShowModernSuccess("Đánh số trang văn bản thành công!");
                };
                // Removes the numbers without applying new ones.
                dialog.OnRemovePageNumbers = () =>
                {
                    WordToolEngine.RemoveAllPageNumbers(doc);
                    ShowModernSuccess("Đã xóa bỏ số trang!");
                };
                System.IntPtr parentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (parentHandle != System.IntPtr.Zero)
                {
                    var win32 = new System.Windows.Interop.WindowInteropHelper(dialog);
                    win32.Owner = parentHandle;
                }
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi mở hộp thoại đánh số trang: " + ex.Message, "V-FORMAT");
            }
        }

        // ================= THE INSERT PAGE 1 CONTROLS =================

        public void Ribbon_InsertQuocHieuCustom(IRibbonControl control)
        {
            // Runs the same handler as Ribbon_InsertQuocHieuAuto.
            Ribbon_InsertQuocHieuAuto(control);
        }

        /// <summary>
        /// Each button passes its zero-based position to its group's inserter: InsertAdminByIndex
        /// takes 0 to 5, InsertPartyByIndex 0 to 3, and InsertMilByIndex 0 to 5.
        /// </summary>
        public void Ribbon_InsertAdminAgency1(IRibbonControl control) { InsertAdminByIndex(0); }
        public void Ribbon_InsertAdminAgency2(IRibbonControl control) { InsertAdminByIndex(1); }
        public void Ribbon_InsertAdminAgency3(IRibbonControl control) { InsertAdminByIndex(2); }
        public void Ribbon_InsertAdminAgency4(IRibbonControl control) { InsertAdminByIndex(3); }
        public void Ribbon_InsertAdminAgency5(IRibbonControl control) { InsertAdminByIndex(4); }
        public void Ribbon_InsertAdminAgency6(IRibbonControl control) { InsertAdminByIndex(5); }

        public void Ribbon_InsertPartyAgency1(IRibbonControl control) { InsertPartyByIndex(0); }
        public void Ribbon_InsertPartyAgency2(IRibbonControl control) { InsertPartyByIndex(1); }
        public void Ribbon_InsertPartyAgency3(IRibbonControl control) { InsertPartyByIndex(2); }
        public void Ribbon_InsertPartyAgency4(IRibbonControl control) { InsertPartyByIndex(3); }

        public void Ribbon_InsertMilitaryAgency1(IRibbonControl control) { InsertMilByIndex(0); }
        public void Ribbon_InsertMilitaryAgency2(IRibbonControl control) { InsertMilByIndex(1); }
        public void Ribbon_InsertMilitaryAgency3(IRibbonControl control) { InsertMilByIndex(2); }
        public void Ribbon_InsertMilitaryAgency4(IRibbonControl control) { InsertMilByIndex(3); }
        public void Ribbon_InsertMilitaryAgency5(IRibbonControl control) { InsertMilByIndex(4); }
        public void Ribbon_InsertMilitaryAgency6(IRibbonControl control) { InsertMilByIndex(5); }

        /// <summary>
        /// Each title button passes a heading and a second line to InsertDocTitleHelper. The last
        /// two buttons pass an empty second line.
        /// </summary>
        public void Ribbon_InsertTitleCongVan(IRibbonControl control) { InsertDocTitleHelper("V/v ...", "Kính gửi: ..."); }
        public void Ribbon_InsertTitleQuyetDinh(IRibbonControl control) { InsertDocTitleHelper("QUYẾT ĐỊNH", "Về việc ..."); }
        public void Ribbon_InsertTitleQuyetDinhQuyChe(IRibbonControl control) { InsertDocTitleHelper("QUYẾT ĐỊNH", "Ban hành (Phê duyệt) Quy chế ..."); }
        public void Ribbon_InsertTitleNghiQuyet(IRibbonControl control) { InsertDocTitleHelper("NGHỊ QUYẾT", "Về việc ..."); }
        public void Ribbon_InsertTitleToTrinh(IRibbonControl control) { InsertDocTitleHelper("TỜ TRÌNH", "Về việc ..."); }
        public void Ribbon_InsertTitleKeHoach(IRibbonControl control) { InsertDocTitleHelper("KẾ HOẠCH", "Thực hiện ..."); }
        public void Ribbon_InsertTitleBaoCao(IRibbonControl control) { InsertDocTitleHelper("BÁO CÁO", "Kết quả ..."); }
        public void Ribbon_InsertTitleThongBao(IRibbonControl control) { InsertDocTitleHelper("THÔNG BÁO", "Về việc ..."); }
        public void Ribbon_InsertTitleBienBan(IRibbonControl control) { InsertDocTitleHelper("BIÊN BẢN", "Hoạt động ..."); }
        public void Ribbon_InsertTitleCongDien(IRibbonControl control) { InsertDocTitleHelper("CÔNG ĐIỆN", "Về việc ..."); }
        public void Ribbon_InsertTitleGiayMoi(IRibbonControl control) { InsertDocTitleHelper("GIẤY MỜI", "Dự cuộc họp ..."); }
        public void Ribbon_InsertTitleGiayGioiThieu(IRibbonControl control) { InsertDocTitleHelper("GIẤY GIỚI THIỆU", ""); }
        public void Ribbon_InsertTitleGiayNghiPhep(IRibbonControl control) { InsertDocTitleHelper("GIẤY NGHỈ PHÉP", ""); }

        /// <summary>
        /// Runs the same handler as Ribbon_InsertSigAuto.
        /// </summary>
        public void Ribbon_InsertSigCustom(IRibbonControl control) { Ribbon_InsertSigAuto(control); }
        
        /// <summary>
        /// Saved signature buttons 1 to 11 map to indexes 0 to 10 of InsertSavedSigByIndex.
        /// </summary>
        public void Ribbon_InsertSigSaved1(IRibbonControl control) { InsertSavedSigByIndex(0); }
        public void Ribbon_InsertSigSaved2(IRibbonControl control) { InsertSavedSigByIndex(1); }
        public void Ribbon_InsertSigSaved3(IRibbonControl control) { InsertSavedSigByIndex(2); }
        public void Ribbon_InsertSigSaved4(IRibbonControl control) { InsertSavedSigByIndex(3); }
        public void Ribbon_InsertSigSaved5(IRibbonControl control) { InsertSavedSigByIndex(4); }
        public void Ribbon_InsertSigSaved6(IRibbonControl control) { InsertSavedSigByIndex(5); }
        public void Ribbon_InsertSigSaved7(IRibbonControl control) { InsertSavedSigByIndex(6); }
        public void Ribbon_InsertSigSaved8(IRibbonControl control) { InsertSavedSigByIndex(7); }
        public void Ribbon_InsertSigSaved9(IRibbonControl control) { InsertSavedSigByIndex(8); }
        public void Ribbon_InsertSigSaved10(IRibbonControl control) { InsertSavedSigByIndex(9); }
        public void Ribbon_InsertSigSaved11(IRibbonControl control) { InsertSavedSigByIndex(10); }

        /// <summary>
        /// Saved recipient buttons 1 to 5 map to indexes 0 to 4 of InsertSavedRecByIndex.
        /// </summary>
        public void Ribbon_InsertRecSaved1(IRibbonControl control) { InsertSavedRecByIndex(0); }
        public void Ribbon_InsertRecSaved2(IRibbonControl control) { InsertSavedRecByIndex(1); }
        public void Ribbon_InsertRecSaved3(IRibbonControl control) { InsertSavedRecByIndex(2); }
        public void Ribbon_InsertRecSaved4(IRibbonControl control) { InsertSavedRecByIndex(3); }
        public void Ribbon_InsertRecSaved5(IRibbonControl control) { InsertSavedRecByIndex(4); }

        /// <summary>
        /// Inserts a recipient list. It uses the saved entry from the user profile when that index
        /// exists there, and otherwise a built-in list for that position. The text replaces the
        /// current selection, with a heading line before it and a paragraph break after it.
        /// </summary>
        private void InsertSavedRecByIndex(int index)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            MelleRix.Core.Personalization.UserPersonalization profile = _profileRepo.LoadPersonalization();
            string content = "- Như trên;\n- Lưu: VT.";
            // Profile entries come first. For example, with two saved recipients, indexes 0 and 1
            // use them and indexes 2 to 4 fall back to the built-in lists. The profile is loaded
            // anew on every call.
            if (profile.Recipients != null && index < profile.Recipients.Count)
            {
                content = profile.Recipients[index].Content;
            }
            else
            {
                switch (index)
                {
                    case 0: content = "- Như Điều ...;\n- Thủ tướng, các Phó Thủ tướng Chính phủ;\n- Lưu: VT, PC."; break;
                    case 1: content = "- Như kính gửi;\n- Giám đốc, các Phó Giám đốc;\n- Lưu: VT, TH."; break;
                    case 2: content = "- Như Điều 3;\n- Thường trực Tỉnh ủy, HĐND tỉnh, UBND tỉnh;\n- Lưu: VT, TCCB."; break;
                    case 3: content = "- Đảng ủy cấp trên (để b/c);\n- Các đồng chí đảng viên trong Chi bộ;\n- Lưu: Chi bộ."; break;
                    // Index 4 and any higher index share the last built-in list.
                    case 4:
                    default: content = "- Như Điều ...;\n- Thủ trưởng Bộ Quốc phòng (để b/c);\n- Lưu: VT, ...;"; break;
                }
            }

            // Nothing is inserted, and no message is shown, when the selection is unavailable.
            Selection? sel = _wordApp?.Selection;
            if (sel != null)
            {
                // Assigning Range.Text replaces any selected text rather than inserting before it,
                // and no formatting is applied here.
                sel.Range.Text = "Nơi nhận:\r\n" + content + "\r\n";
            }
        }

        /// <summary>
        /// Each preset passes InsertStandardSigHelper three things: a recipient list, the signing
        /// title lines separated by a paragraph break, and a placeholder signer name.
        /// </summary>
        public void Ribbon_InsertSigChiBo(IRibbonControl control) { InsertStandardSigHelper("- Đảng ủy phường (b/c);\n- Lưu: Chi bộ.", "T/M CHI BỘ\r\nBÍ THƯ", "Nguyễn Văn A"); }
        public void Ribbon_InsertSigChiBoPho(IRibbonControl control) { InsertStandardSigHelper("- Đảng ủy phường (b/c);\n- Lưu: Chi bộ.", "T/M CHI BỘ\r\nPHÓ BÍ THƯ", "Trần Văn B"); }
        public void Ribbon_InsertSigDangUyXa(IRibbonControl control) { InsertStandardSigHelper("- Như kính gửi;\n- Lưu: VP.", "TM. BAN CHẤP HÀNH\r\nBÍ THƯ", "Nguyễn Văn A"); }
        public void Ribbon_InsertSigBTV(IRibbonControl control) { InsertStandardSigHelper("- Thường trực Tỉnh ủy;\n- Lưu: VP.", "TM. BAN THƯỜNG VỤ\r\nPHÓ BÍ THƯ", "Nguyễn Văn B"); }
        public void Ribbon_InsertSigBCH(IRibbonControl control) { InsertStandardSigHelper("- Ban Thường vụ;\n- Lưu: VP.", "TM. BAN CHẤP HÀNH\r\nBÍ THƯ", "Nguyễn Văn A"); }
        public void Ribbon_InsertSigUBNDXa(IRibbonControl control) { InsertStandardSigHelper("- Như trên;\n- Lưu: VT.", "TM. ỦY BAN NHÂN DÂN\r\nCHỦ TỊCH", "Trần Văn B"); }
        public void Ribbon_InsertSigUBND(IRibbonControl control) { InsertStandardSigHelper("- Thường trực Tỉnh ủy, HĐND tỉnh;\n- Lưu: VT, TH.", "TM. ỦY BAN NHÂN DÂN\r\nCHỦ TỊCH", "Nguyễn Văn A"); }
        public void Ribbon_InsertSigThuTruong(IRibbonControl control) { InsertStandardSigHelper("- Như trên;\n- Lưu: VT.", "GIÁM ĐỐC", "Nguyễn Văn A"); }
        public void Ribbon_InsertSigKT(IRibbonControl control) { InsertStandardSigHelper("- Như trên;\n- Lưu: VT.", "KT. CHỦ TỊCH\r\nPHÓ CHỦ TỊCH", "Nguyễn Văn C"); }
        public void Ribbon_InsertSigTL(IRibbonControl control) { InsertStandardSigHelper("- Như trên;\n- Lưu: VT.", "TL. CHỦ TỊCH\r\nCHÁNH VĂN PHÒNG", "Trần Văn D"); }
        public void Ribbon_InsertSigTUQ(IRibbonControl control) { InsertStandardSigHelper("- Như trên;\n- Lưu: VT.", "TUQ. CHỦ TỊCH\r\nTRƯỞNG PHÒNG", "Lê Văn E"); }
        public void Ribbon_InsertSigQuyen(IRibbonControl control) { InsertStandardSigHelper("- Như trên;\n- Lưu: VT.", "Q. CHỦ TỊCH", "Nguyễn Văn F"); }

        /// <summary>
        /// The urgency and secrecy marks all pass true with 36 and 8.5. The two circulation marks
        /// pass false and 52 instead.
        /// </summary>
        public void Ribbon_InsertDoKhanHoaToc(IRibbonControl control) { InsertCalloutHelper("HỎA TỐC", true, 36f, 8.5f); }
        public void Ribbon_InsertDoKhanThuongKhan(IRibbonControl control) { InsertCalloutHelper("THƯỢNG KHẨN", true, 36f, 8.5f); }
        public void Ribbon_InsertDoKhanKhan(IRibbonControl control) { InsertCalloutHelper("KHẨN", true, 36f, 8.5f); }
        public void Ribbon_InsertDoMatMat(IRibbonControl control) { InsertCalloutHelper("MẬT", true, 36f, 8.5f); }
        public void Ribbon_InsertDoMatToiMat(IRibbonControl control) { InsertCalloutHelper("TỐI MẬT", true, 36f, 8.5f); }
        public void Ribbon_InsertDoMatTuyetMat(IRibbonControl control) { InsertCalloutHelper("TUYỆT MẬT", true, 36f, 8.5f); }
        public void Ribbon_InsertPhamViLuuHanh(IRibbonControl control) { InsertCalloutHelper("LƯU HÀNH NỘI BỘ", false, 52f, 8.5f); }
        public void Ribbon_InsertPhamViXemXongTraLai(IRibbonControl control) { InsertCalloutHelper("XEM XONG TRẢ LẠI", false, 52f, 8.5f); }

        // ================= THE TEMPLATES CONTROLS =================

        public void Ribbon_InsertTplCongVan(IRibbonControl control) { OpenTemplateHelper("Mau_Cong_van_hanh_chinh.docx"); }
        /// <summary>
        /// Each template button hands exactly one file name to OpenTemplateHelper.
        /// </summary>
        public void Ribbon_InsertTplQuyetDinh(IRibbonControl control) { OpenTemplateHelper("Mau_Quyet_dinh.docx"); }
        public void Ribbon_InsertTplQuyetDinhQuyChe(IRibbonControl control) { OpenTemplateHelper("Mau_Quyet_dinh_quy_che.docx"); }
        public void Ribbon_InsertTplNghiQuyetCaBiet(IRibbonControl control) { OpenTemplateHelper("Mau_Nghi_quyet_ca_biet.docx"); }
        public void Ribbon_InsertTplChiThi(IRibbonControl control) { OpenTemplateHelper("Mau_Chi_thi.docx"); }
        public void Ribbon_InsertTplHuongDan(IRibbonControl control) { OpenTemplateHelper("Mau_Huong_dan.docx"); }
        public void Ribbon_InsertTplQuyDinh(IRibbonControl control) { OpenTemplateHelper("Mau_Quy_dinh.docx"); }
        public void Ribbon_InsertTplDeAn(IRibbonControl control) { OpenTemplateHelper("Mau_De_an.docx"); }
        public void Ribbon_InsertTplToTrinh(IRibbonControl control) { OpenTemplateHelper("Mau_To_trinh.docx"); }
        public void Ribbon_InsertTplKeHoach(IRibbonControl control) { OpenTemplateHelper("Mau_Ke_hoach.docx"); }
        public void Ribbon_InsertTplBaoCao(IRibbonControl control) { OpenTemplateHelper("Mau_Bao_cao.docx"); }
        public void Ribbon_InsertTplThongBao(IRibbonControl control) { OpenTemplateHelper("Mau_Thong_bao.docx"); }
        public void Ribbon_InsertTplBienBan(IRibbonControl control) { OpenTemplateHelper("Mau_Bien_ban.docx"); }
        public void Ribbon_InsertTplCongDien(IRibbonControl control) { OpenTemplateHelper("Mau_Cong_dien.docx"); }
        public void Ribbon_InsertTplGiayMoi(IRibbonControl control) { OpenTemplateHelper("Mau_Giay_moi.docx"); }
        public void Ribbon_InsertTplGiayGioiThieu(IRibbonControl control) { OpenTemplateHelper("Mau_Giay_gioi_thieu.docx"); }
        public void Ribbon_InsertTplGiayNghiPhep(IRibbonControl control) { OpenTemplateHelper("Mau_Giay_nghi_phep.docx"); }
        public void Ribbon_InsertTplGiayUyQuyen(IRibbonControl control) { OpenTemplateHelper("Mau_Giay_uy_quyen.docx"); }
        public void Ribbon_InsertTplPhieuChuyen(IRibbonControl control) { OpenTemplateHelper("Mau_Phieu_chuyen.docx"); }
        public void Ribbon_InsertTplPhuLuc(IRibbonControl control) { OpenTemplateHelper("Mau_Phu_luc_van_ban.docx"); }
        public void Ribbon_InsertTplBanSao(IRibbonControl control) { OpenTemplateHelper("Mau_Ban_sao_van_ban.docx"); }
        public void Ribbon_InsertTplXaCV(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Cong_van.docx"); }
        public void Ribbon_InsertTplXaQD(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Quyet_dinh.docx"); }
        public void Ribbon_InsertTplXaTT(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_To_trinh.docx"); }
        public void Ribbon_InsertTplXaBC(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Bao_cao.docx"); }
        public void Ribbon_InsertTplXaKH(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Ke_hoach.docx"); }
        public void Ribbon_InsertTplXaTB(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Thong_bao.docx"); }
        public void Ribbon_InsertTplXaBB(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Bien_ban.docx"); }
        public void Ribbon_InsertTplXaGM(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Giay_moi.docx"); }
        public void Ribbon_InsertTplXaGGT(IRibbonControl control) { OpenTemplateHelper("Mau_Hanh_chinh_Xa_Phuong_Giay_gioi_thieu.docx"); }
        public void Ribbon_InsertTplDangNQ(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Nghi_quyet.docx"); }
        public void Ribbon_InsertTplDangQD(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Quyet_dinh.docx"); }
        public void Ribbon_InsertTplDangCT(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Chi_thi.docx"); }
        public void Ribbon_InsertTplDangKL(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Ket_luan.docx"); }
        public void Ribbon_InsertTplDangQDi(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Quy_dinh.docx"); }
        public void Ribbon_InsertTplDangCTr(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Chuong_trinh.docx"); }
        public void Ribbon_InsertTplDangKH(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Ke_hoach.docx"); }
        public void Ribbon_InsertTplDangBC(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Bao_cao.docx"); }
        public void Ribbon_InsertTplDangTB(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Thong_bao.docx"); }
        public void Ribbon_InsertTplDangTTr(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_To_trinh.docx"); }
        public void Ribbon_InsertTplDangTT(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Thong_tri.docx"); }
        public void Ribbon_InsertTplDangCV(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Cong_van.docx"); }
        public void Ribbon_InsertTplDangBB(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Bien_ban.docx"); }
        public void Ribbon_InsertTplDangGM(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Giay_moi.docx"); }
        public void Ribbon_InsertTplDangGGT(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Giay_gioi_thieu.docx"); }
        public void Ribbon_InsertTplDangPhuLuc(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Phu_luc.docx"); }
        public void Ribbon_InsertTplDangBanSao(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Ban_sao.docx"); }
        public void Ribbon_InsertTplChiBoNQ(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Chi_bo_Nghi_quyet.docx"); }
        public void Ribbon_InsertTplChiBoBC(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Chi_bo_Bao_cao.docx"); }
        public void Ribbon_InsertTplChiBoKH(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Chi_bo_Ke_hoach.docx"); }
        public void Ribbon_InsertTplChiBoBB(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Chi_bo_Bien_ban_sinh_hoat.docx"); }
        public void Ribbon_InsertTplChiBoCV(IRibbonControl control) { OpenTemplateHelper("Mau_Dang_Chi_bo_Cong_van.docx"); }
        public void Ribbon_InsertTplVBHN(IRibbonControl control) { OpenTemplateHelper("Mau_Van_ban_hop_nhat_VBHN.docx"); }
        public void Ribbon_InsertTplGiaoAn5512(IRibbonControl control) { OpenTemplateHelper("Mau_Giao_an_KHBD_5512.docx"); }
        public void Ribbon_InsertTplDonNghiPhep(IRibbonControl control) { OpenTemplateHelper("Mau_Don_xin_nghi_phep.docx"); }
        public void Ribbon_InsertTplDonDeNghi(IRibbonControl control) { OpenTemplateHelper("Mau_Don_de_nghi.docx"); }
        public void Ribbon_InsertTplDonKhieuNai(IRibbonControl control) { OpenTemplateHelper("Mau_Don_khieu_nai.docx"); }
        public void Ribbon_InsertTplDonKienNghi(IRibbonControl control) { OpenTemplateHelper("Mau_Don_kien_nghi_phan_anh.docx"); }
        public void Ribbon_InsertTplDonToCao(IRibbonControl control) { OpenTemplateHelper("Mau_Don_to_cao.docx"); }
        public void Ribbon_InsertTplBanTuongTrinh(IRibbonControl control) { OpenTemplateHelper("Mau_Ban_tuong_trinh.docx"); }
        public void Ribbon_InsertTplBanCamKet(IRibbonControl control) { OpenTemplateHelper("Mau_Ban_cam_ket.docx"); }
        public void Ribbon_InsertTplGiayUyQuyenCaNhan(IRibbonControl control) { OpenTemplateHelper("Mau_Giay_uy_quyen_ca_nhan.docx"); }
        public void Ribbon_InsertTplDonXinThoiViec(IRibbonControl control) { OpenTemplateHelper("Mau_Don_xin_thoi_viec.docx"); }
        public void Ribbon_InsertTplDonTuChung(IRibbonControl control) { OpenTemplateHelper("Mau_Don_tu_chung.docx"); }

        // ================= HIDDEN RIBBON BUTTONS =================

        public void Ribbon_OpenPersonalize(IRibbonControl control)
        {
            // The ribbon entry for the personalization dialog. EnsureTaskPane hands the task pane
            // this same method as a callback.
            ShowPersonalizationDialog();
        }

        public void Ribbon_ShowMelleRixInfo(IRibbonControl control)
        {
            // The ribbon entry for the license dialog. EnsureTaskPane also hands this method to
            // the task pane.
            ShowLicenseDialog();
        }

        /// <summary>
        /// Compares the installed version with a server manifest. When the server's version is
        /// newer, it starts an updater with the manifest's download address and checksum. Nothing
        /// is downloaded in this method, and an unverified response ends the flow with a warning.
        /// </summary>
        public void Ribbon_CheckUpdate(IRibbonControl control)
        {
            // The assembly's file version is preferred. If it does not parse, the assembly version
            // is used instead. The display text keeps three parts, so a four-part version shows
            // only its first three.
            string installedVersionText = System.Diagnostics.FileVersionInfo
                .GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location)
                .FileVersion;
            if (!System.Version.TryParse(installedVersionText, out System.Version? installedVersion))
            {
                installedVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
            string installedDisplay = installedVersion == null ? "Không xác định" : installedVersion.ToString(3);

            try
            {
                MelleRix.License.Client.BrivinexClient client = new MelleRix.License.Client.BrivinexClient();
                System.Collections.Generic.Dictionary<string, object> response = client.CheckVersion();

                // Only a manifest that passes verification is used, and the verifier's error text
                // is shown to the user.
                if (!UpdateManifestVerifier.TryVerify(response, out UpdateManifest? manifest, out string? error))
                {
                    ShowModernWarning("Không thể xác thực thông tin cập nhật từ máy chủ: " + error, "V-Format " + installedDisplay + " - Kiểm Tra Cập Nhật");
                    return;
                }

                // An equal or older server version ends the flow with an up-to-date message.
                if (manifest!.Version <= installedVersion)
                {
                    ShowModernInfo(
                        string.Format(
                            "Bạn đang dùng phiên bản mới nhất ({0}). Không cần tải hoặc cập nhật lại.",
                            manifest.VersionText
                        ),
                        "V-Format " + manifest.VersionText + " - Đã Mới Nhất"
                    );
                    return;
                }

                // The updater is looked for next to this assembly first, then in the host
                // process's base directory.
                string? myDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string updaterPath = System.IO.Path.Combine(myDir ?? "", "MelleRix.Updater.exe");

                if (!System.IO.File.Exists(updaterPath))
                {
                    updaterPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MelleRix.Updater.exe");
                }

                if (System.IO.File.Exists(updaterPath))
                {
                    int currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;
                    // The temporary copy is started, not the original file. The arguments carry
                    // this process id, the add-in folder as the target, the download address, the
                    // expected SHA-256 hash, and a flag asking for Word to be restarted.
                    string temporaryUpdaterPath = UpdaterLauncher.PrepareTemporaryCopy(updaterPath);
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = temporaryUpdaterPath,
                        Arguments = string.Format(
                            "--pid {0} --target \"{1}\" --url \"{2}\" --sha256 \"{3}\" --restart-word",
                            currentPid,
                            myDir,
                            manifest.UpdateUrl,
                            manifest.Sha256
                        ),
                        UseShellExecute = true
                    };
                    // Shell execution starts the updater as a separate process, and this call
                    // returns at once without waiting for it.
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    // When no updater is found, the user is warned and nothing is started.
                    ShowModernWarning("Không tìm thấy trình cập nhật MelleRix.Updater.exe. Vui lòng tải bộ cài mới nhất từ Brivinex.example.", "V-Format " + installedDisplay + " - Kiểm Tra Cập Nhật");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Ribbon_CheckUpdate Error: " + ex.Message);
                ShowModernError("Không thể kiểm tra cập nhật: " + ex.Message, "V-Format " + installedDisplay);
            }
        }

        // ================= PERSONALIZATION DIALOG =================

        public void ShowPersonalizationDialog()
        {
            // Opens a modal dialog. Its owner is Word's main window when the process has one, and
            // failures are shown as an error message.
            try
            {
                EnsureWpfApplication();
                MelleRix.UI.Personalization.PersonalizationDialog dialog = new MelleRix.UI.Personalization.PersonalizationDialog();
                System.IntPtr parentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (parentHandle != System.IntPtr.Zero)
                {
                    var win32 = new System.Windows.Interop.WindowInteropHelper(dialog);
                    win32.Owner = parentHandle;
                }
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowModernError("Không thể mở hộp thoại Cá nhân hóa: " + ex.Message);
            }
        }

        // ================= LICENSE DIALOG =================

        public void ShowLicenseDialog()
        {
            try
            {
                EnsureWpfApplication();
                MelleRix.UI.License.LicenseDialog dialog = new MelleRix.UI.License.LicenseDialog();
                System.IntPtr parentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (parentHandle != System.IntPtr.Zero)
                {
                    var win32 = new System.Windows.Interop.WindowInteropHelper(dialog);
                    win32.Owner = parentHandle;
                }
                dialog.ShowDialog();

                // After the dialog closes, the task pane reads the license state again, so an
                // activation done in the dialog shows there at once.
                if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
                {
                    _taskPaneControl.ViewModel.RefreshLicenseStatus();
                }
            }
            catch (Exception ex)
            {
                ShowModernError("Không thể mở hộp thoại Bản quyền: " + ex.Message);
            }
        }

        // ================= COM REGISTRATION =================

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // Runs when the assembly is registered for COM and registers the add-in for the
            // current user, using this assembly's path.
            MelleRix.Addin.Registration.AddinRegistrar.RegisterPerUser(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // Reverses the per-user registration when the assembly is unregistered from COM.
            MelleRix.Addin.Registration.AddinRegistrar.UnregisterPerUser();
        }

        // ================= HELPER METHODS =================

        private nint GetWordHwnd()
        {
            // Returns the main window handle of the current process, which becomes the owner of
            // modal dialogs, or zero when the handle cannot be read.
            try
            {
                return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
                return System.IntPtr.Zero;
            }
        }

        private void ShowModernInfo(string message, string title = "V-Format 2.0.4")
        {
            // Every message helper returns at once under SuppressDialogs, so batch runs do not
            // stop on a dialog.
            if (SuppressDialogs) return;
            EnsureWpfApplication();
            MelleRix.UI.Common.ModernMessageDialog.ShowInfo(message, title, GetWordHwnd());
        }

        private void ShowModernSuccess(string message, string title = "V-Format 2.0.4")
        {
            if (SuppressDialogs) return;
            EnsureWpfApplication();
            MelleRix.UI.Common.ModernMessageDialog.ShowSuccess(message, title, GetWordHwnd());
        }

        private void ShowModernWarning(string message, string title = "V-Format 2.0.4")
        {
            if (SuppressDialogs) return;
            EnsureWpfApplication();
            MelleRix.UI.Common.ModernMessageDialog.ShowWarning(message, title, GetWordHwnd());
        }

        private void ShowModernError(string message, string title = "V-Format 2.0.4")
        {
            if (SuppressDialogs) return;
            EnsureWpfApplication();
            MelleRix.UI.Common.ModernMessageDialog.ShowError(message, title, GetWordHwnd());
        }

        private bool ShowModernConfirm(string message, string title = "V-Format 2.0.4", string okText = "Đồng ý", string cancelText = "Hủy Bỏ")
        {
            // Under suppression a confirmation counts as accepted, so batch runs take the
            // confirmed path.
            if (SuppressDialogs) return true;
            EnsureWpfApplication();
            return MelleRix.UI.Common.ModernMessageDialog.ShowConfirm(message, title, okText, cancelText, GetWordHwnd());
        }

        /// <summary>
        /// Returns true when the license is active. Otherwise, unless dialogs are suppressed, it
        /// warns, opens the license dialog, and checks again, so an activation made in that dialog
        /// lets the current action continue. With dialogs suppressed, the second check simply
        /// repeats the first.
        /// </summary>
        private bool EnsureLicenseActive()
        {
            string? error = string.Empty;
            if (_licenseManager != null && _licenseManager.IsLicenseActive(out error))
            {
                return true;
            }

            if (!SuppressDialogs)
            {
                ShowModernWarning("Vui lòng kích hoạt bản quyền V-Format để sử dụng tính năng này!", "V-Format 2.0.4 - Yêu Cầu Bản Quyền");
                ShowLicenseDialog();
            }
            return _licenseManager != null && _licenseManager.IsLicenseActive(out error);
        }

        /// <summary>
        /// Supplies the active document for an action. When no host object is held yet, it attaches
        /// to a running Word instance and keeps that object in _wordApp for later calls. It returns
        /// false with a message when no document is open, and false without a message when reading
        /// ActiveDocument fails.
        /// </summary>
        private bool EnsureActiveDocument(out Document? doc)
        {
            doc = null;

            if (_wordApp == null)
            {
                try
                {
                    // GetActiveObject returns the Word instance registered as running. When none
                    // is registered it throws, and _wordApp stays null.
                    _wordApp = (Application)Marshal.GetActiveObject("Word.Application");
                }
                catch { }
            }

            // Documents.Count is read only after the null check, so a missing Word object goes
            // straight to the message.
            if (_wordApp == null || _wordApp.Documents.Count == 0)
            {
                ShowModernInfo("Vui lòng mở một tài liệu Word trước khi thực hiện thao tác.");
                return false;
            }

            try
            {
                doc = _wordApp.ActiveDocument;
            }
            catch
            {
                doc = null;
            }

            return doc != null;
        }
    }
}
