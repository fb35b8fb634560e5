/*
 * Tests the view models behind the page number, margin, personalization, task pane and template
 * library screens. Requests and presets built by the view models are compared field by field.
 * Personalization is saved to and reloaded from a fresh JSON file. The task pane badge is driven
 * by LicenseCheckResult values. The library view model is walked between its category, detail and
 * search states over two user templates imported with a unique tag.
 */
using System;
using System.IO;
using System.Linq;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Templates;
using MelleRix.License.Models;
using MelleRix.UI.Common;
using MelleRix.UI.Personalization;
using MelleRix.UI.TaskPane;
using MelleRix.UI.Templates;
using MelleRix.WordEngine;
using Xunit;

namespace MelleRix.Tests
{
    /// <summary>
    /// The plain C# beneath the WPF screens (no window runs under Mono).
    /// </summary>
    public class UiViewModelTests
    {
        public UiViewModelTests() { TestHome.Ensure(); }

        [Theory]
        [InlineData("from-start", false, 1, 1, true)]
        [InlineData("custom", false, 3, 2, false)]
        [InlineData("two-part", true, 3, 2, false)]
        public void APageNumberRequestFollowsTheChosenMode(string mode, bool twoPart, int fromPage, int startNumber, bool hideFirstPage)
        {
            // Distinct numbers make each field traceable. With neither mode flag set, the request
            // starts from page 1 at number 1 and hides the first page. The custom row expects
            // CustomStartPage 3 and CustomStartNumber 2, and the two-part row expects the same 3
            // and 2.
            var vm = new PageNumberViewModel { CustomStartPage = 3, CustomStartNumber = 2, FrontEndPage = 4, BackStartNumber = 5, NumberStyle = 2, IsBottomRight = true };
            if (mode == "custom") vm.IsCustomStart = true;
            if (mode == "two-part") vm.IsTwoPart = true;

            PageNumberRequest request = vm.ToRequest();

            Assert.Equal(twoPart, request.TwoPart);
            Assert.Equal(fromPage, request.FromPage);
            Assert.Equal(startNumber, request.StartNumber);
            Assert.Equal(hideFirstPage, request.HideFirstPage);
            Assert.Equal(2, request.NumberStyle);
            // NumberStyle, FrontEndPage, BackStartNumber and the position must come through
            // whatever the mode.
            Assert.Equal(4, request.FrontEndPage);
            Assert.Equal(5, request.BackStartNumber);
            Assert.Equal(PageNumberPosition.BottomRight, request.Position);
        }

        [Theory]
        [InlineData(RulePackType.ND30_2020, 20f)]
        [InlineData(RulePackType.HD05_VPTW, 15f)]
        [InlineData(RulePackType.TT68_2023_BQP, 15f)]
        [InlineData(RulePackType.HD29_TWDTN, 20f)]
        [InlineData(RulePackType.CAND_TT26_BCA, 20f)]
        [InlineData(RulePackType.CONGDOAN_QD933_TLD, 20f)]
        public void EachRulePackResetsTheMarginsToItsPreset(RulePackType pack, float rightMm)
        {
            // The pack is chosen first; the top and right margins are then moved off the preset,
            // so the reset has something to undo.
            var vm = new PageMarginViewModel { SelectedRulePack = pack };
            vm.TopMarginMm = 25f;
            vm.RightMarginMm = 35f;

            vm.ResetToStandard();

            Assert.Equal(pack, vm.SelectedRulePack);
            // The order is top, bottom, left, right, header, footer. Across these packs only the
            // right margin differs: 20 mm or 15 mm.
            Assert.Equal(new[] { 20f, 20f, 30f, rightMm, 10f, 10f },
                new[] { vm.TopMarginMm, vm.BottomMarginMm, vm.LeftMarginMm, vm.RightMarginMm, vm.HeaderDistanceMm, vm.FooterDistanceMm });
        }

        [Fact]
        public void TheMarginDialogGivesItsValuesAsALayoutPreset()
        {
            // The initializer assigns in order, so the left margin of 32.5 is set after the pack
            // is chosen. The expected preset keeps it while the other margins are HD05_VPTW's,
            // with the right at 15.
            var vm = new PageMarginViewModel { SelectedRulePack = RulePackType.HD05_VPTW, LeftMarginMm = 32.5f, IsLandscape = true, MirrorMargins = true };

            LayoutPreset layout = vm.ToLayoutPreset();

            Assert.Equal(new[] { 20f, 20f, 32.5f, 15f, 10f, 10f },
                new[] { layout.MarginTopMm, layout.MarginBottomMm, layout.MarginLeftMm, layout.MarginRightMm, layout.HeaderDistanceMm, layout.FooterDistanceMm });
            Assert.Equal(PaperOrientation.Landscape, layout.Orientation);
            // Mirror margins must map to two-sided mirrored printing.
            Assert.Equal(PrintLayoutMode.TwoSidedMirror, layout.PrintLayoutMode);
        }

