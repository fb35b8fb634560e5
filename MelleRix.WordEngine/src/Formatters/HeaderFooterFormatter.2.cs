using System;
using System.Linq;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.WordEngine.Interop;
using Word = Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Page-number formatter:
    ///   - PAGE field in the primary header of each section (the footer for a bottom position),
    ///     aligned per preset,
    ///   - Times New Roman at the preset size, bold/italic per preset,
    ///   - first page optionally hidden (the title sheet carries no number).
    /// </summary>
    public static class HeaderFooterFormatter
    {
        // True if the target header/footer contains anything the user typed
        // beyond a plain PAGE field. Used to leave bespoke headers/footers
        // alone when "preserve user marks" is on. Fields of type
        // wdFieldPage are excluded from this check - those are page numbers,
        // not content.
        private static bool HasUserContent(Word.HeaderFooter area)
        {
            if (area == null || !area.Exists) return false;

            var rng = area.Range;
            if (rng.InlineShapes.Count > 0) return true;
            if (area.Shapes.Count > 0) return true;
            if (rng.Tables.Count > 0) return true;

            // Strip the result strings of page-number fields, then look at
            // what's left. If only whitespace remains, the area is treated
            // as "empty" and gets rewritten.
            var text = rng.Text ?? "";
            foreach (Word.Field f in rng.Fields)
            {
                // Any field other than PAGE counts as user content straight away, so a footer
                // holding NUMPAGES is also treated as user-made and kept.
                if (f.Type != Word.WdFieldType.wdFieldPage)
                {
                    return true;
                }
                // The PAGE result text is removed from the whole range, so a typed digit equal to
                // the current page number is removed too.
                var r = f.Result.Text;
                if (!string.IsNullOrEmpty(r)) text = text.Replace(r, "");
            }
            return !string.IsNullOrWhiteSpace(text);
        }

        /// <summary>True when any header or footer of the section, first-page and even-page ones
        /// included, holds the user's own content.</summary>
        internal static bool HasUserContent(Word.Section section)
        {
            bool anyUser = false;
            foreach (Word.HeaderFooter hf in section.Headers) anyUser |= HasUserContent(hf);
            foreach (Word.HeaderFooter ff in section.Footers) anyUser |= HasUserContent(ff);
            return anyUser;
        }

        public static void ApplyPageNumbers(Word.Document doc, PageNumberPreset preset, bool preserveUserContent = false)
        {
            if (doc == null) return;
            if (preset == null) return;

            Word.Sections sections = null;
            try
            {
                sections = doc.Sections;
                int count = sections.Count;
                bool atBottom = preset.Position == PageNumberPosition.BottomCenter || preset.Position == PageNumberPosition.BottomRight;
                for (int i = 1; i <= count; i++)
                {
                    OperationProgress.Step();
                    Word.Section section = null;
                    Word.HeadersFooters numberSide = null;
                    Word.HeaderFooter headerFooter = null;
                    Word.HeadersFooters otherSide = null;
                    Word.HeaderFooter primary = null;
                    try
                    {
                        section = sections[i];

                        // Protect user content. If we're preserving it, the
                        // entire header/footer block in THIS section is skipped
                        // before any mutation.
                        // One hit in any header or footer skips the whole section. Skipping
                        // happens before any header change, and the page setup leaves such a
                        // section's first-page setting alone, so it keeps that setting and its
                        // header distance too.
                        if (preserveUserContent && HasUserContent(section)) continue;

                        if (preset.HideFirstPage && i == 1)
                        {
                            // Hide the number on the document's title sheet by giving it its own
                            // first-page header (footer, at the bottom) and emptying it; the
                            // primary one below then starts numbering from the second page. A
                            // failing clear is swallowed so the section still gets its number.
                            section.PageSetup.DifferentFirstPageHeaderFooter = -1;
                            try
                            {
                                (atBottom ? section.Footers : section.Headers)[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage]
                                    .Range.Text = "";
                            }
                            catch { }
                        }

                        // Vertically center the header line in the top margin,
                        // or use the preset's explicit header distance.
                        if (preset.CenterVerticallyInTopMargin
                            || preset.DistanceFromTopPt > 0f)
                        {
                            try
                            {
                                // Centring puts the number line halfway in the space above it:
                                // with TopMargin 56.7pt and SizePt 14pt the distance is (56.7 -
                                // 14) / 2 = 21.35pt. Max clamps to 0 when the font is larger than
                                // the margin.
                                section.PageSetup.HeaderDistance = preset.CenterVerticallyInTopMargin
                                    ? Math.Max(0f, (section.PageSetup.TopMargin - preset.SizePt) / 2f)
                                    : preset.DistanceFromTopPt;
                            }
                            catch { }
                        }

                        otherSide = atBottom ? section.Headers : section.Footers;
                        primary = otherSide[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        if (primary != null && primary.Range != null && primary.Range.Fields.Count > 0)
                        {
                            // Page-number fields in the other side's primary story are deleted so
                            // the number does not appear twice once it is written into this side.
                            // The fields are listed first, as deleting from the live collection
                            // while going through it would skip the field after each deleted one.
                            foreach (Word.Field f in primary.Range.Fields.Cast<Word.Field>().ToList())
                            {
                                if (f.Type == Word.WdFieldType.wdFieldPage || f.Type == Word.WdFieldType.wdFieldNumPages)
                                {
                                    try { f.Delete(); } catch { }
                                }
                            }
                        }

                        numberSide = atBottom ? section.Footers : section.Headers;
                        headerFooter = numberSide[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];

                        if (headerFooter != null && headerFooter.Range != null)
                        {
                            try
                            {
                                // Only the first section restarts at 1; later sections continue
                                // the count so numbering runs through the whole document.
                                if (i == 1)
                                {
                                    headerFooter.PageNumbers.RestartNumberingAtSection = true;
                                    headerFooter.PageNumbers.StartingNumber = 1;
                                }
                                else
                                {
                                    headerFooter.PageNumbers.RestartNumberingAtSection = false;
                                }
                            }
                            catch { }

                            // The primary header (or footer) is cleared and rewritten as a
                            // single page-number paragraph.
                            var rng = headerFooter.Range;
                            // Clearing leaves one empty paragraph, so Paragraphs[1] below is
                            // always present.
                            rng.Text = "";
                            var para = rng.Paragraphs[1];

                            var wdAlign = ConvertPositionToAlignment(preset.Position);
                            para.Format.Alignment = wdAlign;
                            para.Format.SpaceBefore = 0f;
                            para.Format.SpaceAfter = 0f;
                            para.Format.LeftIndent = 0f;
                            para.Format.RightIndent = 0f;
                            para.Format.FirstLineIndent = 0f;
                            try { para.Format.TabStops.ClearAll(); } catch { }

                            // Force the header line height to a single space (no
                            // 1.5 - would steal half of the vertical centring).
                            para.Format.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                            if (preset.CenterVerticallyInTopMargin)
                            {
                                // Exact line height equal to the font size when
                                // centring in the top margin.
                                para.Format.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceExactly;
                                // An exact line height equal to the font size keeps the line the
                                // same height that the HeaderDistance calculation assumed.
                                para.Format.LineSpacing = preset.SizePt;
                            }

                            // The field is added at the paragraph range, after the alignment and
                            // spacing are set, so it takes on that formatting.
                            var f = headerFooter.Range.Fields
                                .Add(para.Range, Word.WdFieldType.wdFieldPage);
                            try { f.Update(); } catch { }

                            // Font is applied to the whole header range after the field is
                            // inserted so the field result is included.
                            rng = headerFooter.Range;
                            rng.Font.Name = "Times New Roman";
                            rng.Font.Size = preset.SizePt;
                            rng.Font.Bold = preset.Bold ? -1 : 0;
                            rng.Font.Italic = preset.Italic ? -1 : 0;
                            rng.Font.ColorIndex = Word.WdColorIndex.wdBlack;

                            // Force every paragraph in the header to the same
                            // alignment and zero out indents/tabs - some templates
                            // ship a paragraph with stray tab stops and a
                            // non-zero left indent that otherwise pushes the page
                            // number off-centre even when alignment is centred.
                            foreach (Word.Paragraph p in headerFooter.Range.Paragraphs)
                            {
                                try
                                {
                                    p.Format.Alignment = wdAlign;
                                    p.Format.LeftIndent = 0f;
                                    p.Format.RightIndent = 0f;
                                    p.Format.FirstLineIndent = 0f;
                                    p.Format.SpaceBefore = 0f;
                                    p.Format.SpaceAfter = 0f;
                                    p.Format.TabStops.ClearAll();

                                    // Strip leading "\t", " ", or "\u00A0" characters
                                    // that some templates ship at the front of the
                                    // paragraph. Word's centre alignment is
                                    // computed inside the indented text rect, so a
                                    // leading tab shifts the rendered number off the
                                    // geometric page centre even with the paragraph
                                    // set to wdAlignParagraphCenter.
                                    int guard = 0;
                                    // Characters.Count > 1 keeps the paragraph mark. The guard
                                    // caps the loop at 20 deletions so the loop always ends.
                                    while (p.Range.Characters.Count > 1 && guard++ < 20)
                                    {
                                        var c = p.Range.Characters[1].Text;
                                        if (c != " " && c != "\t" && c != "\u00A0") break;
                                        p.Range.Characters[1].Delete();
                                    }
                                }
                                catch { }
                            }

                            // SAFETY: clean up interop references explicitly.
                            ComReleaser.Release(ref f);
                            ComReleaser.Release(ref para);
                            ComReleaser.Release(ref rng);
                        }
                    }
                    catch { }
                    finally
                    {
                        // SAFETY: release per-section interop references.
                        ComReleaser.Release(ref primary);
                        // Released in reverse order of acquisition; each call is reached even when
                        // the section body throws, because it sits in finally.
                        ComReleaser.Release(ref otherSide);
                        ComReleaser.Release(ref headerFooter);
                        ComReleaser.Release(ref numberSide);
                        ComReleaser.Release(ref section);
                    }
                }

                // Updating every field in the document refreshes the new PAGE fields so they show
                // numbers rather than stale or empty results.
                try { doc.Fields.Update(); } catch { }
            }
            catch { }
            finally
            {
                // SAFETY: release Sections at exit.
                ComReleaser.Release(ref sections);
            }
        }

        private static Word.WdParagraphAlignment ConvertPositionToAlignment(PageNumberPosition pos)
        {
            switch (pos)
            {
                case PageNumberPosition.TopRight:
                case PageNumberPosition.BottomRight:
                    return Word.WdParagraphAlignment.wdAlignParagraphRight;
                // Only right-hand positions map to right alignment; every other position,
                // including unknown values, is centred.
                case PageNumberPosition.BottomCenter:
                default:
                    return Word.WdParagraphAlignment.wdAlignParagraphCenter;
            }
        }
    }
}
