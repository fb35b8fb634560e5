using System;
using System.Globalization;
using System.Windows.Data;
using MelleRix.Core.Serialization;

namespace MelleRix.UI.Common
{
    [ValueConversion(typeof(float), typeof(string))]
    public class FlexibleFloatConverter : IValueConverter
    {
        /// <summary>
        /// The converter keeps per-instance state, so one instance shared by several bindings would
        /// cross-match the text typed in one field against another.
        /// </summary>
        private string _lastInputString;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is float)
            {
                float f = (float)value;
                // Nếu giá trị float hiện tại khớp với chuỗi input cuối cùng, giữ nguyên chuỗi input
                // để không phá vỡ trải nghiệm nhập liệu của người dùng (ví dụ người dùng vừa gõ "12,0", 
                // sau khi parse sang 12f thì khi UI refresh ta vẫn phải hiện "12,0")
                float parsed;
                // Redisplaying the raw typed text keeps forms like "12,0" or "12." while editing;
                // the 0.0001 tolerance absorbs float round-trip error.
                if (!string.IsNullOrEmpty(_lastInputString) &&
                    JsonProfileRepository.TryParseFlexibleFloat(_lastInputString, out parsed) &&
                    Math.Abs(parsed - f) < 0.0001f)
                {
                    return _lastInputString;
                }

                // Formats with at most two decimals in invariant culture, for example 12.345f
                // becomes "12.35" and 12f becomes "12".
                return f.ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (value == null) return "";
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string stringValue = value as string;
            // The raw text is stored even when it is empty or unparsable, so Convert compares the
            // next value against what the user actually typed.
            _lastInputString = stringValue;
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                // An empty or whitespace field becomes 0 instead of being rejected.
                return 0f;
            }

            float f;
            if (JsonProfileRepository.TryParseFlexibleFloat(stringValue, out f))
            {
                // Nếu param = "indent" và input ≥ 50, coi là giá trị đã nhân 100 rồi chia 100.
                // Giá trị nhỏ hơn 50 giữ nguyên.
                if (parameter as string == "indent" && f >= 50f)
                {
                    // With the "indent" parameter, for example 150 becomes 1.5 and 49 stays 49, so
                    // nothing between 0.5 and 50 can be produced from an input of 50 or more.
                    f = f / 100f;
                }
                return f;
            }

            // Invalid user input → revert in UI, không propagate exception ra settings profile.
            return Binding.DoNothing;
        }
    }
}
