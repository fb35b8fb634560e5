using System;
using System.Text;
using System.Text.RegularExpressions;

namespace MelleRix.Core.Common
{
    /// <summary>
    /// Tùy biến cách đọc số tiền bằng chữ ("tư" hay "bốn", "lẻ" hay "linh",
    /// "ngàn" hay "nghìn", viết hoa chữ cái đầu).
    /// </summary>
    public sealed class VndReadingOptions
    {
        /// <summary>Đọc chữ số 4 ở hàng đơn vị (khi hàng chục từ 2 trở lên) thành "tư" (24, 34...). Mặc định tắt.</summary>
        public bool FourAsTu { get; set; }
        /// <summary>Viết hoa chữ cái đầu tiên của kết quả. Mặc định bật.</summary>
        public bool CapitalizeFirst { get; set; }
        /// <summary>Khi hàng chục bằng 0 (có hàng trăm đi trước), đọc "lẻ" thay vì "linh". Mặc định tắt.</summary>
        public bool ZeroTensAsLe { get; set; }
        /// <summary>Thay chữ "nghìn" thành "ngàn" (cách diễn đạt tiền tệ trang trọng, ngàn đồng). Mặc định tắt (nghìn 1.000 đồng).</summary>
        public bool ThousandAsNgan { get; set; }

        /// <summary>
        /// Only CapitalizeFirst defaults to true; the other switches stay false, giving "linh",
        /// "nghìn" and "bốn".
        /// </summary>
        public VndReadingOptions()
        {
            CapitalizeFirst = true;
        }

        /// <summary>Tùy chọn mặc định (linh, nghìn, bốn, viết hoa chữ cái đầu).</summary>
        public static VndReadingOptions Default => new VndReadingOptions();
    }

    /// <summary>
    /// Chuyển vùng chọn chứa một số tiền (định dạng VND — có thể có dấu chấm/phẩy
    /// phân nhóm, đuôi "đồng"/"đ"/"vnđ"...) sang ngôn ngữ bằng chữ. Lõi chung cho nút
    /// băm chữ và cửa sổ nhập số tiền.
    /// </summary>
    public static class VndAmountReader
    {
        /// <summary>Số chữ số tối đa được hỗ trợ (18 chữ số).</summary>
        public const int MaxDigits = 18;

        /// <summary>Phát hiện: vùng chọn có phải là số tiền trình bày dưới dạng số? Nếu có, trả chuỗi chữ; nếu không, trả thông báo lỗi.</summary>
        public static bool TryConvert(string text, out string words, out string error)
        {
            // A null options value falls back to VndReadingOptions.Default inside ToWords.
            return TryConvert(text, null, out words, out error);
        }

        public static bool TryConvert(string text, VndReadingOptions options, out string words, out string error)
        {
            // On failure words stays null and error holds the message set by TryParse.
            words = null;
            string digits;
            bool negative;
            if (!TryParse(text, out digits, out negative, out error)) return false;
            words = ToWords(digits, negative, options);
            return true;
        }

