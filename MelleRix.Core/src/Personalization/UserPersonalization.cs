/*
 * Holds one user's document-formatting preferences and works out which agency, signer, recipient
 * block, margin profile and typography profile apply at a given moment. Data sits in five parallel
 * slots per kind (Admin, Party, Military, Custom, Youth), and two routes pick a slot: an int
 * standard and a RulePackType, and the RulePackType route never reaches the Custom slot. The
 * UseCustom flags override the rule-pack route. The Selected*Id strings pick an entry inside the
 * chosen list, falling back to the first entry matching ActiveRulePack and then to the first entry
 * of all. CreateDefault builds a fully seeded instance, while the bare constructor leaves every
 * list empty, so the selection methods then return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Personalization
{
    /// <summary>
    /// Mutable settings object with public setters everywhere, so any list or profile slot can be
    /// replaced or set to null from outside. The margin and typography getters below re-create a
    /// missing profile, but the agency and signer getters return whatever the slot holds.
    /// </summary>
    public class UserPersonalization
    {
        /// <summary>
        /// In CreateDefault the Admin pool also receives the CAND_TT26_BCA and CONGDOAN_QD933_TLD
        /// agencies, because the rule-pack switches send those packs to the default Admin branch.
        /// IsOtherSharedPack keeps them apart when one of those packs is active.
        /// </summary>
        public List<AgencyProfile> AgenciesAdmin { get; set; }
        public List<AgencyProfile> AgenciesParty { get; set; }
        public List<AgencyProfile> AgenciesMilitary { get; set; }
        /// <summary>
        /// Read only when UseCustomAgency is true or through GetAgenciesByStandard(3); no
        /// RulePackType value leads here.
        /// </summary>
        public List<AgencyProfile> AgenciesCustom { get; set; }
        public List<AgencyProfile> AgenciesYouth { get; set; }

        /// <summary>
        /// Signer pools mirror the agency pools slot for slot, and SignersAdmin likewise mixes
        /// ND30_2020, CAND_TT26_BCA and CONGDOAN_QD933_TLD entries.
        /// </summary>
        public List<SignerProfile> SignersAdmin { get; set; }
        public List<SignerProfile> SignersParty { get; set; }
        public List<SignerProfile> SignersMilitary { get; set; }
        public List<SignerProfile> SignersCustom { get; set; }
        public List<SignerProfile> SignersYouth { get; set; }

        /// <summary>Danh sách tổng hợp mặc định để tương thích tuần tự</summary>
        public List<SignerProfile> Signers { get; set; }

        /// <summary>
        /// One list serves every pack; GetSelectedRecipient filters it by each entry's RulePack
        /// rather than by slot.
        /// </summary>
        public List<RecipientProfile> Recipients { get; set; }

        /// <summary>
        /// Ids are matched against the Id of entries in whichever list is active at call time. An
        /// id that does not exist there raises no error; the lookup just falls back to the next
        /// tier.
        /// </summary>
        public string SelectedAgencyId { get; set; }
        public string SelectedSignerId { get; set; }
        public string SelectedRecipientId { get; set; }

        /// <summary>
        /// Chooses the pool in the selection methods and also serves as the RulePack filter for
        /// their fallbacks. The constructor sets it to ND30_2020.
        /// </summary>
        public RulePackType ActiveRulePack { get; set; }

        /// <summary>
        /// Meant for the Get*ByStandard methods, where any value outside 1 to 4 lands on Admin. No
        /// method in this class reads these four properties itself.
        /// </summary>
        public int AgencyStandard { get; set; }
        public int SignerStandard { get; set; }
        public int MarginStandard { get; set; }
        public int TypographyStandard { get; set; }

        /// <summary>
        /// UseCustomAgency and UseCustomSigner take effect only while the matching custom list is
        /// non-empty. UseCustomMargins and UseCustomTypography switch to the custom profile
        /// unconditionally.
        /// </summary>
        public bool UseCustomAgency { get; set; }
        public bool UseCustomSigner { get; set; }
        public bool UseCustomMargins { get; set; }
        public bool UseCustomTypography { get; set; }
        public bool UseCustomParagraph { get; set; }

        /// <summary>
        /// Number-to-words flags copied by GetVndReadingOptions; only AmountCapitalizeFirst starts
        /// as true.
        /// </summary>
        public bool AmountFourAsTu { get; set; }
        public bool AmountCapitalizeFirst { get; set; }
        public bool AmountZeroTensAsLe { get; set; }
        public bool AmountThousandAsNgan { get; set; }

        /// <summary>Trả về cấu hình tùy chọn chuyển đổi Số sang chữ VNĐ hiện hành</summary>
        public Common.VndReadingOptions GetVndReadingOptions()
        {
            // Builds a new options object on every call from the current flag values. Bools copy
            // by value, so toggling a flag later does not change an object already handed out.
            return new Common.VndReadingOptions
            {
                FourAsTu = this.AmountFourAsTu,
                CapitalizeFirst = this.AmountCapitalizeFirst,
                ZeroTensAsLe = this.AmountZeroTensAsLe,
                ThousandAsNgan = this.AmountThousandAsNgan
            };
        }

        // Margin split
        public MarginProfile MarginsAdmin { get; set; }
        /// <summary>
        /// One margin profile per slot, each seeded in the constructor from its own Create*Default
        /// factory. MarginsCustom is the only slot the proxy properties below read or write.
        /// </summary>
        public MarginProfile MarginsParty { get; set; }
        public MarginProfile MarginsMilitary { get; set; }
        public MarginProfile MarginsCustom { get; set; }
        public MarginProfile MarginsYouth { get; set; }

        // Typography split
        public TypographyProfile TypographyAdmin { get; set; }
        /// <summary>
        /// Typography slots follow the same layout as the margin slots, and TypographyCustom is the
        /// only one the Size* proxies touch.
        /// </summary>
        public TypographyProfile TypographyParty { get; set; }
        public TypographyProfile TypographyMilitary { get; set; }
        public TypographyProfile TypographyCustom { get; set; }
        public TypographyProfile TypographyYouth { get; set; }

        // Proxy properties for Margins (targeting MarginsCustom for backward compatibility)
        public float MarginTopMm
        {
            // The getter reads MarginsCustom whatever ActiveRulePack or UseCustomMargins say. When
            // that slot is null it reports a fixed fallback (20 mm here) instead of throwing.
            get { return MarginsCustom != null ? MarginsCustom.MarginTopMm : 20f; }
            // The setter writes through to MarginsCustom and silently drops the value while that
            // slot is null. Reading back right after such a write therefore returns the fallback,
            // not the value just set.
            set { if (MarginsCustom != null) MarginsCustom.MarginTopMm = value; }
        }
        public float MarginBottomMm
        {
            get { return MarginsCustom != null ? MarginsCustom.MarginBottomMm : 20f; }
            set { if (MarginsCustom != null) MarginsCustom.MarginBottomMm = value; }
        }
        public float MarginLeftMm
        {
            // Fallbacks differ per edge: top and bottom 20 mm, left 30 mm, right 15 mm.
            get { return MarginsCustom != null ? MarginsCustom.MarginLeftMm : 30f; }
            set { if (MarginsCustom != null) MarginsCustom.MarginLeftMm = value; }
        }
        public float MarginRightMm
        {
            get { return MarginsCustom != null ? MarginsCustom.MarginRightMm : 15f; }
            set { if (MarginsCustom != null) MarginsCustom.MarginRightMm = value; }
        }
        public float FirstLineIndentCm
        {
            // Indent, spacing-after and line-spacing rule also live on the margin profile, so they
            // use the same Custom-only proxy and the same null fallback.
            get { return MarginsCustom != null ? MarginsCustom.FirstLineIndentCm : 1.0f; }
            set { if (MarginsCustom != null) MarginsCustom.FirstLineIndentCm = value; }
        }
        public float SpacingAfterPt
        {
            get { return MarginsCustom != null ? MarginsCustom.SpacingAfterPt : 6f; }
            set { if (MarginsCustom != null) MarginsCustom.SpacingAfterPt = value; }
        }
        public string LineSpacingRule
        {
            // The rule is held as free text with "1.15 lines" as fallback; this property passes
            // any string through unchanged.
            get { return MarginsCustom != null ? MarginsCustom.LineSpacingRule : "1.15 lines"; }
            set { if (MarginsCustom != null) MarginsCustom.LineSpacingRule = value; }
        }

        // Comprehensive typography sizes (proxying to TypographyCustom)
        public float SizeQuocHieu { get { return TypographyCustom != null ? TypographyCustom.SizeQuocHieu : 13.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeQuocHieu = (float)Math.Round(value); } }
        /// <summary>
        /// Every size setter rounds with Math.Round before storing, and that rounds halves to even
        /// by default: 13.4 becomes 13, 13.5 becomes 14, but 12.5 becomes 12. Getters fall back to
        /// fixed point sizes when TypographyCustom is null, for example 11 for SizeNoiNhan and 12
        /// for SizeTrichYeuCongVan.
        /// </summary>
        public float SizeTieuNgu { get { return TypographyCustom != null ? TypographyCustom.SizeTieuNgu : 14.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeTieuNgu = (float)Math.Round(value); } }
        public float SizeCoQuan { get { return TypographyCustom != null ? TypographyCustom.SizeCoQuan : 13.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeCoQuan = (float)Math.Round(value); } }
        public float SizeSoKyHieu { get { return TypographyCustom != null ? TypographyCustom.SizeSoKyHieu : 13.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeSoKyHieu = (float)Math.Round(value); } }
        public float SizeDiaDanh { get { return TypographyCustom != null ? TypographyCustom.SizeDiaDanh : 14.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeDiaDanh = (float)Math.Round(value); } }
        public float SizeTenLoai { get { return TypographyCustom != null ? TypographyCustom.SizeTenLoai : 14.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeTenLoai = (float)Math.Round(value); } }
        public float SizeTrichYeu { get { return TypographyCustom != null ? TypographyCustom.SizeTrichYeu : 14.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeTrichYeu = (float)Math.Round(value); } }
        public float SizeTrichYeuCongVan { get { return TypographyCustom != null ? TypographyCustom.SizeTrichYeuCongVan : 12.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeTrichYeuCongVan = (float)Math.Round(value); } }
        public float SizeThanBai { get { return TypographyCustom != null ? TypographyCustom.SizeThanBai : 14.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeThanBai = (float)Math.Round(value); } }
        public float SizeNoiNhan { get { return TypographyCustom != null ? TypographyCustom.SizeNoiNhan : 11.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeNoiNhan = (float)Math.Round(value); } }
        public float SizeChuKy { get { return TypographyCustom != null ? TypographyCustom.SizeChuKy : 14.0f; } set { if (TypographyCustom != null) TypographyCustom.SizeChuKy = (float)Math.Round(value); } }

        /// <summary>
        /// Only sets defaults. Lists start empty and the Selected*Id strings stay null, so the
        /// selection methods return null until entries are added, as CreateDefault does.
        /// </summary>
        public UserPersonalization()
        {
            AgenciesAdmin = new List<AgencyProfile>();
            AgenciesParty = new List<AgencyProfile>();
            AgenciesMilitary = new List<AgencyProfile>();
            AgenciesCustom = new List<AgencyProfile>();
            AgenciesYouth = new List<AgencyProfile>();

            SignersAdmin = new List<SignerProfile>();
            SignersParty = new List<SignerProfile>();
            SignersMilitary = new List<SignerProfile>();
            SignersCustom = new List<SignerProfile>();
            SignersYouth = new List<SignerProfile>();

            Signers = new List<SignerProfile>();
            Recipients = new List<RecipientProfile>();

            ActiveRulePack = RulePackType.ND30_2020;

            AgencyStandard = 0;
            SignerStandard = 0;
            MarginStandard = 0;
            TypographyStandard = 0;

            UseCustomAgency = false;
            UseCustomSigner = false;
            UseCustomMargins = false;
            UseCustomTypography = false;
            UseCustomParagraph = false;
            
            AmountFourAsTu = false;
            AmountCapitalizeFirst = true;
            AmountZeroTensAsLe = false;
            AmountThousandAsNgan = false;

            // Custom and Admin both start from CreateND30Default, so the custom margins begin from
            // the same template as the administrative ones until edited.
            MarginsAdmin = MarginProfile.CreateND30Default();
            MarginsParty = MarginProfile.CreateHD05Default();
            MarginsMilitary = MarginProfile.CreateTT68Default();
            MarginsCustom = MarginProfile.CreateND30Default();
            MarginsYouth = MarginProfile.CreateHD29Default();

            // Same pairing for typography: TypographyCustom starts from the ND30 factory, like
            // TypographyAdmin.
            TypographyAdmin = TypographyProfile.CreateND30Default();
            TypographyParty = TypographyProfile.CreateHD05Default();
            TypographyMilitary = TypographyProfile.CreateTT68Default();
            TypographyCustom = TypographyProfile.CreateND30Default();
            TypographyYouth = TypographyProfile.CreateHD29Default();
        }

        /// <summary>
        /// Resolves a margin profile from a standard index and repairs a null slot along the way.
        /// The ?? assignment stores a fresh default back into the property, so the next call
        /// returns that same stored instance. Example: after MarginsYouth = null,
        /// GetMarginsByStandard(4) creates the HD29 default, saves it in MarginsYouth and returns
        /// it.
        /// </summary>
        public MarginProfile GetMarginsByStandard(int standard)
        {
            switch (standard)
            {
                case 1: return MarginsParty ?? (MarginsParty = MarginProfile.CreateHD05Default());
                case 2: return MarginsMilitary ?? (MarginsMilitary = MarginProfile.CreateTT68Default());
                case 3: return MarginsCustom ?? (MarginsCustom = MarginProfile.CreateND30Default());
                case 4: return MarginsYouth ?? (MarginsYouth = MarginProfile.CreateHD29Default());
                // The default branch covers 0 and every unrecognised index, such as 5 or -1, all
                // landing on the Admin margins.
                default: return MarginsAdmin ?? (MarginsAdmin = MarginProfile.CreateND30Default());
            }
        }

        /// <summary>
        /// The custom slot is reached only through UseCustomMargins, which wins over the pack
        /// passed in. The parameter is used instead of the ActiveRulePack property, so callers can
        /// ask about a pack that is not the active one.
        /// </summary>
        public MarginProfile GetActiveMargins(RulePackType activeRulePack)
        {
            if (UseCustomMargins)
            {
                return MarginsCustom ?? (MarginsCustom = MarginProfile.CreateND30Default());
            }

            switch (activeRulePack)
            {
                case RulePackType.HD05_VPTW: return MarginsParty ?? (MarginsParty = MarginProfile.CreateHD05Default());
                case RulePackType.TT68_2023_BQP: return MarginsMilitary ?? (MarginsMilitary = MarginProfile.CreateTT68Default());
                case RulePackType.HD29_TWDTN: return MarginsYouth ?? (MarginsYouth = MarginProfile.CreateHD29Default());
                // ND30_2020, CAND_TT26_BCA, CONGDOAN_QD933_TLD and any other unlisted pack all
                // share the Admin margins here.
                default: return MarginsAdmin ?? (MarginsAdmin = MarginProfile.CreateND30Default());
            }
        }

        /// <summary>
        /// Same index mapping and null repair as GetMarginsByStandard, applied to the typography
        /// slots.
        /// </summary>
        public TypographyProfile GetTypographyByStandard(int standard)
        {
            switch (standard)
            {
                case 1: return TypographyParty ?? (TypographyParty = TypographyProfile.CreateHD05Default());
                case 2: return TypographyMilitary ?? (TypographyMilitary = TypographyProfile.CreateTT68Default());
                case 3: return TypographyCustom ?? (TypographyCustom = TypographyProfile.CreateND30Default());
                case 4: return TypographyYouth ?? (TypographyYouth = TypographyProfile.CreateHD29Default());
                default: return TypographyAdmin ?? (TypographyAdmin = TypographyProfile.CreateND30Default());
            }
        }

        /// <summary>
        /// Typography counterpart of GetActiveMargins. UseCustomTypography short-circuits to the
        /// custom slot; otherwise the pack picks Party, Military, Youth or the Admin default.
        /// </summary>
        public TypographyProfile GetActiveTypography(RulePackType activeRulePack)
        {
            if (UseCustomTypography)
            {
                return TypographyCustom ?? (TypographyCustom = TypographyProfile.CreateND30Default());
            }

            switch (activeRulePack)
            {
                case RulePackType.HD05_VPTW: return TypographyParty ?? (TypographyParty = TypographyProfile.CreateHD05Default());
                case RulePackType.TT68_2023_BQP: return TypographyMilitary ?? (TypographyMilitary = TypographyProfile.CreateTT68Default());
                case RulePackType.HD29_TWDTN: return TypographyYouth ?? (TypographyYouth = TypographyProfile.CreateHD29Default());
                default: return TypographyAdmin ?? (TypographyAdmin = TypographyProfile.CreateND30Default());
            }
        }

        /// <summary>
        /// Returns the stored list itself, so callers that add or remove entries change the pool.
        /// This method does no null repair: a list property set to null comes back as null.
        /// </summary>
        public List<AgencyProfile> GetAgenciesByRulePack(RulePackType rulePack)
        {
            switch (rulePack)
            {
                case RulePackType.HD05_VPTW: return AgenciesParty;
                case RulePackType.TT68_2023_BQP: return AgenciesMilitary;
                case RulePackType.HD29_TWDTN: return AgenciesYouth;
                default: return AgenciesAdmin;
            }
        }

        /// <summary>
        /// Index 3 is the only numeric route to AgenciesCustom. The other indices pick the same
        /// lists that GetAgenciesByRulePack picks for the matching packs.
        /// </summary>
        public List<AgencyProfile> GetAgenciesByStandard(int standard)
        {
            switch (standard)
            {
                case 1: return AgenciesParty;
                case 2: return AgenciesMilitary;
                case 3: return AgenciesCustom;
                case 4: return AgenciesYouth;
                default: return AgenciesAdmin;
            }
        }

        /// <summary>
        /// Signer version of GetAgenciesByRulePack, with the same pack-to-slot choice and the same
        /// live-list return.
        /// </summary>
        public List<SignerProfile> GetSignersByRulePack(RulePackType rulePack)
        {
            switch (rulePack)
            {
                case RulePackType.HD05_VPTW: return SignersParty;
                case RulePackType.TT68_2023_BQP: return SignersMilitary;
                case RulePackType.HD29_TWDTN: return SignersYouth;
                default: return SignersAdmin;
            }
        }

        /// <summary>
        /// Index-based signer lookup; 3 returns SignersCustom and unknown indices return
        /// SignersAdmin.
        /// </summary>
        public List<SignerProfile> GetSignersByStandard(int standard)
        {
            switch (standard)
            {
                case 1: return SignersParty;
                case 2: return SignersMilitary;
                case 3: return SignersCustom;
                case 4: return SignersYouth;
                default: return SignersAdmin;
            }
        }

        /// <summary>
        /// True only when the active pack is CAND_TT26_BCA or CONGDOAN_QD933_TLD and the entry
        /// belongs to some other pack. Those two packs draw from the Admin pools together with
        /// ND30_2020 entries, so this stops an entry of another pack from being taken by id. With
        /// ND30_2020 active the check is false, so a selected CAND_TT26_BCA entry is still
        /// accepted.
        /// </summary>
        private bool IsOtherSharedPack(RulePackType itemPack)
        {
            return (ActiveRulePack == RulePackType.CAND_TT26_BCA || ActiveRulePack == RulePackType.CONGDOAN_QD933_TLD) && itemPack != ActiveRulePack;
        }

        /// <summary>
        /// Resolves the agency in three tiers: the selected id, then the first entry whose RulePack
        /// equals ActiveRulePack, then the first entry of any pack. Example with CreateDefault
        /// data, ActiveRulePack set to CAND_TT26_BCA and SelectedAgencyId still admin_bo: the pool
        /// is AgenciesAdmin, and admin_bo is found but belongs to ND30_2020, so it is rejected. The
        /// result is cand_cat.
        /// </summary>
        public AgencyProfile GetSelectedAgency()
        {
            // The custom branch applies only when AgenciesCustom is non-empty. With the flag on
            // but the list empty, control falls through to the rule-pack pool. Custom entries
            // bypass the RulePack filters entirely.
            if (UseCustomAgency && AgenciesCustom != null && AgenciesCustom.Count > 0)
            {
                if (!string.IsNullOrEmpty(SelectedAgencyId))
                {
                    var found = AgenciesCustom.FirstOrDefault(a => a.Id == SelectedAgencyId);
                    if (found != null) return found;
                }
                // An empty or unmatched id falls back to the first custom entry.
                return AgenciesCustom.FirstOrDefault();
            }

            var pool = GetAgenciesByRulePack(ActiveRulePack);
            if (!string.IsNullOrEmpty(SelectedAgencyId))
            {
                var found = pool.FirstOrDefault(a => a.Id == SelectedAgencyId);
                // A match from another pack is refused only under the two shared packs; otherwise
                // any id match in the pool is accepted.
                if (found != null && !IsOtherSharedPack(found.RulePack)) return found;
            }
            // If nothing in the pool carries the active pack, the first entry is still returned;
            // an empty pool yields null.
            return pool.FirstOrDefault(a => a.RulePack == ActiveRulePack) ?? pool.FirstOrDefault();
        }

        /// <summary>
        /// Uses the same tiering as GetSelectedAgency, plus one extra step. When the pack's pool is
        /// empty, the lookup repeats against the combined Signers list, where an id match is
        /// accepted without the shared-pack check.
        /// </summary>
        public SignerProfile GetSelectedSigner()
        {
            if (UseCustomSigner && SignersCustom != null && SignersCustom.Count > 0)
            {
                if (!string.IsNullOrEmpty(SelectedSignerId))
                {
                    var found = SignersCustom.FirstOrDefault(s => s.Id == SelectedSignerId);
                    if (found != null) return found;
                }
                return SignersCustom.FirstOrDefault();
            }

            var pool = GetSignersByRulePack(ActiveRulePack);
            // Requiring a non-empty pool is what lets control reach the Signers fallback below,
            // which the agency selector lacks.
            if (pool != null && pool.Count > 0)
            {
                if (!string.IsNullOrEmpty(SelectedSignerId))
                {
                    var found = pool.FirstOrDefault(s => s.Id == SelectedSignerId);
                    if (found != null && !IsOtherSharedPack(found.RulePack)) return found;
                }
                return pool.FirstOrDefault(s => s.RulePack == ActiveRulePack) ?? pool.FirstOrDefault();
            }

            // After CreateDefault, Signers holds the same entries as SignersCustom, so this
            // fallback searches those entries by id and then by pack.
            if (!string.IsNullOrEmpty(SelectedSignerId))
            {
                var found = Signers.FirstOrDefault(s => s.Id == SelectedSignerId);
                if (found != null) return found;
            }
            return Signers.FirstOrDefault(s => s.RulePack == ActiveRulePack) ?? Signers.FirstOrDefault();
        }

        /// <summary>
        /// A signer with its own RecipientList takes priority over SelectedRecipientId and the
        /// shared Recipients list. The shared list is consulted only when there is no signer, or
        /// when that signer's RecipientList is null or empty.
        /// </summary>
        public RecipientProfile GetSelectedRecipient()
        {
            var activeSigner = GetSelectedSigner();
            if (activeSigner != null && !string.IsNullOrEmpty(activeSigner.RecipientList))
            {
                // Builds a new RecipientProfile on each call and does not add it to Recipients, so
                // edits to the returned object are not kept. The id is the signer id plus "_rec"
                // (admin_sig_1 gives admin_sig_1_rec) and the text comes from
                // ComposeRecipientText. A null Alias is replaced by the fixed label.
                return new RecipientProfile(activeSigner.Id + "_rec", activeSigner.Alias ?? "Nơi nhận", activeSigner.ComposeRecipientText(), activeSigner.RulePack);
            }

            if (!string.IsNullOrEmpty(SelectedRecipientId))
            {
                var found = Recipients.FirstOrDefault(r => r.Id == SelectedRecipientId);
                if (found != null) return found;
            }
            // Fallback order matches the other selectors: id, then the first entry for
            // ActiveRulePack, then the first entry; an empty list yields null. Example: with
            // CAND_TT26_BCA active and no id match, no recipient carries that pack, so rec_bo, the
            // first entry, is returned.
            return Recipients.FirstOrDefault(r => r.RulePack == ActiveRulePack) ?? Recipients.FirstOrDefault();
        }

        /// <summary>
        /// Factory for a ready-to-use instance. It starts from the constructor defaults and fills
        /// every agency and signer pool, the custom signer copies, the combined signer list and the
        /// recipient list. Last, it sets selections that exist in the seeded data.
        /// </summary>
        public static UserPersonalization CreateDefault()
        {
            var p = new UserPersonalization();

            // -------------------------------------------------------------
            // 1. ADMINISTRATION AGENCIES (ND 30/2020)
            // -------------------------------------------------------------
            p.AgenciesAdmin.Add(new AgencyProfile("admin_bo", "Cấp Bộ (Bộ Nội vụ)", "", "BỘ NỘI VỤ", "Hà Nội", "BNV", RulePackType.ND30_2020));
            p.AgenciesAdmin.Add(new AgencyProfile("admin_cuc", "Cục trực thuộc Bộ (Cục VTLT)", "BỘ NỘI VỤ", "CỤC VĂN THƯ VÀ LƯU TRỮ NHÀ NƯỚC", "Hà Nội", "VTLT", RulePackType.ND30_2020));
            p.AgenciesAdmin.Add(new AgencyProfile("admin_so", "Sở Khoa học và Công nghệ", "UBND TỈNH...", "SỞ KHOA HỌC VÀ CÔNG NGHỆ", "...", "SKHCN", RulePackType.ND30_2020));
            p.AgenciesAdmin.Add(new AgencyProfile("admin_ubnd", "UBND Xã/Phường", "UBND TỈNH...", "UBND XÃ...", "...", "UBND", RulePackType.ND30_2020));
            p.AgenciesAdmin.Add(new AgencyProfile("admin_vp", "Văn phòng UBND tỉnh", "UBND TỈNH...", "VĂN PHÒNG ỦY BAN NHÂN DÂN", "...", "VP", RulePackType.ND30_2020));
            // These entries sit in the Admin pool because that is the pool CAND_TT26_BCA and
            // CONGDOAN_QD933_TLD resolve to. Their RulePack value is what the fallbacks and
            // IsOtherSharedPack filter on.
            p.AgenciesAdmin.Add(new AgencyProfile("cand_cat", "Công an tỉnh (CAND)", "BỘ CÔNG AN", "CÔNG AN TỈNH...", "...", "CAT", RulePackType.CAND_TT26_BCA));
            p.AgenciesAdmin.Add(new AgencyProfile("cand_xa", "Công an xã/phường (CAND)", "CÔNG AN TỈNH...", "CÔNG AN XÃ...", "...", "CAX", RulePackType.CAND_TT26_BCA));
            p.AgenciesAdmin.Add(new AgencyProfile("cdvn_cdcs", "Công đoàn cơ sở (QĐ 933)", "LIÊN ĐOÀN LAO ĐỘNG ...", "CÔNG ĐOÀN CƠ SỞ ...", "...", "CĐCS", RulePackType.CONGDOAN_QD933_TLD));

            // -------------------------------------------------------------
            // 2. PARTY AGENCIES (HD 05)
            // -------------------------------------------------------------
            p.AgenciesParty.Add(new AgencyProfile("party_1", "Đảng ủy Các cơ quan Đảng", "TỈNH ỦY...", "ĐẢNG ỦY CÁC CƠ QUAN ĐẢNG TỈNH", "...", "NQ/DU", RulePackType.HD05_VPTW));
            p.AgenciesParty.Add(new AgencyProfile("party_2", "Ban Thường vụ Tỉnh ủy", "TỈNH ỦY...", "BAN THƯỜNG VỤ", "...", "NQ/TU", RulePackType.HD05_VPTW));
            p.AgenciesParty.Add(new AgencyProfile("party_3", "Đảng ủy Xã/Phường", "TỈNH ỦY...", "ĐẢNG ỦY XÃ...", "...", "NQ/DU", RulePackType.HD05_VPTW));
            p.AgenciesParty.Add(new AgencyProfile("party_4", "Chi bộ Cơ sở", "ĐẢNG ỦY XÃ...", "CHI BỘ...", "...", "NQ/CB", RulePackType.HD05_VPTW));

            // -------------------------------------------------------------
            // 3. MILITARY AGENCIES (TT 68)
            // -------------------------------------------------------------
            p.AgenciesMilitary.Add(new AgencyProfile("mil_bo", "Cấp Bộ (Bộ Quốc phòng)", "", "BỘ QUỐC PHÒNG", "Hà Nội", "BQP", RulePackType.TT68_2023_BQP));
            p.AgenciesMilitary.Add(new AgencyProfile("mil_bttm", "Bộ Tổng Tham mưu", "BỘ QUỐC PHÒNG", "BỘ TỔNG THAM MƯU", "Hà Nội", "TM", RulePackType.TT68_2023_BQP));
            p.AgenciesMilitary.Add(new AgencyProfile("mil_tcct", "Tổng cục Chính trị", "BỘ QUỐC PHÒNG", "TỔNG CỤC CHÍNH TRỊ", "Hà Nội", "CT", RulePackType.TT68_2023_BQP));
            p.AgenciesMilitary.Add(new AgencyProfile("mil_qk", "Quân khu", "QUÂN KHU ...", "BỘ TƯ LỆNH", "...", "BTL", RulePackType.TT68_2023_BQP));
            p.AgenciesMilitary.Add(new AgencyProfile("mil_bchqs", "Bộ CHQS tỉnh", "QUÂN KHU ...", "BỘ CHỈ HUY QUÂN SỰ TỈNH...", "...", "CHQS", RulePackType.TT68_2023_BQP));
            // Some heading texts contain embedded newline characters; they are stored exactly as
            // written here.
            p.AgenciesMilitary.Add(new AgencyProfile("mil_bchqs_xa", "Ban CHQS Xã/Phường", "BỘ CHQS TỈNH...", "BAN CHỈ HUY QUÂN SỰ\nXÃ...", "...", "KH-BCH", RulePackType.TT68_2023_BQP));

            // -------------------------------------------------------------
            // 4. YOUTH AGENCIES (HD 29)
            // -------------------------------------------------------------
            p.AgenciesYouth.Add(new AgencyProfile("youth_tw", "BCH Trung ương Đoàn", "", "BAN CHẤP HÀNH TRUNG ƯƠNG", "Hà Nội", "TWĐTN", RulePackType.HD29_TWDTN));
            p.AgenciesYouth.Add(new AgencyProfile("youth_tinh", "BCH Đoàn tỉnh / thành phố", "", "BCH ĐOÀN TỈNH...", "...", "TĐTN", RulePackType.HD29_TWDTN));
            p.AgenciesYouth.Add(new AgencyProfile("youth_ban", "Ban tham mưu Tỉnh đoàn", "BCH ĐOÀN TỈNH...", "BAN TỔ CHỨC", "...", "BTC", RulePackType.HD29_TWDTN));
            p.AgenciesYouth.Add(new AgencyProfile("youth_phuong", "BCH Đoàn phường / đặc khu", "TỈNH ĐOÀN...", "BCH ĐOÀN PHƯỜNG...", "...", "ĐTN", RulePackType.HD29_TWDTN));
            p.AgenciesYouth.Add(new AgencyProfile("youth_coso", "BCH Đoàn xã (trực thuộc Tỉnh đoàn)", "TỈNH ĐOÀN...", "BCH ĐOÀN XÃ...", "...", "ĐTN", RulePackType.HD29_TWDTN));
            p.AgenciesYouth.Add(new AgencyProfile("youth_lcd", "BCH Liên chi đoàn (ký hiệu do Đoàn trường quy định)", "ĐOÀN TRƯỜNG...", "BCH LIÊN CHI ĐOÀN KHOA...", "...", "LCĐ", RulePackType.HD29_TWDTN));
            p.AgenciesYouth.Add(new AgencyProfile("youth_cd", "Chi đoàn", "ĐOÀN XÃ...", "CHI ĐOÀN...", "...", "CĐ", RulePackType.HD29_TWDTN));
            p.AgenciesYouth.Add(new AgencyProfile("youth_dh", "Đại hội Đoàn (đại biểu)", "", "ĐẠI HỘI ĐẠI BIỂU\nĐOÀN TỈNH...\nNHIỆM KỲ...", "...", "ĐH", RulePackType.HD29_TWDTN));

            // Custom
            p.AgenciesCustom.Add(new AgencyProfile("custom_so", "Mẫu 1: Sở Ban Ngành", "UBND TỈNH...", "SỞ KHOA HỌC VÀ CÔNG NGHỆ", "Hà Nội", "SKHCN", RulePackType.ND30_2020));
            // Custom agencies are tagged ND30_2020, but the custom branch of GetSelectedAgency
            // never filters by pack, so the tag does not limit when they are chosen.
            p.AgenciesCustom.Add(new AgencyProfile("custom_ubnd", "Mẫu 2: UBND Xã/Phường", "UBND TỈNH...", "UBND XÃ/PHƯỜNG...", "...", "UBND", RulePackType.ND30_2020));
            p.AgenciesCustom.Add(new AgencyProfile("custom_cuc", "Mẫu 3: Cục trực thuộc", "BỘ NỘI VỤ", "CỤC VĂN THƯ VÀ LƯU TRỮ NHÀ NƯỚC", "Hà Nội", "VTLT", RulePackType.ND30_2020));
            p.AgenciesCustom.Add(new AgencyProfile("custom_dn", "Mẫu 4: Doanh nghiệp / Tổ chức", "", "TẬP ĐOÀN / CÔNG TY...", "Hà Nội", "VP", RulePackType.ND30_2020));

            // -------------------------------------------------------------
            // 5. ADMINISTRATIVE SIGNERS (ND 30/2020)
            // -------------------------------------------------------------
            p.SignersAdmin.Add(new SignerProfile("admin_sig_1", "Mẫu 1: Cấp Bộ (Bộ trưởng)", "BỘ TRƯỞNG", "BỘ TRƯỞNG", "Nguyễn Văn A", "Thủ trưởng cấp Bộ", "", RulePackType.ND30_2020,
                "- Như Điều ...;\n- Thủ tướng, các Phó Thủ tướng Chính phủ;\n- Văn phòng Trung ương Đảng và các Ban của Đảng;\n- Văn phòng Quốc hội, Văn phòng Chủ tịch nước;\n- Các Bộ, cơ quan ngang Bộ, cơ quan thuộc CP;\n- HĐND, UBND các tỉnh, thành phố trực thuộc TW;\n- Lưu: VT, PC.",
                "- Lưu: VT, PC."));

            // Each signer ends with two texts. The first is a full recipient block, and the second
            // repeats only its final storage line.
            p.SignersAdmin.Add(new SignerProfile("admin_sig_2", "Mẫu 2: Ký thay Bộ trưởng (Thứ trưởng)", "KT. BỘ TRƯỞNG\nTHỨ TRƯỞNG", "THỨ TRƯỞNG", "Trần Văn B", "Ký thay Bộ trưởng", "", RulePackType.ND30_2020,
                "- Như Điều ...;\n- Bộ trưởng (để b/c);\n- Các Thứ trưởng;\n- Các đơn vị trực thuộc;\n- Lưu: VT, TH.",
                "- Lưu: VT, TH."));

            p.SignersAdmin.Add(new SignerProfile("admin_sig_3", "Mẫu 3: Cấp Tỉnh (Chủ tịch UBND)", "TM. ỦY BAN NHÂN DÂN\nCHỦ TỊCH", "CHỦ TỊCH", "Trần Văn B", "Ký thay mặt UBND", "", RulePackType.ND30_2020,
                "- Như Điều ...;\n- Thường trực Tỉnh ủy (để b/c);\n- Thường trực HĐND tỉnh;\n- Chủ tịch, các PCT UBND tỉnh;\n- Các Sở, ban, ngành cấp tỉnh;\n- UBND các xã, phường;\n- Lưu: VT, TH.",
                "- Lưu: VT, TH."));

            p.SignersAdmin.Add(new SignerProfile("admin_sig_4", "Mẫu 4: Cấp Sở (Giám đốc Sở)", "GIÁM ĐỐC", "GIÁM ĐỐC", "Lê Thị C", "Thủ trưởng cấp Sở", "", RulePackType.ND30_2020,
                "- Như Điều ...;\n- UBND tỉnh (để b/c);\n- Giám đốc, các Phó Giám đốc Sở;\n- Các phòng, ban, đơn vị trực thuộc;\n- UBND các xã, phường;\n- Lưu: VT, TH.",
                "- Lưu: VT, TH."));

            // CAND signers
            p.SignersAdmin.Add(new SignerProfile("cand_sig_1", "Mẫu 5: Công an tỉnh (Giám đốc) - CAND", "GIÁM ĐỐC", "GIÁM ĐỐC", "Nguyễn Văn A", "Giám đốc Công an tỉnh", "Đại tá", RulePackType.CAND_TT26_BCA,
                "- Như Điều ...;\n- Bộ Công an (để b/c);\n- ...;\n- Lưu: VT, ....",
                "- Lưu: VT, ...."));
            // The two CAND_TT26_BCA signers and the CONGDOAN_QD933_TLD signer are added to
            // SignersAdmin, the same pool as the ND30_2020 templates, and told apart only by their
            // RulePack.
            p.SignersAdmin.Add(new SignerProfile("cand_sig_2", "Mẫu 6: Công an xã (Trưởng Công an xã) - CAND", "TRƯỞNG CÔNG AN XÃ", "TRƯỞNG CÔNG AN XÃ", "Nguyễn Văn A", "Trưởng Công an xã", "Thiếu tá", RulePackType.CAND_TT26_BCA,
                "- Công an tỉnh (để b/c);\n- Đảng ủy, UBND xã (để b/c);\n- Lưu: VT.",
                "- Lưu: VT."));

            // CDVN signers (QĐ 933)
            p.SignersAdmin.Add(new SignerProfile("cdvn_sig_1", "Mẫu 7: Công đoàn cơ sở (TM. Ban Chấp hành) - QĐ 933", "TM. BAN CHẤP HÀNH\nCHỦ TỊCH", "CHỦ TỊCH", "Nguyễn Văn A", "Ký thay mặt Ban Chấp hành Công đoàn", "", RulePackType.CONGDOAN_QD933_TLD,
                "- Công đoàn cấp trên (để b/c);\n- ...;\n- Lưu: VT.",
                "- Lưu: VT."));

            // -------------------------------------------------------------
            // 6. PARTY SIGNERS (HD 05)
            // -------------------------------------------------------------
            p.SignersParty.Add(new SignerProfile("party_sig_1", "Mẫu 1: Bí thư Tỉnh ủy", "T/M BAN CHẤP HÀNH\nBÍ THƯ", "BÍ THƯ", "Lê Văn C", "Ký thay mặt Cấp ủy", "", RulePackType.HD05_VPTW,
                "- Văn phòng Trung ương Đảng (để b/c);\n- Thường trực Tỉnh ủy;\n- Các đồng chí Tỉnh ủy viên;\n- Các ban đảng, ban cán sự đảng, đảng đoàn;\n- Các đảng ủy xã, phường;\n- Lưu: Văn phòng Tỉnh ủy.",
                "- Lưu: Văn phòng Tỉnh ủy."));

            // Party signer ids run party_sig_1 to party_sig_5; with HD05_VPTW active and an
            // unmatched id, party_sig_1 is returned as the first entry for that pack.
            p.SignersParty.Add(new SignerProfile("party_sig_2", "Mẫu 2: Ban Thường vụ (Phó Bí thư)", "T/M BAN THƯỜNG VỤ\nPHÓ BÍ THƯ", "PHÓ BÍ THƯ", "Phạm Văn D", "Ký thay Ban Thường vụ", "", RulePackType.HD05_VPTW,
                "- Thường trực Tỉnh ủy;\n- Các đồng chí Ủy viên Ban Thường vụ Tỉnh ủy;\n- Các ban đảng thuộc Tỉnh ủy;\n- Lưu: Văn phòng Tỉnh ủy.",
                "- Lưu: Văn phòng Tỉnh ủy."));

            p.SignersParty.Add(new SignerProfile("party_sig_3", "Mẫu 3: Đảng ủy Xã/Phường", "T/M BAN CHẤP HÀNH\nBÍ THƯ", "BÍ THƯ", "Hoàng Văn E", "Bí thư Đảng ủy", "", RulePackType.HD05_VPTW,
                "- Thường trực Tỉnh ủy (để b/c);\n- Thường trực HĐND, UBND xã;\n- Các chi bộ trực thuộc;\n- Lưu: Văn phòng Đảng ủy.",
                "- Lưu: Văn phòng Đảng ủy."));

            p.SignersParty.Add(new SignerProfile("party_sig_4", "Mẫu 4: Chi bộ Cơ sở (Bí thư)", "T/M CHI BỘ\nBÍ THƯ", "BÍ THƯ", "Vũ Văn F", "Bí thư Chi bộ", "", RulePackType.HD05_VPTW,
                "- Đảng ủy cấp trên (để b/c);\n- Các đồng chí đảng viên trong Chi bộ;\n- Lưu: Chi bộ.",
                "- Lưu: Chi bộ."));

            p.SignersParty.Add(new SignerProfile("party_sig_5", "Mẫu 5: Văn phòng TW / Cấp ủy (K/T Chánh VP)", "K/T CHÁNH VĂN PHÒNG\nPHÓ CHÁNH VĂN PHÒNG", "PHÓ CHÁNH VĂN PHÒNG", "Nguyễn Văn B", "Ký thay Chánh Văn phòng", "", RulePackType.HD05_VPTW,
                "- Các đồng chí Ủy viên Trung ương Đảng;\n- Các tỉnh ủy, thành ủy;\n- Văn phòng Trung ương Đảng và các ban đảng TW;\n- Lưu: Văn phòng Trung ương Đảng.",
                "- Lưu: Văn phòng Trung ương Đảng."));

            // -------------------------------------------------------------
            // 7. MILITARY SIGNERS (TT 68)
            // -------------------------------------------------------------
            p.SignersMilitary.Add(new SignerProfile("mil_sig_1", "Mẫu 1: Bộ Quốc phòng (Bộ trưởng)", "BỘ TRƯỞNG", "BỘ TRƯỞNG", "Nguyễn Văn A", "Thủ trưởng Bộ Quốc phòng", "Đại tướng", RulePackType.TT68_2023_BQP,
                "- Ban Bí thư Trung ương Đảng (để b/c);\n- Thủ tướng Chính phủ (để b/c);\n- Thủ trưởng Bộ Quốc phòng;\n- Bộ Tổng Tham mưu, Tổng cục Chính trị;\n- Các quân khu, quân đoàn, quân chủng, binh chủng;\n- Lưu: VT, TH.",
                "- Lưu: VT, TH."));

            // Military templates all carry TT68_2023_BQP, so under that pack the shared-pack check
            // never applies and any id match here is accepted.
            p.SignersMilitary.Add(new SignerProfile("mil_sig_2", "Mẫu 2: Quân khu (Tư lệnh)", "TƯ LỆNH", "TƯ LỆNH", "Nguyễn Văn A", "Tư lệnh Quân khu", "Trung tướng", RulePackType.TT68_2023_BQP,
                "- Thủ trưởng Bộ Quốc phòng (để b/c);\n- Bộ Tổng Tham mưu, Tổng cục Chính trị;\n- Bộ Tư lệnh Quân khu ...;\n- Bộ CHQS các tỉnh, thành phố trực thuộc;\n- Các sư đoàn, lữ đoàn trực thuộc;\n- Lưu: VT, Tác chiến.",
                "- Lưu: VT, Tác chiến."));

            p.SignersMilitary.Add(new SignerProfile("mil_sig_3", "Mẫu 3: Bộ CHQS tỉnh (Chỉ huy trưởng)", "CHỈ HUY TRƯỞNG", "CHỈ HUY TRƯỞNG", "Trần Văn B", "Chỉ huy trưởng", "Đại tá", RulePackType.TT68_2023_BQP,
                "- Bộ Tư lệnh Quân khu (để b/c);\n- Tỉnh ủy, UBND tỉnh (để b/c);\n- Thủ trưởng Bộ CHQS tỉnh;\n- Ban CHQS các xã, phường;\n- Các cơ quan, đơn vị trực thuộc;\n- Lưu: VT, Tác chiến.",
                "- Lưu: VT, Tác chiến."));

            p.SignersMilitary.Add(new SignerProfile("mil_sig_4", "Mẫu 4: Cấp Trung đoàn (Trung đoàn trưởng)", "TRUNG ĐOÀN TRƯỞNG", "TRUNG ĐOÀN TRƯỞNG", "Lê Văn C", "Trung đoàn trưởng", "Thượng tá", RulePackType.TT68_2023_BQP,
                "- Thủ trưởng Sư đoàn / Bộ CHQS (để b/c);\n- Ban Chỉ huy Trung đoàn;\n- Các tiểu đoàn, đại đội trực thuộc;\n- Lưu: VT, Ban Tham mưu.",
                "- Lưu: VT, Ban Tham mưu."));

            p.SignersMilitary.Add(new SignerProfile("mil_sig_5", "Mẫu 5: Ban CHQS Xã/Phường (Chỉ huy trưởng)", "CHỈ HUY TRƯỞNG", "CHỈ HUY TRƯỞNG", "Nguyễn Văn A", "Chỉ huy trưởng", "", RulePackType.TT68_2023_BQP,
                "- Bộ CHQS tỉnh (để b/c);\n- Đảng ủy, UBND xã (để b/c);\n- Các ban, ngành xã;\n- Các thôn, ấp, khu phố;\n- Lưu: VT.",
                "- Lưu: VT."));

            // -------------------------------------------------------------
            // 8. YOUTH SIGNERS (HD 29) - 7 MẪU THỂ THỨC KÝ ĐOÀN NGÀNH DỌC
            // -------------------------------------------------------------
            p.SignersYouth.Add(new SignerProfile("youth_sig_1", "Mẫu 1: TM. Ban Thường vụ (Bí thư)", "TM. BAN THƯỜNG VỤ\nBÍ THƯ", "BÍ THƯ", "Nguyễn Văn A", "Thay mặt Ban Thường vụ", "", RulePackType.HD29_TWDTN,
                "- Trung ương Đoàn (để báo cáo);\n- Thường trực Tỉnh ủy (để báo cáo);\n- Các cơ sở Đoàn trực thuộc;\n- Lưu VP.",
                "- Lưu VP."));

            p.SignersYouth.Add(new SignerProfile("youth_sig_2", "Mẫu 2: TM. Ban Thường vụ (Phó Bí thư thường trực)", "TM. BAN THƯỜNG VỤ\nPHÓ BÍ THƯ THƯỜNG TRỰC", "PHÓ BÍ THƯ THƯỜNG TRỰC", "Trần Thị B", "Phó Bí thư ký thay mặt", "", RulePackType.HD29_TWDTN,
                    "- Như trên;\n- Thường trực Tỉnh đoàn;\n- Lưu VP.",
                    "- Lưu VP."));

            p.SignersYouth.Add(new SignerProfile("youth_sig_3", "Mẫu 3: TM. Ban Chấp hành Đoàn cơ sở", "TM. BAN CHẤP HÀNH\nBÍ THƯ", "BÍ THƯ", "Lê Văn C", "Bí thư Đoàn cơ sở", "", RulePackType.HD29_TWDTN,
                "- Tỉnh đoàn (để báo cáo);\n- Đảng ủy xã (để báo cáo);\n- Các chi đoàn trực thuộc;\n- Lưu VP.",
                "- Lưu VP."));

            p.SignersYouth.Add(new SignerProfile("youth_sig_4", "Mẫu 4: TM. Ban Chấp hành Chi đoàn", "TM. BAN CHẤP HÀNH CHI ĐOÀN\nBÍ THƯ", "BÍ THƯ", "Phạm Thị D", "Bí thư Chi đoàn (có BCH)", "", RulePackType.HD29_TWDTN,
                "- Đoàn cấp trên (để báo cáo);\n- Chi bộ (để báo cáo);\n- Lưu Chi đoàn.",
                "- Lưu Chi đoàn."));

            p.SignersYouth.Add(new SignerProfile("youth_sig_5", "Mẫu 5: TL. Ban Thường vụ (Chánh Văn phòng)", "TL. BAN THƯỜNG VỤ TỈNH ĐOÀN\nCHÁNH VĂN PHÒNG", "CHÁNH VĂN PHÒNG", "Nguyễn Văn T", "Chánh Văn phòng được ủy quyền", "", RulePackType.HD29_TWDTN,
                "- Như trên;\n- Lưu VP.",
                "- Lưu VP."));

            p.SignersYouth.Add(new SignerProfile("youth_sig_6", "Mẫu 6: KT. Trưởng ban (Phó Trưởng ban)", "KT. TRƯỞNG BAN\nPHÓ TRƯỞNG BAN", "PHÓ TRƯỞNG BAN", "Nguyễn Văn K", "Phó Trưởng ban ký thay", "", RulePackType.HD29_TWDTN,
                "- Như trên;\n- Thường trực Tỉnh đoàn (để báo cáo);\n- Lưu VP, BTC.",
                "- Lưu VP, BTC."));

            // This entry passes an empty string where the other six youth signers repeat the last
            // line of their signing block.
            p.SignersYouth.Add(new SignerProfile("youth_sig_7", "Mẫu 7: TM. Đoàn Chủ tịch Đại hội", "TM. ĐOÀN CHỦ TỊCH", "", "Nguyễn Văn A", "Đoàn Chủ tịch Đại hội", "", RulePackType.HD29_TWDTN,
                "- Các đại biểu dự Đại hội;\n- Lưu Đại hội.",
                "- Lưu Đại hội."));

            // SignersCustom is seeded from Clone results of the Admin signers, so the custom pool
            // starts with the same seven templates, CAND_TT26_BCA and CONGDOAN_QD933_TLD ones
            // included.
            foreach (var s in p.SignersAdmin)
            {
                p.SignersCustom.Add(s.Clone());
            }

            // Signers is filled from SignersCustom after the cloning, so both lists hold the same
            // entries at this point. They are separate List objects, so later adds or removals in
            // one do not show in the other.
            foreach (var s in p.SignersCustom)
            {
                p.Signers.Add(s);
            }

            // Recipients
            p.Recipients.Add(new RecipientProfile("rec_bo", "Mẫu Nơi nhận Cấp Bộ / Ngang Bộ", "- Như Điều ...;\n- Thủ tướng, các Phó Thủ tướng Chính phủ;\n- Văn phòng Trung ương Đảng và các Ban của Đảng;\n- Văn phòng Quốc hội, Văn phòng Chủ tịch nước;\n- Các Bộ, cơ quan ngang Bộ, cơ quan thuộc CP;\n- HĐND, UBND các tỉnh, thành phố trực thuộc TW;\n- Lưu: VT, PC.", RulePackType.ND30_2020));
            // Each recipient template carries a RulePack for the fallback in GetSelectedRecipient:
            // two are ND30_2020, and one each is HD05_VPTW, HD29_TWDTN and TT68_2023_BQP.
            p.Recipients.Add(new RecipientProfile("rec_cv", "Mẫu Nơi nhận Công văn thông dụng", "- Như kính gửi;\n- Giám đốc, các Phó Giám đốc;\n- Các phòng, ban, đơn vị trực thuộc;\n- UBND các xã, phường;\n- Lưu: VT, TH.", RulePackType.ND30_2020));
            p.Recipients.Add(new RecipientProfile("rec_dang", "Mẫu Nơi nhận Chi bộ Đảng", "- Đảng ủy cấp trên (để b/c);\n- Các đồng chí đảng viên trong Chi bộ;\n- Lưu: Chi bộ.", RulePackType.HD05_VPTW));
            p.Recipients.Add(new RecipientProfile("rec_doan", "Mẫu Nơi nhận Văn bản Đoàn (HD 29)", "- Trung ương Đoàn (để báo cáo);\n- Thường trực Tỉnh ủy (để báo cáo);\n- Các cơ sở Đoàn trực thuộc;\n- Lưu VP.", RulePackType.HD29_TWDTN));
            p.Recipients.Add(new RecipientProfile("rec_mil", "Mẫu Nơi nhận Đơn vị Quân đội (TT 68)", "- Như Điều ...;\n- Thủ trưởng Bộ Quốc phòng (để b/c);\n- Bộ Tổng Tham mưu, Tổng cục Chính trị (để b/c);\n- Các cơ quan, đơn vị trực thuộc;\n- Lưu: VT, ...;", RulePackType.TT68_2023_BQP));

            // All three ids exist in the seeded lists. With the default ND30_2020 pack,
            // GetSelectedAgency returns admin_bo and GetSelectedSigner returns admin_sig_1.
            // GetSelectedRecipient gives rec_bo only if admin_sig_1 has an empty RecipientList;
            // otherwise it gives the signer's own block.
            p.SelectedAgencyId = "admin_bo";
            p.SelectedSignerId = "admin_sig_1";
            p.SelectedRecipientId = "rec_bo";

            return p;
        }
    }
}
