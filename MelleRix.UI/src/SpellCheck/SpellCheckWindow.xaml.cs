/*
 * Runs a spell check over a Word document in a WPF window and lets the user act on each reported
 * issue. A scan is split into timer ticks: each tick snapshots up to ScanBatchSize paragraphs from
 * Word on the UI thread, analyzes them on a pool thread, and marshals the results back to the UI
 * thread. There they are added both to the controller and to the window's unfiltered view-model
 * list. A generation counter and a cancellation source, shared by every scan step, let an
 * in-flight batch from a cancelled or replaced scan be dropped. Replace, ignore and dictionary
 * actions go through the controller first, then prune the window's list and redisplay it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.SpellCheck;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.Enums;
using MelleRix.WordEngine.SpellCheck;
using MelleRix.UI.Common;
using Application = Microsoft.Office.Interop.Word.Application;
using Window = System.Windows.Window;

namespace MelleRix.UI.SpellCheck
{
    /// <summary>
    /// Data for one row of the replacement preview dialog. Before and After come from the
    /// controller's replacement preview, and Paragraph is the issue's paragraph index.
    /// </summary>
    public sealed class ReplacementPreviewItem
    {
        public int Paragraph { get; set; }
        public string Original { get; set; }
        public string Replacement { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
    }

    /// <summary>
    /// One row of the issue list: the issue with the paragraph it was found in.
    /// </summary>
    public sealed class SpellIssueViewModel
    {
        public SpellIssueViewModel(WordSpellIssueContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Set only by the constructor, so a view model keeps pointing at the same issue context
        /// for its lifetime.
        /// </summary>
        public WordSpellIssueContext Context { get; private set; }

        /// <summary>
        /// Reads through to the context on every access, so the view model holds no copy of the
        /// issue's fields.
        /// </summary>
        public SpellCheckIssue Issue => Context.Issue;

        /// <summary>
        /// Spelling issues at Info severity are foreign terms or undefined symbols, which the
        /// service reports for reference only and without suggestions.
        /// </summary>
        public bool IsForeignTermNote =>
            Issue.Type == SpellCheckIssueType.Spelling && Issue.Severity == SpellCheckSeverity.Info;
    }

    /// <summary>
    /// Cửa sổ kiểm tra chính tả MelleRix.
    /// </summary>
    public partial class SpellCheckWindow : Window
    {
        /// <summary>
        /// Passed to the controller at construction. The parameterless constructor chain passes
        /// null here and for the document.
        /// </summary>
        private readonly Application _app;
        private readonly Document _doc;
        /// <summary>
        /// Owns the scan state, issue tracking, highlighting and document edits; this window only
        /// drives it and mirrors its issues in _allViewModels.
        /// </summary>
        private WordSpellCheckController _controller;
        /// <summary>
        /// Every issue found by the current scan, whichever filter is active; the issue list only
        /// ever shows a filtered copy built by ApplyFilter.
        /// </summary>
        private List<SpellIssueViewModel> _allViewModels;
        private SpellCheckProfile _initialProfile;
        /// <summary>
        /// Drives the batched scan. It is stopped while a batch is being analyzed and restarted
        /// only when that batch's results are handled.
        /// </summary>
        private readonly DispatcherTimer _scanTimer;
        /// <summary>
        /// One-based index of the next paragraph to capture. After a failure it holds the paragraph
        /// reported in the footer message.
        /// </summary>
        private int _nextParagraph;
        private int _paragraphCount;
        /// <summary>
        /// Profile captured when the scan starts, so every batch of one scan is analyzed with the
        /// same profile.
        /// </summary>
        private SpellCheckProfile _scanProfile;
        private SpellCheckService _sharedSpellService;
        /// <summary>
        /// True only while the Loaded handler selects the initial profile, so that selection does
        /// not trigger a scan of its own.
        /// </summary>
        private bool _selectingInitialProfile;
        private CancellationTokenSource _scanCancellation;
        /// <summary>
        /// Bumped by every CancelScan call. A batch remembers the value it started with, and its
        /// results are ignored if the value has moved on since.
        /// </summary>
        private int _scanGeneration;

        public SpellCheckWindow()
            : this(null, null, SpellCheckProfile.Administrative)
        {
        }

        public SpellCheckWindow(Application app, Document doc)
            : this(app, doc, SpellCheckProfile.Administrative)
        {
        }

        public SpellCheckWindow(Application app, Document doc, RulePackType rulePack)
            : this(app, doc, MapRulePackToProfile(rulePack))
        {
        }

        /// <summary>
        /// The first scan starts once the window has rendered; each timer tick reads a batch of
        /// paragraphs from Word on the UI thread and checks them on a pool thread.
        /// </summary>
        public SpellCheckWindow(Application app, Document doc, SpellCheckProfile profile)
        {
            InitializeComponent();
            _app = app;
            _doc = doc;
            _initialProfile = profile;
            _sharedSpellService = SpellCheckService.Instance;
            _controller = new WordSpellCheckController(_app, _sharedSpellService);
            _allViewModels = new List<SpellIssueViewModel>();
            // Background priority lets ticks run only after input and rendering work is done,
            // which keeps the window responsive; the 1 ms interval makes batches follow each other
            // almost at once.
            _scanTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1) };
            _scanTimer.Tick += ScanTimer_Tick;
            // Choosing a suggestion copies it into the replacement box, which is the text the
            // Replace button uses.
            lstSuggestions.SelectionChanged += (s, e) =>
            {
                if (lstSuggestions.SelectedItem is string text) txtCustomReplacement.Text = text;
            };
            Closed += SpellCheckWindow_Closed;
        }

        /// <summary>
        /// Only two rule packs have a dedicated profile; every other value, including any added
        /// later, falls back to Administrative.
        /// </summary>
        public static SpellCheckProfile MapRulePackToProfile(RulePackType rulePack)
        {
            switch (rulePack)
            {
                case RulePackType.TT68_2023_BQP: return SpellCheckProfile.Military;
                case RulePackType.HD05_VPTW: return SpellCheckProfile.Party;
                default: return SpellCheckProfile.Administrative;
            }
        }

        private void SpellCheckWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting the item raises CboProfile_SelectionChanged while IsLoaded is already
            // true, so the flag is what keeps that handler from starting a scan here.
            _selectingInitialProfile = true;
            try
            {
                SelectProfileItem(_initialProfile);
            }
            finally
            {
                _selectingInitialProfile = false;
            }
        }

        private void SpellCheckWindow_ContentRendered(object sender, EventArgs e)
        {
            // Unsubscribing makes the automatic scan run only on the first render; later scans
            // come from Rescan or a profile change.
            ContentRendered -= SpellCheckWindow_ContentRendered;
            RunScan();
        }

        private void SpellCheckWindow_Closed(object sender, EventArgs e)
        {
            // Stops the timer and bumps the generation, so a batch still on the pool thread cannot
            // update this window after it has closed.
            CancelScan(false);
        }

        /// <summary>
        /// Finds the combo item whose Tag matches the profile's name. If no item matches, the
        /// current selection is left unchanged.
        /// </summary>
        private void SelectProfileItem(SpellCheckProfile profile)
        {
            if (cboProfile == null)
                return;

            string tag;
            switch (profile)
            {
                case SpellCheckProfile.Military: tag = "Military"; break;
                case SpellCheckProfile.Party: tag = "Party"; break;
                case SpellCheckProfile.LegalNormative: tag = "LegalNormative"; break;
                case SpellCheckProfile.EducationOrthography: tag = "EducationOrthography"; break;
                default: tag = "Administrative"; break;
            }

            foreach (object entry in cboProfile.Items)
            {
                if (entry is ComboBoxItem item && (string)item.Tag == tag)
                {
                    cboProfile.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Inverse of SelectProfileItem. No selection, a non-string tag or an unknown tag all give
        /// Administrative.
        /// </summary>
        private SpellCheckProfile GetCurrentProfile()
        {
            if (cboProfile != null && cboProfile.SelectedItem is ComboBoxItem item)
            {
                string tag = item.Tag as string;
                if (tag == "Military") return SpellCheckProfile.Military;
                if (tag == "Party") return SpellCheckProfile.Party;
                if (tag == "LegalNormative") return SpellCheckProfile.LegalNormative;
                if (tag == "EducationOrthography") return SpellCheckProfile.EducationOrthography;
            }
            return SpellCheckProfile.Administrative;
        }

        private void FailScan(string message)
        {
            // Cancelling before clearing stops a pending tick from refilling the list after the
            // failure. The counters, filter labels and list are refreshed to match the cleared
            // results before the failure status is written.
            CancelScan(false);
            _allViewModels.Clear();
            UpdateCountersAndList();
            // Callers set _nextParagraph to the paragraph that failed before calling this, so the
            // message names that paragraph; a failure in BeginScan reports paragraph 1.
            lblFooterStatus.Text = $"Không thể quét đoạn {_nextParagraph}: {message}. Kết quả chưa đầy đủ; hãy thử quét lại.";
        }

        private void CancelScan(bool showStatus)
        {
            // Bumping the generation first invalidates any batch already queued to ScanBatchDone,
            // even one whose task finished before the token was cancelled.
            _scanGeneration++;
            _scanTimer.Stop();
            if (_scanCancellation != null)
            {
                _scanCancellation.Cancel();
            }
            // The null checks allow this to run when those controls do not exist, as at the start
            // of RunScan or on close.
            if (barScanProgress != null)
            {
                barScanProgress.Visibility = Visibility.Collapsed;
            }
            if (btnCancelScan != null)
            {
                btnCancelScan.Visibility = Visibility.Collapsed;
            }
            if (showStatus && lblFooterStatus != null)
            {
                lblFooterStatus.Text = "Đã hủy quét. Tài liệu chưa bị thay đổi.";
            }
        }

        private void BtnCancelScan_Click(object sender, RoutedEventArgs e)
        {
            CancelScan(true);
        }

        /// <summary>
        /// Maximum number of paragraphs captured from Word in one tick, which bounds how long a
        /// tick can block the UI thread.
        /// </summary>
        private const int ScanBatchSize = 20;

        /// <summary>
        /// Starts a new scan with the selected profile; a scan already running is cancelled first,
        /// so its pending results are dropped.
        /// </summary>
        private void RunScan()
        {
            CancelScan(false);
            // A fresh source per scan. The previous one was cancelled just above, so its token
            // only affects tasks of the old scan.
            _scanCancellation = new CancellationTokenSource();
            _scanProfile = GetCurrentProfile();
            _allViewModels.Clear();
            // Results are not shown while scanning; the list stays empty until the last batch
            // calls UpdateCountersAndList.
            lstIssues.ItemsSource = null;
            pnlNoIssues.Visibility = Visibility.Collapsed;
            pnlDetail.Visibility = Visibility.Collapsed;
            _nextParagraph = 1;
            try
            {
                // BeginScan returns the paragraph count, which becomes the upper bound for capture
                // and the progress bar maximum.
                _paragraphCount = _controller.BeginScan(_doc);
            }
            catch (Exception ex)
            {
                FailScan(ex.Message);
                return;
            }

            if (_paragraphCount == 0)
            {
                // An empty document skips the timer; the refresh shows zero counts and the
                // no-issues panel.
                UpdateCountersAndList();
                return;
            }

            barScanProgress.Minimum = 0;
            barScanProgress.Maximum = _paragraphCount;
            barScanProgress.Value = 0;
            barScanProgress.Visibility = Visibility.Visible;
            btnCancelScan.Visibility = Visibility.Visible;
            lblFooterStatus.Text = $"Đang quét {_paragraphCount} đoạn văn...";
            _scanTimer.Start();
        }

        /// <summary>
        /// Word's objects are read here, on the UI thread; only the text snapshots go to the pool
        /// thread. The timer stays stopped until the batch's results are back.
        /// </summary>
        private void ScanTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first ensures a second tick cannot start a batch that overlaps this one.
            _scanTimer.Stop();
            // Generation, profile and token are copied now so the batch stays bound to the scan
            // that started it, even if a new scan begins meanwhile.
            int generation = _scanGeneration;
            SpellCheckProfile profile = _scanProfile;
            CancellationToken token = _scanCancellation.Token;
            var snapshots = new List<SpellParagraphSnapshot>();
            int index = _nextParagraph;
            try
            {
                // The batch ends at the last paragraph or after ScanBatchSize snapshots. With 45
                // paragraphs this gives batches 1–20, 21–40 and 41–45.
                for (; index <= _paragraphCount && snapshots.Count < ScanBatchSize; index++)
                {
                    snapshots.Add(_controller.CaptureParagraph(_doc, index));
                }
            }
            catch (Exception ex)
            {
                // The loop has not incremented index when CaptureParagraph throws, so index is the
                // paragraph that failed.
                _nextParagraph = index;
                FailScan(ex.Message);
                return;
            }

            // Updated on the pool thread to the paragraph being analyzed. It is read when the
            // continuation runs, after the task has ended, so a fault reports the paragraph whose
            // analysis threw.
            int current = _nextParagraph;
            // If the token is cancelled before the task starts, the task ends as Canceled without
            // running, and ScanBatchDone drops it.
            Task.Factory.StartNew(() =>
                {
                    var found = new List<WordSpellIssueContext>();
                    foreach (SpellParagraphSnapshot snapshot in snapshots)
                    {
                        current = snapshot.ParagraphIndex;
                        found.AddRange(_controller.AnalyzeSnapshot(snapshot, profile, token));
                    }
                    return found;
                }, token, TaskCreationOptions.None, TaskScheduler.Default)
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => ScanBatchDone(t, generation, current, snapshots.Count))),
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Results of a cancelled or replaced scan (a stale generation) are dropped.
        /// </summary>
        private void ScanBatchDone(Task<List<WordSpellIssueContext>> task, int generation, int paragraph, int count)
        {
            // Checking the generation before anything else keeps results of an old scan out of the
            // list and the controller.
            if (generation != _scanGeneration || task.IsCanceled)
                return;
            if (task.IsFaulted)
            {
                Exception ex = task.Exception.GetBaseException();
                // A cancellation surfacing as a fault is treated like a cancelled task, with no
                // error shown.
                if (ex is OperationCanceledException) return;
                _nextParagraph = paragraph;
                FailScan(ex.Message);
                return;
            }

            _controller.AddIssues(task.Result);
            foreach (WordSpellIssueContext context in task.Result)
            {
                _allViewModels.Add(new SpellIssueViewModel(context));
            }
            _nextParagraph += count;
            // _nextParagraph is one past the last done paragraph, so this is the count done: after
            // the second batch of 45 it is 41, and the bar shows 40.
            barScanProgress.Value = _nextParagraph - 1;
            // Still paragraphs left: restarting the timer schedules the next batch. Otherwise the
            // scan is finished and the results are shown.
            if (_nextParagraph <= _paragraphCount)
            {
                lblFooterStatus.Text = $"Đang quét đoạn {_nextParagraph}/{_paragraphCount}...";
                _scanTimer.Start();
                return;
            }

            barScanProgress.Visibility = Visibility.Collapsed;
            btnCancelScan.Visibility = Visibility.Collapsed;
            UpdateCountersAndList();
        }

        /// <summary>
        /// Recounts from _allViewModels on every call, so the labels always match the full list
        /// whatever filter is active.
        /// </summary>
        private void UpdateCountersAndList()
        {
            int spellingCount = 0;
            int capCount = 0;
            int abbrCount = 0;
            int variantCount = 0;
            int foreignCount = 0;

            for (int i = 0; i < _allViewModels.Count; i++)
            {
                SpellCheckIssue issue = _allViewModels[i].Issue;
                // Foreign-term notes are counted apart, so they never raise the spelling count.
                if (_allViewModels[i].IsForeignTermNote)
                {
                    foreignCount++;
                    continue;
                }
                // Types without a case here, such as Consistency, add to no category but still to
                // the total. Three spelling errors plus one consistency issue show total 4 but
                // spelling 3.
                switch (issue.Type)
                {
                    case SpellCheckIssueType.Spelling:
                        spellingCount++;
                        break;
                    case SpellCheckIssueType.Capitalization:
                        capCount++;
                        break;
                    case SpellCheckIssueType.Abbreviation:
                        abbrCount++;
                        break;
                    case SpellCheckIssueType.Variant:
                    // Repetition issues are counted and filtered together with style variants
                    // under the "Từ ngữ" label.
                    case SpellCheckIssueType.Repetition:
                        variantCount++;
                        break;
                }
            }

            int total = _allViewModels.Count;

            // MelleRix UI: Hiển thị các chỉ số đơn lẻ
            radFilterAll.Content = $"Tất cả ({total})";
            radFilterSpelling.Content = $"Chính tả: {spellingCount}";
            radFilterCap.Content = $"Viết hoa: {capCount}";
            radFilterAbbr.Content = $"Viết tắt: {abbrCount}";
            radFilterVariant.Content = $"Từ ngữ: {variantCount}";

            ApplyFilter();

            // The footer message has a different wording when foreign-term notes are present, so
            // those notes are reported as reference items.
            lblFooterStatus.Text = foreignCount > 0
                ? $"Đã quét xong: {total} mục ({spellingCount} chính tả, {capCount} viết hoa, {abbrCount} viết tắt, {variantCount} từ ngữ; {foreignCount} thuật ngữ nước ngoài chỉ để tham khảo)."
                : $"Đã quét xong: Phát hiện {total} vấn đề ({spellingCount} lỗi chính tả, {capCount} viết hoa, {abbrCount} viết tắt, {variantCount} từ ngữ).";
        }

        /// <summary>
        /// With the All filter checked none of the four conditions apply, so every view model
        /// passes.
        /// </summary>
        private void ApplyFilter()
        {
            List<SpellIssueViewModel> filtered = new List<SpellIssueViewModel>();
            for (int i = 0; i < _allViewModels.Count; i++)
            {
                SpellIssueViewModel vm = _allViewModels[i];
                // The spelling filter leaves out foreign-term notes, which are Spelling issues at
                // Info severity.
                if (radFilterSpelling.IsChecked == true && (vm.Issue.Type != SpellCheckIssueType.Spelling || vm.IsForeignTermNote)) continue;
                if (radFilterCap.IsChecked == true && vm.Issue.Type != SpellCheckIssueType.Capitalization) continue;
                if (radFilterAbbr.IsChecked == true && vm.Issue.Type != SpellCheckIssueType.Abbreviation) continue;
                if (radFilterVariant.IsChecked == true && vm.Issue.Type != SpellCheckIssueType.Variant && vm.Issue.Type != SpellCheckIssueType.Repetition) continue;

                filtered.Add(vm);
            }

            lstIssues.ItemsSource = filtered;

            if (filtered.Count == 0)
            {
                pnlNoIssues.Visibility = Visibility.Visible;
                pnlDetail.Visibility = Visibility.Collapsed;
            }
            else
            {
                pnlNoIssues.Visibility = Visibility.Collapsed;
                pnlDetail.Visibility = Visibility.Visible;
                // Selecting the first row raises LstIssues_SelectionChanged, which fills the
                // detail panel and highlights that issue in Word.
                lstIssues.SelectedIndex = 0;
            }
        }


        private void LstIssues_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, for example while ItemsSource is being replaced, leaves the
            // detail panel as it was.
            if (!(lstIssues.SelectedItem is SpellIssueViewModel vm)) return;

            SpellCheckIssue issue = vm.Issue;
            lblIssueTypeBadge.Text = IssueTypeLabel(vm);
            txtOriginalWord.Text = issue.Original;
            txtIssueDescription.Text = issue.Description ?? "";
            txtIssueSource.Text = issue.Source ?? "";
            txtIssueSource.Visibility = string.IsNullOrEmpty(issue.Source) ? Visibility.Collapsed : Visibility.Visible;

            string examples = issue.Examples == null ? "" : string.Join("\n", issue.Examples);
            ShowGuide(boxWhenToUse, txtWhenToUse, issue.WhenToUse);
            ShowGuide(boxWhenNotToUse, txtWhenNotToUse, issue.WhenNotToUse);
            ShowGuide(boxUsageGuide, txtUsageGuide, issue.UsageGuide);
            ShowGuide(boxExamples, txtExamples, examples);
            // The guide panel is shown when the issue has any guide text or at least one example.
            pnlUsageGuide.Visibility = issue.HasUsageGuide || examples.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            lstSuggestions.ItemsSource = issue.Suggestions == null
                ? new List<string>()
                : issue.Suggestions.Select(x => x.Text).ToList();
            // Preloads the replacement box with the first suggestion, which is also what Replace
            // All would use for this issue.
            txtCustomReplacement.Text = issue.FirstSuggestion;

            // Each selection moves the Word highlight to the selected issue's range.
            _controller.HighlightIssue(_doc, vm.Context);
        }

        private static void ShowGuide(System.Windows.Controls.Border box, TextBlock text, string value)
        {
            text.Text = value ?? "";
            // An empty or null guide hides its box, and the text is cleared so no stale text from
            // an earlier issue stays.
            box.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Foreign-term notes are checked before the type, because they are Spelling issues. Every
        /// type without a case, including Variant and Repetition, shows the word-usage label.
        /// </summary>
        private static string IssueTypeLabel(SpellIssueViewModel vm)
        {
            if (vm.IsForeignTermNote) return "Thuật ngữ nước ngoài (tham khảo)";
            switch (vm.Issue.Type)
            {
                case SpellCheckIssueType.Spelling: return "Chính tả";
                case SpellCheckIssueType.Capitalization: return "Viết hoa";
                case SpellCheckIssueType.Abbreviation: return "Viết tắt";
                case SpellCheckIssueType.Consistency: return "Nhất quán";
                default: return "Từ ngữ";
            }
        }

        /// <summary>
        /// Replaces the selected issue with the text in the replacement box, after the user has
        /// confirmed the preview.
        /// </summary>
        private void BtnReplace_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstIssues.SelectedItem is SpellIssueViewModel vm)) return;

            // The text is trimmed, so a box holding only spaces counts as empty.
            string replacement = (txtCustomReplacement.Text ?? "").Trim();
            if (replacement.Length == 0)
            {
                lblFooterStatus.Text = "Hãy chọn một gợi ý hoặc nhập từ thay thế.";
                return;
            }

            string before, after;
            // A false result means the issue's text no longer matches the document. The dialog is
            // never shown, and nothing changes.
            if (!_controller.TryGetReplacementPreview(_doc, vm.Context, replacement, false, out before, out after))
            {
                lblFooterStatus.Text = "Đoạn văn đã thay đổi sau lần quét. Hãy quét lại.";
                return;
            }

            var item = new ReplacementPreviewItem
            {
                Paragraph = vm.Context.ParagraphIndex,
                Original = vm.Issue.Original,
                Replacement = replacement,
                Before = before,
                After = after
            };
            var preview = new ReplacementPreviewWindow(new List<ReplacementPreviewItem> { item }, 0, false) { Owner = this };
            if (preview.ShowDialog() != true) return;

            // Saved before the list refresh, which resets the selection to the first row.
            int curIdx = lstIssues.SelectedIndex;
            if (!_controller.ReplaceIssue(_doc, vm.Context, replacement))
            {
                lblFooterStatus.Text = "Chưa thay được từ này. Hãy quét lại rồi thử lần nữa.";
                return;
            }
            // The view model is removed only after the controller reports success, so a failed
            // replacement keeps the issue listed.
            _allViewModels.Remove(vm);
            UpdateCountersAndList();
            if (lstIssues.Items.Count > 0)
            {
                // Keeps the selection at the same position, so the next issue moves into place.
                // Removing the last of 5 rows (index 4) selects index 3.
                lstIssues.SelectedIndex = Math.Min(curIdx, lstIssues.Items.Count - 1);
            }
            lblFooterStatus.Text = $"Đã thay '{item.Original}' bằng '{replacement}'.";
        }

        /// <summary>
        /// Replaces every issue in the list, filtered out or not, with its own first suggestion.
        /// Issues without a usable suggestion and overlapping ones are left as they are.
        /// </summary>
        private void BtnReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            int skipped;
            // skipped receives the number of issues the plan leaves out. It is shown in the
            // preview dialog and in the final status.
            List<SpellReplacement> plan = _controller.BuildReplacementPlan(out skipped);
            if (plan.Count == 0)
            {
                lblFooterStatus.Text = "Không có lỗi nào có gợi ý để thay tự động.";
                return;
            }

            var items = new List<ReplacementPreviewItem>();
            foreach (SpellReplacement replacement in plan)
            {
                string before, after;
                // Any single stale preview aborts the whole operation before the dialog, so the
                // document is only changed when every planned replacement still matches.
                if (!_controller.TryGetReplacementPreview(_doc, replacement.Context, replacement.Replacement, false, out before, out after))
                {
                    lblFooterStatus.Text = "Tài liệu đã thay đổi sau lần quét. Hãy quét lại.";
                    return;
                }
                items.Add(new ReplacementPreviewItem
                {
                    Paragraph = replacement.Context.ParagraphIndex,
                    Original = replacement.Original,
                    Replacement = replacement.Replacement,
                    Before = before,
                    After = after
                });
            }

            var preview = new ReplacementPreviewWindow(items, skipped, true) { Owner = this };
            if (preview.ShowDialog() != true) return;

            int count = _controller.ReplaceAllIssues(_doc, plan);
            if (count == 0)
            {
                lblFooterStatus.Text = "Chưa thay được. Tài liệu đã thay đổi sau lần quét; hãy quét lại.";
                return;
            }
            // Keeps only the view models whose contexts the controller still lists as active, so
            // the window follows whatever the controller removed.
            _allViewModels.RemoveAll(x => !_controller.ActiveIssues.Contains(x.Context));
            UpdateCountersAndList();
            lblFooterStatus.Text = $"Đã sửa {count} lỗi, giữ nguyên {skipped} lỗi. Có thể hoàn tác bằng Ctrl+Z trong Word.";
        }

        private void BtnIgnore_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstIssues.SelectedItem is SpellIssueViewModel vm)) return;

            int curIdx = lstIssues.SelectedIndex;
            // The controller is updated before the list, so its active issues and the window's
            // list stay in step.
            _controller.IgnoreIssue(vm.Context);
            _allViewModels.Remove(vm);
            UpdateCountersAndList();
            
            // Tự động chọn mục tiếp theo
            if (lstIssues.Items.Count > 0)
            {
                int nextIdx = Math.Min(curIdx, lstIssues.Items.Count - 1);
                lstIssues.SelectedIndex = nextIdx;
            }
        }

        private void BtnIgnoreAll_Click(object sender, RoutedEventArgs e)
        {
            // The count comes from the controller, so it reports issues it tracked, which may
            // include ones hidden by the current filter.
            int count = _controller.IgnoreAllIssues();
            _allViewModels.Clear();
            UpdateCountersAndList();
            lblFooterStatus.Text = $"Đã bỏ qua tất cả {count} lỗi đang báo. Nội dung tài liệu được giữ nguyên.";
        }

        private void BtnAddDictionary_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstIssues.SelectedItem is SpellIssueViewModel vm)) return;

            string token = vm.Issue.Original;
            try
            {
                _controller.AddToDictionary(token);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Chưa lưu được từ vào từ điển. Bạn có thể thử lại.\n" + ex.Message,
                    "Không thể lưu từ điển", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Removes every listed issue with the same text, ignoring case and issue type. If
            // saving failed, the method returned above and the list is left untouched.
            _allViewModels.RemoveAll(x => x.Issue.Original.Equals(token, StringComparison.OrdinalIgnoreCase));
            UpdateCountersAndList();

            MessageBox.Show($"Đã thêm từ '{token}' vào từ điển cơ quan.\nTừ này sẽ không bị báo lỗi trong các lần kiểm tra sau.", "Thêm Vào Từ Điển Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnRescan_Click(object sender, RoutedEventArgs e)
        {
            RunScan();
        }

        private void CboProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs only after the window has loaded and outside the initial selection, so changing
            // the profile during a scan cancels it and starts over.
            if (IsLoaded && !_selectingInitialProfile)
            {
                RunScan(); // Tự động quét lại khi đổi bộ tiêu chuẩn
            }
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events raised before the window has loaded are ignored; the list is filtered
            // anyway when the scan refreshes it.
            if (IsLoaded)
            {
                ApplyFilter();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises Closed, which cancels any running scan.
            Close();
        }
    }
}
