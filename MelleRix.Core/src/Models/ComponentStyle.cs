/*
 * Holds the formatting for one semantic role: font size, bold and italic, underline, alignment,
 * casing, text added before and after, and optional paragraph settings. The non-nullable settings
 * always get a value from the constructors. The seven nullable paragraph settings start as null
 * and stay null until assigned. Sizes are kept in points and the indent in millimetres, with a
 * point view computed on read. Clone gives an independent copy, so one profile's styles can be
 * edited without touching another's.
 */
using System;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Models
{
    public class ComponentStyle
    {
        public SemanticRole Role { get; set; }

        /// <summary>
        /// The backing field starts at 14 so it holds a value before any constructor runs; every
        /// write goes through the SizePt setter.
        /// </summary>
        private float _sizePt = 14f;

        public float SizePt
        {
            get { return _sizePt; }
            // Rounds to a whole point, and Math.Round sends halves to the even number: 10.4
            // becomes 10, 10.5 becomes 10 and 11.5 becomes 12.
            set { _sizePt = (float)Math.Round(value); }
        }

        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public UnderlineRuleType UnderlineRule { get; set; }
        public AlignmentType Alignment { get; set; }

        public bool IsUppercase { get; set; }
        public bool IsTitleCase { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }

        /// <summary>
        /// Null means this style sets no value for the setting; neither constructor assigns these
        /// seven properties.
        /// </summary>
        public float? SpacingBeforePt { get; set; }
        public float? SpacingAfterPt { get; set; }
        public LineSpacingType? LineSpacingRule { get; set; }
        public float? LineSpacingValue { get; set; }
        public float? FirstLineIndentMm { get; set; }
        public bool? KeepWithNext { get; set; }
        public bool? KeepLinesTogether { get; set; }
        public bool HasBorderBox { get; set; }

        public ComponentStyle()
        {
            SizePt = 14f;
            Bold = false;
            Italic = false;
            UnderlineRule = UnderlineRuleType.None;
            Alignment = AlignmentType.Left;
            IsUppercase = false;
            IsTitleCase = false;
            Prefix = string.Empty;
            Suffix = string.Empty;
            HasBorderBox = false;
        }

        /// <summary>
        /// The parameterless constructor leaves Role at its enum default, while this overload sets
        /// it along with size, emphasis, alignment and underline. Casing, prefix, suffix and border
        /// get the same defaults in both constructors.
        /// </summary>
        public ComponentStyle(SemanticRole role, float sizePt, bool bold = false, bool italic = false, AlignmentType alignment = AlignmentType.Left, UnderlineRuleType underline = UnderlineRuleType.None)
        {
            Role = role;
            SizePt = sizePt;
            Bold = bold;
            Italic = italic;
            Alignment = alignment;
            UnderlineRule = underline;
            IsUppercase = false;
            IsTitleCase = false;
            Prefix = string.Empty;
            Suffix = string.Empty;
            HasBorderBox = false;
        }

        public float? FirstLineIndentPt
        {
            // A null indent stays null; otherwise the millimetre value is converted on every read,
            // so the result follows later changes to FirstLineIndentMm.
            get { return FirstLineIndentMm.HasValue ? UnitConverter.MmToPt(FirstLineIndentMm.Value) : (float?)null; }
        }

        public ComponentStyle Clone()
        {
            // Copies all eighteen properties; SizePt passes through the rounding setter again,
            // which leaves an already rounded value unchanged.
            return new ComponentStyle
            {
                Role = this.Role,
                SizePt = this.SizePt,
                Bold = this.Bold,
                Italic = this.Italic,
                UnderlineRule = this.UnderlineRule,
                Alignment = this.Alignment,
                IsUppercase = this.IsUppercase,
                IsTitleCase = this.IsTitleCase,
                Prefix = this.Prefix,
                Suffix = this.Suffix,
                SpacingBeforePt = this.SpacingBeforePt,
                SpacingAfterPt = this.SpacingAfterPt,
                LineSpacingRule = this.LineSpacingRule,
                LineSpacingValue = this.LineSpacingValue,
                FirstLineIndentMm = this.FirstLineIndentMm,
                KeepWithNext = this.KeepWithNext,
                KeepLinesTogether = this.KeepLinesTogether,
                HasBorderBox = this.HasBorderBox
            };
        }
    }
}
