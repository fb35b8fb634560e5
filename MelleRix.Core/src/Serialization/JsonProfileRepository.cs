/*
 * Stores and restores a user's personalization settings as one JSON object in a file, and hands
 * out built-in rule profiles that come from code rather than from disk. SavePersonalization
 * flattens the settings into dictionaries with snake_case keys and serializes them with
 * JavaScriptSerializer. It writes a temporary file and swaps it in with File.Replace, keeps the
 * previous parsable file as a .bak copy, and mirrors the output to user_presets.json in the same
 * directory. LoadPersonalization tries the main file, then the .bak, then that mirror, then
 * user_presets.json in the application directory, and writes back the first one that parses; if
 * none parses, it saves and returns defaults. ParsePersonalizationJson starts from
 * UserPersonalization.CreateDefault and overlays only the keys present. The GetString, GetFloat
 * and GetBool helpers supply a fallback when a key is missing or, for numbers and flags, cannot be
 * read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using MelleRix.Core.Rules;
using MelleRix.Core.Models;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Interfaces;
using MelleRix.Core.Personalization;

namespace MelleRix.Core.Serialization
{
    /// <summary>
    /// Holds no cached settings: every load reads the disk again and every save rewrites the whole
    /// file, so callers see only what the last completed save wrote.
    /// </summary>
    public class JsonProfileRepository : IProfileRepository
    {
        /// <summary>
        /// Path of the main settings file. The .bak backup, the GUID-named temporary files and the
        /// user_presets.json mirror are all derived from it, so it must name a file, not a
        /// directory.
        /// </summary>
        private readonly string _configFilePath;
        /// <summary>
        /// One serializer instance is used for both writing and parsing. It turns JSON objects into
        /// Dictionary&lt;string, object&gt; and arrays into ArrayList, which are the types the
        /// parsing code casts to.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _serializer;

        /// <summary>
        /// A null or empty path selects Constants.ConfigFilePath. Any other string is used
        /// unchanged, and a relative path resolves against the process's current directory when
        /// files are opened.
        /// </summary>
        public JsonProfileRepository(string customConfigPath = null)
        {
            _configFilePath = !string.IsNullOrEmpty(customConfigPath) ? customConfigPath : Constants.ConfigFilePath;
            _serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // JSON text beyond this limit makes Serialize or Deserialize throw. A save then fails
            // to its caller, and a load moves on to the next fallback source.
            _serializer.MaxJsonLength = 10485760; // 10 MB
        }

        /// <summary>
        /// Calls each rule class's CreateProfile on every call, in a fixed order; nothing is cached
        /// in this class.
        /// </summary>
        public List<ProfileModel> GetAllProfiles()
        {
            return new List<ProfileModel>
            {
                ND30Rules.CreateProfile(),
                HD05Rules.CreateProfile(),
                TT68Rules.CreateProfile(),
                HD29Rules.CreateProfile(),
                CANDRules.CreateProfile(),
                CongDoanRules.CreateProfile()
            };
        }

        /// <summary>
        /// Matches by substring on the upper-cased id, not by exact id, and the first test that
        /// matches wins, so the order of the tests decides ids that fit several. Null, empty and
        /// unmatched ids all give the ND30Rules profile.
        /// </summary>
        public ProfileModel GetProfile(string profileId)
        {
            if (string.IsNullOrEmpty(profileId))
                return ND30Rules.CreateProfile();

            // ToUpperInvariant makes the match case-insensitive without depending on the current
            // culture, so "cand" and "Cand" both reach the CAND test.
            string id = profileId.ToUpperInvariant();

            // This test must stay ahead of the HD29 one: "CONGDOAN" contains "DOAN", so an id such
            // as "congdoan_x" would otherwise return the HD29Rules profile.
            if (id.Contains("CDVN") || id.Contains("QD933") || id.Contains("CONGDOAN"))
                return CongDoanRules.CreateProfile();

            // The substring tests are loose: any id containing "BCA", for example "XBCAY", lands
            // here unless it already matched one of the keywords above.
            if (id.Contains("CAND") || id.Contains("CONG_AN") || id.Contains("BCA"))
                return CANDRules.CreateProfile();

            if (id.Contains("DOAN") || id.Contains("HD29") || id.Contains("TWDTN") || id.Contains("YOUTH"))
                return HD29Rules.CreateProfile();

            // "DANG" is also a substring test. It runs after the youth test, so an id that
            // contains both "DOAN" and "DANG" goes to HD29Rules.
            if (id.Contains("DANG") || id.Contains("HD05") || id.Contains("05HD"))
                return HD05Rules.CreateProfile();

            if (id.Contains("TT68") || id.Contains("BQP") || id.Contains("MILITARY"))
                return TT68Rules.CreateProfile();

            return ND30Rules.CreateProfile();
        }

        /// <summary>
        /// Maps five enum members one-to-one. RulePackType.ND30_2020 and any other value go to the
        /// default branch and give ND30Rules, including undefined numbers cast from saved integers.
        /// </summary>
        public ProfileModel GetDefaultProfile(RulePackType rulePack)
        {
            switch (rulePack)
            {
                case RulePackType.HD05_VPTW: return HD05Rules.CreateProfile();
                case RulePackType.TT68_2023_BQP: return TT68Rules.CreateProfile();
                case RulePackType.HD29_TWDTN: return HD29Rules.CreateProfile();
                case RulePackType.CAND_TT26_BCA: return CANDRules.CreateProfile();
                case RulePackType.CONGDOAN_QD933_TLD: return CongDoanRules.CreateProfile();
                default: return ND30Rules.CreateProfile();
            }
        }

        /// <summary>
        /// Persists nothing, so changes a caller makes to a returned ProfileModel are not kept; the
        /// next GetProfile call goes back to CreateProfile.
        /// </summary>
        public void SaveProfile(ProfileModel profile)
        {
            // The built-in profiles are always loaded from code.
        }

        // Personalization support

        public UserPersonalization LoadPersonalization()
        {
            // Tải cấu hình với cơ chế an toàn, fallback tự phục hồi và bỏ qua giá trị hỏng
            try
            {
                // Each source is parsed in its own try block, so malformed JSON, a bad cast inside
                // the parser or a read error only skips that source. An empty main file also falls
                // through, because the parser returns null for empty text.
                if (File.Exists(_configFilePath))
                {
                    try
                    {
                        // The Encoding.UTF8 argument applies only when the file has no byte order
                        // mark; File.ReadAllText decodes a marked file by its mark.
                        string json = File.ReadAllText(_configFilePath, Encoding.UTF8);
                        UserPersonalization p = ParsePersonalizationJson(json);
                        if (p != null) return p;
                    }
                    catch { /* Lỗi file chính, tiếp tục thử fallback */ }
                }

                // Fallback 1: Thử đọc từ file sao lưu .bak (nếu file chính bị hỏng)
                string bakPath = _configFilePath + ".bak";
                // Reaching the backup means the main file is missing, empty or unparsable. The
                // restore write below leaves this .bak in place: SavePersonalization passes no
                // backup path to File.Replace when the current main file fails to parse, so a
                // corrupt main file never takes the backup's place.
                if (File.Exists(bakPath))
                {
                    try
                    {
                        string bakJson = File.ReadAllText(bakPath, Encoding.UTF8);
                        UserPersonalization bakProfile = ParsePersonalizationJson(bakJson);
                        if (bakProfile != null)
                        {
                            // Phục hồi ngay lập tức vào file chính từ file sao lưu thành công
                            try { SavePersonalization(bakProfile); } catch { }
                            return bakProfile;
                        }
                    }
                    catch { }
                }

                // Fallback 2: Thử đọc từ thư mục dữ liệu cấu hình (user_presets.json)
                string dataDir = Path.GetDirectoryName(_configFilePath);
                // GetDirectoryName yields null or empty for a bare file name or a root path, and
                // this source is then skipped. Otherwise it reads the copy that every successful
                // save mirrors next to the main file.
                if (!string.IsNullOrEmpty(dataDir))
                {
                    string presetPath = Path.Combine(dataDir, "user_presets.json");
                    if (File.Exists(presetPath))
                    {
                        try
                        {
                            string presetJson = File.ReadAllText(presetPath, Encoding.UTF8);
                            UserPersonalization presetProfile = ParsePersonalizationJson(presetJson);
                            if (presetProfile != null)
                            {
                                // Writing the recovered settings back recreates the main file and
                                // also rewrites this same user_presets.json with the re-serialized
                                // content.
                                try { SavePersonalization(presetProfile); } catch { }
                                return presetProfile;
                            }
                        }
                        catch { }
                    }
                }

                // Fallback 3: Thử đọc từ thư mục mặc định của ứng dụng
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The application's base directory comes from the current AppDomain, so a
                // user_presets.json placed beside the program serves as a last preset before the
                // built-in defaults.
                string appFallbackPath = Path.Combine(baseDir, "user_presets.json");
                if (File.Exists(appFallbackPath))
                {
                    try
                    {
                        string appJson = File.ReadAllText(appFallbackPath, Encoding.UTF8);
                        UserPersonalization appProfile = ParsePersonalizationJson(appJson);
                        if (appProfile != null)
                        {
                            // As with the other fallbacks, a failed write-back is ignored and the
                            // parsed settings are still returned.
                            try { SavePersonalization(appProfile); } catch { }
                            return appProfile;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // True first run: khởi tạo cấu hình mặc định
            var defaultProfile = UserPersonalization.CreateDefault();
            // Saving the defaults creates the main file, so the next load succeeds at the first
            // source. A failing save, for example in a read-only directory, is ignored and the
            // caller still gets the defaults.
            try { SavePersonalization(defaultProfile); } catch { }
            return defaultProfile;
        }

        /// <summary>
        /// The whole settings object is built into a dictionary before any file is touched, so an
        /// exception while building it leaves the disk unchanged. Only the final replace or move
        /// changes the main file.
        /// </summary>
        public void SavePersonalization(UserPersonalization personalization)
        {
            // A null argument is ignored and nothing on disk changes.
            if (personalization == null) return;
            try
            {
                // Đảm bảo thư mục tồn tại
                string dir = Path.GetDirectoryName(_configFilePath);
                // Skipped when the path has no directory part; the files then go to the current
                // directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Serialize to simple JSON structure
                var data = new Dictionary<string, object>();

                // agencies_admin
                var agenciesAdminList = new List<Dictionary<string, object>>();
                // AgenciesAdmin, AgenciesParty, AgenciesMilitary and Recipients are enumerated
                // without a null check, so they must be non-null. The custom and youth lists may
                // be null and are then written as empty arrays. Only admin entries carry
                // rule_pack, because the parser assigns fixed packs to the other categories.
                foreach (var a in personalization.AgenciesAdmin)
                {
                    agenciesAdminList.Add(new Dictionary<string, object>
                    {
                        { "id", a.Id },
                        { "alias", a.Alias },
                        { "parent_agency", a.ParentAgency },
                        { "agency_name", a.AgencyName },
                        { "location", a.Location },
                        { "code_prefix", a.CodePrefix },
                        { "rule_pack", (int)a.RulePack }
                    });
                }
                data["agencies_admin"] = agenciesAdminList;

                // agencies_party
                var agenciesPartyList = new List<Dictionary<string, object>>();
                foreach (var a in personalization.AgenciesParty)
                {
                    // Party entries use parent_party and party_name instead of the agency key
                    // names. ParsePersonalizationJson looks for these first and falls back to the
                    // agency names, so either spelling loads.
                    agenciesPartyList.Add(new Dictionary<string, object>
                    {
                        { "id", a.Id },
                        { "alias", a.Alias },
                        { "parent_party", a.ParentAgency },
                        { "party_name", a.AgencyName },
                        { "location", a.Location },
                        { "code_prefix", a.CodePrefix }
                    });
                }
                data["agencies_party"] = agenciesPartyList;

                // agencies_military
                var agenciesMilitaryList = new List<Dictionary<string, object>>();
                foreach (var a in personalization.AgenciesMilitary)
                {
                    agenciesMilitaryList.Add(new Dictionary<string, object>
                    {
                        { "id", a.Id },
                        { "alias", a.Alias },
                        { "parent_agency", a.ParentAgency },
                        { "agency_name", a.AgencyName },
                        { "location", a.Location },
                        { "code_prefix", a.CodePrefix }
                    });
                }
                data["agencies_military"] = agenciesMilitaryList;

                // agencies_custom
                var agenciesCustomList = new List<Dictionary<string, object>>();
                if (personalization.AgenciesCustom != null)
                {
                    foreach (var a in personalization.AgenciesCustom)
                    {
                        agenciesCustomList.Add(new Dictionary<string, object>
                        {
                            { "id", a.Id },
                            { "alias", a.Alias },
                            { "parent_agency", a.ParentAgency },
                            { "agency_name", a.AgencyName },
                            { "location", a.Location },
                            { "code_prefix", a.CodePrefix }
                        });
                    }
                }
                data["agencies_custom"] = agenciesCustomList;

                // agencies_youth
                var agenciesYouthList = new List<Dictionary<string, object>>();
                if (personalization.AgenciesYouth != null)
                {
                    foreach (var a in personalization.AgenciesYouth)
                    {
                        agenciesYouthList.Add(new Dictionary<string, object>
                        {
                            { "id", a.Id },
                            { "alias", a.Alias },
                            { "parent_agency", a.ParentAgency },
                            { "agency_name", a.AgencyName },
                            { "location", a.Location },
                            { "code_prefix", a.CodePrefix }
                        });
                    }
                }
                data["agencies_youth"] = agenciesYouthList;

                // signers separated by category
                data["signers_admin"] = SerializeSigners(personalization.SignersAdmin);
                // SerializeSigners writes a null list as an empty array, and the parser keeps the
                // default signers when an array is empty. An empty or null category therefore
                // reloads as that category's defaults.
                data["signers_party"] = SerializeSigners(personalization.SignersParty);
                data["signers_military"] = SerializeSigners(personalization.SignersMilitary);
                data["signers_custom"] = SerializeSigners(personalization.SignersCustom);
                data["signers_youth"] = SerializeSigners(personalization.SignersYouth);
                // signers_list repeats SignersCustom when it has entries and otherwise holds
                // Signers. On load it always fills Signers, and it fills SignersCustom only when
                // signers_custom is absent, so files with just signers_list still populate the
                // custom list. SignersCustom must be non-null here because its Count is read
                // directly.
                data["signers_list"] = SerializeSigners(personalization.SignersCustom.Count > 0 ? personalization.SignersCustom : personalization.Signers);

                // recipients
                var recipientsList = new List<Dictionary<string, object>>();
                foreach (var r in personalization.Recipients)
                {
                    recipientsList.Add(new Dictionary<string, object>
                    {
                        { "id", r.Id },
                        { "title", r.Title },
                        { "content", r.Content },
                        { "rule_pack", (int)r.RulePack }
                    });
                }
                data["recipients_list"] = recipientsList;

                // selected
                data["selected_agency_id"] = personalization.SelectedAgencyId;
                data["selected_signer_id"] = personalization.SelectedSignerId;
                data["selected_recipient_id"] = personalization.SelectedRecipientId;
                // Enums are written as their integer values and the parser casts them back without
                // range checks, so renumbering RulePackType would change the meaning of existing
                // files.
                data["active_rule_pack"] = (int)personalization.ActiveRulePack;

                // Per-category standards
                data["agency_standard"] = personalization.AgencyStandard;
                data["signer_standard"] = personalization.SignerStandard;
                data["margin_standard"] = personalization.MarginStandard;
                data["typography_standard"] = personalization.TypographyStandard;

                // Boolean flags
                data["use_custom_agency"] = personalization.UseCustomAgency;
                data["use_custom_signer"] = personalization.UseCustomSigner;
                data["use_custom_margins"] = personalization.UseCustomMargins;
                data["use_custom_typography"] = personalization.UseCustomTypography;
                data["use_custom_paragraph"] = personalization.UseCustomParagraph;
                data["amount_four_as_tu"] = personalization.AmountFourAsTu;
                data["amount_capitalize_first"] = personalization.AmountCapitalizeFirst;
                data["amount_zero_tens_as_le"] = personalization.AmountZeroTensAsLe;
                data["amount_thousand_as_ngan"] = personalization.AmountThousandAsNgan;

                // Per-category margin profiles
                data["margins_admin"] = SerializeMarginProfile(personalization.MarginsAdmin);
                // A null profile is written as JSON null. On load that value is not a dictionary,
                // so the default profile for the category is kept.
                data["margins_party"] = SerializeMarginProfile(personalization.MarginsParty);
                data["margins_military"] = SerializeMarginProfile(personalization.MarginsMilitary);
                data["margins_custom"] = SerializeMarginProfile(personalization.MarginsCustom);
                data["margins_youth"] = SerializeMarginProfile(personalization.MarginsYouth);

                // Per-category typography profiles
                data["typography_admin"] = SerializeTypographyProfile(personalization.TypographyAdmin);
                data["typography_party"] = SerializeTypographyProfile(personalization.TypographyParty);
                data["typography_military"] = SerializeTypographyProfile(personalization.TypographyMilitary);
                data["typography_custom"] = SerializeTypographyProfile(personalization.TypographyCustom);
                data["typography_youth"] = SerializeTypographyProfile(personalization.TypographyYouth);

                // Margins & Typography (legacy flat active values for compatibility)
                data["margin_top_mm"] = personalization.MarginTopMm;
                data["margin_bottom_mm"] = personalization.MarginBottomMm;
                data["margin_left_mm"] = personalization.MarginLeftMm;
                data["margin_right_mm"] = personalization.MarginRightMm;
                data["first_line_indent_cm"] = personalization.FirstLineIndentCm;
                data["spacing_after_pt"] = personalization.SpacingAfterPt;
                // A null rule is stored as the literal "1.15 lines" so this key never holds null;
                // SerializeMarginProfile uses the same literal.
                data["line_spacing_rule"] = personalization.LineSpacingRule ?? "1.15 lines";

                // These flat sizes are written for compatibility, but on load they are overwritten
                // from TypographyCustom whenever that profile exists. Edits meant to persist
                // therefore belong in the typography profiles.
                data["size_quoc_hieu"] = personalization.SizeQuocHieu;
                data["size_tieu_ngu"] = personalization.SizeTieuNgu;
                data["size_co_quan"] = personalization.SizeCoQuan;
                data["size_so_ky_hieu"] = personalization.SizeSoKyHieu;
                data["size_dia_danh"] = personalization.SizeDiaDanh;
                data["size_ten_loai"] = personalization.SizeTenLoai;
                data["size_trich_yeu"] = personalization.SizeTrichYeu;
                data["size_than_bai"] = personalization.SizeThanBai;
                data["size_noi_nhan"] = personalization.SizeNoiNhan;
                data["size_chu_ky"] = personalization.SizeChuKy;

                // Perform Atomic Write (Tránh hỏng file config nếu app crash lúc ghi)
                string jsonOut = _serializer.Serialize(data);
                // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each save its own
                // temporary name, so concurrent saves don't share a file. Keeping the temporary
                // file beside the target lets File.Replace and File.Move work within one volume.
                string tempPath = _configFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

                try
                {
                    // 1. Ghi ra file tạm an toàn (FileShare.None để đảm bảo không ai đụng vào lúc ghi)
                    using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // Encoding.UTF8.GetBytes emits no byte order mark, unlike the
                        // File.WriteAllText call with Encoding.UTF8 used for the mirror below;
                        // File.ReadAllText reads both forms.
                        byte[] bytes = Encoding.UTF8.GetBytes(jsonOut);
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush(true); // Ép buộc ghi đĩa vật lý xuống đĩa cứng (Disk Sync)
                    }

                    // 2. Thay thế file config cũ một cách Atomic bằng File.Replace
                    if (File.Exists(_configFilePath))
                    {
                        // The old file counts as valid only if it parses into a JSON object.
                        // Unreadable, empty or non-object content leaves the flag false, so
                        // File.Replace gets no backup path and an existing .bak survives.
                        bool isOldFileValid = false;
                        try
                        {
                            string currentJson = File.ReadAllText(_configFilePath);
                            var checkObj = _serializer.DeserializeObject(currentJson) as Dictionary<string, object>;
                            if (checkObj != null) isOldFileValid = true;
                        }
                        catch { }

                        // Nếu file hiện tại hợp lệ thì sao lưu file cũ sang .bak khi thay thế
                        File.Replace(tempPath, _configFilePath, isOldFileValid ? _configFilePath + ".bak" : null);
                    }
                    else
                    {
                        // Nếu file chính chưa tồn tại, đổi tên file tạm thành file config chính
                        File.Move(tempPath, _configFilePath);
                    }
                }
                finally
                {
                    // Dọn dẹp file tạm nếu chưa được sử dụng hoặc gặp exception
                    if (File.Exists(tempPath))
                    {
                        // After a successful Replace or Move the temporary file no longer exists,
                        // so this removes it only when writing or swapping threw; the exception
                        // still propagates after the cleanup.
                        File.Delete(tempPath);
                    }
                }

                // Lưu song song bản dự phòng user_presets.json trong thư mục cấu hình
                string fallbackDir = System.IO.Path.Combine(dir ?? "", "user_presets.json");
                // Full paths are compared case-insensitively, so the mirror is skipped when the
                // main file is itself user_presets.json in that directory. Writing it there would
                // overwrite the file just swapped in without using a temporary file.
                if (!System.IO.Path.GetFullPath(fallbackDir).Equals(System.IO.Path.GetFullPath(_configFilePath), System.StringComparison.OrdinalIgnoreCase))
                {
                    // The mirror gets the same JSON text as the main file. A failure to write it
                    // is ignored, so it cannot fail a save whose main file has already been
                    // written.
                    try { File.WriteAllText(fallbackDir, jsonOut, Encoding.UTF8); } catch { }
                }
            }
            catch
            {
                // Exceptions from creating the directory, serializing or swapping files reach the
                // caller unchanged. LoadPersonalization wraps each of its save calls, but
                // ResetToDefaults does not.
                throw;
            }
        }

        /// <summary>
        /// If the previous main file parses, it becomes the .bak copy through the replace in
        /// SavePersonalization, so the settings from before the reset stay in the .bak file until
        /// the next save.
        /// </summary>
        public void ResetToDefaults()
        {
            UserPersonalization p = UserPersonalization.CreateDefault();
            SavePersonalization(p);
        }

        /// <summary>
        /// Returns null only for null or empty text, which makes LoadPersonalization try its next
        /// source. Malformed JSON, an array element that is not an object, or a non-numeric value
        /// in an integer field throws out of this method instead.
        /// </summary>
        private UserPersonalization ParsePersonalizationJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;

            // Starting from the defaults means that every key absent from the file keeps its
            // default value, so older or partial files still load.
            UserPersonalization p = UserPersonalization.CreateDefault();
            var data = _serializer.Deserialize<Dictionary<string, object>>(json);
            // The JSON text null deserializes to a null dictionary. The defaults are then returned
            // as a successful parse, so LoadPersonalization stops at this source.
            if (data == null) return p;

            // agencies_admin
            if (data.ContainsKey("agencies_admin"))
            {
                var arr = data["agencies_admin"] as ArrayList;
                // An empty array keeps the default admin agencies rather than clearing them; only
                // a non-empty array replaces the list. The same holds for every list parsed below.
                if (arr != null && arr.Count > 0)
                {
                    p.AgenciesAdmin.Clear();
                    // The foreach casts each element to Dictionary<string, object>, so an array
                    // element that is not a JSON object throws InvalidCastException and fails the
                    // whole parse.
                    foreach (Dictionary<string, object> dict in arr)
                    {
                        // A missing rule_pack falls back to the integer 1 cast to RulePackType.
                        // Saved values are cast without checking that they name a defined member.
                        p.AgenciesAdmin.Add(new AgencyProfile(
                            GetString(dict, "id"),
                            GetString(dict, "alias"),
                            GetString(dict, "parent_agency"),
                            GetString(dict, "agency_name"),
                            GetString(dict, "location"),
                            GetString(dict, "code_prefix"),
                            (RulePackType)(dict.ContainsKey("rule_pack") ? Convert.ToInt32(dict["rule_pack"]) : 1)
                        ));
                    }
                }
            }

            // agencies_party
            if (data.ContainsKey("agencies_party"))
            {
                var arr = data["agencies_party"] as ArrayList;
                if (arr != null && arr.Count > 0)
                {
                    p.AgenciesParty.Clear();
                    foreach (Dictionary<string, object> dict in arr)
                    {
                        // Tests for the key, not its value: a party_name key holding null yields
                        // an empty name instead of falling back to agency_name.
                        string parentParty = dict.ContainsKey("parent_party") ? GetString(dict, "parent_party") : GetString(dict, "parent_agency");
                        string partyName = dict.ContainsKey("party_name") ? GetString(dict, "party_name") : GetString(dict, "agency_name");
                        // Party agencies always get HD05_VPTW whatever the file says. The
                        // military, custom and youth lists below are likewise given fixed packs.
                        p.AgenciesParty.Add(new AgencyProfile(
                            GetString(dict, "id"),
                            GetString(dict, "alias"),
                            parentParty,
                            partyName,
                            GetString(dict, "location"),
                            GetString(dict, "code_prefix"),
                            RulePackType.HD05_VPTW
                        ));
                    }
                }
            }

            // agencies_military
            if (data.ContainsKey("agencies_military"))
            {
                var arr = data["agencies_military"] as ArrayList;
                if (arr != null && arr.Count > 0)
                {
                    p.AgenciesMilitary.Clear();
                    foreach (Dictionary<string, object> dict in arr)
                    {
                        p.AgenciesMilitary.Add(new AgencyProfile(
                            GetString(dict, "id"),
                            GetString(dict, "alias"),
                            GetString(dict, "parent_agency"),
                            GetString(dict, "agency_name"),
                            GetString(dict, "location"),
                            GetString(dict, "code_prefix"),
                            RulePackType.TT68_2023_BQP
                        ));
                    }
                }
            }

            // agencies_custom
            if (data.ContainsKey("agencies_custom"))
            {
                var arr = data["agencies_custom"] as ArrayList;
                if (arr != null && arr.Count > 0)
                {
                    p.AgenciesCustom.Clear();
                    foreach (Dictionary<string, object> dict in arr)
                    {
                        p.AgenciesCustom.Add(new AgencyProfile(
                            GetString(dict, "id"),
                            GetString(dict, "alias"),
                            GetString(dict, "parent_agency"),
                            GetString(dict, "agency_name"),
                            GetString(dict, "location"),
                            GetString(dict, "code_prefix"),
                            RulePackType.ND30_2020
                        ));
                    }
                }
            }

            // agencies_youth
            if (data.ContainsKey("agencies_youth"))
            {
                var arr = data["agencies_youth"] as ArrayList;
                if (arr != null && arr.Count > 0)
                {
                    p.AgenciesYouth.Clear();
                    foreach (Dictionary<string, object> dict in arr)
                    {
                        p.AgenciesYouth.Add(new AgencyProfile(
                            GetString(dict, "id"),
                            GetString(dict, "alias"),
                            GetString(dict, "parent_agency"),
                            GetString(dict, "agency_name"),
                            GetString(dict, "location"),
                            GetString(dict, "code_prefix"),
                            RulePackType.HD29_TWDTN
                        ));
                    }
                }
            }

            // signers separated by category
            if (data.ContainsKey("signers_admin"))
            {
                var arr = data["signers_admin"] as ArrayList;
                var list = DeserializeSigners(arr);
                // DeserializeSigners returns an empty list for a missing or non-array value, and
                // the Count test then keeps the default signers.
                if (list != null && list.Count > 0) p.SignersAdmin = list;
            }
            if (data.ContainsKey("signers_party"))
            {
                var arr = data["signers_party"] as ArrayList;
                var list = DeserializeSigners(arr);
                if (list != null && list.Count > 0) p.SignersParty = list;
            }
            if (data.ContainsKey("signers_military"))
            {
                var arr = data["signers_military"] as ArrayList;
                var list = DeserializeSigners(arr);
                if (list != null && list.Count > 0) p.SignersMilitary = list;
            }
            if (data.ContainsKey("signers_youth"))
            {
                var arr = data["signers_youth"] as ArrayList;
                var list = DeserializeSigners(arr);
                if (list != null && list.Count > 0)
                {
                    // Youth signers are set to HD29_TWDTN after loading, replacing whatever
                    // rule_pack each saved entry carried. The other signer categories keep their
                    // saved packs.
                    foreach (var s in list) s.RulePack = RulePackType.HD29_TWDTN;
                    p.SignersYouth = list;
                }
            }

            // signers
            if (data.ContainsKey("signers_custom"))
            {
                var arr = data["signers_custom"] as ArrayList;
                var list = DeserializeSigners(arr);
                if (list != null && list.Count > 0) p.SignersCustom = list;
            }

            if (data.ContainsKey("signers_list"))
            {
                var arr = data["signers_list"] as ArrayList;
                var list = DeserializeSigners(arr);
                if (list != null && list.Count > 0)
                {
                    p.Signers = list;
                    // The custom list is rebuilt from signers_list only when the file has no
                    // signers_custom key, and each entry is passed through Clone before it is
                    // added.
                    if (!data.ContainsKey("signers_custom"))
                    {
                        p.SignersCustom.Clear();
                        foreach (var s in list) p.SignersCustom.Add(s.Clone());
                    }
                }
            }

            // recipients
            if (data.ContainsKey("recipients_list"))
            {
                var arr = data["recipients_list"] as ArrayList;
                // Like the lists above, saved recipients replace the default recipients.
                if (arr != null && arr.Count > 0)
                {
                    p.Recipients.Clear();
                    foreach (Dictionary<string, object> dict in arr)
                    {
                        // Recipients without rule_pack get the integer 1 cast to RulePackType, the
                        // same fallback used for admin agencies and signers.
                        int rp = dict.ContainsKey("rule_pack") ? Convert.ToInt32(dict["rule_pack"]) : 1;
                        p.Recipients.Add(new RecipientProfile(
                            GetString(dict, "id"),
                            GetString(dict, "title"),
                            GetString(dict, "content"),
                            (RulePackType)rp
                        ));
                    }
                }
            }

            // selected IDs
            if (data.ContainsKey("selected_agency_id")) p.SelectedAgencyId = GetString(data, "selected_agency_id");
            // A key holding JSON null sets the id to an empty string, because GetString turns null
            // into ""; an absent key keeps the default id.
            if (data.ContainsKey("selected_signer_id")) p.SelectedSignerId = GetString(data, "selected_signer_id");
            if (data.ContainsKey("selected_recipient_id")) p.SelectedRecipientId = GetString(data, "selected_recipient_id");
            if (data.ContainsKey("active_rule_pack"))
            {
                // Convert.ToInt32 accepts numbers and numeric strings, rounding fractional values
                // to the nearest integer, but throws on anything else, which aborts the whole
                // parse.
                p.ActiveRulePack = (RulePackType)Convert.ToInt32(data["active_rule_pack"]);
            }

            if (data.ContainsKey("agency_standard")) p.AgencyStandard = Convert.ToInt32(data["agency_standard"]);
            if (data.ContainsKey("signer_standard")) p.SignerStandard = Convert.ToInt32(data["signer_standard"]);
            if (data.ContainsKey("margin_standard")) p.MarginStandard = Convert.ToInt32(data["margin_standard"]);
            if (data.ContainsKey("typography_standard")) p.TypographyStandard = Convert.ToInt32(data["typography_standard"]);

            // These flags fall back to fixed literals rather than to the values CreateDefault set.
            // A missing key gives false, or true for amount_capitalize_first, whatever the
            // defaults hold.
            p.UseCustomAgency = GetBool(data, "use_custom_agency", false);
            p.UseCustomSigner = GetBool(data, "use_custom_signer", false);
            p.UseCustomMargins = GetBool(data, "use_custom_margins", false);
            p.UseCustomTypography = GetBool(data, "use_custom_typography", false);
            p.UseCustomParagraph = GetBool(data, "use_custom_paragraph", false);

            p.AmountFourAsTu = GetBool(data, "amount_four_as_tu", false);
            p.AmountCapitalizeFirst = GetBool(data, "amount_capitalize_first", true);
            p.AmountZeroTensAsLe = GetBool(data, "amount_zero_tens_as_le", false);
            p.AmountThousandAsNgan = GetBool(data, "amount_thousand_as_ngan", false);

            // Per-category margin profiles
            if (data.ContainsKey("margins_admin")) p.MarginsAdmin = DeserializeMarginProfile(data["margins_admin"], p.MarginsAdmin);
            // Each margin profile is merged key by key onto the category's current default. A
            // value that is not a JSON object, including null, leaves the default object in place.
            if (data.ContainsKey("margins_party")) p.MarginsParty = DeserializeMarginProfile(data["margins_party"], p.MarginsParty);
            if (data.ContainsKey("margins_military")) p.MarginsMilitary = DeserializeMarginProfile(data["margins_military"], p.MarginsMilitary);
            if (data.ContainsKey("margins_custom")) p.MarginsCustom = DeserializeMarginProfile(data["margins_custom"], p.MarginsCustom);
            if (data.ContainsKey("margins_youth")) p.MarginsYouth = DeserializeMarginProfile(data["margins_youth"], p.MarginsYouth);

            // Per-category typography profiles
            if (data.ContainsKey("typography_admin")) p.TypographyAdmin = DeserializeTypographyProfile(data["typography_admin"], p.TypographyAdmin);
            if (data.ContainsKey("typography_party")) p.TypographyParty = DeserializeTypographyProfile(data["typography_party"], p.TypographyParty);
            if (data.ContainsKey("typography_military")) p.TypographyMilitary = DeserializeTypographyProfile(data["typography_military"], p.TypographyMilitary);
            if (data.ContainsKey("typography_custom")) p.TypographyCustom = DeserializeTypographyProfile(data["typography_custom"], p.TypographyCustom);
            if (data.ContainsKey("typography_youth")) p.TypographyYouth = DeserializeTypographyProfile(data["typography_youth"], p.TypographyYouth);

            // Validate & clamp typography sizes and migrate legacy values
            if (p.TypographyAdmin != null) p.TypographyAdmin.ValidateAndClamp(RulePackType.ND30_2020);
            // Clamping runs per category against that category's own rule pack, and admin and
            // custom both clamp against ND30_2020. It also runs on profiles that were not in the
            // file.
            if (p.TypographyParty != null) p.TypographyParty.ValidateAndClamp(RulePackType.HD05_VPTW);
            if (p.TypographyMilitary != null) p.TypographyMilitary.ValidateAndClamp(RulePackType.TT68_2023_BQP);
            if (p.TypographyCustom != null) p.TypographyCustom.ValidateAndClamp(RulePackType.ND30_2020);
            if (p.TypographyYouth != null) p.TypographyYouth.ValidateAndClamp(RulePackType.HD29_TWDTN);

            // The legacy header-size migration runs only for the admin and custom profiles, and
            // after clamping, so it sees values that are already clamped.
            if (p.TypographyAdmin != null) p.TypographyAdmin.MigrateLegacyHeaderSizes();
            if (p.TypographyCustom != null) p.TypographyCustom.MigrateLegacyHeaderSizes();

            // Margins & Typography active values
            p.MarginTopMm = GetFloat(data, "margin_top_mm", p.MarginTopMm);
            // The flat margins fall back to the values already on p, so missing keys keep the
            // defaults. first_line_indent_cm goes through GetFloat's divide-by-100 rule, so 127
            // becomes 1.27.
            p.MarginBottomMm = GetFloat(data, "margin_bottom_mm", p.MarginBottomMm);
            p.MarginLeftMm = GetFloat(data, "margin_left_mm", p.MarginLeftMm);
            p.MarginRightMm = GetFloat(data, "margin_right_mm", p.MarginRightMm);
            p.FirstLineIndentCm = GetFloat(data, "first_line_indent_cm", p.FirstLineIndentCm);
            p.SpacingAfterPt = GetFloat(data, "spacing_after_pt", p.SpacingAfterPt);
            if (data.ContainsKey("line_spacing_rule"))
            {
                // A JSON null here stores an empty string, not the "1.15 lines" literal used when
                // saving.
                p.LineSpacingRule = GetString(data, "line_spacing_rule");
            }

            // Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14. These
            // rounded values survive only when TypographyCustom is null, because the block below
            // overwrites them.
            p.SizeQuocHieu = (float)Math.Round(GetFloat(data, "size_quoc_hieu", p.SizeQuocHieu));
            p.SizeTieuNgu = (float)Math.Round(GetFloat(data, "size_tieu_ngu", p.SizeTieuNgu));
            p.SizeCoQuan = (float)Math.Round(GetFloat(data, "size_co_quan", p.SizeCoQuan));
            p.SizeSoKyHieu = (float)Math.Round(GetFloat(data, "size_so_ky_hieu", p.SizeSoKyHieu));
            p.SizeDiaDanh = (float)Math.Round(GetFloat(data, "size_dia_danh", p.SizeDiaDanh));
            p.SizeTenLoai = (float)Math.Round(GetFloat(data, "size_ten_loai", p.SizeTenLoai));
            p.SizeTrichYeu = (float)Math.Round(GetFloat(data, "size_trich_yeu", p.SizeTrichYeu));
            p.SizeThanBai = (float)Math.Round(GetFloat(data, "size_than_bai", p.SizeThanBai));
            p.SizeNoiNhan = (float)Math.Round(GetFloat(data, "size_noi_nhan", p.SizeNoiNhan));
            p.SizeChuKy = (float)Math.Round(GetFloat(data, "size_chu_ky", p.SizeChuKy));

            // Synchronize Size* values from the custom typography profile for backward compatibility
            if (p.TypographyCustom != null)
            {
                // Values copied from TypographyCustom have been clamped and migrated but not
                // rounded, so fractional sizes reach the flat fields unchanged.
                p.SizeQuocHieu = p.TypographyCustom.SizeQuocHieu;
                p.SizeTieuNgu = p.TypographyCustom.SizeTieuNgu;
                p.SizeCoQuan = p.TypographyCustom.SizeCoQuan;
                p.SizeSoKyHieu = p.TypographyCustom.SizeSoKyHieu;
                p.SizeDiaDanh = p.TypographyCustom.SizeDiaDanh;
                p.SizeTenLoai = p.TypographyCustom.SizeTenLoai;
                p.SizeTrichYeu = p.TypographyCustom.SizeTrichYeu;
                p.SizeThanBai = p.TypographyCustom.SizeThanBai;
                p.SizeNoiNhan = p.TypographyCustom.SizeNoiNhan;
                p.SizeChuKy = p.TypographyCustom.SizeChuKy;
            }

            return p;
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a JSON null. Any other value goes
        /// through ToString, so a number or bool saved where text is expected still loads as text.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.ContainsKey(key) && dict[key] != null) 
                return dict[key].ToString();
            return string.Empty;
        }

        /// <summary>
        /// Accepts a dot or a comma as the decimal mark. When both appear, the later one is the
        /// decimal mark and the other is stripped as a thousands separator; when only one kind
        /// appears, commas become dots. "1.200,5" and "1,200.5" both give 1200.5, "12,5" gives
        /// 12.5, and "1,200" gives 1.2 because a lone comma is read as a decimal mark.
        /// </summary>
        public static bool TryParseFlexibleFloat(string input, out float result)
        {
            result = 0f;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string s = input.Trim();
            int lastDot = s.LastIndexOf('.');
            int lastComma = s.LastIndexOf(',');

            if (lastDot >= 0 && lastComma >= 0)
            {
                if (lastComma > lastDot) // e.g. "1.200,5" -> dot is thousands, comma is decimal
                {
                    s = s.Replace(".", "").Replace(',', '.');
                }
                else // e.g. "1,200.5" -> comma is thousands, dot is decimal
                {
                    s = s.Replace(",", "");
                }
            }
            else
            {
                // Repeated marks of one kind, as in "1,2,3", become several dots here, and
                // TryParse then fails.
                s = s.Replace(',', '.');
            }

            // InvariantCulture makes the dot the only decimal mark on every machine.
            // NumberStyles.Float allows surrounding whitespace, a leading sign and an exponent but
            // no group separators, and a failed parse leaves result at 0.
            return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Accepts any boxed numeric type the serializer may produce and otherwise parses the
        /// value's text with TryParseFlexibleFloat. A bool or other unparsable value returns
        /// defaultValue.
        /// </summary>
        private static float GetFloat(Dictionary<string, object> dict, string key, float defaultValue)
        {
            if (dict != null && dict.ContainsKey(key) && dict[key] != null)
            {
                object val = dict[key];
                float parsed = defaultValue;
                bool success = false;
                
                if (val is float)
                {
                    parsed = (float)val;
                    success = true;
                }
                else if (val is double)
                {
                    parsed = (float)(double)val;
                    success = true;
                }
                else if (val is int)
                {
                    parsed = (int)val;
                    success = true;
                }
                else if (val is long)
                {
                    parsed = (long)val;
                    success = true;
                }
                else if (val is decimal)
                {
                    parsed = (float)(float)(decimal)val;
                    success = true;
                }
                else
                {
                    string s = val.ToString();
                    if (TryParseFlexibleFloat(s, out float res))
                    {
                        parsed = res;
                        success = true;
                    }
                }

                // The indent rule keys on the name alone, so it applies both to the top-level
                // value and to first_line_indent_cm inside each margin profile; 50 becomes 0.5,
                // while 49.9 is kept.
                if (success)
                {
                    // Sanity auto-fix for indents: if it is >= 50 (e.g. user typed 127 for 1.27), divide by 100
                    if (key == "first_line_indent_cm" && parsed >= 50f)
                    {
                        parsed = parsed / 100f;
                    }
                    return parsed;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Convert.ToBoolean takes bools, numbers (non-zero is true) and the strings "true" or
        /// "false" in any case. Other text, such as "yes", throws, and the catch returns
        /// defaultValue.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key, bool defaultValue)
        {
            if (dict != null && dict.ContainsKey(key) && dict[key] != null)
            {
                try { return Convert.ToBoolean(dict[key]); }
                catch { }
            }
            return defaultValue;
        }

        /// <summary>
        /// A null profile gives null, which is stored as JSON null. The keys match the flat
        /// top-level ones, so GetFloat's indent rule applies in both places.
        /// </summary>
        private static Dictionary<string, object> SerializeMarginProfile(MarginProfile m)
        {
            if (m == null) return null;
            return new Dictionary<string, object>
            {
                { "margin_top_mm", m.MarginTopMm },
                { "margin_bottom_mm", m.MarginBottomMm },
                { "margin_left_mm", m.MarginLeftMm },
                { "margin_right_mm", m.MarginRightMm },
                { "first_line_indent_cm", m.FirstLineIndentCm },
                { "spacing_after_pt", m.SpacingAfterPt },
                { "line_spacing_rule", m.LineSpacingRule ?? "1.15 lines" }
            };
        }

        /// <summary>
        /// A non-object value returns defaultProfile itself. Otherwise the method works on
        /// defaultProfile.Clone(), or on a new MarginProfile when there is no default, and
        /// overwrites only the keys present in dict.
        /// </summary>
        private static MarginProfile DeserializeMarginProfile(object obj, MarginProfile defaultProfile)
        {
            var dict = obj as Dictionary<string, object>;
            if (dict == null) return defaultProfile;

            var m = defaultProfile != null ? defaultProfile.Clone() : new MarginProfile();
            m.MarginTopMm = GetFloat(dict, "margin_top_mm", m.MarginTopMm);
            m.MarginBottomMm = GetFloat(dict, "margin_bottom_mm", m.MarginBottomMm);
            m.MarginLeftMm = GetFloat(dict, "margin_left_mm", m.MarginLeftMm);
            m.MarginRightMm = GetFloat(dict, "margin_right_mm", m.MarginRightMm);
            m.FirstLineIndentCm = GetFloat(dict, "first_line_indent_cm", m.FirstLineIndentCm);
            m.SpacingAfterPt = GetFloat(dict, "spacing_after_pt", m.SpacingAfterPt);
            if (dict.ContainsKey("line_spacing_rule"))
            {
                m.LineSpacingRule = GetString(dict, "line_spacing_rule");
            }
            return m;
        }

        /// <summary>
        /// Writes the sizes and the bold and italic flags, including the size_trich_yeu_cong_van
        /// entries, which have no flat top-level counterpart.
        /// </summary>
        private static Dictionary<string, object> SerializeTypographyProfile(TypographyProfile t)
        {
            if (t == null) return null;
            return new Dictionary<string, object>
            {
                { "size_quoc_hieu", t.SizeQuocHieu },
                { "size_tieu_ngu", t.SizeTieuNgu },
                { "size_co_quan", t.SizeCoQuan },
                { "size_so_ky_hieu", t.SizeSoKyHieu },
                { "size_dia_danh", t.SizeDiaDanh },
                { "size_ten_loai", t.SizeTenLoai },
                { "size_trich_yeu", t.SizeTrichYeu },
                { "size_trich_yeu_cong_van", t.SizeTrichYeuCongVan },
                { "size_than_bai", t.SizeThanBai },
                { "size_noi_nhan", t.SizeNoiNhan },
                { "size_chu_ky", t.SizeChuKy },
                { "bold_quoc_hieu", t.BoldQuocHieu },
                { "italic_quoc_hieu", t.ItalicQuocHieu },
                { "bold_tieu_ngu", t.BoldTieuNgu },
                { "italic_tieu_ngu", t.ItalicTieuNgu },
                { "bold_co_quan", t.BoldCoQuan },
                { "italic_co_quan", t.ItalicCoQuan },
                { "bold_so_ky_hieu", t.BoldSoKyHieu },
                { "italic_so_ky_hieu", t.ItalicSoKyHieu },
                { "bold_dia_danh", t.BoldDiaDanh },
                { "italic_dia_danh", t.ItalicDiaDanh },
                { "bold_ten_loai", t.BoldTenLoai },
                { "italic_ten_loai", t.ItalicTenLoai },
                { "bold_trich_yeu", t.BoldTrichYeu },
                { "italic_trich_yeu", t.ItalicTrichYeu },
                { "bold_trich_yeu_cong_van", t.BoldTrichYeuCongVan },
                { "italic_trich_yeu_cong_van", t.ItalicTrichYeuCongVan },
                { "bold_than_bai", t.BoldThanBai },
                { "italic_than_bai", t.ItalicThanBai },
                { "bold_noi_nhan", t.BoldNoiNhan },
                { "italic_noi_nhan", t.ItalicNoiNhan },
                { "bold_chu_ky", t.BoldChuKy },
                { "italic_chu_ky", t.ItalicChuKy }
            };
        }

        /// <summary>
        /// Unlike the top-level flags, the bold and italic flags here fall back to the base
        /// profile's own values, so a missing key keeps whatever the default or its clone held.
        /// </summary>
        private static TypographyProfile DeserializeTypographyProfile(object obj, TypographyProfile defaultProfile)
        {
            var dict = obj as Dictionary<string, object>;
            if (dict == null) return defaultProfile;

            var t = defaultProfile != null ? defaultProfile.Clone() : new TypographyProfile();
            t.SizeQuocHieu = GetFloat(dict, "size_quoc_hieu", t.SizeQuocHieu);
            t.SizeTieuNgu = GetFloat(dict, "size_tieu_ngu", t.SizeTieuNgu);
            t.SizeCoQuan = GetFloat(dict, "size_co_quan", t.SizeCoQuan);
            t.SizeSoKyHieu = GetFloat(dict, "size_so_ky_hieu", t.SizeSoKyHieu);
            t.SizeDiaDanh = GetFloat(dict, "size_dia_danh", t.SizeDiaDanh);
            t.SizeTenLoai = GetFloat(dict, "size_ten_loai", t.SizeTenLoai);
            t.SizeTrichYeu = GetFloat(dict, "size_trich_yeu", t.SizeTrichYeu);
            t.SizeTrichYeuCongVan = GetFloat(dict, "size_trich_yeu_cong_van", t.SizeTrichYeuCongVan);
            t.SizeThanBai = GetFloat(dict, "size_than_bai", t.SizeThanBai);
            t.SizeNoiNhan = GetFloat(dict, "size_noi_nhan", t.SizeNoiNhan);
            t.SizeChuKy = GetFloat(dict, "size_chu_ky", t.SizeChuKy);
            t.BoldQuocHieu = GetBool(dict, "bold_quoc_hieu", t.BoldQuocHieu);
            t.ItalicQuocHieu = GetBool(dict, "italic_quoc_hieu", t.ItalicQuocHieu);
            t.BoldTieuNgu = GetBool(dict, "bold_tieu_ngu", t.BoldTieuNgu);
            t.ItalicTieuNgu = GetBool(dict, "italic_tieu_ngu", t.ItalicTieuNgu);
            t.BoldCoQuan = GetBool(dict, "bold_co_quan", t.BoldCoQuan);
            t.ItalicCoQuan = GetBool(dict, "italic_co_quan", t.ItalicCoQuan);
            t.BoldSoKyHieu = GetBool(dict, "bold_so_ky_hieu", t.BoldSoKyHieu);
            t.ItalicSoKyHieu = GetBool(dict, "italic_so_ky_hieu", t.ItalicSoKyHieu);
            t.BoldDiaDanh = GetBool(dict, "bold_dia_danh", t.BoldDiaDanh);
            t.ItalicDiaDanh = GetBool(dict, "italic_dia_danh", t.ItalicDiaDanh);
            t.BoldTenLoai = GetBool(dict, "bold_ten_loai", t.BoldTenLoai);
            t.ItalicTenLoai = GetBool(dict, "italic_ten_loai", t.ItalicTenLoai);
            t.BoldTrichYeu = GetBool(dict, "bold_trich_yeu", t.BoldTrichYeu);
            t.ItalicTrichYeu = GetBool(dict, "italic_trich_yeu", t.ItalicTrichYeu);
            t.BoldTrichYeuCongVan = GetBool(dict, "bold_trich_yeu_cong_van", t.BoldTrichYeuCongVan);
            t.ItalicTrichYeuCongVan = GetBool(dict, "italic_trich_yeu_cong_van", t.ItalicTrichYeuCongVan);
            t.BoldThanBai = GetBool(dict, "bold_than_bai", t.BoldThanBai);
            t.ItalicThanBai = GetBool(dict, "italic_than_bai", t.ItalicThanBai);
            t.BoldNoiNhan = GetBool(dict, "bold_noi_nhan", t.BoldNoiNhan);
            t.ItalicNoiNhan = GetBool(dict, "italic_noi_nhan", t.ItalicNoiNhan);
            t.BoldChuKy = GetBool(dict, "bold_chu_ky", t.BoldChuKy);
            t.ItalicChuKy = GetBool(dict, "italic_chu_ky", t.ItalicChuKy);
            return t;
        }

        /// <summary>
        /// A null list becomes an empty array. Null military_rank, recipient_list and storage
        /// values are written as "", while other null strings are written as JSON null and read
        /// back as "" by GetString.
        /// </summary>
        private static List<Dictionary<string, object>> SerializeSigners(List<SignerProfile> signers)
        {
            var list = new List<Dictionary<string, object>>();
            if (signers == null) return list;
            foreach (var s in signers)
            {
                list.Add(new Dictionary<string, object>
                {
                    { "id", s.Id },
                    { "alias", s.Alias },
                    { "title", s.AuthorityTitle },
                    { "position", s.Position },
                    { "fullname", s.FullName },
                    { "military_rank", s.MilitaryRank ?? "" },
                    { "signer_type", s.SignerType },
                    { "rule_pack", (int)s.RulePack },
                    { "recipient_list", s.RecipientList ?? "" },
                    { "storage", s.Storage ?? "" }
                });
            }
            return list;
        }

        /// <summary>
        /// Missing optional fields become "" and a missing rule_pack becomes 1 cast to
        /// RulePackType. An element that is not a JSON object throws InvalidCastException, which
        /// fails the parse that called this method.
        /// </summary>
        private static List<SignerProfile> DeserializeSigners(ArrayList arr)
        {
            var list = new List<SignerProfile>();
            if (arr == null) return list;
            foreach (Dictionary<string, object> dict in arr)
            {
                int rp = dict.ContainsKey("rule_pack") ? Convert.ToInt32(dict["rule_pack"]) : 1;
                string milRank = dict.ContainsKey("military_rank") ? GetString(dict, "military_rank") : "";
                string recipients = dict.ContainsKey("recipient_list") ? GetString(dict, "recipient_list") : "";
                string storage = dict.ContainsKey("storage") ? GetString(dict, "storage") : "";
                
                // The arguments are positional and follow a different order from the keys in
                // SerializeSigners, with signer_type before military_rank, so this order must stay
                // in step with the SignerProfile constructor.
                list.Add(new SignerProfile(
                    GetString(dict, "id"),
                    GetString(dict, "alias"),
                    GetString(dict, "title"),
                    GetString(dict, "position"),
                    GetString(dict, "fullname"),
                    GetString(dict, "signer_type"),
                    milRank,
                    (RulePackType)rp,
                    recipients,
                    storage
                ));
            }
            return list;
        }
    }
}
