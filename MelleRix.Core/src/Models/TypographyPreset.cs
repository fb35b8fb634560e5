/*
 * Base text settings of a profile: font name, encoding label, colour as a hex string, body size,
 * line spacing rule and value, first-line indent, paragraph spacing and alignment. Unlike a
 * component style, every setting here always has a value. ProfileModel builds its fallback styles
 * from BodySizePt and Alignment. Clone copies all ten stored settings.
 */
using System;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Models
{
    public class TypographyPreset
    {
        public string FontName { get; set; }
        public string Encoding { get; set; }
        public string FontColorHex { get; set; }
        
        private float _bodySizePt = 14f;

        public float BodySizePt
        {
            get { return _bodySizePt; }
            // Rounds to a whole point, with halves going to the even number: 14.5 becomes 14 and
            // 15.5 becomes 16.
            set { _bodySizePt = (float)Math.Round(value); }
        }

        public LineSpacingType LineSpacingRule { get; set; }
        public float LineSpacingValue { get; set; }
        /// <summary>
        /// The indent is kept in millimetres while the two spacing values are in points;
        /// FirstLineIndentPt converts the indent on each read.
        /// </summary>
        public float FirstLineIndentMm { get; set; }
        public float SpacingBeforePt { get; set; }
        public float SpacingAfterPt { get; set; }
        public AlignmentType Alignment { get; set; }

        public TypographyPreset()
        {
            FontName = "Times New Roman";
            Encoding = "Unicode TCVN 6909:2001";
            FontColorHex = "#000000";
            BodySizePt = 14f;
            LineSpacingRule = LineSpacingType.Multiple;
            LineSpacingValue = 1.15f;
            FirstLineIndentMm = 10.0f;
            SpacingBeforePt = 0.0f;
            SpacingAfterPt = 6.0f;
            Alignment = AlignmentType.Justify;
        }

        public float FirstLineIndentPt
        {
            get { return UnitConverter.MmToPt(FirstLineIndentMm); }
        }

        public TypographyPreset Clone()
        {
            return new TypographyPreset
            {
                FontName = this.FontName,
                Encoding = this.Encoding,
                FontColorHex = this.FontColorHex,
                BodySizePt = this.BodySizePt,
                LineSpacingRule = this.LineSpacingRule,
                LineSpacingValue = this.LineSpacingValue,
                FirstLineIndentMm = this.FirstLineIndentMm,
                SpacingBeforePt = this.SpacingBeforePt,
                SpacingAfterPt = this.SpacingAfterPt,
                Alignment = this.Alignment
            };
        }
    }
}