        /// <summary>Chỉ phân tích: trả phần chữ số gộp liền (không dấu âm) và cờ âm.</summary>
        public static bool TryParse(string text, out string digits, out bool negative, out string error)
        {
            digits = null;
            negative = false;
            error = null;

            // Non-breaking and narrow no-break spaces become ordinary spaces first, so "2 345 678"
            // copied from formatted text can still match SpaceGrouped.
            string s = (text ?? string.Empty).Replace('\u00A0', ' ').Replace('\u202F', ' ').Trim();
            // The currency suffix is removed before the sign check, so "-2.000 đ" keeps its minus
            // and its digits.
            s = CurrencySuffix.Replace(s, string.Empty).Trim();
            // Accepts both the ASCII hyphen and the Unicode minus sign; only one leading sign is
            // removed.
            if (s.StartsWith("-", StringComparison.Ordinal) || s.StartsWith("−", StringComparison.Ordinal))
            {
                negative = true;
                s = s.Substring(1).Trim();
            }

            // The order matters: "2.345" is tried as dot-grouped before Plain, so it reads as
            // 2345, not 2 with a fraction; "2.34" fits no grouped form and reaches Plain as 2 with
            // fraction "34".
            Match m = DotGrouped.Match(s);
            if (!m.Success) m = CommaGrouped.Match(s);
            if (!m.Success) m = SpaceGrouped.Match(s);
            if (!m.Success) m = Plain.Match(s);
            if (!m.Success)
            {
                error = "Vùng chọn không phải là một số tiền (ví dụ hợp lệ: 2345, 2.345.000, 2.345.000 đồng).";
                return false;
            }

            // Phần lẻ sau dấu phân cách thập phân phải là 0 — VND không có phần lẻ.
            string intPart = s;
            // Only DotGrouped, CommaGrouped and Plain capture a fraction in group 1; SpaceGrouped
            // has no group 1 at all.
            if (m.Groups.Count > 1 && m.Groups[1].Success)
            {
                string frac = m.Groups[1].Value;
                // A fraction made only of zeros such as ",00" is accepted and dropped; any other
                // digit is rejected.
                if (frac.Trim('0').Length > 0)
                {
                    error = "Số tiền VND không có phần lẻ thập phân (ví dụ 2.345,50). Vui lòng làm tròn trước khi chuyển.";
                    return false;
                }
                // Removes the fraction and its one-character separator, e.g. "2.345,00" becomes
                // "2.345".
                intPart = s.Substring(0, s.Length - frac.Length - 1);
            }

            var sb = new StringBuilder(intPart.Length);
            // Keeps only the digits, which removes the group separators.
            foreach (char c in intPart)
                if (c >= '0' && c <= '9') sb.Append(c);
            // An all-zero amount such as "000" becomes "0".
            string d = sb.ToString().TrimStart('0');
            if (d.Length == 0) d = "0";
            // The limit is checked after leading zeros are removed, so only significant digits
            // count towards the 18.
            if (d.Length > MaxDigits)
            {
                error = "Số tiền quá lớn (tối đa 18 chữ số).";
                return false;
            }
            digits = d;
            return true;
        }

        /// <summary>Chuyển chuỗi chữ số thành cách đọc tiếng Việt, kèm đuôi "đồng".</summary>
        public static string ToWords(string digits, bool negative)
        {
            return ToWords(digits, negative, null);
        }

        public static string ToWords(string digits, bool negative, VndReadingOptions options)
        {
            VndReadingOptions o = options ?? VndReadingOptions.Default;
            // A null or all-zero digit string reads "không"; the sign is ignored for zero, so
            // there is never "âm không".
            string d = (digits ?? "0").TrimStart('0');
            string body;
            if (d.Length == 0)
            {
                body = "không";
            }
            else
            {
                // full is false only for the leading group, so 5 reads "năm" and not "không trăm
                // năm".
                body = Read(d, false, o);
                if (negative) body = "âm " + body;
            }
            // body is never empty here, because both branches set a non-empty value.
            if (o.CapitalizeFirst) body = char.ToUpper(body[0]) + body.Substring(1);
            return body + " đồng";
        }

        private static readonly string[] Digits =
        {
            "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín"
        };

        // "3.456 triệu" -> nhóm nghìn -> "ba nghìn bốn trăm năm mươi sáu triệu"
        private static string Read(string d, bool full, VndReadingOptions o)
        {
            // Leading zeros are dropped again because head can begin with zeros when Read
            // recurses.
            d = d.TrimStart('0');
            if (d.Length == 0) d = "0";

            // Anything above nine digits is split at the billion: the part above is read
            // recursively and followed by "tỷ", so 18 digits read as "… tỷ tỷ". For example
            // 1000000000000 becomes "một nghìn tỷ".
            if (d.Length > 9)
            {
                string head = d.Substring(0, d.Length - 9);  // hàng tỷ trở lên
                string tail = d.Substring(d.Length - 9);     // phần dưới 1 tỷ, đủ 9 chữ số
                string left = Read(head, full, o) + " tỷ";
                // A tail of all zeros adds nothing, so 2000000000 reads "hai tỷ".
                if (tail.Trim('0').Length > 0)
                    left += " " + ReadUpToBillion(tail, true, o);
                return left;
            }
            return ReadUpToBillion(d, full, o);
        }

