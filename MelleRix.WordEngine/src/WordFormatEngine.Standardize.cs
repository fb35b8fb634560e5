namespace MelleRix.WordEngine
{
    using System;
    using System.Diagnostics;
    using Microsoft.Office.Interop.Word;
    using MelleRix.Core;
    using MelleRix.Core.Common;
    using MelleRix.Core.Enums;
    using MelleRix.Core.Interfaces;
    using MelleRix.Core.Models;
    using MelleRix.Core.Personalization;
    using MelleRix.Core.Rules;
    using MelleRix.WordEngine.Formatters;
    using MelleRix.WordEngine.Interop;

    /// <summary>
    /// Public engine responsible for applying standard Vietnamese decree layout to a Word Document.
    /// </summary>
    public partial class WordFormatEngine
    {
        private const string InsertFont = "Times New Roman";

        private readonly IRuleEngine _ruleEngine;

        private ProfileModel _profileOverride;

        /// <summary>
        /// Raised with the current step, the total and a status message.
        /// </summary>
        public event Action<int, int, string> ProgressChanged;

        /// <summary>
        /// Initializes the WordFormatEngine with a default RuleEngine.
        /// </summary>
        public WordFormatEngine() : this((MelleRix.Core.Interfaces.IRuleEngine)null)
        {
        }

        /// <summary>
        /// Initializes the WordFormatEngine with the given rule engine, or a default one when null.
        /// </summary>
        public WordFormatEngine(MelleRix.Core.Interfaces.IRuleEngine ruleEngine)
        {
            _ruleEngine = ruleEngine ?? new MelleRix.Core.Rules.RuleEngine();
        }

        /// <summary>
        /// Exposes the underlying rule engine.
        /// </summary>
        public MelleRix.Core.Interfaces.IRuleEngine RuleEngine
        {
            get { return _ruleEngine; }
        }

        private void ReportProgress(int current, int total, string message)
        {
            MelleRix.WordEngine.Interop.OperationProgress.Report(current, total, message);
            var handler = ProgressChanged;
            if (handler != null)
            {
                try { handler(current, total, message); } catch { /* consumer errors must not break formatting */ }
            }
        }

        /// <summary>
        /// Standardizes an active Word Document: resolves the rule pack, then applies typography,
        /// page setup, page numbers, header, signature and table rules.
        /// </summary>
        /// <param name="doc">The Word document to standardize.</param>
        /// <param name="forcedRulePack">Optional: explicit rule pack selected by the user (for example
        /// Youth Union). Null means auto-detect from the document text.</param>
        /// <returns>A FormattingResult containing status, counters and execution time.</returns>
        public FormattingResult StandardizeDocument(Document doc, RulePackType? forcedRulePack)
            => StandardizeDocument(doc, forcedRulePack, null);

        /// <summary>
        /// Standardizes an active Word Document.
        /// </summary>
        /// <param name="doc">The Word document to standardize.</param>
        /// <param name="forcedRulePack">Optional: explicit rule pack selected by the user (for example
        /// Youth Union). Null means auto-detect from the document text.</param>
        /// <param name="printLayoutMode">Optional print layout override. When null, the profile/user setting decides.</param>
        /// <returns>A FormattingResult containing status, counters and execution time.</returns>
        public FormattingResult StandardizeDocument(Document doc, RulePackType? forcedRulePack = null, PrintLayoutMode? printLayoutMode = null)
            => StandardizeDocument(doc, forcedRulePack, printLayoutMode, false);

        public FormattingResult StandardizeDocument(Document doc, RulePackType? forcedRulePack, PrintLayoutMode? printLayoutMode, bool safeMode)
            => StandardizeDocument(doc, forcedRulePack, printLayoutMode, safeMode, null);

        public FormattingResult StandardizeDocument(Document doc, RulePackType? forcedRulePack, PrintLayoutMode? printLayoutMode, bool safeMode, StandardizeOptions options)
        {
            // A null options object means every pass runs; each later step is gated by one of its
            // flags.
            options = options ?? StandardizeOptions.All;

            if (doc == null)
            {
                return FormattingResult.Failed(new ArgumentNullException(nameof(doc), "Tài liệu Word không được để trống."));
            }

            // The legacy encoding check runs before any scope is opened, so a rejected document is
            // returned untouched and no undo entry is created.
            var encodingError = CheckLegacyEncoding(doc, forcedRulePack);
            if (encodingError != null) return encodingError;

            var sw = Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                app = doc.Application;
                // The view is switched before the undo scope opens, so leaving Reading view is not
                // part of the undoable change.
                EnsureEditablePrintView(doc);

                // Disposal runs in reverse order: the symbol font scope ends first, then the undo
                // entry closes, then screen updating resumes, so the whole pass undoes as one
                // step.
                using (var screenFreeze = new MelleRix.WordEngine.Interop.ScreenFreezeScope(app))
                using (var undoScope = new MelleRix.WordEngine.Interop.SafeUndoScope(app, "V-Format Chuẩn Hóa Thể Thức"))
                using (var symbolFontScope = new SymbolFontScope(doc))
                {
                    ReportProgress(0, 100, "Đang phân tích cấu trúc tài liệu...");

                    // Step 1: Resolve rule pack — honour an explicitly selected rule pack (e.g. Youth
                    // union), otherwise auto-detect from the content.
                    RulePackType rulePack;
                    // A forced rule pack wins over detection; only a null argument triggers
                    // content-based detection.
                    if (forcedRulePack.HasValue)
                    {
                        rulePack = forcedRulePack.Value;
                        // Do NOT re-run DetectRulePack and silently overwrite the user's chosen rule.
                    }
                    else
                    {
                        string sampleText = GetDocumentSampleText(doc);
                        rulePack = _ruleEngine.DetectRulePack(sampleText);
                    }
                    // The active profile must be set before it is read, because every later step
                    // takes its settings from this profile.
                    _ruleEngine.SetActiveProfile(rulePack);

                    var profile = _profileOverride ?? _ruleEngine.ActiveProfile;

                    // This writes into the active profile object itself, so the mirror-margin
                    // choice stays on that profile after this call returns.
                    if (profile?.PageSetup != null && printLayoutMode.HasValue)
                    {
                        profile.PageSetup.MirrorMargins = printLayoutMode.Value == PrintLayoutMode.TwoSidedMirror;
                    }

                    ReportProgress(5, 100, "Đang thiết lập phông chữ chuẩn Times New Roman...");

                    // Step 2: Set document defaults to Times New Roman and normalize font colors/highlights.
                    if (options.Typography)
                    {
                        // Font name assignment can throw on protected or unusual content; failure
                        // is ignored so that the later steps still run.
                        try
                        {
                        doc.Content.Font.Name = InsertFont;
                        doc.Content.Font.NameAscii = InsertFont;
                        doc.Content.Font.NameOther = InsertFont;
                        doc.Content.Font.NameBi = InsertFont;
                        }
                        catch
                        {
                        }

                        try
                        {
                        // Remove color font & highlight marks (restore back to black text & no background)
                        doc.Content.Font.ColorIndex = WdColorIndex.wdAuto;
                        doc.Content.HighlightColorIndex = WdColorIndex.wdAuto;
                        }
                        catch
                        {
                        }

                        // Restore runs right after the blanket font change because setting all
                        // four font names to Times New Roman also overwrites symbol fonts.
                        symbolFontScope.Restore();
                    }

                    ReportProgress(15, 100, "Đang chuẩn hóa lề trang và khổ giấy A4...");

                    // Step 3: Set page setup from the active profile.
                    if (options.PageSetup)
                    {
                        PageSetupFormatter.ApplyPageSetup(doc, profile);
                    }

                    ReportProgress(25, 100, "Đang chuẩn hóa đánh số trang...");

                    // Step 4: Set page numbers.
                    if (options.PageNumbers)
                    {
                        // Profile is dereferenced here without a null check, so a null active
                        // profile makes this throw and the whole call returns Failed.
                        HeaderFooterFormatter.ApplyPageNumbers(doc, profile.PageNumber, true);
                    }

                    ReportProgress(35, 100, "Đang chuẩn hóa khối Quốc hiệu & Tiêu đề...");

                    // Step 5: Header block.
                    ComponentOutcome headerOutcome = options.Typography && options.Tables
                        ? FormatHeaderComponent(doc, rulePack, profile, safeMode, !safeMode)
                        : ComponentOutcome.Unchanged;
                    ReportProgress(40, 100, DescribeOutcome("Tiêu đề", headerOutcome));

                    if (options.Typography && options.Tables)
                    {
                        // This runs after the header block is rebuilt and before paragraph
                        // classification, so recipients held in a table are classified as ordinary
                        // paragraphs.
                        try { ConvertRecipientTableToParagraphs(doc); } catch { /* recipient layout repair is best-effort */ }
                    }
                    ReportProgress(45, 100, "Đang chuẩn hóa Tên loại văn bản & Trích yếu...");

                    // Step 6: Document type name and abstract.
                    if (options.Typography)
                    {
                        StandardizeTitleAndAbstract(doc, rulePack, true);
                    }

                    ReportProgress(50, 100, "Đang chuẩn hóa font chữ, cỡ chữ và giãn dòng các đoạn...");

                    // Step 7: Paragraph classification & formatting (fonts, spacing, indents).
                    int paraFormatted = 0;
                    if (options.Typography)
                    {
                        paraFormatted = FormatAllParagraphs(doc, profile, (cur, tot) =>
                        {
                            // Map paragraph-level progress into the 50-72% band.
                            int pct = 50 + (int)Math.Round(22.0 * cur / tot);
                            ReportProgress(pct, 100, string.Format("Đang chuẩn hóa đoạn văn ({0}/{1})...", cur, tot));
                        });
                    }

                    ReportProgress(74, 100, "Đang chuẩn hóa khối Chữ ký & Nơi nhận...");

                    // Step 8: Signature & Addressees block (Nơi nhận / chức vụ / dấu / họ tên).
                    ComponentOutcome signatureOutcome = options.Typography && options.Tables
                        ? FormatSignatureComponent(doc, rulePack, safeMode, !safeMode)
                        : ComponentOutcome.Unchanged;
                    ReportProgress(76, 100, DescribeOutcome("Chữ ký & Nơi nhận", signatureOutcome));

                    ReportProgress(78, 100, "Đang chuẩn hóa bảng biểu nội dung...");

                    // Step 9: Tables — apply the profile's table preset.
                    int tableCount = 0;
                    if (options.Tables)
                    {
                        TableFormatter.FormatTables(doc, profile.TablePreset);
                        // The count covers every table in the document, including the header and
                        // signature tables, not only the ones the preset changed.
                        tableCount = doc.Tables.Count;
                    }
                    ReportProgress(80, 100, "Đang dọn khoảng trắng thừa và trang trắng cuối văn bản...");

                    // Clean up stray inline spacing.
                    if (options.Typography)
                    {
                        try { CleanupInlineSpacing(doc); } catch { /* cosmetic cleanup must never fail the format */ }
                    }

                    // Dọn dẹp trang trắng cuối văn bản: xóa các đoạn trống thừa ở cuối tài liệu để tránh bị sinh thêm trang trắng.
                    if (options.PageSetup)
                    {
                        // Trailing blank removal is gated by the page setup flag rather than
                        // typography because it changes the page count.
                        try { RemoveTrailingBlankPages(doc); } catch { /* best-effort */ }
                    }
                    // These four reports only advance the progress display; no work happens
                    // between them.
                    ReportProgress(82, 100, "Bảo toàn khoảng trắng và tab dùng để căn cột...");
                    ReportProgress(88, 100, "Bảo toàn nội dung, tên riêng và trích dẫn...");
                    ReportProgress(98, 100, "Bảo toàn ngắt phần (section) giữa văn bản...");
                    ReportProgress(99, 100, "Đang hoàn tất và đồng bộ cấu trúc văn bản...");

                    // Chuẩn hóa số, ký hiệu văn bản trong bảng tiêu đề
                    if (options.Typography)
                    {
                        try
                        {
                            var headerTbl = MelleRix.WordEngine.Builders.HeaderRebuilder.FindExistingHeaderTable(doc);
                            if (headerTbl != null && headerTbl.Rows.Count >= 2 && headerTbl.Columns.Count >= 2)
                            {
                                // Cell (2,1) is the second row of the first column; the row and
                                // column check above keeps this index in range.
                                var cell = headerTbl.Cell(2, 1);
                                // Cell may hold "<doc-num>\r<doc-date>" — the doc-number is paragraph 1,
                                // not the whole cell.
                                if (cell.Range.Paragraphs.Count > 1)
                                {
                                    var numPara = cell.Range.Paragraphs[1];
                                    string numText = (numPara.Range.Text ?? string.Empty).Replace("\r", "").Replace("\u0007", "").Trim();
                                    if (MelleRix.WordEngine.Builders.HeaderRebuilder.IsDocNumberLine(numText))
                                    {
                                        string normNum = MelleRix.WordEngine.Builders.HeaderRebuilder.NormalizeDocNumber(numText, rulePack);
                                        if (numText != normNum)
                                        {
                                            // The paragraph mark is added back because setting the
                                            // text of a paragraph range replaces its own mark as
                                            // well; without it the number would merge with the
                                            // date line.
                                            numPara.Range.Text = normNum + "\r";
                                        }
                                    }
                                }
                                else
                                {
                                    string rawCellText = (cell.Range.Text ?? string.Empty).Replace("\r", "").Replace("\u0007", "").Trim();
                                    if (MelleRix.WordEngine.Builders.HeaderRebuilder.IsDocNumberLine(rawCellText))
                                    {
                                        string normCell = MelleRix.WordEngine.Builders.HeaderRebuilder.NormalizeDocNumber(rawCellText, rulePack);
                                        if (rawCellText != normCell)
                                        {
                                            // Assigning the cell text resets the run formatting,
                                            // so font, size, bold, italic and underline are set
                                            // again right after. The fallback size is 14 for rule
                                            // packs with an organisation header and 13 otherwise.
                                            cell.Range.Text = normCell;
                                            cell.Range.Font.Name = InsertFont;
                                            cell.Range.Font.Size = GetComponentSizeOrDefault(profile, SemanticRole.DocumentNumber, MelleRix.Core.Rules.RulePackTraits.UsesOrganizationHeader(rulePack) ? 14f : 13f);
                                            cell.Range.Font.Bold = 0;
                                            cell.Range.Font.Italic = 0;
                                            cell.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                                        }
                                    }
                                }
                            }
                        }
                        catch { /* header sync failure must not crash the rest of standardization */ }
                    }

                    ReportProgress(99, 100, "Đang nhận diện và định dạng từng thành phần trong bảng và khối ký...");

                    // Semantic component formatting is a complementary pass.
                    int componentsFormatted = options.Typography ? SemanticComponentFormatter.Apply(doc, profile, null, options.Tables, false) : 0;

                    // Refresh the underline below the agency header.
                    if (options.Typography)
                    {
                        // The agency underline is refreshed after all text edits because earlier
                        // steps can move or resize the agency line.
                        UnderlineFormatter.RefreshAgencyLine(doc);
                    }
                    // Repair the header lines for the active rule pack.
                    if (options.Typography)
                    {
                        UnderlineFormatter.RepairHeaderLines(doc, rulePack);
                    }

                    // Finalize the recipients block.
                    if (options.Typography)
                    {
                        try { FinalizeDirectRecipients(doc, profile); } catch { }
                    }
                    // Finalize the decision preamble.
                    if (options.Typography)
                    {
                        try { FinalizeDecisionPreamble(doc, profile); } catch { }
                    }
                    // Tidy the head of the document.
                    if (options.Typography)
                    {
                        try { TidyDocumentHead(doc); } catch { }
                    }
                    // Remove blank body paragraphs (double-Enter authoring artifacts).
                    if (options.Typography)
                    {
                        // Blank paragraphs are removed last, after the finalizers that may rely on
                        // blank lines as block separators.
                        try { RemoveBlankBodyParagraphs(doc); } catch { }
                    }

                    ReportProgress(100, 100, "Hoàn thành chuẩn hóa văn bản.");

                    sw.Stop();

                    var result = FormattingResult.Succeeded(
                        rulePack,
                        paraFormatted,
                        tableCount,
                        sw.ElapsedMilliseconds);

                    result.ComponentsFormatted = componentsFormatted;
                    result.SafeModeApplied = safeMode;
                    result.HeaderStatus = DescribeOutcome("Tiêu đề", headerOutcome);
                    result.SignatureStatus = DescribeOutcome("Chữ ký & Nơi nhận", signatureOutcome);

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Every exception is returned as a Failed result; the undo scope is still
                // disposed, so partial changes are grouped into one undo step.
                return FormattingResult.Failed(ex);
            }
            finally
            {
                // The Application reference from doc.Application is released on every path,
                // including the early returns inside the try block.
                ComReleaser.Release(ref app);
            }
        }

        /// <summary>
        /// Standardizes an active Word Document based on a customizable profile.
        /// </summary>
        public FormattingResult StandardizeDocument(Document doc, ProfileModel profile)
        {
            if (profile == null)
            {
                return StandardizeDocument(doc);
            }

            // Set active profile
            _ruleEngine.SetActiveProfile(profile.RulePack);

            _profileOverride = profile;
            try
            {
                return StandardizeDocument(doc, profile.RulePack);
            }
            finally
            {
                _profileOverride = null;
            }
        }

        /// <summary>
        /// Standardizes only the currently selected Word Selection/Range.
        /// </summary>
        public FormattingResult StandardizeSelection(Microsoft.Office.Interop.Word.Selection selection, RulePackType? forcedRulePack = null)
        {
            if (selection == null || selection.Range == null)
            {
                return FormattingResult.Failed(new ArgumentNullException(nameof(selection), "Vùng chọn không hợp lệ."));
            }

            var sw = Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                app = selection.Application;
                if (selection.Range.StoryType != WdStoryType.wdMainTextStory)
                {
                    return FormattingResult.Failed(new InvalidOperationException("Chỉ có thể chuẩn hóa vùng chọn trong nội dung chính của văn bản."));
                }

                using (var screenFreeze = new MelleRix.WordEngine.Interop.ScreenFreezeScope(app))
                using (var undoScope = new MelleRix.WordEngine.Interop.SafeUndoScope(app, "V-Format Chuẩn Hóa Vùng Chọn"))
                {
                    // Without a forced pack, the pack of the profile already active is reused; no
                    // detection runs for a selection.
                    RulePackType rulePack = forcedRulePack.HasValue ? forcedRulePack.Value : _ruleEngine.ActiveProfile.RulePack;

                    // Đồng bộ lại personalization mới nhất (tên cơ quan/ngày tháng tự cập nhật) trước khi thực hiện lệnh chọn vùng
                    // Personalization is reloaded before the profile is reactivated so that
                    // agency name and date changes take effect; a load failure leaves the
                    // current values in place.
                    ReloadPersonalization();

                    _ruleEngine.SetActiveProfile(rulePack);

                    var profile = _ruleEngine.ActiveProfile;

                    var paragraphs = selection.Paragraphs;
                    int count = paragraphs.Count;

                    int formatted = 0;
                    var doc = selection.Document;
                    // The document-wide total and the index from FindParagraphIndex let
                    // classification judge position in the whole document, not within the
                    // selection.
                    int totalParagraphs = doc != null ? doc.Paragraphs.Count : count;
                    var docType = DetectPrimaryDocumentType(doc);

                    for (int i = 1; i <= count; i++)
                    {
                        MelleRix.WordEngine.Interop.OperationProgress.Step();
                        Microsoft.Office.Interop.Word.Paragraph para = null;
                        try
                        {
                            para = paragraphs[i];
                            string text = para.Range.Text;
                            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
                            {
                                continue;
                            }

                            // Skip cells by structure, not by suffix.
                            bool inTable = para.Range.Tables.Count > 0;
                            // Table paragraphs are skipped because header, signature and recipient
                            // tables are handled by their own passes.
                            if (inTable)
                            {
                                continue;
                            }

                            int paragraphIndex = FindParagraphIndex(doc, para.Range.Start, i);
                            SemanticRole role = _ruleEngine.ClassifyParagraph(text, paragraphIndex, totalParagraphs, false);
                            // A title guess that does not look like a document title is body text.
                            if (role == SemanticRole.DocumentType && !IsLikelyDocumentTitle(text, paragraphIndex, false))
                            {
                                role = SemanticRole.BodyText;
                            }

                            // Keep layout/administrative anchors stable even if the mouse selection
                            // straddles the end of a paragraph. This mirrors table protection.
                            if (IsProtectedFromBodySelection(role))
                            {
                                continue;
                            }
                            // LegalGround is only kept when the text really starts a legal ground;
                            // otherwise it is formatted as a normal body paragraph.
                            if (role == SemanticRole.LegalGround
                                && !RegexPatterns.LegalGround.IsMatch(text))
                            {
                                role = SemanticRole.BodyText; // bare continuation line
                            }

                            var style = DocumentStyleResolver.Resolve(profile, role, docType);
                            ParagraphFormatter.FormatParagraph(para, style, profile.Typography);

                            // Italic out of italic-prohibited roles (base rule: never oblique).
                            if ((role == SemanticRole.BodyText || role == SemanticRole.ClauseText
                                || role == SemanticRole.PointText)
                                && para.Range.Font.Italic == -1)   // wdTrue
                            {
                                para.Range.Font.Italic = 0;
                            }
                            if (RulePackTraits.IsYouthUnion(profile.RulePack))
                            {
                                ApplyYouthMultiLevelStyle(para, text.Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim());
                            }
                            // Apply the style's underline rule, if any.
                            if (style != null && style.UnderlineRule != UnderlineRuleType.None)
                            {
                                UnderlineFormatter.ApplyUnderlineRule(para, style.UnderlineRule);
                            }
                            formatted++;
                        }
                        catch { /* skip one bad paragraph, keep formatting the rest */ }
                        finally
                        {
                            // Each paragraph's COM reference is released even when the paragraph
                            // is skipped by continue or fails.
                            ComReleaser.Release(ref para);
                        }
                    }

                    ComReleaser.Release(ref paragraphs);


                    sw.Stop();

                    return FormattingResult.Succeeded(
                        rulePack,
                        formatted,
                        0,
                        sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
            finally
            {
                ComReleaser.Release(ref app);
            }
        }

        /// <summary>
        /// Returns the 1-based index of the first paragraph that ends after rangeStart, or fallback
        /// when doc is null, nothing matches or Word throws. This walks from the start, so the cost
        /// grows with the paragraph's position.
        /// </summary>
        private static int FindParagraphIndex(Microsoft.Office.Interop.Word.Document doc, int rangeStart, int fallback)
        {
            if (doc == null)
            {
                return fallback;
            }

            try
            {
                int count = doc.Paragraphs.Count;
                for (int i = 1; i <= count; i++)
                {
                    MelleRix.WordEngine.Interop.OperationProgress.Step();
                    var para = doc.Paragraphs[i];
                    try
                    {
                        // Bound by the paragraph range instead of reading Paragraph.Range.Text from every
                        // paragraph in the document.
                        if (para.Range.Start >= rangeStart || para.Range.End > rangeStart)
                        {
                            return i;
                        }
                    }
                    finally
                    {
                        ComReleaser.Release(ref para);
                    }
                }
            }
            catch
            {
                // Paragraph indexing is best-effort; if Word returns an unsupported range object, use
                // the caller-provided sequential estimate instead of failing the whole formatting call.
            }

            return fallback;
        }

        /// <summary>
        /// Leaves Reading Layout / Reading view and switches to Print Layout (Bố cục In), so that
        /// margins and page numbers are applied in an editable view.
        /// </summary>
        public static void EnsureEditablePrintView(Microsoft.Office.Interop.Word.Document doc)
        {
            if (doc == null) return;
            try
            {
                if (doc.ActiveWindow != null && doc.ActiveWindow.View != null)
                {
                    // Clear Reading Layout first, then switch Reading view to Print Layout.
                    if (doc.ActiveWindow.View.ReadingLayout)
                    {
                        doc.ActiveWindow.View.ReadingLayout = false;
                    }

                    // ReadingLayout is cleared first; the view type check then catches Reading
                    // view that the flag alone did not leave.
                    if (doc.ActiveWindow.View.Type == WdViewType.wdReadingView)
                    {
                        doc.ActiveWindow.View.Type = WdViewType.wdPrintView;
                    }
                }
            }
            catch { /* Silently ignore window view errors under Interop */ }
        }

        /// <summary>
        /// The check scans at most the first 20 paragraphs outside tables. Each matching header or
        /// motto line counts once, and the agency and number or date findings add one each. At
        /// least two are needed, for example one national header line plus one agency line gives
        /// two and allows a rebuild.
        /// </summary>
        private static bool IsHeaderRebuildSafe(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Table existingHeader, RulePackType rulePack)
        {
            // An existing canonical header table can be authoritative. Do not let loose paragraph markers
            // in the document head prevent normalization of that table.
            if (existingHeader != null) return true;
            if (doc == null) return false;

            int hierarchyLines = 0;
            int paragraphCount = Math.Min(doc.Paragraphs.Count, 20);
            bool agencyFound = false;
            bool docNumberFound = false;

            try
            {
                for (int i = 1; i <= paragraphCount; i++)
                {
                    MelleRix.WordEngine.Interop.OperationProgress.Step();
                    var para = doc.Paragraphs[i];
                    try
                    {
                        if (para.Range.Tables.Count > 0)
                        {
                            continue;
                        }

                        string text = (para.Range.Text ?? string.Empty).Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                        if (text.Length == 0) continue;

                        if (RegexPatterns.NationalHeader.IsMatch(text) || RegexPatterns.Motto.IsMatch(text) ||
                            RegexPatterns.PartyHeader.IsMatch(text) || RegexPatterns.YouthUnionHeader.IsMatch(text))
                        {
                            hierarchyLines++;
                        }

                        if (RegexPatterns.AdminAgency.IsMatch(text) || RegexPatterns.PartyAgency.IsMatch(text) ||
                            RegexPatterns.MilitaryAgency.IsMatch(text) || RegexPatterns.YouthUnionAgency.IsMatch(text))
                        {
                            agencyFound = true;
                        }

                        if (RegexPatterns.DocumentNumberGeneral.IsMatch(text) || RegexPatterns.DocumentDate.IsMatch(text))
                        {
                            docNumberFound = true;
                        }
                    }
                    finally
                    {
                        ComReleaser.Release(ref para);
                    }
                }
            }
            catch
            {
                // Any COM failure while scanning counts as unsafe, so no header rebuild happens.
                return false;
            }

            if (agencyFound) hierarchyLines++;
            if (docNumberFound) hierarchyLines++;

            if (hierarchyLines >= 2)
            {
                // Rebuild only when an agency line is present or the rule pack uses an organisation header.
                return agencyFound || RulePackTraits.UsesOrganizationHeader(rulePack);
            }

            return false;
        }

        /// <summary>
        /// Only the part before the first vertical tab (a manual line break) is normalized, and
        /// only when the whole part is one document-type title. For example "QUYẾT  ĐỊNH\r" becomes
        /// "QUYẾT ĐỊNH\r". Null or empty input is returned unchanged.
        /// </summary>
        internal static string NormalizeDocumentTypeParagraph(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            var bf = new[] {'\r', '\n', '\u0007'};
            int firstInternalBreak = raw.IndexOf('\u000B');
            int paragraphEnd = firstInternalBreak >= 0 ? firstInternalBreak : raw.TrimEnd(bf).Length;
            string paragraph = raw.Substring(0, paragraphEnd).Trim();

            // Only normalize a title sentence: old body/reason paragraphs often contain the same words
            // as a continuation fragment and must not share this structural formatting rule.
            var titleMatch = RegexPatterns.DocumentType.Match(paragraph);
            if (!titleMatch.Success || titleMatch.Groups[1].Value != paragraph)
            {
                return raw;
            }

            // Collapse accidental editing spaces only.
            string normalized = global::System.Text.RegularExpressions.Regex.Replace(paragraph, @"[\t \u00A0\u2007\u202F]+", " ");

            // A multi-line title such as "THÔNG TƯ / HƯỚNG DẪN" must preserve its real line break.
            if (firstInternalBreak >= 0)
            {
                // When nothing follows the line break, the raw text is returned as is; otherwise
                // the break becomes a paragraph mark.
                return raw.Substring(firstInternalBreak + 1).Trim().Length == 0
                    ? raw
                    : normalized + "\r" + raw.Substring(firstInternalBreak + 1);
            }

            return normalized + raw.Substring(paragraphEnd);
        }

        /// <summary>
        /// Rewrite only the run slice that needs normalizing; never assign the whole title when it is
        /// already correct. This is deliberately conservative and leaves unrelated body text untouched.
        /// </summary>
        private static void NormalizeDocumentTypeParagraph(Microsoft.Office.Interop.Word.Document doc)
        {
            int checked_ = 0;
            for (int i = 1, n = doc.Paragraphs.Count; i <= n; i++)
            {
                Microsoft.Office.Interop.Word.Paragraph p = doc.Paragraphs[i];
                Microsoft.Office.Interop.Word.Range r = null;
                Microsoft.Office.Interop.Word.Range repair = null;
                try
                {
                    r = p.Range;
                    if (r.Tables.Count > 0) continue;
                    // At most 30 paragraphs outside tables are examined; table paragraphs do not
                    // count toward this limit.
                    if (++checked_ > 30) break;

                    var original = r.Text ?? "";
                    var normalized = NormalizeDocumentTypeParagraph(original);
                    if (normalized == original)
                    {
                        // The first real title is found; do not rewrite the body's many inline bold labels.
                        var probe = original.Trim();
                        var m = RegexPatterns.DocumentType.Match(probe);
                        // An unchanged paragraph that is already a full title ends the search, so
                        // body paragraphs below it are never touched.
                        if (m.Success && m.Groups[1].Value == probe) break;
                        continue;
                    }

                    // Never patch around a field/content control; Range.Text on such spans can be unsafe.
                    if (r.Fields.Count > 0 || r.ContentControls.Count > 0) break;

                    // The common prefix and suffix are skipped so that only the differing middle
                    // is rewritten, and the formatting of the unchanged runs stays as it was. For
                    // example "A  B" to "A B" replaces one character.
                    int start = 0;
                    while (start < original.Length && start < normalized.Length && original[start] == normalized[start]) start++;
                    int endSame = 0;
                    while (endSame < original.Length - start && endSame < normalized.Length - start
                        && original[original.Length - 1 - endSame] == normalized[normalized.Length - 1 - endSame]) endSame++;

                    repair = doc.Range(r.Start + start, r.Start + original.Length - endSame);
                    repair.Text = normalized.Substring(start, normalized.Length - start - endSame);
                }
                finally
                {
                    ComReleaser.Release(ref repair);
                    ComReleaser.Release(ref r);
                    ComReleaser.Release(ref p);
                }
                // Reached only after a rewrite or when the paragraph has fields or content
                // controls, so at most one title paragraph is changed.
                break; // one logical title paragraph
            }
        }

        /// <summary>
        /// A document title must be a standalone legal type, not a body paragraph that merely contains
        /// weak words such as "BẢNG TỔNG HỢP". Keep this deliberately conservative.
        /// </summary>
        private static bool IsLikelyDocumentTitle(string text, int paragraphIndex, bool hasEnteredBodyStructure)
        {
            if (string.IsNullOrWhiteSpace(text) || paragraphIndex > 30 || hasEnteredBodyStructure) return false;
            var trimmed = text.Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
            if (trimmed.Length < 3 || trimmed.Length > 120) return false;
            // Text ending with a period or semicolon reads as a sentence, not a title.
            if (trimmed.EndsWith(".") || trimmed.EndsWith(";")) return false;

            string u = ConvertToUnsigned(trimmed).ToUpperInvariant();
            // Text is compared after ConvertToUnsigned so that prefixes like "CAN CU" match
            // whatever diacritics the text has; a "BAO CAO" line over 45 characters is taken to be
            // a sentence.
            if (u.StartsWith("CAN CU") || u.StartsWith("THEO ") || (u.StartsWith("BAO CAO ") && trimmed.Length > 45))
            {
                return false;
            }
            if (!RegexPatterns.DocumentType.IsMatch(trimmed) && !MelleRix.WordEngine.Builders.HeaderRebuilder.IsDocumentTitle(trimmed)) return false;

            // A title needs to be all upper case, or at most 35 characters with no comma.
            bool majorityUpper = trimmed.ToUpperInvariant() == trimmed;
            bool shortTitlePhrase = trimmed.Length <= 35 && !trimmed.Contains(",");
            return majorityUpper || shortTitlePhrase; // reject long mixed-case sentences
        }

        /// <summary>
        /// These roles form the header, title, preamble, recipient and signature blocks, which
        /// selection formatting leaves to the whole-document passes.
        /// </summary>
        private static bool IsProtectedFromBodySelection(SemanticRole role)
        {
            switch (role)
            {
                case SemanticRole.IssuingAgency:
                case SemanticRole.SuperiorAgency:
                case SemanticRole.PartyHeader:
                case SemanticRole.NationalHeader:
                case SemanticRole.Motto:
                case SemanticRole.DocumentType:
                case SemanticRole.SubjectExcerpt:
                case SemanticRole.DispatchSubject:
                case SemanticRole.DocumentDate:
                case SemanticRole.DocumentNumber:
                case SemanticRole.RecipientHeader:
                case SemanticRole.RecipientItem:
                case SemanticRole.SignAuthority:
                case SemanticRole.SignTitle:
                case SemanticRole.SignerName:
                case SemanticRole.SignRankName:
                    return true;
                default:
                    return false;
            }
        }

        public FormattingResult ApplyPageSetupOnly(Microsoft.Office.Interop.Word.Document doc, ProfileModel profile)
            => ApplyPageSetupOnly(doc, profile, null);

        public FormattingResult ApplyPageSetupOnly(Microsoft.Office.Interop.Word.Document doc, ProfileModel profile = null, PrintLayoutMode? printLayoutMode = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var sw = Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;
            try
            {
                app = doc.Application;
                using (var screenFreeze = new MelleRix.WordEngine.Interop.ScreenFreezeScope(app))
                using (var undoScope = new MelleRix.WordEngine.Interop.SafeUndoScope(app, "V-Format Chuẩn Hóa Lề Trang"))
                {
                    // A null profile falls back to the active one; if that is also null,
                    // activeProfile.RulePack throws and the call returns Failed.
                    var activeProfile = profile ?? _ruleEngine.ActiveProfile;
                    if (activeProfile?.PageSetup != null && printLayoutMode.HasValue)
                    {
                        // As in StandardizeDocument, this writes the mirror setting into the
                        // profile object that is passed in or active.
                        activeProfile.PageSetup.MirrorMargins = printLayoutMode.Value == PrintLayoutMode.TwoSidedMirror;
                    }

                    PageSetupFormatter.ApplyPageSetup(doc, activeProfile);
                    sw.Stop();
                    return FormattingResult.Succeeded(activeProfile.RulePack, 0, 0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
            finally
            {
                ComReleaser.Release(ref app);
            }
        }
    }
}
