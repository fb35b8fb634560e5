/*
 * Runs a three-step first-run window: step 1 picks a rule pack with radio buttons, step 2 collects
 * agency and signer text, and step 3 shows a summary. The constructor loads the stored
 * personalization to prefill the controls. Next moves through the steps and saves on leaving step
 * 2 through ApplySetup and the repository, staying on step 2 if the save fails. Finishing on step
 * 3 writes a marker file, passes the chosen pack to FinishedCallback and closes the window. Skip
 * writes the marker and closes without saving, and IsFirstRunDone only checks whether the marker
 * exists.
 */
using System;
using System.IO;
using System.Windows;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Personalization;
using MelleRix.Core.Serialization;

namespace MelleRix.UI.FirstRun
{
    /// <summary>
    /// Trình hướng dẫn lần đầu.
    /// 3 bước: loại văn bản -> cơ quan, người ký -> hoàn tất.
    /// Cố tình bỏ qua được; Hủy không tạo dữ liệu giả.
    /// </summary>
    public partial class FirstRunWizard : Window
    {
        /// <summary>
        /// Created once in the constructor; Prefill and SaveSetup each load the profile from it
        /// again.
        /// </summary>
        private readonly JsonProfileRepository _repo;
        /// <summary>
        /// Current step, 1 to 3, changed only by ShowStep; Next branches on it.
        /// </summary>
        private int _step = 1;

        /// <summary>
        /// Called only from Next on step 3, with the pack selected at that moment.
        /// </summary>
        public Action<RulePackType> FinishedCallback { get; set; }
        public Action OpenGuideCallback { get; set; }
        /// <summary>
        /// Becomes true after a successful SaveSetup and is never reset, so it stays true even if
        /// the user goes back and then skips.
        /// </summary>
        public bool Saved { get; private set; }

        /// <summary>File đánh dấu là đã chạy qua trình hướng dẫn.</summary>
        public static string MarkerPath
        {
            // Only the presence of this file matters; its content is never read.
            get { return Path.Combine(Constants.AppDataDirectory, "first_run_done.txt"); }
        }

        public static bool IsFirstRunDone()
        {
            // Any exception counts as done, so a failing check suppresses the wizard instead of
            // showing it.
            try { return File.Exists(MarkerPath); }
            catch { return true; }
        }

        public static void MarkFirstRunDone()
        {
            try
            {
                // The directory is created first because WriteAllText fails when the folder is
                // missing; if anything fails, the marker is not written and the wizard can appear
                // again next run.
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
                File.WriteAllText(MarkerPath, DateTime.Now.ToString("s"));
            }
            catch { /* best effort */ }
        }

        public FirstRunWizard(string configPath = null)
        {
            // Must run before Prefill, which writes into the controls it creates.
            InitializeComponent();
            _repo = new JsonProfileRepository(configPath);
            Prefill();
            ShowStep(1);
        }

        private void Prefill()
        {
            try
            {
                var p = _repo.LoadPersonalization();
                // Any pack without its own radio button falls back to the ND30 button.
                SelectPack(p.ActiveRulePack);
                // Only the first custom entry is read, matching ApplySetup, which always writes to
                // index 0.
                if (p.UseCustomAgency && p.AgenciesCustom.Count > 0)
                {
                    var a = p.AgenciesCustom[0];
                    txtParent.Text = a.ParentAgency;
                    txtAgency.Text = a.AgencyName;
                    txtLocation.Text = a.Location;
                    txtPrefix.Text = a.CodePrefix;
                }
                if (p.UseCustomSigner && p.SignersCustom.Count > 0)
                {
                    var s = p.SignersCustom[0];
                    txtAuthority.Text = s.AuthorityTitle;
                    txtPosition.Text = s.Position;
                    txtName.Text = s.FullName;
                }
            }
            catch { /* để trống khi không đọc được */ }
        }

