/*
 * Describes page setup in millimetres: paper name and size, orientation, the four margins, a
 * mirror flag with its own left and right margins, and header and footer distances. Each Pt
 * property is computed from its millimetre field on every read, so only millimetre values are
 * stored and copied. PrintLayoutMode is a second view of MirrorMargins rather than separate state.
 * The defaults describe an A4 portrait page.
 */
using MelleRix.Core.Common;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Models
{
    public class LayoutPreset
    {
        public string PaperSizeName { get; set; } 
        public PaperOrientation Orientation { get; set; } 
        /// <summary>
        /// Width and height are set on their own; changing PaperSizeName or Orientation does not
        /// update them.
        /// </summary>
        public float WidthMm { get; set; }
        public float HeightMm { get; set; }
        
        public float MarginTopMm { get; set; }
        public float MarginBottomMm { get; set; }
        public float MarginLeftMm { get; set; }
        public float MarginRightMm { get; set; }

        public bool MirrorMargins { get; set; }

        public PrintLayoutMode PrintLayoutMode
        {
            get { return MirrorMargins ? PrintLayoutMode.TwoSidedMirror : PrintLayoutMode.SingleSided; }
            // Any mode other than TwoSidedMirror clears MirrorMargins, so reading the property
            // back then yields SingleSided.
            set { MirrorMargins = value == PrintLayoutMode.TwoSidedMirror; }
        }

        /// <summary>
        /// These are separate from MarginLeftMm and MarginRightMm. With the defaults they hold the
        /// same two widths swapped: 15 left and 30 right, against 30 and 15.
        /// </summary>
        public float DuplexMarginLeftMm { get; set; }
        public float DuplexMarginRightMm { get; set; }

        public float MarginTopPt
        {
            get { return UnitConverter.MmToPt(MarginTopMm); }
        }

        public float MarginBottomPt
        {
            get { return UnitConverter.MmToPt(MarginBottomMm); }
        }

        public float MarginLeftPt
        {
            get { return UnitConverter.MmToPt(MarginLeftMm); }
        }

        public float MarginRightPt
        {
            get { return UnitConverter.MmToPt(MarginRightMm); }
        }

        public float HeaderDistanceMm { get; set; }
        public float FooterDistanceMm { get; set; }

        public float HeaderDistancePt
        {
            get { return UnitConverter.MmToPt(HeaderDistanceMm); }
        }

        public float FooterDistancePt
        {
            get { return UnitConverter.MmToPt(FooterDistanceMm); }
        }

        public LayoutPreset()
        {
            PaperSizeName = "A4";
            Orientation = PaperOrientation.Portrait;
            WidthMm = 210.0f;
            HeightMm = 297.0f;
            MarginTopMm = 20.0f;
            MarginBottomMm = 20.0f;
            MarginLeftMm = 30.0f;
            MarginRightMm = 15.0f;
            MirrorMargins = false;
            DuplexMarginLeftMm = 15.0f;
            DuplexMarginRightMm = 30.0f;
            HeaderDistanceMm = 10.0f;
            FooterDistanceMm = 10.0f;
        }

        public LayoutPreset Clone()
        {
            // PrintLayoutMode is not listed because copying MirrorMargins already carries it.
            return new LayoutPreset
            {
                PaperSizeName = this.PaperSizeName,
                Orientation = this.Orientation,
                WidthMm = this.WidthMm,
                HeightMm = this.HeightMm,
                MarginTopMm = this.MarginTopMm,
                MarginBottomMm = this.MarginBottomMm,
                MarginLeftMm = this.MarginLeftMm,
                MarginRightMm = this.MarginRightMm,
                MirrorMargins = this.MirrorMargins,
                DuplexMarginLeftMm = this.DuplexMarginLeftMm,
                DuplexMarginRightMm = this.DuplexMarginRightMm,
                HeaderDistanceMm = this.HeaderDistanceMm,
                FooterDistanceMm = this.FooterDistanceMm
            };
        }
    }
}
