/*
 * Checks the core rule code without Word. The tests cover rule-pack detection from a heading's
 * text, the regular expressions for part, chapter and document-number lines, font-size clamping by
 * pack and role, and reading money amounts as Vietnamese words. Each test calls a fresh RuleEngine
 * or a static helper directly, after the constructor has run TestHome.Ensure.
 */
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Rules;
using Xunit;

namespace MelleRix.Tests
{
    public class CoreRulesTests
    {
        public CoreRulesTests() { TestHome.Ensure(); }

        /// <summary>
        /// Each case pairs the opening lines of one kind of document with the pack its heading must
        /// be detected as, with a positive confidence and some evidence.
        /// </summary>
        [Theory]
        [InlineData("UBND TỈNH BẮC NINH\nSỞ TÀI CHÍNH\nCỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\nĐộc lập - Tự do - Hạnh phúc\nSố: 12/QĐ-STC\nQUYẾT ĐỊNH", RulePackType.ND30_2020)]
        [InlineData("ĐẢNG BỘ TỈNH BẮC NINH\nTỈNH ỦY\n*\nĐẢNG CỘNG SẢN VIỆT NAM\nSố 15-NQ/TU\nNGHỊ QUYẾT", RulePackType.HD05_VPTW)]
        [InlineData("BỘ QUỐC PHÒNG\nBỘ CHỈ HUY QUÂN SỰ TỈNH\nCỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\nĐộc lập - Tự do - Hạnh phúc\nSố: 25/KH-BCH\nKẾ HOẠCH", RulePackType.TT68_2023_BQP)]
        [InlineData("ĐOÀN TNCS HỒ CHÍ MINH\nBCH TỈNH BẮC NINH\n***\nSố: 10-KH/TĐTN\nKẾ HOẠCH", RulePackType.HD29_TWDTN)]
        public void DetectsTheRulePackOfAHeading(string text, RulePackType expected)
        {
            var result = new RuleEngine().DetectRulePackDetailed(text);

            Assert.Equal(expected, result.RulePack);
            Assert.True(result.Confidence > 0);
            Assert.NotEmpty(result.Evidence);
        }

        [Fact]
        public void EmptyTextFallsBackToTheAdministrativePackWithAWarning()
        {
            // Empty text still yields a pack, the administrative one, but with confidence 0 and a
            // warning instead of evidence.
            var result = new RuleEngine().DetectRulePackDetailed("");

            Assert.Equal(RulePackType.ND30_2020, result.RulePack);
            Assert.Equal(0, result.Confidence);
            Assert.NotEmpty(result.Warnings);
        }

        /// <summary>
        /// A word after "Phần" or "Chương" counts only when it is a capital Roman numeral or a
        /// number. So "Phần vi phạm" is rejected even though "vi" is made of Roman-numeral letters,
        /// because it is lower case.
        /// </summary>
        [Theory]
        [InlineData("Phần I", true)]
        [InlineData("PHẦN II. TÌNH HÌNH THỰC HIỆN", true)]
        [InlineData("Phần 2", true)]
        [InlineData("Chương IV", true)]
        [InlineData("Chương 1. Quy định chung", true)]
        [InlineData("Phần lớn các trường đã hoàn thành kế hoạch.", false)]
        [InlineData("Phần mềm quản lý được cài đặt.", false)]
        [InlineData("Phần còn lại chuyển sang năm sau.", false)]
        [InlineData("Phần vi phạm được xử lý kịp thời.", false)]
        [InlineData("Chương mục được sắp xếp lại.", false)]
        public void PartAndChapterHeadingsNeedACapitalRomanNumeralOrANumber(string text, bool heading)
        {
            Assert.Equal(heading, RegexPatterns.PartHeader.IsMatch(text) || RegexPatterns.ChapterHeader.IsMatch(text));
        }

        /// <summary>
        /// Blank numbers still count: spaces before the slash, spaces before the dash, or dots. "Số
        /// lượng" and "Số liệu" do not, because a letter follows the word.
        /// </summary>
        [Theory]
        [InlineData("Số: 12/QĐ-UBND", true)]
        [InlineData("Số 42-NQ/HU", true)]
        [InlineData("Số:   /QĐ-UBND", true)]
        [InlineData("Số     -NQ/TU", true)]
        [InlineData("Số: .../STC-VP", true)]
        [InlineData("Số lượng giáo viên được kiểm tra là 125 người.", false)]
        [InlineData("Số liệu được tổng hợp đến ngày 30/4.", false)]
        public void ANumberLineNeedsAColonADigitOrABlankMarkAfterItsFirstWord(string text, bool number)
        {
            Assert.Equal(number, RegexPatterns.DocumentNumberGeneral.IsMatch(text));
        }

        [Fact]
        public void FontSizesAreClampedIntoTheLegalRangeOfEachPack()
        {
            var body = LegalFontSizeStandards.GetLegalRange(RulePackType.ND30_2020, SemanticRole.BodyText);
            // 10 pt is below the body-text range and comes back as its minimum; 20 pt is above it
            // and comes back as its maximum.
            Assert.Equal(body.Min, LegalFontSizeStandards.EnsureLegalInteger(RulePackType.ND30_2020, SemanticRole.BodyText, 10f));
            Assert.Equal(body.Max, LegalFontSizeStandards.EnsureLegalInteger(RulePackType.ND30_2020, SemanticRole.BodyText, 20f));
            // Halves round to even before clamping: 13.5 -> 14, 12.5 -> 12 -> raised to 13.
            Assert.Equal(14f, new LegalFontSizeRange(13, 14, 14).Clamp(13.5f));
            Assert.Equal(13f, new LegalFontSizeRange(13, 14, 14).Clamp(12.5f));
            // The recipient-item range of this pack tops out at 11, so 14 is lowered to 11.
            Assert.Equal(11f, LegalFontSizeStandards.GetLegalRange(RulePackType.HD29_TWDTN, SemanticRole.RecipientItem).Clamp(14f));
        }

        /// <summary>
        /// Dots are thousands separators, a zero tens digit is read as "linh", and a leading minus
        /// becomes "Âm".
        /// </summary>
        [Theory]
        [InlineData("1.500.000", "Một triệu năm trăm nghìn đồng")]
        [InlineData("205", "Hai trăm linh năm đồng")]
        [InlineData("-21.000", "Âm hai mươi mốt nghìn đồng")]
        public void ReadsAmountsInWords(string amount, string expected)
        {
            string words, error;
            Assert.True(VndAmountReader.TryConvert(amount, out words, out error), error);
            Assert.Equal(expected, words);
        }

        [Fact]
        public void RefusesTextThatIsNoAmount()
        {
            string words, error;
            // On failure the words are null and an error message is set, which the success case
            // passes to Assert.True as its failure text.
            Assert.False(VndAmountReader.TryConvert("mười lăm", out words, out error));
            Assert.Null(words);
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
