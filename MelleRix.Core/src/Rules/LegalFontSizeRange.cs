using System;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// Khoảng cỡ chữ hợp lệ
    /// </summary>
    public class LegalFontSizeRange
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public int Default { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The default range is 13–14 pt with 14 as the default value.
        /// </summary>
        public LegalFontSizeRange()
        {
            Min = 13;
            Max = 14;
            Default = 14;
            Description = string.Empty;
        }

        /// <summary>
        /// A null description is stored as an empty string. The bounds are stored without checking
        /// their order.
        /// </summary>
        public LegalFontSizeRange(int min, int max, int defaultValue, string description = "")
        {
            Min = min;
            Max = max;
            Default = defaultValue;
            Description = description ?? string.Empty;
        }

        /// <summary>
        /// Clamp giá trị cỡ chữ vào khoảng hợp lệ
        /// </summary>
        /// <param name="value">Giá trị cần clamp</param>
        /// <returns>Giá trị đã clamp</returns>
        public float Clamp(float value)
        {
            // Math.Round rounds halves to even, so 13.5 becomes 14 but 12.5 becomes 12, which is
            // then raised to 13.
            int rounded = (int)Math.Round(value);
            if (rounded < Min) return Min;
            if (rounded > Max) return Max;
            return rounded;
        }
    }
}
