/*
 * Applies one ComponentStyle to one paragraph, with the font of the profile's TypographyPreset.
 * Style fields that are null ("not set here") fall back to the preset's body values, which is why
 * title styles set their first-line indent to 0 explicitly. A null style formats the paragraph as
 * plain body text from the preset alone. Keep-with-next and keep-together have no preset value and
 * are left as they are when the style does not set them. Text is only changed for the case and
 * prefix rules, and never in a paragraph that holds fields.
 */
using System;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using Word = Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Định dạng một đoạn văn theo kiểu thành phần (ComponentStyle) của profile:
    /// cỡ chữ, đậm/nghiêng, căn lề, chữ hoa, khoảng cách đoạn, giãn dòng, thụt đầu dòng,
    /// giữ với đoạn sau/giữ các dòng, tiền tố; phông chữ lấy theo TypographyPreset.
    /// </summary>
    public static class ParagraphFormatter
    {
        /// <summary>
        /// Word counts "multiple" line spacing in points, 12 pt being one line, so 1.15 lines is
        /// 13.8 pt.
        /// </summary>
        private const float PointsPerLine = 12f;

        public static void FormatParagraph(Word.Paragraph para, ComponentStyle style, TypographyPreset typography)
        {
            if (para == null) return;
            // A profile always carries a preset; the default one stands in when none is given.
            TypographyPreset typo = typography ?? new TypographyPreset();

            Word.Range r = null;
            Word.ParagraphFormat fmt = null;
            try
            {
                r = para.Range;
                fmt = para.Format;

                // Prefix first, so the character formatting below covers it too.
                if (style != null && !string.IsNullOrEmpty(style.Prefix))
                {
                    EnsurePrefix(r, style.Prefix);
                }

                ApplyCharacterStyle(r, style, typo);

                // ---- Paragraph formatting ----
                AlignmentType alignment = style != null ? style.Alignment : typo.Alignment;
                try { fmt.Alignment = ToWordAlignment(alignment); } catch { }

                float spaceBefore = style != null && style.SpacingBeforePt.HasValue ? style.SpacingBeforePt.Value : typo.SpacingBeforePt;
                float spaceAfter = style != null && style.SpacingAfterPt.HasValue ? style.SpacingAfterPt.Value : typo.SpacingAfterPt;
                try { fmt.SpaceBefore = spaceBefore; } catch { }
                try { fmt.SpaceAfter = spaceAfter; } catch { }

                LineSpacingType lineRule = style != null && style.LineSpacingRule.HasValue ? style.LineSpacingRule.Value : typo.LineSpacingRule;
                float lineValue = style != null && style.LineSpacingValue.HasValue ? style.LineSpacingValue.Value : typo.LineSpacingValue;
                try { ApplyLineSpacing(fmt, lineRule, lineValue); } catch { }

                float firstLineIndent = style != null && style.FirstLineIndentPt.HasValue ? style.FirstLineIndentPt.Value : typo.FirstLineIndentPt;
                try { fmt.FirstLineIndent = firstLineIndent; } catch { }

                // No preset value exists for the keep settings, so an unset style leaves them.
                if (style != null && style.KeepWithNext.HasValue)
                {
                    try { fmt.KeepWithNext = style.KeepWithNext.Value ? -1 : 0; } catch { }
                }
                if (style != null && style.KeepLinesTogether.HasValue)
                {
                    try { fmt.KeepTogether = style.KeepLinesTogether.Value ? -1 : 0; } catch { }
                }
            }
            catch { }
            finally
            {
                // Only the range is released, as ApplyUnderlineRule does; the paragraph itself
                // stays with the caller.
                Interop.ComReleaser.Release(ref r);
            }
        }

        /// <summary>
        /// Character part of a component style: the preset's font name, the style's size (the
        /// preset's body size when the style has none), bold, italic and case. A null style gives
        /// regular body text. Shared with SemanticComponentFormatter, which styles header and
        /// signature components without touching their paragraph layout.
        /// </summary>
        internal static void ApplyCharacterStyle(Word.Range r, ComponentStyle style, TypographyPreset typo)
        {
            if (r == null) return;
            if (typo == null) typo = new TypographyPreset();

            if (!string.IsNullOrEmpty(typo.FontName))
            {
                try { r.Font.Name = typo.FontName; } catch { }
            }

            float size = style != null && style.SizePt > 0f ? style.SizePt : typo.BodySizePt;
            if (size > 0f)
            {
                try { r.Font.Size = size; } catch { }
            }

            bool bold = style != null && style.Bold;
            bool italic = style != null && style.Italic;
            try { r.Font.Bold = bold ? -1 : 0; } catch { }
            try { r.Font.Italic = italic ? -1 : 0; } catch { }

            if (style == null) return;

            // Upper case is shown with the AllCaps flag so the typed text stays as it is; callers
            // that rewrite the text in capitals clear the flag afterwards.
            if (style.IsUppercase)
            {
                try { r.Font.AllCaps = -1; } catch { }
            }
            else if (style.IsTitleCase)
            {
                // Title case changes the characters themselves, so it is skipped where field
                // results would be rewritten.
                try
                {
                    if (r.Fields.Count == 0)
                    {
                        r.Font.AllCaps = 0;
                        r.Case = Word.WdCharacterCase.wdTitleWord;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Puts the style's prefix (for example "- " before a legal ground) in front of the text,
        /// unless the text already starts with it, ignoring spaces. Empty paragraphs and
        /// paragraphs with fields are left alone.
        /// </summary>
        private static void EnsurePrefix(Word.Range r, string prefix)
        {
            try
            {
                string visible = (r.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                if (visible.Length == 0) return;
                string marker = prefix.Trim();
                if (marker.Length > 0 && visible.StartsWith(marker, StringComparison.Ordinal)) return;
                if (r.Fields.Count > 0) return;

                // Leading spaces and tabs are replaced together with the prefix, so the text
                // starts at the prefix itself.
                string raw = r.Text ?? "";
                int lead = 0;
                while (lead < raw.Length && (raw[lead] == ' ' || raw[lead] == '\t' || raw[lead] == '\u00A0')) lead++;

                Word.Range head = r.Duplicate;
                head.SetRange(r.Start, r.Start + lead);
                head.Text = prefix;
                Interop.ComReleaser.Release(ref head);
            }
            catch { }
        }

        private static void ApplyLineSpacing(Word.ParagraphFormat fmt, LineSpacingType rule, float value)
        {
            switch (rule)
            {
                case LineSpacingType.Single:
                    fmt.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                    break;
                case LineSpacingType.OneAndHalf:
                    fmt.LineSpacingRule = Word.WdLineSpacing.wdLineSpace1pt5;
                    break;
                case LineSpacingType.Double:
                    fmt.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceDouble;
                    break;
                case LineSpacingType.AtLeast:
                    fmt.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceAtLeast;
                    if (value > 0f) fmt.LineSpacing = value;
                    break;
                case LineSpacingType.Exactly:
                    fmt.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceExactly;
                    if (value > 0f) fmt.LineSpacing = value;
                    break;
                default:
                    // Multiple: the value is a number of lines. A missing value means single.
                    fmt.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceMultiple;
                    fmt.LineSpacing = (value > 0f ? value : 1f) * PointsPerLine;
                    break;
            }
        }

        internal static Word.WdParagraphAlignment ToWordAlignment(AlignmentType alignment)
        {
            switch (alignment)
            {
                case AlignmentType.Center:
                    return Word.WdParagraphAlignment.wdAlignParagraphCenter;
                case AlignmentType.Right:
                    return Word.WdParagraphAlignment.wdAlignParagraphRight;
                case AlignmentType.Justify:
                    return Word.WdParagraphAlignment.wdAlignParagraphJustify;
                default:
                    return Word.WdParagraphAlignment.wdAlignParagraphLeft;
            }
        }
    }
}