        [Fact]
        public void PersonalizationIsSavedToItsFileAndOpensAgain()
        {
            string config = Path.Combine(TestHome.NewFolder("ui-personalization"), "mellerix_presets.json");
            var vm = new PersonalizationViewModel(config);
            vm.IsAllCustom = true;
            vm.UseCustomAgency = true;
            vm.AgencyName = "SỞ TƯ PHÁP";
            vm.SignerName = "Trần Văn B";
            vm.MarginLeftMm = 32f;
            // The indent is given as text with a comma decimal separator; it must reload as 1.27,
            // compared to three decimal places.
            vm.FirstLineIndentCmText = "1,27";

            vm.SaveCommand.Execute(null);

            // StatusMessage is the failure message, so a failed save shows its reason.
            Assert.True(vm.IsSaved, vm.StatusMessage);
            var reopened = new PersonalizationViewModel(config);
            Assert.True(reopened.IsAllCustom);
            Assert.True(reopened.UseCustomAgency);
            Assert.Equal("SỞ TƯ PHÁP", reopened.AgencyName);
            Assert.Equal("Trần Văn B", reopened.SignerName);
            Assert.Equal(32f, reopened.MarginLeftMm);
            Assert.Equal(1.27f, reopened.FirstLineIndentCm, 3);
            // A view model freshly loaded from the saved file must report no unsaved changes.
            Assert.False(reopened.HasUnsavedChanges);
        }

        [Fact]
        public void OnlyAnEditedValueCountsAsAnUnsavedChange()
        {
            var vm = new PersonalizationViewModel(Path.Combine(TestHome.NewFolder("ui-unsaved"), "mellerix_presets.json"));
            // Changing the selected section, standard and slot indexes is navigation and must not
            // count as an edit.
            vm.SelectedSectionIndex = 3;
            vm.SelectedStandardAll = 1;
            vm.AgencySlotIndex = 2;
            vm.SignerSlotIndex = 1;
            Assert.False(vm.HasUnsavedChanges);

            vm.Location = "Huyện Mỹ Đức";
            Assert.True(vm.HasUnsavedChanges);

            vm.SaveCommand.Execute(null);
            Assert.False(vm.HasUnsavedChanges);

            // After a save, a reset moves the values away from the saved ones, so it counts as
            // unsaved again.
            vm.ResetCommand.Execute(null);
            Assert.True(vm.HasUnsavedChanges);
        }

        /// <summary>
        /// A null status means no result is passed, which gives the trial badge. Active with
        /// IsSuccess false is not valid. Days of 36500 and 99999 show the lifetime badge, while 200
        /// days shows the count.
        /// </summary>
        [Theory]
        [InlineData(null, false, 0, "Bản dùng thử", false)]
        [InlineData(LicenseStatus.Active, true, 36500, "Bản quyền Pro Vĩnh viễn", true)]
        [InlineData(LicenseStatus.Active, true, 200, "Bản quyền Pro (200 ngày)", true)]
        [InlineData(LicenseStatus.OfflineActive, true, 99999, "Bản quyền Pro Vĩnh viễn", true)]
        [InlineData(LicenseStatus.GracePeriod, true, 5, "Bản quyền Pro (ngoại tuyến, còn 5 ngày)", true)]
        [InlineData(LicenseStatus.Active, false, 200, "Chưa kích hoạt / Hết hạn", false)]
        [InlineData(LicenseStatus.Expired, true, 0, "Chưa kích hoạt / Hết hạn", false)]
        public void TheTaskPaneBadgeFollowsTheLicenceCheck(LicenseStatus? status, bool success, int daysLeft, string badge, bool valid)
        {
            var vm = new TaskPaneViewModel();

            vm.ApplyLicenseStatus(status == null ? null : new LicenseCheckResult { Status = status.Value, IsSuccess = success, DaysLeft = daysLeft });

            Assert.Equal(badge, vm.LicenseStatusBadge);
            Assert.Equal(valid, vm.IsLicenseValid);
        }

        [Fact]
        public void StandardizingWithNoOptionTickedAsksForOneAndRunsNothing()
        {
            StandardizeOptions ran = null;
            // The action records the options it receives; it stays null if the command never calls
            // it.
            var vm = new TaskPaneViewModel { StandardizeAllAction = o => ran = o };
            // The chained assignment sets all four options to false.
            vm.OptPageSetup = vm.OptTypography = vm.OptTables = vm.OptPageNumbers = false;

            vm.StandardizeAllCommand.Execute(null);

            Assert.Null(ran);
            Assert.Equal("Hãy chọn ít nhất một mục trong \"Các mục chuẩn hóa\".", vm.StatusMessage);

            vm.OptTables = true;
            vm.StandardizeAllCommand.Execute(null);

            // Only the option that is ticked reaches the action.
            Assert.True(ran.Tables && !ran.PageSetup && !ran.Typography && !ran.PageNumbers);
        }