        public RulePackType SelectedPack
        {
            get
            {
                // The first checked button wins; with none checked the result is ND30_2020.
                if (rbHD05.IsChecked == true) return RulePackType.HD05_VPTW;
                if (rbTT68.IsChecked == true) return RulePackType.TT68_2023_BQP;
                if (rbHD29.IsChecked == true) return RulePackType.HD29_TWDTN;
                if (rbCAND.IsChecked == true) return RulePackType.CAND_TT26_BCA;
                if (rbCDVN.IsChecked == true) return RulePackType.CONGDOAN_QD933_TLD;
                return RulePackType.ND30_2020;
            }
        }

        /// <summary>
        /// Inverse of SelectedPack; the default branch checks ND30 for any other value.
        /// </summary>
        public void SelectPack(RulePackType pack)
        {
            switch (pack)
            {
                case RulePackType.HD05_VPTW: rbHD05.IsChecked = true; break;
                case RulePackType.TT68_2023_BQP: rbTT68.IsChecked = true; break;
                case RulePackType.HD29_TWDTN: rbHD29.IsChecked = true; break;
                case RulePackType.CAND_TT26_BCA: rbCAND.IsChecked = true; break;
                case RulePackType.CONGDOAN_QD933_TLD: rbCDVN.IsChecked = true; break;
                default: rbND30.IsChecked = true; break;
            }
        }

        /// <summary>
        /// Fills all seven text boxes without saving; the values are stored only when SaveSetup
        /// runs.
        /// </summary>
        public void SetFields(string parent, string agency, string location, string prefix,
            string authority, string position, string name)
        {
            txtParent.Text = parent;
            txtAgency.Text = agency;
            txtLocation.Text = location;
            txtPrefix.Text = prefix;
            txtAuthority.Text = authority;
            txtPosition.Text = position;
            txtName.Text = name;
        }

        public int Step { get { return _step; } }

        public void ShowStep(int step)
        {
            _step = step;
            pnlStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            pnlStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            pnlStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            // Back is shown only on step 2, and Skip only on steps 1 and 2.
            btnBack.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            btnSkip.Visibility = step < 3 ? Visibility.Visible : Visibility.Collapsed;
            // Step 2, for example, gives the label text "Bước 2/3".
            lblStep.Text = "Bước " + step + "/3";
            if (step == 1)
            {
                lblTitle.Text = "Bạn thường soạn loại văn bản nào?";
                lblHint.Text = "V-Format sẽ trình bày văn bản theo quy định của loại bạn chọn. Có thể đổi lại bất cứ lúc nào trên thanh công cụ Word.";
                btnNext.Content = "Tiếp tục";
            }
            else if (step == 2)
            {
                lblTitle.Text = "Thông tin cơ quan và người ký";
                lblHint.Text = "Điền một lần, V-Format sẽ dùng khi chèn tiêu đề và chữ ký. Ô nào chưa rõ có thể để trống.";
                btnNext.Content = "Lưu và tiếp tục";
            }
            else
            {
                lblTitle.Text = "Đã thiết lập xong";
                lblHint.Text = "Từ giờ V-Format dùng thông tin này khi chuẩn hóa văn bản.";
                btnNext.Content = "Hoàn tất";
            }
        }

        public void Next()
        {
            if (_step == 1)
            {
                ShowStep(2);
                return;
            }
            if (_step == 2)
            {
                // A failed save leaves the wizard on step 2; SaveSetup has already shown the
                // warning.
                if (!SaveSetup())
                    return;
                // Built from the text boxes after the save, so the summary matches what was
                // stored.
                lblSummary.Text = BuildSummary();
                ShowStep(3);
                return;
            }
            // Reached for any step other than 1 or 2, in practice step 3.
            MarkFirstRunDone();
            if (FinishedCallback != null)
                FinishedCallback(SelectedPack);
            Close();
        }

