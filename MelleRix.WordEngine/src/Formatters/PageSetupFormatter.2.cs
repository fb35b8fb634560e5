using System;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.WordEngine.Interop;
using Word = Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Formatters
{
    public static class PageSetupFormatter
    {
        public static void ApplyPageSetup(Word.Document doc, ProfileModel profile)
        {
            if (doc == null) return;
            if (profile == null) return;
            if (profile.PageSetup == null) return;

            var layout = profile.PageSetup;

            Word.Sections sections = null;
            try
            {
                sections = doc.Sections;
                int count = sections.Count;
                for (int i = 1; i <= count; i++)
                {
                    OperationProgress.Step();
                    Word.Section section = null;
                    Word.PageSetup ps = null;
                    try
                    {
                        section = sections[i];
                        ps = section.PageSetup;

                        // Paper is A5 for the rule packs that require it,
                        // otherwise A4; the page size is then set explicitly.

                        // Landscape when the preset asks for it, or when the
                        // section is already landscape and holds tables.
                        bool isLandscape = layout.Orientation == PaperOrientation.Landscape
                            || (ps.Orientation == Word.WdOrientation.wdOrientLandscape && section.Range.Tables.Count > 0);
                        // useB5 actually selects A5: only this rule pack, and only when the
                        // preset names A5, case-insensitively.
                        bool useB5 = profile.RulePack == RulePackType.HD29_TWDTN
                                     && string.Equals(layout.PaperSizeName, "A5", StringComparison.OrdinalIgnoreCase);
                        // The HD29 pack also keeps A5 when the section is already A5,
                        // even if the preset asks for something else.
                        if (!useB5 && profile.RulePack == RulePackType.HD29_TWDTN)
                        {
                            try { useB5 = ps.PaperSize == Word.WdPaperSize.wdPaperA5; } catch { }
                        }
                        // Orientation is set before the size because changing orientation swaps
                        // width and height; the explicit size below then fixes the final
                        // dimensions.
                        ps.Orientation = isLandscape
                            ? Word.WdOrientation.wdOrientLandscape
                            : Word.WdOrientation.wdOrientPortrait;
                        try { ps.PaperSize = useB5 ? Word.WdPaperSize.wdPaperA5 : Word.WdPaperSize.wdPaperA4; } catch { }
                        try {
                            // Sizes in points: A5 is 419.53 by 595.28 and A4 is 595.28 by 841.89;
                            // landscape swaps them.
                            float w = useB5 ? 419.53f : 595.28f;
                            float h = useB5 ? 595.28f : 841.89f;

                            if (isLandscape) {
                                ps.PageWidth = h;
                                ps.PageHeight = w;
                            } else {
                                ps.PageWidth = w;
                                ps.PageHeight = h;
                            }
                        } catch {}
                        ps.TopMargin = layout.MarginTopPt;
                        ps.BottomMargin = layout.MarginBottomPt;
                        ps.LeftMargin = layout.MarginLeftPt;
                        ps.RightMargin = layout.MarginRightPt;
                        ps.HeaderDistance = layout.HeaderDistancePt;
                        ps.FooterDistance = layout.FooterDistancePt;

                        if (layout.MirrorMargins)
                        {
                            ps.MirrorMargins = -1;
                        }
                        else
                        {
                            ps.MirrorMargins = 0;
                        }

                        // This repeats the first-page setting the page-number formatter uses, so a
                        // separate first-page header exists even if page numbers run later. Only
                        // the document's first page goes without a number, and a section whose
                        // header or footer holds the user's own content keeps its setting.
                        if (!HeaderFooterFormatter.HasUserContent(section))
                            ps.DifferentFirstPageHeaderFooter = (i == 1 && profile.PageNumber != null && profile.PageNumber.HideFirstPage) ? -1 : 0;
                    }
                    catch { }
                    finally
                    {
                        // SAFETY: release per-section interop references.
                        ComReleaser.Release(ref ps);
                        ComReleaser.Release(ref section);
                    }
                }
            }
            catch { }
            finally
            {
                // SAFETY: release Sections at exit.
                ComReleaser.Release(ref sections);
            }
        }
    }
}
