using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.SpellCheck;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.Enums;
using MelleRix.WordEngine.SpellCheck;
using MelleRix.UI.Common;
using MelleRix.UI.Theme;
using Application = Microsoft.Office.Interop.Word.Application;
using Window = System.Windows.Window;

namespace MelleRix.UI.SpellCheck
{
    /// <summary>
    /// Holds one row of a replacement preview: the paragraph number, the word and its replacement,
    /// with the text before and after the change.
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
    /// Cửa sổ kiểm tra chính tả MelleRix.
    /// </summary>
    public partial class SpellCheckWindow : Window
    {
        private readonly Application _app;
        private readonly Document _doc;
        private WordSpellCheckController _controller;
        private List<SpellIssueViewModel> _allViewModels;
        private SpellCheckProfile _initialProfile;
        private readonly DispatcherTimer _scanTimer;
        private int _nextParagraph;
        private int _paragraphCount;
        private SpellCheckProfile _scanProfile;
        private SpellCheckService _sharedSpellService;
        private bool _selectingInitialProfile;
        private CancellationTokenSource _scanCancellation;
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
        /// Only Military and Party have their own rule packs; every other pack, including ones
        /// added later, maps to the administrative profile.
        /// </summary>
        public static SpellCheckProfile MapRulePackToProfile(RulePackType rulePack)
        {
            switch (rulePack)
            {
                case RulePackType.Military: return SpellCheckProfile.Military;
                case RulePackType.Party: return SpellCheckProfile.Party;
                default: return SpellCheckProfile.Administrative;
            }
        }

        private void SpellCheckWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting the initial profile raises SelectionChanged; the flag keeps that from
            // starting a scan, because the first scan runs once the window content has rendered.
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
            // Unsubscribing makes the automatic first scan run only once, even if ContentRendered
            // is raised again.
            ContentRendered -= SpellCheckWindow_ContentRendered;
            RunScan();
        }

        private void SpellCheckWindow_Closed(object sender, EventArgs e)
        {
            CancelScan(false);
        }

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

            // Items whose Tag matches no entry leave the current selection unchanged.
            foreach (object entry in cboProfile.Items)
            {
                if (entry is ComboBoxItem item && (string)item.Tag == tag)
                {
                    cboProfile.SelectedItem = item;
                    return;
                }
            }
        }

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
            // Any unknown or missing tag, and a combo box with no selection, falls back to the
            // administrative profile.
            return SpellCheckProfile.Administrative;
        }

        private void FailScan(string message)
        {
            // Cancelling before clearing stops a pending tick from refilling the list after the
            // failure. The counters and filter labels are not refreshed here, so they keep the
            // last values until the next scan.
            CancelScan(false);
            _allViewModels.Clear();
            // _nextParagraph still holds the paragraph that was being scanned when the failure was
            // reported.
            lblFooterStatus.Text = $"Không thể quét đoạn {_nextParagraph}: {message}. Kết quả chưa đầy đủ; hãy thử quét lại.";
        }

        private void CancelScan(bool showStatus)
        {
            // Bumping the generation before stopping anything lets scan ticks already queued see a
            // stale generation and drop their work, so a cancelled or replaced scan cannot add
            // results afterwards.
            _scanGeneration++;
            _scanTimer.Stop();
            if (_scanCancellation != null)
            {
                // The token source is cancelled but not disposed or cleared here; a later scan is
                // expected to replace it with a new one.
                _scanCancellation.Cancel();
            }
            // Null checks guard the calls from the Closed handler and from construction paths
            // where the named controls may not exist yet.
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
                // Foreign-term notes count toward the total but are left out of every category
                // count. In ApplyFilter only the spelling filter excludes them explicitly, so a
                // note whose type is another category would still show under that category's
                // filter.
                if (_allViewModels[i].IsForeignTermNote)
                {
                    foreignCount++;
                    continue;
                }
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
                    case SpellCheckIssueType.StyleVariant:
                    // Punctuation issues are counted and filtered together with style variants
                    // under the "Từ ngữ" label.
                    case SpellCheckIssueType.Punctuation:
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

            // Filtering comes after the counters are set and before the status text is written, so
            // the list and the labels always reflect the same _allViewModels.
            ApplyFilter();

            lblFooterStatus.Text = foreignCount > 0
                ? $"Đã quét xong: {total} mục ({spellingCount} chính tả, {capCount} viết hoa, {abbrCount} viết tắt, {variantCount} từ ngữ; {foreignCount} thuật ngữ nước ngoài chỉ để tham khảo)."
                : $"Đã quét xong: Phát hiện {total} vấn đề ({spellingCount} lỗi chính tả, {capCount} viết hoa, {abbrCount} viết tắt, {variantCount} từ ngữ).";
        }

        private void ApplyFilter()
        {
            List<SpellIssueViewModel> filtered = new List<SpellIssueViewModel>();
            for (int i = 0; i < _allViewModels.Count; i++)
            {
                SpellIssueViewModel vm = _allViewModels[i];
                if (radFilterSpelling.IsChecked == true && (vm.Issue.Type != SpellCheckIssueType.Spelling || vm.IsForeignTermNote)) continue;
                if (radFilterCap.IsChecked == true && vm.Issue.Type != SpellCheckIssueType.Capitalization) continue;
                if (radFilterAbbr.IsChecked == true && vm.Issue.Type != SpellCheckIssueType.Abbreviation) continue;
                if (radFilterVariant.IsChecked == true && vm.Issue.Type != SpellCheckIssueType.StyleVariant && vm.Issue.Type != SpellCheckIssueType.Punctuation) continue;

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
                // Reselecting index 0 after every rebuild moves the detail panel back to the first
                // issue; the ignore handler overrides this afterwards.
                lstIssues.SelectedIndex = 0;
            }
        }


        private void BtnIgnore_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstIssues.SelectedItem is SpellIssueViewModel vm)) return;

            // The index is read before the list is rebuilt, so the next issue takes the same
            // position. For example, ignoring item 3 of 5 selects the new item 3, and ignoring the
            // last of 5 selects the new last item, index 3.
            int curIdx = lstIssues.SelectedIndex;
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
            int count = _controller.IgnoreAllIssues();
            // The list is cleared locally rather than rebuilt from the controller; the count shown
            // comes from the controller's return value.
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

            // Every issue with the same text is removed, ignoring case, because the dictionary
            // entry covers all of them. The list is not touched when saving fails.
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
            // IsLoaded is false while XAML applies SelectedIndex="0", so that initial selection
            // never starts a scan.
            if (IsLoaded && !_selectingInitialProfile)
            {
                RunScan(); // Tự động quét lại khi đổi bộ tiêu chuẩn
            }
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            if (IsLoaded)
            {
                ApplyFilter();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