        private string BuildSummary()
        {
            // A null or blank value produces the fallback label in the summary line.
            string agency = (txtAgency.Text ?? "").Trim();
            string name = (txtName.Text ?? "").Trim();
            string pack;
            switch (SelectedPack)
            {
                case RulePackType.HD05_VPTW: pack = "Văn bản của Đảng (HD 05)"; break;
                case RulePackType.TT68_2023_BQP: pack = "Văn bản quân đội (TT 68)"; break;
                case RulePackType.HD29_TWDTN: pack = "Văn bản của Đoàn (HD 29)"; break;
                case RulePackType.CAND_TT26_BCA: pack = "Văn bản Công an nhân dân (CAND)"; break;
                case RulePackType.CONGDOAN_QD933_TLD: pack = "Văn bản Công đoàn (QĐ 933)"; break;
                default: pack = "Văn bản hành chính (NĐ 30)"; break;
            }
            // With the agency box blank and a name filled in, the agency line shows the fallback
            // text and the name line shows the trimmed name.
            return "✔ Loại văn bản: " + pack + "\n" +
                   "✔ Cơ quan: " + (agency.Length > 0 ? agency : "chưa điền (dùng mẫu chung)") + "\n" +
                   "✔ Người ký: " + (name.Length > 0 ? name : "chưa điền (dùng mẫu chung)");
        }

        public bool SaveSetup()
        {
            try
            {
                // The profile is loaded and changed in place, so settings this window does not
                // touch are kept.
                var p = _repo.LoadPersonalization();
                ApplySetup(p, SelectedPack, txtParent.Text, txtAgency.Text, txtLocation.Text,
                    txtPrefix.Text, txtAuthority.Text, txtPosition.Text, txtName.Text);
                _repo.SavePersonalization(p);
                Saved = true;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from load, apply or save ends here; the method returns false and
                // Saved is left as it was.
                MessageBox.Show(this, "Không lưu được thông tin: " + ex.Message, "V-Format", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>Tách logic để kiểm thử không cần bật cửa sổ.</summary>
        public static void ApplySetup(UserPersonalization p, RulePackType pack, string parent,
            string agency, string location, string prefix, string authority, string position, string name)
        {
            // Turns null into an empty string, then trims.
            Func<string, string> trim = delegate(string v) { return (v ?? "").Trim(); };
            // The pack is always set, even when both the agency and name boxes are blank.
            p.ActiveRulePack = pack;
            // The agency block depends only on the agency name; parent, location and prefix alone
            // are ignored.
            if (trim(agency).Length > 0)
            {
                // An entry is created only when the list is empty; otherwise the first entry is
                // overwritten and keeps its Id.
                if (p.AgenciesCustom.Count == 0)
                    p.AgenciesCustom.Add(new AgencyProfile { Id = "custom_agency_1" });
                AgencyProfile a = p.AgenciesCustom[0];
                a.Alias = trim(agency);
                // Parent and agency names are upper-cased with the invariant culture, while Alias
                // keeps the typed case.
                a.ParentAgency = trim(parent).ToUpperInvariant();
                a.AgencyName = trim(agency).ToUpperInvariant();
                a.Location = trim(location);
                a.CodePrefix = trim(prefix);
                a.RulePack = pack;
                // The flag, the standard value and the selected id are all pointed at this entry,
                // so it becomes the active agency.
                p.UseCustomAgency = true;
                p.AgencyStandard = 3;
                p.SelectedAgencyId = a.Id;
            }
            // The signer block depends only on the full name; authority and position alone are
            // ignored.
            if (trim(name).Length > 0)
            {
                if (p.SignersCustom.Count == 0)
                    p.SignersCustom.Add(new SignerProfile { Id = "custom_sig_1", RecipientList = "- Như trên;\n- Lưu: VT.", Storage = "- Lưu: VT." });
                SignerProfile s = p.SignersCustom[0];
                s.AuthorityTitle = trim(authority).ToUpperInvariant();
                s.Position = trim(position).ToUpperInvariant();
                s.FullName = trim(name);
                // Keeps an existing rank and replaces only null with an empty string.
                s.MilitaryRank = s.MilitaryRank ?? "";
                s.RulePack = pack;
                p.UseCustomSigner = true;
                p.SignerStandard = 3;
                p.SelectedSignerId = s.Id;
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            Next();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Only visibility changes, so the text boxes keep what was typed.
            ShowStep(1);
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            // Marks the wizard done without saving anything typed.
            MarkFirstRunDone();
            Close();
        }

        private void BtnGuide_Click(object sender, RoutedEventArgs e)
        {
            // The callback is optional, and the wizard stays open after it runs.
            if (OpenGuideCallback != null)
                OpenGuideCallback();
        }
    }
}
