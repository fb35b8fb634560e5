/*
 * Drives Word through Interop to bring a document to an A4 official-document layout: page size and
 * margins, page numbers, removal of blank trailing paragraphs and stray spaces, legacy-phrase and
 * tone-mark rewriting, boilerplate blocks inserted at the selection, template lookup and a
 * formatting audit. Most public methods wrap their edits in a ScreenFreezeScope and a labelled
 * SafeUndoScope. They swallow COM errors per section, cell or pattern so the remaining items still
 * run. All text rewriting goes through ReplaceText with ordered pair tables, so table order
 * decides which pair sees another pair's output. Page setup and the audit read the same margin
 * defaults and the same saved profile.
 */
using System;
using System.IO;
using Word = Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Personalization;
using MelleRix.Core.Serialization;

using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Every member is static and nothing is kept between calls, so the methods can be called in
    /// any order; what they share is the Word document itself and the personalization profile
    /// loaded from JsonProfileRepository.
    /// </summary>
    public static class WordToolEngine
    {
        /// <summary>
        /// Shortest overload: screen layout mode, so mirror margins end up off, and no profile
        /// passed, so the full overload loads the saved one.
        /// </summary>
        public static void ApplyPageSetupA4(Word.Document doc, RulePackType rulePack)
        {
            ApplyPageSetupA4(doc, rulePack, PrintLayoutMode.Screen);
        }

        /// <summary>
        /// Passes a null profile, which makes the full overload try to load the saved profile from
        /// disk.
        /// </summary>
        public static void ApplyPageSetupA4(Word.Document doc, RulePackType rulePack, PrintLayoutMode printLayoutMode)
        {
            ApplyPageSetupA4(doc, rulePack, printLayoutMode, null);
        }

        /// <summary>
        /// Sets every section to portrait A4 with margins chosen in layers: fixed defaults, a right
        /// margin that depends on the rule pack, then any positive values from the profile.
        /// Example: a pack other than party or military gives top 20, bottom 20, left 30, right 20
        /// mm; a profile giving left 25 and right 0 turns that into 20/20/25/20, because a zero or
        /// negative profile value never overrides. Header and footer distances are always 10 mm,
        /// every section gets a separate first-page header and footer, and mirror margins follow
        /// the print layout mode.
        /// </summary>
        public static void ApplyPageSetupA4(Word.Document doc, RulePackType rulePack, PrintLayoutMode printLayoutMode, UserPersonalization personalization)
        {
            if (doc == null) return;

            // Defaults shared by all packs. AuditDocument's fallback targets are 20/20/30/15, so
            // the 20 mm right margin chosen below for other packs passes there only through the
            // default branch's wider ranges.
            float topMm = 20;
            float bottomMm = 20;
            float leftMm = 30;
            float rightMm = 15;

            // Only the right margin depends on the pack: 15 mm for party and military, 20 mm for
            // everything else; the earlier value of 15 is always replaced here.
            if (rulePack == RulePackType.Directive05HD_Party || rulePack == RulePackType.Rule68BQP_Military)
            {
                rightMm = 15f;
            }
            else
            {
                rightMm = 20f;
            }

            // Apply user personalized custom margins if available
            if (personalization == null)
            {
                // A null profile means the saved one is loaded; if loading throws, the exception
                // is swallowed and the defaults stand, so a missing or unreadable profile never
                // blocks page setup.
                try
                {
                    JsonProfileRepository repo = new JsonProfileRepository();
                    personalization = repo.LoadPersonalization();
                }
                catch { }
            }

            // The margin set that GetActiveMargins returns for this pack overrides a side only
            // when that side is above zero. A profile can therefore change some sides and leave
            // the others at their defaults, and a null result keeps all four.
            if (personalization != null)
            {
                var activeMargins = personalization.GetActiveMargins(rulePack);
                if (activeMargins != null)
                {
                    if (activeMargins.MarginTopMm > 0) topMm = activeMargins.MarginTopMm;
                    if (activeMargins.MarginBottomMm > 0) bottomMm = activeMargins.MarginBottomMm;
                    if (activeMargins.MarginLeftMm > 0) leftMm = activeMargins.MarginLeftMm;
                    if (activeMargins.MarginRightMm > 0) rightMm = activeMargins.MarginRightMm;
                }
            }

            // Only DuplexPrinting turns mirror margins on. Every other mode writes them off
            // explicitly, so rerunning with another mode reverses an earlier duplex setup.
            bool mirrorMargins = printLayoutMode == PrintLayoutMode.DuplexPrinting;

            // Both scopes are disposed in reverse order when the block ends, including when a
            // section fails partway.
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Căn Lề Trang A4"))
            {
                // Each section gets its own try, so a section that Word refuses to change is
                // skipped and the others still become A4.
                foreach (Word.Section section in doc.Sections)
                {
                    try
                    {
                        // In this block MirrorMargins and DifferentFirstPageHeaderFooter take
                        // Word's integer booleans, -1 for true and 0 for false. The first-page
                        // flag is always set to -1, whatever the caller passed.
                        Word.PageSetup setup = section.PageSetup;
                        
                        // A4 Standard Size (210mm x 297mm)
                        setup.PaperSize = Word.WdPaperSize.wdPaperA4;
                        // PageSetup works in points, so every millimetre figure goes through
                        // UnitConverter.MmToPt. Width and height are written explicitly after the
                        // paper size so the page ends at exactly 210 × 297 mm.
                        setup.PageWidth = UnitConverter.MmToPt(210);
                        setup.PageHeight = UnitConverter.MmToPt(297);
                        setup.Orientation = Word.WdOrientation.wdOrientPortrait;

                        // Margins
                        setup.TopMargin = UnitConverter.MmToPt(topMm);
                        setup.BottomMargin = UnitConverter.MmToPt(bottomMm);
                        setup.LeftMargin = UnitConverter.MmToPt(leftMm);
                        setup.RightMargin = UnitConverter.MmToPt(rightMm);

                        // Header & Footer distances
                        setup.HeaderDistance = UnitConverter.MmToPt(10);
                        setup.FooterDistance = UnitConverter.MmToPt(10);
                        
                        // Duplex Printing Mirror Margins
                        setup.MirrorMargins = mirrorMargins ? -1 : 0;

                        // Different First Page Header & Footer (Quốc hiệu/Tiêu ngữ chỉ ở trang 1)
                        setup.DifferentFirstPageHeaderFooter = -1;
                        
                        if (setup != null)
                        {
                            ComReleaser.Release(ref setup);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same as the full overload with mirror margins switched off.
        /// </summary>
        public static void ApplyCustomPageMargins(Word.Document doc, float topMm, float botMm, float leftMm, float rightMm, float hdrDistMm, float ftrDistMm, bool isLandscape, bool forCurrentSectionOnly)
        {
            ApplyCustomPageMargins(doc, topMm, botMm, leftMm, rightMm, hdrDistMm, ftrDistMm, isLandscape, forCurrentSectionOnly, false);
        }

        /// <summary>
        /// Applies caller-supplied millimetre margins and header/footer distances to A4 pages in
        /// either orientation, to every section or only to the sections the current selection
        /// touches. Unlike ApplyPageSetupA4 it reads no profile and leaves the different-first-page
        /// flag untouched. Example: with isLandscape true the page becomes 297 × 210 mm, and the
        /// four margins are measured on that rotated page.
        /// </summary>
        public static void ApplyCustomPageMargins(Word.Document doc, float topMm, float botMm, float leftMm, float rightMm, float hdrDistMm, float ftrDistMm, bool isLandscape, bool forCurrentSectionOnly, bool mirrorMargins)
        {
            if (doc == null) return;
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Cài Đặt Căn Lề Trang A4"))
            {
                // With forCurrentSectionOnly the sections come from the application's current
                // selection. If that selection or its Sections collection is null, every section
                // of doc is used instead.
                Word.Sections sections = (forCurrentSectionOnly && doc.Application.Selection != null && doc.Application.Selection.Sections != null) 
                    ? doc.Application.Selection.Sections 
                    : doc.Sections;
                    
                foreach (Word.Section section in sections)
                {
                    try
                    {
                        Word.PageSetup setup = section.PageSetup;
                        
                        // Paper Size A4 Standard (210mm x 297mm)
                        setup.PaperSize = Word.WdPaperSize.wdPaperA4;
                        
                        // Orientation
                        setup.Orientation = isLandscape ? Word.WdOrientation.wdOrientLandscape : Word.WdOrientation.wdOrientPortrait;
                        
                        // Orientation is set first and the size written afterwards, so the final
                        // page is exactly 297 × 210 or 210 × 297 mm, whatever size Word derived
                        // when the orientation changed.
                        if (isLandscape)
                        {
                            setup.PageWidth = UnitConverter.MmToPt(297);
                            setup.PageHeight = UnitConverter.MmToPt(210);
                        }
                        else
                        {
                            setup.PageWidth = UnitConverter.MmToPt(210);
                            setup.PageHeight = UnitConverter.MmToPt(297);
                        }

                        // Margins in mm
                        setup.TopMargin = UnitConverter.MmToPt(topMm);
                        setup.BottomMargin = UnitConverter.MmToPt(botMm);
                        setup.LeftMargin = UnitConverter.MmToPt(leftMm);
                        setup.RightMargin = UnitConverter.MmToPt(rightMm);

                        // Header & Footer distances
                        setup.HeaderDistance = UnitConverter.MmToPt(hdrDistMm);
                        setup.FooterDistance = UnitConverter.MmToPt(ftrDistMm);
                        
                        // Mirror Margins
                        setup.MirrorMargins = mirrorMargins ? -1 : 0;
                        
                        if (setup != null)
                        {
                            ComReleaser.Release(ref setup);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Puts a centred Times New Roman PAGE field in the header or footer. With fromPage 1 it
        /// numbers every section; otherwise numbering starts at page fromPage, which becomes its
        /// own section. fromPage and startNum below 1 are raised to 1, and a fromPage beyond the
        /// page count throws before anything changes. The opposite side (the footer when numbering
        /// in the header, and the reverse) is emptied, so any other text there is lost, including
        /// the footer line from InsertFooterAgencyInfo.
        /// </summary>
        public static void ApplyCustomPageNumbering(Word.Document doc, int fromPage, int startNum, bool hideFirst, bool isHeader, float fontSize = 14f)
        {
            if (doc == null) return;
            
            // Page count from Word's statistics. If the call fails the count stays 1, which makes
            // every fromPage above 1 throw below.
            int totalPages = 1;
            try
            {
                object includeFootnotes = System.Reflection.Missing.Value;
                totalPages = (int)doc.ComputeStatistics(Word.WdStatistic.wdStatisticPages, ref includeFootnotes);
                if (totalPages < 1) totalPages = 1;
            }
            catch { }
            
            if (fromPage < 1) fromPage = 1;
            if (startNum < 1) startNum = 1;
            
            // Thrown before the undo scope opens, so the document is untouched. Example: a 4-page
            // document with fromPage 6 throws, and the message reports 4 pages.
            if (fromPage > totalPages)
            {
                throw new InvalidOperationException($"Trang bắt đầu vượt quá tổng số trang của tài liệu (hiện có {totalPages} trang)!");
            }
            
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Đánh Số Trang"))
            {
                // fromPage 1: every section is handled the same way and each restarts at startNum.
                // Example: three sections with startNum 1 each show 1 on their own first numbered
                // page.
                if (fromPage <= 1)
                {
                    foreach (Word.Section section in doc.Sections)
                    {
                        try
                        {
                            // First Page setting
                            section.PageSetup.DifferentFirstPageHeaderFooter = hideFirst ? -1 : 0;
                            // hf is the primary part that receives the field. The other side's
                            // primary and first-page parts are emptied, so a section never carries
                            // numbers in both places.
                            Word.HeaderFooter hf;
                            if (isHeader)
                            {
                                section.PageSetup.HeaderDistance = UnitConverter.MmToPt(10);
                                hf = section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                                section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                                section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                            }
                            else
                            {
                                section.PageSetup.FooterDistance = UnitConverter.MmToPt(10);
                                hf = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                                section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                                section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                            }

                            // Clear all existing text/fields
                            hf.Range.Text = "";

                            // Clear all existing tab stops from inherited NormalTemplate
                            hf.Range.ParagraphFormat.TabStops.ClearAll();
                            // Indents are zeroed after the tab stops are cleared, so the centred
                            // field sits in the middle of the full text width and is not shifted
                            // by inherited indents.
                            hf.Range.ParagraphFormat.LeftIndent = 0;
                            hf.Range.ParagraphFormat.RightIndent = 0;
                            hf.Range.ParagraphFormat.FirstLineIndent = 0;

                            hf.Range.Font.Name = "Times New Roman";
                            hf.Range.Font.Size = fontSize;
                            hf.Range.Font.Bold = 0;
                            hf.Range.Font.Italic = 0;
                            hf.Range.Font.ColorIndex = Word.WdColorIndex.wdBlack;
                            // Restart and starting number are per-section settings, so applying
                            // them inside the loop makes every section begin again at startNum.
                            hf.PageNumbers.RestartNumberingAtSection = true;
                            hf.PageNumbers.StartingNumber = startNum;

                            // Insert PAGE field directly
                            object pageField = Word.WdFieldType.wdFieldPage;
                            object fieldText = System.Reflection.Missing.Value;
                            object preserveFormatting = System.Reflection.Missing.Value;
                            // The header's whole range, empty after clearing, is the field's
                            // target, so the PAGE field replaces it. Passing Missing for text and
                            // formatting gives a plain field. Alignment is applied afterwards to
                            // the paragraph that now holds the field.
                            hf.Range.Fields.Add(hf.Range, ref pageField, ref fieldText, ref preserveFormatting);
                            hf.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                            
                            // With hideFirst the first-page part of the numbering side is also
                            // emptied. Because DifferentFirstPageHeaderFooter is on, Word shows
                            // that empty part on each section's first page, so the number is
                            // hidden there and appears on later pages.
                            if (hideFirst)
                            {
                                if (isHeader)
                                {
                                    section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                                }
                                else
                                {
                                    section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                                }
                            }
                        }
                        catch { }
                    }
                }
                else
                {
                    // fromPage above 1: Word's page GoTo item is asked for a range at page
                    // fromPage. That range decides which section will hold the numbering.
                    object goToPage = Word.WdGoToItem.wdGoToPage;
                    object goToDirection = Word.WdGoToDirection.wdGoToFirst;
                    object goToTarget = fromPage;
                    object goToName = System.Reflection.Missing.Value;
                    
                    Word.Range toPageStart = doc.GoTo(ref goToPage, ref goToDirection, ref goToTarget, ref goToName);
                    // Sections[1] of a range is the section holding its start, and Index is that
                    // section's 1-based position in the document.
                    int targetSecIndex = toPageStart.Sections[1].Index;
                    
                    // A section break already sitting at the very start of the target page is
                    // reused and no new break is added. Section 1 never qualifies, because its
                    // start is the start of the document.
                    bool isExistingBreak = false;
                    if (targetSecIndex > 1)
                    {
                        if (toPageStart.Start == toPageStart.Sections[1].Range.Start)
                        {
                            isExistingBreak = true; // Section break placed exactly at page start
                        }
                    }
                    
                    if (!isExistingBreak)
                    {
                        try
                        {
                            // When the page was forced by a manual page break, the character just
                            // before its start is '\f'. It is removed first so the next-page
                            // section break inserted below takes its place and is not stacked on
                            // top of it.
                            Word.Range prevRange = doc.Range(toPageStart.Start - 1, toPageStart.Start);
                            if (prevRange.Text == "\f")
                            {
                                prevRange.Delete();
                            }
                        }
                        catch { }
                        
                        object sectionBreakType = Word.WdBreakType.wdSectionBreakNextPage;
                        // The section break moves the text from the page start into a new section.
                        // GoTo is then repeated, because the range and section index read earlier
                        // describe the layout before the break. Example: a single-section document
                        // with fromPage 3 ends with the target in section 2.
                        toPageStart.InsertBreak(ref sectionBreakType);
                        
                        toPageStart = doc.GoTo(ref goToPage, ref goToDirection, ref goToTarget, ref goToName);
                        targetSecIndex = toPageStart.Sections[1].Index;
                    }
                    
                    Word.Section targetSection = doc.Sections[targetSecIndex];
                    
                    try
                    {
                        // All four parts are unlinked before anything is written. While linked, a
                        // section shares this content with the section before it, so emptying the
                        // earlier sections below, or writing the field here, would reach both.
                        targetSection.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].LinkToPrevious = false;
                        targetSection.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].LinkToPrevious = false;
                        targetSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].LinkToPrevious = false;
                        targetSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].LinkToPrevious = false;
                        
                        // Do NOT purge text from first page of target section! Phụ lục / Tiêu đề phụ lục phải in nguyên bản.
                        targetSection.PageSetup.DifferentFirstPageHeaderFooter = 0; // Off
                    }
                    catch { }

                    // Every section before the target loses its primary and first-page headers and
                    // footers entirely, so pages before fromPage show neither numbers nor any
                    // other header or footer text.
                    for (int i = 1; i < targetSecIndex; i++)
                    {
                        try
                        {
                            doc.Sections[i].Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                            doc.Sections[i].Headers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                            doc.Sections[i].Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                            doc.Sections[i].Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                        }
                        catch { }
                    }
                    
                    // The target gets the same clearing and formatting as in the fromPage-1
                    // branch, but only its primary part is written. The first-page flag was
                    // switched off above, so the number also shows on the section's first page.
                    Word.HeaderFooter hfDest;
                    if (isHeader)
                    {
                        targetSection.PageSetup.HeaderDistance = UnitConverter.MmToPt(10);
                        hfDest = targetSection.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        targetSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                    }
                    else
                    {
                        targetSection.PageSetup.FooterDistance = UnitConverter.MmToPt(10);
                        hfDest = targetSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        targetSection.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                    }
                    
                    // Numbering restarts here. In the single-section example with fromPage 3, the
                    // page that was page 3 now shows startNum.
                    hfDest.PageNumbers.RestartNumberingAtSection = true;
                    hfDest.PageNumbers.StartingNumber = startNum;
                    hfDest.Range.Text = "";
                    hfDest.Range.ParagraphFormat.TabStops.ClearAll();
                    hfDest.Range.ParagraphFormat.LeftIndent = 0;
                    hfDest.Range.ParagraphFormat.RightIndent = 0;
                    hfDest.Range.ParagraphFormat.FirstLineIndent = 0;
                    hfDest.Range.Font.Name = "Times New Roman";
                    hfDest.Range.Font.Size = fontSize;
                    hfDest.Range.Font.Bold = 0;
                    hfDest.Range.Font.Italic = 0;
                    hfDest.Range.Font.ColorIndex = Word.WdColorIndex.wdBlack;
                    object pageField = Word.WdFieldType.wdFieldPage;
                    object fieldText = System.Reflection.Missing.Value;
                    object preserveFormatting = System.Reflection.Missing.Value;
                    hfDest.Range.Fields.Add(hfDest.Range, ref pageField, ref fieldText, ref preserveFormatting);
                    hfDest.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    
                    // Later sections only have restarting switched off, so their numbers continue
                    // from the target. Their numbering side is not written: it shows the field
                    // only while still linked to the previous section. Their opposite primary side
                    // is still emptied.
                    for (int j = targetSecIndex + 1; j <= doc.Sections.Count; j++)
                    {
                        try
                        {
                            Word.Section sec = doc.Sections[j];
                            Word.HeaderFooter hfOff;
                            if (isHeader)
                            {
                                hfOff = sec.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                                sec.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                            }
                            else
                            {
                                hfOff = sec.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                                sec.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                            }
                            hfOff.PageNumbers.RestartNumberingAtSection = false;
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the primary and first-page headers and footers of every section. Everything in
        /// them goes, not only page fields, including the footer line from InsertFooterAgencyInfo.
        /// Even-page parts are left as they are.
        /// </summary>
        public static void RemoveAllPageNumbers(Word.Document doc)
        {
            if (doc == null) return;
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Xóa Số Trang"))
            {
                foreach (Word.Section section in doc.Sections)
                {
                    try
                    {
                        section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                        section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                        section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text = "";
                        section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range.Text = "";
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Splits the document at the selection with a next-page section break, then makes the
        /// section now holding the selection landscape A4 with margins of 20/20/30/15 mm. Text from
        /// the selection up to the next existing section break moves into that section and so
        /// becomes landscape too. There is no catch, so a COM failure reaches the caller.
        /// </summary>
        public static void InsertLandscapePage(Word.Application app)
        {
            if (app == null || app.Documents.Count == 0) return;
            Word.Selection sel = app.Selection;
            if (sel == null) return;

            using (new ScreenFreezeScope(app))
            using (var undoScope = new SafeUndoScope(app, "V-Format Chèn Trang Ngang"))
            {
                // 1. Insert section break next page
                object sectionBreakType = Word.WdBreakType.wdSectionBreakNextPage;
                // After InsertBreak the selection lies past the break, so sel.PageSetup below
                // addresses the new section and not the one before it.
                sel.InsertBreak(ref sectionBreakType);

                // 2. Set orientation to Landscape for the following section
                Word.PageSetup setup = sel.PageSetup;
                setup.Orientation = Word.WdOrientation.wdOrientLandscape;
                setup.PageWidth = UnitConverter.MmToPt(297);
                setup.PageHeight = UnitConverter.MmToPt(210);
                setup.TopMargin = UnitConverter.MmToPt(20);
                setup.BottomMargin = UnitConverter.MmToPt(20);
                setup.LeftMargin = UnitConverter.MmToPt(30);
                setup.RightMargin = UnitConverter.MmToPt(15);
                
                if (setup != null)
                {
                    ComReleaser.Release(ref setup);
                }
            }
        }

        /// <summary>
        /// Mirror of InsertLandscapePage: the same break and the same 20/20/30/15 mm margins, but
        /// the section after the selection becomes portrait 210 × 297 mm.
        /// </summary>
        public static void InsertPortraitPage(Word.Application app)
        {
            if (app == null || app.Documents.Count == 0) return;
            Word.Selection sel = app.Selection;
            if (sel == null) return;

            using (new ScreenFreezeScope(app))
            using (var undoScope = new SafeUndoScope(app, "V-Format Chèn Trang Dọc"))
            {
                // 1. Insert section break next page
                object sectionBreakType = Word.WdBreakType.wdSectionBreakNextPage;
                sel.InsertBreak(ref sectionBreakType);

                // 2. Set orientation to Portrait for the following section
                Word.PageSetup setup = sel.PageSetup;
                setup.Orientation = Word.WdOrientation.wdOrientPortrait;
                setup.PageWidth = UnitConverter.MmToPt(210);
                setup.PageHeight = UnitConverter.MmToPt(297);
                setup.TopMargin = UnitConverter.MmToPt(20);
                setup.BottomMargin = UnitConverter.MmToPt(20);
                setup.LeftMargin = UnitConverter.MmToPt(30);
                setup.RightMargin = UnitConverter.MmToPt(15);
                
                if (setup != null)
                {
                    ComReleaser.Release(ref setup);
                }
            }
        }

        /// <summary>
        /// Removes trailing paragraphs that hold only whitespace or control characters and returns
        /// how many were removed. It works backwards from the end and stops at the first paragraph
        /// with visible text, a paragraph in a table, a deletion that does not lower the paragraph
        /// count, a COM error, or when one paragraph is left. Example: 12 paragraphs whose last
        /// three are blank returns 3 and leaves 9.
        /// </summary>
        public static int DeleteBlankPages(Word.Document doc)
        {
            if (doc == null) return 0;
            int deletedCount = 0;
            
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Xóa Trang Trắng Thừa"))
            {
                int pCount = doc.Paragraphs.Count;
                // At most min(paragraph count, 50) passes, fixed before the loop starts; a blank
                // tail longer than 50 paragraphs keeps the blank paragraphs beyond that.
                int maxIters = Math.Min(pCount, 50); // Limit max iterations to prevent crashes
                
                for (int i = 0; i < maxIters; i++)
                {
                    if (doc.Paragraphs.Count <= 1) break;
                    
                    // Paragraphs is 1-based, so index Count is the last paragraph. It is read
                    // again on every pass because the previous deletion changed the collection.
                    Word.Paragraph lastPara = doc.Paragraphs[doc.Paragraphs.Count];
                    if (lastPara == null) break;
                    
                    try
                    {
                        if (lastPara.Range.Tables.Count == 0)
                        {
                            string text = lastPara.Range.Text ?? "";
                            // Paragraph mark, line feed, page break '\f', vertical tab (Word's
                            // manual line break), tab, space and no-break space all count as
                            // blank. A trailing paragraph holding only a page break is therefore
                            // deleted too.
                            text = text.Replace("\r", "")
                                       .Replace("\n", "")
                                       .Replace("\f", "")
                                       .Replace("\v", "")
                                       .Replace("\t", "")
                                       .Replace(" ", "")
                                       .Replace("\u00A0", "");
                                       
                            if (string.IsNullOrEmpty(text))
                            {
                                lastPara.Range.Delete();
                                // A deletion that leaves the count unchanged ends the loop without
                                // being counted, so deletedCount tallies only paragraphs that
                                // really disappeared. pCount then tracks the latest count for the
                                // next comparison.
                                if (doc.Paragraphs.Count >= pCount) break;
                                pCount = doc.Paragraphs.Count;
                                deletedCount++;
                                continue;
                            }
                        }
                        
                        break; // Stop if last paragraph has content
                    }
                    catch
                    {
                        break;
                    }
                    finally
                    {
                        // finally also runs on continue and break, so each pass's paragraph
                        // reference is handed to ComReleaser on every path.
                        ComReleaser.Release(ref lastPara);
                    }
                }
            }
            
            return deletedCount;
        }

        /// <summary>
        /// Normalises spacing with a fixed sequence of literal replace-all passes, over the
        /// selection or, when there is no usable selection, over the main text. Ellipses and number
        /// placeholders are first swapped for marker tokens so the space collapsing and punctuation
        /// rules cannot touch them, then swapped back at the end; the steps must keep this order.
        /// onProgress, if given, is called once, with 84.
        /// </summary>
        public static void CleanSpacingErrors(Word.Document doc, Word.Selection sel = null, Action<int, string> onProgress = null)
        {
            if (doc == null) return;
            // A selection counts only if it is ordinary text longer than two characters; an
            // insertion point or a tiny selection makes the whole doc.Content the target.
            bool hasSel = sel != null && sel.Type == Word.WdSelectionType.wdSelectionNormal && sel.Range.Characters.Count > 2;
            Word.Range rng = hasSel ? sel.Range : doc.Content;

            if (onProgress != null) onProgress(84, "Đang dọn dẹp khoảng trắng thừa và ký tự rác...");
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Xóa Khoảng Trắng Lỗi"))
            {
                // Step 1: Protect ellipsis ( ... ) so it is never deleted or merged into !/?/.
                ReplaceText(rng, " ... ", " ___VF_BLANK___ ", false, false);

                // Step 2: Protect Party/Admin number placeholders (Số: ... / ...)
                ReplaceText(rng, "Số      -", "___VF_PARTY_NUM6___", false, false);
                // Each spacing variant gets its own token: six, five or four spaces between 'Số'
                // and '-', or between 'Số:' and '/'. Without them, Step 4 would shrink those
                // blanks. The party number placeholder that InsertCustomHeader writes, 'Số' plus
                // five spaces and '-', matches the five-space form here.
                ReplaceText(rng, "Số     -", "___VF_PARTY_NUM5___", false, false);
                ReplaceText(rng, "Số    -", "___VF_PARTY_NUM4___", false, false);
                ReplaceText(rng, "Số:      /", "___VF_ADMIN_NUM6___", false, false);
                ReplaceText(rng, "Số:     /", "___VF_ADMIN_NUM5___", false, false);
                ReplaceText(rng, "Số:    /", "___VF_ADMIN_NUM4___", false, false);

                // Step 3: Replace Non-Breaking spaces
                ReplaceText(rng, "\u00A0", " ", false, false);

                // Step 4: Fix double spaces
                for (int i = 0; i < 5; i++)
                {
                    // Each replace-all pass turns a pair of spaces into one. Repeating the pass
                    // five times shortens longer runs that a single pass leaves only partly
                    // collapsed.
                    ReplaceText(rng, "  ", " ", false, false);
                }

                // Step 5: Fix spaces stuck with tabs or before/after punctuation
                ReplaceText(rng, ".^t", ". ", false, false);
                // ^t, ^p and ^l are Word's find codes for tab, paragraph mark and manual line
                // break; they are recognised because ReplaceText keeps wildcards off. A full stop
                // followed by a tab, with or without a space between them, becomes a full stop and
                // one space.
                ReplaceText(rng, ". ^t", ". ", false, false);
                ReplaceText(rng, " ,", ",", false, false);
                // Dropping the space before '.' is the reason the ellipsis was protected in Step
                // 1: without the token, ' ... ' would lose its leading space and attach to the
                // previous word.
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
                ReplaceText(rng, "( ", "(", false, false);
                ReplaceText(rng, "[ ", "[", false, false);
                ReplaceText(rng, "{ ", "{", false, false);
                ReplaceText(rng, "“ ", "“", false, false);
                ReplaceText(rng, "‘ ", "‘", false, false);
                // Spaces at the end of a paragraph or line and at the start of a paragraph are
                // removed; a space after a manual line break is kept.
                ReplaceText(rng, " ^p", "^p", false, false);
                ReplaceText(rng, " ^l", "^l", false, false);
                ReplaceText(rng, "^p ", "^p", false, false);

                // Step 6: Restore protected strings
                ReplaceText(rng, "___VF_PARTY_NUM6___", "Số     -", false, false);
                ReplaceText(rng, "___VF_PARTY_NUM5___", "Số     -", false, false);  // Standard "Số     -" (5 spaces)
                ReplaceText(rng, "___VF_PARTY_NUM4___", "Số     -", false, false);  // Fallback to standard
                // All three admin tokens come back as 'Số:' plus six spaces and '/', whatever
                // width they were taken from, so every protected admin placeholder leaves in one
                // width. Example: 'Số:' with four spaces before '/' comes back with six.
                ReplaceText(rng, "___VF_ADMIN_NUM6___", "Số:      /", false, false);
                ReplaceText(rng, "___VF_ADMIN_NUM5___", "Số:      /", false, false);
                ReplaceText(rng, "___VF_ADMIN_NUM4___", "Số:      /", false, false);
                // The ellipsis is restored last, after every rule that could touch the spaces
                // around it has run.
                ReplaceText(rng, " ___VF_BLANK___ ", " ... ", false, false);
            }
        }

        /// <summary>
        /// Runs one replace-all of literal text over rng using the Find object's own properties.
        /// Execute receives Type.Missing for everything except Replace, so the values set here are
        /// the ones Word uses. Formatting criteria are cleared first because a Find object keeps
        /// its settings between uses. Any COM error is swallowed, so a failed pattern leaves the
        /// text unchanged and the caller moves on to its next pair.
        /// </summary>
        private static void ReplaceText(Word.Range rng, string findText, string replaceText, bool matchCase = false, bool matchWholeWord = false)
        {
            try
            {
                Word.Find find = rng.Find;
                find.ClearFormatting();
                find.Replacement.ClearFormatting();
                find.Text = findText;
                find.Replacement.Text = replaceText;
                find.Forward = true;
                find.Wrap = Word.WdFindWrap.wdFindStop;
                find.Format = false;
                find.MatchCase = matchCase;
                find.MatchWholeWord = matchWholeWord;
                // With wildcards off, characters in the patterns such as '?', '(', '[' and '{' are
                // matched literally, while ^-codes such as ^p still work.
                find.MatchWildcards = false;

                object replaceAll = Word.WdReplace.wdReplaceAll;
                find.Execute(FindText: Type.Missing, MatchCase: Type.Missing, MatchWholeWord: Type.Missing,
                    MatchWildcards: Type.Missing, MatchSoundsLike: Type.Missing, MatchAllWordForms: Type.Missing,
                    Forward: Type.Missing, Wrap: Type.Missing, Format: Type.Missing,
                    ReplaceWith: Type.Missing, Replace: ref replaceAll, MatchKashida: Type.Missing,
                    MatchDiacritics: Type.Missing, MatchAlefHamza: Type.Missing, MatchControl: Type.Missing);
                ComReleaser.Release(ref find);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the selected text with the output of RemoveVietnameseDiacritics as one undo
        /// step. A null, empty or non-text selection is left alone. Example: selecting 'Độc lập'
        /// leaves 'Doc lap'.
        /// </summary>
        public static void RemoveToneSelection(Word.Selection sel)
        {
            if (sel == null || sel.Type != Word.WdSelectionType.wdSelectionNormal || string.IsNullOrEmpty(sel.Text)) return;
            using (var undoScope = new SafeUndoScope(sel.Application, "V-Format Bỏ Dấu Tiếng Việt"))
            {
                string original = sel.Text;
                string cleaned = RemoveVietnameseDiacritics(original);
                sel.Text = cleaned;
            }
        }

        /// <summary>
        /// Rewrites a fixed list of legacy-encoded phrases into Unicode, then sets Times New Roman
        /// on the main text, on every table and on each section's primary header and footer. Each
        /// stage has its own try, so a failure in one still lets the later stages run. Only the
        /// phrases in ConvertTcvn3InDocument's table change their characters; all other text keeps
        /// its characters and only gets the new font name.
        /// </summary>
        public static void ConvertOldFontsToUnicode(Word.Document doc)
        {
            if (doc == null) return;
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Chuyển Mã Unicode"))
            {
                // 1. Convert TCVN3 (ABC) to Unicode on content
                try
                {
                    ConvertTcvn3InDocument(doc);
                }
                catch { }
                
                // 2. Enforce Times New Roman standard
                try
                {
                    // doc.Content is the main text story; headers and footers are separate
                    // stories, which is why step 4 handles them, and only their primary parts, not
                    // the first-page ones.
                    doc.Content.Font.Name = "Times New Roman";
                    doc.Content.Font.NameAscii = "Times New Roman";
                    doc.Content.Font.NameOther = "Times New Roman";
                    doc.Content.Font.NameBi = "Times New Roman";
                }
                catch { }

                // 3. Enforce Times New Roman in Tables
                foreach (Word.Table t in doc.Tables)
                {
                    try
                    {
                        t.Range.Font.Name = "Times New Roman";
                        t.Range.Font.NameAscii = "Times New Roman";
                        t.Range.Font.NameOther = "Times New Roman";
                    }
                    catch { }
                }

                // 4. Enforce Times New Roman in Headers/Footers
                foreach (Word.Section s in doc.Sections)
                {
                    try
                    {
                        s.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Font.Name = "Times New Roman";
                        s.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Font.Name = "Times New Roman";
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Replaces each legacy phrase with its Unicode counterpart across the main text, using
        /// ReplaceText's defaults: matching ignores case and does not require whole words. Pairs
        /// run in table order over the whole range, so a phrase that holds a shorter listed phrase
        /// ("Phã Gi¸m ®èc") comes before it and is rewritten whole.
        /// </summary>
        private static void ConvertTcvn3InDocument(Word.Document doc)
        {
            string[,] pairs = new string[,] {
                { "CéNG HßA X· HéI CHñ NGHÜA VIÖT NAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM" },
                { "TH¤NG B¸O", "THÔNG BÁO" },
                { "QUYÕT §ÞNH", "QUYẾT ĐỊNH" },
                { "NGHÞ QUYÕT", "NGHỊ QUYẾT" },
                { "KÕ HO¹CH", "KẾ HOẠCH" },
                { "B¸O C¸O", "BÁO CÁO" },
                { "Tê TR×NH", "TỜ TRÌNH" },
                { "BI£N B¶N", "BIÊN BẢN" },
                { "C¤NG VIÖC", "CÔNG VIỆC" },
                { "H¦íNG DÉN", "HƯỚNG DẪN" },
                { "GIÊN VI£N", "GIẢNG VIÊN" },
                { "§éc lËp - Tù do - H¹nh phóc", "Độc lập - Tự do - Hạnh phúc" },
                { "Së GI¸O DôC Vµ §µO T¹O", "SỞ GIÁO DỤC VÀ ĐÀO TẠO" },
                { "Vµ §µO T¹O", "VÀ ĐÀO TẠO" },
                { "ngµy", "ngày" },
                { "th¸ng", "tháng" },
                { "n¨m", "năm" },
                { "KÝnh göi", "Kính gửi" },
                { "N¬i nhËn", "Nơi nhận" },
                { "Thñ trëng", "Thủ trưởng" },
                { "Phã Gi¸m ®èc", "Phó Giám đốc" },
                { "Gi¸m ®èc", "Giám đốc" },
                { "Phã Chñ tÞch", "Phó Chủ tịch" },
                { "Chñ tÞch", "Chủ tịch" },
                { "Phã BÝ th", "Phó Bí thư" },
                { "BÝ th", "Bí thư" },
                { "Tæng côm", "Tổng cục" },
                { "Uû ban", "Ủy ban" },
                { "Héi ®ång", "Hội đồng" },
                { "ChÝnh phñ", "Chính phủ" }
            };
            Word.Range docRange = doc.Content;
            for (int i = 0; i < pairs.GetLength(0); i++)
            {
                ReplaceText(docRange, pairs[i, 0], pairs[i, 1]);
            }
        }

        /// <summary>
        /// Moves the tone mark onto the first vowel of the 'oa', 'oe' and 'uy' words listed in the
        /// tables, then corrects syllables with a final letter and words starting with 'qu'.
        /// Progress is reported at 89, 91, 94 and 96. The first two tables match case-sensitively
        /// and by whole word, so each case form is listed separately and a pair changes only a word
        /// spelled exactly that way. Example: 'Hoà' becomes 'Hòa', but the 'hoà' pair leaves 'hoàn'
        /// alone.
        /// </summary>
        public static void StandardizeToneMarks(Word.Document doc, Action<int, string> onProgress = null)
        {
            if (doc == null) return;
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Chuẩn Hóa Dấu Thanh"))
            {
                Word.Range docRange = doc.Content;
                if (onProgress != null) onProgress(89, "Đang chuẩn hóa dấu thanh vần oa, oe (hòa, thỏa, xòe)...");

                string[,] convertOaOe = new string[,] {
                    { "hoà", "hòa" }, { "Hoà", "Hòa" }, { "HOÀ", "HÒA" },
                    { "toà", "tòa" }, { "Toà", "Tòa" }, { "TOÀ", "TÒA" },
                    { "thoả", "thỏa" }, { "Thoả", "Thỏa" }, { "THOẢ", "THỎA" },
                    { "xoá", "xóa" }, { "Xoá", "Xóa" }, { "XOÁ", "XÓA" },
                    { "khoá", "khóa" }, { "Khoá", "Khóa" }, { "KHOÁ", "KHÓA" },
                    { "hoá", "hóa" }, { "Hoá", "Hóa" }, { "HOÁ", "HÓA" },
                    { "toả", "tỏa" }, { "Toả", "Tỏa" }, { "TOẢ", "TỎA" },
                    { "doạ", "dọa" }, { "Doạ", "Dọa" }, { "DOẠ", "DỌA" },
                    { "toạ", "tọa" }, { "Toạ", "Tọa" }, { "TOẠ", "TỌA" },
                    { "hoạ", "họa" }, { "Hoạ", "Họa" }, { "HOẠ", "HỌA" },
                    { "loà", "lòa" }, { "Loà", "Lòa" }, { "LOÀ", "LÒA" },
                    { "loá", "lóa" }, { "Loá", "Lóa" }, { "LOÁ", "LÓA" },
                    { "xoà", "xòa" }, { "Xoà", "Xòa" }, { "XOÀ", "XÒA" },
                    { "choã", "chõa" }, { "Choã", "Chõa" }, { "CHOÃ", "CHÕA" },
                    { "đoá", "đóa" }, { "Đoá", "Đóa" }, { "ĐOÁ", "ĐÓA" },
                    { "soá", "sóa" }, { "Soá", "Sóa" }, { "SOÁ", "SÓA" },
                    { "thoa", "thoa" }, { "Thoa", "Thoa" },
                    { "thoá", "thóa" }, { "Thoá", "Thóa" },
                    { "thoạ", "thọa" }, { "Thoạ", "Thọa" },
                    { "chòa", "chòa" }, { "Chòa", "Chòa" },
                    { "hỏa", "hỏa" }, { "Hỏa", "Hỏa" },
                    { "hoè", "hòe" }, { "Hoè", "Hòe" }, { "HOÈ", "HÒE" },
                    { "khoẻ", "khỏe" }, { "Khoẻ", "Khỏe" }, { "KHOẺ", "KHỎE" },
                    { "loè", "lòe" }, { "Loè", "Lòe" }, { "LOÈ", "LÒE" },
                    { "loé", "lóe" }, { "Loé", "Lóe" }, { "LOÉ", "LÓE" },
                    { "xoè", "xòe" }, { "Xoè", "Xòe" }, { "XOÈ", "XÒE" },
                    { "xoé", "xóe" }, { "Xoé", "Xóe" }, { "XOÉ", "XÓE" },
                    { "chòe", "chòe" }, { "Chòe", "Chòe" }, { "CHÒE", "CHÒE" },
                    { "chóe", "chóe" }, { "Chóe", "Chóe" }, { "CHÓE", "CHÓE" },
                    { "nhòe", "nhòe" }, { "Nhòe", "Nhòe" }, { "NHÒE", "NHÒE" },
                    { "tóe", "tóe" }, { "Tóe", "Tóe" }, { "TÓE", "TÓE" },
                    { "tòe", "tòe" }, { "Tòe", "Tòe" }, { "TÒE", "TÒE" },
                    { "oà", "òa" }, { "Oà", "Òa" }, { "OÀ", "ÒA" },
                    { "oá", "óa" }, { "Oá", "Óa" }, { "OÁ", "ÓA" },
                    { "oả", "ỏa" }, { "Oả", "Ỏa" }, { "OẢ", "ỎA" },
                    { "oã", "õa" }, { "Oã", "Õa" }, { "OÃ", "ÕA" },
                    { "oạ", "ọa" }, { "Oạ", "Ọa" }, { "OẠ", "ỌA" },
                    { "oè", "òe" }, { "Oè", "Òe" }, { "OÈ", "ÒE" },
                    { "oé", "óe" }, { "Oé", "Óe" }, { "OÉ", "ÓE" },
                    { "oẻ", "ỏe" }, { "Oẻ", "Ỏe" }, { "OẺ", "ỎE" },
                    { "oẽ", "õe" }, { "Oẽ", "Õe" }, { "OẼ", "ÕE" },
                    { "oẹ", "ọe" }, { "Oẹ", "Ọe" }, { "OẸ", "ỌE" }
                };
                for (int i = 0; i < convertOaOe.GetLength(0); i++)
                {
                    // Whole-word matching also restricts the bare pairs at the end of the table,
                    // such as 'oà' or 'oé', to words made of just those two letters.
                    ReplaceText(docRange, convertOaOe[i, 0], convertOaOe[i, 1], true, true);
                }

                if (onProgress != null) onProgress(91, "Đang chuẩn hóa dấu thanh vần uy (thủy, hủy, ủy, tùy)...");

                string[,] convertUy = new string[,] {
                    { "thuỷ", "thủy" }, { "Thuỷ", "Thủy" }, { "THUỶ", "THỦY" },
                    { "huỷ", "hủy" }, { "Huỷ", "Hủy" }, { "HUỶ", "HỦY" },
                    { "uỷ", "ủy" }, { "Uỷ", "Ủy" }, { "UỶ", "ỦY" },
                    { "luỹ", "lũy" }, { "Luỹ", "Lũy" }, { "LUỸ", "LŨY" },
                    { "thuỵ", "thụy" }, { "Thuỵ", "Thụy" }, { "THUỴ", "THỤY" },
                    { "tuỳ", "tùy" }, { "Tuỳ", "Tùy" }, { "TUỲ", "TÙY" },
                    { "tuý", "túy" }, { "Tuý", "Túy" }, { "TUÝ", "TÚY" },
                    { "nhuỵ", "nhụy" }, { "Nhuỵ", "Nhụy" }, { "NHUỴ", "NHỤY" },
                    { "luỵ", "lụy" }, { "Luỵ", "Lụy" }, { "LUỴ", "LỤY" },
                    { "thuỳ", "thùy" }, { "Thuỳ", "Thùy" }, { "THUỲ", "THÙY" }
                };
                for (int i = 0; i < convertUy.GetLength(0); i++)
                {
                    ReplaceText(docRange, convertUy[i, 0], convertUy[i, 1], true, true);
                }

                if (onProgress != null) onProgress(94, "Đang sửa lỗi dấu thanh âm đệm (hoàn, toàn, đoàn, khoản)...");
                // The closed-syllable and 'qu' tables match substrings instead of whole words, so
                // they change the spelling wherever it appears inside a longer word.
                ApplyClosedSyllableFixes(docRange);

                if (onProgress != null) onProgress(96, "Đang sửa triệt để dấu thanh âm đầu qu (quản, Quý, quả)...");
                FixCorruptedQuWords(docRange);
            }
        }

        /// <summary>
        /// Reverse of StandardizeToneMarks: moves the mark onto the second vowel of the same 'oa',
        /// 'oe' and 'uy' words, e.g. 'khỏe' becomes 'khoẻ' and 'thủy' becomes 'thuỷ', with the same
        /// case-sensitive whole-word matching. It then runs the same closed-syllable and 'qu'
        /// tables, which place the mark on the second vowel under either style, e.g. 'tòan' becomes
        /// 'toàn'.
        /// </summary>
        public static void ConvertToTraditionalToneMarks(Word.Document doc)
        {
            if (doc == null) return;
            using (new ScreenFreezeScope(doc.Application))
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Dấu Thanh Kiểu Cũ"))
            {
                Word.Range docRange = doc.Content;
                string[,] convertList = new string[,] {
                    { "hòa", "hoà" }, { "Hòa", "Hoà" }, { "HÒA", "HOÀ" },
                    { "tòa", "toà" }, { "Tòa", "Toà" }, { "TÒA", "TOÀ" },
                    { "thỏa", "thoả" }, { "Thỏa", "Thoả" }, { "THỎA", "THOẢ" },
                    { "xóa", "xoá" }, { "Xóa", "Xoá" }, { "XÓA", "XOÁ" },
                    { "khóa", "khoá" }, { "Khóa", "Khoá" }, { "KHÓA", "KHOÁ" },
                    { "hóa", "hoá" }, { "Hóa", "Hoá" }, { "HÓA", "HOÁ" },
                    { "tỏa", "toả" }, { "Tỏa", "Toả" }, { "TỎA", "TOẢ" },
                    { "dọa", "doạ" }, { "Dọa", "Doạ" }, { "DỌA", "DOẠ" },
                    { "tọa", "toạ" }, { "Tọa", "Toạ" }, { "TỌA", "TOẠ" },
                    { "họa", "hoạ" }, { "Họa", "Hoạ" }, { "HỌA", "HOẠ" },
                    { "lòa", "loà" }, { "Lòa", "Loà" }, { "LÒA", "LOÀ" },
                    { "lóa", "loá" }, { "Lóa", "Loá" }, { "LÓA", "LOÁ" },
                    { "xòa", "xoà" }, { "Xòa", "Xoà" }, { "XÒA", "XOÀ" },
                    { "chõa", "choã" }, { "Chõa", "Choã" }, { "CHÕA", "CHOÃ" },
                    { "đóa", "đoá" }, { "Đóa", "Đoá" }, { "ĐÓA", "ĐOÁ" },
                    { "sóa", "soá" }, { "Sóa", "Soá" }, { "SÓA", "SOÁ" },
                    { "thóa", "thoá" }, { "Thóa", "Thoá" },
                    { "thọa", "thoạ" }, { "Thọa", "Thoạ" },
                    { "hòe", "hoè" }, { "Hòe", "Hoè" }, { "HÒE", "HOÈ" },
                    { "khỏe", "khoẻ" }, { "Khỏe", "Khoẻ" }, { "KHỎE", "KHOẺ" },
                    { "lòe", "loè" }, { "Lòe", "Loè" }, { "LÒE", "LOÈ" },
                    { "lóe", "loé" }, { "Lóe", "Loé" }, { "LÓE", "LOÉ" },
                    { "xòe", "xoè" }, { "Xòe", "Xoè" }, { "XÒE", "XOÈ" },
                    { "xóe", "xoé" }, { "Xóe", "Xoé" }, { "XÓE", "XOÉ" },
                    { "chòe", "chòe" }, { "Chòe", "Chòe" }, { "CHÒE", "CHÒE" },
                    { "chóe", "chóe" }, { "Chóe", "Chóe" }, { "CHÓE", "CHÓE" },
                    { "nhòe", "nhòe" }, { "Nhòe", "Nhòe" }, { "NHÒE", "NHÒE" },
                    { "tóe", "tóe" }, { "Tóe", "Tóe" }, { "TÓE", "TÓE" },
                    { "tòe", "tòe" }, { "Tòe", "Tòe" }, { "TÒE", "TÒE" },
                    { "òa", "oà" }, { "Òa", "Oà" }, { "ÒA", "OÀ" },
                    { "óa", "oá" }, { "Óa", "Oá" }, { "ÓA", "OÁ" },
                    { "ỏa", "oả" }, { "Ỏa", "Oả" }, { "ỎA", "OẢ" },
                    { "õa", "oã" }, { "Õa", "Oã" }, { "ÕA", "OÃ" },
                    { "ọa", "oạ" }, { "Ọa", "Oạ" }, { "ỌA", "OẠ" },
                    { "òe", "oè" }, { "Òe", "Oè" }, { "ÒE", "OÈ" },
                    { "óe", "oé" }, { "Óe", "Oé" }, { "ÓE", "OÉ" },
                    { "ỏe", "oẻ" }, { "Ỏe", "Oẻ" }, { "ỎE", "OẺ" },
                    { "õe", "oẽ" }, { "Õe", "Oẽ" }, { "ÕE", "OẼ" },
                    { "ọe", "oẹ" }, { "Ọe", "Oẹ" }, { "ỌE", "OẸ" }
                };
                for (int i = 0; i < convertList.GetLength(0); i++)
                {
                    ReplaceText(docRange, convertList[i, 0], convertList[i, 1], true, true);
                }

                string[,] convertUy = new string[,] {
                    { "thủy", "thuỷ" }, { "Thủy", "Thuỷ" }, { "THỦY", "THUỶ" },
                    { "hủy", "huỷ" }, { "Hủy", "Huỷ" }, { "HỦY", "HUỶ" },
                    { "ủy", "uỷ" }, { "Ủy", "Uỷ" }, { "ỦY", "UỶ" },
                    { "lũy", "luỹ" }, { "Lũy", "Luỹ" }, { "LŨY", "LUỸ" },
                    { "thụy", "thuỵ" }, { "Thụy", "Thuỵ" }, { "THỤY", "THUỴ" },
                    { "tùy", "tuỳ" }, { "Tùy", "Tuỳ" }, { "TÙY", "TUỲ" },
                    { "túy", "tuý" }, { "Túy", "Tuý" }, { "TÚY", "TUÝ" },
                    { "nhụy", "nhuỵ" }, { "Nhụy", "Nhuỵ" }, { "NHỤY", "NHUỴ" },
                    { "lụy", "luỵ" }, { "Lụy", "Luỵ" }, { "LỤY", "LUỴ" },
                    { "thùy", "thuỳ" }, { "Thùy", "Thuỳ" }, { "THÙY", "THUỲ" }
                };
                for (int i = 0; i < convertUy.GetLength(0); i++)
                {
                    ReplaceText(docRange, convertUy[i, 0], convertUy[i, 1], true, true);
                }

                ApplyClosedSyllableFixes(docRange);
                FixCorruptedQuWords(docRange);
            }
        }

        /// <summary>
        /// Case-sensitive substring replacements that move a mark from 'o' or 'u' onto the vowel
        /// after it when the syllable goes on with a consonant or 'i', e.g. 'khỏang' becomes
        /// 'khoảng' and 'súyt' becomes 'suýt'. Because whole-word matching is off, a pair also
        /// reaches longer words that begin with it: the 'hóan' pair already turns 'hóang' into
        /// 'hoáng'.
        /// </summary>
        private static void ApplyClosedSyllableFixes(Word.Range rng)
        {
            string[,] closedSyllableFixes = new string[,] {
                { "hòan", "hoàn" }, { "Hòan", "Hoàn" }, { "HÒAN", "HOÀN" },
                { "tòan", "toàn" }, { "Tòan", "Toàn" }, { "TÒAN", "TOÀN" },
                { "đòan", "đoàn" }, { "Đòan", "Đoàn" }, { "ĐÒAN", "ĐOÀN" },
                { "khỏan", "khoản" }, { "Khỏan", "Khoản" }, { "KHỎAN", "KHOẢN" },
                { "lọai", "loại" }, { "Lọai", "Loại" }, { "LỌAI", "LOẠI" },
                { "ngọai", "ngoại" }, { "Ngọai", "Ngoại" }, { "NGỌAI", "NGOẠI" },
                { "tóan", "toán" }, { "Tóan", "Toán" }, { "TÓAN", "TOÁN" },
                { "thóat", "thoát" }, { "Thóat", "Thoát" }, { "THÓAT", "THOÁT" },
                { "họat", "hoạt" }, { "Họat", "Hoạt" }, { "HỌAT", "HOẠT" },
                { "thọai", "thoại" }, { "Thọai", "Thoại" }, { "THỌAI", "THOẠI" },
                { "lọat", "loạt" }, { "Lọat", "Loạt" }, { "LỌAT", "LOẠT" },
                { "đọan", "đoạn" }, { "Đọan", "Đoạn" }, { "ĐỌAN", "ĐOẠN" },
                { "khóan", "khoán" }, { "Khóan", "Khoán" }, { "KHÓAN", "KHOÁN" },
                { "xòai", "xoài" }, { "Xòai", "Xoài" }, { "XÒAI", "XOÀI" },
                { "khóai", "khoái" }, { "Khóai", "Khoái" }, { "KHÓAI", "KHOÁI" },
                { "hóan", "hoán" }, { "Hóan", "Hoán" }, { "HÓAN", "HOÁN" },
                { "hóang", "hoáng" }, { "Hóang", "Hoáng" },
                { "khóang", "khoáng" }, { "Khóang", "Khoáng" },
                { "thóang", "thoáng" }, { "Thóang", "Thoáng" },
                { "khỏang", "khoảng" }, { "Khỏang", "Khoảng" },
                { "hỏang", "hoảng" }, { "Hỏang", "Hoảng" },
                { "túyp", "tuýp" }, { "Túyp", "Tuýp" },
                { "súyt", "suýt" }, { "Súyt", "Suýt" }
            };
            for (int i = 0; i < closedSyllableFixes.GetLength(0); i++)
            {
                ReplaceText(rng, closedSyllableFixes[i, 0], closedSyllableFixes[i, 1], true, false);
            }
        }

        /// <summary>
        /// Case-sensitive substring replacements that move a mark written on the 'u' after 'q' onto
        /// the next vowel, e.g. 'qủa' becomes 'quả' and 'Qúy' becomes 'Quý'. Longer forms such as
        /// 'qủang' are rewritten correctly whichever of their pairs runs first, since the shorter
        /// pair produces the same prefix.
        /// </summary>
        private static void FixCorruptedQuWords(Word.Range rng)
        {
            string[,] quFixes = new string[,] {
                { "qủan", "quản" }, { "Qủan", "Quản" }, { "QỦAN", "QUẢN" },
                { "Qúy", "Quý" }, { "qúy", "quý" }, { "QÚY", "QUÝ" },
                { "Qùy", "Quỳ" }, { "qùy", "quỳ" }, { "QÙY", "QUỲ" },
                { "Qủy", "Quỷ" }, { "qủy", "quỷ" }, { "QỦY", "QUỶ" },
                { "Qũy", "Quỹ" }, { "qũy", "quỹ" }, { "QŨY", "QUỸ" },
                { "Qụy", "Quỵ" }, { "qụy", "quỵ" }, { "QỤY", "QUỴ" },
                { "qủa", "quả" }, { "Qủa", "Quả" }, { "QỦA", "QUẢ" },
                { "qúan", "quán" }, { "Qúan", "Quán" }, { "QÚAN", "QUÁN" },
                { "qùa", "quà" }, { "Qùa", "Quà" }, { "QÙA", "QUÀ" },
                { "qúa", "quá" }, { "Qúa", "Quá" }, { "QÚA", "QUÁ" },
                { "qũa", "quã" }, { "Qũa", "Quã" }, { "QŨA", "QUÃ" },
                { "qụa", "quạ" }, { "Qụa", "Quạ" }, { "QỤA", "QUẠ" },
                { "qủang", "quảng" }, { "Qủang", "Quảng" }, { "QỦANG", "QUẢNG" },
                { "qúang", "quáng" }, { "Qúang", "Quáng" }, { "QÚANG", "QUÁNG" },
                { "qùang", "quàng" }, { "Qùang", "Quàng" }, { "QÙANG", "QUÀNG" },
                { "qũang", "quãng" }, { "Qũang", "Quãng" }, { "QŨANG", "QUÃNG" },
                { "qụang", "quạng" }, { "Qụang", "Quạng" }, { "QỤANG", "QUẠNG" },
                { "qúat", "quát" }, { "Qúat", "Quát" }, { "QÚAT", "QUÁT" },
                { "qụat", "quạt" }, { "Qụat", "Quạt" }, { "QỤAT", "QUẠT" },
                { "qúanh", "quánh" }, { "Qúanh", "Quánh" },
                { "qùanh", "quành" }, { "Qùanh", "Quành" },
                { "qủanh", "quảnh" }, { "Qủanh", "Quảnh" },
                { "qụanh", "quạnh" }, { "Qụanh", "Quạnh" },
                { "qúam", "quám" }, { "qủam", "quảm" },
                { "qúap", "quáp" }, { "qụap", "quạp" },
                { "qúe", "qué" }, { "Qúe", "Qué" },
                { "qùe", "què" }, { "Qùe", "Què" },
                { "qủe", "quẻ" }, { "Qủe", "Quẻ" },
                { "qụe", "quẹ" }, { "Qụe", "Quẹ" }
            };
            for (int i = 0; i < quFixes.GetLength(0); i++)
            {
                ReplaceText(rng, quFixes[i, 0], quFixes[i, 1], true, false);
            }
        }

        /// <summary>
        /// Maps each precomposed Vietnamese vowel that carries a mark, and 'đ'/'Đ', to its plain
        /// Latin letter; every other character is left as it is, and null or empty input is
        /// returned unchanged. Example: 'Số: Độc lập' becomes 'So: Doc lap'. A base letter followed
        /// by a separate combining mark is not in the groups, so such text keeps its marks.
        /// </summary>
        private static string RemoveVietnameseDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Element 0 holds the target letters in order, and group i maps to character i-1 of
            // it: group 1 (lower-case a forms) gives 'a', group 12 ('Đ') gives 'D', group 14
            // (upper-case y forms) gives 'Y'. Adding a group without its target letter shifts
            // every mapping after it.
            string[] vnSrcGroups = new string[] {
                "aAeEoOuUiIdDyY",
                "áàạảãâấầậẩẫăắằặẳẵ", "ÁÀẠẢÃÂẤẦẬẨẪĂẮẰẶẲẴ",
                "éèẹẻẽêếềệểễ", "ÉÈẸẺẼÊẾỀỆỂỄ",
                "óòọỏõôốồộổỗơớờợởỡ", "ÓÒỌỎÕÔỐỒỘỔỖƠỚỜỢỞỠ",
                "úùụủũưứừựửữ", "ÚÙỤỦŨƯỨỪỰỬỮ",
                "íìịỉĩ", "ÍÌỊỈĨ",
                "đ", "Đ",
                "ýỳỵỷỹ", "ÝỲỴỶỸ"
            };
            for (int i = 1; i < vnSrcGroups.Length; i++)
            {
                for (int j = 0; j < vnSrcGroups[i].Length; j++)
                {
                    text = text.Replace(vnSrcGroups[i][j], vnSrcGroups[0][i - 1]);
                }
            }
            return text;
        }

        /// <summary>
        /// Draws a rectangle at the selection's position on the page, holding the given text in 13
        /// pt bold Times New Roman in red or black, and leaves the shape selected. Sizes are in
        /// millimetres, 36 × 8.5 by default. All steps share one try, so a COM failure silently
        /// leaves at most a partly formatted shape.
        /// </summary>
        public static void InsertCalloutBox(Word.Application app, string text, bool isRed, float widthMm = 36f, float heightMm = 8.5f)
        {
            if (app == null || app.Documents.Count == 0) return;
            Word.Selection sel = app.Selection;
            if (sel == null) return;

            using (var undoScope = new SafeUndoScope(app, "V-Format Chèn Dấu Chỉ Độ Mật/Khẩn"))
            {
                try
                {
                    float anchorX = 0f;
                    float anchorY = 0f;
                    try
                    {
                        anchorX = Convert.ToSingle(sel.get_Information(Word.WdInformation.wdHorizontalPositionRelativeToPage));
                        anchorY = Convert.ToSingle(sel.get_Information(Word.WdInformation.wdVerticalPositionRelativeToPage));
                    }
                    catch { }

                    // If the position query fails or returns zero or less, the box falls back to
                    // 30 mm from the left and 25 mm from the top.
                    if (anchorX <= 0f) anchorX = UnitConverter.MmToPt(30f);
                    if (anchorY <= 0f) anchorY = UnitConverter.MmToPt(25f);

                    Word.Shape shape = app.ActiveDocument.Shapes.AddShape(
                        (int)Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                        anchorX,
                        anchorY,
                        UnitConverter.MmToPt(widthMm),
                        UnitConverter.MmToPt(heightMm)
                    );
                    
                    // With no wrapping the shape floats over the page and does not push text
                    // aside. Office RGB values pack red + green×256 + blue×65536, so 16777215 is
                    // white and 255 is pure red.
                    shape.WrapFormat.Type = Word.WdWrapType.wdWrapNone;

                    // Style: solid white background
                    shape.Fill.Solid();
                    shape.Fill.ForeColor.RGB = 16777215; // White
                    
                    // Border line color: Red or Black
                    shape.Line.ForeColor.RGB = isRed ? 255 : 0; // BGR R255 G0 B0 or Black
                    shape.Line.Weight = 1.0f; // 1pt solid

                    // Text formatting
                    Word.TextFrame tf = shape.TextFrame;
                    // Zero inner margins, single spacing and no space before or after leave the
                    // text the whole box, which is only 8.5 mm tall by default.
                    tf.MarginTop = 0;
                    tf.MarginBottom = 0;
                    tf.MarginLeft = 0;
                    tf.MarginRight = 0;
                    
                    Word.Range tr = tf.TextRange;
                    tr.Text = text;
                    tr.Font.Name = "Times New Roman";
                    tr.Font.Size = 13f;
                    tr.Font.Bold = 1;
                    tr.Font.Color = isRed ? Word.WdColor.wdColorRed : Word.WdColor.wdColorBlack;
                    tr.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    tr.ParagraphFormat.SpaceBefore = 0;
                    tr.ParagraphFormat.SpaceAfter = 0;
                    tr.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;

                    shape.Select();
                }
                catch { }
            }
        }

        /// <summary>
        /// Replaces the selection with a title paragraph and, when subject is non-empty, a second
        /// paragraph. The title becomes 14 pt bold, centred, with 6 pt before and 3 pt after; the
        /// subject 13 pt bold italic, centred, with 6 pt after.
        /// </summary>
        public static void InsertDocTitle(Word.Selection sel, string title, string subject)
        {
            if (sel == null) return;
            using (var undoScope = new SafeUndoScope(sel.Application, "V-Format Chèn Tên Loại Văn Bản"))
            {
                Word.Range r = sel.Range;
                // Each '\r' ends a paragraph, so within r the title is paragraph 1 and the
                // subject, if any, paragraph 2; the Count check below guards that index.
                r.Text = title + "\r\n" + (string.IsNullOrEmpty(subject) ? "" : subject + "\r\n");

                // Format title
                Word.Paragraph p1 = r.Paragraphs[1];
                p1.Range.Font.Name = "Times New Roman";
                p1.Range.Font.Size = 14f;
                p1.Range.Font.Bold = 1;
                p1.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                p1.Range.ParagraphFormat.SpaceBefore = 6f;
                p1.Range.ParagraphFormat.SpaceAfter = 3f;

                if (!string.IsNullOrEmpty(subject) && r.Paragraphs.Count >= 2)
                {
                    Word.Paragraph p2 = r.Paragraphs[2];
                    p2.Range.Font.Name = "Times New Roman";
                    p2.Range.Font.Size = 13f;
                    p2.Range.Font.Bold = 1;
                    p2.Range.Font.Italic = 1;
                    p2.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    p2.Range.ParagraphFormat.SpaceBefore = 0f;
                    p2.Range.ParagraphFormat.SpaceAfter = 6f;
                }

                r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }
        }

        /// <summary>
        /// Inserts a borderless one-row, two-column table at the selection, with recipients on the
        /// left (75 mm) and the signer block on the right (95 mm). The left cell starts with the
        /// label 'Nơi nhận:' in 12 pt bold italic, followed by noiNhanText in 11 pt. The right cell
        /// is 13 pt bold and centred: signerTitle, empty lines left as signing space, then
        /// signerName.
        /// </summary>
        public static void InsertCustomSignature(Word.Selection sel, string noiNhanText, string signerTitle, string signerName)
        {
            if (sel == null) return;
            using (var undoScope = new SafeUndoScope(sel.Application, "V-Format Chèn Khung Chữ Ký & Nơi Nhận"))
            {
                Word.Range r = sel.Range;
                Word.Table tbl = r.Tables.Add(r, 1, 2, Type.Missing, Type.Missing);
                tbl.Borders.Enable = 0;
                tbl.Columns[1].Width = UnitConverter.MmToPt(75);
                tbl.Columns[2].Width = UnitConverter.MmToPt(95);

                // Column 1: Nơi nhận
                Word.Cell cNoiNhan = tbl.Cell(1, 1);
                cNoiNhan.Range.Text = "Nơi nhận:\r\n" + noiNhanText;
                cNoiNhan.Range.Font.Name = "Times New Roman";
                cNoiNhan.Range.Font.Size = 11f;
                cNoiNhan.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                cNoiNhan.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                // The label is always the cell's first paragraph because the text begins with it;
                // the Count check guards the 1-based index.
                if (cNoiNhan.Range.Paragraphs.Count > 0)
                {
                    Word.Paragraph pNoiNhan = cNoiNhan.Range.Paragraphs[1];
                    pNoiNhan.Range.Font.Bold = 1;
                    pNoiNhan.Range.Font.Italic = 1;
                    pNoiNhan.Range.Font.Size = 12f;
                }

                // Column 2: Chữ ký
                Word.Cell cSigner = tbl.Cell(1, 2);
                cSigner.Range.Text = signerTitle + "\r\n\r\n\r\n\r\n" + signerName;
                cSigner.Range.Font.Name = "Times New Roman";
                cSigner.Range.Font.Size = 13f;
                cSigner.Range.Font.Bold = 1;
                cSigner.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                cSigner.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;

                tbl.Range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                tbl.Range.InsertParagraphAfter();
            }
        }

        /// <summary>
        /// Builds a borderless two-by-two table at the selection. The left column holds the organ
        /// names and the document number; the right column holds either the party heading or the
        /// national motto, and the place-and-date line. Columns are 80 + 90 mm for party documents
        /// and 65 + 105 mm otherwise, 170 mm in both cases.
        /// </summary>
        public static void InsertCustomHeader(Word.Selection sel, string upperOrgan, string lowerOrgan, string docNum, string locationDate, bool isParty, bool isMilitary)
        {
            if (sel == null) return;
            using (var undoScope = new SafeUndoScope(sel.Application, "V-Format Chèn Khung Tiêu Đề Cơ Quan"))
            {
                Word.Range r = sel.Range;
                Word.Table tbl = r.Tables.Add(r, 2, 2, Type.Missing, Type.Missing);
                tbl.Borders.Enable = 0;
                
                tbl.Columns[1].Width = UnitConverter.MmToPt(isParty ? 80 : 65);
                tbl.Columns[2].Width = UnitConverter.MmToPt(isParty ? 90 : 105);

                // 1. Cột trái Dòng 1: Tên cơ quan chủ quản & cấp dưới
                Word.Cell c1 = tbl.Cell(1, 1);
                // upperOrgan is optional: when empty the cell holds only lowerOrgan, otherwise
                // upperOrgan is its first line.
                c1.Range.Text = (string.IsNullOrEmpty(upperOrgan) ? "" : upperOrgan + "\r\n") + lowerOrgan;
                c1.Range.Font.Name = "Times New Roman";
                c1.Range.Font.Size = 12f;
                c1.Range.Font.Bold = 1;
                c1.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                c1.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;

                // 2. Cột trái Dòng 2: Số hiệu văn bản
                Word.Cell c2 = tbl.Cell(2, 1);
                // An empty docNum gets a placeholder. For party documents that is 'Số' plus five
                // spaces, '-' and an ellipsis, which is the five-space form that
                // CleanSpacingErrors protects and restores; otherwise it is 'Số: ... / ...', which
                // has no space before the colon and so passes the audit's 'SO :' check.
                c2.Range.Text = string.IsNullOrEmpty(docNum) ? (isParty ? "Số     -..." : "Số: ... / ...") : docNum;
                c2.Range.Font.Name = "Times New Roman";
                c2.Range.Font.Size = isParty ? 14f : 13f;
                c2.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                c2.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;

                // 3. Cột phải Dòng 1: Quốc hiệu hoặc Tiêu đề Đảng
                Word.Cell c3 = tbl.Cell(1, 2);
                if (isParty)
                {
                    // Party documents get a single 14 pt bold heading where other documents get
                    // the two-line national motto.
                    c3.Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
                    c3.Range.Font.Name = "Times New Roman";
                    c3.Range.Font.Size = 14f;
                    c3.Range.Font.Bold = 1;
                }
                else
                {
                    // The national motto is two paragraphs, the first 12 pt bold and the second 13
                    // pt bold; the Count checks guard the 1-based paragraph indexes.
                    c3.Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc";
                    c3.Range.Font.Name = "Times New Roman";
                    if (c3.Range.Paragraphs.Count > 0)
                    {
                        c3.Range.Paragraphs[1].Range.Font.Size = 12f;
                        c3.Range.Paragraphs[1].Range.Font.Bold = 1;
                    }
                    if (c3.Range.Paragraphs.Count > 1)
                    {
                        c3.Range.Paragraphs[2].Range.Font.Size = 13f;
                        c3.Range.Paragraphs[2].Range.Font.Bold = 1;
                    }
                }
                c3.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                c3.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;

                // 4. Cột phải Dòng 2: Địa danh & ngày tháng
                Word.Cell c4 = tbl.Cell(2, 2);
                // An empty locationDate gets a fill-in line. The cell is 13 pt italic, which is
                // what AuditDocument requires of a cell containing the day, month and year words,
                // so the placeholder passes that check.
                c4.Range.Text = string.IsNullOrEmpty(locationDate) ? "..., ngày ... tháng ... năm 20..." : locationDate;
                c4.Range.Font.Name = "Times New Roman";
                c4.Range.Font.Size = 13f;
                c4.Range.Font.Italic = 1;
                c4.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                c4.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;

                tbl.Range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                tbl.Range.InsertParagraphAfter();
            }
        }

        /// <summary>
        /// Writes the national motto for a personal document at the selection: line one 12.5 pt
        /// bold, line two 13.5 pt bold and underlined with 6 pt after, and, when locationDate is
        /// given, a third line right-aligned in 13 pt italic. Every line is single spaced with no
        /// space before.
        /// </summary>
        public static void InsertPersonalMottoHeader(Word.Selection sel, string locationDate = null)
        {
            if (sel == null) return;
            using (var undoScope = new SafeUndoScope(sel.Application, "V-Format Chèn Tiêu Ngữ Đơn Từ Cá Nhân"))
            {
                Word.Range r = sel.Range;
                string text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc\r\n";
                if (!string.IsNullOrEmpty(locationDate))
                {
                    text += locationDate + "\r\n";
                }
                r.Text = text;

                Word.Paragraph p1 = r.Paragraphs[1];
                p1.Range.Font.Name = "Times New Roman";
                p1.Range.Font.Size = 12.5f;
                p1.Range.Font.Bold = 1;
                p1.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                p1.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                p1.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                p1.Range.ParagraphFormat.SpaceBefore = 0;
                p1.Range.ParagraphFormat.SpaceAfter = 0;

                Word.Paragraph p2 = r.Paragraphs[2];
                p2.Range.Font.Name = "Times New Roman";
                p2.Range.Font.Size = 13.5f;
                p2.Range.Font.Bold = 1;
                p2.Range.Font.Underline = Word.WdUnderline.wdUnderlineSingle;
                p2.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                p2.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                p2.Range.ParagraphFormat.SpaceBefore = 0;
                p2.Range.ParagraphFormat.SpaceAfter = 6;

                if (!string.IsNullOrEmpty(locationDate) && r.Paragraphs.Count >= 3)
                {
                    Word.Paragraph p3 = r.Paragraphs[3];
                    p3.Range.Font.Name = "Times New Roman";
                    p3.Range.Font.Size = 13f;
                    p3.Range.Font.Italic = 1;
                    p3.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                    p3.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphRight;
                    p3.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                    p3.Range.ParagraphFormat.SpaceBefore = 0;
                    p3.Range.ParagraphFormat.SpaceAfter = 6;
                }

                r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }
        }

        /// <summary>
        /// Writes the organisation's contact line into section 1's first-page footer, turning on a
        /// separate first page for that section, and returns at once. Only if that path throws, or
        /// no sections are reported, is the line inserted at the selection instead, with a trailing
        /// paragraph mark. Both paths format it as 11 pt plain left-aligned text with a 0.5 pt rule
        /// above; an empty customInfo gets a placeholder with blank fields.
        /// </summary>
        public static void InsertFooterAgencyInfo(Word.Document doc, Word.Selection sel = null, string customInfo = null)
        {
            if (doc == null) return;
            using (var undoScope = new SafeUndoScope(doc.Application, "V-Format Chèn Thông Tin Chân Trang Cơ Quan"))
            {
                string info = customInfo;
                if (string.IsNullOrEmpty(info))
                {
                    info = "Địa chỉ: ...; Điện thoại: ...; Fax: ...; Email: ...; Website: ...";
                }

                // Priority 1: Insert at document level Section 1 first page footer!
                try
                {
                    if (doc.Sections.Count > 0)
                    {
                        // The separate first page makes the first-page footer carry this line
                        // while later pages keep the primary footer, which this method leaves
                        // alone. ApplyCustomPageNumbering and RemoveAllPageNumbers empty
                        // first-page footers, so running them afterwards can remove the line.
                        Word.Section sec1 = doc.Sections[1];
                        sec1.PageSetup.DifferentFirstPageHeaderFooter = -1; // wdTrue
                        
                        Word.HeaderFooter hfFirst = sec1.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage];
                        Word.Range r = hfFirst.Range;
                        r.Text = info;
                        
                        // Format as plain, regular citation text
                        r.Font.Name = "Times New Roman";
                        r.Font.Size = 11f;
                        r.Font.Bold = 0;
                        r.Font.Italic = 0;
                        r.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                        r.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                        r.ParagraphFormat.SpaceBefore = 4f;
                        r.ParagraphFormat.SpaceAfter = 0f;
                        
                        try
                        {
                            // Thin horizontal line at top of footer
                            Word.Border topBorder = r.ParagraphFormat.Borders[Word.WdBorderType.wdBorderTop];
                            topBorder.LineStyle = Word.WdLineStyle.wdLineStyleSingle;
                            topBorder.LineWidth = Word.WdLineWidth.wdLineWidth050pt;
                            topBorder.Color = Word.WdColor.wdColorAutomatic;
                        }
                        catch { }
                        
                        // Returning here keeps the selection fallback from also running once the
                        // footer was written.
                        return;
                    }
                }
                catch { }

                // Priority 2: Fallback to Word Selection
                if (sel != null)
                {
                    Word.Range r = sel.Range;
                    r.Text = info + "\r\n";
                    r.Font.Name = "Times New Roman";
                    r.Font.Size = 11f;
                    r.Font.Bold = 0;
                    r.Font.Italic = 0;
                    r.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                    r.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                    r.ParagraphFormat.SpaceBefore = 4f;
                    r.ParagraphFormat.SpaceAfter = 0f;
                    
                    try
                    {
                        Word.Border topBorder = r.ParagraphFormat.Borders[Word.WdBorderType.wdBorderTop];
                        topBorder.LineStyle = Word.WdLineStyle.wdLineStyleSingle;
                        topBorder.LineWidth = Word.WdLineWidth.wdLineWidth050pt;
                        topBorder.Color = Word.WdColor.wdColorAutomatic;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Searches a fixed list of 'templates' folders, in order, for templateFileName and creates
        /// a new document from the first file found. It returns false, with the reason in
        /// errorMessage, when no file is found or Word fails. The order is: the executing
        /// assembly's folder, the program and app-data folders from Constants, the application base
        /// folder, one and two levels above the assembly, then a fixed absolute folder.
        /// templateFileName must not be null, since Path.Combine throws on null while the list is
        /// built outside any try.
        /// </summary>
        public static bool OpenTemplate(Word.Application app, string templateFileName, out string errorMessage)
        {
            errorMessage = null;
            if (app == null)
            {
                errorMessage = "Ứng dụng Word chưa sẵn sàng.";
                return false;
            }

            string dllDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string[] possiblePaths = new string[]
            {
                Path.Combine(dllDir, "templates", templateFileName),
                Path.Combine(Constants.ProgramDirectory, "templates", templateFileName),
                Path.Combine(Constants.AppDataDirectory, "templates", templateFileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", templateFileName),
                Path.Combine(dllDir, "..", "templates", templateFileName),
                Path.Combine(dllDir, "..", "..", "templates", templateFileName),
                Path.Combine(@"d:\Tool\V-Format\templates", templateFileName)
            };

            string fullPath = null;
            foreach (string p in possiblePaths)
            {
                // Each probe has its own try, so a candidate whose path is invalid is skipped and
                // the search goes on.
                try
                {
                    if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    {
                        // GetFullPath normalises the '..' candidates into an absolute path before
                        // it is handed to Word.
                        fullPath = Path.GetFullPath(p);
                        break;
                    }
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
            {
                try
                {
                    // Documents.Add treats the file as a template: Word creates a new unsaved
                    // document based on it rather than opening the file itself.
                    app.Documents.Add(fullPath, Type.Missing, Type.Missing, Type.Missing);
                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Không thể mở biểu mẫu: " + ex.Message;
                    return false;
                }
            }
            else
            {
                errorMessage = $"Không tìm thấy tệp biểu mẫu '{templateFileName}' trong thư mục templates.";
                return false;
            }
        }

        /// <summary>
        /// Checks page size, margins, table cells and the first 30 paragraphs against the rule
        /// pack, adds a prefixed Word comment at each problem, and returns a text report. The
        /// document changes only through the added comments. ok counts the two page checks alone;
        /// err counts every problem whether or not its comment could be added, so the comment total
        /// in the report can be lower than err.
        /// </summary>
        public static string AuditDocument(Word.Document doc, RulePackType rulePack)
        {
            if (doc == null) return "Không có tài liệu nào đang mở.";

            var report = new System.Text.StringBuilder();
            report.AppendLine("=== BÁO CÁO RÀ SOÁT THỂ THỨC V-FORMAT ===");
            // The report header names the standard for the rule pack; any pack other than military
            // and party gets the third label.
            report.AppendLine("Quy chuẩn kiểm tra: " + (rulePack == RulePackType.Rule68BQP_Military ? "Thông tư 68/2023/TT-BQP (Quân đội)" : rulePack == RulePackType.Directive05HD_Party ? "Hướng dẫn 05-HD/VPTW (Văn bản Đảng)" : "Nghị định 30/2020/NĐ-CP (Hành chính Nhà nước)"));
            report.AppendLine("Thời gian rà soát: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            report.AppendLine("--------------------------------------------------");

            int ok = 0;
            int err = 0;
            int commentsAdded = 0;

            // Local action to add Word comment
            Action<Word.Range, string> addErrorComment = (rng, msg) => {
                try
                {
                    rng.Document.Comments.Add(rng, "[V-FORMAT] " + msg);
                    commentsAdded++;
                }
                catch { }
            };

            // 1. Check Page Setup (Paper Size and Margins)
            try
            {
                // doc.PageSetup is read at document level. A4 passes either by paper-size code or
                // by width and height each within 5 pt of 210 × 297 mm, so a custom-size page with
                // A4 dimensions still counts.
                Word.PageSetup ps = doc.PageSetup;
                bool isA4 = ps.PaperSize == Word.WdPaperSize.wdPaperA4 || (Math.Abs(ps.PageWidth - UnitConverter.MmToPt(210)) < 5 && Math.Abs(ps.PageHeight - UnitConverter.MmToPt(297)) < 5);
                if (isA4)
                {
                    report.AppendLine(" [ĐẠT] Khổ giấy: Chuẩn A4 (210 x 297 mm).");
                    ok++;
                }
                else
                {
                    report.AppendLine(" [CẢNH BÁO] Khổ giấy: Chưa đúng khổ A4 tiêu chuẩn (cần chỉnh sang A4).");
                    err++;
                    // Page-level problems have no specific text location, so they are attached to
                    // the first paragraph; with no paragraphs the error is counted but no comment
                    // is added.
                    if (doc.Paragraphs.Count > 0) addErrorComment(doc.Paragraphs[1].Range, "Khổ giấy chưa chuẩn A4. Cần chỉnh sang khổ A4 (210 x 297 mm).");
                }

                float top = UnitConverter.PtToMm(ps.TopMargin);
                float bottom = UnitConverter.PtToMm(ps.BottomMargin);
                float left = UnitConverter.PtToMm(ps.LeftMargin);
                float right = UnitConverter.PtToMm(ps.RightMargin);

                // Load personalization
                MelleRix.Core.Personalization.UserPersonalization persAudit = null;
                try
                {
                    MelleRix.Core.Serialization.JsonProfileRepository repo = new MelleRix.Core.Serialization.JsonProfileRepository();
                    persAudit = repo.LoadPersonalization();
                }
                catch { }

                bool marginsOk = false;
                string marginDesc = "";
                MelleRix.Core.Personalization.MarginProfile auditMarginProf = persAudit?.GetActiveMargins(rulePack);
                
                // A profile with UseCustomMargins and an active margin set is checked against that
                // set alone. Otherwise each rule-pack branch uses the profile's active margins
                // when present and 20/20/30/15 mm when not. Every branch allows 2 mm per side: a
                // left margin of 31.5 mm against a 30 mm target passes, 32.5 mm fails.
                if (persAudit != null && persAudit.UseCustomMargins && auditMarginProf != null)
                {
                    marginDesc = $"Cài đặt cá nhân mặc định (Trên {auditMarginProf.MarginTopMm}mm, Dưới {auditMarginProf.MarginBottomMm}mm, Trái {auditMarginProf.MarginLeftMm}mm, Phải {auditMarginProf.MarginRightMm}mm)";
                    marginsOk = Math.Abs(top - auditMarginProf.MarginTopMm) <= 2.0f && 
                                Math.Abs(bottom - auditMarginProf.MarginBottomMm) <= 2.0f && 
                                Math.Abs(left - auditMarginProf.MarginLeftMm) <= 2.0f && 
                                Math.Abs(right - auditMarginProf.MarginRightMm) <= 2.0f;
                }
                else if (rulePack == RulePackType.Directive05HD_Party)
                {
                    float targetTop = (auditMarginProf != null) ? auditMarginProf.MarginTopMm : 20.0f;
                    float targetBottom = (auditMarginProf != null) ? auditMarginProf.MarginBottomMm : 20.0f;
                    float targetLeft = (auditMarginProf != null) ? auditMarginProf.MarginLeftMm : 30.0f;
                    float targetRight = (auditMarginProf != null) ? auditMarginProf.MarginRightMm : 15.0f;

                    marginDesc = $"Hướng dẫn 05-HD/VPTW (Trên {targetTop}mm, Dưới {targetBottom}mm, Trái {targetLeft}mm, Phải {targetRight}mm)";
                    marginsOk = Math.Abs(top - targetTop) <= 2.0f && 
                                Math.Abs(bottom - targetBottom) <= 2.0f && 
                                Math.Abs(left - targetLeft) <= 2.0f && 
                                Math.Abs(right - targetRight) <= 2.0f;
                }
                else if (rulePack == RulePackType.Rule68BQP_Military)
                {
                    float targetTop = (auditMarginProf != null) ? auditMarginProf.MarginTopMm : 20.0f;
                    float targetBottom = (auditMarginProf != null) ? auditMarginProf.MarginBottomMm : 20.0f;
                    float targetLeft = (auditMarginProf != null) ? auditMarginProf.MarginLeftMm : 30.0f;
                    float targetRight = (auditMarginProf != null) ? auditMarginProf.MarginRightMm : 15.0f;

                    marginDesc = $"Thông tư 68/2023/TT-BQP (Trên {targetTop}mm, Dưới {targetBottom}mm, Trái {targetLeft}mm, Phải {targetRight}mm)";
                    marginsOk = Math.Abs(top - targetTop) <= 2.0f && 
                                Math.Abs(bottom - targetBottom) <= 2.0f && 
                                Math.Abs(left - targetLeft) <= 2.0f && 
                                Math.Abs(right - targetRight) <= 2.0f;
                }
                else // Default Decree 30/2020/ND-CP tolerances
                {
                    float targetTop = (auditMarginProf != null) ? auditMarginProf.MarginTopMm : 20.0f;
                    float targetBottom = (auditMarginProf != null) ? auditMarginProf.MarginBottomMm : 20.0f;
                    float targetLeft = (auditMarginProf != null) ? auditMarginProf.MarginLeftMm : 30.0f;
                    float targetRight = (auditMarginProf != null) ? auditMarginProf.MarginRightMm : 15.0f;

                    marginDesc = $"Nghị định 30/2020/NĐ-CP (Trên {targetTop}mm, Dưới {targetBottom}mm, Trái {targetLeft}mm, Phải {targetRight}mm)";
                    // This branch also accepts any page inside fixed ranges: top and bottom 19–26
                    // mm, left 29–36 mm, right 14–21 mm. Example: ApplyPageSetupA4's 20/20/30/20
                    // for this pack is 5 mm off the 15 mm right target, so it passes only through
                    // these ranges.
                    marginsOk = (Math.Abs(top - targetTop) <= 2.0f && Math.Abs(bottom - targetBottom) <= 2.0f && Math.Abs(left - targetLeft) <= 2.0f && Math.Abs(right - targetRight) <= 2.0f) ||
                                   (top >= 19f && top <= 26f && bottom >= 19f && bottom <= 26f && left >= 29f && left <= 36f && right >= 14f && right <= 21f);
                }

                if (marginsOk)
                {
                    report.AppendLine(string.Format(" [ĐẠT] Căn lề 4 phía: Trên {0:F1}mm, Dưới {1:F1}mm, Trái {2:F1}mm, Phải {3:F1}mm (Khớp chuẩn {4}).", top, bottom, left, right, marginDesc));
                    ok++;
                }
                else
                {
                    report.AppendLine(string.Format(" [CẢNH BÁO] Căn lề: Trên {0:F1}mm, Dưới {1:F1}mm, Trái {2:F1}mm, Phải {3:F1}mm (Chưa khớp {4}).", top, bottom, left, right, marginDesc));
                    err++;
                    if (doc.Paragraphs.Count > 0) addErrorComment(doc.Paragraphs[1].Range, $"Căn lề chưa đúng chuẩn (Hiện tại: Trên {top:F1}mm, Dưới {bottom:F1}mm, Trái {left:F1}mm, Phải {right:F1}mm). Tiêu chuẩn áp dụng: {marginDesc}.");
                }
            }
            catch { }

            // 2. Scan Tables for Quốc hiệu, Thể loại, Tiêu ngữ, Ngày tháng & Số hiệu
            try
            {
                foreach (Word.Table tbl in doc.Tables)
                {
                    // Addressing cells by row and column number throws on tables with merged or
                    // uneven cells; the inner try skips those cells and the scan continues.
                    for (int r = 1; r <= tbl.Rows.Count; r++)
                    {
                        for (int c = 1; c <= tbl.Columns.Count; c++)
                        {
                            try
                            {
                                Word.Cell cell = tbl.Cell(r, c);
                                // Word's end-of-cell marker, '\r' followed by '\a', is removed;
                                // diacritics are then stripped and the text is upper-cased so the
                                // checks match plain ASCII phrases. Example: 'Độc lập - Tự do -
                                // Hạnh phúc' becomes 'DOC LAP - TU DO - HANH PHUC'.
                                string rawText = (cell.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                                string normText = RemoveVietnameseDiacritics(rawText).ToUpperInvariant();

                                // A. Check Quốc hiệu
                                if (normText.Contains("CONG HOA XA HOI") || normText.Contains("DANG CONG SAN"))
                                {
                                    // Font.Bold is 0 only when nothing in the range is bold; a
                                    // cell with mixed bolding reports another value and is not
                                    // flagged.
                                    if (cell.Range.Font.Bold == 0)
                                    {
                                        err++;
                                        addErrorComment(cell.Range, "Quốc hiệu / Tiêu đề Đảng phải in đậm (Bold), in hoa toàn bộ.");
                                    }
                                }

                                // B. Check Tiêu ngữ
                                if (normText.Contains("DOC LAP - TU DO") || normText.Contains("DOC LAP"))
                                {
                                    if (cell.Range.Font.Bold == 0)
                                    {
                                        err++;
                                        addErrorComment(cell.Range, "Tiêu ngữ phải in đậm, chữ cái đầu viết hoa, có gạch nối cách đều (Độc lập - Tự do - Hạnh phúc).");
                                    }
                                }

                                // C. Check Số hiệu (Số: / Số -)
                                if (normText.Contains("SO :"))
                                {
                                    // 'SO :' comes from 'Số :' once the accents are stripped, i.e.
                                    // a space before the colon; it is counted whatever the
                                    // formatting.
                                    err++;
                                    addErrorComment(cell.Range, "Không để dấu cách trước dấu hai chấm ở số văn bản (viết đúng: 'Số:').");
                                }

                                // D. Check Ngày tháng địa danh
                                if (normText.Contains("NGAY") && normText.Contains("THANG") && normText.Contains("NAM") && cell.Range.Font.Italic == 0)
                                {
                                    // A cell containing the day, month and year words with no
                                    // italic at all is flagged; a partly italic cell passes.
                                    err++;
                                    addErrorComment(cell.Range, "Địa danh và ngày tháng năm phải in nghiêng (Italic), chữ thường, cỡ 13-14pt.");
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // 3. Scan Paragraphs for Tên loại văn bản, Kính gửi, Nơi nhận
            try
            {
                // Only the first 30 paragraphs are checked, and a paragraph whose cleaned text is
                // two characters or fewer is skipped.
                int maxChk = Math.Min(doc.Paragraphs.Count, 30);
                for (int i = 1; i <= maxChk; i++)
                {
                    try
                    {
                        Word.Paragraph p = doc.Paragraphs[i];
                        string rawText = (p.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        string normText = RemoveVietnameseDiacritics(rawText).ToUpperInvariant();

                        if (normText.Length > 2)
                        {
                            // A. Font type standard
                            if (!p.Range.Font.Name.ToLowerInvariant().Contains("times"))
                            {
                                // Any font name that does not contain 'times' is flagged; a
                                // paragraph that mixes fonts reports an empty name and is flagged
                                // as well.
                                err++;
                                addErrorComment(p.Range, "Phông chữ '" + p.Range.Font.Name + "' chưa đúng quy định (cần dùng Times New Roman).");
                            }

                            // B. Check Tên loại văn bản (Quyết định, Nghị quyết, Tờ trình, Kế hoạch)
                            if (normText == "QUYET DINH" || normText.StartsWith("QUYET DINH ") ||
                                normText == "NGHI QUYET" || normText.StartsWith("NGHI QUYET ") ||
                                normText == "TO TRINH" || normText.StartsWith("TO TRINH ") ||
                                normText == "KE HOACH" || normText.StartsWith("KE HOACH "))
                            {
                                // The four type names match alone or followed by a space, so a
                                // longer paragraph starting with one of them, such as 'QUYET DINH
                                // VE ...', is checked for bold too.
                                if (p.Range.Font.Bold == 0)
                                {
                                    err++;
                                    addErrorComment(p.Range, "Tên loại văn bản phải in đậm (Bold), căn giữa.");
                                }
                            }

                            // C. Nơi nhận phải nghiêng
                            if (normText.StartsWith("NOI NHAN"))
                            {
                                // The label must be both bold and italic; a range with no bold at
                                // all or no italic at all raises the error.
                                if (p.Range.Font.Italic == 0 || p.Range.Font.Bold == 0)
                                {
                                    err++;
                                    addErrorComment(p.Range, "Từ 'Nơi nhận:' phải in đậm và nghiêng (Italic).");
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Report Total
            report.AppendLine("--------------------------------------------------");
            // ok can reach at most 2, so the pass count in the summary reflects only the paper
            // size and margin checks.
            report.AppendLine($"Tổng kết: {ok} tiêu chuẩn ĐẠT, {err} lỗi/cảnh báo được phát hiện.");
            if (commentsAdded > 0)
            {
                report.AppendLine($"Đã đính kèm {commentsAdded} ghi chú (Word Comments) trực tiếp vào các dòng bị lỗi thể thức trên văn bản!");
            }
            if (err > 0)
            {
                report.AppendLine("Gợi ý: Bấm nút 'Chuẩn Hóa Tự Động' để V-Format tự động khắc phục 100% các lỗi trên chỉ với 1-Click!");
            }
            else
            {
                report.AppendLine("Chúc mừng! Văn bản đạt chuẩn thể thức 100%!");
            }

            return report.ToString();
        }
    }
}