        private static string ReadUpToBillion(string d, bool full, VndReadingOptions o)
        {
            string[] units = { "", o.ThousandAsNgan ? " ngàn" : " nghìn", " triệu" };
            // Left-pads to a multiple of three, e.g. "3456" becomes "003456" with two groups.
            int pad = ((d.Length + 2) / 3) * 3;
            d = d.PadLeft(pad, '0');
            int groups = d.Length / 3;
            var parts = new System.Collections.Generic.List<string>();
            bool f = full;
            for (int i = 0; i < groups; i++)
            {
                string g = d.Substring(i * 3, 3);
                // Empty groups are skipped entirely, so 1000005 reads "một triệu không trăm linh
                // năm", with no "không nghìn".
                if (g == "000") continue;
                parts.Add(ReadGroup(g[0] - '0', g[1] - '0', g[2] - '0', f, o) + units[groups - 1 - i]);
                // Every group after the first one read must say its hundreds digit, even when it
                // is 0.
                f = true;
            }
            return string.Join(" ", parts);
        }

        private static string ReadGroup(int h, int t, int u, bool full, VndReadingOptions o)
        {
            var p = new System.Collections.Generic.List<string>();
            // The hundreds digit is stated when non-zero or when full is set, so inner groups say
            // "không trăm".
            if (h > 0 || full) p.Add(Digits[h] + " trăm");
            if (t == 0)
            {
                // Hàng chục bằng 0 (khi có hàng trăm đi trước): đọc "lẻ" hoặc "linh" tùy tùy chọn
                // (3.406 = ba nghìn bốn trăm lẻ/linh sáu).
                if (u > 0)
                {
                    // "linh" or "lẻ" appears only when a hundreds word came before it; a bare 6
                    // reads just "sáu".
                    if (h > 0 || full) p.Add(o.ZeroTensAsLe ? "lẻ" : "linh");
                    p.Add(Digits[u]);
                }
            }
            else if (t == 1)
            {
                p.Add("mười");
                // 15 reads "mười lăm"; 11 stays "mười một", because "mốt" is used only from 21
                // upward.
                if (u > 0) p.Add(u == 5 ? "lăm" : Digits[u]);
            }
            else
            {
                p.Add(Digits[t] + " mươi");
                // From 20 upward, a units 1 becomes "mốt", a 5 becomes "lăm", and a 4 becomes "tư"
                // only when FourAsTu is set.
                if (u == 1) p.Add("mốt");
                else if (u == 4 && o.FourAsTu) p.Add("tư");
                else if (u == 5) p.Add("lăm");
                else if (u > 0) p.Add(Digits[u]);
            }
            return string.Join(" ", p);
        }

        // Đuôi tiền tệ cho phép đi kèm (dính liền hoặc cách một khoảng trắng):
        // "đồng", "đ", "vnđ", "vnd", "₫".
        private static readonly Regex CurrencySuffix = new Regex(
            @"\s*(vnđ|vnd|đồng|đ|₫)\s*\.?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Dấu cách phân nhóm hàng nghìn kiểu VN: "2.345.678" (phần lẻ tuỳ chọn ",00") /
        // kiểu Anh: "2,345,678.25" / kiểu Pháp/Đức/Nga: "2 345 678" ...
        private static readonly Regex DotGrouped =
            new Regex(@"^\d{1,3}(?:\.\d{3})+(?:,(\d+))?$");
        /// <summary>
        /// Tried only after DotGrouped fails, so "2,345" is read as 2345, never as 2 with a
        /// fraction of 345.
        /// </summary>
        private static readonly Regex CommaGrouped =
            new Regex(@"^\d{1,3}(?:,\d{3})+(?:\.(\d+))?$");
        /// <summary>
        /// Space-grouped input has no fractional part.
        /// </summary>
        private static readonly Regex SpaceGrouped =
            new Regex(@"^\d{1,3}(?: \d{3})+$");
        // Số cũng phải hợp lệ: "234" ; "2345.50" (hàng lẻ toàn 0 được cho qua, vẫn VND nguyên).
        private static readonly Regex Plain =
            new Regex(@"^\d+(?:[.,](\d+))?$");
    }
}
