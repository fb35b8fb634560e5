/*
 * Puts a PAGE field into the primary header of every section of a Word document and removes PAGE
 * and NUMPAGES fields from the primary footer, so the number appears only at the top.
 * ApplyPageNumbers goes through the sections by 1-based index. For each one it can hide the number
 * on the first page, sets the header distance, restarts numbering in the first section and
 * continues it in the rest, then rebuilds the header paragraph using the alignment from
 * ConvertPositionToAlignment and the preset's font. Every COM object it takes is passed to
 * ComReleaser.Release in finally blocks, and an error in one section is caught so the loop moves
 * on. All fields in the document are updated once at the end.
 */
using System;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Models;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Нумерация страниц в верхнем колонтитуле каждого раздела.
    /// </summary>
    public static class HeaderFooterFormatter
    {
        /// <summary>
        /// Returns at once when either argument is null; otherwise every Word error in the body is
        /// caught, so a section can be left partly formatted without the caller knowing.
        /// </summary>
        public static void ApplyPageNumbers(Document doc, PageNumberPreset preset)
        {
            if (doc == null || preset == null) return;

            Sections sections = null;
            try
            {
                sections = doc.Sections;
                int count = sections.Count;
                // Word collections are 1-based, so the index runs from 1 to Count inclusive; Count
                // is read once, before the loop.
                for (int i = 1; i <= count; i++)
                {
                    Section sect = null;
                    HeadersFooters headers = null;
                    HeaderFooter header = null;
                    HeadersFooters footers = null;
                    HeaderFooter footer = null;
                    try
                    {
                        sect = sections[i];

                        // Первая страница без номера.
                        if (preset.HideFirstPage)
                        {
                            // A separate first-page header makes Word use the
                            // wdHeaderFooterFirstPage header on each section's first page;
                            // emptying it leaves that page without a number while later pages use
                            // the primary header filled below.
                            sect.PageSetup.DifferentFirstPageHeaderFooter = (int)WdTriState.wdTrue;
                            try { sect.Headers[WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = ""; } catch { }
                        }

                        // Only a positive distance is applied; zero or a negative value keeps the
                        // current distance, such as one set by PageSetupFormatter. If both run,
                        // the one called later decides the final value.
                        if (preset.DistanceFromTopPt > 0f)
                        {
                            try { sect.PageSetup.HeaderDistance = preset.DistanceFromTopPt; }
                            catch { }
                        }

                        // Удаляем поля PAGE/NUMPAGES из нижнего колонтитула.
                        footers = sect.Footers;
                        footer = footers[WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        // Only the primary footer is searched, so fields in other footers stay;
                        // other field types in this footer also stay.
                        if (footer != null && footer.Range != null && footer.Range.Fields.Count > 0)
                        {
                            for (int k = footer.Range.Fields.Count; k >= 1; k--)
                            {
                                Field fld = footer.Range.Fields[k];
                                if (fld.Type == WdFieldType.wdFieldPage || fld.Type == WdFieldType.wdFieldNumPages)
                                {
                                    try { fld.Delete(); } catch { }
                                }
                            }
                        }

                        headers = sect.Headers;
                        header = headers[WdHeaderFooterIndex.wdHeaderFooterPrimary];

                        if (header != null && header.Range != null)
                        {
                            // Нумерация начинается с 1 в первом разделе и продолжается в остальных.
                            try
                            {
                                // Section 1 restarts at 1 and later sections continue the count,
                                // so if section 1 has 3 pages, section 2 starts at 4.
                                if (i == 1)
                                {
                                    header.PageNumbers.RestartNumberingAtSection = true;
                                    header.PageNumbers.StartingNumber = 1;
                                }
                                else
                                {
                                    header.PageNumbers.RestartNumberingAtSection = false;
                                }
                            }
                            catch { }

                            Range rng = header.Range;
                            // Clearing the whole header removes any earlier text or number, so a
                            // second run still leaves just one PAGE field; what remains is one
                            // empty paragraph, taken next as Paragraphs[1].
                            rng.Text = "";

                            Paragraph para = rng.Paragraphs[1];

                            // Spacing, indents and tab stops are zeroed so the number sits exactly
                            // at the chosen edge or centre and adds no extra height.
                            WdParagraphAlignment align = ConvertPositionToAlignment(preset.Position);
                            para.Format.Alignment         = align;
                            para.Format.SpaceBefore       = 0;
                            para.Format.SpaceAfter        = 0;
                            para.Format.LeftIndent        = 0;
                            para.Format.RightIndent       = 0;
                            para.Format.FirstLineIndent   = 0;
                            try { para.Format.TabStops.ClearAll(); } catch { }
                            para.Format.LineSpacingRule   = WdLineSpacing.wdLineSpaceSingle;

                            // Вставляем поле PAGE.
                            Field fldHeader = header.Range.Fields.Add(
                                para.Range, WdFieldType.wdFieldPage, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                            // The field is updated straight away so it shows a number before the
                            // whole-document update at the end.
                            try { fldHeader.Update(); } catch { }

                            // The font is set after the field is inserted so it also covers the
                            // field result; the face is always Times New Roman and the colour
                            // black, while size, bold and italic come from the preset.
                            rng.Font.Name  = "Times New Roman";
                            rng.Font.Size  = preset.SizePt;
                            rng.Font.Bold  = preset.Bold   ? (int)WdTriState.wdTrue : (int)WdTriState.wdFalse;
                            rng.Font.Italic = preset.Italic ? (int)WdTriState.wdTrue : (int)WdTriState.wdFalse;
                            rng.Font.ColorIndex = WdColorIndex.wdBlack;

                            // Повторно задаём выравнивание и обнуляем отступы после вставки поля.
                            foreach (Paragraph p in header.Range.Paragraphs)
                            {
                                // Each paragraph has its own try, so a failure in one does not
                                // stop the others.
                                try
                                {
                                    p.Format.Alignment       = align;
                                    p.Format.LeftIndent      = 0;
                                    p.Format.RightIndent     = 0;
                                    p.Format.FirstLineIndent = 0;
                                    p.Format.SpaceBefore     = 0;
                                    p.Format.SpaceAfter      = 0;
                                    p.Format.TabStops.ClearAll();

                                    // Срезаем пробелы и табуляции в начале абзаца.
                                    int stripGuard = 0;
                                    // Count > 1 always keeps at least one character, the paragraph
                                    // mark, and stripGuard stops after 20 deletions. Example: a
                                    // paragraph holding a space, a tab, then 5 loses the space and
                                    // the tab, and the loop breaks on 5.
                                    while (p.Range.Characters.Count > 1 && stripGuard++ < 20)
                                    {
                                        string ch = p.Range.Characters[1].Text;
                                        if (ch != " " && ch != "\t" && ch != "\u00A0") break;
                                        Range rClear = (Range)p.Range.Characters[1];
                                        object missing = System.Reflection.Missing.Value;
                                        object incChr = System.Reflection.Missing.Value;
                                        rClear.Delete(ref missing, ref incChr);
                                    }
                                }
                                catch { }
                            }

                            // These three exist only on this path; header, footer and their
                            // collections are released in the finally below.
                            ComReleaser.Release(ref fldHeader);
                            ComReleaser.Release(ref para);
                            ComReleaser.Release(ref rng);
                        }
                    }
                    catch { }
                    finally
                    {
                        // Runs for every section, even after a failure; the variables are reset to
                        // null at the start of each iteration.
                        ComReleaser.Release(ref footer);
                        ComReleaser.Release(ref footers);
                        ComReleaser.Release(ref header);
                        ComReleaser.Release(ref headers);
                        ComReleaser.Release(ref sect);
                    }
                }

                try
                {
                    // A single update after the loop refreshes every field in the document,
                    // including the new PAGE field in each header.
                    doc.Fields.Update();
                }
                catch { }
            }
            catch { }
            finally
            {
                ComReleaser.Release(ref sections);
            }
        }

        /// <summary>
        /// ВерхСправа and НижняяСтрока both give right alignment; every other value gives centre.
        /// </summary>
        private static WdParagraphAlignment ConvertPositionToAlignment(Core.Enums.PageNumberPosition pos)
        {
            switch (pos)
            {
                case Core.Enums.PageNumberPosition.ВерхСправа:
                case Core.Enums.PageNumberPosition.НижняяСтрока:
                    return WdParagraphAlignment.wdAlignParagraphRight;
                default:
                    return WdParagraphAlignment.wdAlignParagraphCenter;
            }
        }
    }
}
