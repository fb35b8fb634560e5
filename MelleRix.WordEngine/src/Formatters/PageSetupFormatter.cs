/*
 * Applies one LayoutPreset to every section of a document: A4 paper, orientation, the four
 * margins, header and footer distances, mirror margins and whether the first page gets its own
 * header and footer. Sections are fetched by 1-based index, and each section and its PageSetup are
 * passed to ComReleaser.Release in finally. An error in one section is caught so the others are
 * still processed.
 */
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Models;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Параметры страницы: формат A4, ориентация, поля и расстояния до колонтитулов.
    /// </summary>
    public static class PageSetupFormatter
    {
        /// <summary>
        /// Makes no change when the document, the profile or profile.PageSetup is null.
        /// </summary>
        public static void ApplyPageSetup(Document doc, ProfileModel profile)
        {
            if (doc == null || profile == null) return;

            LayoutPreset layout = profile.PageSetup;
            if (layout == null) return;

            Sections sections = null;
            try
            {
                sections = doc.Sections;
                int count = sections.Count;

                // Применяем параметры к каждому разделу документа.
                for (int i = 1; i <= count; i++)
                {
                    Section sect = null;
                    PageSetup ps = null;
                    try
                    {
                        sect = sections[i];
                        ps = sect.PageSetup;
                        // Paper is always A4; only the orientation comes from the preset, where
                        // Альбомная gives landscape and any other value gives portrait.
                        ps.PaperSize = WdPaperSize.wdPaperA4;

                        ps.Orientation = (layout.Orientation == Core.Enums.PaperOrientation.Альбомная)
                            ? WdOrientation.wdOrientLandscape
                            : WdOrientation.wdOrientPortrait;

                        // Margins and distances are used as points exactly as given, with no
                        // conversion or range check.
                        ps.TopMargin    = layout.MarginTopPt;
                        ps.BottomMargin = layout.MarginBottomPt;
                        ps.LeftMargin   = layout.MarginLeftPt;
                        ps.RightMargin  = layout.MarginRightPt;

                        ps.HeaderDistance = layout.HeaderDistancePt;
                        ps.FooterDistance = layout.FooterDistancePt;

                        if (layout.MirrorMargins)
                        {
                            ps.MirrorMargins = (int)WdTriState.wdTrue;
                        }
                        else
                        {
                            ps.MirrorMargins = (int)WdTriState.wdFalse;
                        }

                        // Follows profile.PageNumber.HideFirstPage and is switched off when
                        // PageNumber is null; HeaderFooterFormatter.ApplyPageNumbers only ever
                        // sets this flag to true, so a later call there never clears it.
                        ps.DifferentFirstPageHeaderFooter =
                            (profile.PageNumber != null && profile.PageNumber.HideFirstPage)
                                ? (int)WdTriState.wdTrue
                                : (int)WdTriState.wdFalse;
                    }
                    catch
                    {
                        // Продолжаем с остальными секциями — не даём одному
                        // повреждённому разделу сорвать обработку всего
                        // документа.
                    }
                    finally
                    {
                        ComReleaser.Release(ref ps);
                        ComReleaser.Release(ref sect);
                    }
                }
            }
            catch { }
            finally
            {
                ComReleaser.Release(ref sections);
            }
        }
    }
}
