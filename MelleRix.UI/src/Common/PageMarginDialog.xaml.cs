/*
 * Edits page margins, header and footer distances, orientation, scope and mirroring in a modal
 * dialog bound to PageMarginViewModel. Choosing a regulation in the view model resets the margins
 * and distances to that regulation's preset. The constructors that take a RulePackType trigger
 * this reset through SelectedRulePack. On apply, the dialog reads the view model and passes the
 * values to the caller through OnApplyMargins, then closes with a true DialogResult. Paired
 * inverse boolean properties expose orientation and scope from both sides.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.UI.Common
{
    public partial class PageMarginDialog : Window
    {
        /// <summary>
        /// This same instance is the DataContext, so the bindings and BtnApply_Click always work on
        /// one shared set of values.
        /// </summary>
        public PageMarginViewModel ViewModel { get; private set; }

        /// <summary>
        /// Becomes true only when the apply button is clicked. It stays false when the dialog is
        /// closed with the close button or the title bar.
        /// </summary>
        public bool IsApplied { get; private set; }

        /// <summary>
        /// Receives top, bottom, left, right, header distance, footer distance, landscape,
        /// current-section-only and mirror flag, in that order. When it is null, applying only sets
        /// IsApplied and closes the dialog.
        /// </summary>
        public Action<float, float, float, float, float, float, bool, bool, bool> OnApplyMargins { get; set; }

        public PageMarginDialog()
        {
            InitializeComponent();

            ViewModel = new PageMarginViewModel();
            this.DataContext = ViewModel;
            IsApplied = false;
        }

        public PageMarginDialog(RulePackType rulePack) : this()
        {
            // Assigning the rule pack maps it to a list index. When that index changes, all
            // margins and distances reset to the pack's preset.
            ViewModel.SelectedRulePack = rulePack;
        }

        public PageMarginDialog(RulePackType rulePack, PrintLayoutMode printLayoutMode) : this()
        {
            ViewModel.SelectedRulePack = rulePack;
            // Only the mirrored two-sided layout turns mirroring on; every other print layout
            // leaves it off.
            ViewModel.MirrorMargins = (printLayoutMode == PrintLayoutMode.TwoSidedMirror);
        }

        public PageMarginDialog(PageMarginViewModel vm)
        {
            InitializeComponent();
            
            // This constructor does not chain to the parameterless one, so it repeats that setup.
            // A null model is replaced by a fresh one with default values.
            ViewModel = vm ?? new PageMarginViewModel();
            this.DataContext = ViewModel;
            IsApplied = false;
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Set before the callback is invoked. If the callback throws, this stays true but
            // DialogResult is never set and the window stays open.
            IsApplied = true;
            if (OnApplyMargins != null)
            {
                OnApplyMargins(
                    ViewModel.TopMargin,
                    ViewModel.BottomMargin,
                    ViewModel.LeftMargin,
                    ViewModel.RightMargin,
                    ViewModel.HeaderDistance,
                    ViewModel.FooterDistance,
                    ViewModel.IsLandscape,
                    ViewModel.CurrentSectionOnly,
                    ViewModel.MirrorMargins
                );
            }
            this.DialogResult = true;
            this.Close();
        }

        private void BtnResetQC_Click(object sender, RoutedEventArgs e)
        {
            // Re-applies the preset of the currently selected regulation, discarding manual edits
            // to margins and distances. Orientation, scope and mirroring are left unchanged.
            ViewModel.ResetToStandard();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }

    public class PageMarginViewModel : ViewModelBase
    {
        /// <summary>
        /// These initial values match the preset that OnRegulationChanged applies for index 0.
        /// </summary>
        private float _topMarginMm = 20.0f;
        private float _bottomMarginMm = 20.0f;
        private float _leftMarginMm = 30.0f;
        private float _rightMarginMm = 20.0f;
        private float _headerDistanceMm = 10.0f;
        private float _footerDistanceMm = 10.0f;
        private int _selectedRegulationIndex = 0;
        private bool _isWholeDocument = true;
        private bool _isPortrait = true;
        private bool _mirrorMargins = false;

        /// <summary>
        /// Display names in index order. Each position must line up with the index mapping in
        /// SelectedRulePack and the cases in OnRegulationChanged.
        /// </summary>
        public ObservableCollection<string> Regulations { get; set; }

        public int SelectedRegulationIndex
        {
            get { return _selectedRegulationIndex; }
            set
            {
                // The preset reset runs only when SetProperty reports a change, so selecting the
                // same entry again keeps manual edits.
                if (SetProperty(ref _selectedRegulationIndex, value))
                {
                    OnRegulationChanged();
                }
            }
        }

        public float TopMarginMm { get { return _topMarginMm; } set { SetProperty(ref _topMarginMm, value); } }
        public float BottomMarginMm { get { return _bottomMarginMm; } set { SetProperty(ref _bottomMarginMm, value); } }
        public float LeftMarginMm { get { return _leftMarginMm; } set { SetProperty(ref _leftMarginMm, value); } }
        public float RightMarginMm { get { return _rightMarginMm; } set { SetProperty(ref _rightMarginMm, value); } }
        public float HeaderDistanceMm { get { return _headerDistanceMm; } set { SetProperty(ref _headerDistanceMm, value); } }
        public float FooterDistanceMm { get { return _footerDistanceMm; } set { SetProperty(ref _footerDistanceMm, value); } }

        public bool IsWholeDocument
        {
            get { return _isWholeDocument; }
            set
            {
                // The inverse property has no field of its own, so its change notification must be
                // raised here for bindings on it to refresh.
                if (SetProperty(ref _isWholeDocument, value))
                {
                    OnPropertyChanged("CurrentSectionOnly");
                }
            }
        }

        public bool CurrentSectionOnly
        {
            get { return !_isWholeDocument; }
            set
            {
                // Routed through IsWholeDocument so the field and both notifications are handled
                // in one place.
                if (value) IsWholeDocument = false;
                else IsWholeDocument = true;
            }
        }

        public bool IsPortrait
        {
            get { return _isPortrait; }
            set
            {
                if (SetProperty(ref _isPortrait, value))
                {
                    OnPropertyChanged("IsLandscape");
                }
            }
        }

        public bool IsLandscape
        {
            get { return !_isPortrait; }
            set
            {
                if (value) IsPortrait = false;
                else IsPortrait = true;
            }
        }

        public bool MirrorMargins
        {
            get { return _mirrorMargins; }
            set { SetProperty(ref _mirrorMargins, value); }
        }

        /// <summary>
        /// Index 0 and any index outside 1 to 5 map to ND30_2020. For example, index 4 gives
        /// CAND_TT26_BCA.
        /// </summary>
        public RulePackType SelectedRulePack
        {
            get
            {
                switch (_selectedRegulationIndex)
                {
                    case 1: return RulePackType.HD05_VPTW;
                    case 2: return RulePackType.TT68_2023_BQP;
                    case 3: return RulePackType.HD29_TWDTN;
                    case 4: return RulePackType.CAND_TT26_BCA;
                    case 5: return RulePackType.CONGDOAN_QD933_TLD;
                    default: return RulePackType.ND30_2020;
                }
            }
            set
            {
                // Any pack without its own case, including ND30_2020, selects index 0.
                switch (value)
                {
                    case RulePackType.HD05_VPTW: SelectedRegulationIndex = 1; break;
                    case RulePackType.TT68_2023_BQP: SelectedRegulationIndex = 2; break;
                    case RulePackType.HD29_TWDTN: SelectedRegulationIndex = 3; break;
                    case RulePackType.CAND_TT26_BCA: SelectedRegulationIndex = 4; break;
                    case RulePackType.CONGDOAN_QD933_TLD: SelectedRegulationIndex = 5; break;
                    default: SelectedRegulationIndex = 0; break;
                }
            }
        }

        /// <summary>
        /// These aliases without the Mm suffix share the same fields, so both names always read the
        /// same value. BtnApply_Click reads these aliases.
        /// </summary>
        public float TopMargin { get { return TopMarginMm; } set { TopMarginMm = value; } }
        public float BottomMargin { get { return BottomMarginMm; } set { BottomMarginMm = value; } }
        public float LeftMargin { get { return LeftMarginMm; } set { LeftMarginMm = value; } }
        public float RightMargin { get { return RightMarginMm; } set { RightMarginMm = value; } }
        public float HeaderDistance { get { return HeaderDistanceMm; } set { HeaderDistanceMm = value; } }
        public float FooterDistance { get { return FooterDistanceMm; } set { FooterDistanceMm = value; } }

        public PageMarginViewModel()
        {
            Regulations = new ObservableCollection<string>
            {
                "Nghị định 30/2020/NĐ-CP (Hành chính Nhà nước)",
                "Hướng dẫn 05-HD/VPTW (Văn bản Đảng)",
                "Thông tư 68/2023/TT-BQP (Bộ Quốc phòng)",
                "Hướng dẫn 29-HD/TWĐTN-VP (Văn bản Đoàn TNCS Hồ Chí Minh)",
                "Thông tư 26/2019/TT-BCA (Công an nhân dân - CAND)",
                "Quyết định 933/QĐ-TLĐ (Công đoàn Việt Nam)"
            };
            // The field already holds 0, so whether this runs the preset reset depends on
            // SetProperty. The field initialisers give the same values either way.
            SelectedRegulationIndex = 0;
        }

        private void OnRegulationChanged()
        {
            // Every value except the right margin is reset unconditionally. The switch below then
            // sets the right margin for every index, so nothing from a previous selection
            // survives.
            TopMarginMm = 20.0f;
            BottomMarginMm = 20.0f;
            LeftMarginMm = 30.0f;
            
            HeaderDistanceMm = 10.0f;
            FooterDistanceMm = 10.0f;

            // Worked example: index 1 or 2 gives top/bottom/left/right margins of 20/20/30/15 mm.
            // Indexes 0, 3, 4, 5 and any other value give a 20 mm right margin instead. Header and
            // footer distances are 10 mm in every case.
            switch (_selectedRegulationIndex)
            {
                case 3: // Văn bản Đoàn TNCS HCM (29-HD/TWĐTN-VP)
                    RightMarginMm = 20.0f;
                    break;
                case 1: // Văn bản Đảng (05-HD/VPTW)
                case 2: // Văn bản Quân đội (68/2023/TT-BQP)
                    RightMarginMm = 15.0f;
                    break;
                default:
                    RightMarginMm = 20.0f;
                    break;
            }
        }

        public void ResetToStandard()
        {
            OnRegulationChanged();
        }

        /// <summary>
        /// Copies the margins, distances, mirroring and orientation. The selected regulation and
        /// the current-section scope are not part of the preset.
        /// </summary>
        public LayoutPreset ToLayoutPreset()
        {
            LayoutPreset layout = new LayoutPreset();
            layout.MarginTopMm = this.TopMarginMm;
            layout.MarginBottomMm = this.BottomMarginMm;
            layout.MarginLeftMm = this.LeftMarginMm;
            layout.MarginRightMm = this.RightMarginMm;
            layout.HeaderDistanceMm = this.HeaderDistanceMm;
            layout.FooterDistanceMm = this.FooterDistanceMm;
            layout.MirrorMargins = this.MirrorMargins;
            layout.Orientation = this.IsPortrait ? PaperOrientation.Portrait : PaperOrientation.Landscape;
            return layout;
        }
    }
}
