/*
 * Holds the page-numbering settings behind the dialog and turns them into a PageNumberRequest or a
 * PageNumberPreset. One integer, _mode, backs three mutually exclusive flags: 0 for IsFromStart, 1
 * for IsCustomStart and 2 for IsTwoPart. SetMode raises change notifications for those three flags
 * and IsSinglePart, so bound controls stay in step. Position backs three boolean position flags in
 * the same way. Several later properties are aliases that read and write through the main ones.
 */
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.UI.Common
{
    public class PageNumberViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts at 0, which means from-start numbering; the shown setters only ever store 0, 1 or
        /// 2.
        /// </summary>
        private int _mode;
        private int _numberStyle;
        private int _frontEndPage = 5;
        private int _frontStyle = 1;
        private int _backStyle;
        private int _backStartNumber = 1;
        private bool _hideFirstPage = true;
        private int _customStartPage = 2;
        private int _customStartNumber = 1;
        private PageNumberPosition _position = PageNumberPosition.TopCenter;

        /// <summary>
        /// Clearing IsFromStart while it is active falls back to custom start (mode 1), so no mode
        /// is left without a true flag. Clearing either of the other two flags does nothing, so the
        /// mode changes only when a flag is set to true.
        /// </summary>
        public bool IsFromStart { get { return _mode == 0; } set { if (value) SetMode(0); else if (_mode == 0) SetMode(1); } }
        public bool IsCustomStart { get { return _mode == 1; } set { if (value) SetMode(1); } }
        public bool IsTwoPart { get { return _mode == 2; } set { if (value) SetMode(2); } }

        private void SetMode(int mode)
        {
            // Returning early avoids raising four notifications when a bound control re-sends the
            // current mode.
            if (_mode == mode) return;
            _mode = mode;
            OnPropertyChanged("IsFromStart");
            OnPropertyChanged("IsCustomStart");
            OnPropertyChanged("IsTwoPart");
            OnPropertyChanged("IsSinglePart");
        }

        /// <summary>
        /// This property has no setter; SetMode announces its changes.
        /// </summary>
        public bool IsSinglePart { get { return _mode != 2; } }

        public int NumberStyle { get { return _numberStyle; } set { SetProperty(ref _numberStyle, value, "NumberStyle"); } }
        public int FrontEndPage { get { return _frontEndPage; } set { SetProperty(ref _frontEndPage, value, "FrontEndPage"); } }
        public int FrontStyle { get { return _frontStyle; } set { SetProperty(ref _frontStyle, value, "FrontStyle"); } }
        public int BackStyle { get { return _backStyle; } set { SetProperty(ref _backStyle, value, "BackStyle"); } }
        public int BackStartNumber { get { return _backStartNumber; } set { SetProperty(ref _backStartNumber, value, "BackStartNumber"); } }

        public bool HideFirstPage { get { return _hideFirstPage; } set { SetProperty(ref _hideFirstPage, value, "HideFirstPage"); } }
        public int CustomStartPage { get { return _customStartPage; } set { SetProperty(ref _customStartPage, value, "CustomStartPage"); } }
        public int CustomStartNumber { get { return _customStartNumber; } set { SetProperty(ref _customStartNumber, value, "CustomStartNumber"); } }

        public PageNumberPosition Position { get { return _position; } set { SetProperty(ref _position, value, "Position"); } }
        public bool IsTopCenter { get { return _position == PageNumberPosition.TopCenter; } set { if (value) Position = PageNumberPosition.TopCenter; } }
        public bool IsBottomCenter { get { return _position == PageNumberPosition.BottomCenter; } set { if (value) Position = PageNumberPosition.BottomCenter; } }
        public bool IsBottomRight { get { return _position == PageNumberPosition.BottomRight; } set { if (value) Position = PageNumberPosition.BottomRight; } }

        /// <summary>
        /// These aliases share the backing fields and notifications of the properties they wrap.
        /// Setting FromStart to false in mode 0 switches to mode 1, and IsHeader stands for the
        /// top-center position.
        /// </summary>
        public bool FromStart { get { return IsFromStart; } set { IsFromStart = value; } }
        public int StartPage { get { return CustomStartPage; } set { CustomStartPage = value; } }
        public int StartNumber { get { return CustomStartNumber; } set { CustomStartNumber = value; } }
        public bool IsHeader { get { return IsTopCenter; } set { IsTopCenter = value; } }

        /// <summary>
        /// In from-start mode, FromPage and StartNumber are both 1 and HideFirstPage passes
        /// through. In the other two modes, the custom fields are used and HideFirstPage is forced
        /// false. For example, with the defaults in custom-start mode the request gets FromPage 2,
        /// StartNumber 1 and HideFirstPage false. The front and back fields are copied in every
        /// mode.
        /// </summary>
        public PageNumberRequest ToRequest()
        {
            return new PageNumberRequest
            {
                TwoPart = IsTwoPart,
                FromPage = IsFromStart ? 1 : CustomStartPage,
                StartNumber = IsFromStart ? 1 : CustomStartNumber,
                HideFirstPage = IsFromStart && HideFirstPage,
                NumberStyle = NumberStyle,
                FrontEndPage = FrontEndPage,
                FrontStyle = FrontStyle,
                BackStyle = BackStyle,
                BackStartNumber = BackStartNumber,
                Position = Position
            };
        }

        /// <summary>
        /// Only Position and HideFirstPage come from the view model; the 14 pt size and 10 mm
        /// distance are fixed. Unlike ToRequest, HideFirstPage is copied without regard to the
        /// mode.
        /// </summary>
        public PageNumberPreset ToPreset()
        {
            return new PageNumberPreset
            {
                SizePt = 14f,
                Position = Position,
                DistanceFromTopMm = 10f,
                HideFirstPage = HideFirstPage
            };
        }
    }
}
