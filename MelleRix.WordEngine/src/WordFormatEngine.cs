/*
 * Reformats an open Word document to the layout set by the rule engine's active profile, one
 * concern at a time and all inside one screen-freeze and undo scope per call. StandardizeDocument
 * picks or detects a rule pack, activates it, and then runs a fixed sequence: fonts, page setup,
 * page numbers, header block, title and abstract, a stateful pass over every paragraph, signature
 * and recipient block, tables, spacing and tone-mark cleanup, blank-page removal, and a final
 * touch-up of the document-number cell. The other public methods run one of those stages alone
 * against the same shared _ruleEngine. Most stages swallow their own COM errors so one failed step
 * does not stop the rest. Progress is reported as a percentage through ProgressChanged. The static
 * helpers classify paragraph text by prefix and shape, and FormatAllParagraphs uses them together
 * with the engine's classifier.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Interfaces;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.Core.Rules;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine.Builders;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// V-Format WordEngine - Công cụ chuẩn hóa văn bản thực thi trực tiếp trên Word COM Interop.
    /// </summary>
    public partial class WordFormatEngine
    {
        /// <summary>
        /// Shared by every method: SetActiveProfile changes what ActiveProfile returns for all
        /// later calls on this instance, so the rule pack chosen by one operation carries over into
        /// the next call that passes no rule pack.
        /// </summary>
        private readonly IRuleEngine _ruleEngine;

        /// <summary>
        /// Sự kiện cập nhật tiến độ công việc.
        /// </summary>
        public event Action<int, int, string> ProgressChanged;

        /// <summary>
        /// Rule Engine đang hoạt động.
        /// </summary>
        public IRuleEngine RuleEngine => _ruleEngine;

        /// <summary>
        /// Khởi tạo WordFormatEngine với RuleEngine mặc định.
        /// </summary>
        public WordFormatEngine()
        {
            // No-argument construction uses the built-in RuleEngine, so detection and styles come
            // from its defaults.
            _ruleEngine = new RuleEngine();
        }

        /// <summary>
        /// Khởi tạo WordFormatEngine với RuleEngine tùy chỉnh.
        /// </summary>
        public WordFormatEngine(IRuleEngine ruleEngine)
        {
            // A null argument falls back to the built-in RuleEngine, so _ruleEngine is never null
            // after construction.
            _ruleEngine = ruleEngine ?? new RuleEngine();
        }

        /// <summary>
        /// Raises ProgressChanged with a step number out of a total and a status message. Every
        /// stage of the pipeline reports through this method.
        /// </summary>
        private void ReportProgress(int current, int total, string message)
        {
            if (ProgressChanged != null)
            {
                // Any exception thrown by a subscriber is discarded, so a faulty progress handler
                // cannot abort a formatting run halfway through the undo scope.
                try { ProgressChanged(current, total, message); } catch { }
            }
        }

        /// <summary>
        /// Chuẩn hóa toàn bộ tài liệu Word sang thể thức V-Format.
        /// </summary>
        /// <param name="doc">Tài liệu Word đang mở.</param>
        /// <param name="forcedRulePack">Cưỡng chế rule pack nhất định. Nếu null sẽ tự động nhận diện.</param>
        /// <returns>Kết quả chuẩn hóa tài liệu.</returns>
        public FormattingResult StandardizeDocument(Microsoft.Office.Interop.Word.Document doc, RulePackType? forcedRulePack)
        {
            // Leaves printLayoutMode unset, so the profile's MirrorMargins setting is left as it
            // is.
            return StandardizeDocument(doc, forcedRulePack, null);
        }

        /// <summary>
        /// Full pipeline. Every failure ends up as FormattingResult.Failed rather than an
        /// exception, except for a null doc, which is caught before any COM work. Later stages
        /// depend on earlier ones: the paragraph pass runs after the header and title blocks are
        /// rebuilt, and the signature stage runs after the body is classified.
        /// </summary>
        public FormattingResult StandardizeDocument(Microsoft.Office.Interop.Word.Document doc, RulePackType? forcedRulePack = null, PrintLayoutMode? printLayoutMode = null)
        {
            // A null document returns a failed result at once, with no COM objects touched and no
            // undo entry created.
            if (doc == null)
            {
                return FormattingResult.Failed(new ArgumentNullException(nameof(doc), "Tài liệu Word không được để trống."));
            }

            // Timing covers detection and every formatting stage and ends just before the success
            // result is built.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                // Kept in a local so the finally block can release the Application reference on
                // both the success path and the failure path.
                app = doc.Application;

                // Both scopes wrap the whole pipeline and are disposed in reverse order when the
                // block exits, including when an exception jumps to the catch.
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Thể Thức"))
                {
                    // Bước 1: Phân tích & Nhận diện rule pack
                    ReportProgress(0, 100, "Đang phân tích cấu trúc tài liệu...");
                    // A forced rule pack skips detection. Otherwise the engine detects the pack
                    // from at most the first 2500 characters of the document, as returned by
                    // GetDocumentSampleText.
                    var rulePack = forcedRulePack.HasValue ? forcedRulePack.Value : _ruleEngine.DetectRulePack(GetDocumentSampleText(doc));
                    // Activating the pack first means every later call that reads ActiveProfile,
                    // GetComponentStyle or ClassifyParagraph uses this pack's settings.
                    _ruleEngine.SetActiveProfile(rulePack);
                    var profile = _ruleEngine.ActiveProfile;

                    // MirrorMargins is changed only when a print layout mode is passed: two-sided
                    // printing sets it to true and any other mode sets it to false. The change is
                    // made on the active profile's PageSetup object before ApplyPageSetup reads
                    // it.
                    if (profile != null && profile.PageSetup != null && printLayoutMode.HasValue)
                    {
                        profile.PageSetup.MirrorMargins = printLayoutMode.Value == Core.Enums.PrintLayoutMode.PrintTwoSides;
                    }

                    // Bước 1: Thiết lập font chữ Times New Roman cho toàn bộ tài liệu
                    ReportProgress(5, 100, "Đang thiết lập phông chữ chuẩn Times New Roman...");
                    try
                    {
                        // All four font-name slots are set so that ASCII, other-script and
                        // bidirectional text all map to Times New Roman. A failure here is ignored
                        // and the remaining stages still run.
                        doc.Content.Font.Name = "Times New Roman";
                        doc.Content.Font.NameAscii = "Times New Roman";
                        doc.Content.Font.NameOther = "Times New Roman";
                        doc.Content.Font.NameBi = "Times New Roman";
                    }
                    catch { }

                    // Bước 2: Lề trang & Khổ giấy
                    ReportProgress(15, 100, "Đang chuẩn hóa lề trang và khổ giấy A4...");
                    // Margins and paper size come from the active profile.
                    PageSetupFormatter.ApplyPageSetup(doc, profile);

                    // Bước 2: Đánh số trang chuẩn A4
                    ReportProgress(25, 100, "Đang chuẩn hóa đánh số trang...");
                    // Uses the page-number preset of the active profile.
                    HeaderFooterFormatter.ApplyPageNumbers(doc, profile.PageNumber);

                    // Bước 3: Khối tiêu đề tĩnh (Quốc hiệu, Tiêu ngữ, Số hiệu, Tên loại, Trích yếu, Ngày tháng, Nơi ban hành)
                    ReportProgress(35, 100, "Đang chuẩn hóa khối Quốc hiệu & Tiêu đề...");
                    // Documents recognised as personal documents get their own header formatting
                    // and skip the table-based rebuild.
                    if (HeaderRebuilder.IsPersonalDocument(doc))
                    {
                        HeaderRebuilder.FormatPersonalDocumentHeader(doc);
                    }
                    else
                    {
                        // The existing header table, which may be null, is passed to both the
                        // extractor and the rebuilder, so the rebuild can reuse what is already in
                        // the document.
                        var existingHeaderTable = HeaderRebuilder.FindExistingHeaderTable(doc);
                        var headerData = ComponentDataExtractor.ExtractHeaderData(doc, existingHeaderTable, rulePack);
                        HeaderRebuilder.RebuildHeaderCleanly(doc, headerData, rulePack, existingHeaderTable);
                    }

                    // Bước 4: Tên loại văn bản & Trích yếu
                    ReportProgress(45, 100, "Đang chuẩn hóa Tên loại văn bản & Trích yếu...");
                    // Runs before the paragraph pass, so FormatAllParagraphs sees the title and
                    // abstract in their rebuilt form.
                    StandardizeTitleAndAbstract(doc, rulePack);

                    // Bước 3: Chuẩn hóa font chữ, size chữ và cấu trúc thân bài toàn tài liệu
                    ReportProgress(50, 100, "Đang chuẩn hóa font chữ, cỡ chữ và giãn dòng các đoạn...");
                    // The callback maps paragraph progress into the 50 to 72 band. For example,
                    // cur 20 of tot 40 gives 50 + round(11.0) = 61.
                    int formattedParagraphs = FormatAllParagraphs(doc, profile, (cur, tot) => {
                        // tot is never zero here, because FormatAllParagraphs only calls back from
                        // inside its loop, which runs only when there is at least one paragraph.
                        int pct = 50 + (int)Math.Round(22.0 * cur / tot);
                        ReportProgress(pct, 100, $"Đang chuẩn hóa đoạn văn ({cur}/{tot})...");
                    });

                    // Bước 4: Thẩm quyền ký & Nơi nhận
                    ReportProgress(74, 100, "Đang chuẩn hóa khối Chữ ký & Nơi nhận...");
                    // Documents detected as attached to a decision get no signature table. The
                    // only change is an end marker appended to the last paragraph.
                    if (SignatureRebuilder.IsDocumentAttachedToDecision(doc))
                    {
                        try
                        {
                            // Collapsing doc.Content to its end gives an insertion point after the
                            // last paragraph. Paragraphs.Last of that empty range is the
                            // document's final paragraph.
                            Microsoft.Office.Interop.Word.Range docRange = doc.Content;
                            docRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                            string lastParText = (docRange.Paragraphs.Last.Range.Text ?? "").Trim();
                            // A last paragraph ending in "/." already satisfies both checks,
                            // because "./." also ends in "/.". In that case nothing is appended,
                            // so running the pipeline twice does not add a second marker.
                            if (!lastParText.EndsWith("./.") && !lastParText.EndsWith("/."))
                            {
                                docRange.InsertAfter("\r\n./.");
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // Cleanup runs before the table search so that a duplicate placeholder is
                        // not picked up as the existing signature table.
                        SignatureRebuilder.CleanDuplicatePlaceholderSignatures(doc);
                        // If an existing signature table is found, it is rebuilt in place from the
                        // data extracted from it.
                        var sigTable = SignatureRebuilder.FindExistingSignatureTable(doc);
                        if (sigTable != null)
                        {
                            var sigData = ComponentDataExtractor.ExtractSignatureData(doc, sigTable, rulePack);
                            SignatureRebuilder.RebuildSignatureCleanly(doc, sigData, rulePack, sigTable);
                        }
                        else
                        {
                            // With no table, a raw signature written as plain paragraphs is
                            // converted into a table first. A placeholder signature is inserted
                            // only if that conversion fails and the document does not already end
                            // with something recognised as a signature block.
                            bool converted = SignatureRebuilder.ConvertRawSignatureToTable(doc, rulePack);
                            if (!converted && !SignatureRebuilder.IsDocEndingWithSignatureBlock(doc))
                            {
                                SignatureRebuilder.AutoInsertMissingSignature(doc, rulePack);
                            }
                        }
                        // Cleanup runs a second time to remove duplicates that the rebuild,
                        // conversion or auto-insert may have created.
                        SignatureRebuilder.CleanDuplicatePlaceholderSignatures(doc);
                    }

                    // Bước 5: Chuẩn hóa bảng biểu
                    ReportProgress(78, 100, "Đang chuẩn hóa bảng biểu nội dung...");
                    // Tables are styled with the active profile's table preset.
                    TableFormatter.FormatTables(doc, profile.TablePreset);
                    // The table count is read here, after the header and signature tables have
                    // been rebuilt and before blank-page removal. The reported number is the count
                    // at this point.
                    int tablesCount = doc.Tables.Count;

                    // Bước 5.2: Dọn dẹp khoảng trắng/khoảng cách lỗi
                    ReportProgress(82, 100, "Đang dọn dẹp khoảng trắng thừa và ký tự rác...");
                    // The sub-step's own percentages are passed straight to ReportProgress, so the
                    // bar follows whatever values CleanSpacingErrors reports. Any exception from
                    // this step is discarded.
                    try { WordToolEngine.CleanSpacingErrors(doc, null, (subPct, subMsg) => ReportProgress(subPct, 100, subMsg)); } catch { }

                    // Bước 5.3: Chuẩn hóa vị trí dấu tiếng Việt
                    ReportProgress(88, 100, "Đang chuẩn hóa vị trí dấu thanh tiếng Việt...");
                    // Tone-mark standardisation reports its progress the same way. A failure here
                    // does not stop the remaining steps.
                    try { WordToolEngine.StandardizeToneMarks(doc, (subPct, subMsg) => ReportProgress(subPct, 100, subMsg)); } catch { }

                    // Bước 5.4: Xóa các trang trắng thừa
                    ReportProgress(98, 100, "Đang kiểm tra và xóa các trang trắng thừa...");
                    // Blank-page removal runs after all text and table changes, so it sees the
                    // final page flow.
                    try { WordToolEngine.DeleteBlankPages(doc); } catch { }

                    // Bước 6: Chuẩn hóa font chữ và cỡ chữ ô Số và ký hiệu (hàng 2 cột 1)
                    ReportProgress(99, 100, "Đang hoàn tất và đồng bộ cấu trúc văn bản...");
                    try
                    {
                        // The header table is looked up again because the rebuild in step 3 may
                        // have replaced the table found earlier.
                        var finalHeaderTable = HeaderRebuilder.FindExistingHeaderTable(doc);
                        if (finalHeaderTable != null && finalHeaderTable.Rows.Count >= 2 && finalHeaderTable.Columns.Count >= 2)
                        {
                            // The code treats row 2, column 1 as the document-number cell. The
                            // size check above ensures the cell exists before Cell is called.
                            var docNumCell = finalHeaderTable.Cell(2, 1);
                            // Cell text ends with "\r\a". Both characters are stripped so that the
                            // comparison with the normalised number is made on the visible text
                            // only.
                            string rawDocNum = (docNumCell.Range.Text ?? "")
                                .Replace("\r", "")
                                .Replace("\a", "")
                                .Trim();
                            if (!string.IsNullOrEmpty(rawDocNum))
                            {
                                string normDocNum = HeaderRebuilder.NormalizeDocNumber(rawDocNum, rulePack);
                                // The cell is rewritten only when normalisation changes the text,
                                // so an already correct number keeps its existing formatting.
                                if (rawDocNum != normDocNum)
                                {
                                    docNumCell.Range.Text = normDocNum;
                                    docNumCell.Range.Font.Name = "Times New Roman";
                                    // After a rewrite the font is reset explicitly: size 14 for
                                    // the Resolution pack, 13 for all others, and never bold,
                                    // italic or underlined.
                                    docNumCell.Range.Font.Size = rulePack == RulePackType.Resolution ? 14f : 13f;
                                    docNumCell.Range.Font.Bold = 0;
                                    docNumCell.Range.Font.Italic = 0;
                                    docNumCell.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                                }
                            }
                        }
                    }
                    catch { }

                    ReportProgress(100, 100, "Hoàn thành chuẩn hóa văn bản.");
                    sw.Stop();
                    // Reports the rule pack used, the number of paragraphs the pass counted, the
                    // table count taken after table formatting, and the elapsed milliseconds.
                    return FormattingResult.Succeeded(rulePack, formattedParagraphs, tablesCount, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught by an inner step ends the whole run here as a failed
                // result.
                return FormattingResult.Failed(ex);
            }
            finally
            {
                // Runs on every path, including the early return from inside the using block.
                ComReleaser.Release(ref app);
            }
        }

        /// <summary>
        /// Chuẩn hóa toàn bộ tài liệu Word bằng Profile chuyên biệt.
        /// </summary>
        public FormattingResult StandardizeDocument(Microsoft.Office.Interop.Word.Document doc, ProfileModel profile)
        {
            // A null profile falls back to full auto-detection. The one-argument call resolves to
            // the overload with optional rulePack and printLayoutMode, both null.
            if (profile == null)
            {
                return StandardizeDocument(doc);
            }

            // The overload called next activates the same pack again, so this call only sets the
            // profile earlier.
            _ruleEngine.SetActiveProfile(profile.RulePack);
            return StandardizeDocument(doc, profile.RulePack);
        }

        /// <summary>
        /// Chuẩn hóa nhanh vùng văn bản đang được bôi đen (Selection).
        /// </summary>
        public FormattingResult StandardizeSelection(Microsoft.Office.Interop.Word.Selection selection, RulePackType? forcedRulePack = null)
        {
            // Both a null selection and a selection whose Range is null produce a failed result
            // without any COM work.
            if (selection == null || selection.Range == null)
            {
                return FormattingResult.Failed(new ArgumentNullException(nameof(selection), "Vùng chọn không hợp lệ."));
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                app = selection.Application;

                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Vùng Chọn"))
                {
                    // No detection is done for a selection: when no pack is forced, the pack
                    // already active on the engine is reused.
                    var rulePack = forcedRulePack.HasValue ? forcedRulePack.Value : _ruleEngine.ActiveProfile.RulePack;
                    _ruleEngine.SetActiveProfile(rulePack);
                    var profile = _ruleEngine.ActiveProfile;

                    // Indexes below are relative to the selection. The classifier receives
                    // position i of count inside the selection, not inside the whole document.
                    var paragraphs = selection.Paragraphs;
                    int count = paragraphs.Count;
                    int formattedCount = 0;

                    // Word collections are 1-based, so the loop runs from 1 to Count inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        Microsoft.Office.Interop.Word.Paragraph p = null;
                        try
                        {
                            p = paragraphs[i];
                            string text = p.Range.Text;
                            // Empty and whitespace-only paragraphs are skipped and are not
                            // included in formattedCount.
                            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
                                continue;

                            bool hasTable = p.Range.Tables.Count > 0;
                            // Unlike FormatAllParagraphs, this path tells the classifier whether
                            // the paragraph lies inside a table and still formats table
                            // paragraphs.
                            var role = _ruleEngine.ClassifyParagraph(text, i, count, hasTable);
                            // A LegalGround classification is kept only when the LegalGround
                            // pattern matches the raw text. Otherwise the paragraph is formatted
                            // as ordinary body text.
                            if (role == SemanticRole.LegalGround && !Core.Common.RegexPatterns.LegalGround.IsMatch(text))
                            {
                                role = SemanticRole.BodyParagraph;
                            }

                            var style = _ruleEngine.GetComponentStyle(role);

                            // The style comes from the role and is applied together with the
                            // profile's typography.
                            ParagraphFormatter.FormatParagraph(p, style, profile.Typography);

                            // Bỏ in nghiêng ở các đoạn thân bài
                            if (role == SemanticRole.BodyParagraph || role == SemanticRole.Paragraph || role == SemanticRole.Bullet)
                            {
                                // Italic is tested against zero rather than true, because a range
                                // with mixed italic returns Word's undefined value, which is also
                                // non-zero, so mixed ranges are cleared too.
                                if (p.Range.Font.Italic != 0)
                                {
                                    p.Range.Font.Italic = 0;
                                }
                            }

                            // The underline rule runs last, so the formatting above cannot
                            // overwrite it.
                            if (style != null && style.UnderlineRule != UnderlineRuleType.None)
                            {
                                UnderlineFormatter.ApplyUnderlineRule(p, style.UnderlineRule);
                            }

                            // Reached only when every step for this paragraph succeeded. A
                            // paragraph whose formatting throws is skipped and not counted.
                            formattedCount++;
                        }
                        catch { }
                        finally
                        {
                            // Each Paragraph COM object is released on every iteration, including
                            // skipped and failed ones.
                            ComReleaser.Release(ref p);
                        }
                    }

                    ComReleaser.Release(ref paragraphs);
                    sw.Stop();
                    // The table count is always 0 for selection runs.
                    return FormattingResult.Succeeded(rulePack, formattedCount, 0, sw.ElapsedMilliseconds);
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
        /// Chuẩn hóa riêng lẻ Lề trang & Khổ giấy A4.
        /// </summary>
        public FormattingResult ApplyPageSetupOnly(Document doc, ProfileModel profile)
        {
            return ApplyPageSetupOnly(doc, profile, null);
        }

        public FormattingResult ApplyPageSetupOnly(Document doc, ProfileModel profile = null, PrintLayoutMode? printLayoutMode = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                app = doc.Application;
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Lề Trang"))
                {
                    // With no profile passed, the engine's active profile is used.
                    var activeProfile = profile ?? _ruleEngine.ActiveProfile;
                    if (activeProfile != null && activeProfile.PageSetup != null && printLayoutMode.HasValue)
                    {
                        activeProfile.PageSetup.MirrorMargins = printLayoutMode.Value == Core.Enums.PrintLayoutMode.PrintTwoSides;
                    }
                    PageSetupFormatter.ApplyPageSetup(doc, activeProfile);
                    sw.Stop();
                    // If both the passed profile and the active profile are null, reading RulePack
                    // here throws, and the catch turns that into a failed result.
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

        /// <summary>
        /// Chuẩn hóa riêng lẻ Bảng biểu.
        /// </summary>
        public FormattingResult ApplyTablesOnly(Document doc, TablePreset preset = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                app = doc.Application;
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Bảng Biểu"))
                {
                    // A null preset falls back to the active profile's table preset.
                    var activePreset = preset ?? _ruleEngine.ActiveProfile.TablePreset;
                    TableFormatter.FormatTables(doc, activePreset);

                    sw.Stop();
                    // The count is read after formatting, so it includes every table present once
                    // FormatTables returns.
                    return FormattingResult.Succeeded(_ruleEngine.ActiveProfile.RulePack, 0, doc.Tables.Count, sw.ElapsedMilliseconds);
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

        public FormattingResult FixDocumentTables(Document doc, RulePackType? forcedRulePack = null)
        {
            // The active profile changes only when a pack is forced. Otherwise the currently
            // active pack's table preset is used.
            if (forcedRulePack.HasValue)
                _ruleEngine.SetActiveProfile(forcedRulePack.Value);
            // Null checks and timing are left to ApplyTablesOnly.
            return ApplyTablesOnly(doc, _ruleEngine.ActiveProfile.TablePreset);
        }

        public FormattingResult FixDocumentSpacing(Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                app = doc.Application;
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Giãn Dòng & Đoạn"))
                {
                    // With no forced pack, the active pack is re-activated, so the profile read
                    // next matches it.
                    var rulePack = forcedRulePack.HasValue ? forcedRulePack.Value : _ruleEngine.ActiveProfile.RulePack;
                    _ruleEngine.SetActiveProfile(rulePack);
                    var profile = _ruleEngine.ActiveProfile;

                    // No progress callback is passed, but FormatAllParagraphs still raises its own
                    // 25 to 80 percent reports every 15 paragraphs.
                    int count = FormatAllParagraphs(doc, profile, null);
                    sw.Stop();
                    return FormattingResult.Succeeded(rulePack, count, 0, sw.ElapsedMilliseconds);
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
        /// Chuẩn hóa riêng lẻ Đánh số trang.
        /// </summary>
        public FormattingResult ApplyPageNumbersOnly(Document doc, PageNumberPreset preset = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;

            try
            {
                app = doc.Application;
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Đánh Số Trang"))
                {
                    // A null preset falls back to the active profile's page-number preset.
                    var activePreset = preset ?? _ruleEngine.ActiveProfile.PageNumber;
                    HeaderFooterFormatter.ApplyPageNumbers(doc, activePreset);

                    sw.Stop();
                    return FormattingResult.Succeeded(_ruleEngine.ActiveProfile.RulePack, 0, 0, sw.ElapsedMilliseconds);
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

        // ============================================================
        // CHẾ ĐỘ MỚI: Khối tiêu đề Cơ quan chủ quản (cơ quan riêng) & Khối ký tên (autoform)
        // ============================================================

        /// <summary>
        /// Chèn hoặc cập nhật Khối tiêu đề quốc gia/cơ quan chủ quản vào đầu văn bản.
        /// Ưu tiên cập nhật bảng tiêu đề có sẵn thay vì xóa/chèn lại.
        /// </summary>
        public Microsoft.Office.Interop.Word.Table InsertAgencyHeader(Microsoft.Office.Interop.Word.Document doc, AgencyProfile agency, ProfileModel profile = null)
        {
            // Returns null for a null document. Any other exception is not caught and reaches the
            // caller, unlike the methods that return FormattingResult.
            if (doc == null) return null;
            var activeProfile = profile ?? _ruleEngine.ActiveProfile;
            var app = doc.Application;

            using (new ScreenFreezeScope(app))
            using (new SafeUndoScope(app, "V-Format Chèn Khối Tiêu Đề"))
            {
                // Only the agency data and the profile are passed. The last two arguments are
                // always null from this entry point.
                return NationalHeaderBuilder.InsertOrUpdateHeaderTable(doc, activeProfile, agency, null, null);
            }
        }

        /// <summary>
        /// Chèn hoặc cập nhật Khối chữ ký và nơi nhận autoform vào cuối văn bản.
        /// Ưu tiên cập nhật bảng chữ ký có sẵn thay vì xóa/chèn lại.
        /// </summary>
        public Microsoft.Office.Interop.Word.Table InsertSignerBlock(Microsoft.Office.Interop.Word.Document doc, SignerProfile signer, RecipientProfile recipient, ProfileModel profile = null)
        {
            if (doc == null) return null;
            var activeProfile = profile ?? _ruleEngine.ActiveProfile;
            var app = doc.Application;

            using (new ScreenFreezeScope(app))
            using (new SafeUndoScope(app, "V-Format Chèn Khối Ký Tên"))
            {
                // Either updates an existing signer table or inserts a new one, and returns the
                // table from the builder.
                return SignerBlockBuilder.InsertOrUpdateSignerTable(doc, activeProfile, signer, recipient);
            }
        }

        // ============================================================
        // CÁC HÀM TIỆN ÍCH HỖ TRỢ THỰC THI KỶ LUẬT THỂ THỨC
        // ============================================================

        /// <summary>
        /// Loại bỏ hoàn toàn dấu thanh tiếng Việt để tra cứu từ khóa ổn định.
        /// </summary>
        private static string ConvertToUnsigned(string text)
        {
            // Null and empty input both give an empty string, so callers can chain
            // ToUpperInvariant without a null check.
            if (string.IsNullOrEmpty(text)) return "";
            // FormD splits each accented letter into a base letter followed by combining marks,
            // for example "ứ" into "u" plus two marks. The regex then removes the marks, so "Căn
            // cứ" becomes "Can cu".
            string formD = text.Normalize(NormalizationForm.FormD);
            string unsigned = Regex.Replace(formD, @"\p{IsCombiningDiacriticalMarks}+", string.Empty);
            // The Vietnamese d-with-stroke has no decomposed form, so it survives normalisation
            // and is mapped to d and D by hand.
            return unsigned.Replace('đ', 'd').Replace('Đ', 'D');
        }

        /// <summary>
        /// Kiểm tra xem đoạn văn có mang hình hài của thân bài soạn thảo (Kinh gửi, Điều 1, Căn cứ...) hay không.
        /// </summary>
        public static bool IsBodyStarter(string text)
        {
            // Null or empty text is never a body starter.
            if (string.IsNullOrEmpty(text)) return false;
            string clean = text.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
            if (string.IsNullOrEmpty(clean)) return false;

            // Matching is done on accent-free uppercase text, so "Căn cứ", "CĂN CỨ" and "can cu"
            // all compare as "CAN CU".
            string upper = ConvertToUnsigned(clean).ToUpperInvariant();
            // True when the cleaned text is longer than 5 characters and already entirely
            // uppercase. For example "CĂN CỨ LUẬT" sets it, so the prefix group below is skipped
            // for that text.
            bool isLong = clean.Length > 5 && clean.ToUpperInvariant() == clean;

            // The introductory prefixes in this group count only for text that is not all
            // uppercase, so an all-caps heading that happens to start with one of these words is
            // not treated as body text.
            if (!isLong)
            {
                if (upper.StartsWith("THUC HIEN") || upper.StartsWith("QUA KIEM TRA") || upper.StartsWith("QUA ") ||
                    upper.StartsWith("CAN CU") || upper.StartsWith("XET ") || upper.StartsWith("THEO ") ||
                    upper.StartsWith("NHAM ") || upper.StartsWith("DE ") || upper.StartsWith("THOI GIAN QUA") ||
                    upper.StartsWith("TRONG NHUNG NAM QUA") || upper.StartsWith("TRONG THOI GIAN QUA"))
                {
                    return true;
                }
            }

            if (upper.StartsWith("KINH GUI") || upper.StartsWith("DIEU ") ||
                upper.StartsWith("QUYET DINH:") || upper.StartsWith("BAN HANH:") || upper.StartsWith("QUY DINH:") ||
                upper.StartsWith("THONG BAO:") || upper.StartsWith("KET LUAN:") ||
                upper.StartsWith("I. ") || upper.StartsWith("II. ") || upper.StartsWith("III. ") ||
                upper.StartsWith("IV. ") || upper.StartsWith("V. ") || upper.StartsWith("VI. ") ||
                upper.StartsWith("VII. ") || upper.StartsWith("1. ") || upper.StartsWith("2. ") ||
                upper.StartsWith("3. ") || upper.StartsWith("- ") || upper.StartsWith("+ ") ||
                upper.StartsWith("NOI NHAN") || upper.StartsWith("TM.") || upper.StartsWith("KT.") ||
                upper.StartsWith("PHAN ") || upper.StartsWith("CHUONG ") || upper.StartsWith("MUC ") || upper.StartsWith("TIEU MUC "))
            {
                return true;
            }

            // Any text ending in a colon counts, which already covers both "NHU SAU" spellings.
            if (upper.EndsWith("NHU SAU:") || upper.EndsWith("NHU SAU :") || upper.EndsWith(":"))
            {
                return true;
            }

            // Text longer than 120 characters is treated as body text whatever its start.
            if (clean.Length > 120)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Nhận diện đề mục La Mã.
        /// </summary>
        public static bool IsRomanNumeralHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var clean = text.Trim();
            // Text shorter than three characters is too short to hold a numeral, a dot and a
            // title.
            if (clean.Length < 3) return false;

            var dotIdx = clean.IndexOf('.');
            if (dotIdx >= 1 && dotIdx <= 6)
            {
                var roman = clean.Substring(0, dotIdx).Trim().ToUpperInvariant();
                if (roman == "I" || roman == "II" || roman == "III" || roman == "IV" || roman == "V" ||
                    roman == "VI" || roman == "VII" || roman == "VIII" || roman == "IX" || roman == "X")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Nhận diện đề mục số phân cấp.
        /// </summary>
        public static bool IsClauseHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var clean = text.Trim();
            if (clean.Length < 3) return false;

            // Only the first dot is checked. "12. Nội dung" gives prefix "12", and "1.2. Nội dung"
            // gives prefix "1", so both match. Numbers from 1 to 99 are accepted.
            int dotIdx = clean.IndexOf('.');
            if (dotIdx >= 1 && dotIdx <= 4)
            {
                string prefix = clean.Substring(0, dotIdx).Trim();
                if (int.TryParse(prefix, out int num) && num >= 1 && num <= 99)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Nhận diện đề mục chữ cái.
        /// </summary>
        public static bool IsLetterHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var clean = text.Trim();
            // Only text from 3 to 80 characters long can qualify, so a long paragraph that starts
            // with "a. " is not a heading.
            if (clean.Length < 3 || clean.Length > 80) return false;

            // The shape must be a letter, a dot, then a space, tab or non-breaking space. For
            // example "a. Mục tiêu" matches, while "a.Mục tiêu" and "ab. Mục" do not.
            if (char.IsLetter(clean[0]) && clean[1] == '.' && (clean[2] == ' ' || clean[2] == '\t' || clean[2] == '\u00A0'))
            {
                var letter = char.ToUpperInvariant(clean[0]);
                // After uppercasing, only A to Z and U+0110 are accepted. Other letters, such as
                // accented vowels, fail even with the right shape.
                if ((letter >= 'A' && letter <= 'Z') || letter == '\u0110')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the run of tabs, spaces and non-breaking spaces at the start of a paragraph
        /// directly in the document. Errors are ignored, so a paragraph that cannot be edited is
        /// left as it was.
        /// </summary>
        private static void StripLeadingTabs(Microsoft.Office.Interop.Word.Paragraph p)
        {
            try
            {
                string orig = p.Range.Text;
                if (string.IsNullOrEmpty(orig)) return;
                // Returns at once when the first character is not whitespace, so most paragraphs
                // cost a single Text read.
                if (orig[0] != '\t' && orig[0] != ' ' && orig[0] != '\u00A0') return;

                int charsToRemove = 0;
                // Counts the leading run. For example "\t\t Nội dung\r" gives 3.
                while (charsToRemove < orig.Length &&
                       (orig[charsToRemove] == '\t' || orig[charsToRemove] == ' ' || orig[charsToRemove] == '\u00A0') &&
                       orig[charsToRemove] != '\r' && orig[charsToRemove] != '\n')
                {
                    charsToRemove++;
                }

                // The deletion is skipped when the whole text is whitespace, so the paragraph mark
                // is never deleted.
                if (charsToRemove > 0 && charsToRemove < orig.Length)
                {
                    // A duplicate range is trimmed to the leading run, so p.Range itself is not
                    // changed by setting End.
                    Microsoft.Office.Interop.Word.Range r = p.Range.Duplicate;
                    r.End = r.Start + charsToRemove;
                    r.Delete();
                    ComReleaser.Release(ref r);
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks every paragraph in document order and assigns a semantic role. Several flags carry
        /// state from one paragraph to the next, so paragraphs must be processed in order and one
        /// at a time. Returns the number of paragraphs it formatted; table paragraphs, blank ones
        /// and ones whose formatting threw are not counted.
        /// </summary>
        private int FormatAllParagraphs(Microsoft.Office.Interop.Word.Document doc, ProfileModel profile, Action<int, int> onProgress = null)
        {
            var paras = doc.Paragraphs;
            int total = paras.Count;
            int count = 0;
            // isMemo is true only for the Resolution pack, and isRegulation only for the
            // Regulation pack. Both decide the separator size and how "Căn cứ" paragraphs are
            // treated.
            bool isMemo = profile.RulePack == RulePackType.Resolution;
            bool isRegulation = profile.RulePack == RulePackType.Regulation;
            // Set to true right after a document title. While it is true, the lines that follow
            // are taken as the left-aligned lines under the title instead of being run through
            // heading detection.
            bool inMainBody = false;
            int localLeftListCounter = 0;
            // Set by a recipient header. While it is true, following lines that start with a dash
            // or plus are recipient items, and the first other line ends the block.
            bool nextLineIsRecipient = false;
            // Set by any heading or lead-in line and only ever set to true in this method. From
            // that point on, the legal-ground handling below is skipped for all later paragraphs.
            bool nextParagraphIsBold = false;
            bool isResolutionOrDecision = false;

            // Pre-scan of at most the first 25 paragraphs for a title naming a decision,
            // resolution or regulation, so legal-ground paragraphs that come before that title are
            // already treated correctly.
            for (int i = 1; i <= Math.Min(total, 25); i++)
            {
                try
                {
                    string checkText = paras[i].Range.Text;
                    if (string.IsNullOrEmpty(checkText)) continue;
                    string cleanCheck = (checkText ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    string normCheck = ConvertToUnsigned(cleanCheck).ToUpperInvariant();
                    if (HeaderRebuilder.IsDocumentTitle(cleanCheck) || RegexPatterns.DocumentType.IsMatch(cleanCheck))
                    {
                        if (normCheck.Contains("QUYET DINH") || normCheck.Contains("NGHI QUYET") || normCheck.Contains("QUY CHE") || normCheck.Contains("QUY DINH"))
                        {
                            isResolutionOrDecision = true;
                            break;
                        }
                    }
                }
                catch { }
            }

            // The main pass. Paragraph indexes stay valid while text is inserted or deleted,
            // because no paragraph marks are added or removed.
            for (int i = 1; i <= total; i++)
            {
                if (onProgress != null)
                {
                    // The caller's callback runs every 5 paragraphs and on the last one. Its
                    // exceptions are discarded.
                    if (i % 5 == 0 || i == total)
                    {
                        try { onProgress(i, total); } catch { }
                    }
                }

                Microsoft.Office.Interop.Word.Paragraph p = null;
                try
                {
                    p = paras[i];

                    // Không định dạng đoạn văn bên trong bảng biểu (bảng tiêu đề & bảng chữ ký đã được định dạng riêng)
                    if (p.Range.Tables.Count > 0) continue;

                    string text = p.Range.Text;
                    if (string.IsNullOrEmpty(text)) continue;
                    if (text.Trim().Length == 0) continue;

                    // cleanText has its breaks and cell marks removed and is trimmed, so it is not
                    // changed by StripLeadingTabs below and all later prefix and index checks use
                    // it.
                    string cleanText = (text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    string normText = ConvertToUnsigned(cleanText).ToUpperInvariant();

                    // Xóa khoảng trắng và tab thừa ở đầu đoạn
                    StripLeadingTabs(p);

                    // 1. Phân loại thành phần bản chất theo nội dung văn bản
                    var role = _ruleEngine.ClassifyParagraph(text, i, total, false);

                    // Đường gạch ngang trang trí dưới tiêu đề
                    if (HeaderRebuilder.IsSeparatorLine(cleanText))
                    {
                        // A decorative separator line under the title ends any title-following
                        // run, is centred with no indents, and is always bold: 14 pt for the
                        // Resolution pack, 10 pt for others.
                        inMainBody = false;
                        p.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        p.Range.ParagraphFormat.FirstLineIndent = 0f;
                        p.Range.ParagraphFormat.LeftIndent = 0f;
                        p.Range.ParagraphFormat.RightIndent = 0f;
                        p.Range.ParagraphFormat.SpaceBefore = 2f;
                        p.Range.ParagraphFormat.SpaceAfter = 6f;
                        p.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        p.Range.Font.Name = "Times New Roman";
                        p.Range.Font.Size = isMemo ? 14f : 10f;
                        p.Range.Font.Bold = -1;
                        p.Range.Font.Italic = 0;
                        p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        try
                        {
                            // Paragraph borders are disabled and each border's line style is also
                            // cleared one by one, so the separator shows only as text.
                            p.Range.ParagraphFormat.Borders.Enable = 0;
                            foreach (Microsoft.Office.Interop.Word.Border border in p.Borders)
                            {
                                try { border.LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                            }
                        }
                        catch { }
                        // Separator lines are counted and skip every later step, including
                        // classification overrides and underline rules.
                        count++;
                        continue;
                    }

                    // For a title-following run: a body starter, a Roman or numbered heading, or a
                    // fourth tagged line ends the run. Otherwise the paragraph becomes HeaderLeft.
                    // For example, after "QUYẾT ĐỊNH" at most four lines such as "Về việc ..." are
                    // tagged, and the fifth ends the run.
                    if (inMainBody)
                    {
                        if (IsBodyStarter(cleanText) || IsRomanNumeralHeading(cleanText) || IsClauseHeading(cleanText) || localLeftListCounter >= 4)
                        {
                            inMainBody = false;
                        }
                        else
                        {
                            // The counter is checked before it is incremented, so at most four
                            // consecutive paragraphs are tagged per title.
                            role = SemanticRole.HeaderLeft;
                            localLeftListCounter++;
                        }
                    }

                    if (!inMainBody)
                    {
                        // Checked again right after a run ends, so a paragraph that ends one run
                        // can start a new one if it is itself a title.
                        if (HeaderRebuilder.IsDocumentTitle(cleanText) || RegexPatterns.DocumentType.IsMatch(cleanText))
                        {
                            inMainBody = true;
                            localLeftListCounter = 0;
                            role = SemanticRole.Heading1;
                            // A title found during the main pass can also set
                            // isResolutionOrDecision, so titles beyond the first 25 paragraphs
                            // count for later paragraphs.
                            string normBodyTitle = ConvertToUnsigned(cleanText).ToUpperInvariant();
                            if (normBodyTitle.Contains("QUYET DINH") || normBodyTitle.Contains("NGHI QUYET") || normBodyTitle.Contains("QUY CHE") || normBodyTitle.Contains("QUY DINH"))
                            {
                                isResolutionOrDecision = true;
                            }
                        }
                    }

                    if (!inMainBody)
                    {
                        // The first match wins, in this order: Roman, letter, numbered clause,
                        // article, part, chapter, section, point letter, then the lead-in
                        // keywords. Numbered clauses get the Paragraph role, which the numbering
                        // and colon-bold block below depends on.
                        if (IsRomanNumeralHeading(cleanText)) 
                        {
                            role = SemanticRole.Heading2;
                            nextParagraphIsBold = true;
                        }
                        else if (IsLetterHeading(cleanText)) 
                        {
                            role = SemanticRole.Heading2;
                            nextParagraphIsBold = true;
                        }
                        else if (IsClauseHeading(cleanText)) 
                        {
                            role = SemanticRole.Paragraph;
                            nextParagraphIsBold = true;
                        }
                        else if (RegexPatterns.ArticleTitle.IsMatch(cleanText)) 
                        {
                            role = SemanticRole.ArticleHeading;
                            nextParagraphIsBold = true;
                        }
                        else if (RegexPatterns.PartHeader.IsMatch(cleanText)) 
                        {
                            role = SemanticRole.PartHeading;
                            nextParagraphIsBold = true;
                        }
                        else if (RegexPatterns.ChapterHeader.IsMatch(cleanText)) 
                        {
                            role = SemanticRole.ChapterHeading;
                            nextParagraphIsBold = true;
                        }
                        else if (RegexPatterns.SectionHeader.IsMatch(cleanText)) 
                        {
                            role = SemanticRole.Heading2;
                            nextParagraphIsBold = true;
                        }
                        else if (RegexPatterns.PointLetter.IsMatch(cleanText)) 
                        {
                            role = SemanticRole.Bullet;
                            nextParagraphIsBold = true;
                        }
                        else if (normText == "QUYET DINH:" || normText.StartsWith("QUYET DINH:") ||
                                 normText == "QUYET NGHI:" || normText.StartsWith("QUYET NGHI:") ||
                                 normText == "YEU CAU:" || normText.StartsWith("YEU CAU:") ||
                                 cleanText.EndsWith("như sau:") || cleanText.EndsWith("như sau :"))
                        {
                            // A lead-in line such as one ending in "như sau:" keeps its classified
                            // role and only sets the flag.
                            nextParagraphIsBold = true;
                        }
                    }

                    // Nhận diện khối "Nơi nhận"
                    if (RegexPatterns.RecipientHeader.IsMatch(cleanText))
                    {
                        // The recipient check runs after the heading chain, so a recipient header
                        // always overrides any role assigned above.
                        nextLineIsRecipient = true;
                        role = SemanticRole.RecipientHeader;
                    }
                    else if (nextLineIsRecipient)
                    {
                        // Inside the recipient block, only lines starting with a dash or plus stay
                        // recipient items.
                        if (cleanText.StartsWith("-") || cleanText.StartsWith("+"))
                        {
                            role = SemanticRole.RecipientItem;
                        }
                        else
                        {
                            // The first other line closes the block and keeps the role it has
                            // already been given.
                            nextLineIsRecipient = false;
                        }
                    }
                    else if (role == SemanticRole.RecipientItem)
                    {
                        // A RecipientItem classification outside a recipient block is turned into
                        // a bullet.
                        role = SemanticRole.Bullet;
                    }

                    // Đoạn "Căn cứ ...": thêm hoặc bỏ dấu gạch ngang đầu dòng tùy loại văn bản
                    bool isLegalGroundHeader = (normText.StartsWith("CAN CU") || RegexPatterns.LegalGround.IsMatch(cleanText));
                    // A legal-ground paragraph starts with "CAN CU" after accent removal or
                    // matches the LegalGround pattern. It is handled only before any heading or
                    // lead-in line and outside a recipient block.
                    if (!nextParagraphIsBold && !nextLineIsRecipient && isLegalGroundHeader)
                    {
                        // In a Regulation pack document without a decision or resolution title,
                        // these paragraphs are treated as plain body text.
                        if (isRegulation && !isResolutionOrDecision)
                        {
                            role = SemanticRole.BodyParagraph;
                        }
                        else
                        {
                            role = SemanticRole.LegalGround;
                            // For the Resolution pack a leading "- " is inserted into the
                            // document, and cleanText is updated so that later colon positions
                            // line up with the range.
                            if (isMemo)
                            {
                                // Chèn dấu gạch ngang trước đoạn căn cứ
                                if (!cleanText.StartsWith("-"))
                                {
                                    p.Range.InsertBefore("- ");
                                    cleanText = "- " + cleanText;
                                }
                            }
                            else
                            {
                                // Đoạn căn cứ không bắt đầu bằng dấu gạch
                                if (cleanText.StartsWith("- ") || cleanText.StartsWith("-"))
                                {
                                    // For other packs the leading dash is removed. Because leading
                                    // whitespace was already stripped, the dash is the first
                                    // character of the range. For example "- Căn cứ" deletes 2
                                    // characters and "-Căn cứ" deletes 1.
                                    Microsoft.Office.Interop.Word.Range r = p.Range.Duplicate;
                                    r.End = r.Start + (cleanText.StartsWith("- ") ? 2 : 1);
                                    r.Delete();
                                    ComReleaser.Release(ref r);
                                }
                            }
                        }
                    }
                    else if (nextParagraphIsBold && role == SemanticRole.LegalGround)
                    {
                        // After the first heading or lead-in line, a LegalGround classification
                        // from the engine becomes body text.
                        role = SemanticRole.BodyParagraph;
                    }

                    // 2. Lấy Style thành phần từ Profile
                    var style = _ruleEngine.GetComponentStyle(role);

                    // 3. Thực thi Format định dạng chuẩn
                    ParagraphFormatter.FormatParagraph(p, style, profile.Typography);

                    // Bỏ in nghiêng ở các đoạn thân bài
                    if (role == SemanticRole.BodyParagraph || role == SemanticRole.Paragraph || role == SemanticRole.Bullet)
                    {
                        if (p.Range.Font.Italic != 0)
                        {
                            p.Range.Font.Italic = 0;
                        }
                    }

                    // ÉP CUỐI CÙNG: Đoạn thân bài dài hoặc mở đầu thân bài KHÔNG IN ĐẬM
                    if (role == SemanticRole.BodyParagraph)
                    {
                        // Bold on body text is kept only when the paragraph is short and not a
                        // body starter. For example an 85-character paragraph is always unbolded.
                        if (p.Range.Font.Bold != 0)
                        {
                            if (cleanText.Length > 80 || IsBodyStarter(cleanText))
                            {
                                p.Range.Font.Bold = 0;
                            }
                        }
                    }

                    // ÉP CUỐI CÙNG: Đề mục Phần / Mục La Mã / Mục chữ cái TUYỆT ĐỐI IN ĐẬM
                    if (role == SemanticRole.Heading2 || role == SemanticRole.PartHeading)
                    {
                        // Roman-numeral and letter headings are always bold, left-aligned and
                        // unindented, whatever the style applied above.
                        if (IsRomanNumeralHeading(cleanText) || IsLetterHeading(cleanText))
                        {
                            p.Range.Font.Bold = -1;
                            p.Format.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                            p.Format.FirstLineIndent = 0f;
                            p.Format.LeftIndent = 0f;
                        }
                    }

                    // NHẬN DIỆN VÀ ÉP TRÌNH BÀY ĐỀ MỤC ĐÁNH SỐ 1., 2.: CHUẨN HÓA KHOẢNG TRẮNG VÀ IN ĐẬM
                    if (role == SemanticRole.Paragraph)
                    {
                        // Text is read again after the edits above, so the offsets used below
                        // match the range as it stands now.
                        string txt = p.Range.Text ?? "";
                        if (txt.Length > 2 && char.IsDigit(txt[0]))
                        {
                            int dotIdx = txt.IndexOf('.');
                            // The dot must be within the first four characters, as in "1." or
                            // "12.".
                            if (dotIdx > 0 && dotIdx <= 3)
                            {
                                int spaceAfter = dotIdx + 1;
                                int numSpaces = 0;
                                while (spaceAfter + numSpaces < txt.Length &&
                                      (txt[spaceAfter + numSpaces] == ' ' ||
                                       txt[spaceAfter + numSpaces] == '\t' ||
                                       txt[spaceAfter + numSpaces] == '\u00A0'))
                                {
                                    numSpaces++;
                                }

                                // Only irregular gaps are rewritten: more than one character, or a
                                // single tab or non-breaking space. For example "1.\t\tNội dung"
                                // has its dot at 1 and numSpaces 2, so its first four characters
                                // are replaced by "1. ".
                                if (numSpaces > 1 || (numSpaces == 1 && (txt[spaceAfter] == '\t' || txt[spaceAfter] == '\u00A0')))
                                {
                                    try
                                    {
                                        Microsoft.Office.Interop.Word.Range dotRange = p.Range.Duplicate;
                                        // The range covers the number, the dot and the whole gap,
                                        // and its text is replaced with the number, the dot and
                                        // one space.
                                        dotRange.End = dotRange.Start + spaceAfter + numSpaces;
                                        dotRange.Text = txt.Substring(0, spaceAfter) + " ";
                                        ComReleaser.Release(ref dotRange);

                                        // cleanText is rebuilt to match the edited paragraph, so
                                        // the colon index below lines up with the range.
                                        cleanText = txt.Substring(0, spaceAfter) + " " + txt.Substring(spaceAfter + numSpaces).Replace("\r", "").Replace("\a", "").Trim();
                                    }
                                    catch { }
                                }
                            }
                        }
                        
                        // IN ĐẬM TIÊU ĐỀ ĐẦU DÒNG (ĐẾN DẤU HAI CHẤM) HOẶC TOÀN BỘ ĐỀ MỤC NGẮN
                        {
                            int colon = cleanText.IndexOf(':');
                            // Bold runs from the start through the first colon, if that colon lies
                            // within the first 119 characters. For example "1. Mục tiêu: nâng
                            // cao..." has its colon at 11, so 12 characters are bolded and made
                            // non-italic.
                            if (colon > 0 && colon < 120)
                            {
                                try
                                {
                                    Microsoft.Office.Interop.Word.Range boldRange = p.Range.Duplicate;
                                    boldRange.End = boldRange.Start + colon + 1;
                                    boldRange.Font.Bold = -1;
                                    boldRange.Font.Italic = 0;
                                    ComReleaser.Release(ref boldRange);
                                }
                                catch { }
                            }
                            else if (cleanText.Length < 70)
                            {
                                // With no usable colon, the whole paragraph is bolded only when it
                                // is shorter than 70 characters.
                                p.Range.Font.Bold = -1;
                            }
                        }
                    }

                    // The role is checked and the raw text is also matched against the
                    // DirectRecipient pattern, so the paragraph is caught even when the classifier
                    // gave another role.
                    if (role == SemanticRole.DirectRecipient || RegexPatterns.DirectRecipient.IsMatch(cleanText))
                    {
                        try
                        {
                            p.Format.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                            p.Format.FirstLineIndent = 0f;
                            p.Format.LeftIndent = 0f;
                            p.Range.Font.Bold = 0;
                            if (profile.RulePack != RulePackType.Regulation)
                            {
                                int colon = cleanText.IndexOf(':');
                                // Bold runs through the first colon, or over the first 9
                                // characters when there is none. For example "Kính gửi: Sở ..."
                                // has its colon at 8, so 9 characters are bolded. For Regulation
                                // pack documents the whole paragraph stays unbold.
                                int boldEnd = colon > 0 ? colon + 1 : Math.Min(cleanText.Length, 9);
                                Microsoft.Office.Interop.Word.Range boldRange = p.Range.Duplicate;
                                boldRange.End = boldRange.Start + boldEnd;
                                boldRange.Font.Bold = -1;
                                boldRange.Font.Italic = 0;
                                ComReleaser.Release(ref boldRange);
                            }
                        }
                        catch { }
                    }

                    // Titles and the lines under them get their borders and underline cleared.
                    if (role == SemanticRole.Heading1 || role == SemanticRole.HeaderLeft)
                    {
                        try
                        {
                            p.Range.ParagraphFormat.Borders.Enable = 0;
                            foreach (Microsoft.Office.Interop.Word.Border b in p.Borders)
                            {
                                try { b.LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                            }
                            p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            // A range with mixed underline can still return a value other than
                            // none after the bulk assignment, so underline is then cleared word by
                            // word.
                            if (p.Range.Font.Underline != WdUnderline.wdUnderlineNone)
                            {
                                foreach (Microsoft.Office.Interop.Word.Range wordRange in p.Range.Words)
                                {
                                    try
                                    {
                                        wordRange.Font.Underline = WdUnderline.wdUnderlineNone;
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }

                    // 4. Quy tắc gạch chân từ khóa chữ cái đầu đoạn
                    if (style != null && style.UnderlineRule != UnderlineRuleType.None)
                    {
                        // Applied last, so no bold or underline reset above can undo it.
                        UnderlineFormatter.ApplyUnderlineRule(p, style.UnderlineRule);
                    }

                    // Reached only when every step for this paragraph succeeded.
                    count++;
                }
                catch { }
                finally
                {
                    ComReleaser.Release(ref p);
                }

                // Its own progress report maps i of total into 25 to 80 percent. For example i 30
                // of 60 gives 25 + 27 = 52. These reports go to ReportProgress only when no
                // onProgress callback was passed.
                if (onProgress == null && (i % 15 == 0 || i == total))
                {
                    int pct = 25 + (int)((i / (float)total) * 55);
                    ReportProgress(pct, 100, $"Đang chuẩn hóa đoạn {i}/{total}...");
                }
            }

            // The Paragraphs collection is released once, after the loop.
            ComReleaser.Release(ref paras);
            return count;
        }

        /// <summary>
        /// Chuẩn hóa riêng lẻ Tiêu đề Quốc hiệu/Tiêu ngữ.
        /// </summary>
        public FormattingResult ManualFormatHeader(Microsoft.Office.Interop.Word.Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = doc.Application;

            try
            {
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Tiêu Đề Đầu Trang"))
                {
                    // Uses the forced pack or the active one. The active profile is not changed
                    // here.
                    var rulePack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;
                    // Follows the same header path as step 3 of StandardizeDocument.
                    if (HeaderRebuilder.IsPersonalDocument(doc))
                    {
                        HeaderRebuilder.FormatPersonalDocumentHeader(doc);
                    }
                    else
                    {
                        var existingTable = HeaderRebuilder.FindExistingHeaderTable(doc);
                        var headerData = ComponentDataExtractor.ExtractHeaderData(doc, existingTable, rulePack);
                        HeaderRebuilder.RebuildHeaderCleanly(doc, headerData, rulePack, existingTable);
                    }

                    sw.Stop();
                    // The result reports 1 in the table slot whichever path ran.
                    return FormattingResult.Succeeded(rulePack, 0, 1, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        /// <summary>
        /// Chuẩn hóa riêng lẻ Tên loại văn bản & Trích yếu.
        /// </summary>
        public FormattingResult ManualFormatTitle(Microsoft.Office.Interop.Word.Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = doc.Application;

            try
            {
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Tên Loại & Trích Yếu"))
                {
                    var rulePack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;
                    StandardizeTitleAndAbstract(doc, rulePack);
                    sw.Stop();
                    // The result reports 1 in the paragraph slot.
                    return FormattingResult.Succeeded(rulePack, 1, 0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        /// <summary>
        /// Chuẩn hóa riêng lẻ Đề mục & Thân bài soạn thảo.
        /// </summary>
        public FormattingResult ManualFormatBody(Microsoft.Office.Interop.Word.Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var app = doc.Application;

            try
            {
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Đề Mục & Thân Bài"))
                {
                    // The pack is activated before the pass, because FormatAllParagraphs reads its
                    // styles through the engine.
                    var rulePack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;
                    _ruleEngine.SetActiveProfile(rulePack);
                    var profile = _ruleEngine.ActiveProfile;

                    // Produces the same paragraph pass as FixDocumentSpacing.
                    int count = FormatAllParagraphs(doc, profile, null);
                    sw.Stop();
                    return FormattingResult.Succeeded(rulePack, count, 0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        /// <summary>
        /// Chuẩn hóa riêng lẻ Thẩm quyền ký & Nơi nhận.
        /// </summary>
        public FormattingResult ManualFormatSignature(Microsoft.Office.Interop.Word.Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var app = doc.Application;

            try
            {
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Chữ Ký & Nơi Nhận"))
                {
                    var rulePack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;
                    // Same flow as the signature step of StandardizeDocument. Here the marker
                    // append has no inner try, so a COM error in it becomes a failed result.
                    if (SignatureRebuilder.IsDocumentAttachedToDecision(doc))
                    {
                        Microsoft.Office.Interop.Word.Range docRange = doc.Content;
                        docRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                        string lastParText = (docRange.Paragraphs.Last.Range.Text ?? "").Trim();
                        if (!lastParText.EndsWith("./.") && !lastParText.EndsWith("/."))
                        {
                            // The marker is appended only when the last paragraph does not already
                            // end in "/.".
                            docRange.InsertAfter("\r\n./.");
                        }
                    }
                    else
                    {
                        SignatureRebuilder.CleanDuplicatePlaceholderSignatures(doc);
                        var sigTable = SignatureRebuilder.FindExistingSignatureTable(doc);
                        if (sigTable != null)
                        {
                            var sigData = ComponentDataExtractor.ExtractSignatureData(doc, sigTable, rulePack);
                            SignatureRebuilder.RebuildSignatureCleanly(doc, sigData, rulePack, sigTable);
                        }
                        else
                        {
                            // Conversion of a raw signature is tried first. A placeholder is
                            // inserted only when conversion fails and no signature block ends the
                            // document.
                            bool converted = SignatureRebuilder.ConvertRawSignatureToTable(doc, rulePack);
                            if (!converted && !SignatureRebuilder.IsDocEndingWithSignatureBlock(doc))
                            {
                                SignatureRebuilder.AutoInsertMissingSignature(doc, rulePack);
                            }
                        }
                        SignatureRebuilder.CleanDuplicatePlaceholderSignatures(doc);
                    }

                    sw.Stop();
                    // The result reports 1 in the table slot whichever path ran.
                    return FormattingResult.Succeeded(rulePack, 0, 1, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        /// <summary>
        /// Lấy mẫu văn bản đại diện từ tài liệu để nhận diện Rule Pack (Lấy tối đa 2500 ký tự đầu).
        /// </summary>
        private string GetDocumentSampleText(Microsoft.Office.Interop.Word.Document doc)
        {
            try
            {
                // The sample is the first 2500 characters, or the whole content when it is
                // shorter. For example, a document whose Content.End is 800 yields range 0 to 800.
                Microsoft.Office.Interop.Word.Range r = doc.Range(0, System.Math.Min(doc.Content.End, 2500));
                string text = r.Text;
                ComReleaser.Release(ref r);
                return text ?? "";
            }
            catch
            {
                // Any COM failure gives an empty sample, and detection then works from empty text.
                return "";
            }
        }
    }
}
