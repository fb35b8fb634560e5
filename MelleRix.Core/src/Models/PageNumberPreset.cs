/*
 * Settings for the page number: font size, position, distance from the top, whether to centre it
 * in the top margin, whether to hide it on the first page, a numbering format name, and emphasis.
 * The distance is stored in millimetres, with a point view computed on read. Clone copies all
 * eight stored settings.
 */
using System;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Models
{
    public class PageNumberPreset
    {
        private float _sizePt = 14f;

        public float SizePt
        {
            get { return _sizePt; }
            // Rounds the same way as the other size setters: 13.5 becomes 14 and 12.5 becomes 12.
            set { _sizePt = (float)Math.Round(value); }
        }
        public PageNumberPosition Position { get; set; }
        public float DistanceFromTopMm { get; set; }
        public bool CenterVerticallyInTopMargin { get; set; }
        public bool HideFirstPage { get; set; }
        public string NumberingFormat { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }

        /// <summary>
        /// CenterVerticallyInTopMargin is not set here, so it starts false.
        /// </summary>
        public PageNumberPreset()
        {
            SizePt = 14f;
            Position = PageNumberPosition.TopCenter;
            DistanceFromTopMm = 10.0f;
            HideFirstPage = true;
            NumberingFormat = "Arabic";
            Bold = false;
            Italic = false;
        }

        public float DistanceFromTopPt
        {
            get { return UnitConverter.MmToPt(DistanceFromTopMm); }
        }

        public PageNumberPreset Clone()
        {
            return new PageNumberPreset
            {
                SizePt = this.SizePt,
                Position = this.Position,
                DistanceFromTopMm = this.DistanceFromTopMm,
                CenterVerticallyInTopMargin = this.CenterVerticallyInTopMargin,
                HideFirstPage = this.HideFirstPage,
                NumberingFormat = this.NumberingFormat,
                Bold = this.Bold,
                Italic = this.Italic
            };
        }
    }
}
