/*
 * Static Word-automation routines for formatting Vietnamese administrative documents: A4 page
 * setup and margins, page numbering, inserting and deleting pages, cleaning spacing and tone
 * marks, converting legacy-encoded text, inserting standard heading, signature and footer blocks,
 * opening templates, deleting comments and auditing layout against a rule profile. Most editing
 * entry points wrap their work in a ScreenFreezeScope and a SafeUndoScope, so each command appears
 * as one named undo step. Text rewrites go through ReplaceText or ReplaceInFont, which run a Word
 * replace-all confined to a range and advance the shared OperationProgress counter. The audit
 * writes a text report and attaches comments carrying a fixed prefix, which DeleteDocumentComments
 * can later remove selectively.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using System.Reflection;
using System.Collections.Generic;
using MelleRix.Core.Models;
using MelleRix.Core.Enums;
using MelleRix.Core.Common;
using MelleRix.Core.Rules;
using MelleRix.Core.Serialization;
using System.Linq;
using MelleRix.WordEngine.Interop;
using MelleRix.WordEngine.Builders;
using MelleRix.WordEngine.Formatters;
using CoreConstants = MelleRix.Core.Common.Constants;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Lớp WordToolEngine cung cấp công cụ xử lý tài liệu Word: căn lề, đánh số trang, chuẩn hóa chữ, chèn khối thể thức và rà soát.
    /// </summary>
    public static partial class WordToolEngine
    {
        /// <summary>
        /// Legacy-encoded characters that ConvertTcvn3InDocument rewrites. The character at index i
        /// is paired with Tcvn3Target[i], and i also selects the temporary private-use character
        /// 0xE000 + i. The two strings must therefore stay in step: inserting or removing a
        /// character in one shifts every later pairing.
        /// </summary>
        private const string Tcvn3Source = "µ¸¶·¹¨»¾¼½Æ©ÇÊÈÉË®ÌÐÎÏÑªÒÕÓÔÖ×ÝØÜÞßãáâä«åèæçé¬êíëìîïóñòô\u00ADõøö÷ùúýûüþ¡¢§£¤¥¦";
        /// <summary>
        /// Unicode counterparts read by position i, the same index used for Tcvn3Source. The two
        /// literals are concatenated into one string, so the second literal simply continues the
        /// index sequence.
        /// </summary>
        private const string Tcvn3Target = "àáảãạăằắẳẵặâầấẩẫậđèéẻẽẹêềếểễệìíỉĩịòóỏõọôồốổỗộơờớởỡợùúủũụưừứửữự" +
            "ỳýỷỹỵĂÂĐÊÔƠƯ";
        /// <summary>
        /// Convenience overload for single-sided printing; it leaves the margins to the stored
        /// personalization or to the built-in defaults.
        /// </summary>
        public static void ApplyPageSetupA4(Document doc, RulePackType rulePack)
        {
            ApplyPageSetupA4(doc, rulePack, PrintLayoutMode.SingleSided);
        }

        /// <summary>
        /// Passes a null personalization, so the full overload tries to load the saved profile from
        /// disk before falling back to defaults.
        /// </summary>
        public static void ApplyPageSetupA4(Document doc, RulePackType rulePack, PrintLayoutMode printLayoutMode)
        {
            ApplyPageSetupA4(doc, rulePack, printLayoutMode, null);
        }

        /// <summary>
        /// Sets every section to A4 portrait with margins taken from the active margin profile of
        /// the rule pack, 10 mm header and footer distances, optional mirrored margins, and a
        /// separate first-page header and footer.
        /// </summary>
        public static void ApplyPageSetupA4(
            Document doc,
            RulePackType rulePack,
            PrintLayoutMode printLayoutMode,
            MelleRix.Core.Personalization.UserPersonalization personalization)
        {
            // A null document is ignored silently rather than treated as an error, as in the other
            // entry points of this class.
            if (doc == null) return;

            // Built-in margins in millimetres. They stay in force for any side whose profile value
            // is zero or negative, and for all sides when no personalization can be loaded.
            float topMm = 20.0f;
            float botMm = 20.0f;
            float leftMm = 30.0f;
            float rightMm = 15.0f;

            // Loading the stored personalization can fail (missing or unreadable profile). The
            // empty catch keeps the defaults instead of aborting the page setup.
            if (personalization == null)
            {
                try
                {
                    JsonProfileRepository repo = new JsonProfileRepository(null);
                    personalization = repo.LoadPersonalization();
                }
                catch { }
            }

            if (personalization != null)
            {
                // Each side is overridden on its own. For example, a profile with top 25 mm and
                // every other side 0 yields 25/20/30/15 mm for top/bottom/left/right.
                MelleRix.Core.Personalization.MarginProfile m = personalization.GetActiveMargins(rulePack);
                if (m != null)
                {
                    if (m.MarginTopMm > 0) topMm = m.MarginTopMm;
                    if (m.MarginBottomMm > 0) botMm = m.MarginBottomMm;
                    if (m.MarginLeftMm > 0) leftMm = m.MarginLeftMm;
                    if (m.MarginRightMm > 0) rightMm = m.MarginRightMm;
                }
            }

            // Mirrored margins are used only for the two-sided mirror mode; every other
            // PrintLayoutMode value gives ordinary margins.
            bool mirror = printLayoutMode == PrintLayoutMode.TwoSidedMirror;
            // Screen updating is frozen and all section changes are grouped under one named undo
            // entry. Both scopes are disposed even if the loop throws.
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Căn Lề Trang A4"))
            {
                // Each section is configured inside its own try block, so a section that rejects a
                // property is skipped silently and the remaining sections are still processed.
                foreach (Section section in doc.Sections)
                {
                    try
                    {
                        PageSetup ps = section.PageSetup;
                        // Paper size is set and then the exact width and height are written in
                        // points, so the page ends up at 210 × 297 mm even if Word leaves the size
                        // partly custom.
                        ps.PaperSize = WdPaperSize.wdPaperA4;
                        ps.PageWidth = UnitConverter.MmToPt(210.0f);
                        ps.PageHeight = UnitConverter.MmToPt(297.0f);
                        ps.Orientation = WdOrientation.wdOrientPortrait;
                        ps.TopMargin = UnitConverter.MmToPt(topMm);
                        ps.BottomMargin = UnitConverter.MmToPt(botMm);
                        ps.LeftMargin = UnitConverter.MmToPt(leftMm);
                        ps.RightMargin = UnitConverter.MmToPt(rightMm);
                        ps.HeaderDistance = UnitConverter.MmToPt(10f);
                        ps.FooterDistance = UnitConverter.MmToPt(10f);
                        // Word's COM booleans are integers: -1 means true and 0 means false.
                        ps.MirrorMargins = mirror ? -1 : 0;
                        // Every section gets a different first-page header and footer. This lets
                        // later page-numbering steps leave the first page unnumbered without
                        // touching the other pages.
                        ps.DifferentFirstPageHeaderFooter = -1;
                        // Releases the PageSetup COM wrapper each time round the loop instead of
                        // leaving it to the garbage collector. If a setter throws first, this line
                        // is skipped.
                        ComReleaser.Release(ref ps);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Overload that keeps mirrored margins off.
        /// </summary>
        public static void ApplyCustomPageMargins(Document doc, float topMm, float botMm, float leftMm, float rightMm, float hdrDistMm, float ftrDistMm, bool isLandscape, bool forCurrentSectionOnly)
        {
            ApplyCustomPageMargins(doc, topMm, botMm, leftMm, rightMm, hdrDistMm, ftrDistMm, isLandscape, forCurrentSectionOnly, false);
        }

        /// <summary>
        /// Applies caller-supplied margins, header/footer distances and orientation in millimetres,
        /// either to the sections touched by the selection or to the whole document.
        /// </summary>
        public static void ApplyCustomPageMargins(Document doc, float topMm, float botMm, float leftMm, float rightMm, float hdrDistMm, float ftrDistMm, bool isLandscape, bool forCurrentSectionOnly, bool mirrorMargins)
        {
            if (doc == null) return;
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Cài Đặt Căn Lề Trang A4"))
            {
                // When only the current section is requested, the sections overlapping the
                // selection are used if available; otherwise the whole document's sections are
                // changed.
                Sections sections = forCurrentSectionOnly && doc.Application.Selection != null && doc.Application.Selection.Sections != null
                    ? doc.Application.Selection.Sections
                    : doc.Sections;

                foreach (Section section in sections)
                {
                    try
                    {
                        PageSetup ps = section.PageSetup;
                        ps.PaperSize = WdPaperSize.wdPaperA4;
                        // Orientation is set first and then the width and height are written
                        // explicitly, swapping 210 and 297 mm for landscape, so the final page
                        // size does not depend on how Word swaps dimensions.
                        ps.Orientation = isLandscape ? WdOrientation.wdOrientLandscape : WdOrientation.wdOrientPortrait;
                        if (isLandscape)
                        {
                            ps.PageWidth = UnitConverter.MmToPt(297.0f);
                            ps.PageHeight = UnitConverter.MmToPt(210.0f);
                        }
                        else
                        {
                            ps.PageWidth = UnitConverter.MmToPt(210.0f);
                            ps.PageHeight = UnitConverter.MmToPt(297.0f);
                        }
                        ps.TopMargin = UnitConverter.MmToPt(topMm);
                        ps.BottomMargin = UnitConverter.MmToPt(botMm);
                        ps.LeftMargin = UnitConverter.MmToPt(leftMm);
                        ps.RightMargin = UnitConverter.MmToPt(rightMm);
                        ps.HeaderDistance = UnitConverter.MmToPt(hdrDistMm);
                        ps.FooterDistance = UnitConverter.MmToPt(ftrDistMm);
                        // Unlike ApplyPageSetupA4, this method leaves the different-first-page
                        // setting as it is.
                        ps.MirrorMargins = mirrorMargins ? -1 : 0;
                        ComReleaser.Release(ref ps);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Writes PAGE fields into the header or footer of every section. Numbering either starts
        /// at a chosen page (earlier pages unnumbered) or runs in two parts with separate number
        /// styles before and after a dividing page.
        /// </summary>
        public static void ApplyPageNumbering(Document doc, PageNumberRequest request, float fontSize = 14f)
        {
            if (doc == null || request == null) return;

            // Falls back to 1 when page statistics cannot be computed, and never lets the count
            // drop below 1. The count is only used to validate the requested pages.
            int pageCount = 1;
            try { pageCount = Math.Max(1, doc.ComputeStatistics(WdStatistic.wdStatisticPages)); } catch { }

            // Only the bottom-right position aligns right; the header position and the
            // bottom-centre position both centre the number.
            WdParagraphAlignment alignment = request.Position == PageNumberPosition.BottomRight
                ? WdParagraphAlignment.wdAlignParagraphRight
                : WdParagraphAlignment.wdAlignParagraphCenter;
            // TopCenter puts the number in the header. The two bottom positions use the footer,
            // and only BottomRight aligns it to the right.
            bool isHeader = request.Position == PageNumberPosition.TopCenter;

            // firstPage is where the back part (two-part mode) or the numbering (single mode)
            // starts. Example: a 10-page document with FrontEndPage 3 gives firstPage 4;
            // FrontEndPage must lie between 1 and 9 so that both parts have at least one page.
            int firstPage = request.TwoPart ? 1 : request.FromPage;
            if (request.TwoPart)
            {
                if (request.FrontEndPage < 1 || request.FrontEndPage >= pageCount)
                    throw new InvalidOperationException(string.Format("Văn bản có {0} trang, nên phần đầu phải kết thúc ở một trang từ 1 đến {1}.", pageCount, pageCount - 1));
                firstPage = request.FrontEndPage + 1;
            }
            else if (request.FromPage < 1 || request.FromPage > pageCount)
            {
                throw new InvalidOperationException(string.Format("Văn bản có {0} trang, nên trang bắt đầu phải từ 1 đến {0}.", pageCount));
            }

            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (SafeUndoScope undo = new SafeUndoScope(doc.Application, "V-Format Đánh Số Trang"))
            {
            // A section break is inserted when needed so that a section starts exactly at
            // firstPage, and the index of that section is returned. Starting at page 1 needs no
            // break and uses section 1.
            int firstSectionIndex = firstPage > 1 ? EnsureSectionStartsAtPage(doc, firstPage) : 1;

            // The count is read after EnsureSectionStartsAtPage, because that call may have added
            // a section.
            int sectionCount = doc.Sections.Count;
            for (int currentIndex = 1; currentIndex <= sectionCount; currentIndex++)
            {
                Section section = doc.Sections[currentIndex];
                // Sections before the start section are the front part. In two-part mode every
                // section shows a number, front sections in FrontStyle and the rest in BackStyle.
                // In single mode the front sections are written without a number.
                bool precedes = currentIndex < firstSectionIndex;
                bool show = request.TwoPart ? true : !precedes;
                int style = request.TwoPart
                    ? (precedes ? request.FrontStyle : request.BackStyle)
                    : request.NumberStyle;
                // Restarts happen only at section 1 in two-part mode (from 1) and at the start
                // section (from BackStartNumber or StartNumber, raised to at least 1). All other
                // sections continue counting from the previous one. Example: StartNumber 0 becomes
                // 1.
                int? restart = null;
                if (currentIndex == 1 && request.TwoPart) restart = 1;
                else if (currentIndex == firstSectionIndex)
                    restart = request.TwoPart ? Math.Max(1, request.BackStartNumber) : Math.Max(1, request.StartNumber);

                // The first page is hidden only in single mode, only when numbering starts at page
                // 1, and only for section 1. A later start section already begins on a page of its
                // own.
                bool hideFirst = !request.TwoPart && request.FromPage <= 1 && request.HideFirstPage && currentIndex == 1;
                // WriteSectionPageNumber clears the existing primary and first-page header and
                // footer text of each section before writing, so any other content there is lost.
                WriteSectionPageNumber(section, isHeader, alignment, fontSize, style, restart, show, hideFirst);
            }
            }
        }

        /// <summary>
        /// Returns the index of the section that begins at pageNumber, inserting a next-page
        /// section break at the top of that page when no section starts there yet.
        /// </summary>
        private static int EnsureSectionStartsAtPage(Document doc, int pageNumber)
        {
            object what = WdGoToItem.wdGoToPage;
            object goTo = WdGoToDirection.wdGoToFirst;
            object page = pageNumber;
            Range start = doc.GoTo(ref what, ref goTo, ref page, Missing.Value);
            int sectionIndex = start.Sections[1].Index;

            // If the page already starts a section other than section 1, nothing needs to change.
            // Section 1 always continues into the break so that numbering can differ.
            if (sectionIndex > 1 && start.Start == start.Sections[1].Range.Start)
                return sectionIndex;

            // Xóa trang trắng do rời trang rồi chèn break chỉ sau khi chắc trước đó có form feed.
            try
            {
                // Only a single preceding form-feed character is removed. Any failure of this
                // check is ignored and the section break is still inserted.
                Range previous = doc.Range(start.Start - 1, start.Start);
                if (previous.Text == "\f") ((Range)previous).Delete(Missing.Value, Missing.Value);
            }
            catch { }

            // The break goes at the start of the page range, so the page's content becomes the
            // beginning of a new section.
            object breakType = WdBreakType.wdSectionBreakNextPage;
            start.InsertBreak(ref breakType);
            // The page is looked up again because inserting the break shifted document positions.
            // The section that now contains the page's first character is the one returned.
            what = WdGoToItem.wdGoToPage; goTo = WdGoToDirection.wdGoToFirst; page = pageNumber;
            start = doc.GoTo(ref what, ref goTo, ref page, Missing.Value);
            return start.Sections[1].Index;
        }

        /// <summary>
        /// Clears and rewrites one section's headers and footers, sets the number style and
        /// restart, and, when showNumber is true, inserts a PAGE field into the primary header or
        /// footer.
        /// </summary>
        private static void WriteSectionPageNumber(Section sec, bool isHeader, WdParagraphAlignment align,
            float fontSize, int style, int? restart, bool showNumber, bool hideFirst)
        {
            WdHeaderFooterIndex primary = WdHeaderFooterIndex.wdHeaderFooterPrimary;
            WdHeaderFooterIndex first = WdHeaderFooterIndex.wdHeaderFooterFirstPage;
            // Both the primary and first-page headers and footers are unlinked from the previous
            // section before they are cleared. Otherwise clearing a linked header would also clear
            // the earlier section's header. Section 1 has no previous section, so it skips the
            // unlink.
            foreach (WdHeaderFooterIndex index in new[] { primary, first })
            {
                try
                {
                    if (sec.Index > 1)
                    { sec.Headers[index].LinkToPrevious = false; sec.Footers[index].LinkToPrevious = false; }
                    sec.Headers[index].Range.Text = "";
                    sec.Footers[index].Range.Text = "";
                }
                catch { }
            }
            // With hideFirst, the first page uses the first-page header/footer, which was just
            // cleared, so only later pages show the number written into the primary one.
            sec.PageSetup.DifferentFirstPageHeaderFooter = hideFirst ? -1 : 0;
            if (isHeader)
            {
                sec.PageSetup.HeaderDistance = UnitConverter.MmToPt(10.0f);
            }
            else
            {
                sec.PageSetup.FooterDistance = UnitConverter.MmToPt(10.0f);
            }

            // The number is always written into the primary header or footer; the first-page one
            // stays empty.
            HeaderFooter hf = isHeader ? sec.Headers[primary] : sec.Footers[primary];
            PageNumbers nums = hf.PageNumbers;
            // Style codes: 2 gives upper-case Roman, 1 gives lower-case Roman, and any other value
            // gives Arabic numerals.
            nums.NumberStyle = style == 2 ? WdPageNumberStyle.wdPageNumberStyleUppercaseRoman
                : style == 1 ? WdPageNumberStyle.wdPageNumberStyleLowercaseRoman
                : WdPageNumberStyle.wdPageNumberStyleArabic;
            // Without a restart the section continues numbering from the previous section.
            hf.PageNumbers.RestartNumberingAtSection = restart.HasValue;
            if (restart.HasValue) hf.PageNumbers.StartingNumber = restart.Value;
            // Sections that should not show a number still get their style and restart settings,
            // so the page count keeps running through them.
            if (!showNumber) return;

            // Leftover tab stops, indents and character formatting are reset so the number's
            // position depends only on the alignment set below.
            hf.Range.ParagraphFormat.TabStops.ClearAll();
            hf.Range.ParagraphFormat.LeftIndent = hf.Range.ParagraphFormat.RightIndent = hf.Range.ParagraphFormat.FirstLineIndent = 0f;
            hf.Range.Font.Name = "Times New Roman";
            hf.Range.Font.Size = fontSize;
            hf.Range.Font.Bold = hf.Range.Font.Italic = 0;
            hf.Range.Font.ColorIndex = WdColorIndex.wdBlack;
            object fieldType = WdFieldType.wdFieldPage;
            Fields fields = hf.Range.Fields;
            Range range = hf.Range;
            object preserve = Missing.Value;
            object extend = Missing.Value;
            // The field is added over the whole header/footer range, which is empty after the
            // clearing above, so it ends up as the only content.
            fields.Add(range, ref fieldType, ref preserve, ref extend);
            // Alignment is set after the field exists so that it applies to the paragraph that
            // holds it.
            hf.Range.ParagraphFormat.Alignment = align;
        }

        /// <summary>
        /// Clears all text in the primary and first-page headers and footers of every section, not
        /// only the page numbers. Even-page headers and footers and the numbering settings are left
        /// as they are.
        /// </summary>
        public static void RemoveAllPageNumbers(Document doc)
        {
            if (doc == null) return;
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Xóa Số Trang"))
            {
                foreach (Section sec in doc.Sections)
                {
                    try
                    {
                        sec.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                        sec.Headers[WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                        sec.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                        sec.Footers[WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Inserts a landscape A4 page as its own section at the cursor.
        /// </summary>
        public static void InsertLandscapePage(Application app)
        {
            InsertIndependentPage(app, WdOrientation.wdOrientLandscape);
        }

        /// <summary>
        /// Inserts a portrait A4 page as its own section at the cursor.
        /// </summary>
        public static void InsertPortraitPage(Application app)
        {
            InsertIndependentPage(app, WdOrientation.wdOrientPortrait);
        }

        /// <summary>
        /// Inserts a new page in its own section at the start of the selection, with the requested
        /// orientation and the margins of the section where the cursor was.
        /// </summary>
        private static void InsertIndependentPage(Application app, WdOrientation orientation)
        {
            if (app == null || app.Documents.Count == 0 || app.Selection == null) return;
            Document doc = app.ActiveDocument;
            Selection sel = app.Selection;
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(app))
            using (var undo = new SafeUndoScope(app, "V-Format Chèn Trang"))
            {
                // The selection is collapsed to its start, so the new page is inserted before any
                // selected text and that text is not replaced.
                sel.Collapse(WdCollapseDirection.wdCollapseStart);
                int insertionPoint = sel.Start;

                // Margins, gutter and mirroring are captured before any break is inserted and are
                // copied onto the new section, so only the orientation differs.
                PageSetup currentPageSetup = sel.PageSetup;
                float topMargin = currentPageSetup.TopMargin;
                float bottomMargin = currentPageSetup.BottomMargin;
                float leftMargin = currentPageSetup.LeftMargin;
                float rightMargin = currentPageSetup.RightMargin;
                float gutter = currentPageSetup.Gutter;
                int mirrorMargins = currentPageSetup.MirrorMargins;
                ComReleaser.Release(ref currentPageSetup);

                // Content.End - 1 is the position of the final paragraph mark. The cursor counts
                // as having content after it only if it lies before that mark.
                bool hasContentAfter = insertionPoint < doc.Content.End - 1;
                Range breakAnchor = doc.Range(insertionPoint, insertionPoint);

                try
                {
                    // The first next-page break ends the current section; the new section starts
                    // one character later, just after the break character.
                    breakAnchor.InsertBreak(WdBreakType.wdSectionBreakNextPage);
                    int newPageStart = insertionPoint + 1;

                    // When text follows the cursor, a second break closes the new section
                    // immediately, so that text stays in a section with the original orientation
                    // and the new page is left empty.
                    if (hasContentAfter)
                    {
                        breakAnchor.SetRange(newPageStart, newPageStart);
                        breakAnchor.InsertBreak(WdBreakType.wdSectionBreakNextPage);
                    }

                    // A collapsed range inside the new section is used to reach that section's
                    // page setup.
                    Range workingRange = doc.Range(newPageStart, newPageStart);
                    try
                    {
                        // Orientation is set and then the size is written explicitly, so the new
                        // section becomes 297 × 210 mm in landscape or 210 × 297 mm in portrait.
                        workingRange.Sections[1].PageSetup.Orientation = orientation;
                        workingRange.Sections[1].PageSetup.PageWidth = UnitConverter.MmToPt(
                            orientation == WdOrientation.wdOrientLandscape ? 297.0f : 210.0f);
                        workingRange.Sections[1].PageSetup.PageHeight = UnitConverter.MmToPt(
                            orientation == WdOrientation.wdOrientLandscape ? 210.0f : 297.0f);
                        workingRange.Sections[1].PageSetup.TopMargin = topMargin;
                        workingRange.Sections[1].PageSetup.BottomMargin = bottomMargin;
                        workingRange.Sections[1].PageSetup.LeftMargin = leftMargin;
                        workingRange.Sections[1].PageSetup.RightMargin = rightMargin;
                        workingRange.Sections[1].PageSetup.Gutter = gutter;
                        workingRange.Sections[1].PageSetup.MirrorMargins = mirrorMargins;

                        // Leaves the cursor at the top of the inserted page so the user can type
                        // there.
                        sel.SetRange(newPageStart, newPageStart);
                    }
                    finally
                    {
                        ComReleaser.Release(ref workingRange);
                    }
                }
                finally
                {
                    ComReleaser.Release(ref breakAnchor);
                }
            }
        }

        /// <summary>
        /// Removes blank pages in three passes: empty sections, blank pages between consecutive
        /// page breaks, and trailing empty paragraphs. Returns the number of deletions that were
        /// counted.
        /// </summary>
        public static int DeleteBlankPages(Document doc)
        {
            if (doc == null) return 0;
            int deletedCount = 0;

            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Xóa Trang Trắng Thừa"))
            {
                // Sections are visited from last to first so that deleting one does not renumber
                // sections not yet visited. Section 1 is never removed in this pass.
                for (int i = doc.Sections.Count; i > 1; i--)
                {
                    Section currentSection = null;
                    Range currentSectionRange = null;
                    Section previousSection = null;
                    try
                    {
                        currentSection = doc.Sections[i];
                        currentSectionRange = currentSection.Range;

                        // A section holding a table, inline picture, field, content control,
                        // equation or anchored floating shape is kept even if it has no visible
                        // text.
                        if (!IsEmptySection(doc, currentSectionRange))
                            continue;

                        // For the last section, the range is widened back one character to take in
                        // the section break before it and stops short of the final paragraph mark.
                        // Its page setup and header/footer links are first made to match the
                        // previous section, so the merged ending keeps the previous section's
                        // layout.
                        if (i == doc.Sections.Count)
                        {
                            previousSection = doc.Sections[i - 1];
                            CopySectionPageSetup(previousSection, currentSection);

                            WdHeaderFooterIndex[] indices = new[] {
                                WdHeaderFooterIndex.wdHeaderFooterPrimary,
                                WdHeaderFooterIndex.wdHeaderFooterFirstPage,
                                WdHeaderFooterIndex.wdHeaderFooterEvenPages
                            };
                            foreach (WdHeaderFooterIndex idx in indices)
                            {
                                currentSection.Headers[idx].LinkToPrevious = true;
                                currentSection.Footers[idx].LinkToPrevious = true;
                            }

                            currentSectionRange.SetRange(Math.Max(0, currentSectionRange.Start - 1), doc.Content.End - 1);
                        }

                        ((Range)currentSectionRange).Delete(Missing.Value, Missing.Value);
                        // Counted after Delete returns. A failing delete throws out of the method,
                        // though the finally block still releases the COM objects.
                        deletedCount++;
                    }
                    finally
                    {
                        ComReleaser.Release(ref previousSection);
                        ComReleaser.Release(ref currentSectionRange);
                        ComReleaser.Release(ref currentSection);
                    }
                }

                // The pattern is a look-ahead with a capture, so matches can overlap: the text
                // "\f\f\f" gives two pairs, starting at 0 and 1. Each pair is two form feeds
                // separated only by spaces, tabs, line ends or non-breaking spaces. Group
                // positions are used directly as document positions.
                string contentText = doc.Content.Text;
                var formFeeds = Regex.Matches(contentText, @"(?=(\f[ \t\r\n\u00A0]*\f))");
                // Pairs are processed from the end so that deleting one does not shift the
                // positions of pairs still to be handled.
                for (int i = formFeeds.Count - 1; i >= 0; i--)
                {
                    Group formFeedGroup = formFeeds[i].Groups[1];
                    bool isSectionBreak = false;

                    // Section breaks also read as form feeds. A pair covering the break of any
                    // section other than the document's last is skipped, so only manual page
                    // breaks are deleted here.
                    foreach (Section sec in doc.Sections)
                    {
                        try
                        {
                            int breakPos = sec.Range.End - 1;
                            if (breakPos >= formFeedGroup.Index && breakPos < formFeedGroup.Index + formFeedGroup.Length)
                            {
                                if (breakPos < doc.Content.End - 1)
                                {
                                    isSectionBreak = true;
                                }
                            }
                        }
                        finally
                        {
                            ComReleaser.ReleaseAll(sec);
                        }
                    }

                    if (!isSectionBreak)
                    {
                        // The range starts after the first form feed and ends after the second, so
                        // deleting it removes the second break and the whitespace in between,
                        // provided nothing non-textual is anchored there.
                        Range ffRange = doc.Range(formFeedGroup.Index + 1, formFeedGroup.Index + formFeedGroup.Length);
                        try
                        {
                            if (IsEmptySection(doc, ffRange))
                            {
                                ((Range)ffRange).Delete(Missing.Value, Missing.Value);
                                deletedCount++;
                            }
                        }
                        finally
                        {
                            ComReleaser.Release(ref ffRange);
                        }
                    }
                }

                // At most 50 trailing paragraphs are examined, and at least one paragraph is
                // always kept.
                int paraCount = doc.Paragraphs.Count;
                int maxTrailingCheck = Math.Min(paraCount, 50);
                for (int k = 0; k < maxTrailingCheck; k++)
                {
                    if (doc.Paragraphs.Count <= 1) break;
                    Paragraph lastPara = doc.Paragraphs[doc.Paragraphs.Count];
                    if (lastPara == null) break;
                    try
                    {
                        if (IsEmptySection(doc, lastPara.Range))
                        {
                            string pText = lastPara.Range.Text ?? "";
                            // Line, page, column and tab characters, spaces and non-breaking
                            // spaces are stripped. Only a paragraph with nothing left is deleted.
                            pText = pText.Replace("\r", "").Replace("\n", "").Replace("\f", "").Replace("\v", "").Replace("\t", "").Replace(" ", "").Replace("\u00A0", "");
                            if (string.IsNullOrEmpty(pText))
                            {
                                int prevEnd = doc.Content.End;
                                ((Range)lastPara.Range).Delete(Missing.Value, Missing.Value);
                                // A deletion counts only if the document actually got shorter.
                                if (doc.Content.End < prevEnd)
                                {
                                    deletedCount++;
                                }
                                // If deleting did not lower the paragraph count, the loop stops,
                                // because another attempt would hit the same paragraph again.
                                if (doc.Paragraphs.Count >= paraCount) break;
                                paraCount = doc.Paragraphs.Count;
                                continue;
                            }
                        }
                        // The first trailing paragraph that has content, or that IsEmptySection
                        // rejects, ends the trailing cleanup.
                        break;
                    }
                    catch { break; }
                    finally { ComReleaser.Release(ref lastPara); }
                }
            }

            return deletedCount;
        }

        /// <summary>
        /// Treats a range as empty when it holds no tables, inline shapes, fields, content controls
        /// or equations, no floating shape is anchored inside it, and its text, minus form feeds
        /// and vertical tabs, is only whitespace. Example: "\r\r\f" counts as empty.
        /// </summary>
        private static bool IsEmptySection(Document doc, Range range)
        {
            if (range.Tables.Count > 0 || 
                range.InlineShapes.Count > 0 || 
                range.Fields.Count > 0 || 
                range.ContentControls.Count > 0 || 
                range.OMaths.Count > 0)
            {
                return false;
            }

            // Floating shapes are checked by anchor position across the whole document on every
            // call. A shape anchored anywhere in [Start, End) makes the range non-empty.
            foreach (Shape shape in doc.Shapes)
            {
                try
                {
                    if (shape.Anchor.Start >= range.Start && shape.Anchor.Start < range.End)
                    {
                        return false;
                    }
                }
                finally
                {
                    ComReleaser.ReleaseAll(shape);
                }
            }

            string txt = range.Text ?? "";
            txt = txt.Replace("\f", "").Replace("\v", "");
            return string.IsNullOrWhiteSpace(txt);
        }

        /// <summary>
        /// Copies paper, orientation, size, margins, gutter, header and footer distances, section
        /// start, vertical alignment, header/footer options, line numbering and text columns from
        /// one section's page setup to another's.
        /// </summary>
        private static void CopySectionPageSetup(Section source, Section target)
        {
            PageSetup sourcePs = source.PageSetup;
            PageSetup targetPs = target.PageSetup;
            try
            {
                targetPs.PaperSize = sourcePs.PaperSize;
                targetPs.Orientation = sourcePs.Orientation;
                targetPs.PageWidth = sourcePs.PageWidth;
                targetPs.PageHeight = sourcePs.PageHeight;
                targetPs.MirrorMargins = sourcePs.MirrorMargins;
                targetPs.GutterPos = sourcePs.GutterPos;
                targetPs.Gutter = sourcePs.Gutter;
                targetPs.TopMargin = sourcePs.TopMargin;
                targetPs.BottomMargin = sourcePs.BottomMargin;
                targetPs.LeftMargin = sourcePs.LeftMargin;
                targetPs.RightMargin = sourcePs.RightMargin;
                targetPs.HeaderDistance = sourcePs.HeaderDistance;
                targetPs.FooterDistance = sourcePs.FooterDistance;
                targetPs.SectionStart = sourcePs.SectionStart;
                targetPs.VerticalAlignment = sourcePs.VerticalAlignment;
                targetPs.DifferentFirstPageHeaderFooter = sourcePs.DifferentFirstPageHeaderFooter;
                targetPs.OddAndEvenPagesHeaderFooter = sourcePs.OddAndEvenPagesHeaderFooter;
                targetPs.SuppressEndnotes = sourcePs.SuppressEndnotes;
                targetPs.TwoPagesOnOne = sourcePs.TwoPagesOnOne;

                // The line-numbering details are copied only when the source has line numbering
                // switched on; otherwise only the off state is copied.
                targetPs.LineNumbering.Active = sourcePs.LineNumbering.Active;
                if (sourcePs.LineNumbering.Active != 0)
                {
                    targetPs.LineNumbering.StartingNumber = sourcePs.LineNumbering.StartingNumber;
                    targetPs.LineNumbering.CountBy = sourcePs.LineNumbering.CountBy;
                    targetPs.LineNumbering.RestartMode = sourcePs.LineNumbering.RestartMode;
                    targetPs.LineNumbering.DistanceFromText = sourcePs.LineNumbering.DistanceFromText;
                }

                // The column count is always copied. Individual widths and spacing are copied only
                // for multi-column layouts, where they can differ from one column to the next.
                targetPs.TextColumns.SetCount(sourcePs.TextColumns.Count);
                for (int c = 1; sourcePs.TextColumns.Count > 1 && c <= sourcePs.TextColumns.Count; c++)
                {
                    targetPs.TextColumns[c].Width = sourcePs.TextColumns[c].Width;
                    targetPs.TextColumns[c].SpaceAfter = sourcePs.TextColumns[c].SpaceAfter;
                }
            }
            finally
            {
                ComReleaser.Release(ref sourcePs);
                ComReleaser.Release(ref targetPs);
            }
        }

        /// <summary>
        /// Công cụ dọn dẹp khoảng trắng thừa và sửa chữa khoảng cách dấu chấm lửng.
        /// </summary>
        public static void CleanSpacingErrors(Document doc, Selection sel = null, Action<int, string> onProgress = null)
        {
            // A null document is ignored. The other parameters are optional: a normal selection
            // limits the clean-up to that text, and onProgress receives fixed percentages.
            if (doc == null) return;
            // The selection is used only when it is ordinary text longer than two characters;
            // otherwise the whole main document text is cleaned.
            bool hasSel = sel != null && sel.Type == WdSelectionType.wdSelectionNormal && sel.Range.Characters.Count > 2;
            Range rng = hasSel ? sel.Range : doc.Content;

            if (onProgress != null) onProgress(84, "Đang dọn dẹp khoảng trắng thừa và ký tự rác...");
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Xóa Khoảng Trắng Lỗi"))
            {
            // Spaced ellipses are hidden behind a placeholder so the later " ." rule cannot remove
            // the space before the dots. The last step restores them.
            ReplaceText(rng, " ... ", " ___VF_BLANK___ ", false, false);
            // Runs of 2 to 15 spaces in date blanks ("ngày … tháng … năm") and number blanks ("Số:
            // … /", "Số … -") are swapped for placeholders that record their length. This stops
            // the collapsing below from shrinking them. Longer runs are not protected.
            for (int numSp = 15; numSp >= 2; numSp--)
            {
                string sp = new string(' ', numSp);
                ReplaceText(rng, "ngày" + sp + "tháng", "ngày___VF_SP1_" + numSp + "___tháng", false, false);
                ReplaceText(rng, "tháng" + sp + "năm", "tháng___VF_SP2_" + numSp + "___năm", false, false);
                ReplaceText(rng, "Số:" + sp + "/", "Số:___VF_NUMSP_" + numSp + "___/", false, false);
                ReplaceText(rng, "Số: " + sp + "/", "Số: ___VF_NUMSP_" + numSp + "___/", false, false);
                ReplaceText(rng, "Số" + sp + "-", "Số___VF_PTYNUM_" + numSp + "___-", false, false);
                ReplaceText(rng, "Số " + sp + "-", "Số ___VF_PTYNUM_" + numSp + "___-", false, false);
            }
            // Non-breaking spaces become ordinary spaces first, so the collapsing below also
            // shortens runs that mix the two kinds.
            ReplaceText(rng, "\u00A0", " ", false, false);
            // Each replace-all roughly halves a run of spaces, because matches do not overlap. For
            // example 8 spaces become 4, then 2, then 1, and five passes collapse runs of up to 32
            // spaces to one.
            for (int i = 0; i < 5; i++) ReplaceText(rng, "  ", " ", false, false);
            // ^t is Word's tab code. A tab after a full stop, with or without a space before the
            // tab, becomes a single space.
            ReplaceText(rng, ".^t", ". ", false, false);
            ReplaceText(rng, ". ^t", ". ", false, false);
            // Removes the space before closing punctuation, closing brackets and closing curly
            // quotes.
            ReplaceText(rng, " ,", ",", false, false);
            ReplaceText(rng, " .", ".", false, false);
            ReplaceText(rng, " ;", ";", false, false);
            ReplaceText(rng, " :", ":", false, false);
            ReplaceText(rng, " ?", "?", false, false);
            ReplaceText(rng, " !", "!", false, false);
            ReplaceText(rng, " )", ")", false, false);
            ReplaceText(rng, " ]", "]", false, false);
            ReplaceText(rng, " }", "}", false, false);
            ReplaceText(rng, " ”", "”", false, false);
            ReplaceText(rng, " ’", "’", false, false);
            // Removes the space after opening brackets and opening curly quotes.
            ReplaceText(rng, "( ", "(", false, false);
            ReplaceText(rng, "[ ", "[", false, false);
            ReplaceText(rng, "{ ", "{", false, false);
            ReplaceText(rng, "“ ", "“", false, false);
            ReplaceText(rng, "‘ ", "‘", false, false);
            // ^p is a paragraph mark and ^l a manual line break. These rules remove trailing
            // spaces at line ends and one leading space at paragraph starts.
            ReplaceText(rng, " ^p", "^p", false, false);
            ReplaceText(rng, " ^l", "^l", false, false);
            ReplaceText(rng, "^p ", "^p", false, false);
            // Puts back exactly the number of spaces each placeholder recorded, restoring the
            // protected blanks.
            for (int numSp = 15; numSp >= 2; numSp--)
            {
                string sp = new string(' ', numSp);
                ReplaceText(rng, "___VF_SP1_" + numSp + "___", sp, false, false);
                ReplaceText(rng, "___VF_SP2_" + numSp + "___", sp, false, false);
                ReplaceText(rng, "___VF_NUMSP_" + numSp + "___", sp, false, false);
                ReplaceText(rng, "___VF_PTYNUM_" + numSp + "___", sp, false, false);
            }
            ReplaceText(rng, " ___VF_BLANK___ ", " ... ", false, false);
            } // end undo + freeze scope
        }

        /// <summary>
        /// Runs one Word replace-all of findText with replaceText inside rng and advances the
        /// shared progress counter. Any failure is swallowed, so one bad pattern never stops a
        /// chain of replacements.
        /// </summary>
        private static void ReplaceText(Range rng, string findText, string replaceText, bool matchCase = false, bool matchWholeWord = false)
        {
            OperationProgress.Step();
            try
            {
                // Taking Find from the range, instead of from the selection, keeps the selection
                // unchanged.
                Find find = rng.Find;
                find.ClearFormatting();
                find.Replacement.ClearFormatting();
                find.Text = findText;
                find.Replacement.Text = replaceText;
                find.Forward = true;
                // wdFindStop keeps the replace-all inside the range, so cleaning a selection
                // leaves the rest of the document as it is.
                find.Wrap = WdFindWrap.wdFindStop;
                // Formatting is neither searched for nor applied; only the text is replaced.
                find.Format = false;
                find.MatchCase = matchCase;
                find.MatchWholeWord = matchWholeWord;
                // With wildcards off, Word still reads caret codes such as ^p, ^t and ^l, which
                // the callers rely on.
                find.MatchWildcards = false;

                // Only the eleventh argument, Replace, is supplied; the find text and options come
                // from the properties set above.
                object replaceAll = WdReplace.wdReplaceAll;
                find.Execute(
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    ref replaceAll);
                // Release happens only on success; if Execute throws, the wrapper is left to the
                // garbage collector.
                ComReleaser.Release(ref find);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the selected text with the same text stripped of Vietnamese diacritics, as one
        /// undo step. Empty or non-text selections are ignored.
        /// </summary>
        public static void RemoveToneSelection(Selection sel)
        {
            if (sel == null || sel.Type != WdSelectionType.wdSelectionNormal || string.IsNullOrEmpty(sel.Text))
                return;
            using (var undo = new SafeUndoScope(sel.Application, "V-Format Bỏ Dấu Tiếng Việt"))
            {
                string original = sel.Text;
                // Assigning Text replaces the whole selection, so the result takes the formatting
                // Word applies to inserted text rather than keeping every original run.
                sel.Text = RemoveVietnameseDiacritics(original);
            }
        }

        /// <summary>
        /// Converts text in legacy Vietnamese fonts to Unicode, then sets the whole document to
        /// Times New Roman, as one undo step.
        /// </summary>
        public static void ConvertOldFontsToUnicode(Document doc)
        {
            if (doc == null) return;
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chuyển Mã Unicode"))
            {
            // Mã TCVN3 đã gắn trên Times New Roman phải đổi nội dung xong mới đổi font đại diện.
            try { ConvertTcvn3InDocument(doc); } catch { }
            try
            {
                // The font is set for every script slot (ASCII, other and bidirectional) so that
                // no part of the text keeps a legacy face.
                doc.Content.Font.Name = "Times New Roman";
                doc.Content.Font.NameAscii = "Times New Roman";
                doc.Content.Font.NameOther = "Times New Roman";
                doc.Content.Font.NameBi = "Times New Roman";
            }
            catch { }
            // Tables and the primary header and footer of each section are set separately. Each
            // assignment has its own try block so one failure does not stop the rest.
            foreach (Table table in doc.Tables)
            {
                OperationProgress.Step();
                try { table.Range.Font.Name = "Times New Roman"; table.Range.Font.NameAscii = "Times New Roman"; table.Range.Font.NameOther = "Times New Roman"; }
                catch { }
            }
            foreach (Section sec in doc.Sections)
            {
                try
                {
                    sec.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Font.Name = "Times New Roman";
                    sec.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Font.Name = "Times New Roman";
                }
                catch { }
            }
            } // end freeze/undo scope
        }

        /// <summary>
        /// Chuyển các đoạn chữ TCVN3/.VnTime sang Unicode Times New Roman, giữ đúng thứ tự font trong
        /// cùng một đoạn để không ghép nhầm chữ tiếng Việt với chữ Latin thật.
        /// </summary>
        private static void ConvertTcvn3InDocument(Document doc)
        {
            // Every story (main text, headers, footers, text boxes and so on) is collected,
            // including linked continuations reached through NextStoryRange. Legacy font names are
            // gathered at the same time.
            var fonts = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stories = new System.Collections.Generic.List<Range>();
            foreach (Range story in doc.StoryRanges)
            {
                for (Range current = story; current != null; current = current.NextStoryRange)
                {
                    stories.Add(current);
                    CollectLegacyFonts(current, fonts);
                }
            }
            // Documents with no legacy font are left untouched.
            if (fonts.Count == 0) return;

            foreach (Range story in stories)
            {
                // The story text is read once, before any replacement, and is used only to skip
                // characters that do not occur in the story.
                string storyText = story.Text ?? "";
                foreach (string font in fonts)
                {
                    // Two phases through private-use characters: first every source character
                    // becomes 0xE000 + i, then each placeholder becomes Tcvn3Target[i]. Because of
                    // this, the output of one mapping is never picked up again by a later mapping.
                    for (int i = 0; i < Tcvn3Source.Length; i++)
                        if (storyText.IndexOf(Tcvn3Source[i]) >= 0)
                            ReplaceInFont(story, font, Tcvn3Source[i].ToString(), ((char)(0xE000 + i)).ToString());
                    for (int i = 0; i < Tcvn3Source.Length; i++)
                        if (storyText.IndexOf(Tcvn3Source[i]) >= 0)
                            ReplaceInFont(story, font, ((char)(0xE000 + i)).ToString(), Tcvn3Target[i].ToString());
                    // When U+001F or a soft hyphen occurs, Word's ^- code (optional hyphen) in the
                    // legacy font is replaced with "ư".
                    if (storyText.IndexOf('\u001F') >= 0 || storyText.IndexOf('\u00AD') >= 0)
                        ReplaceInFont(story, font, "^-", "ư");
                    // For legacy font names ending in "H", every run in that font is also switched
                    // to upper case after the character conversion.
                    if (font.EndsWith("H", StringComparison.OrdinalIgnoreCase))
                        UpperCaseInFont(story, font);
                }
            }
        }

        /// <summary>
        /// TCVN3 fonts (".Vn…"); with includeVni, VNI fonts ("VNI-…") too, in the same scan.
        /// </summary>
        private static void CollectLegacyFonts(Range story, System.Collections.Generic.HashSet<string> fonts, bool includeVni = false)
        {
            // Font names are matched by prefix and without regard to case.
            Func<string, bool> isLegacy = f => f.StartsWith(".Vn", StringComparison.OrdinalIgnoreCase)
                || (includeVni && f.StartsWith("VNI-", StringComparison.OrdinalIgnoreCase));
            // Quét theo đoạn để tránh quét từng ký tự.
            try
            {
                // A paragraph's font name is empty when it mixes fonts. Only then are its words
                // inspected one by one.
                foreach (Paragraph paragraph in story.Paragraphs)
                {
                    OperationProgress.Step();
                    string font = paragraph.Range.Font.Name ?? "";
                    if (font.Length > 0)
                    {
                        if (isLegacy(font)) fonts.Add(font);
                        continue;
                    }
                    foreach (Range word in paragraph.Range.Words)
                    {
                        string currentFont = word.Font.Name ?? "";
                        if (isLegacy(currentFont)) fonts.Add(currentFont);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replace-all limited to text in the given font. The story is duplicated so Find moves a
        /// copy, and case is matched exactly because upper- and lower-case legacy characters
        /// convert differently.
        /// </summary>
        private static void ReplaceInFont(Range story, string font, string findText, string replaceText)
        {
            OperationProgress.Step();
            try
            {
                object missingObj = Missing.Value;
                Range rng = story.Duplicate;
                Find find = rng.Find;
                find.ClearFormatting();
                find.Replacement.ClearFormatting();
                find.Font.Name = font;
                find.Text = findText;
                find.Replacement.Text = replaceText;
                find.Forward = true;
                find.Wrap = WdFindWrap.wdFindStop;
                find.Format = true;
                find.MatchCase = true;
                find.MatchWildcards = false;
                object all = WdReplace.wdReplaceAll;
                // The eleventh argument is Replace; passing wdReplaceAll makes one call convert
                // every match in the story.
                find.Execute(ref missingObj, ref missingObj, ref missingObj, ref missingObj,
                    ref missingObj, ref missingObj, ref missingObj, ref missingObj, ref missingObj,
                    ref missingObj, ref all, ref missingObj, ref missingObj, ref missingObj, ref missingObj);
                ComReleaser.Release(ref find);
            }
            catch { }
        }

        /// <summary>
        /// Finds each run formatted in the given font, using empty find text with a font-only
        /// format, and upper-cases it. The search then continues after that run.
        /// </summary>
        private static void UpperCaseInFont(Range story, string font)
        {
            try
            {
                object missingObj = Missing.Value;
                Range rng = story.Duplicate;
                Find find = rng.Find;
                find.ClearFormatting();
                find.Font.Name = font;
                find.Text = "";
                find.Format = true;
                find.Forward = true;
                find.Wrap = WdFindWrap.wdFindStop;
                // The guard caps the loop at 10,000 matches, so a find that keeps matching the
                // same run cannot loop for ever.
                int guard = 0;
                while (find.Execute(
                        ref missingObj, ref missingObj, ref missingObj, ref missingObj,
                        ref missingObj, ref missingObj, ref missingObj, ref missingObj, ref missingObj,
                        ref missingObj, ref missingObj, ref missingObj, ref missingObj, ref missingObj, ref missingObj)
                    && guard++ < 10000)
                {
                    rng.Case = WdCharacterCase.wdUpperCase;
                    // The search range is moved to start after the current match and end at the
                    // story end. Reaching the story end stops the loop.
                    int next = rng.End;
                    rng.SetRange(next, story.End);
                    if (next >= story.End)
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rà soát và sửa lỗi dấu thanh (hòa, thỏa, thủy, hủy) theo kiểu dấu mới, sửa các từ có âm đầu qu (quản, Quý).
        /// </summary>
        public static void StandardizeToneMarks(Document doc, Action<int, string> onProgress = null)
        {
            // Changes old-style tone placement (hoà, thuỷ) to the new style (hòa, thủy) and fixes
            // misplaced marks in closed syllables and qu- words, as one undo step. Only the main
            // text is changed; headers, footers and text boxes are not.
            if (doc == null) return;
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chuẩn Hóa Dấu Thanh"))
            {
            Range rng = doc.Content;

            // Nhóm 1: Các vần mở oa, oe chuẩn hóa sang dấu thanh ở chữ cái thứ 2 (hoà, thỏa, xòe)
            if (onProgress != null) onProgress(89, "Đang chuẩn hóa dấu thanh vần oa, oe (hòa, thỏa, xòe)...");
            // Pairs of old form and new form, each usually in lower, title and upper case. They
            // run with case and whole-word matching, so the row "hoà" does not touch "hoàn" and
            // the bare "oà" rows change only standalone words.
            var oaOe = new[,]
            {
                { "hoà","hòa" },{ "Hoà","Hòa" },{ "HOÀ","HÒA" },
                { "toà","tòa" },{ "Toà","Tòa" },{ "TOÀ","TÒA" },
                { "thoả","thỏa" },{ "Thoả","Thỏa" },{ "THOẢ","THỎA" },
                { "xoá","xóa" },{ "Xoá","Xóa" },{ "XOÁ","XÓA" },
                { "khoá","khóa" },{ "Khoá","Khóa" },{ "KHOÁ","KHÓA" },
                { "hoá","hóa" },{ "Hoá","Hóa" },{ "HOÁ","HÓA" },
                { "toả","tỏa" },{ "Toả","Tỏa" },{ "TOẢ","TỎA" },
                { "doạ","dọa" },{ "Doạ","Dọa" },{ "DOẠ","DỌA" },
                { "toạ","tọa" },{ "Toạ","Tọa" },{ "TOẠ","TỌA" },
                { "hoạ","họa" },{ "Hoạ","Họa" },{ "HOẠ","HỌA" },
                { "loà","lòa" },{ "Loà","Lòa" },{ "LOÀ","LÒA" },
                { "loá","lóa" },{ "Loá","Lóa" },{ "LOÁ","LÓA" },
                { "xoà","xòa" },{ "Xoà","Xòa" },{ "XOÀ","XÒA" },
                { "choã","chõa" },{ "Choã","Chõa" },{ "CHOÃ","CHÕA" },
                { "đoá","đóa" },{ "Đoá","Đóa" },{ "ĐOÁ","ĐÓA" },
                { "soá","sóa" },{ "Soá","Sóa" },{ "SOÁ","SÓA" },
                { "thoa","thoa" },{ "Thoa","Thoa" },
                { "thoá","thóa" },{ "Thoá","Thóa" },
                { "thoạ","thọa" },{ "Thoạ","Thọa" },
                { "chòa","chòa" },{ "Chòa","Chòa" },
                { "hỏa","hỏa" },{ "Hỏa","Hỏa" },
                { "hoè","hòe" },{ "Hoè","Hòe" },{ "HOÈ","HÒE" },
                { "khoẻ","khỏe" },{ "Khoẻ","Khỏe" },{ "KHOẺ","KHỎE" },
                { "loè","lòe" },{ "Loè","Lòe" },{ "LOÈ","LÒE" },
                { "loé","lóe" },{ "Loé","Lóe" },{ "LOÉ","LÓE" },
                { "xoè","xòe" },{ "Xoè","Xòe" },{ "XOÈ","XÒE" },
                { "xoé","xóe" },{ "Xoé","Xóe" },{ "XOÉ","XÓE" },
                { "chòe","chòe" },{ "Chòe","Chòe" },{ "CHÒE","CHÒE" },
                { "chóe","chóe" },{ "Chóe","Chóe" },{ "CHÓE","CHÓE" },
                { "nhòe","nhòe" },{ "Nhòe","Nhòe" },{ "NHÒE","NHÒE" },
                { "tóe","tóe" },{ "Tóe","Tóe" },{ "TÓE","TÓE" },
                { "tòe","tòe" },{ "Tòe","Tòe" },{ "TÒE","TÒE" },
                { "oà","òa" },{ "Oà","Òa" },{ "OÀ","ÒA" },
                { "oá","óa" },{ "Oá","Óa" },{ "OÁ","ÓA" },
                { "oả","ỏa" },{ "Oả","Ỏa" },{ "OẢ","ỎA" },
                { "oã","õa" },{ "Oã","Õa" },{ "OÃ","ÕA" },
                { "oạ","ọa" },{ "Oạ","Ọa" },{ "OẠ","ỌA" },
                { "oè","òe" },{ "Oè","Òe" },{ "OÈ","ÒE" },
                { "oé","óe" },{ "Oé","Óe" },{ "OÉ","ÓE" },
                { "oẻ","ỏe" },{ "Oẻ","Ỏe" },{ "OẺ","ỎE" },
                { "oẽ","õe" },{ "Oẽ","Õe" },{ "OẼ","ÕE" },
                { "oẹ","ọe" },{ "Oẹ","Ọe" },{ "OẸ","ỌE" }
            };
            // Pairs are applied in table order, one replace-all per row.
            for (int i = 0; i < oaOe.GetLength(0); i++)
                ReplaceText(rng, oaOe[i, 0], oaOe[i, 1], true, true);

            // Nhóm 2: Âm chính uy (thủy, hủy, ủy, tùy)
            if (onProgress != null) onProgress(91, "Đang chuẩn hóa dấu thanh vần uy (thủy, hủy, ủy, tùy)...");
            // Whole-word pairs for the "uy" rhyme, moving the mark from y to u.
            var uy = new[,]
            {
                { "thuỷ","thủy" },{ "Thuỷ","Thủy" },{ "THUỶ","THỦY" },
                { "huỷ","hủy" },{ "Huỷ","Hủy" },{ "HUỶ","HỦY" },
                { "uỷ","ủy" },{ "Uỷ","Ủy" },{ "UỶ","ỦY" },
                { "luỹ","lũy" },{ "Luỹ","Lũy" },{ "LUỸ","LŨY" },
                { "thuỵ","thụy" },{ "Thuỵ","Thụy" },{ "THUỴ","THỤY" },
                { "tuỳ","tùy" },{ "Tuỳ","Tùy" },{ "TUỲ","TÙY" },
                { "tuý","túy" },{ "Tuý","Túy" },{ "TUÝ","TÚY" },
                { "nhuỵ","nhụy" },{ "Nhuỵ","Nhụy" },{ "NHUỴ","NHỤY" },
                { "luỵ","lụy" },{ "Luỵ","Lụy" },{ "LUỴ","LỤY" },
                { "thuỳ","thùy" },{ "Thuỳ","Thùy" },{ "THUỲ","THÙY" }
            };
            for (int i = 0; i < uy.GetLength(0); i++)
                ReplaceText(rng, uy[i, 0], uy[i, 1], true, true);

            // Nhóm 3: Âm vần đóng hòan, toàn, món, đoàn, khoản, loại, với, ngoại, toán, thoát, hoạt...
            if (onProgress != null) onProgress(94, "Đang sửa lỗi dấu thanh âm đệm (hoàn, toàn, đoàn, khoản)...");
            // Closed-syllable fixes match inside words. They run in both directions of conversion
            // because the corrected forms are the same in both styles.
            ApplyClosedSyllableFixes(rng);

            // Nhóm 4: Âm đầu qu (quản, Quý, quả, quãng, quạt, quát, quánh, quê, quỵ, quyết)
            if (onProgress != null) onProgress(96, "Đang sửa triệt để dấu thanh âm đầu qu (quản, Quý, quả)...");
            // The qu- fixes run last, after the tone-placement changes.
            FixCorruptedQuWords(rng);
            }
        }

        /// <summary>
        /// Chuyển kiểu dấu mới sang kiểu dấu cũ (thủy → thuỷ, hòa → hoà, thỏa → thoả...).
        /// </summary>
        public static void ConvertToTraditionalToneMarks(Document doc)
        {
            // Reverses the whole-word tables of StandardizeToneMarks, moving marks back to the
            // last vowel (hòa → hoà, thủy → thuỷ). It then applies the same closed-syllable and
            // qu- fixes.
            if (doc == null) return;
            using (ScreenFreezeScope freeze = new ScreenFreezeScope(doc.Application))
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Dấu Thanh Kiểu Cũ"))
            {
            Range rng = doc.Content;

            var oaOeTraditional = new[,]
            {
                { "hòa","hoà" },{ "Hòa","Hoà" },{ "HÒA","HOÀ" },
                { "tòa","toà" },{ "Tòa","Toà" },{ "TÒA","TOÀ" },
                { "thỏa","thoả" },{ "Thỏa","Thoả" },{ "THỎA","THOẢ" },
                { "xóa","xoá" },{ "Xóa","Xoá" },{ "XÓA","XOÁ" },
                { "khóa","khoá" },{ "Khóa","Khoá" },{ "KHÓA","KHOÁ" },
                { "hóa","hoá" },{ "Hóa","Hoá" },{ "HÓA","HOÁ" },
                { "tỏa","toả" },{ "Tỏa","Toả" },{ "TỎA","TOẢ" },
                { "dọa","doạ" },{ "Dọa","Doạ" },{ "DỌA","DOẠ" },
                { "tọa","toạ" },{ "Tọa","Toạ" },{ "TỌA","TOẠ" },
                { "họa","hoạ" },{ "Họa","Hoạ" },{ "HỌA","HOẠ" },
                { "lòa","loà" },{ "Lòa","Loà" },{ "LÒA","LOÀ" },
                { "lóa","loá" },{ "Lóa","Loá" },{ "LÓA","LOÁ" },
                { "xòa","xoà" },{ "Xòa","Xoà" },{ "XÒA","XOÀ" },
                { "chõa","choã" },{ "Chõa","Choã" },{ "CHÕA","CHOÃ" },
                { "đóa","đoá" },{ "Đóa","Đoá" },{ "ĐÓA","ĐOÁ" },
                { "sóa","soá" },{ "Sóa","Soá" },{ "SÓA","SOÁ" },
                { "thóa","thoá" },{ "Thóa","Thoá" },
                { "thọa","thoạ" },{ "Thọa","Thoạ" },
                { "hòe","hoè" },{ "Hòe","Hoè" },{ "HÒE","HOÈ" },
                { "khỏe","khoẻ" },{ "Khỏe","Khoẻ" },{ "KHỎE","KHOẺ" },
                { "lòe","loè" },{ "Lòe","Loè" },{ "LÒE","LOÈ" },
                { "lóe","loé" },{ "Lóe","Loé" },{ "LÓE","LOÉ" },
                { "xòe","xoè" },{ "Xòe","Xoè" },{ "XÒE","XOÈ" },
                { "xóe","xoé" },{ "Xóe","Xoé" },{ "XÓE","XOÉ" },
                { "chòe","chòe" },{ "Chòe","Chòe" },{ "CHÒE","CHÒE" },
                { "chóe","chóe" },{ "Chóe","Chóe" },{ "CHÓE","CHÓE" },
                { "nhòe","nhòe" },{ "Nhòe","Nhòe" },{ "NHÒE","NHÒE" },
                { "tóe","tóe" },{ "Tóe","Tóe" },{ "TÓE","TÓE" },
                { "tòe","tòe" },{ "Tòe","Tòe" },{ "TÒE","TÒE" },
                { "òa","oà" },{ "Òa","Oà" },{ "ÒA","OÀ" },
                { "óa","oá" },{ "Óa","Oá" },{ "ÓA","OÁ" },
                { "ỏa","oả" },{ "Ỏa","Oả" },{ "ỎA","OẢ" },
                { "õa","oã" },{ "Õa","Oã" },{ "ÕA","OÃ" },
                { "ọa","oạ" },{ "Ọa","Oạ" },{ "ỌA","OẠ" },
                { "òe","oè" },{ "Òe","Oè" },{ "ÒE","OÈ" },
                { "óe","oé" },{ "Óe","Oé" },{ "ÓE","OÉ" },
                { "ỏe","oẻ" },{ "Ỏe","Oẻ" },{ "ỎE","OẺ" },
                { "õe","oẽ" },{ "Õe","Oẽ" },{ "ÕE","OẼ" },
                { "ọe","oẹ" },{ "Ọe","Oẹ" },{ "ỌE","OẸ" }
            };
            for (int i = 0; i < oaOeTraditional.GetLength(0); i++)
                ReplaceText(rng, oaOeTraditional[i, 0], oaOeTraditional[i, 1], true, true);

            var uyTraditional = new[,]
            {
                { "thủy","thuỷ" },{ "Thủy","Thuỷ" },{ "THỦY","THUỶ" },
                { "hủy","huỷ" },{ "Hủy","Huỷ" },{ "HỦY","HUỶ" },
                { "ủy","uỷ" },{ "Ủy","Uỷ" },{ "ỦY","UỶ" },
                { "lũy","luỹ" },{ "Lũy","Luỹ" },{ "LŨY","LUỸ" },
                { "thụy","thuỵ" },{ "Thụy","Thuỵ" },{ "THỤY","THUỴ" },
                { "tùy","tuỳ" },{ "Tùy","Tuỳ" },{ "TÙY","TUỲ" },
                { "túy","tuý" },{ "Túy","Tuý" },{ "TÚY","TUÝ" },
                { "nhụy","nhuỵ" },{ "Nhụy","Nhuỵ" },{ "NHỤY","NHUỴ" },
                { "lụy","luỵ" },{ "Lụy","Luỵ" },{ "LỤY","LUỴ" },
                { "thùy","thuỳ" },{ "Thùy","Thuỳ" },{ "THÙY","THUỲ" }
            };
            for (int i = 0; i < uyTraditional.GetLength(0); i++)
                ReplaceText(rng, uyTraditional[i, 0], uyTraditional[i, 1], true, true);

            // Both fix tables produce forms that are identical in the old and new styles, so they
            // are safe to apply after a conversion to the old style.
            ApplyClosedSyllableFixes(rng);
            FixCorruptedQuWords(rng);
            } // end undo/freeze scope
        }

        /// <summary>
        /// Moves tone marks from the first vowel to the main vowel in closed syllables (hòan →
        /// hoàn, khỏang → khoảng). Matching is case-sensitive but not whole-word, so the rows also
        /// fix longer words that contain them.
        /// </summary>
        private static void ApplyClosedSyllableFixes(Range rng)
        {
            var fixes = new[,]
            {
                { "hòan","hoàn" },{ "Hòan","Hoàn" },{ "HÒAN","HOÀN" },
                { "tòan","toàn" },{ "Tòan","Toàn" },{ "TÒAN","TOÀN" },
                { "đòan","đoàn" },{ "Đòan","Đoàn" },{ "ĐÒAN","ĐOÀN" },
                { "khỏan","khoản" },{ "Khỏan","Khoản" },{ "KHỎAN","KHOẢN" },
                { "lọai","loại" },{ "Lọai","Loại" },{ "LỌAI","LOẠI" },
                { "ngọai","ngoại" },{ "Ngọai","Ngoại" },{ "NGỌAI","NGOẠI" },
                { "tóan","toán" },{ "Tóan","Toán" },{ "TÓAN","TOÁN" },
                { "thóat","thoát" },{ "Thóat","Thoát" },{ "THÓAT","THOÁT" },
                { "họat","hoạt" },{ "Họat","Hoạt" },{ "HỌAT","HOẠT" },
                { "thọai","thoại" },{ "Thọai","Thoại" },{ "THỌAI","THOẠI" },
                { "lọat","loạt" },{ "Lọat","Loạt" },{ "LỌAT","LOẠT" },
                { "đọan","đoạn" },{ "Đọan","Đoạn" },{ "ĐỌAN","ĐOẠN" },
                { "khóan","khoán" },{ "Khóan","Khoán" },{ "KHÓAN","KHOÁN" },
                { "xòai","xoài" },{ "Xòai","Xoài" },{ "XÒAI","XOÀI" },
                { "khóai","khoái" },{ "Khóai","Khoái" },{ "KHÓAI","KHOÁI" },
                { "hóan","hoán" },{ "Hóan","Hoán" },{ "HÓAN","HOÁN" },
                { "hóang","hoáng" },{ "Hóang","Hoáng" },
                { "khóang","khoáng" },{ "Khóang","Khoáng" },
                { "thóang","thoáng" },{ "Thóang","Thoáng" },
                { "khỏang","khoảng" },{ "Khỏang","Khoảng" },
                { "hỏang","hoảng" },{ "Hỏang","Hoảng" },
                { "túyp","tuýp" },{ "Túyp","Tuýp" },
                { "súyt","suýt" },{ "Súyt","Suýt" }
            };
            // The fourth argument (whole word) keeps its default of false here.
            for (int i = 0; i < fixes.GetLength(0); i++)
                ReplaceText(rng, fixes[i, 0], fixes[i, 1], true);
        }

        /// <summary>
        /// Moves the tone mark off the u of qu- words (qủan → quản, Qúy → Quý). Matching is
        /// case-sensitive and works inside words.
        /// </summary>
        private static void FixCorruptedQuWords(Range rng)
        {
            // Because matching works inside words, an earlier row can already fix a later row's
            // word. For example "qủan" turns "qủang" into "quảng" before the "qủang" row runs, and
            // both rows give the same result.
            var fixes = new[,]
            {
                { "qủan","quản" },{ "Qủan","Quản" },{ "QỦAN","QUẢN" },
                { "Qúy","Quý" },{ "qúy","quý" },{ "QÚY","QUÝ" },
                { "Qùy","Quỳ" },{ "qùy","quỳ" },{ "QÙY","QUỲ" },
                { "Qủy","Quỷ" },{ "qủy","quỷ" },{ "QỦY","QUỶ" },
                { "Qũy","Quỹ" },{ "qũy","quỹ" },{ "QŨY","QUỸ" },
                { "Qụy","Quỵ" },{ "qụy","quỵ" },{ "QỤY","QUỴ" },
                { "qủa","quả" },{ "Qủa","Quả" },{ "QỦA","QUẢ" },
                { "qúan","quán" },{ "Qúan","Quán" },{ "QÚAN","QUÁN" },
                { "qùa","quà" },{ "Qùa","Quà" },{ "QÙA","QUÀ" },
                { "qúa","quá" },{ "Qúa","Quá" },{ "QÚA","QUÁ" },
                { "qũa","quã" },{ "Qũa","Quã" },{ "QŨA","QUÃ" },
                { "qụa","quạ" },{ "Qụa","Quạ" },{ "QỤA","QUẠ" },
                { "qủang","quảng" },{ "Qủang","Quảng" },{ "QỦANG","QUẢNG" },
                { "qúang","quáng" },{ "Qúang","Quáng" },{ "QÚANG","QUÁNG" },
                { "qùang","quàng" },{ "Qùang","Quàng" },{ "QÙANG","QUÀNG" },
                { "qũang","quãng" },{ "Qũang","Quãng" },{ "QŨANG","QUÃNG" },
                { "qụang","quạng" },{ "Qụang","Quạng" },{ "QỤANG","QUẠNG" },
                { "qúat","quát" },{ "Qúat","Quát" },{ "QÚAT","QUÁT" },
                { "qụat","quạt" },{ "Qụat","Quạt" },{ "QỤAT","QUẠT" },
                { "qúanh","quánh" },{ "Qúanh","Quánh" },
                { "qùanh","quành" },{ "Qùanh","Quành" },
                { "qủanh","quảnh" },{ "Qủanh","Quảnh" },
                { "qụanh","quạnh" },{ "Qụanh","Quạnh" },
                { "qúam","quám" },{ "qủam","quảm" },
                { "qúap","quáp" },{ "qụap","quạp" },
                { "qúe","qué" },{ "Qúe","Qué" },{ "qùe","què" },{ "Qùe","Què" },
                { "qủe","quẻ" },{ "Qủe","Quẻ" },{ "qụe","quẹ" },{ "Qụe","Quẹ" }
            };
            for (int i = 0; i < fixes.GetLength(0); i++)
                ReplaceText(rng, fixes[i, 0], fixes[i, 1], true);
        }

        /// <summary>
        /// Maps each precomposed accented Vietnamese letter to its plain base letter, keeping case.
        /// Row i of arr maps to arr[0][i - 1]. Example: "ế" is in row 3 and becomes arr[0][2],
        /// which is 'e'. Letters written with separate combining marks are not in the table and
        /// keep their marks.
        /// </summary>
        private static string RemoveVietnameseDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string[] arr = new string[]
            {
                "aAeEoOuUiIdDyY",
                "áàạảãâấầậẩẫăắằặẳẵ",
                "ÁÀẠẢÃÂẤẦẬẨẪĂẮẰẶẲẴ",
                "éèẹẻẽêếềệểễ",
                "ÉÈẸẺẼÊẾỀỆỂỄ",
                "óòọỏõôốồộổỗơớờợởỡ",
                "ÓÒỌỎÕÔỐỒỘỔỖƠỚỜỢỞỠ",
                "úùụủũưứừựửữ",
                "ÚÙỤỦŨƯỨỪỰỬỮ",
                "íìịỉĩ",
                "ÍÌỊỈĨ",
                "đ",
                "Đ",
                "ýỳỵỷỹ",
                "ÝỲỴỶỸ"
            };
            // Row 0 holds the base letters, so the loop starts at 1. Each row needs a base letter
            // at the matching position in row 0.
            for (int i = 1; i < arr.Length; i++)
            {
                for (int j = 0; j < arr[i].Length; j++)
                {
                    text = text.Replace(arr[i][j], arr[0][i - 1]);
                }
            }
            return text;
        }

        /// <summary>
        /// Chèn dấu chỉ độ mật, độ khẩn dạng khung chữ.
        /// </summary>
        public static void InsertCalloutBox(Application app, string text, bool isRed,
            float widthMm = 36f, float heightMm = 8.5f, float fontSize = 13f, bool frame = true)
        {
            // Draws a bordered, white-filled text box with bold centred text, as one undo step. It
            // is anchored after the existing heading table when there is one, otherwise at the
            // selection.
            if (app == null || app.Documents.Count == 0) return;
            Selection sel = app.Selection;
            if (sel == null) return;

            using (var undo = new SafeUndoScope(app, "V-Format Chèn Dấu Chỉ Độ Mật/Khẩn"))
            {
            try
            {
                float posX = 0f; float posY = 0f;
                try
                {
                    // The box is placed at the cursor's position on the page. If the position
                    // cannot be read or is not positive, 30 mm from the left and 25 mm from the
                    // top are used instead.
                    posX = (float)Convert.ToSingle(sel.get_Information(WdInformation.wdHorizontalPositionRelativeToPage));
                    posY = (float)Convert.ToSingle(sel.get_Information(WdInformation.wdVerticalPositionRelativeToPage));
                }
                catch { }
                if (posX <= 0f) posX = UnitConverter.MmToPt(30.0f);
                if (posY <= 0f) posY = UnitConverter.MmToPt(25.0f);

                Document doc = app.ActiveDocument;
                // A heading table counts only when it ends before the document's end, so there is
                // a place after it to anchor the box.
                Table headerTable = HeaderRebuilder.FindExistingHeaderTable(doc);
                bool hasHeaderBanner = headerTable != null && headerTable.Range.End < doc.Content.End;
                object anchor = hasHeaderBanner
                    ? (object)doc.Range(headerTable.Range.End, headerTable.Range.End)
                    : sel.Range;
                Shape shp = doc.Shapes.AddShape(1, posX, posY, UnitConverter.MmToPt(widthMm), UnitConverter.MmToPt(heightMm), ref anchor);
                // Top-and-bottom wrapping keeps body text from flowing beside the box.
                shp.WrapFormat.Type = WdWrapType.wdWrapTopBottom;
                // When anchored after the heading table, the position is reset to 10 mm from the
                // left margin and 4 pt below the anchor paragraph, instead of the cursor position.
                if (hasHeaderBanner)
                {
                    // Không nằm trong bảng nghi thức: neo vào lề, đặt dưới khối đầu văn bản.
                    shp.RelativeHorizontalPosition = WdRelativeHorizontalPosition.wdRelativeHorizontalPositionMargin;
                    shp.RelativeVerticalPosition = WdRelativeVerticalPosition.wdRelativeVerticalPositionParagraph;
                    shp.Left = UnitConverter.MmToPt(10f);
                    shp.Top = 4.0f;
                }
                shp.Fill.Solid();
                // RGB values pack red in the low byte: 16777215 is white, 255 is red and 0 is
                // black.
                shp.Fill.ForeColor.RGB = 16777215;
                shp.Line.ForeColor.RGB = isRed ? 255 : 0;
                shp.Line.Weight = 1.0f;

                TextFrame tframe = shp.TextFrame;
                tframe.MarginTop = 0f; tframe.MarginBottom = 0f; tframe.MarginLeft = 0f; tframe.MarginRight = 0f;
                Range trange = tframe.TextRange;
                trange.Text = text;
                trange.Font.Name = "Times New Roman";
                trange.Font.Size = fontSize;
                trange.Font.Bold = 1;
                // The box is widened to the measured text width plus 12 pt when it is too narrow.
                // It is never made narrower than the requested width.
                float neededWidth = UnderlineFormatter.MeasureTextWidthPt(text, trange.Font) + 12.0f;
                if (shp.Width < neededWidth)
                    shp.Width = neededWidth;
                // Without a frame, the border stays but is made fully transparent.
                if (!frame)
                    shp.Line.Transparency = 1.0f;
                trange.Font.Color = isRed ? WdColor.wdColorRed : WdColor.wdColorBlack;
                trange.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                trange.ParagraphFormat.SpaceBefore = 0f;
                trange.ParagraphFormat.SpaceAfter = 0f;
                trange.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                // The new box is left selected. Any error while building it is swallowed, but the
                // undo scope still closes.
                shp.Select();
            }
            catch { }
            }
        }

        /// <summary>
        /// Chèn tên loại văn bản và trích yếu nội dung tại vị trí con trỏ.
        /// </summary>
        public static void InsertDocTitle(Selection sel, string title, string subject)
        {
            // Writes the document type title and an optional subject line over the selection, as
            // one undo step.
            if (sel == null) return;
            using (var undo = new SafeUndoScope(sel.Application, "V-Format Chèn Tên Loại Văn Bản"))
            {
            Range rng = sel.Range;
            // The title becomes paragraph 1. The subject, when given, becomes paragraph 2, and
            // only then is it formatted below.
            rng.Text = title + "\r\n" + (string.IsNullOrEmpty(subject) ? "" : subject + "\r\n");
            Paragraph p1 = rng.Paragraphs[1];
            p1.Range.Font.Name = "Times New Roman";
            p1.Range.Font.Size = 14;
            p1.Range.Font.Bold = 1;
            p1.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            p1.Range.ParagraphFormat.SpaceBefore = 6;
            p1.Range.ParagraphFormat.SpaceAfter = 3;

            // The second paragraph is formatted only when a subject was given and Word produced at
            // least two paragraphs.
            if (!string.IsNullOrEmpty(subject) && rng.Paragraphs.Count >= 2)
            {
                Paragraph p2 = rng.Paragraphs[2];
                p2.Range.Font.Name = "Times New Roman";
                p2.Range.Font.Size = 13;
                p2.Range.Font.Bold = 1;
                p2.Range.Font.Italic = 1;
                p2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                p2.Range.ParagraphFormat.SpaceBefore = 0;
                p2.Range.ParagraphFormat.SpaceAfter = 6;
            }
            Range outRng = rng;
            outRng.Collapse(WdCollapseDirection.wdCollapseEnd);
            } // end undo scope
        }

        /// <summary>
        /// Chèn Khối Chữ ký và Nơi nhận độc lập theo mẫu bảng.
        /// </summary>
        public static void InsertCustomSignature(Selection sel, string noiNhanText, string signerTitle, string signerName)
        {
            // Inserts a borderless one-row, two-column table at the selection: recipients on the
            // left (75 mm), signer title and name on the right (95 mm), 170 mm in all.
            if (sel == null) return;
            using (var undo = new SafeUndoScope(sel.Application, "V-Format Chèn Khung Chữ Ký & Nơi Nhận"))
            {
            Range rng = sel.Range;
            Table tbl = rng.Tables.Add(rng, 1, 2, Missing.Value, Missing.Value);
            tbl.Borders.Enable = 0;
            tbl.Columns[1].Width = UnitConverter.MmToPt(75.0f);
            tbl.Columns[2].Width = UnitConverter.MmToPt(95.0f);

            Cell leftCell = tbl.Cell(1, 1);
            // The "Nơi nhận:" heading is paragraph 1 and is made bold italic 12 pt. The recipient
            // lines below keep 11 pt.
            leftCell.Range.Text = "Nơi nhận:\r\n" + noiNhanText;
            leftCell.Range.Font.Name = "Times New Roman";
            leftCell.Range.Font.Size = 11;
            leftCell.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
            leftCell.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
            if (leftCell.Range.Paragraphs.Count > 0)
            {
                Paragraph p = leftCell.Range.Paragraphs[1];
                p.Range.Font.Bold = 1;
                p.Range.Font.Italic = 1;
                p.Range.Font.Size = 12;
            }

            Cell rightCell = tbl.Cell(1, 2);
            // Three empty paragraphs between the title and the name leave room for a handwritten
            // signature.
            rightCell.Range.Text = signerTitle + "\r\n\r\n\r\n\r\n" + signerName;
            rightCell.Range.Font.Name = "Times New Roman";
            rightCell.Range.Font.Size = 13;
            rightCell.Range.Font.Bold = 1;
            rightCell.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            rightCell.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Range outRng = tbl.Range;
            outRng.Collapse(WdCollapseDirection.wdCollapseEnd);
            // A paragraph is added after the table so typing can continue below it.
            tbl.Range.InsertParagraphAfter();
            } // end undo scope
        }

        /// <summary>
        /// Chèn Khối Đầu Văn Bản Cơ Quan Nhà nước (Quốc hiệu, Tiêu ngữ) hoặc văn bản của Đảng (ĐẢNG CỘNG SẢN VIỆT NAM).
        /// </summary>
        public static void InsertCustomHeader(Selection sel, string upperOrgan, string lowerOrgan, string docNum, string locationDate, bool isParty, bool isMilitary)
        {
            // Inserts a borderless 2 × 2 table: issuing body and number on the left; the national
            // or Party heading and place/date on the right. Column widths are 80/90 mm for Party
            // documents and 65/105 mm otherwise, 170 mm either way.
            if (sel == null) return;
            using (var undo = new SafeUndoScope(sel.Application, "V-Format Chèn Khung Tiêu Đề Cơ Quan"))
            {
            Range rng = sel.Range;
            Table tbl = rng.Tables.Add(rng, 2, 2, Missing.Value, Missing.Value);
            tbl.Borders.Enable = 0;

            tbl.Columns[1].Width = UnitConverter.MmToPt(isParty ? 80.0f : 65.0f);
            tbl.Columns[2].Width = UnitConverter.MmToPt(isParty ? 90.0f : 105.0f);

            Cell c11 = tbl.Cell(1, 1);
            // The upper body, when given, is its own paragraph and is not bold; the lower body
            // stays bold.
            c11.Range.Text = (string.IsNullOrEmpty(upperOrgan) ? "" : upperOrgan + "\r\n") + lowerOrgan;
            c11.Range.Font.Name = "Times New Roman";
            c11.Range.Font.Size = 12;
            c11.Range.Font.Bold = 1;
            if (!string.IsNullOrEmpty(upperOrgan)) c11.Range.Paragraphs[1].Range.Font.Bold = 0;
            c11.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            c11.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Cell c21 = tbl.Cell(2, 1);
            // Placeholder numbers differ between Party and state documents when no number is
            // given.
            c21.Range.Text = string.IsNullOrEmpty(docNum) ? (isParty ? "Số     -..." : "Số: ... / ...") : docNum;
            c21.Range.Font.Name = "Times New Roman";
            c21.Range.Font.Size = isParty ? 14 : 13;
            c21.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            c21.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Cell c12 = tbl.Cell(1, 2);
            // Party documents get a single bold 14 pt heading line. State documents get the
            // two-line national heading, 12 pt and 13 pt, both bold.
            if (isParty)
            {
                c12.Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
                c12.Range.Font.Name = "Times New Roman";
                c12.Range.Font.Size = 14;
                c12.Range.Font.Bold = 1;
            }
            else
            {
                c12.Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc";
                c12.Range.Font.Name = "Times New Roman";
                if (c12.Range.Paragraphs.Count > 0) { c12.Range.Paragraphs[1].Range.Font.Size = 12; c12.Range.Paragraphs[1].Range.Font.Bold = 1; }
                if (c12.Range.Paragraphs.Count > 1) { c12.Range.Paragraphs[2].Range.Font.Size = 13; c12.Range.Paragraphs[2].Range.Font.Bold = 1; }
            }
            c12.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            c12.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Cell c22 = tbl.Cell(2, 2);
            // A dotted place-and-date placeholder is used when none is given.
            c22.Range.Text = string.IsNullOrEmpty(locationDate) ? "..., ngày ... tháng ... năm 20..." : locationDate;
            c22.Range.Font.Name = "Times New Roman";
            c22.Range.Font.Size = 13;
            c22.Range.Font.Italic = 1;
            c22.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            c22.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Range outRng = tbl.Range;
            outRng.Collapse(WdCollapseDirection.wdCollapseEnd);
            tbl.Range.InsertParagraphAfter();
            } // end undo scope
        }

        /// <summary>
        /// Chèn Khối đầu Văn bản của Đoàn theo HD 29: tên cơ quan cấp trên (không đậm) và đơn vị ban hành
        /// (đậm), cùng Times New Roman 14, in hoa, "***" ở dòng cuối; số/ký hiệu và địa danh ngày tháng;
        /// tiêu đề "ĐOÀN TNCS HỒ CHÍ MINH" in hoa, đậm, gạch chân, Times New Roman 15.
        /// </summary>
        /// <param name="upperOrgan">Tên cơ quan cấp trên (vd. TRUNG ƯƠNG ĐOÀN, HỘI LHTN VIỆT NAM); có thể để trống.</param>
        /// <param name="lowerOrgan">Tên đơn vị ban hành, bắt đầu bằng BCH (vd. BCH ĐOÀN, BAN THƯỜNG VỤ ĐOÀN).</param>
        public static void InsertYouthUnionHeader(Selection sel, string upperOrgan, string lowerOrgan, string docNum, string locationDate)
        {
            if (sel == null) return;
            using (var undo = new SafeUndoScope(sel.Application, "V-Format Chèn Khối Đầu Văn Bản Đoàn"))
            {
            Range rng = sel.Range;
            Table tbl = rng.Tables.Add(rng, 2, 2, Missing.Value, Missing.Value);
            tbl.Borders.Enable = 0;

            // The usable text width is page width minus left and right margins. Unreadable values,
            // or values outside 120–200 mm, are replaced by 160 mm.
            float textWidth = 0f;
            try
            {
                textWidth = sel.Document.PageSetup.PageWidth - sel.Document.PageSetup.LeftMargin - sel.Document.PageSetup.RightMargin;
            }
            catch { }
            if (textWidth < UnitConverter.MmToPt(120.0f) || textWidth > UnitConverter.MmToPt(200.0f))
                textWidth = UnitConverter.MmToPt(160.0f);
            // The right column is fixed at 78 mm and the left column takes the rest. Example: an
            // A4 page with 30/15 mm margins gives 165 mm, so the left column is 87 mm.
            float rightWidth = UnitConverter.MmToPt(78.0f);
            tbl.Columns[1].Width = textWidth - rightWidth;
            tbl.Columns[2].Width = rightWidth;

            Cell organCell = tbl.Cell(1, 1);
            bool hasUpperOrgan = !string.IsNullOrEmpty(upperOrgan);
            string issuer = string.IsNullOrEmpty(lowerOrgan) ? "BCH ĐOÀN..." : lowerOrgan;
            // Both names are upper-cased and the issuer's line breaks are normalized to paragraph
            // marks, so each name line is its own paragraph. "***" is always added as the last
            // paragraph.
            organCell.Range.Text = (hasUpperOrgan ? upperOrgan.ToUpperInvariant() + "\r" : "")
                + issuer.Replace("\r\n", "\r").Replace("\n", "\r").ToUpperInvariant() + "\r***";
            organCell.Range.Font.Name = "Times New Roman";
            organCell.Range.Font.Size = 14;
            // The whole cell is made bold first. Then the upper-body paragraph (when present) and
            // the "***" paragraph are made not bold, so only the issuing body stays bold.
            organCell.Range.Font.Bold = -1;
            organCell.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            organCell.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
            organCell.Range.ParagraphFormat.SpaceBefore = 0;
            organCell.Range.ParagraphFormat.SpaceAfter = 0;
            if (hasUpperOrgan && organCell.Range.Paragraphs.Count > 0)
                organCell.Range.Paragraphs[1].Range.Font.Bold = 0;
            int lastParagraph = organCell.Range.Paragraphs.Count;
            if (lastParagraph > 0)
                organCell.Range.Paragraphs[lastParagraph].Range.Font.Bold = 0;

            Cell numberCell = tbl.Cell(2, 1);
            // A dashed placeholder number is used when none is given.
            numberCell.Range.Text = string.IsNullOrEmpty(docNum) ? "Số:     -.../..." : docNum;
            numberCell.Range.Font.Name = "Times New Roman";
            numberCell.Range.Font.Size = 14;
            numberCell.Range.Font.Bold = 0;
            numberCell.Range.Font.Italic = 0;
            numberCell.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            numberCell.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Cell titleCell = tbl.Cell(1, 2);
            titleCell.Range.Text = "ĐOÀN TNCS HỒ CHÍ MINH";
            titleCell.Range.Font.Name = "Times New Roman";
            titleCell.Range.Font.Size = 15;
            titleCell.Range.Font.Bold = -1;
            titleCell.Range.Font.Italic = 0;
            // The heading is underlined, while the date cell below explicitly has no underline.
            titleCell.Range.Font.Underline = WdUnderline.wdUnderlineSingle;
            titleCell.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            titleCell.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Cell dateCell = tbl.Cell(2, 2);
            dateCell.Range.Text = string.IsNullOrEmpty(locationDate) ? "..., ngày ... tháng ... năm 20..." : locationDate;
            dateCell.Range.Font.Name = "Times New Roman";
            dateCell.Range.Font.Size = 13;
            dateCell.Range.Font.Bold = 0;
            dateCell.Range.Font.Italic = -1;
            dateCell.Range.Font.Underline = WdUnderline.wdUnderlineNone;
            dateCell.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            dateCell.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

            Range outRng = tbl.Range;
            outRng.Collapse(WdCollapseDirection.wdCollapseEnd);
            tbl.Range.InsertParagraphAfter();
            } // end undo scope
        }

        /// <summary>
        /// Chèn Khối Đầu Đơn từ cá nhân (Quốc hiệu, Tiêu ngữ in đậm có đường kẻ dưới "Độc lập - Tự do - Hạnh phúc").
        /// </summary>
        public static void InsertPersonalMottoHeader(Selection sel, string locationDate = null)
        {
            // Writes the national heading and motto (and optionally place and date) over the
            // selection, as one undo step. It then asks UnderlineFormatter to add a line under the
            // motto.
            if (sel == null) return;
            using (var undo = new SafeUndoScope(sel.Application, "V-Format Chèn Tiêu Ngữ Đơn Từ Cá Nhân"))
            {
            Range rng = sel.Range;
            string text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc\r\n";
            if (!string.IsNullOrEmpty(locationDate)) text += locationDate + "\r\n";
            rng.Text = text;

            Paragraph p1 = rng.Paragraphs[1];
            p1.Range.Font.Name = "Times New Roman";
            p1.Range.Font.Size = 12;
            p1.Range.Font.Bold = 1;
            p1.Range.Font.Underline = WdUnderline.wdUnderlineNone;
            p1.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            p1.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
            p1.Range.ParagraphFormat.SpaceBefore = 0;
            p1.Range.ParagraphFormat.SpaceAfter = 0;

            Paragraph p2 = rng.Paragraphs[2];
            p2.Range.Font.Name = "Times New Roman";
            p2.Range.Font.Size = 13;
            p2.Range.Font.Bold = 1;
            p2.Range.Font.Underline = WdUnderline.wdUnderlineNone;
            p2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            p2.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
            p2.Range.ParagraphFormat.SpaceBefore = 0;
            p2.Range.ParagraphFormat.SpaceAfter = 6;
            // The motto paragraph object is passed on after it has been formatted.
            UnderlineFormatter.EnsurePersonalMottoShapeLine(sel.Document, p2);

            if (!string.IsNullOrEmpty(locationDate) && rng.Paragraphs.Count >= 3)
            {
                Paragraph p3 = rng.Paragraphs[3];
                p3.Range.Font.Name = "Times New Roman";
                p3.Range.Font.Size = 13;
                p3.Range.Font.Italic = 1;
                p3.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                // The place-and-date line is right-aligned and italic, unlike the centred headings
                // above it.
                p3.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphRight;
                p3.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                p3.Range.ParagraphFormat.SpaceBefore = 0;
                p3.Range.ParagraphFormat.SpaceAfter = 6;
            }

            Range outRng = rng;
            outRng.Collapse(WdCollapseDirection.wdCollapseEnd);
            } // end undo scope
        }

        /// <summary>
        /// Chèn khối Thông tin chân trang của cơ quan (Địa chỉ, Điện thoại, Fax, Email) vào chân trang trang 1 tài liệu.
        /// </summary>
        public static void InsertFooterAgencyInfo(Document doc, Selection sel = null, string customInfo = null)
        {
            // Puts agency contact text into the first-page footer of section 1, with a thin line
            // above it, as one undo step. It falls back to inserting at the selection only when
            // that path fails or there are no sections.
            if (doc == null) return;
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chèn Thông Tin Chân Trang Cơ Quan"))
            {
            string info = customInfo;
            if (string.IsNullOrEmpty(info))
            {
                info = "Địa chỉ: ...; Điện thoại: ...; Fax: ...; Email: ...; Website: ...";
            }

            try
            {
                // Turning on a separate first-page footer limits the text to page 1; later pages
                // keep their primary footer.
                if (doc.Sections.Count > 0)
                {
                    Section sec = doc.Sections[1];
                    sec.PageSetup.DifferentFirstPageHeaderFooter = -1; // Apply only on page 1

                    HeaderFooter footer = sec.Footers[WdHeaderFooterIndex.wdHeaderFooterFirstPage];
                    Range range = footer.Range;
                    range.Text = info;
                    range.Font.Name = "Times New Roman";
                    range.Font.Size = 11;
                    range.Font.Bold = 0;
                    range.Font.Italic = 0;
                    range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                    range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                    range.ParagraphFormat.SpaceBefore = 4;
                    range.ParagraphFormat.SpaceAfter = 0;

                    // Draw a line on top border of footer
                    try
                    {
                        Border topBorder = range.ParagraphFormat.Borders[WdBorderType.wdBorderTop];
                        topBorder.LineStyle = WdLineStyle.wdLineStyleSingle;
                        topBorder.LineWidth = WdLineWidth.wdLineWidth050pt;
                        topBorder.Color = WdColor.wdColorAutomatic;
                    }
                    catch { }
                    // Returning here still disposes the undo scope, and it skips the selection
                    // fallback below.
                    return;
                }
            }
            catch { }

            // Reached only after the footer path threw or found no section. Without a selection
            // nothing is inserted.
            if (sel != null)
            {
                Range range = sel.Range;
                range.Text = info + "\r\n";
                range.Font.Name = "Times New Roman";
                range.Font.Size = 11;
                range.Font.Bold = 0;
                range.Font.Italic = 0;
                range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                range.ParagraphFormat.SpaceBefore = 4;
                range.ParagraphFormat.SpaceAfter = 0;

                try
                {
                    Border topBorder = range.ParagraphFormat.Borders[WdBorderType.wdBorderTop];
                    topBorder.LineStyle = WdLineStyle.wdLineStyleSingle;
                    topBorder.LineWidth = WdLineWidth.wdLineWidth050pt;
                    topBorder.Color = WdColor.wdColorAutomatic;
                }
                catch { }
            }
            } // end undo scope
        }

        /// <summary>
        /// Mở biểu mẫu mà không khóa tệp biểu mẫu gốc.
        /// DOTX: tạo tài liệu mới từ mẫu. DOCX: mở một bản sao trong thư mục làm việc của người dùng.
        /// </summary>
        internal static bool OpenTemplateFile(
            string path,
            Action<string> createFromTemplate,
            Action<string> openDocumentCopy,
            out string errorMessage)
        {
            // Opens a template through the caller's callbacks. .dotx and .dot create a new
            // document from the file; .docx and .doc open a fresh copy so the original is never
            // locked. Returns false and sets errorMessage for any failure.
            errorMessage = null;
            string workingCopy = null;
            try
            {
                if (!System.IO.File.Exists(path))
                    throw new System.IO.FileNotFoundException("Tệp biểu mẫu không tồn tại.", path);

                // The extension is compared in lower case; other extensions throw
                // NotSupportedException and end in the catch block.
                string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                if (extension == ".dotx" || extension == ".dot")
                {
                    createFromTemplate(path);
                }
                else if (extension == ".docx" || extension == ".doc")
                {
                    // The copy goes to a unique new path, so File.Copy never overwrites an
                    // existing file.
                    workingCopy = CreateWorkingCopyPath(path);
                    System.IO.File.Copy(path, workingCopy);
                    // Bản sao là tài liệu mới, luôn có thể lưu; bỏ thuộc tính chỉ đọc của tệp gốc.
                    System.IO.File.SetAttributes(
                        workingCopy,
                        System.IO.File.GetAttributes(workingCopy) & ~System.IO.FileAttributes.ReadOnly);
                    openDocumentCopy(workingCopy);
                }
                else
                {
                    throw new System.NotSupportedException("Định dạng biểu mẫu không được hỗ trợ.");
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Không thể mở biểu mẫu: " + ex.Message;
                // On failure the copy and its folder are removed. Directory.Delete is not
                // recursive, so a folder that still holds other copies throws, the error is
                // swallowed, and the folder is kept.
                if (workingCopy != null)
                {
                    try
                    {
                        System.IO.File.Delete(workingCopy);
                        System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(workingCopy));
                    }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a path for a working copy, in a subfolder of the user's Documents folder when it
        /// can be created, otherwise in a new GUID-named folder under the temp directory.
        /// </summary>
        internal static string CreateWorkingCopyPath(string sourcePath)
        {
            string root = null;
            try
            {
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!string.IsNullOrEmpty(documents))
                {
                    root = System.IO.Path.Combine(documents, "V-Format", "Tài liệu từ biểu mẫu");
                    System.IO.Directory.CreateDirectory(root);
                }
            }
            catch
            {
                // Một số môi trường Documents bị đồng bộ hoặc hạn chế quyền ghi.
                root = null;
            }
            if (root == null)
            {
                root = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "MelleRix",
                    "TemplateCopies",
                    Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(root);
            }

            string baseName = System.IO.Path.GetFileNameWithoutExtension(sourcePath);
            string extension = System.IO.Path.GetExtension(sourcePath);
            // The stamp has minute resolution, so copies made within the same minute get " (2)", "
            // (3)" and so on before the extension.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
            string target = System.IO.Path.Combine(root, baseName + " - " + stamp + extension);
            for (int copy = 2; System.IO.File.Exists(target); copy++)
                target = System.IO.Path.Combine(root, baseName + " - " + stamp + " (" + copy + ")" + extension);
            return target;
        }

        /// <summary>
        /// Mở sao chép tệp biểu mẫu DOTX, DOT, DOCX hoặc DOC trong thư mục templates có cấu trúc chuẩn A4.
        /// </summary>
        public static bool OpenTemplate(Application app, string templateFileName, out string errorMessage)
        {
            // Finds a template by absolute path or by name in a list of folders, then opens it
            // through OpenTemplateFile.
            errorMessage = null;
            if (app == null)
            {
                errorMessage = "Ứng dụng Word chưa sẵn sàng.";
                return false;
            }

            string path = null;
            try
            {
                // An absolute path that exists is used directly and skips the folder search.
                if (!string.IsNullOrEmpty(templateFileName) &&
                    System.IO.Path.IsPathRooted(templateFileName) &&
                    System.IO.File.Exists(templateFileName))
                {
                    path = System.IO.Path.GetFullPath(templateFileName);
                }
            }
            catch { }

            if (string.IsNullOrEmpty(path))
            {
                string assemblyDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string userTemplateDir = System.IO.Path.Combine(CoreConstants.AppDataDirectory, "user_templates");
                // Folders are tried in order and the first existing file wins, so user templates
                // take priority over bundled ones.
                string[] paths =
                {
                    System.IO.Path.Combine(userTemplateDir, templateFileName),
                    System.IO.Path.Combine(assemblyDir, "templates", templateFileName),
                    System.IO.Path.Combine(CoreConstants.ProgramDirectory, "templates", templateFileName),
                    System.IO.Path.Combine(CoreConstants.AppDataDirectory, "templates", templateFileName),
                    System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "templates", templateFileName),
                    System.IO.Path.Combine(assemblyDir, "..", "templates", templateFileName),
                    System.IO.Path.Combine(assemblyDir, "..", "..", "templates", templateFileName),
                    System.IO.Path.Combine(@"d:\Tool\V-Format\templates", templateFileName)
                };

                foreach (string p in paths)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p))
                        {
                            path = System.IO.Path.GetFullPath(p);
                            break;
                        }
                    }
                    catch { }
                }
            }

            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                string templatePath = path;
                // Không đưa COM Document qua closure. Mỗi lần gọi tự mở tham chiếu mới rồi giải phóng.
                Action<string> createFromTemplate = p =>
                {
                    Document doc = app.Documents.Add(p);
                    ComReleaser.Release(ref doc);
                };
                Action<string> openDocumentCopy = p =>
                {
                    Document doc = null;
                    try
                    {
                        // ReadOnly=false, AddToRecentFiles=false, Visible=true.
                        doc = app.Documents.Open(FileName: p, ReadOnly: false, AddToRecentFiles: false, Visible: true);
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        // Word báo lỗi khi tệp đã đang mở; bỏ qua nếu chính bản sao này đã được mở.
                        if (ex.ErrorCode != unchecked((int)0x800A175D) || !IsOpenedDocumentCopy(app, p))
                            throw;
                    }
                    finally { ComReleaser.Release(ref doc); }
                };
                return OpenTemplateFile(templatePath, createFromTemplate, openDocumentCopy, out errorMessage);
            }
            else
            {
                errorMessage = string.Format("Không tìm thấy tệp biểu mẫu '{0}' trong thư mục templates.", templateFileName);
                return false;
            }
        }

        /// <summary>
        /// Reports whether a comment has a reply not written by the audit, meaning any reply whose
        /// text lacks the audit prefix. It returns false when there are no replies or the Replies
        /// property does not exist, and throws when the replies cannot be read.
        /// </summary>
        private static bool HasNonAuditReply(Comment comment)
        {
            Comments replies = null;
            try
            {
                // Phiên bản Word cũ không có Replies; khi đó coi như nhận xét không có trả lời.
                try
                {
                    // Replies is read through late binding, so the call also works against object
                    // models that do not expose the property.
                    replies = comment.GetType().InvokeMember(
                        "Replies",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        comment,
                        null) as Comments;
                }
                catch (TargetInvocationException ex)
                {
                    // These two COM error codes, whether thrown directly or wrapped, are treated
                    // as the property being absent. Any other error is rethrown.
                    System.Runtime.InteropServices.COMException cex = ex.InnerException as System.Runtime.InteropServices.COMException;
                    if (cex != null && (cex.ErrorCode == unchecked((int)0x80020003) || cex.ErrorCode == unchecked((int)0x80020006)))
                        return false;
                    throw;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    if (ex.ErrorCode == unchecked((int)0x80020003) || ex.ErrorCode == unchecked((int)0x80020006))
                        return false;
                    throw;
                }
                catch (MissingMemberException)
                {
                    return false;
                }
                // The exception reaches DeleteDocumentComments' catch block, where it is counted
                // as a failure and the comment is not deleted.
                if (replies == null)
                    throw new InvalidOperationException("Không đọc được phần trả lời; giữ lại nhận xét để tránh mất nội dung.");

                // Replies are checked in order and the first non-audit reply ends the search.
                int count = replies.Count;
                for (int i = 1; i <= count; i++)
                {
                    Comment reply = null;
                    Range rng = null;
                    try
                    {
                        reply = replies[i];
                        rng = reply.Range;
                        string text = rng.Text ?? "";
                        if (!text.StartsWith("[V-FORMAT] ", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    finally
                    {
                        if (rng != null) ComReleaser.Release(ref rng);
                        if (reply != null) ComReleaser.Release(ref reply);
                    }
                }
                return false;
            }
            finally
            {
                if (replies != null) ComReleaser.Release(ref replies);
            }
        }

        /// <summary>
        /// Duyệt từ cuối về đầu vì Word chuyển đổi phạm vi nhận xét sau mỗi lần xóa.
        /// </summary>
        public static int DeleteDocumentComments(Document doc, bool onlyMelleRixAudit, out int failed)
        {
            // Overload that drops the count of comments kept because of replies.
            int keptWithReplies;
            return DeleteDocumentComments(doc, onlyMelleRixAudit, out failed, out keptWithReplies);
        }

        public static int DeleteDocumentComments(Document doc, bool onlyMelleRixAudit, out int failed, out int keptWithReplies)
        {
            failed = 0;
            keptWithReplies = 0;
            // A null document throws; a protected document throws before anything is changed.
            if (doc == null) throw new ArgumentNullException("doc");
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                throw new InvalidOperationException("Tài liệu đang được bảo vệ. Hãy bỏ bảo vệ tài liệu trước khi xóa nhận xét.");

            int deleted = 0;
            Comments comments = null;
            try
            {
                comments = doc.Comments;
                int count = comments.Count;
                // Returns early without opening an undo scope when there are no comments.
                if (count == 0) return 0;
                using (var undo = new SafeUndoScope(doc.Application, "V-Format Xóa Nhận Xét"))
                {
                // The progress total is the full comment count, and each loop step advances it
                // once, whether the comment is deleted or skipped.
                OperationProgress.Expect(count);
                for (int i = count; i >= 1; i--)
                {
                    OperationProgress.Step("Đang xóa nhận xét...");
                    Comment comment = null;
                    Range rng = null;
                    try
                    {
                        comment = comments[i];
                        // In audit-only mode a comment is deleted only if its text starts with the
                        // audit prefix (case-insensitive) and no one else has replied to it.
                        if (onlyMelleRixAudit)
                        {
                            rng = comment.Range;
                            string text = rng.Text ?? "";
                            if (!text.StartsWith("[V-FORMAT] ", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (HasNonAuditReply(comment))
                            {
                                keptWithReplies++;
                                continue;
                            }
                        }
                        // Any exception while reading or deleting counts as one failure, and the
                        // loop goes on with the next comment.
                        comment.Delete();
                        deleted++;
                    }
                    catch
                    {
                        failed++;
                    }
                    finally
                    {
                        if (rng != null) ComReleaser.Release(ref rng);
                        if (comment != null) ComReleaser.Release(ref comment);
                    }
                }
                } // end undo scope
                return deleted;
            }
            finally
            {
                if (comments != null) ComReleaser.Release(ref comments);
            }
        }

        /// <summary>
        /// Rà soát thể thức văn bản theo quy chuẩn đang chọn (khổ giấy, lề, phông chữ, khối đầu, Nơi nhận...), bổ sung kiểm tra riêng HD 29.
        /// </summary>
        public static string AuditDocument(Document doc, RulePackType rulePack)
        {
            // Overload that discards the issue and incomplete counts and loads the personalization
            // from disk.
            int docPassCount;
            int docWarningCount;
            return AuditDocument(doc, rulePack, out docPassCount, out docWarningCount, null);
        }

        public static string AuditDocument(
            Document doc,
            RulePackType rulePack,
            out int issueCount,
            out int incompleteCount,
            MelleRix.Core.Personalization.UserPersonalization personalization = null)
        {
            // issueCount receives the warning total and incompleteCount the number of items that
            // could not be read. A null document counts as one incomplete item.
            issueCount = incompleteCount = 0;
            if (doc == null)
            {
                incompleteCount = 1;
                return "Không có tài liệu nào đang mở.";
            }
            // The rule engine combines the base profile with the given or stored personalization.
            // The active profile for the rule pack then supplies the expected margins, font and
            // component styles.
            RuleEngine engine = new RuleEngine(ND30Rules.CreateProfile(), personalization ?? new JsonProfileRepository(null).LoadPersonalization());
            engine.SetActiveProfile(rulePack);
            MelleRix.Core.Models.ProfileModel profile = engine.ActiveProfile;
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("=== BÁO CÁO RÀ SOÁT THỂ THỨC V-FORMAT ===");
            sb.AppendLine("Quy chuẩn kiểm tra: " + RulePackTraits.GetSourceTitle(rulePack));
            sb.AppendLine("Thời gian rà soát: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            sb.AppendLine("--------------------------------------------------");
            int passCount = 0, warningCount = 0, commentsAdded = 0,
                commentFailures = 0, unreadable = 0, checkedSections = 0, bodyParagraphs = 0;
            sb.AppendLine("Đối chiếu lề và kiểu chữ với cấu hình hiệu lực của quy chuẩn đang chọn (bao gồm cá nhân hóa).");
            sb.AppendLine("Phạm vi: khổ giấy/lề từng section, font các đoạn trong thân tài liệu và các dấu hiệu thể thức được nhận diện. Không kết luận thay cho kiểm định pháp lý đầy đủ.");
            // Keys are the anchor start and the comment text with trailing paragraph and cell
            // marks removed, so a rerun does not attach the same comment twice.
            var existingComments = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (Comment comment in doc.Comments)
                {
                    try { existingComments.Add(comment.Scope.Start + "|" + (comment.Range.Text ?? "").TrimEnd('\r', '\a')); }
                    finally { ComReleaser.ReleaseAll(comment); }
                }
            }
            catch { unreadable++; }
            // Each finding is always written to the report. A Word comment is added only when no
            // comment with the same position and text exists, and failures are counted instead of
            // thrown.
            Action<Range, string> addComment = delegate(Range rng, string msg)
            {
                try 
                {
                    sb.AppendLine(" [CẦN KIỂM TRA] Vị trí " + rng.Start + ": " + msg);
                    string commentMsg = "[V-FORMAT] " + msg;
                    string commentKey = rng.Start + "|" + commentMsg;
                    if (!existingComments.Contains(commentKey))
                    {
                        Comments comments = rng.Document.Comments;
                        Comment comment = comments.Add(rng, commentMsg);
                        ComReleaser.Release(ref comment);
                        existingComments.Add(commentKey);
                        commentsAdded++;
                    }
                } 
                catch { commentFailures++; }
            };

            // Each section yields two checks, paper size and margins, each counted as a pass or a
            // warning.
            for (int s = 1; s <= doc.Sections.Count; s++)
            {
                OperationProgress.Step();
                Section sec = null;
                PageSetup ps = null;
                Range secRange = null;
                try
                {
                    sec = doc.Sections[s];
                    ps = sec.PageSetup;
                    // The duplicate is collapsed to the section start, so comments about the
                    // section anchor at one point rather than over the whole section.
                    secRange = sec.Range.Duplicate;
                    secRange.Collapse(WdCollapseDirection.wdCollapseStart);

                    // Size checks allow 5 pt of tolerance and accept either orientation by
                    // comparing the short and long sides. A5 passes only for HD29.
                    bool isA5 = Math.Abs(Math.Min(ps.PageWidth, ps.PageHeight) - UnitConverter.MmToPt(148.0f)) < 5.0f &&
                                Math.Abs(Math.Max(ps.PageWidth, ps.PageHeight) - UnitConverter.MmToPt(210.0f)) < 5.0f;
                    // Sizes allow 5 pt (under 2 mm) of difference. A page passes as A4 in either
                    // orientation; A5 passes only for the HD29_TWDTN rule pack.
                    bool isA4 = Math.Abs(Math.Min(ps.PageWidth, ps.PageHeight) - UnitConverter.MmToPt(210.0f)) < 5.0f &&
                                Math.Abs(Math.Max(ps.PageWidth, ps.PageHeight) - UnitConverter.MmToPt(297.0f)) < 5.0f;
                    bool expectA5 = rulePack == RulePackType.HD29_TWDTN;
                    if (isA4 || (isA5 && expectA5))
                    {
                        passCount++;
                    }
                    else
                    {
                        warningCount++;
                        addComment(secRange, "Section " + s + ": khổ giấy chưa khớp cấu hình A4/A5 áp dụng.");
                    }

                    MelleRix.Core.Models.LayoutPreset layout = profile.PageSetup;
                    // All four margins must be within 2 mm of the profile for one pass; one side
                    // outside that tolerance turns the whole check into a warning.
                    bool marginsOk = Math.Abs(ps.TopMargin - layout.MarginTopPt) <= UnitConverter.MmToPt(2.0f)
                        && Math.Abs(ps.BottomMargin - layout.MarginBottomPt) <= UnitConverter.MmToPt(2.0f)
                        && Math.Abs(ps.LeftMargin - layout.MarginLeftPt) <= UnitConverter.MmToPt(2.0f)
                        && Math.Abs(ps.RightMargin - layout.MarginRightPt) <= UnitConverter.MmToPt(2.0f);
                    string marginText = string.Format(
                        "Section {0}: lề trên/dưới/trái/phải {1:F1}/{2:F1}/{3:F1}/{4:F1} mm; cấu hình hiệu lực {5:F1}/{6:F1}/{7:F1}/{8:F1} mm.",
                        s,
                        UnitConverter.PtToMm(ps.TopMargin), UnitConverter.PtToMm(ps.BottomMargin),
                        UnitConverter.PtToMm(ps.LeftMargin), UnitConverter.PtToMm(ps.RightMargin),
                        UnitConverter.PtToMm(layout.MarginTopPt), UnitConverter.PtToMm(layout.MarginBottomPt),
                        UnitConverter.PtToMm(layout.MarginLeftPt), UnitConverter.PtToMm(layout.MarginRightPt));
                    if (marginsOk)
                    {
                        passCount++;
                        sb.AppendLine(" [ĐẠT] " + marginText);
                    }
                    else
                    {
                        warningCount++;
                        addComment(secRange, marginText);
                    }
                    // Counted only when the section was read without an exception.
                    checkedSections++;
                }
                catch (OperationCanceledException) { throw; } catch { unreadable++; }
                finally
                {
                    ComReleaser.Release(ref secRange);
                    ComReleaser.Release(ref ps);
                    ComReleaser.Release(ref sec);
                }
            }

            // Rà soát Quốc hiệu và Tiêu ngữ
            try
            {
                // Every cell of every table is checked. Text is stripped of diacritics and
                // upper-cased, so "Cộng hòa xã hội" matches "CONG HOA XA HOI".
                foreach (Table tbl in doc.Tables)
                {
                    OperationProgress.Step();
                    for (int r = 1; r <= tbl.Rows.Count; r++)
                    {
                        for (int c = 1; c <= tbl.Columns.Count; c++)
                        {
                            try
                            {
                                Cell cell = tbl.Cell(r, c);
                                string txt = (cell.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                                string upperTxt = RemoveVietnameseDiacritics(txt).ToUpperInvariant();

                                if (upperTxt.Contains("CONG HOA XA HOI") || upperTxt.Contains("DANG CONG SAN") || upperTxt.Contains("DOAN TNCS HO CHI MINH"))
                                {
                                    // Bold is 0 only when the whole cell is not bold. A cell with
                                    // mixed bold reports another value and is not flagged.
                                    if (cell.Range.Font.Bold == 0)
                                    {
                                            bool partyHeader = upperTxt.Contains("DANG CONG SAN");
                                            // A warning is raised only when the profile style for
                                            // that heading requires bold.
                                            var quoc = profile.GetComponentStyle(partyHeader ? SemanticRole.PartyHeader : SemanticRole.NationalHeader);
                                            if (quoc.Bold)
                                            {
                                                warningCount++;
                                                addComment(cell.Range, "Quốc hiệu / Tiêu đề Đảng, Đoàn phải in đậm (Bold), in hoa toàn bộ.");
                                            }
                                        }
                                }

                                // The first condition is covered by the second; any cell
                                // containing "DOC LAP" is checked.
                                if (upperTxt.Contains("DOC LAP - TU DO") || upperTxt.Contains("DOC LAP"))
                                {
                                    if (cell.Range.Font.Bold == 0 && profile.GetComponentStyle(SemanticRole.Motto).Bold)
                                    {
                                            warningCount++;
                                            addComment(cell.Range, "Tiêu ngữ phải in đậm, chữ cái đầu viết hoa, có gạch nối cách đều (Độc lập - Tự do - Hạnh phúc).");
                                        }
                                }

                                // "Số :" becomes "SO :" after stripping, so a space before the
                                // colon in the number cell is flagged regardless of profile.
                                if (upperTxt.Contains("SO :"))
                                {
                                    warningCount++;
                                    addComment(cell.Range, "Không để dấu cách trước dấu hai chấm ở số văn bản (viết đúng: 'Số:').");
                                }

                                    // A cell with the three date words must be italic when the
                                    // profile's date style asks for it.
                                    if (upperTxt.Contains("NGAY") && upperTxt.Contains("THANG") && upperTxt.Contains("NAM"))
                                    {
                                        if (cell.Range.Font.Italic == 0 && profile.GetComponentStyle(SemanticRole.DocumentDate).Italic)
                                        {
                                            warningCount++;
                                            addComment(cell.Range, "Địa danh và ngày tháng năm phải in nghiêng (Italic), chữ thường, cỡ 13-14pt.");
                                        }
                                    }
                            }
                            catch (OperationCanceledException) { throw; } catch { unreadable++; }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; } catch { unreadable++; }

            try
            {
                // The paragraph count is read once; paragraphs inside tables are included.
                for (int p = 1, paraCount = doc.Paragraphs.Count; p <= paraCount; p++)
                {
                    OperationProgress.Step();
                    try
                    {
                        Paragraph para = doc.Paragraphs[p];
                        string txt = (para.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        string up = RemoveVietnameseDiacritics(txt).ToUpperInvariant();
                        bodyParagraphs++;

                        // Paragraphs of two characters or fewer are skipped.
                        if (up.Length > 2)
                        {
                            if (!AuditFontMatches(para.Range, profile.Typography.FontName))
                            {
                                warningCount++;
                                addComment(para.Range, string.Format(
                                    "Đoạn {0}: phông chữ chưa khớp cấu hình {1}.", p, profile.Typography.FontName));
                            }

                            // Document type names match only as the whole text or followed by a
                            // space, so longer words starting with the same letters do not match.
                            if (up == "QUYET DINH" || up.StartsWith("QUYET DINH ") || up == "NGHI QUYET" || up.StartsWith("NGHI QUYET ") ||
                                up == "TO TRINH" || up.StartsWith("TO TRINH ") || up == "KE HOACH" || up.StartsWith("KE HOACH "))
                            {
                                if (para.Range.Font.Bold == 0 && profile.GetComponentStyle(SemanticRole.DocumentType).Bold)
                                {
                                    warningCount++;
                                    addComment(para.Range, "Tên loại văn bản phải in đậm (Bold), căn giữa.");
                                }
                            }

                            // The generic "Nơi nhận" check is skipped for HD29_TWDTN, which has
                            // its own recipient check with different requirements.
                            if (rulePack != RulePackType.HD29_TWDTN && up.StartsWith("NOI NHAN"))
                            {
                                if ((para.Range.Font.Italic == 0 && profile.GetComponentStyle(SemanticRole.RecipientHeader).Italic) ||
                                    (para.Range.Font.Bold == 0 && profile.GetComponentStyle(SemanticRole.RecipientHeader).Bold))
                                {
                                    warningCount++;
                                    addComment(para.Range, "Từ 'Nơi nhận:' phải in đậm và nghiêng (Italic).");
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; } catch { unreadable++; }
                }
            }
            catch (OperationCanceledException) { throw; } catch { unreadable++; }

            if (rulePack == RulePackType.HD29_TWDTN)
            {
                try
                {
                    sb.AppendLine("Đối chiếu bổ sung HD 29 gốc: các cảnh báo dưới đây có thể khác lựa chọn cá nhân hóa.");
                    AuditYouthUnionDocument(doc, sb, addComment, ref passCount, ref warningCount, ref unreadable);
                }
                catch (OperationCanceledException) { throw; } catch { unreadable++; }
            }

            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine(string.Format("Tổng kết: {0} tiêu chuẩn ĐẠT, {1} lỗi/cảnh báo được phát hiện.", passCount, warningCount));
            if (commentsAdded > 0)
            {
                sb.AppendLine(string.Format("Đã đính kèm {0} ghi chú (Word Comments) trực tiếp vào các dòng bị lỗi thể thức trên văn bản!", commentsAdded));
            }
            // With no warnings, the closing line depends on whether anything was unreadable.
            if (warningCount > 0)
                sb.AppendLine("Gợi ý: dùng các lệnh chuẩn hóa phù hợp rồi rà soát lại; nội dung và các trường hợp đặc biệt cần kiểm tra thủ công.");
            else sb.AppendLine(unreadable == 0 ? "Không phát hiện lỗi trong các mục đã kiểm tra." : "Chưa thể kết luận: còn mục không đọc được.");
            sb.AppendLine(string.Format("Phạm vi đã đọc: {0} section, {1} đoạn thân tài liệu. Mục không đọc được: {2}. Ghi chú không tạo được: {3}.",
                checkedSections, bodyParagraphs, unreadable, commentFailures));
            sb.AppendLine("Chưa rà soát đầy đủ nội dung đầu/chân trang, hộp văn bản và mọi yêu cầu thể thức. Các ghi chú cũ được giữ lại; kết quả lượt này là số liệu trong báo cáo.");
            // Only the warning count and the unreadable count are returned; the pass count appears
            // only in the report text.
            issueCount = warningCount;
            incompleteCount = unreadable;
            return sb.ToString();
        }
        /// <summary>
        /// A range with one font is compared by name, ignoring case. A mixed range (empty name) is
        /// checked character by character, skipping whitespace and cell-end marks, with progress
        /// advanced every 128 characters.
        /// </summary>
        private static bool AuditFontMatches(Range range, string expected)
        {
            string fontName = range.Font.Name;
            if (!string.IsNullOrEmpty(fontName)) return StringComparer.OrdinalIgnoreCase.Equals(fontName, expected);
            for (int c = 1; c <= range.Characters.Count; c++)
            {
                if (c % 128 == 0) OperationProgress.Step();
                Range rc = range.Characters[c];
                try
                {
                    string text = rc.Text;
                    if (!string.IsNullOrWhiteSpace(text) && text != "\a" && !StringComparer.OrdinalIgnoreCase.Equals(rc.Font.Name, expected))
                        return false;
                }
                finally { ComReleaser.Release(ref rc); }
            }
            return true;
        }

        /// <summary>
        /// Extra checks for the HD29_TWDTN rule pack. They read the heading region, signature
        /// wording, recipient heading, paragraph spacing and first-page numbering, and add to the
        /// caller's counters through ref parameters.
        /// </summary>
        private static void AuditYouthUnionDocument(Document doc, StringBuilder sb, Action<Range, string> addComment, 
            ref int passCount, ref int warningCount, ref int unreadable)
        {
            string headerText = "";
            Range headerRange = null;
            try
            {
                // The heading region is the first table when it starts within the first 1500
                // characters. Otherwise it is the first 15 paragraphs, or the whole document when
                // it has fewer.
                if (doc.Tables.Count > 0 && doc.Tables[1].Range.Start < 1500)
                {
                    headerRange = doc.Tables[1].Range;
                    headerText = headerRange.Text ?? "";
                }
                else
                {
                    int limit = doc.Paragraphs.Count >= 15 ? doc.Paragraphs[15].Range.End : doc.Content.End;
                    headerRange = doc.Range(0, limit);
                    headerText = headerRange.Text ?? "";
                }
            }
            catch (OperationCanceledException) { throw; } catch { unreadable++; }

            // Comments about the heading go on the heading range; failing that, on the first
            // paragraph. They are skipped when neither exists.
            string upperHeader = RemoveVietnameseDiacritics(headerText).ToUpperInvariant();
            Range commentRange = headerRange ?? (doc.Paragraphs.Count > 0 ? doc.Paragraphs[1].Range : null);

            // DTN-01: Tiêu đề Đoàn phải có ở khối đầu
            if (RegexPatterns.YouthUnionHeader.IsMatch(headerText))
            {
                sb.AppendLine(" [ĐẠT] DTN-01 Tiêu đề: Có \"ĐOÀN TNCS HỒ CHÍ MINH\" ở khối đầu.");
                passCount++;
            }
            else
            {
                sb.AppendLine(" [LỖI] DTN-01 Tiêu đề: Thiếu tiêu đề \"ĐOÀN TNCS HỒ CHÍ MINH\" (góc phải, dòng đầu, có kẻ ngang dài bằng tiêu đề).");
                warningCount++;
                if (commentRange != null) addComment(commentRange, "HD 29 mục III.1: Văn bản của Đoàn phải có tiêu đề \"ĐOÀN TNCS HỒ CHÍ MINH\" ở góc phải, dòng đầu.");
            }

            // DTN-02: Không dùng Quốc hiệu "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM / Độc lập..."
            if (upperHeader.Contains("CONG HOA XA HOI") || upperHeader.Contains("DANG CONG SAN VIET NAM"))
            {
                sb.AppendLine(" [LỖI] DTN-02 Khối đầu: Có Quốc hiệu/Tiêu ngữ hoặc tiêu đề Đảng - không đúng thể thức Đoàn (trừ văn bản liên tịch, đơn vị dùng dấu Nhà nước).");
                warningCount++;
                if (commentRange != null) addComment(commentRange, "HD 29: Văn bản của Đoàn dùng tiêu đề \"ĐOÀN TNCS HỒ CHÍ MINH\", không dùng Quốc hiệu hoặc \"ĐẢNG CỘNG SẢN VIỆT NAM\" (trừ trường hợp mục II.10).");
            }
            else
            {
                passCount++;
            }

            // DTN-03: Kiểm tra dấu phân cách ba sao (***)
            string[] headerLines = headerText.Split(new[] { '\r', '\n', '\a', '\v' }, StringSplitOptions.RemoveEmptyEntries);
            // A line counts as the divider when, with spaces removed, it is exactly "***".
            bool hasStarsDivider = false;
            foreach (string line in headerLines)
            {
                if (line.Replace(" ", "").Trim() == "***")
                {
                    hasStarsDivider = true;
                    break;
                }
            }

            if (hasStarsDivider)
            {
                sb.AppendLine(" [ĐẠT] DTN-03 Dấu phân cách: Có \"***\" dưới tên cơ quan ban hành.");
                passCount++;
            }
            else
            {
                sb.AppendLine(" [CẢNH BÁO] DTN-03 Dấu phân cách: Chưa có \"***\" dưới tên cơ quan ban hành (HD 29 mục III.3.1).");
                warningCount++;
                if (commentRange != null) addComment(commentRange, "HD 29 mục III.3.1: Số văn bản phân cách với tên cơ quan ban hành bởi 3 dấu sao (***), không kẻ đường ngang.");
            }

            // DTN-04: Kiểm tra Số/Ký hiệu format
            Match numMatch = Regex.Match(headerText, @"S[ốo]\s*:?\s*[^\r\n\a\v]*", RegexOptions.IgnoreCase);
            // The first "Số" or "So" in the heading, up to the end of its line, is taken as the
            // number. Example: "Số: 245-CV/TWĐTN-VP" passes, with digits, a dash, the type, a
            // slash and the body. A number ending in "/ĐH" also passes the dash test, but a colon
            // after "Số" is always required.
            if (numMatch.Success)
            {
                string numStr = numMatch.Value.Trim();
                bool hasDash = Regex.IsMatch(numStr, @"^S[ốo]\s*:?\s*(\d{1,4}|\s*)\s*-\s*[A-Za-zĐđ]+\s*/\s*[A-ZĐ0-9\-]+", RegexOptions.IgnoreCase) 
                    || Regex.IsMatch(numStr, @"/\s*ĐH\s*$", RegexOptions.IgnoreCase);
                bool hasColon = Regex.IsMatch(numStr, @"^S[ốo]\s*:", RegexOptions.IgnoreCase);

                if (hasDash && hasColon)
                {
                    sb.AppendLine(" [ĐẠT] DTN-04 Số ký hiệu: \"" + numStr + "\".");
                    passCount++;
                }
                else
                {
                    sb.AppendLine(" [CẢNH BÁO] DTN-04 Số ký hiệu: \"" + numStr + "\" - nên viết dạng \"Số: 245-CV/TWĐTN-VP\" " +
                        "(gạch nối giữa số và ký hiệu, gạch chéo giữa loại và cơ quan).");
                    warningCount++;
                    if (commentRange != null) addComment(commentRange, "HD 29 mục III.3.2: Giữa số và ký hiệu có dấu nối (-), giữa tên loại và cơ quan ban hành có dấu gạch chéo (/), giữa cơ quan ban hành và đơn vị tham mưu có dấu nối (-). Ví dụ: Số: 245-CV/TWĐTN-VP.");
                }
            }

            // DTN-05: Kiểm tra ngày tháng phải thêm số 0 phía trước
            Match dateMatch = Regex.Match(headerText, @"ngày\s+(\d{1,2})\s+tháng\s+(\d{1,2})\s+năm\s+\d{4}", RegexOptions.IgnoreCase);
            // A one-digit day is flagged, and so is a one-digit month of 1 or 2. Example: day 9 is
            // flagged, while day 15 with month 3 passes. The check applies only to the first
            // match.
            if (dateMatch.Success)
            {
                bool isDayBad = int.TryParse(dateMatch.Groups[1].Value, out int d) && d < 10 && dateMatch.Groups[1].Value.Length == 1;
                bool isMonthBad = int.TryParse(dateMatch.Groups[2].Value, out int m) && m <= 2 && dateMatch.Groups[2].Value.Length == 1;

                if (isDayBad || isMonthBad)
                {
                    sb.AppendLine(" [CẢNH BÁO] DTN-05 Ngày tháng: Ngày dưới 10 và tháng 1, 2 phải thêm số 0 phía trước (ví dụ: ngày 09 tháng 02 năm 2013).");
                    warningCount++;
                    if (commentRange != null) addComment(commentRange, "HD 29 mục III.4.2: Ngày dưới 10 và tháng 1, 2 phải ghi thêm số 0 đứng trước.");
                }
                else passCount++;
            }

            // DTN-07, DTN-08, DTN-09: quét từng đoạn (cách đoạn/cách dòng, thể thức đề ký, Nơi nhận)
            int wrongSpace = 0;
            // Counters and the first offending paragraph are collected across the scan, so spacing
            // problems produce one report line and at most one comment.
            int wrongLineSpace = 0;
            Range spacingCommentRange = null;

            try
            {
                for (int i = 1, paraCount = doc.Paragraphs.Count; i <= paraCount; i++)
                {
                    OperationProgress.Step();
                    Paragraph para = null;
                    try
                    {
                        para = doc.Paragraphs[i];
                        string txt = (para.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (txt.Length == 0) continue;

                        string upTxt = RemoveVietnameseDiacritics(txt).ToUpperInvariant();

                        // Signature prefixes written with slashes at the start of a paragraph are
                        // flagged. The required dotted forms are named in the message.
                        if (Regex.IsMatch(txt, @"^\s*(T/M|K/T|T/L)\b"))
                        {
                            warningCount++;
                            sb.AppendLine(" [CẢNH BÁO] DTN-08 Thể thức đề ký: \"" + txt + "\" - văn bản Đoàn dùng \"TM.\", \"KT.\", \"TL.\".");
                            addComment(para.Range, "HD 29 mục III.7.2: Thể thức đề ký của Đoàn là TM. (thay mặt), KT. (ký thay), TL. (thừa lệnh), không viết T/M, K/T, T/L.");
                        }

                        if (upTxt.StartsWith("NOI NHAN"))
                        {
                            // "Nơi nhận" must be bold and not italic. Its size must be 13 pt
                            // within 0.5 pt, but the size is tested only when Font.Size is
                            // positive.
                            if (para.Range.Font.Bold == 0 || para.Range.Font.Italic == -1 || 
                                (para.Range.Font.Size > 0 && Math.Abs(para.Range.Font.Size - 13.0f) > 0.5f))
                            {
                                warningCount++;
                                sb.AppendLine(" [CẢNH BÁO] DTN-09 Nơi nhận: Từ \"Nơi nhận:\" phải đứng, đậm, cỡ 13.");
                                addComment(para.Range, "HD 29 mục III.8 / Mẫu 3: \"Nơi nhận:\" in thường, đứng, đậm, cỡ 13; danh sách nơi nhận cỡ 11, đứng.");
                            }
                            else passCount++;
                        }

                        // Paragraphs inside tables are excluded from the spacing checks.
                        if (para.Range.Tables.Count > 0) continue;

                        // Only justified paragraphs of 60 characters or more are treated as body
                        // text for spacing.
                        if (txt.Length >= 60)
                        {
                            if (para.Format.Alignment == WdParagraphAlignment.wdAlignParagraphJustify)
                            {
                                if (para.Format.SpaceAfter > 6.1f || para.Format.SpaceBefore > 6.1f)
                                {
                                    wrongSpace++;
                                    if (spacingCommentRange == null) spacingCommentRange = para.Range;
                                }
                                if (para.Format.LineSpacingRule == WdLineSpacing.wdLineSpaceMultiple ||
                                    para.Format.LineSpacingRule == WdLineSpacing.wdLineSpace1pt5 ||
                                    para.Format.LineSpacingRule == WdLineSpacing.wdLineSpaceDouble)
                                {
                                    // For these rules LineSpacing is in points, with 12 pt meaning
                                    // single spacing. Example: 1.5 lines is 18 pt, ratio 1.5,
                                    // which is flagged; 1.2 lines is 14.4 pt, ratio 1.2, which
                                    // passes.
                                    float ratio = para.Format.LineSpacing / 12.0f;
                                    if (ratio > 1.21f) wrongLineSpace++;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; } catch { unreadable++; }
                }

                // Only the first paragraph with large spacing receives a comment; line-spacing
                // problems are reported in the text only.
                if (wrongSpace > 0)
                {
                    warningCount++;
                    sb.AppendLine(string.Format(" [CẢNH BÁO] DTN-07 Cách đoạn: {0} đoạn có khoảng cách đoạn lớn hơn 6 pt (HD 29 mục III.6: tối đa 6 pt).", wrongSpace));
                    if (spacingCommentRange != null) addComment(spacingCommentRange, "HD 29 mục III.6: Khoảng cách giữa các đoạn văn đặt tối đa là 6 pt.");
                }
                if (wrongLineSpace > 0)
                {
                    warningCount++;
                    sb.AppendLine(string.Format(" [CẢNH BÁO] DTN-07 Cách dòng: {0} đoạn có cách dòng lớn hơn 1,2 (HD 29 mục III.6: từ single đến tối đa 1,2).", wrongLineSpace));
                }
                if (wrongSpace == 0 && wrongLineSpace == 0)
                {
                    sb.AppendLine(" [ĐẠT] DTN-07 Cách đoạn tối đa 6 pt, cách dòng 1,0 - 1,2.");
                    passCount++;
                }

                // DTN-10: Trang 1 không đánh số trang
                try
                {
                    if (doc.Sections.Count > 0)
                    {
                        // Only documents of more than one page are checked. Section 1 must have a
                        // separate first page so that page 1 is left unnumbered.
                        int pageCount = doc.ComputeStatistics(WdStatistic.wdStatisticPages);
                        if (pageCount > 1)
                        {
                            if (doc.Sections[1].PageSetup.DifferentFirstPageHeaderFooter == -1)
                            {
                                sb.AppendLine(" [ĐẠT] DTN-10 Số trang: Không đánh số trang thứ nhất.");
                                passCount++;
                            }
                            else
                            {
                                warningCount++;
                                sb.AppendLine(" [CẢNH BÁO] DTN-10 Số trang: Văn bản nhiều trang đánh số từ trang 2, không đánh số trang thứ nhất (HD 29 mục II.4).");
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; } catch { unreadable++; }
            }
            catch (OperationCanceledException) { throw; } catch { unreadable++; }
        }
    }
}
