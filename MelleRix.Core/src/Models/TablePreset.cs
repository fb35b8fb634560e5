/*
 * Table formatting settings: header and body font sizes, header bold, cell padding on four sides,
 * and flags for auto-fit, repeating the header row and keeping rows from splitting. Font sizes are
 * rounded to whole points on every write. Padding is stored in millimetres and exposed in points
 * through read-only properties computed each time. Clone copies all ten stored settings.
 */
using System;
using MelleRix.Core.Common;

namespace MelleRix.Core.Models
{
    public class TablePreset
    {
        private float _headerFontSizePt = 13.0f;
        public float HeaderFontSizePt
        {
            get { return _headerFontSizePt; }
            // Rounds with Math.Round's to-even rule for halves, so 12.5 becomes 12 and 13.5
            // becomes 14; the body size setter below does the same.
            set { _headerFontSizePt = (float)Math.Round(value); }
        }
        
        public bool HeaderBold { get; set; }
        
        private float _bodyFontSizePt = 13.0f;
        public float BodyFontSizePt
        {
            get { return _bodyFontSizePt; }
            set { _bodyFontSizePt = (float)Math.Round(value); }
        }
        
        /// <summary>
        /// Padding values are not checked; the Pt properties convert whatever is stored, including
        /// zero or negative values.
        /// </summary>
        public float CellPaddingTopMm { get; set; }
        public float CellPaddingBottomMm { get; set; }
        public float CellPaddingLeftMm { get; set; }
        public float CellPaddingRightMm { get; set; }
        
        public bool AutoFit { get; set; }
        public bool RepeatHeader { get; set; }
        public bool CantSplit { get; set; }

        /// <summary>
        /// Both size fields already start at 13 through their initializers, and the setters here
        /// round 13 to itself.
        /// </summary>
        public TablePreset()
        {
            HeaderFontSizePt = 13.0f;
            HeaderBold = true;
            BodyFontSizePt = 13.0f;
            CellPaddingTopMm = 1.5f;
            CellPaddingBottomMm = 1.5f;
            CellPaddingLeftMm = 2.0f;
            CellPaddingRightMm = 2.0f;
            AutoFit = true;
            RepeatHeader = true;
            CantSplit = true;
        }

        public float CellPaddingTopPt
        {
            get { return UnitConverter.MmToPt(CellPaddingTopMm); }
        }

        public float CellPaddingBottomPt
        {
            get { return UnitConverter.MmToPt(CellPaddingBottomMm); }
        }

        public float CellPaddingLeftPt
        {
            get { return UnitConverter.MmToPt(CellPaddingLeftMm); }
        }

        public float CellPaddingRightPt
        {
            get { return UnitConverter.MmToPt(CellPaddingRightMm); }
        }

        public TablePreset Clone()
        {
            return new TablePreset
            {
                HeaderFontSizePt = this.HeaderFontSizePt,
                HeaderBold = this.HeaderBold,
                BodyFontSizePt = this.BodyFontSizePt,
                CellPaddingTopMm = this.CellPaddingTopMm,
                CellPaddingBottomMm = this.CellPaddingBottomMm,
                CellPaddingLeftMm = this.CellPaddingLeftMm,
                CellPaddingRightMm = this.CellPaddingRightMm,
                AutoFit = this.AutoFit,
                RepeatHeader = this.RepeatHeader,
                CantSplit = this.CantSplit
            };
        }
    }
}
