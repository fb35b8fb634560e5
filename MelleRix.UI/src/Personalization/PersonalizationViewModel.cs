/*
 * Backs a WPF settings dialog that edits one UserPersonalization object, read from and written
 * through a JsonProfileRepository. Each of four areas (agency, signer, margins, typography) has a
 * selected standard index from 0 to 4, and agency and signer data are also chosen by slot. Private
 * fields hold only the slot or standard on screen, and the paired Save/Load helpers copy between
 * those fields and the model whenever the selection changes; margin and typography setters also
 * write through immediately. A serialized snapshot taken after loading and after each save is
 * compared with a fresh one to detect unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Personalization;
using MelleRix.Core.Rules;
using MelleRix.Core.Serialization;
using MelleRix.UI.Common;

namespace MelleRix.UI.Personalization
{
    /// <summary>
    /// Every side effect in the setters runs only when SetProperty returns true, so writing the
    /// current value again raises nothing and saves nothing.
    /// </summary>
    public class PersonalizationViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once in the constructor from the optional configuration path; the initial load
        /// and every save go through it.
        /// </summary>
        private readonly JsonProfileRepository _repo;
        /// <summary>
        /// The model being edited. Form fields mirror only the slot and profile currently shown,
        /// and everything else lives here; ExecuteReset replaces the whole object.
        /// </summary>
        private UserPersonalization _personalization;

        /// <summary>
        /// Section index 0 to 4. Section 4 is the number-reading page, where
        /// StandardSelectorVisibility hides the standard selector.
        /// </summary>
        private int _selectedSectionIndex;

        // Thông tin
        private int _selectedAgencyStandard;
        private bool _useCustomAgency;
        private int _agencySlotIndex;
        /// <summary>
        /// Agency form fields for the slot at _agencySlotIndex in the selected standard's list.
        /// LoadCurrentAgencySlot fills them and SaveCurrentAgencySlot copies them back, turning
        /// null into empty text.
        /// </summary>
        private string _agencyAlias; private string _agencyParent; private string _agencyName; private string _agencyLoc; private string _agencyPrefix;

        private int _selectedSignerStandard;
        private bool _useCustomSigner;
        /// <summary>
        /// The slot index is not reset when the signer standard changes, so the same slot number is
        /// shown under the new standard.
        /// </summary>
        private int _signerSlotIndex;
        /// <summary>
        /// These starting values are replaced by LoadCurrentSignerSlot during construction, unless
        /// loading fails before the signer slot is read.
        /// </summary>
        private string _authorityTitle = "BỘ TRƯỞNG";
        private string _position = "BỘ TRƯỞNG";
        private string _militaryRank = "";
        private string _fullName = "Nguyễn Văn A";
        private string _recipientList = "- Như Điều ...;\n- Lưu: VT, PC.";
        private string _storage = "- Lưu: VT, PC.";

        // Lề
        private int _selectedMarginStandard;
        private bool _useCustomMargins;
        /// <summary>
        /// Stored and reloaded like the other flags, but it drives no badge or status text here.
        /// </summary>
        private bool _useCustomParagraph;
        /// <summary>
        /// Margins in millimetres for the selected margin standard. They are assigned from the
        /// model's MarginProfile on load and written back by every margin setter.
        /// </summary>
        private float _marginTopMm = 20.0f;
        private float _marginBottomMm = 20.0f;
        private float _marginLeftMm = 30.0f;
        private float _marginRightMm = 15.0f;
        /// <summary>
        /// The indent and the spacing are each kept as a number and as the text the user typed, so
        /// a comma-style entry keeps its comma when redisplayed. The text setters update the number
        /// only when the text parses.
        /// </summary>
        private float _firstLineIndentCm = 1.00f;
        private string _firstLineIndentCmText = "1";
        private string _lineSpacingRule = "1.15 lines";
        private float _spacingAfterPt = 6.00f;
        private string _spacingAfterPtText = "6";

        // Phông chữ
        private int _selectedTypographyStandard;
        private bool _useCustomTypography;

        /// <summary>
        /// Sizes in points for the selected typography standard. The setters round to whole points
        /// before storing.
        /// </summary>
        private float _sizeQuocHieu = 12f;
        private float _sizeTieuNgu = 13f;
        private float _sizeCoQuan = 13f;
        private float _sizeSoKyHieu = 13f;
        private float _sizeDiaDanh = 14f;
        private float _sizeTenLoai = 14f;
        private float _sizeTrichYeu = 14f;
        private float _sizeTrichYeuCongVan = 12f;
        private float _sizeThanBai = 14f;
        private float _sizeNoiNhan = 11f;
        private float _sizeChuKy = 14f;

        /// <summary>
        /// Bold and italic flags for each element, paired with the sizes above. The typography save
        /// and load helpers copy them as one block.
        /// </summary>
        private bool _boldQuocHieu = true;
        private bool _italicQuocHieu = false;
        private bool _boldTieuNgu = true;
        private bool _italicTieuNgu = false;
        private bool _boldCoQuan = true;
        private bool _italicCoQuan = false;
        private bool _boldSoKyHieu = false;
        private bool _italicSoKyHieu = false;
        private bool _boldDiaDanh = false;
        private bool _italicDiaDanh = true;
        private bool _boldTenLoai = true;
        private bool _italicTenLoai = false;
        private bool _boldTrichYeu = true;
        private bool _italicTrichYeu = false;
        private bool _boldTrichYeuCongVan = false;
        private bool _italicTrichYeuCongVan = false;
        private bool _boldThanBai = false;
        private bool _italicThanBai = false;
        private bool _boldNoiNhan = false;
        private bool _italicNoiNhan = false;
        private bool _boldChuKy = true;
        private bool _italicChuKy = false;

        // Chữ số thành chữ (tùy chỉnh cục bộ của từng máy người dùng)
        private bool _amountFourAsTu = false;         // false = Bốn, true = Tư
        /// <summary>
        /// These four reading flags form one set for the whole model, not one per standard. Each
        /// setter refreshes the preview and the badge text.
        /// </summary>
        private bool _amountCapitalizeFirst = true;
        private bool _amountZeroTensAsLe = false;     // false = Linh, true = Lẻ
        private bool _amountThousandAsNgan = false;   // false = Nghìn, true = Ngàn
        /// <summary>
        /// Sample input for the preview only; it is never copied into the model.
        /// </summary>
        private string _amountPreviewInput = "21.105.024";

        private string _statusMessage;
        private bool _isSaved;
        /// <summary>
        /// True only while ApplySlotNames rewrites selector labels. The slot index setters ignore
        /// every write made during that time.
        /// </summary>
        private bool _refreshingSlotOptions;

        public ICommand SaveCommand { get; private set; }
        public ICommand ResetCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        /// <summary>
        /// These are the same command instances as the per-standard reset commands. They reset
        /// whichever margin or typography standard is selected, not one fixed standard.
        /// </summary>
        public ICommand ResetMarginsToND30Command { get; private set; }
        public ICommand ResetTypographyToND30Command { get; private set; }

        public ICommand ResetCurrentMarginStandardCommand { get; private set; }
        public ICommand ResetCurrentTypographyStandardCommand { get; private set; }

        /// <summary>
        /// Each selector command accepts any parameter whose ToString parses as an integer, so both
        /// an int and a string such as "2" work. Null or non-numeric parameters are ignored.
        /// </summary>
        public ICommand SelectSectionCommand { get; private set; }
        public ICommand SelectAgencyStandardCommand { get; private set; }
        public ICommand SelectSignerStandardCommand { get; private set; }
        public ICommand SelectMarginStandardCommand { get; private set; }
        public ICommand SelectTypographyStandardCommand { get; private set; }

        /// <summary>
        /// Set by the view; ExecuteClose does nothing while it is null.
        /// </summary>
        public Action CloseAction { get; set; }
        /// <summary>
        /// The eight base labels. The agency and signer collections are separate copies, so
        /// relabeling one never changes the other. Their item count decides how many slots get a
        /// label in each selector.
        /// </summary>
        public ObservableCollection<string> SlotOptions { get; set; }
        public ObservableCollection<string> AgencySlotOptions { get; private set; }
        public ObservableCollection<string> SignerSlotOptions { get; private set; }

        /// <summary>
        /// Order matters. The label collections must exist before LoadData, because loading a slot
        /// relabels them, and the repository must exist before LoadData reads from it. MarkSaved
        /// runs last, so the baseline includes everything that loading and alignment write into the
        /// model. The commands are created only after all of that.
        /// </summary>
        public PersonalizationViewModel(string customConfigPath = null)
        {
            SlotOptions = new ObservableCollection<string>
            {
                "Mẫu 1 (Mặc định)", "Mẫu 2", "Mẫu 3", "Mẫu 4", "Mẫu 5", "Mẫu 6", "Mẫu 7", "Mẫu 8"
            };
            AgencySlotOptions = new ObservableCollection<string>(SlotOptions);
            SignerSlotOptions = new ObservableCollection<string>(SlotOptions);

            _repo = new JsonProfileRepository(customConfigPath);
            LoadData(true);

            // Assigning the agency standard to all four areas aligns signer, margins and
            // typography with it. Each setter that sees a different value first saves its current
            // data, then loads the new standard's slot or profile. The dialog therefore opens
            // every area on the agency's standard, even when the model stored other indices.
            SelectedStandardAll = _selectedAgencyStandard;
            // Fingerprint blanks the standard indices and selected ids, so the alignment above is
            // not counted as an unsaved change.
            MarkSaved();

            SaveCommand = new RelayCommand(ExecuteSave);
            ResetCommand = new RelayCommand(ExecuteReset);
            CloseCommand = new RelayCommand(ExecuteClose);
            ResetCurrentMarginStandardCommand = new RelayCommand(ExecuteResetCurrentMarginStandard);
            ResetCurrentTypographyStandardCommand = new RelayCommand(ExecuteResetCurrentTypographyStandard);
            ResetMarginsToND30Command = ResetCurrentMarginStandardCommand;
            ResetTypographyToND30Command = ResetCurrentTypographyStandardCommand;

            // The section index is not range-checked here. An index outside 0 to 4 makes every
            // IsSection flag false.
            SelectSectionCommand = new RelayCommand(p =>
            {
                if (p != null && int.TryParse(p.ToString(), out int index))
                {
                    SelectedSectionIndex = index;
                }
            });

            SelectAgencyStandardCommand = new RelayCommand(p =>
            {
                if (p != null && int.TryParse(p.ToString(), out int standard))
                {
                    SelectedAgencyStandard = standard;
                }
            });

            SelectSignerStandardCommand = new RelayCommand(p =>
            {
                if (p != null && int.TryParse(p.ToString(), out int standard))
                {
                    SelectedSignerStandard = standard;
                }
            });

            SelectMarginStandardCommand = new RelayCommand(p =>
            {
                if (p != null && int.TryParse(p.ToString(), out int standard))
                {
                    SelectedMarginStandard = standard;
                }
            });

            SelectTypographyStandardCommand = new RelayCommand(p =>
            {
                if (p != null && int.TryParse(p.ToString(), out int standard))
                {
                    SelectedTypographyStandard = standard;
                }
            });
        }

        /// <summary>
        /// Brings the form in line with _personalization. With fromFile true it rereads the
        /// repository; with false it reuses the current object, which ExecuteReset has just
        /// replaced. A null model is always read from the repository.
        /// </summary>
        private void LoadData(bool fromFile = true)
        {
            try
            {
                if (fromFile || _personalization == null)
                {
                    _personalization = _repo.LoadPersonalization();
                }

                // The standards go into backing fields rather than through their setters, because
                // each setter first saves the form into the model. The form still holds the old
                // values at this point, and the setters would overwrite the freshly loaded data.
                _selectedAgencyStandard = _personalization.AgencyStandard;
                _selectedSignerStandard = _personalization.SignerStandard;
                _selectedMarginStandard = _personalization.MarginStandard;
                _selectedTypographyStandard = _personalization.TypographyStandard;

                // These go through their setters so the badge and status texts that depend on them
                // are notified.
                UseCustomAgency = _personalization.UseCustomAgency;
                UseCustomSigner = _personalization.UseCustomSigner;
                UseCustomMargins = _personalization.UseCustomMargins;
                UseCustomParagraph = _personalization.UseCustomParagraph;
                UseCustomTypography = _personalization.UseCustomTypography;

                // The reading flags also go through setters, which refreshes the number preview
                // and its badge.
                AmountFourAsTu = _personalization.AmountFourAsTu;
                AmountCapitalizeFirst = _personalization.AmountCapitalizeFirst;
                AmountZeroTensAsLe = _personalization.AmountZeroTensAsLe;
                AmountThousandAsNgan = _personalization.AmountThousandAsNgan;

                // FindIndex returns -1 when the saved id is absent from this standard's list, and
                // Math.Max turns that into slot 0. The index is written to the field directly, for
                // the same reason as the standards above.
                _agencySlotIndex = Math.Max(0,
                    GetCurrentAgencyList()
                        .FindIndex(a => a != null && a.Id == _personalization.SelectedAgencyId));

                _signerSlotIndex = Math.Max(0,
                    GetCurrentSignerList()
                        .FindIndex(x => x != null && x.Id == _personalization.SelectedSignerId));

                // The slot and profile loads fill the form fields. The notifications below then
                // refresh radios, badges, panels and labels that depend on the indices assigned
                // directly above.
                LoadCurrentAgencySlot();
                LoadCurrentSignerSlot();
                LoadCurrentMarginStandard();
                LoadCurrentTypographyStandard();

                OnPropertyChanged("SelectedAgencyStandard");
                OnPropertyChanged("SelectedSignerStandard");
                OnPropertyChanged("SelectedMarginStandard");
                OnPropertyChanged("SelectedTypographyStandard");

                // The radio flags of all four areas are raised by hand, because the standard
                // indices were assigned without their setters.
                OnPropertyChanged("IsAgencyND30"); OnPropertyChanged("IsAgencyHD05"); OnPropertyChanged("IsAgencyTT68"); OnPropertyChanged("IsAgencyCustom"); OnPropertyChanged("IsAgencyHD29");
                OnPropertyChanged("IsSignerND30"); OnPropertyChanged("IsSignerHD05"); OnPropertyChanged("IsSignerTT68"); OnPropertyChanged("IsSignerCustom"); OnPropertyChanged("IsSignerHD29");
                OnPropertyChanged("IsMarginND30"); OnPropertyChanged("IsMarginHD05"); OnPropertyChanged("IsMarginTT68"); OnPropertyChanged("IsMarginCustom"); OnPropertyChanged("IsMarginHD29");
                OnPropertyChanged("IsTypographyND30"); OnPropertyChanged("IsTypographyHD05"); OnPropertyChanged("IsTypographyTT68"); OnPropertyChanged("IsTypographyCustom"); OnPropertyChanged("IsTypographyHD29");

                OnPropertyChanged("AgencyBadgeText");
                OnPropertyChanged("AgencyStatusDetail");
                OnPropertyChanged("SignerBadgeText");
                OnPropertyChanged("SignerStatusDetail");
                OnPropertyChanged("MarginBadgeText");
                OnPropertyChanged("MarginStatusDetail");
                OnPropertyChanged("TypographyBadgeText");
                OnPropertyChanged("TypographyStatusDetail");

                OnPropertyChanged("AgencyDefaultVisibility");
                OnPropertyChanged("SignerDefaultVisibility");
                OnPropertyChanged("MarginDefaultVisibility");
                OnPropertyChanged("TypographyDefaultVisibility");
                OnPropertyChanged("ResetMarginStandardText");
                OnPropertyChanged("ResetTypographyStandardText");
                // Label texts depend on the typography standard, which was also set directly, so
                // they are refreshed here too.
                NotifyTypographyLabels();
                NotifyHeaderSizeSet();
                OnPropertyChanged("SelectedStandardAll");
                OnPropertyChanged("IsAllND30"); OnPropertyChanged("IsAllHD05"); OnPropertyChanged("IsAllTT68"); OnPropertyChanged("IsAllCustom"); OnPropertyChanged("IsAllHD29");
            }
            catch (Exception ex)
            {
                // Any failure, including a repository read error, surfaces only in StatusMessage.
                // If the read itself threw, _personalization keeps its previous value, possibly
                // null, and the slot helpers then return early.
                StatusMessage = "Lỗi khi nạp dữ liệu: " + ex.Message;
            }
        }

        /// <summary>
        /// Callers pad the returned list and write into its items, so their edits land on whatever
        /// list the model hands back for the selected standard. With no model, an empty throwaway
        /// list is returned.
        /// </summary>
        private List<AgencyProfile> GetCurrentAgencyList()
        {
            if (_personalization == null) return new List<AgencyProfile>();
            return _personalization.GetAgenciesByStandard(_selectedAgencyStandard);
        }

        /// <summary>
        /// Pads the list first so the slot index has an item, then copies the five agency fields
        /// into it.
        /// </summary>
        private void SaveCurrentAgencySlot()
        {
            if (_personalization == null) return;
            List<AgencyProfile> list = GetCurrentAgencyList();
            EnsureAgencyCapacity(list, _agencySlotIndex, _selectedAgencyStandard);
            if (_agencySlotIndex >= 0 && _agencySlotIndex < list.Count)
            {
                AgencyProfile p = list[_agencySlotIndex];
                p.Alias = _agencyAlias ?? ""; p.ParentAgency = _agencyParent ?? ""; p.AgencyName = _agencyName ?? ""; p.Location = _agencyLoc ?? ""; p.CodePrefix = _agencyPrefix ?? "";
            }
        }

        /// <summary>
        /// The reverse copy goes through the property setters so the view sees each field. The
        /// labels are rebuilt afterwards because the padding may have grown the list.
        /// </summary>
        private void LoadCurrentAgencySlot()
        {
            if (_personalization == null) return;
            List<AgencyProfile> list = GetCurrentAgencyList();
            EnsureAgencyCapacity(list, _agencySlotIndex, _selectedAgencyStandard);
            if (_agencySlotIndex >= 0 && _agencySlotIndex < list.Count)
            {
                AgencyProfile p = list[_agencySlotIndex];
                AgencyAlias = p.Alias; ParentAgency = p.ParentAgency; AgencyName = p.AgencyName; Location = p.Location; CodePrefix = p.CodePrefix;
            }
            RefreshAgencySlotOptions();
        }

        /// <summary>
        /// Builds one name per selector item. The alias wins when it has non-whitespace text;
        /// otherwise the trimmed agency name is used, and the name is empty when both are blank.
        /// Items past the list's end or null items get empty names, which ApplySlotNames shows as
        /// vacant.
        /// </summary>
        private void RefreshAgencySlotOptions()
        {
            if (AgencySlotOptions == null || _personalization == null) return;
            List<AgencyProfile> list = GetCurrentAgencyList();
            List<string> names = new List<string>();
            for (int i = 0; i < AgencySlotOptions.Count; i++)
            {
                string name = "";
                if (list != null && i < list.Count && list[i] != null)
                {
                    name = !string.IsNullOrWhiteSpace(list[i].Alias) ? list[i].Alias.Trim() : (list[i].AgencyName ?? "").Trim();
                }
                names.Add(name);
            }
            ApplySlotNames(AgencySlotOptions, names, "AgencySlotIndex");
        }

        /// <summary>
        /// Joins position and full name with an en dash when both are present, else uses whichever
        /// is non-empty. A blank position falls back to the authority title, with CR and LF turned
        /// into spaces so it fits one line. Example: blank position, title "TM. X\nY", name "Z"
        /// gives "TM. X Y – Z".
        /// </summary>
        private void RefreshSignerSlotOptions()
        {
            if (SignerSlotOptions == null || _personalization == null) return;
            List<SignerProfile> list = GetCurrentSignerList();
            List<string> names = new List<string>();
            for (int i = 0; i < SignerSlotOptions.Count; i++)
            {
                string name = "";
                if (list != null && i < list.Count && list[i] != null)
                {
                    SignerProfile s = list[i];
                    string pos = (s.Position ?? "").Trim();
                    if (pos.Length == 0)
                        pos = (s.AuthorityTitle ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                    string person = (s.FullName ?? "").Trim();
                    name = pos.Length > 0 && person.Length > 0 ? pos + " – " + person : pos + person;
                }
                names.Add(name);
            }
            ApplySlotNames(SignerSlotOptions, names, "SignerSlotIndex");
        }

        /// <summary>
        /// Labels read "Mẫu n: name" for a named slot and "Mẫu n (còn trống)" for an empty one,
        /// with n counting from 1; index 0 with name "ABC" gives "Mẫu 1: ABC". Only items whose
        /// text actually changes are replaced. Both refresh methods build exactly as many names as
        /// there are options.
        /// </summary>
        private void ApplySlotNames(ObservableCollection<string> options, List<string> names, string indexProperty)
        {
            // Replacing an item in a bound collection can make the selector report a new or
            // cleared index. The flag makes the slot setters drop those writes, and raising
            // indexProperty after the loop makes the view read back the kept index.
            _refreshingSlotOptions = true;
            try
            {
                for (int i = 0; i < options.Count; i++)
                {
                    string text = "Mẫu " + (i + 1) + (names[i].Length > 0 ? ": " + names[i] : " (còn trống)");
                    if (options[i] != text) options[i] = text;
                }
            }
            finally
            {
                // Cleared in finally so a throwing replacement cannot leave every later slot
                // change ignored.
                _refreshingSlotOptions = false;
            }
            OnPropertyChanged(indexProperty);
        }

        /// <summary>
        /// Appends default profiles until the list has an item at index; nothing is added when the
        /// index is negative or already inside the list. Each id is a prefix chosen by standard
        /// ("custom_" for 3 or any unlisted value) plus the 1-based position. Example: padding a
        /// two-item standard-0 list up to index 3 adds "admin_3" and "admin_4".
        /// </summary>
        private void EnsureAgencyCapacity(List<AgencyProfile> list, int index, int standard)
        {
            string prefix = standard == 4 ? "youth_" : (standard == 2 ? "mil_" : (standard == 1 ? "party_" : (standard == 0 ? "admin_" : "custom_")));
            RulePackType rule = RulePackTraits.FromStandardIndex(standard);
            while (list.Count <= index)
            {
                list.Add(new AgencyProfile(prefix + (list.Count + 1), "Mẫu " + (list.Count + 1), "", "", "", "", rule));
            }
        }

        private List<SignerProfile> GetCurrentSignerList()
        {
            if (_personalization == null) return new List<SignerProfile>();
            return _personalization.GetSignersByStandard(_selectedSignerStandard);
        }

        /// <summary>
        /// Same pattern as the agency slot: pad, then copy the six signer fields, turning null into
        /// empty text. The form exposes FullName as SignerName and AuthorityTitle as
        /// AuthorityPrefix.
        /// </summary>
        private void SaveCurrentSignerSlot()
        {
            if (_personalization == null) return;
            List<SignerProfile> list = GetCurrentSignerList();
            EnsureSignerCapacity(list, _signerSlotIndex, _selectedSignerStandard);
            if (_signerSlotIndex >= 0 && _signerSlotIndex < list.Count)
            {
                SignerProfile p = list[_signerSlotIndex];
                p.AuthorityTitle = _authorityTitle ?? "";
                p.Position = _position ?? "";
                p.MilitaryRank = _militaryRank ?? "";
                p.FullName = _fullName ?? "";
                p.RecipientList = _recipientList ?? "";
                p.Storage = _storage ?? "";
            }
        }

        /// <summary>
        /// Empty recipient and storage texts in the profile are filled before display. Recipients
        /// come from the model's selected recipient when it has content, else from fixed text. The
        /// filled values are written into the profile itself, so they become part of the model and
        /// of any snapshot taken later.
        /// </summary>
        private void LoadCurrentSignerSlot()
        {
            if (_personalization == null) return;
            List<SignerProfile> list = GetCurrentSignerList();
            EnsureSignerCapacity(list, _signerSlotIndex, _selectedSignerStandard);
            if (_signerSlotIndex >= 0 && _signerSlotIndex < list.Count)
            {
                SignerProfile p = list[_signerSlotIndex];
                AuthorityPrefix = p.AuthorityTitle;
                Position = p.Position;
                MilitaryRank = p.MilitaryRank;
                SignerName = p.FullName;
                if (string.IsNullOrEmpty(p.RecipientList))
                {
                    RecipientProfile rec = _personalization.GetSelectedRecipient();
                    p.RecipientList = rec != null && !string.IsNullOrEmpty(rec.Content) ? rec.Content : "- Như Điều ...;\n- Lưu: VT, TH.";
                }
                if (string.IsNullOrEmpty(p.Storage))
                {
                    p.Storage = "- Lưu: VT, TH.";
                }
                RecipientList = p.RecipientList;
                Storage = p.Storage;
            }
            RefreshSignerSlotOptions();
        }

        /// <summary>
        /// Mirrors the agency padding, using "_sig_" prefixes. The default full name ends in the
        /// character 'A' plus the list count at that moment, so padding an empty list gives A to
        /// the first slot and C to the third.
        /// </summary>
        private void EnsureSignerCapacity(List<SignerProfile> list, int index, int standard)
        {
            string prefix = standard == 4 ? "youth_sig_" : (standard == 2 ? "mil_sig_" : (standard == 1 ? "party_sig_" : (standard == 0 ? "admin_sig_" : "custom_sig_")));
            RulePackType rule = RulePackTraits.FromStandardIndex(standard);
            while (list.Count <= index)
            {
                list.Add(new SignerProfile(prefix + (list.Count + 1), "Mẫu " + (list.Count + 1), "TM. BAN GIÁM ĐỐC", "GIÁM ĐỐC", "Nguyễn Văn " + (char)('A' + list.Count), "Thủ trưởng đơn vị", "", rule, "- Như Điều ...;\n- Lưu: VT, TH.", "- Lưu: VT, TH."));
            }
        }

        /// <summary>
        /// Runs on every margin edit, so the selected standard's profile follows the form
        /// continuously. It does nothing when the model returns no profile for the index.
        /// </summary>
        private void SaveCurrentMarginStandard()
        {
            if (_personalization == null) return;
            MarginProfile p = _personalization.GetMarginsByStandard(_selectedMarginStandard);
            if (p != null)
            {
                p.MarginTopMm = _marginTopMm;
                p.MarginBottomMm = _marginBottomMm;
                p.MarginLeftMm = _marginLeftMm;
                p.MarginRightMm = _marginRightMm;
                p.FirstLineIndentCm = _firstLineIndentCm;
                p.SpacingAfterPt = _spacingAfterPt;
                p.LineSpacingRule = _lineSpacingRule ?? "1.15 lines";
            }
        }

        /// <summary>
        /// Fields are assigned directly rather than through setters, since each margin setter saves
        /// the whole form back. Loading field by field that way would write a mix of old and new
        /// values into the profile.
        /// </summary>
        private void LoadCurrentMarginStandard()
        {
            if (_personalization == null) return;
            MarginProfile p = _personalization.GetMarginsByStandard(_selectedMarginStandard);
            if (p != null)
            {
                _marginTopMm = p.MarginTopMm;
                _marginBottomMm = p.MarginBottomMm;
                _marginLeftMm = p.MarginLeftMm;
                _marginRightMm = p.MarginRightMm;
                float indent = p.FirstLineIndentCm;
                // Indents of 50 or more are read as hundredths: a stored 127 becomes 1.27 cm. The
                // corrected value is also written back into the profile.
                if (indent >= 50.0f) indent /= 100.0f;
                _firstLineIndentCm = indent;
                p.FirstLineIndentCm = indent;
                // The redisplayed text keeps the decimal separator style of the previous text.
                _firstLineIndentCmText = FormatIndentDisplay(_firstLineIndentCm, _firstLineIndentCmText);

                _spacingAfterPt = p.SpacingAfterPt;
                _spacingAfterPtText = FormatIndentDisplay(_spacingAfterPt, _spacingAfterPtText);

                _lineSpacingRule = p.LineSpacingRule ?? "1.15 lines";
                OnPropertyChanged("MarginTopMm");
                OnPropertyChanged("MarginBottomMm");
                OnPropertyChanged("MarginLeftMm");
                OnPropertyChanged("MarginRightMm");
                OnPropertyChanged("FirstLineIndentCm");
                OnPropertyChanged("FirstLineIndentCmText");
                OnPropertyChanged("SpacingAfterPt");
                OnPropertyChanged("SpacingAfterPtText");
                OnPropertyChanged("LineSpacingRule");
                OnPropertyChanged("MarginStatusDetail");
            }
        }

        /// <summary>
        /// Replaces the selected standard's margin profile with a freshly built default, then
        /// reloads the form from it. Index 3, and any index without its own case, resets the custom
        /// profile to the ND30 default. Only the model changes; nothing reaches the repository
        /// until Save.
        /// </summary>
        private void ExecuteResetCurrentMarginStandard()
        {
            if (_personalization == null) return;
            switch (_selectedMarginStandard)
            {
                case 0:
                    _personalization.MarginsAdmin = MarginProfile.CreateND30Default();
                    StatusMessage = "Đã khôi phục thông số căn lề chuẩn Nghị định 30 về mặc định.";
                    break;
                case 1:
                    _personalization.MarginsParty = MarginProfile.CreateHD05Default();
                    StatusMessage = "Đã khôi phục thông số căn lề chuẩn Hướng dẫn 05 về mặc định.";
                    break;
                case 2:
                    _personalization.MarginsMilitary = MarginProfile.CreateTT68Default();
                    StatusMessage = "Đã khôi phục thông số căn lề chuẩn Thông tư 68 về mặc định.";
                    break;
                case 4:
                    _personalization.MarginsYouth = MarginProfile.CreateHD29Default();
                    StatusMessage = "Đã khôi phục thông số căn lề chuẩn Hướng dẫn 29 (Đoàn) về mặc định.";
                    break;
                default:
                    _personalization.MarginsCustom = MarginProfile.CreateND30Default();
                    StatusMessage = "Đã khôi phục thông số căn lề Cá nhân về chuẩn Nghị định 30.";
                    break;
            }
            LoadCurrentMarginStandard();
        }

        /// <summary>
        /// Copies every size and style into the selected profile, then lets the profile clamp
        /// itself to that standard's rule pack. The form fields are not updated from the clamped
        /// values here; they pick them up on the next LoadCurrentTypographyStandard.
        /// </summary>
        private void SaveCurrentTypographyStandard()
        {
            if (_personalization == null) return;
            TypographyProfile p = _personalization.GetTypographyByStandard(_selectedTypographyStandard);
            if (p != null)
            {
                RulePackType rule = RulePackTraits.FromStandardIndex(_selectedTypographyStandard);
                p.SizeQuocHieu = _sizeQuocHieu; p.SizeTieuNgu = _sizeTieuNgu; p.SizeCoQuan = _sizeCoQuan; p.SizeSoKyHieu = _sizeSoKyHieu;
                p.SizeDiaDanh = _sizeDiaDanh; p.SizeTenLoai = _sizeTenLoai; p.SizeTrichYeu = _sizeTrichYeu; p.SizeTrichYeuCongVan = _sizeTrichYeuCongVan;
                p.SizeThanBai = _sizeThanBai; p.SizeNoiNhan = _sizeNoiNhan; p.SizeChuKy = _sizeChuKy;

                p.BoldQuocHieu = _boldQuocHieu; p.ItalicQuocHieu = _italicQuocHieu;
                p.BoldTieuNgu = _boldTieuNgu; p.ItalicTieuNgu = _italicTieuNgu;
                p.BoldCoQuan = _boldCoQuan; p.ItalicCoQuan = _italicCoQuan;
                p.BoldSoKyHieu = _boldSoKyHieu; p.ItalicSoKyHieu = _italicSoKyHieu;
                p.BoldDiaDanh = _boldDiaDanh; p.ItalicDiaDanh = _italicDiaDanh;
                p.BoldTenLoai = _boldTenLoai; p.ItalicTenLoai = _italicTenLoai;
                p.BoldTrichYeu = _boldTrichYeu; p.ItalicTrichYeu = _italicTrichYeu;
                p.BoldTrichYeuCongVan = _boldTrichYeuCongVan; p.ItalicTrichYeuCongVan = _italicTrichYeuCongVan;
                p.BoldThanBai = _boldThanBai; p.ItalicThanBai = _italicThanBai;
                p.BoldNoiNhan = _boldNoiNhan; p.ItalicNoiNhan = _italicNoiNhan;
                p.BoldChuKy = _boldChuKy; p.ItalicChuKy = _italicChuKy;

                // Đảm bảo ràng buộc của từng chuẩn trước khi lưu.
                p.ValidateAndClamp(rule);
            }
        }

        /// <summary>
        /// Clamps the profile before reading, so the form shows values within the standard's rules.
        /// The fields are then copied directly, since the setters would save after each field, and
        /// each one is notified.
        /// </summary>
        private void LoadCurrentTypographyStandard()
        {
            if (_personalization == null) return;
            TypographyProfile p = _personalization.GetTypographyByStandard(_selectedTypographyStandard);
            if (p != null)
            {
                RulePackType rule = RulePackTraits.FromStandardIndex(_selectedTypographyStandard);
                p.ValidateAndClamp(rule);

                _sizeQuocHieu = p.SizeQuocHieu; _sizeTieuNgu = p.SizeTieuNgu; _sizeCoQuan = p.SizeCoQuan; _sizeSoKyHieu = p.SizeSoKyHieu;
                _sizeDiaDanh = p.SizeDiaDanh; _sizeTenLoai = p.SizeTenLoai; _sizeTrichYeu = p.SizeTrichYeu; _sizeTrichYeuCongVan = p.SizeTrichYeuCongVan;
                _sizeThanBai = p.SizeThanBai; _sizeNoiNhan = p.SizeNoiNhan; _sizeChuKy = p.SizeChuKy;

                _boldQuocHieu = p.BoldQuocHieu; _italicQuocHieu = p.ItalicQuocHieu;
                _boldTieuNgu = p.BoldTieuNgu; _italicTieuNgu = p.ItalicTieuNgu;
                _boldCoQuan = p.BoldCoQuan; _italicCoQuan = p.ItalicCoQuan;
                _boldSoKyHieu = p.BoldSoKyHieu; _italicSoKyHieu = p.ItalicSoKyHieu;
                _boldDiaDanh = p.BoldDiaDanh; _italicDiaDanh = p.ItalicDiaDanh;
                _boldTenLoai = p.BoldTenLoai; _italicTenLoai = p.ItalicTenLoai;
                _boldTrichYeu = p.BoldTrichYeu; _italicTrichYeu = p.ItalicTrichYeu;
                _boldTrichYeuCongVan = p.BoldTrichYeuCongVan; _italicTrichYeuCongVan = p.ItalicTrichYeuCongVan;
                _boldThanBai = p.BoldThanBai; _italicThanBai = p.ItalicThanBai;
                _boldNoiNhan = p.BoldNoiNhan; _italicNoiNhan = p.ItalicNoiNhan;
                _boldChuKy = p.BoldChuKy; _italicChuKy = p.ItalicChuKy;

                OnPropertyChanged("SizeQuocHieu"); OnPropertyChanged("SizeTieuNgu"); OnPropertyChanged("SizeCoQuan"); OnPropertyChanged("SizeSoKyHieu");
                OnPropertyChanged("SizeDiaDanh"); OnPropertyChanged("SizeTenLoai"); OnPropertyChanged("SizeTrichYeu"); OnPropertyChanged("SizeTrichYeuCongVan");
                OnPropertyChanged("SizeThanBai"); OnPropertyChanged("SizeNoiNhan"); OnPropertyChanged("SizeChuKy");

                OnPropertyChanged("BoldQuocHieu"); OnPropertyChanged("ItalicQuocHieu");
                OnPropertyChanged("BoldTieuNgu"); OnPropertyChanged("ItalicTieuNgu");
                OnPropertyChanged("BoldCoQuan"); OnPropertyChanged("ItalicCoQuan");
                OnPropertyChanged("BoldSoKyHieu"); OnPropertyChanged("ItalicSoKyHieu");
                OnPropertyChanged("BoldDiaDanh"); OnPropertyChanged("ItalicDiaDanh");
                OnPropertyChanged("BoldTenLoai"); OnPropertyChanged("ItalicTenLoai");
                OnPropertyChanged("BoldTrichYeu"); OnPropertyChanged("ItalicTrichYeu");
                OnPropertyChanged("BoldTrichYeuCongVan"); OnPropertyChanged("ItalicTrichYeuCongVan");
                OnPropertyChanged("BoldThanBai"); OnPropertyChanged("ItalicThanBai");
                OnPropertyChanged("BoldNoiNhan"); OnPropertyChanged("ItalicNoiNhan");
                OnPropertyChanged("BoldChuKy"); OnPropertyChanged("ItalicChuKy");
                OnPropertyChanged("TypographyStatusDetail");
            }
        }

        /// <summary>
        /// Same structure as the margin reset, using the typography factories. Index 3 and unlisted
        /// indices put the ND30 defaults into the custom profile.
        /// </summary>
        private void ExecuteResetCurrentTypographyStandard()
        {
            if (_personalization == null) return;
            switch (_selectedTypographyStandard)
            {
                case 0:
                    _personalization.TypographyAdmin = TypographyProfile.CreateND30Default();
                    StatusMessage = "Đã khôi phục kích thước cỡ chữ chuẩn Nghị định 30 về mặc định.";
                    break;
                case 1:
                    _personalization.TypographyParty = TypographyProfile.CreateHD05Default();
                    StatusMessage = "Đã khôi phục kích thước cỡ chữ chuẩn Hướng dẫn 05 về mặc định.";
                    break;
                case 2:
                    _personalization.TypographyMilitary = TypographyProfile.CreateTT68Default();
                    StatusMessage = "Đã khôi phục kích thước cỡ chữ chuẩn Thông tư 68 về mặc định.";
                    break;
                case 4:
                    _personalization.TypographyYouth = TypographyProfile.CreateHD29Default();
                    StatusMessage = "Đã khôi phục kích thước cỡ chữ chuẩn Hướng dẫn 29 (Đoàn) về mặc định.";
                    break;
                default:
                    _personalization.TypographyCustom = TypographyProfile.CreateND30Default();
                    StatusMessage = "Đã khôi phục kích thước cỡ chữ Cá nhân về chuẩn Nghị định 30.";
                    break;
            }
            LoadCurrentTypographyStandard();
            NotifyHeaderSizeSet();
        }

        /// <summary>
        /// Serialized model taken at construction and after each successful save. Null means there
        /// is no baseline, and HasUnsavedChanges then reports false.
        /// </summary>
        private string _savedFingerprint;

        /// <summary>Hỏi đáp xác nhận của hộp thoại (gán từ PersonalizationWindow). Mặc định: luôn đồng ý.</summary>
        public Func<string, bool> ConfirmAction { get; set; }

        /// <summary>True khi nội dung trong hộp thoại khác với nội dung đã lưu.</summary>
        public bool HasUnsavedChanges
        {
            // Reading this runs Fingerprint, which first pushes the form into the model through
            // CaptureEdits. A read therefore updates the model as well as comparing it. Any
            // exception is reported as no changes.
            get
            {
                try { return _savedFingerprint != null && Fingerprint() != _savedFingerprint; }
                catch { return false; }
            }
        }

        /// <summary>
        /// The four standard indices and the two selected ids are blanked before serializing, so
        /// switching standard or slot alone is not a change, while any edited value is. The finally
        /// block restores them even if serialization throws. MaxJsonLength is raised so a large
        /// model stays under the serializer's length limit.
        /// </summary>
        private string Fingerprint()
        {
            // So sánh CẢ HAI: thông số chuẩn lẫn thay đổi trực tiếp trên các combo/textbox.
            CaptureEdits();
            int ag = _personalization.AgencyStandard, sg = _personalization.SignerStandard, mg = _personalization.MarginStandard, tg = _personalization.TypographyStandard;
            string sa = _personalization.SelectedAgencyId, ssl = _personalization.SelectedSignerId;
            string json;
            try
            {
                _personalization.AgencyStandard = 0; _personalization.SignerStandard = 0;
                _personalization.MarginStandard = 0; _personalization.TypographyStandard = 0;
                _personalization.SelectedAgencyId = null; _personalization.SelectedSignerId = null;
                json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(_personalization);
            }
            finally
            {
                _personalization.AgencyStandard = ag; _personalization.SignerStandard = sg;
                _personalization.MarginStandard = mg; _personalization.TypographyStandard = tg;
                _personalization.SelectedAgencyId = sa; _personalization.SelectedSignerId = ssl;
            }
            return json;
        }

        /// <summary>
        /// A failing snapshot clears the baseline instead of keeping an older one.
        /// </summary>
        private void MarkSaved()
        {
            try { _savedFingerprint = Fingerprint(); }
            catch { _savedFingerprint = null; }
        }

        /// <summary>
        /// Captures the form, writes it through the repository, then re-baselines. If the
        /// repository throws, MarkSaved is skipped and the old baseline stays in place.
        /// </summary>
        private void ExecuteSave()
        {
            try
            {
                CaptureEdits();

                _repo.SavePersonalization(_personalization);
                MarkSaved();
                IsSaved = true;
                StatusMessage = "Đã lưu. V-Format sẽ dùng thông tin này từ lần chuẩn hóa tiếp theo.";
            }
            catch (Exception ex)
            {
                IsSaved = false;
                StatusMessage = "Lỗi khi lưu: " + ex.Message;
            }
        }

        /// <summary>Đẩy mọi giá trị đang hiển thị trên form vào <see cref="_personalization"/> (gọi ở Lưu và trước khi so sánh khi đóng).</summary>
        private void CaptureEdits()
        {
            // The slot and profile saves run first, while the indices still point at what the form
            // shows. The standard indices, flags and reading options follow.
            SaveCurrentAgencySlot();
            SaveCurrentSignerSlot();
            SaveCurrentMarginStandard();
            SaveCurrentTypographyStandard();

            _personalization.AgencyStandard = _selectedAgencyStandard;
            _personalization.SignerStandard = _selectedSignerStandard;
            _personalization.MarginStandard = _selectedMarginStandard;
            _personalization.TypographyStandard = _selectedTypographyStandard;

            _personalization.UseCustomAgency = UseCustomAgency;
            _personalization.UseCustomSigner = UseCustomSigner;
            _personalization.UseCustomMargins = UseCustomMargins;
            _personalization.UseCustomParagraph = UseCustomParagraph;
            _personalization.UseCustomTypography = UseCustomTypography;

            _personalization.AmountFourAsTu = AmountFourAsTu;
            _personalization.AmountCapitalizeFirst = AmountCapitalizeFirst;
            _personalization.AmountZeroTensAsLe = AmountZeroTensAsLe;
            _personalization.AmountThousandAsNgan = AmountThousandAsNgan;

            List<AgencyProfile> agencies = GetCurrentAgencyList();
            // Selected ids are updated only when the current list has an item at the slot index;
            // otherwise the previous id stays.
            if (agencies.Count > _agencySlotIndex) _personalization.SelectedAgencyId = agencies[_agencySlotIndex].Id;

            List<SignerProfile> signers = GetCurrentSignerList();
            if (signers.Count > _signerSlotIndex) _personalization.SelectedSignerId = signers[_signerSlotIndex].Id;

            // Rebuilt so the selectors show names that were just typed.
            RefreshAgencySlotOptions();
            RefreshSignerSlotOptions();
        }

        /// <summary>
        /// Without a ConfirmAction the reset proceeds without asking. The default model is loaded
        /// without touching the repository, and the saved baseline is kept, so any difference from
        /// it shows as unsaved until Save.
        /// </summary>
        private void ExecuteReset()
        {
            if (ConfirmAction != null &&
                !ConfirmAction.Invoke("Khôi phục mặc định sẽ xóa mọi thông tin bạn đã nhập (cơ quan, người ký, lề, cỡ chữ) "
                    + "ở tất cả các mục và đưa về mẫu ban đầu.\n\nThay đổi chỉ được ghi lại khi bạn bấm Lưu. Bạn có muốn tiếp tục?"))
                return;
            _personalization = UserPersonalization.CreateDefault();
            LoadData(false);
            StatusMessage = "Đã đưa về mẫu ban đầu. Bấm Lưu để áp dụng, hoặc Đóng rồi chọn Không lưu để giữ thông tin cũ.";
        }

        private void ExecuteClose()
        {
            if (CloseAction != null) CloseAction();
        }

        /// <summary>
        /// The section flags and the selector visibility are raised only when the index really
        /// changes.
        /// </summary>
        public int SelectedSectionIndex 
        { 
            get { return _selectedSectionIndex; } 
            set 
            { 
                if (SetProperty(ref _selectedSectionIndex, value, "SelectedSectionIndex"))
                {
                    OnPropertyChanged("IsSectionAgency");
                    OnPropertyChanged("IsSectionSigner");
                    OnPropertyChanged("IsSectionMargins");
                    OnPropertyChanged("IsSectionTypography");
                    OnPropertyChanged("IsSectionTextTools");
                    OnPropertyChanged("StandardSelectorVisibility");
                }
            } 
        }

        /// <summary>
        /// Radio-style pair: the getter compares with one index, and the setter acts only on true.
        /// The false written when a radio is unchecked is ignored.
        /// </summary>
        public bool IsSectionAgency { get { return _selectedSectionIndex == 0; } set { if (value) SelectedSectionIndex = 0; } }
        public bool IsSectionSigner { get { return _selectedSectionIndex == 1; } set { if (value) SelectedSectionIndex = 1; } }
        public bool IsSectionMargins { get { return _selectedSectionIndex == 2; } set { if (value) SelectedSectionIndex = 2; } }
        public bool IsSectionTypography { get { return _selectedSectionIndex == 3; } set { if (value) SelectedSectionIndex = 3; } }
        public bool IsSectionTextTools { get { return _selectedSectionIndex == 4; } set { if (value) SelectedSectionIndex = 4; } }

        /// <summary>
        /// Badge text for each area depends only on its use-custom flag, and is renotified by that
        /// flag's setter.
        /// </summary>
        public string AgencyBadgeText { get { return _useCustomAgency ? "Đang dùng riêng" : "Theo quy chuẩn"; } }
        public string SignerBadgeText { get { return _useCustomSigner ? "Đang dùng riêng" : "Theo quy chuẩn"; } }
        public string MarginBadgeText { get { return _useCustomMargins ? "Đang dùng riêng" : "Theo quy chuẩn"; } }
        public string TypographyBadgeText { get { return _useCustomTypography ? "Đang dùng riêng" : "Theo quy chuẩn"; } }

        public string AgencyStatusDetail { get { return _useCustomAgency ? "✔ Đang bật: khi chuẩn hóa hoặc chèn đầu văn bản, V-Format dùng thông tin cơ quan ở đây." : "Đang tắt: V-Format dùng thông tin theo quy chuẩn chọn trên thanh công cụ Word."; } }
        public string SignerStatusDetail { get { return _useCustomSigner ? "✔ Đang bật: khi chuẩn hóa hoặc chèn chữ ký, V-Format dùng người ký và nơi nhận ở đây." : "Đang tắt: V-Format dùng khối ký theo quy chuẩn chọn trên thanh công cụ Word."; } }
        /// <summary>
        /// Margins are shown with at most one decimal: 20.0 shows as "20", 22.5 as "22.5".
        /// </summary>
        public string MarginStatusDetail { get { return _useCustomMargins ? string.Format("✔ Đang bật: V-Format căn lề trên {0:0.#} mm, dưới {1:0.#} mm, trái {2:0.#} mm, phải {3:0.#} mm.", _marginTopMm, _marginBottomMm, _marginLeftMm, _marginRightMm) : "Đang tắt: V-Format căn lề theo quy chuẩn chọn trên thanh công cụ Word."; } }
        public string TypographyStatusDetail { get { return _useCustomTypography ? "✔ Đang bật: khi chuẩn hóa và rà soát, V-Format dùng các cỡ chữ ở đây." : "Đang tắt: V-Format dùng cỡ chữ theo quy chuẩn chọn trên thanh công cụ Word."; } }

        /// <summary>
        /// Each area's default panel is visible only while that area's standard index is 3.
        /// </summary>
        public Visibility AgencyDefaultVisibility { get { return IsAgencyCustom ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility SignerDefaultVisibility { get { return IsSignerCustom ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility MarginDefaultVisibility { get { return IsMarginCustom ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility TypographyDefaultVisibility { get { return IsTypographyCustom ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// The getter reports the agency standard alone. The setter goes through all four standard
        /// setters, each saving its data under the old standard before loading the new one.
        /// </summary>
        public int SelectedStandardAll
        {
            get { return _selectedAgencyStandard; }
            set
            {
                SelectedAgencyStandard = value;
                SelectedSignerStandard = value;
                SelectedMarginStandard = value;
                SelectedTypographyStandard = value;
                OnPropertyChanged("SelectedStandardAll");
                OnPropertyChanged("IsAllND30"); OnPropertyChanged("IsAllHD05"); OnPropertyChanged("IsAllTT68"); OnPropertyChanged("IsAllCustom"); OnPropertyChanged("IsAllHD29");
            }
        }

        public bool IsAllND30 { get { return SelectedStandardAll == 0; } set { if (value) SelectedStandardAll = 0; } }
        public bool IsAllHD05 { get { return SelectedStandardAll == 1; } set { if (value) SelectedStandardAll = 1; } }
        public bool IsAllTT68 { get { return SelectedStandardAll == 2; } set { if (value) SelectedStandardAll = 2; } }
        public bool IsAllCustom { get { return SelectedStandardAll == 3; } set { if (value) SelectedStandardAll = 3; } }
        public bool IsAllHD29 { get { return SelectedStandardAll == 4; } set { if (value) SelectedStandardAll = 4; } }

        /// <summary>
        /// The standard selector is hidden only on section 4.
        /// </summary>
        public Visibility StandardSelectorVisibility { get { return _selectedSectionIndex == 4 ? Visibility.Collapsed : Visibility.Visible; } }

        /// <summary>
        /// Saves the current slot under the old standard, switches, and loads the same slot number
        /// under the new one. Example: slot 2 under standard 0, switching to standard 4, shows slot
        /// 2 of standard 4's list, padded with defaults if that list is shorter.
        /// </summary>
        public int SelectedAgencyStandard { get { return _selectedAgencyStandard; } set { if (_selectedAgencyStandard != value) { SaveCurrentAgencySlot(); _selectedAgencyStandard = value; OnPropertyChanged("SelectedAgencyStandard"); OnPropertyChanged("IsAgencyND30"); OnPropertyChanged("IsAgencyHD05"); OnPropertyChanged("IsAgencyTT68"); OnPropertyChanged("IsAgencyCustom"); OnPropertyChanged("IsAgencyHD29"); OnPropertyChanged("AgencyDefaultVisibility"); LoadCurrentAgencySlot(); } } }
        public bool IsAgencyND30 { get { return _selectedAgencyStandard == 0; } set { if (value) SelectedAgencyStandard = 0; } }
        public bool IsAgencyHD05 { get { return _selectedAgencyStandard == 1; } set { if (value) SelectedAgencyStandard = 1; } }
        public bool IsAgencyTT68 { get { return _selectedAgencyStandard == 2; } set { if (value) SelectedAgencyStandard = 2; } }
        public bool IsAgencyCustom { get { return _selectedAgencyStandard == 3; } set { if (value) SelectedAgencyStandard = 3; } }
        public bool IsAgencyHD29 { get { return _selectedAgencyStandard == 4; } set { if (value) SelectedAgencyStandard = 4; } }
        public bool UseCustomAgency { get { return _useCustomAgency; } set { if (SetProperty(ref _useCustomAgency, value, "UseCustomAgency")) { OnPropertyChanged("AgencyBadgeText"); OnPropertyChanged("AgencyStatusDetail"); } } }

        /// <summary>
        /// Negative values and writes made while labels are rewritten are ignored. A real change
        /// saves the old slot before loading the new one.
        /// </summary>
        public int AgencySlotIndex { get { return _agencySlotIndex; } set { if (_agencySlotIndex != value && value >= 0 && !_refreshingSlotOptions) { SaveCurrentAgencySlot(); _agencySlotIndex = value; OnPropertyChanged("AgencySlotIndex"); LoadCurrentAgencySlot(); } } }
        /// <summary>
        /// These per-type names all read and write the single shared slot index, whatever standard
        /// is selected.
        /// </summary>
        public int AdminSlotIndex { get { return AgencySlotIndex; } set { AgencySlotIndex = value; } }
        public int PartySlotIndex { get { return AgencySlotIndex; } set { AgencySlotIndex = value; } }
        public int MilitarySlotIndex { get { return AgencySlotIndex; } set { AgencySlotIndex = value; } }

        /// <summary>
        /// These aliases map onto standards 0, 1 and 2 through the regular agency properties, so
        /// they keep the same save-then-load behaviour.
        /// </summary>
        public int SelectedAgencyType { get { return SelectedAgencyStandard; } set { SelectedAgencyStandard = value; } }
        public bool IsAgencyAdmin { get { return IsAgencyND30; } set { IsAgencyND30 = value; } }
        public bool IsAgencyParty { get { return IsAgencyHD05; } set { IsAgencyHD05 = value; } }
        public bool IsAgencyMilitary { get { return IsAgencyTT68; } set { IsAgencyTT68 = value; } }

        public string AgencyAlias { get { return _agencyAlias; } set { SetProperty(ref _agencyAlias, value, "AgencyAlias"); } }
        public string ParentAgency { get { return _agencyParent; } set { SetProperty(ref _agencyParent, value, "ParentAgency"); } }
        public string AgencyName { get { return _agencyName; } set { SetProperty(ref _agencyName, value, "AgencyName"); } }
        public string Location { get { return _agencyLoc; } set { SetProperty(ref _agencyLoc, value, "Location"); } }
        public string CodePrefix { get { return _agencyPrefix; } set { SetProperty(ref _agencyPrefix, value, "CodePrefix"); } }

        /// <summary>
        /// The Admin, Party and Military field names all edit the same agency fields; the selected
        /// standard decides which profile the values reach.
        /// </summary>
        public string AdminAlias { get { return AgencyAlias; } set { AgencyAlias = value; } }
        public string AdminParent { get { return ParentAgency; } set { ParentAgency = value; } }
        public string AdminAgency { get { return AgencyName; } set { AgencyName = value; } }
        public string AdminLoc { get { return Location; } set { Location = value; } }
        public string AdminPrefix { get { return CodePrefix; } set { CodePrefix = value; } }

        public string PartyAlias { get { return AgencyAlias; } set { AgencyAlias = value; } }
        public string PartyParent { get { return ParentAgency; } set { ParentAgency = value; } }
        public string PartyAgency { get { return AgencyName; } set { AgencyName = value; } }
        public string PartyLoc { get { return Location; } set { Location = value; } }
        public string PartyPrefix { get { return CodePrefix; } set { CodePrefix = value; } }

        public string MilitaryAlias { get { return AgencyAlias; } set { AgencyAlias = value; } }
        public string MilitaryParent { get { return ParentAgency; } set { ParentAgency = value; } }
        public string MilitaryAgency { get { return AgencyName; } set { AgencyName = value; } }
        public string MilitaryLoc { get { return Location; } set { Location = value; } }
        public string MilitaryPrefix { get { return CodePrefix; } set { CodePrefix = value; } }

        /// <summary>
        /// Mirrors the agency standard setter: the current signer slot is saved, the index
        /// switches, and the same slot number is loaded under the new standard.
        /// </summary>
        public int SelectedSignerStandard { get { return _selectedSignerStandard; } set { if (_selectedSignerStandard != value) { SaveCurrentSignerSlot(); _selectedSignerStandard = value; OnPropertyChanged("SelectedSignerStandard"); OnPropertyChanged("IsSignerND30"); OnPropertyChanged("IsSignerHD05"); OnPropertyChanged("IsSignerTT68"); OnPropertyChanged("IsSignerCustom"); OnPropertyChanged("IsSignerHD29"); OnPropertyChanged("SignerDefaultVisibility"); LoadCurrentSignerSlot(); } } }
        public bool IsSignerND30 { get { return _selectedSignerStandard == 0; } set { if (value) SelectedSignerStandard = 0; } }
        public bool IsSignerHD05 { get { return _selectedSignerStandard == 1; } set { if (value) SelectedSignerStandard = 1; } }
        public bool IsSignerTT68 { get { return _selectedSignerStandard == 2; } set { if (value) SelectedSignerStandard = 2; } }
        public bool IsSignerCustom { get { return _selectedSignerStandard == 3; } set { if (value) SelectedSignerStandard = 3; } }
        public bool IsSignerHD29 { get { return _selectedSignerStandard == 4; } set { if (value) SelectedSignerStandard = 4; } }
        public bool UseCustomSigner { get { return _useCustomSigner; } set { if (SetProperty(ref _useCustomSigner, value, "UseCustomSigner")) { OnPropertyChanged("SignerBadgeText"); OnPropertyChanged("SignerStatusDetail"); } } }

        /// <summary>
        /// Follows the same guards as AgencySlotIndex, including the one that ignores writes while
        /// ApplySlotNames relabels the signer selector.
        /// </summary>
        public int SignerSlotIndex { get { return _signerSlotIndex; } set { if (_signerSlotIndex != value && value >= 0 && !_refreshingSlotOptions) { SaveCurrentSignerSlot(); _signerSlotIndex = value; OnPropertyChanged("SignerSlotIndex"); LoadCurrentSignerSlot(); } } }
        /// <summary>
        /// These fields reach the profile only through SaveCurrentSignerSlot, which runs on slot or
        /// standard changes and in CaptureEdits, not on each keystroke.
        /// </summary>
        public string AuthorityPrefix { get { return _authorityTitle; } set { SetProperty(ref _authorityTitle, value, "AuthorityPrefix"); } }
        public string Position { get { return _position; } set { SetProperty(ref _position, value, "Position"); } }
        public string MilitaryRank { get { return _militaryRank; } set { SetProperty(ref _militaryRank, value, "MilitaryRank"); } }
        public string SignerName { get { return _fullName; } set { SetProperty(ref _fullName, value, "SignerName"); } }
        public string RecipientList { get { return _recipientList; } set { SetProperty(ref _recipientList, value, "RecipientList"); } }
        /// <summary>
        /// A second name for the recipient list; writes go through RecipientList, so only that name
        /// is notified.
        /// </summary>
        public string RecipientContent { get { return _recipientList; } set { RecipientList = value; } }

        public string Storage { get { return _storage; } set { SetProperty(ref _storage, value, "Storage"); } }

        /// <summary>
        /// Also refreshes the reset button text, which depends on the margin standard, before
        /// loading the new standard's profile.
        /// </summary>
        public int SelectedMarginStandard { get { return _selectedMarginStandard; } set { if (_selectedMarginStandard != value) { SaveCurrentMarginStandard(); _selectedMarginStandard = value; OnPropertyChanged("SelectedMarginStandard"); OnPropertyChanged("IsMarginND30"); OnPropertyChanged("IsMarginHD05"); OnPropertyChanged("IsMarginTT68"); OnPropertyChanged("IsMarginCustom"); OnPropertyChanged("IsMarginHD29"); OnPropertyChanged("MarginDefaultVisibility"); OnPropertyChanged("ResetMarginStandardText"); LoadCurrentMarginStandard(); } } }
        public bool IsMarginND30 { get { return _selectedMarginStandard == 0; } set { if (value) SelectedMarginStandard = 0; } }
        public bool IsMarginHD05 { get { return _selectedMarginStandard == 1; } set { if (value) SelectedMarginStandard = 1; } }
        public bool IsMarginTT68 { get { return _selectedMarginStandard == 2; } set { if (value) SelectedMarginStandard = 2; } }
        public bool IsMarginCustom { get { return _selectedMarginStandard == 3; } set { if (value) SelectedMarginStandard = 3; } }
        public bool IsMarginHD29 { get { return _selectedMarginStandard == 4; } set { if (value) SelectedMarginStandard = 4; } }
        public bool UseCustomMargins { get { return _useCustomMargins; } set { if (SetProperty(ref _useCustomMargins, value, "UseCustomMargins")) { OnPropertyChanged("MarginBadgeText"); OnPropertyChanged("MarginStatusDetail"); } } }
        /// <summary>
        /// Raises only its own change; no badge or status text depends on it.
        /// </summary>
        public bool UseCustomParagraph { get { return _useCustomParagraph; } set { SetProperty(ref _useCustomParagraph, value, "UseCustomParagraph"); } }

        // ===== TÙY CHỈNH CHUYỂN SỐ THÀNH CHỮ (CỤC BỘ) =====
        public bool AmountFourAsBon { get { return !_amountFourAsTu; } set { if (value) AmountFourAsTu = false; } }
        /// <summary>
        /// Two radio buttons share one flag. The inverse property acts only on true and is
        /// renotified here because it is computed; every change also refreshes the preview and the
        /// badge.
        /// </summary>
        public bool AmountFourAsTu
        {
            get { return _amountFourAsTu; }
            set
            {
                if (SetProperty(ref _amountFourAsTu, value, "AmountFourAsTu"))
                {
                    OnPropertyChanged("AmountFourAsBon");
                    RaiseAmountPreviewChanged();
                }
            }
        }

        /// <summary>
        /// Only the preview depends on this flag; the badge text does not mention capitalization.
        /// </summary>
        public bool AmountCapitalizeFirst
        {
            get { return _amountCapitalizeFirst; }
            set { if (SetProperty(ref _amountCapitalizeFirst, value, "AmountCapitalizeFirst")) RaiseAmountPreviewChanged(); }
        }

        /// <summary>
        /// Inverse of AmountZeroTensAsLe for the second radio. Setting it to false does nothing;
        /// setting it to true clears the flag.
        /// </summary>
        public bool AmountZeroTensAsLinh { get { return !_amountZeroTensAsLe; } set { if (value) AmountZeroTensAsLe = false; } }
        public bool AmountZeroTensAsLe
        {
            get { return _amountZeroTensAsLe; }
            set
            {
                if (SetProperty(ref _amountZeroTensAsLe, value, "AmountZeroTensAsLe"))
                {
                    OnPropertyChanged("AmountZeroTensAsLinh");
                    RaiseAmountPreviewChanged();
                }
            }
        }

        /// <summary>
        /// Same pairing for the thousands word. Only true writes act, and the paired property is
        /// renotified by AmountThousandAsNgan.
        /// </summary>
        public bool AmountThousandAsNghin { get { return !_amountThousandAsNgan; } set { if (value) AmountThousandAsNgan = false; } }
        public bool AmountThousandAsNgan
        {
            get { return _amountThousandAsNgan; }
            set
            {
                if (SetProperty(ref _amountThousandAsNgan, value, "AmountThousandAsNgan"))
                {
                    OnPropertyChanged("AmountThousandAsNghin");
                    RaiseAmountPreviewChanged();
                }
            }
        }

        /// <summary>
        /// Changing the input refreshes only the preview; the reading options are untouched.
        /// </summary>
        public string AmountPreviewInput
        {
            get { return _amountPreviewInput; }
            set { if (SetProperty(ref _amountPreviewInput, value, "AmountPreviewInput")) OnPropertyChanged("AmountPreviewText"); }
        }

        /// <summary>
        /// Recomputed on every read. Empty or whitespace input gives a prompt; otherwise
        /// VndAmountReader converts with the current options, and its error text is shown when
        /// conversion fails.
        /// </summary>
        public string AmountPreviewText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_amountPreviewInput))
                    return "Nhập một số tiền để xem trước.";
                string text, error;
                if (!VndAmountReader.TryConvert(_amountPreviewInput, CurrentVndReadingOptions(), out text, out error))
                    return error;
                return text;
            }
        }

        /// <summary>
        /// With all three flags false it reads "Đọc số: bốn · linh · nghìn". Capitalization is not
        /// part of the badge.
        /// </summary>
        public string TextToolsBadgeText
        {
            get
            {
                return string.Format("Đọc số: {0} · {1} · {2}",
                    _amountFourAsTu ? "tư" : "bốn",
                    _amountZeroTensAsLe ? "lẻ" : "linh",
                    _amountThousandAsNgan ? "ngàn" : "nghìn");
            }
        }

        /// <summary>
        /// Builds a fresh options object from the four fields on every call, so the preview always
        /// reflects the latest flags.
        /// </summary>
        private VndReadingOptions CurrentVndReadingOptions()
        {
            return new VndReadingOptions
            {
                FourAsTu = _amountFourAsTu,
                CapitalizeFirst = _amountCapitalizeFirst,
                ZeroTensAsLe = _amountZeroTensAsLe,
                ThousandAsNgan = _amountThousandAsNgan
            };
        }

        private void RaiseAmountPreviewChanged()
        {
            OnPropertyChanged("AmountPreviewText");
            OnPropertyChanged("TextToolsBadgeText");
        }

        /// <summary>
        /// Each margin edit saves the whole margin form into the profile at once and refreshes the
        /// status text that quotes these values.
        /// </summary>
        public float MarginTopMm { get { return _marginTopMm; } set { if (SetProperty(ref _marginTopMm, value, "MarginTopMm")) { SaveCurrentMarginStandard(); OnPropertyChanged("MarginStatusDetail"); } } }
        public float MarginBottomMm { get { return _marginBottomMm; } set { if (SetProperty(ref _marginBottomMm, value, "MarginBottomMm")) { SaveCurrentMarginStandard(); OnPropertyChanged("MarginStatusDetail"); } } }
        public float MarginLeftMm { get { return _marginLeftMm; } set { if (SetProperty(ref _marginLeftMm, value, "MarginLeftMm")) { SaveCurrentMarginStandard(); OnPropertyChanged("MarginStatusDetail"); } } }
        public float MarginRightMm { get { return _marginRightMm; } set { if (SetProperty(ref _marginRightMm, value, "MarginRightMm")) { SaveCurrentMarginStandard(); OnPropertyChanged("MarginStatusDetail"); } } }

        /// <summary>
        /// Formats with up to two decimals in the invariant culture, then swaps the point for a
        /// comma when the previous text contained one. Example: 1.5 with previous "1,25" gives
        /// "1,5"; with previous "1" it gives "1.5"; 2.0 gives "2".
        /// </summary>
        public static string FormatIndentDisplay(float value, string originalText = null)
        {
            if (!string.IsNullOrEmpty(originalText) && originalText.Contains(","))
            {
                return value.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
            }
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text typed here is parsed by the same routine the repository provides.
        /// </summary>
        public static bool TryParseFlexibleFloat(string input, out float result)
        {
            return JsonProfileRepository.TryParseFlexibleFloat(input, out result);
        }

        /// <summary>
        /// Text that fails to parse is kept as typed but leaves the number and the profile
        /// untouched. Parsed values of 50 or more become hundredths, so "127" gives 1.27 cm. The
        /// text is not reformatted here; NormalizeIndentText does that.
        /// </summary>
        public string FirstLineIndentCmText
        {
            get { return _firstLineIndentCmText; }
            set
            {
                if (SetProperty(ref _firstLineIndentCmText, value, "FirstLineIndentCmText"))
                {
                    float parsed;
                    if (TryParseFlexibleFloat(value, out parsed))
                    {
                        if (parsed >= 50.0f) parsed = parsed / 100.0f;
                        _firstLineIndentCm = parsed;
                        OnPropertyChanged("FirstLineIndentCm");
                        SaveCurrentMarginStandard();
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes before comparing, so setting 127 while the value is already 1.27 changes
        /// nothing and raises nothing. A real change reformats the text in the same separator style
        /// and saves the margins.
        /// </summary>
        public float FirstLineIndentCm
        {
            get { return _firstLineIndentCm; }
            set
            {
                if (value >= 50.0f) value = value / 100.0f;
                if (SetProperty(ref _firstLineIndentCm, value, "FirstLineIndentCm"))
                {
                    _firstLineIndentCmText = FormatIndentDisplay(value, _firstLineIndentCmText);
                    OnPropertyChanged("FirstLineIndentCmText");
                    SaveCurrentMarginStandard();
                }
            }
        }

        /// <summary>
        /// Rewrites the text from the stored number, so "1,50" becomes "1,5". Text that never
        /// parsed falls back to the last valid value.
        /// </summary>
        public void NormalizeIndentText()
        {
            _firstLineIndentCmText = FormatIndentDisplay(_firstLineIndentCm, _firstLineIndentCmText);
            OnPropertyChanged("FirstLineIndentCmText");
        }

        /// <summary>
        /// Unlike the indent text, a parsed spacing is stored as typed, with no hundredths rule.
        /// </summary>
        public string SpacingAfterPtText
        {
            get { return _spacingAfterPtText; }
            set
            {
                if (SetProperty(ref _spacingAfterPtText, value, "SpacingAfterPtText"))
                {
                    float parsed;
                    if (TryParseFlexibleFloat(value, out parsed))
                    {
                        _spacingAfterPt = parsed;
                        OnPropertyChanged("SpacingAfterPt");
                        SaveCurrentMarginStandard();
                    }
                }
            }
        }

        /// <summary>
        /// Reformats the text in the previous separator style and saves the margins, only when the
        /// value changes.
        /// </summary>
        public float SpacingAfterPt
        {
            get { return _spacingAfterPt; }
            set
            {
                if (SetProperty(ref _spacingAfterPt, value, "SpacingAfterPt"))
                {
                    _spacingAfterPtText = FormatIndentDisplay(value, _spacingAfterPtText);
                    OnPropertyChanged("SpacingAfterPtText");
                    SaveCurrentMarginStandard();
                }
            }
        }

        /// <summary>
        /// Rewrites the spacing text from the stored number, discarding any unparsed entry.
        /// </summary>
        public void NormalizeSpacingAfterText()
        {
            _spacingAfterPtText = FormatIndentDisplay(_spacingAfterPt, _spacingAfterPtText);
            OnPropertyChanged("SpacingAfterPtText");
        }

        /// <summary>
        /// Saved into the profile on each change; SaveCurrentMarginStandard stores null as "1.15
        /// lines".
        /// </summary>
        public string LineSpacingRule { get { return _lineSpacingRule; } set { if (SetProperty(ref _lineSpacingRule, value, "LineSpacingRule")) { SaveCurrentMarginStandard(); } } }
        /// <summary>
        /// Index 3 and unlisted indices fall back to the ND30 wording, matching what the reset
        /// actually does for them.
        /// </summary>
        public string ResetMarginStandardText { get { switch (_selectedMarginStandard) { case 0: return "Đặt lại lề chuẩn Nghị định 30 (20 - 20 - 30 - 15 mm)"; case 1: return "Đặt lại lề chuẩn Hướng dẫn 05 (20 - 20 - 30 - 15 mm)"; case 2: return "Đặt lại lề chuẩn Thông tư 68 (20 - 20 - 30 - 15 mm)"; case 4: return "Đặt lại lề chuẩn Hướng dẫn 29 - Đoàn (20 - 20 - 30 - 20 mm, thụt 1,27 cm)"; default: return "Đặt lại lề về chuẩn Nghị định 30"; } } }

        /// <summary>
        /// Saves under the old standard, switches, refreshes labels, and loads the new profile. It
        /// then renotifies the header-size flags, because the load writes the sizes without raising
        /// them.
        /// </summary>
        public int SelectedTypographyStandard { get { return _selectedTypographyStandard; } set { if (_selectedTypographyStandard != value) { SaveCurrentTypographyStandard(); _selectedTypographyStandard = value; OnPropertyChanged("SelectedTypographyStandard"); OnPropertyChanged("IsTypographyND30"); OnPropertyChanged("IsTypographyHD05"); OnPropertyChanged("IsTypographyTT68"); OnPropertyChanged("IsTypographyCustom"); OnPropertyChanged("IsTypographyHD29"); OnPropertyChanged("TypographyDefaultVisibility"); OnPropertyChanged("ResetTypographyStandardText"); NotifyTypographyLabels(); LoadCurrentTypographyStandard(); NotifyHeaderSizeSet(); } } }

        // Bộ cỡ chữ 2 mức cho dòng đầu văn bản: Lớn = 13/14/14, Nhỏ (mặc định) = 12/13/13.
        // Áp cho cả 2 mức (Nghị định 30 và Cá nhân). Mẫu chuẩn khác giữ nguyên thông số riêng.
        public Visibility HeaderSizeSetVisibility { get { return (IsTypographyND30 || IsTypographyCustom) ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Compares exact values for the three header sizes. Any other combination makes both this
        /// and IsHeaderSizeSmall false.
        /// </summary>
        public bool IsHeaderSizeLarge
        {
            get { return _sizeQuocHieu == 13f && _sizeTieuNgu == 14f && _sizeDiaDanh == 14f; }
            set { if (value) ApplyHeaderSizeSet(13f, 14f, 14f); }
        }
        public bool IsHeaderSizeSmall
        {
            get { return _sizeQuocHieu == 12f && _sizeTieuNgu == 13f && _sizeDiaDanh == 13f; }
            set { if (value) ApplyHeaderSizeSet(12f, 13f, 13f); }
        }
        /// <summary>
        /// Each size goes through its setter, so each rounds and saves the typography profile; the
        /// flags and the panel visibility are renotified afterwards.
        /// </summary>
        private void ApplyHeaderSizeSet(float quocHieu, float tieuNgu, float diaDanh)
        {
            SizeQuocHieu = quocHieu;
            SizeTieuNgu = tieuNgu;
            SizeDiaDanh = diaDanh;
            NotifyHeaderSizeSet();
        }
        private void NotifyHeaderSizeSet()
        {
            OnPropertyChanged("HeaderSizeSetVisibility");
            OnPropertyChanged("IsHeaderSizeLarge");
            OnPropertyChanged("IsHeaderSizeSmall");
        }
        public bool IsTypographyND30 { get { return _selectedTypographyStandard == 0; } set { if (value) SelectedTypographyStandard = 0; } }
        public bool IsTypographyHD05 { get { return _selectedTypographyStandard == 1; } set { if (value) SelectedTypographyStandard = 1; } }
        public bool IsTypographyTT68 { get { return _selectedTypographyStandard == 2; } set { if (value) SelectedTypographyStandard = 2; } }
        public bool IsTypographyCustom { get { return _selectedTypographyStandard == 3; } set { if (value) SelectedTypographyStandard = 3; } }
        public bool IsTypographyHD29 { get { return _selectedTypographyStandard == 4; } set { if (value) SelectedTypographyStandard = 4; } }
        /// <summary>
        /// Toggles only the badge and status text; the sizes stay as they are.
        /// </summary>
        public bool UseCustomTypography { get { return _useCustomTypography; } set { if (SetProperty(ref _useCustomTypography, value, "UseCustomTypography")) { OnPropertyChanged("TypographyBadgeText"); OnPropertyChanged("TypographyStatusDetail"); } } }

        /// <summary>
        /// Sizes are rounded to whole points before being compared with the stored value.
        /// Math.Round on a double rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14.
        /// Only the QuocHieu, TieuNgu and DiaDanh setters also renotify the header-size flags,
        /// since those three sizes define them.
        /// </summary>
        public float SizeQuocHieu { get { return _sizeQuocHieu; } set { if (SetProperty(ref _sizeQuocHieu, (float)Math.Round(value), "SizeQuocHieu")) { SaveCurrentTypographyStandard(); OnPropertyChanged("IsHeaderSizeLarge"); OnPropertyChanged("IsHeaderSizeSmall"); } } }
        public float SizeTieuNgu { get { return _sizeTieuNgu; } set { if (SetProperty(ref _sizeTieuNgu, (float)Math.Round(value), "SizeTieuNgu")) { SaveCurrentTypographyStandard(); OnPropertyChanged("IsHeaderSizeLarge"); OnPropertyChanged("IsHeaderSizeSmall"); } } }
        public float SizeCoQuan { get { return _sizeCoQuan; } set { if (SetProperty(ref _sizeCoQuan, (float)Math.Round(value), "SizeCoQuan")) SaveCurrentTypographyStandard(); } }
        public float SizeSoKyHieu { get { return _sizeSoKyHieu; } set { if (SetProperty(ref _sizeSoKyHieu, (float)Math.Round(value), "SizeSoKyHieu")) SaveCurrentTypographyStandard(); } }
        public float SizeDiaDanh { get { return _sizeDiaDanh; } set { if (SetProperty(ref _sizeDiaDanh, (float)Math.Round(value), "SizeDiaDanh")) { SaveCurrentTypographyStandard(); OnPropertyChanged("IsHeaderSizeLarge"); OnPropertyChanged("IsHeaderSizeSmall"); } } }
        public float SizeTenLoai { get { return _sizeTenLoai; } set { if (SetProperty(ref _sizeTenLoai, (float)Math.Round(value), "SizeTenLoai")) SaveCurrentTypographyStandard(); } }
        public float SizeTrichYeu { get { return _sizeTrichYeu; } set { if (SetProperty(ref _sizeTrichYeu, (float)Math.Round(value), "SizeTrichYeu")) SaveCurrentTypographyStandard(); } }
        public float SizeTrichYeuCongVan { get { return _sizeTrichYeuCongVan; } set { if (SetProperty(ref _sizeTrichYeuCongVan, (float)Math.Round(value), "SizeTrichYeuCongVan")) SaveCurrentTypographyStandard(); } }

        /// <summary>
        /// Every style change saves the typography profile at once, which also reapplies
        /// ValidateAndClamp to that profile.
        /// </summary>
        public bool BoldQuocHieu { get { return _boldQuocHieu; } set { if (SetProperty(ref _boldQuocHieu, value, "BoldQuocHieu")) SaveCurrentTypographyStandard(); } }
        public bool ItalicQuocHieu { get { return _italicQuocHieu; } set { if (SetProperty(ref _italicQuocHieu, value, "ItalicQuocHieu")) SaveCurrentTypographyStandard(); } }
        public bool BoldTieuNgu { get { return _boldTieuNgu; } set { if (SetProperty(ref _boldTieuNgu, value, "BoldTieuNgu")) SaveCurrentTypographyStandard(); } }
        public bool ItalicTieuNgu { get { return _italicTieuNgu; } set { if (SetProperty(ref _italicTieuNgu, value, "ItalicTieuNgu")) SaveCurrentTypographyStandard(); } }
        public bool BoldCoQuan { get { return _boldCoQuan; } set { if (SetProperty(ref _boldCoQuan, value, "BoldCoQuan")) SaveCurrentTypographyStandard(); } }
        public bool ItalicCoQuan { get { return _italicCoQuan; } set { if (SetProperty(ref _italicCoQuan, value, "ItalicCoQuan")) SaveCurrentTypographyStandard(); } }
        public bool BoldSoKyHieu { get { return _boldSoKyHieu; } set { if (SetProperty(ref _boldSoKyHieu, value, "BoldSoKyHieu")) SaveCurrentTypographyStandard(); } }
        public bool ItalicSoKyHieu { get { return _italicSoKyHieu; } set { if (SetProperty(ref _italicSoKyHieu, value, "ItalicSoKyHieu")) SaveCurrentTypographyStandard(); } }
        public bool BoldDiaDanh { get { return _boldDiaDanh; } set { if (SetProperty(ref _boldDiaDanh, value, "BoldDiaDanh")) SaveCurrentTypographyStandard(); } }
        public bool ItalicDiaDanh { get { return _italicDiaDanh; } set { if (SetProperty(ref _italicDiaDanh, value, "ItalicDiaDanh")) SaveCurrentTypographyStandard(); } }
        public bool BoldTenLoai { get { return _boldTenLoai; } set { if (SetProperty(ref _boldTenLoai, value, "BoldTenLoai")) SaveCurrentTypographyStandard(); } }
        public bool ItalicTenLoai { get { return _italicTenLoai; } set { if (SetProperty(ref _italicTenLoai, value, "ItalicTenLoai")) SaveCurrentTypographyStandard(); } }
        public bool BoldTrichYeu { get { return _boldTrichYeu; } set { if (SetProperty(ref _boldTrichYeu, value, "BoldTrichYeu")) SaveCurrentTypographyStandard(); } }
        public bool ItalicTrichYeu { get { return _italicTrichYeu; } set { if (SetProperty(ref _italicTrichYeu, value, "ItalicTrichYeu")) SaveCurrentTypographyStandard(); } }
        public bool BoldTrichYeuCongVan { get { return _boldTrichYeuCongVan; } set { if (SetProperty(ref _boldTrichYeuCongVan, value, "BoldTrichYeuCongVan")) SaveCurrentTypographyStandard(); } }
        public bool ItalicTrichYeuCongVan { get { return _italicTrichYeuCongVan; } set { if (SetProperty(ref _italicTrichYeuCongVan, value, "ItalicTrichYeuCongVan")) SaveCurrentTypographyStandard(); } }
        public bool BoldThanBai { get { return _boldThanBai; } set { if (SetProperty(ref _boldThanBai, value, "BoldThanBai")) SaveCurrentTypographyStandard(); } }
        public bool ItalicThanBai { get { return _italicThanBai; } set { if (SetProperty(ref _italicThanBai, value, "ItalicThanBai")) SaveCurrentTypographyStandard(); } }
        public bool BoldNoiNhan { get { return _boldNoiNhan; } set { if (SetProperty(ref _boldNoiNhan, value, "BoldNoiNhan")) SaveCurrentTypographyStandard(); } }
        public bool ItalicNoiNhan { get { return _italicNoiNhan; } set { if (SetProperty(ref _italicNoiNhan, value, "ItalicNoiNhan")) SaveCurrentTypographyStandard(); } }
        public bool BoldChuKy { get { return _boldChuKy; } set { if (SetProperty(ref _boldChuKy, value, "BoldChuKy")) SaveCurrentTypographyStandard(); } }
        public bool ItalicChuKy { get { return _italicChuKy; } set { if (SetProperty(ref _italicChuKy, value, "ItalicChuKy")) SaveCurrentTypographyStandard(); } }

        public float SizeThanBai { get { return _sizeThanBai; } set { if (SetProperty(ref _sizeThanBai, (float)Math.Round(value), "SizeThanBai")) SaveCurrentTypographyStandard(); } }
        public float SizeNoiNhan { get { return _sizeNoiNhan; } set { if (SetProperty(ref _sizeNoiNhan, (float)Math.Round(value), "SizeNoiNhan")) SaveCurrentTypographyStandard(); } }
        public float SizeChuKy { get { return _sizeChuKy; } set { if (SetProperty(ref _sizeChuKy, (float)Math.Round(value), "SizeChuKy")) SaveCurrentTypographyStandard(); } }
        /// <summary>
        /// Index 3 and unlisted indices use the ND30 wording, as the typography reset does.
        /// </summary>
        public string ResetTypographyStandardText { get { switch (_selectedTypographyStandard) { case 0: return "Đặt lại toàn bộ cỡ chữ chuẩn Nghị định 30"; case 1: return "Đặt lại toàn bộ cỡ chữ chuẩn Hướng dẫn 05"; case 2: return "Đặt lại toàn bộ cỡ chữ chuẩn Thông tư 68"; case 4: return "Đặt lại toàn bộ cỡ chữ chuẩn Hướng dẫn 29 (Đoàn)"; default: return "Đặt lại cỡ chữ về chuẩn Nghị định 30"; } } }

        /// <summary>
        /// Label texts depend only on the typography standard. NotifyTypographyLabels must run
        /// whenever that index changes, as the standard setter and LoadData do.
        /// </summary>
        public string LabelQuocHieu { get { switch (_selectedTypographyStandard) { case 0: return "Quốc hiệu (NĐ 30: 12-13, mặc định 13):"; case 1: return "Tiêu đề Đảng hiệu (HĐ 05: chuẩn 15):"; case 2: return "Quốc hiệu (TT 68: chuẩn 13):"; case 4: return "Tiêu đề 'ĐOÀN TNCS HỒ CHÍ MINH' (HD 29: chuẩn 15):"; default: return "Quốc hiệu:"; } } }
        public string LabelTieuNgu { get { switch (_selectedTypographyStandard) { case 0: return "Tiêu ngữ (NĐ 30: 13-14, mặc định 14):"; case 1: return "Tiêu ngữ / Tiêu đề phụ (HĐ 05: 14):"; case 2: return "Tiêu ngữ (TT 68: chuẩn 13):"; case 4: return "Tiêu ngữ (HD 29: không dùng - văn bản Đoàn không có Tiêu ngữ):"; default: return "Tiêu ngữ:"; } } }
        public string LabelCoQuan { get { switch (_selectedTypographyStandard) { case 0: return "Cơ quan ban hành (NĐ 30: 12-13, chuẩn 13):"; case 1: return "Cơ quan ban hành (HĐ 05: 13-14, chuẩn 14):"; case 2: return "Cơ quan ban hành (TT 68: chuẩn 13):"; case 4: return "Cơ quan ban hành (HD 29: chuẩn 14, cấp trên đứng thường):"; default: return "Cơ quan ban hành:"; } } }
        public string LabelSoKyHieu { get { switch (_selectedTypographyStandard) { case 0: return "Số và ký hiệu (NĐ 30: 13):"; case 1: return "Số và ký hiệu (HĐ 05: 14):"; case 2: return "Số và ký hiệu (TT 68: chuẩn 13):"; case 4: return "Số và ký hiệu (HD 29: chuẩn 14, 'Số: 245-CV/TWĐTN-VP'):"; default: return "Số và ký hiệu:"; } } }
        public string LabelDiaDanh { get { switch (_selectedTypographyStandard) { case 0: return "Địa danh, ngày tháng (NĐ 30: 13-14, chuẩn 14):"; case 1: return "Địa danh, ngày tháng (HĐ 05: 13-14, chuẩn 14):"; case 2: return "Địa danh, ngày tháng (TT 68: chuẩn 13):"; case 4: return "Địa điểm, ngày tháng (HD 29: chuẩn 13, nghiêng):"; default: return "Địa danh, ngày tháng:"; } } }
        public string LabelTenLoai { get { switch (_selectedTypographyStandard) { case 0: return "Tên loại văn bản (NĐ 30: 13-14, chuẩn 14):"; case 1: return "Tên loại văn bản (HĐ 05: 15-16, chuẩn 15):"; case 2: return "Tên loại văn bản (TT 68: chuẩn 14):"; case 4: return "Tên loại văn bản (HD 29: chuẩn 16):"; default: return "Tên loại văn bản:"; } } }
        public string LabelTrichYeu { get { switch (_selectedTypographyStandard) { case 0: return "Trích yếu văn bản có tên loại (NĐ 30: 13-14, chuẩn 14):"; case 1: return "Trích yếu văn bản có tên loại (HĐ 05: 14-15, chuẩn 14):"; case 2: return "Trích yếu văn bản có tên loại (TT 68: chuẩn 14):"; case 4: return "Trích yếu văn bản có tên loại (HD 29: chuẩn 14, đậm):"; default: return "Trích yếu văn bản có tên loại:"; } } }
        public string LabelTrichYeuCongVan { get { switch (_selectedTypographyStandard) { case 0: return "Trích yếu công văn 'V/v...' (NĐ 30: 12-13, chuẩn 12):"; case 1: return "Trích yếu công văn 'V/v...' (HĐ 05: chuẩn 12, nghiêng):"; case 2: return "Trích yếu công văn 'V/v...' (TT 68: chuẩn 12):"; case 4: return "Trích yếu công văn 'V/v...' (HD 29: chuẩn 12, nghiêng):"; default: return "Trích yếu công văn 'V/v...':"; } } }
        public string LabelThanBai { get { switch (_selectedTypographyStandard) { case 0: return "Thân bài nội dung (NĐ 30: 13-14, chuẩn 14):"; case 1: return "Thân bài nội dung (HĐ 05: 14-15, chuẩn 14):"; case 2: return "Thân bài nội dung (TT 68: chuẩn 14):"; case 4: return "Thân bài nội dung (HD 29: chuẩn 14):"; default: return "Thân bài nội dung:"; } } }
        public string LabelNoiNhan { get { switch (_selectedTypographyStandard) { case 0: return "Khối Nơi nhận (NĐ 30: 11-12, chuẩn 11):"; case 1: return "Khối Nơi nhận (HĐ 05: 12, tiêu đề 14):"; case 2: return "Khối Nơi nhận (TT 68: chuẩn 11, TĐ 12):"; case 4: return "Khối Nơi nhận (HD 29: chuẩn 11, 'Nơi nhận:' 13 đậm):"; default: return "Khối Nơi nhận:"; } } }
        public string LabelChuKy { get { switch (_selectedTypographyStandard) { case 0: return "Khối Người ký (NĐ 30: 13-14, chuẩn 14):"; case 1: return "Khối Người ký (HĐ 05: chuẩn 14):"; case 2: return "Khối Người ký (TT 68: chuẩn 14):"; case 4: return "Khối Người ký (HD 29: chuẩn 14, chức vụ không đậm):"; default: return "Khối Người ký:"; } } }

        private void NotifyTypographyLabels()
        {
            OnPropertyChanged("LabelQuocHieu"); OnPropertyChanged("LabelTieuNgu"); OnPropertyChanged("LabelCoQuan"); OnPropertyChanged("LabelSoKyHieu");
            OnPropertyChanged("LabelDiaDanh"); OnPropertyChanged("LabelTenLoai"); OnPropertyChanged("LabelTrichYeu"); OnPropertyChanged("LabelTrichYeuCongVan");
            OnPropertyChanged("LabelThanBai"); OnPropertyChanged("LabelNoiNhan"); OnPropertyChanged("LabelChuKy");
        }

        /// <summary>
        /// Overwritten by load errors, saves and resets; nothing clears it otherwise.
        /// </summary>
        public string StatusMessage { get { return _statusMessage; } set { SetProperty(ref _statusMessage, value, "StatusMessage"); } }
        /// <summary>
        /// Set true only by a successful save and false by a failed one; no other code here changes
        /// it.
        /// </summary>
        public bool IsSaved { get { return _isSaved; } set { SetProperty(ref _isSaved, value, "IsSaved"); } }
    }
}