        [Fact]
        public void TheLibraryGoesFromACategoryToItsGroupsAndBack()
        {
            string tag = ImportTwoUserTemplates();
            var vm = new TemplateLibraryViewModel();

            // Opening the user's category switches to the detail view, which can go back.
            vm.SelectCategory(vm.Categories.Single(c => c.Name == "Biểu mẫu của tôi"));

            Assert.True(vm.IsDetailView && vm.CanGoBack && !vm.IsCategoryView);
            Assert.Equal("Biểu mẫu của tôi", vm.HeaderTitle);
            Assert.Equal(new[] { "Mẫu cá nhân của tôi" }, vm.GroupSections.Select(g => g.GroupName));
            Assert.Equal(2, TitlesWith(vm, tag).Length);

            // Searching inside a category keeps that scope, and the header changes to name the
            // category being searched.
            vm.SearchText = "bao cao thang " + tag;

            Assert.True(vm.IsSearching);
            Assert.Equal("Tìm trong: Biểu mẫu của tôi", vm.HeaderTitle);
            Assert.Equal(new[] { "Báo cáo tháng " + tag }, TitlesWith(vm, ""));

            // The first back leaves the search, clears the text and restores both templates; the
            // second returns to the category list with no groups.
            vm.GoBackCommand.Execute(null);

            Assert.True(vm.IsDetailView && !vm.IsSearching);
            Assert.Equal("Biểu mẫu của tôi", vm.HeaderTitle);
            Assert.Equal("", vm.SearchText);
            Assert.Equal(2, TitlesWith(vm, tag).Length);

            vm.GoBackCommand.Execute(null);

            Assert.True(vm.IsCategoryView && !vm.CanGoBack);
            Assert.Equal("THƯ VIỆN BIỂU MẪU", vm.HeaderTitle);
            Assert.Empty(vm.GroupSections);
        }

        [Fact]
        public void SearchingTheWholeLibraryListsTheMatchesByCategory()
        {
            string tag = ImportTwoUserTemplates();
            var vm = new TemplateLibraryViewModel();

            vm.SearchText = tag;

            Assert.True(vm.IsSearching && vm.CanGoBack && !vm.IsEmpty);
            Assert.Equal("KẾT QUẢ TÌM KIẾM", vm.HeaderTitle);
            // The tag is unique, so the count of 2 covers only the two templates imported for this
            // test.
            Assert.Equal("Tìm thấy 2 biểu mẫu phù hợp", vm.HeaderSubtitle);
            Assert.Equal(new[] { "Biểu mẫu của tôi" }, vm.GroupSections.Select(g => g.GroupName));

            vm.SearchText = "khong co " + tag;
            // A query with no matches sets IsEmpty.
            Assert.True(vm.IsEmpty);

            vm.ClearSearchCommand.Execute(null);
            Assert.True(vm.IsCategoryView && !vm.IsSearching);
        }

        /// <summary>
        /// The user's own templates are listed from the metadata UserTemplateService writes under
        /// HOME, whichever built-in metadata file the library finds; a fresh tag keeps them apart
        /// from templates other tests import.
        /// </summary>
        private static string ImportTwoUserTemplates()
        {
            // A tag of "kt" plus eight hex characters of a new GUID keeps these titles apart from
            // other imports.
            string tag = "kt" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string source = Path.Combine(TestHome.NewFolder("ui-templates"), "mau.docx");
            // The source is not a real document, but the import accepts it, as the non-null
            // assertions below require.
            File.WriteAllText(source, "docx");
            string error;
            Assert.NotNull(UserTemplateService.Instance.ImportTemplate(source, "Báo cáo tháng " + tag, "", out error));
            Assert.NotNull(UserTemplateService.Instance.ImportTemplate(source, "Tờ trình " + tag, "", out error));
            // Reloads the shared TemplateLibraryService instance so that it reads the user entries
            // just written.
            TemplateLibraryService.Instance.Reload();
            return tag;
        }

        private static string[] TitlesWith(TemplateLibraryViewModel vm, string tag)
        {
            // Titles from every shown group that contain the tag; an empty tag matches every
            // title.
            return vm.GroupSections.SelectMany(g => g.Templates).Select(t => t.Title).Where(t => t.Contains(tag)).ToArray();
        }
    }
}
