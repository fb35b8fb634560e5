using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Word = Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Interfaces;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.Core.Rules;
using MelleRix.WordEngine.Builders;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Công cụ định dạng thân văn bản Word theo từng thành phần riêng biệt.
    /// Tiêu đề Đầu trang, Tên loại/Trích yếu, Thân bài, Chữ ký thực thi độc lập.
    /// </summary>
    public partial class WordFormatEngine
    {
        private static string DescribeOutcome(string component, ComponentOutcome outcome)
        {
            switch (outcome)
            {
                case ComponentOutcome.Rebuilt:
                    return component + ": đã tái tạo theo quy chuẩn.";
                case ComponentOutcome.Converted:
                    return component + ": đã chuyển khối thô thành bảng chuẩn.";
                case ComponentOutcome.InsertedTemplate:
                    return component + ": đã chèn khối mẫu (cần điền thông tin).";
                case ComponentOutcome.AppendixEnding:
                    return component + ": văn bản kèm theo, kết thúc bằng dấu ./.";
                case ComponentOutcome.KeptRawBlock:
                    return component + ": giữ nguyên khối hiện có.";
                case ComponentOutcome.Missing:
                    return component + ": không tìm thấy, đã giữ nguyên.";
                default:
                    return component + ": đã chuẩn hóa khối hiện có.";
            }
        }

        /// <summary>
        /// Dò tên loại văn bản chính ở tối đa 50 đoạn đầu tài liệu; dừng khi gặp đoạn "Căn cứ ...".
        /// </summary>
        private static string DetectPrimaryDocumentType(Word.Document doc)
        {
            if (doc == null) return "";
            // At most 50 paragraphs are scanned. An empty document returns "".
            int limit = Math.Min(doc.Paragraphs.Count, 50);
            for (int i = 1; i <= limit; i++)
            {
                Word.Paragraph para = null;
                try
                {
                    // Paragraphs is 1-based. Each COM paragraph is released in finally, even when
                    // the loop breaks or returns.
                    para = doc.Paragraphs[i];
                    string t = (para.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    // A legal-ground paragraph marks the end of the opening block, so no title is
                    // looked for beyond it. This keeps a later heading from being taken as the
                    // document type.
                    if (RegexPatterns.LegalGround.IsMatch(t)) break; // gặp "Căn cứ ..." tức đã ngoài phần đầu
                    if (IsLikelyDocumentTitle(t, i, false)) return t;
                }
                finally { ComReleaser.Release(ref para); }
            }
            return "";
        }

        /// <summary>
        /// Kích thước (pt) của thành phần khi profile có kiểu riêng cho thành phần đó;
        /// nếu không → trả về <paramref name="fallback"/>.
        /// </summary>
        private static float GetComponentSizeOrDefault(ProfileModel profile, SemanticRole role, float fallback)
        {
            try
            {
                if (profile != null)
                {
                    var resolved = profile.GetComponentStyle(role);
                    // Only a positive size counts. A zero or unset size in the profile falls back
                    // to the default.
                    if (resolved != null && resolved.SizePt > 0) return resolved.SizePt;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Chốt Rulepack + Profile dùng chung cho mọi luồng định dạng: ưu tiên `forcedRulePack`
        /// từ ngữ cảnh ribbon; khi không có thì dùng Rulepack của profile đang hoạt động.
        /// </summary>
        private Core.Models.ProfileModel PrepareProfile(RulePackType? forcedRulePack, out RulePackType rulePack)
        {
            // Setting the active profile here means later reads of _ruleEngine.ActiveProfile in
            // the same flow use this rule set.
            rulePack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;
            _ruleEngine.SetActiveProfile(rulePack);
            return _ruleEngine.ActiveProfile;
        }

        /// <summary>
        /// Nạp cấu hình cá nhân hoá mới nhất đã lưu vào rule engine, trước khi kích hoạt profile;
        /// lỗi đọc giữ nguyên giá trị hiện tại.
        /// </summary>
        private void ReloadPersonalization()
        {
            try
            {
                var repo = new MelleRix.Core.Serialization.JsonProfileRepository(null);
                var persona = repo.LoadPersonalization();
                if (persona != null) _ruleEngine.UpdatePersonalization(persona);
            }
            catch { }
        }

        // ==========================================
        // QUẢN LÝ VÙNG FONT KÝ TỰ (SYMBOL/WINGDINGS)
        //
        // Chụp lại các range đang dùng font ký hiệu trước khi định dạng, rồi gán lại đúng
        // tên font đó sau khi định dạng xong để thao tác không ghi đè mất.
        // ==========================================

        private static List<Tuple<Word.Range, string>> CaptureSymbolFontRuns(Word.Document doc)
        {
            var captured = new List<Tuple<Word.Range, string>>();
            if (doc == null) return captured;
            foreach (string sym in SymbolFontNames)
            {
                try
                {
                    Word.Range work = doc.Content;
                    Word.Find f = work.Find;
                    f.ClearFormatting();
                    // An empty Text with Format = true finds runs by font alone, whatever their
                    // text.
                    f.Text = "";
                    f.Replacement.Text = "";
                    f.Format = true;
                    f.MatchWildcards = false;
                    f.Forward = true;
                    // wdFindStop ends the search at the end of the document instead of wrapping
                    // back to the start, which would repeat matches.
                    f.Wrap = Word.WdFindWrap.wdFindStop;
                    f.Font.Name = sym;
                    int safety = 0; int lastStart = -1;
                    while (f.Execute(Replace: Word.WdReplace.wdReplaceNone) && safety++ < 5000)
                    {
                        // Word's Find can match the same run again or return an empty match;
                        // stopping when the start does not move forward or the match is empty
                        // keeps the loop from hanging the app. The safety counter also caps it at
                        // 5000 matches per font.
                        if (work.Start <= lastStart || work.End <= work.Start) break; // tránh vòng lặp vô hạn treo app
                        lastStart = work.Start;
                        // Duplicate is stored because the same Range object is collapsed and
                        // reused for the next search; storing "work" itself would leave every
                        // entry pointing at the final position.
                        captured.Add(Tuple.Create(work.Duplicate, sym));
                        // Collapsing to the end makes the next Execute search from after this
                        // match instead of finding it again.
                        work.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    }
                }
                catch { }
            }
            return captured;
        }

        /// <summary>
        /// Gán lại tên font ký hiệu cho các range đã chụp (bỏ qua range rỗng) sau khi định dạng.
        /// </summary>
        private static void RestoreSymbolFontRuns(Word.Document doc, List<Tuple<Word.Range, string>> runs)
        {
            if (doc == null || runs == null) return;
            foreach (var item in runs)
            {
                try
                {
                    Word.Range r = item.Item1;
                    // Empty ranges are skipped because formatting may have deleted the captured
                    // text; giving a font name to a collapsed range would change nothing that was
                    // captured.
                    if (r.End > r.Start) r.Font.Name = item.Item2;
                }
                catch { }
            }
        }

        // ==========================================
        // API ĐỊNH DẠNG THEO THÀNH PHẦN
        // ==========================================

        private ComponentOutcome FormatHeaderComponent(Word.Document doc, RulePackType rulePack, ProfileModel profile, bool requireAnchors, bool allowTemplateInsert)
        {
            // Văn bản cá nhân không có khối header cơ quan chuẩn → chỉ định dạng phần đầu theo
            // mẫu văn bản cá nhân, không chèn thêm khối Header.
            if (HeaderRebuilder.IsPersonalDocument(doc))
            {
                HeaderRebuilder.FormatPersonalDocumentHeader(doc);
                return ComponentOutcome.Formatted;
            }
            Word.Table headerTable = HeaderRebuilder.FindExistingHeaderTable(doc);
            if (headerTable != null)
            {
                // Gỡ các dòng kẻ tay trong vùng Header trước khi phân tích/tái tạo.
                HeaderRebuilder.RemoveHandDrawnLines(doc, headerTable);
                if (HeaderRebuilder.NeedsRebuild(headerTable, rulePack))
                {
                    HeaderData extracted = ComponentDataExtractor.ExtractHeaderData(doc, headerTable, rulePack);
                    // A rebuild happens only when an agency was extracted. Without one, the
                    // existing table is formatted in place, so its content is not thrown away.
                    if (extracted != null && extracted.HasExtractedAgency)
                    {
                        HeaderRebuilder.RebuildHeaderCleanly(doc, extracted, rulePack, headerTable, profile);
                        return ComponentOutcome.Rebuilt;
                    }
                }
                HeaderRebuilder.FormatExistingHeaderTable(headerTable, rulePack, profile);
                return ComponentOutcome.Formatted;
            }
            if (HeaderRebuilder.ConvertRawHeaderToTable(doc, rulePack, profile))
            {
                return ComponentOutcome.Converted;
            }

            HeaderData loose = ComponentDataExtractor.ExtractHeaderData(doc, null, rulePack);
            // Either an agency name or a document number is enough to count as usable loose header
            // data.
            bool hasLooseData = loose != null && (loose.HasExtractedAgency || !string.IsNullOrEmpty(loose.DocNumber));
            if (hasLooseData)
            {
                // Loose header data is rebuilt without a table only when anchors are not required
                // or the safety check passes. Otherwise the method falls through to inserting a
                // template or returns Missing.
                if (!requireAnchors || IsHeaderRebuildSafe(doc, null, rulePack))
                {
                    HeaderRebuilder.RebuildHeaderCleanly(doc, loose, rulePack, null, profile);
                    return ComponentOutcome.Rebuilt;
                }
            }

            if (allowTemplateInsert)
            {
                var personalization = _ruleEngine.Personalization;
                if (personalization != null && personalization.UseCustomAgency)
                {
                    // ActiveRulePack is set before GetSelectedAgency, so the agency is chosen for
                    // the rule set that is being applied.
                    personalization.ActiveRulePack = rulePack;
                    AgencyProfile selectedAgency = personalization.GetSelectedAgency();
                    if (selectedAgency != null && !string.IsNullOrWhiteSpace(selectedAgency.AgencyName))
                    {
                        NationalHeaderBuilder.InsertOrUpdateHeaderTable(doc, profile, selectedAgency, null, null);
                        // Định dạng lại khối vừa chèn theo profile (không cho phép chèn mẫu lần nữa).
                        FormatHeaderComponent(doc, rulePack, profile, true, false);
                        return ComponentOutcome.InsertedTemplate;
                    }
                }
                HeaderRebuilder.AutoInsertMissingHeader(doc, rulePack, profile);
                return ComponentOutcome.InsertedTemplate;
            }

            return ComponentOutcome.Missing;
        }

        private ComponentOutcome FormatSignatureComponent(Word.Document doc, RulePackType rulePack, bool cautious, bool allowTemplateInsert)
        {
            // Chỉ xử lý kiểu "văn bản kèm theo" khi tài liệu thực sự đính kèm Quyết định.
            Word.Table existingTable = SignatureRebuilder.IsDocumentAttachedToDecision(doc)
                ? SignatureRebuilder.FindExistingSignatureTable(doc)
                : null;
            if (existingTable != null)
            {
                SignatureRebuilder.PlaceEndMarkBeforeSignature(doc, existingTable);
            }
            else if (SignatureRebuilder.IsDocumentAttachedToDecision(doc))
            {
                try
                {
                    Word.Range r = doc.Content;
                    r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    string lastParaText = (r.Paragraphs.Last.Range.Text ?? "").Trim();
                    // Both "./." and "/." count as an existing end mark, so running this again
                    // does not add a second mark.
                    if (!lastParaText.EndsWith("./.") && !lastParaText.EndsWith("/."))
                    {
                        // The mark goes after the last paragraph and the method returns early. An
                        // attached document gets no signature block of its own.
                        r.InsertAfter("\r\n./.");
                    }
                }
                catch { return ComponentOutcome.KeptRawBlock; }
                // A failed mark insert reports the block as kept, so AppendixEnding is returned
                // only when the mark is in place.
                return ComponentOutcome.AppendixEnding;
            }

            // Duplicate placeholder signatures are cleaned before the table search so that
            // FindExistingSignatureTable does not pick a placeholder copy.
            SignatureRebuilder.CleanDuplicatePlaceholderSignatures(doc);
            Word.Table sigTable = SignatureRebuilder.FindExistingSignatureTable(doc);
            ComponentOutcome outcome;
            if (sigTable != null)
            {
                outcome = ComponentOutcome.Formatted;
                bool applied = false;
                // Bảng chữ ký có nhiều hàng: trích dữ liệu trước; nếu có nơi nhận/chức vụ/người
                // ký thì tái tạo, ngược lại chỉ định dạng bảng hiện có.
                if (sigTable.Rows.Count > 1)
                {
                    SignatureData extracted = ComponentDataExtractor.ExtractSignatureData(doc, sigTable, rulePack);
                    // Any one of recipients, title or signer name is enough to rebuild. A table
                    // with none of these keeps its content and is only formatted.
                    if (extracted != null && (extracted.Recipients.Count > 0 || !string.IsNullOrEmpty(extracted.Title) || !string.IsNullOrEmpty(extracted.SignerName)))
                    {
                        SignatureRebuilder.RebuildSignatureCleanly(doc, extracted, rulePack, sigTable, null, _ruleEngine.ActiveProfile);
                        outcome = ComponentOutcome.Rebuilt;
                        applied = true;
                    }
                }
                if (!applied)
                {
                    SignatureRebuilder.FormatExistingSignatureTable(sigTable, rulePack, _ruleEngine.ActiveProfile);
                }
            }
            else if (SignatureRebuilder.FindMultiSignerTable(doc) != null)
            {
                SignatureRebuilder.FormatMultiSignerTable(SignatureRebuilder.FindMultiSignerTable(doc), _ruleEngine.ActiveProfile);
                outcome = ComponentOutcome.Formatted;
            }
            else if (SignatureRebuilder.ConvertRawMultiSignerLines(doc, _ruleEngine.ActiveProfile))
            {
                outcome = ComponentOutcome.Converted;
            }
            else if (SignatureRebuilder.ConvertRawSignatureToTable(doc, rulePack, _ruleEngine.ActiveProfile))
            {
                outcome = ComponentOutcome.Converted;
            }
            else if (SignatureRebuilder.IsDocEndingWithSignatureBlock(doc)
                     || SignatureRebuilder.HasRawSignatureCueNearEnd(doc, 30))
            {
                // Không có bảng chữ ký nhưng cuối văn bản có dấu hiệu khối chữ ký
                // → giữ nguyên text, chỉ định dạng theo vai trò.
                SemanticComponentFormatter.Apply(doc, _ruleEngine.ActiveProfile, null, false, true);
                outcome = ComponentOutcome.KeptRawBlock;
            }
            else
            {
                var personalization = _ruleEngine.Personalization;
                if (!cautious)
                {
                    // Personalized insert happens only when no raw signature cue is near the end.
                    // This avoids stacking a template on top of a signature that could not be
                    // parsed.
                    if (allowTemplateInsert && personalization != null && personalization.UseCustomSigner && !SignatureRebuilder.HasRawSignatureCueNearEnd(doc, 30))
                    {
                        personalization.ActiveRulePack = rulePack;
                        SignatureRebuilder.AutoInsertMissingSignature(doc, rulePack, _ruleEngine.ActiveProfile, personalization.GetSelectedSigner(), personalization.GetSelectedRecipient());
                        // A freshly inserted template may duplicate placeholders already in the
                        // document, so cleanup runs again before the early return.
                        SignatureRebuilder.CleanDuplicatePlaceholderSignatures(doc);
                        return ComponentOutcome.InsertedTemplate;
                    }
                }
                // In cautious mode extraction is skipped, so no loose rebuild takes place. The
                // result is then either a template insert or Missing.
                SignatureData loose = cautious ? null : ComponentDataExtractor.ExtractSignatureData(doc, null, rulePack);
                if (loose != null && (!string.IsNullOrEmpty(loose.SignerName) || !string.IsNullOrEmpty(loose.Title) || loose.Recipients.Count > 0))
                {
                    SignatureRebuilder.RebuildSignatureCleanly(doc, loose, rulePack, null, null, _ruleEngine.ActiveProfile);
                    outcome = ComponentOutcome.Rebuilt;
                }
                else if (allowTemplateInsert)
                {
                    var p2 = _ruleEngine.Personalization;
                    bool personalized = p2 != null && p2.UseCustomSigner;
                    if (personalized) p2.ActiveRulePack = rulePack;
                    // When personalization is off, null signer and recipient are passed and a
                    // generic template is inserted.
                    SignatureRebuilder.AutoInsertMissingSignature(doc, rulePack, _ruleEngine.ActiveProfile, personalized ? p2.GetSelectedSigner() : null, personalized ? p2.GetSelectedRecipient() : null);
                    outcome = ComponentOutcome.InsertedTemplate;
                }
                else
                {
                    outcome = ComponentOutcome.Missing;
                }
            }
            // A final cleanup runs for every path that reaches this line, because rebuilds and
            // inserts can leave duplicate placeholders.
            SignatureRebuilder.CleanDuplicatePlaceholderSignatures(doc);
            return outcome;
        }

        /// <summary>
        /// Chuẩn hóa phần Tiêu đề Đầu trang (Quốc hiệu, Tiêu ngữ, tên cơ quan, số ký hiệu, đường kẻ,
        /// địa danh ngày tháng). Thao tác này độc lập, không động tới phần còn lại của văn bản.
        /// </summary>
        /// <param name="forcedRulePack">Ngữ cảnh hoạt động từ ribbon — xem PrepareProfile.</param>
        /// <param name="allowTemplateInsert">Cho phép tự động chèn khối tiêu đề mẫu khi tài liệu gốc không có
        ///   thành phần này hoặc không đủ dữ liệu tái tạo. Mặc định false: khi không tìm thấy, trả trạng thái "Missing".</param>
        public FormattingResult ManualFormatHeader(Word.Document doc, RulePackType? forcedRulePack = null, bool allowTemplateInsert = false)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            // A non-null result from the encoding check stops the operation before anything in the
            // document is changed.
            var encodingCheck = CheckLegacyEncoding(doc, forcedRulePack);
            if (encodingCheck != null) return encodingCheck;
            EnsureEditablePrintView(doc);
            var sw = Stopwatch.StartNew();
            Word.Application app = doc.Application;

            try
            {
                // Nesting order matters. The undo scope opens after screen freeze, and the symbol
                // scope opens last and is disposed first, so font restoring happens inside the
                // single undo step.
                using (var guard = new ScreenFreezeScope(app))
                using (var undo = new SafeUndoScope(app, "V-Format Chuẩn Hóa Tiêu Đề Đầu Trang"))
                // Giữ nguyên các vùng font ký hiệu (Symbol/Wingdings...) trong suốt thao tác.
                using (var symbolScope = new SymbolFontScope(doc))
                {
                    PrepareProfile(forcedRulePack, out RulePackType rulePack);

                    ComponentOutcome outcome = FormatHeaderComponent(doc, rulePack, _ruleEngine.ActiveProfile, true, allowTemplateInsert);
                    // The agency line is recalculated only when the header changed. A Missing
                    // result leaves the document untouched.
                    if (outcome != ComponentOutcome.Missing)
                    {
                        // Tính lại đường kẻ dưới tên cơ quan theo khối tiêu đề mới.
                        Formatters.UnderlineFormatter.RefreshAgencyLine(doc);
                    }

                    sw.Stop();

                    if (outcome == ComponentOutcome.Missing)
                    {
                        return FormattingResult.NotApplied(rulePack,
                            "Không tìm thấy đủ thành phần tiêu đề (Quốc hiệu/Tiêu đề Đảng, tên cơ quan, số ký hiệu) để chuẩn hóa an toàn. V-Format đã giữ nguyên văn bản.",
                            canInsertTemplate: true);
                    }

                    // Counts are reported as 0 paragraphs and 1 component. ManualFormatTitle
                    // reports 1 and 0.
                    var result = FormattingResult.Succeeded(rulePack, 0, 1, sw.ElapsedMilliseconds);
                    result.HeaderStatus = DescribeOutcome("Tiêu đề", outcome);
                    result.Message = result.HeaderStatus;
                    return result;
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        /// <summary>
        /// Chuẩn hóa Tên loại văn bản (Quyết định, Báo cáo, Kế hoạch, Tờ trình, Hợp đồng,
        /// Nghị quyết...) và Trích yếu ngay dưới, tách riêng khỏi vùng Tiêu đề Đầu trang.
        /// </summary>
        /// <param name="forcedRulePack">Ngữ cảnh hoạt động từ ribbon — xem PrepareProfile.</param>
        public FormattingResult ManualFormatTitle(Word.Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var encodingCheck = CheckLegacyEncoding(doc, forcedRulePack);
            if (encodingCheck != null) return encodingCheck;
            EnsureEditablePrintView(doc);
            var sw = Stopwatch.StartNew();
            Word.Application app = doc.Application;

            try
            {
                using (var guard = new ScreenFreezeScope(app))
                using (var undo = new SafeUndoScope(app, "V-Format Chuẩn Hóa Tên Loại & Trích Yếu"))
                // Giữ nguyên các vùng font ký hiệu (Symbol/Wingdings...) trong suốt thao tác.
                using (var symbolScope = new SymbolFontScope(doc))
                {
                    PrepareProfile(forcedRulePack, out RulePackType rulePack);

                    bool applied = StandardizeTitleAndAbstract(doc, rulePack, false);

                    sw.Stop();

                    if (!applied)
                    {
                        return FormattingResult.NotApplied(rulePack,
                             "Không tìm thấy Tên loại văn bản (QUYẾT ĐỊNH, BÁO CÁO, KẾ HOẠCH...) trong phần đầu văn bản. Nếu đây là Công văn, trích yếu \"V/v...\" được chuẩn hóa bằng nút Tiêu đề Đầu trang.",
                             canInsertTemplate: false);
                    }

                    return FormattingResult.Succeeded(rulePack, 1, 0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        /// <summary>
        /// Định dạng riêng Đề mục và Thân bài văn bản theo profile đang hoạt động, có báo tiến độ;
        /// các vùng font ký hiệu được giữ nguyên.
        /// </summary>
        /// <param name="forcedRulePack">Ngữ cảnh hoạt động từ ribbon — xem PrepareProfile.</param>
        public FormattingResult ManualFormatBody(Word.Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var encodingCheck = CheckLegacyEncoding(doc, forcedRulePack);
            if (encodingCheck != null) return encodingCheck;
            EnsureEditablePrintView(doc);
            var sw = Stopwatch.StartNew();
            Word.Application app = doc.Application;

            try
            {
                using (var guard = new ScreenFreezeScope(app))
                using (var undo = new SafeUndoScope(app, "V-Format Chuẩn Hóa Đề Mục & Thân Bài"))
                // Giữ nguyên các vùng font ký hiệu (Symbol/Wingdings...) trong suốt thao tác.
                using (var symbolScope = new SymbolFontScope(doc))
                {
                    // The rule pack is resolved before personalization is reloaded, but
                    // SetActiveProfile runs after the reload, so the profile picks up the new
                    // personalization.
                    var rulePack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;

                    // Nạp cấu hình cá nhân hoá mới nhất
                    ReloadPersonalization();

                    _ruleEngine.SetActiveProfile(rulePack);
                    var profile = _ruleEngine.ActiveProfile;

                    // Báo tiến độ
                    void Report(int cur, int tot) => ReportProgress(tot > 0 ? (int)Math.Round((double)cur / tot * 100.0) : cur, 100,
                        $"Đang chuẩn hóa đoạn {cur}/{tot}...");

                    int processed = FormatAllParagraphs(doc, profile, Report);

                    sw.Stop();
                    return FormattingResult.Succeeded(rulePack, processed, 0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        /// <summary>
        /// Chuẩn hóa Chữ ký người ký và Nơi nhận: định dạng hoặc tái tạo bảng hiện có, chuyển khối
        /// thô thành bảng, hoặc chèn khối mẫu khi được phép.
        /// </summary>
        /// <param name="forcedRulePack">Ngữ cảnh hoạt động từ ribbon — xem PrepareProfile.</param>
        /// <param name="allowTemplateInsert">Cho phép tự động chèn khối chữ ký mẫu khi tài liệu gốc không có khối chữ ký/
        ///   Nơi nhận (hoặc không trích xuất đủ dữ liệu để tái tạo). Mặc định false: khi thiếu, trả trạng thái "Missing".</param>
        public FormattingResult ManualFormatSignature(Word.Document doc, RulePackType? forcedRulePack = null, bool allowTemplateInsert = false)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            var encodingCheck = CheckLegacyEncoding(doc, forcedRulePack);
            if (encodingCheck != null) return encodingCheck;
            EnsureEditablePrintView(doc);
            var sw = Stopwatch.StartNew();
            Word.Application app = doc.Application;

            try
            {
                using (var guard = new ScreenFreezeScope(app))
                using (var undo = new SafeUndoScope(app, "V-Format Chuẩn Hóa Chữ Ký & Nơi Nhận"))
                // Giữ nguyên các vùng font ký hiệu (Symbol/Wingdings...) trong suốt thao tác.
                using (var symbolScope = new SymbolFontScope(doc))
                {
                    PrepareProfile(forcedRulePack, out RulePackType rulePack);

                    ComponentOutcome outcome = FormatSignatureComponent(doc, rulePack, false, allowTemplateInsert);

                    sw.Stop();

                    if (outcome == ComponentOutcome.Missing)
                    {
                        return FormattingResult.NotApplied(rulePack,
                             "Không tìm thấy khối Nơi nhận / Chữ ký ở cuối văn bản. V-Format đã giữ nguyên văn bản.",
                             canInsertTemplate: true);
                    }

                    var result = FormattingResult.Succeeded(rulePack, 0, 1, sw.ElapsedMilliseconds);
                    result.SignatureStatus = DescribeOutcome("Chữ ký & Nơi nhận", outcome);
                    result.Message = result.SignatureStatus;
                    return result;
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
        }

        // ==========================================
        // HELPER: định dạng đoạn được chèn (không kế thừa định dạng)
        // ==========================================

        private static void StyleInsertedParagraph(Word.Paragraph p, Word.WdParagraphAlignment align,
            float size, bool bold, bool italic, float before, float after)
        {
            // Every property is set explicitly, so the inserted paragraph does not inherit
            // formatting from the text around it.
            p.Range.Font.Name = InsertFont;
            p.Range.Font.Size = size;
            // Word's COM interface uses -1 for true and 0 for false in these font properties.
            p.Range.Font.Bold = bold ? -1 : 0;
            p.Range.Font.Italic = italic ? -1 : 0;
            p.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;
            p.Format.Alignment = align;
            p.Format.LeftIndent = 0f;
            p.Format.RightIndent = 0f;
            p.Format.FirstLineIndent = 0f;
            p.Format.SpaceBefore = before;
            p.Format.SpaceAfter = after;
            p.Format.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
        }

        private static float StyleSize(ProfileModel profile, SemanticRole role, float fallback)
        {
            // Dùng cỡ chữ của thành phần trong profile nếu có, ngược lại dùng giá trị mặc định.
            return GetComponentSizeOrDefault(profile, role, fallback);
        }

        /// <summary>
        /// Chèn các dòng tại vị trí con trỏ (sau bảng nếu vùng chọn chứa bảng; đầu tài liệu nếu
        /// không có vùng chọn), tách sang đoạn mới nếu con trỏ không ở đầu đoạn. Trả về Range
        /// của các đoạn vừa chèn.
        /// </summary>
        private static Word.Range InsertParagraphsAtCursor(Word.Document doc, Word.Selection sel, string[] lines)
        {
            // With no selection, the insertion point is the very start of the document.
            var range = sel?.Range ?? doc.Range(0, 0);
            if (range.Tables.Count > 0)
            {
                // When the selection touches a table, the insertion point moves to just after the
                // first table so that the lines do not land inside its cells.
                int end = range.Tables[1].Range.End;
                range = doc.Range(end, end);
            }
            range.Collapse(Word.WdCollapseDirection.wdCollapseStart);
            // This is true when the cursor is already at the start of a paragraph. Then the lines
            // go straight in and no extra paragraph break is added in front.
            var inTableParagraph = range.Start == range.Paragraphs[1].Range.Start;
            var insertStart = range.Start;
            var text = string.Join("\r", lines) + "\r";
            if (!inTableParagraph)
            {
                // The cursor is inside a paragraph, so a leading break splits it. The returned
                // range then starts one character later so it does not include that break. For
                // example, with lines "A" and "BC" at position 10, the text "\rA\rBC\r" goes in
                // and the range returned is 11 to 16.
                text = "\r" + text;
                insertStart += 1;
            }

            range.InsertBefore(text);
            var insertedLength = 0;
            // Each line counts its own length plus one for its trailing "\r". The leading split
            // break is not counted, because insertStart has already been moved past it.
            foreach (var line in lines) insertedLength += line.Length + 1;
            return doc.Range(insertStart, insertStart + insertedLength);
        }

        private static void AddTitleSeparator(ProfileModel profile, Word.Paragraph p)
        {
            bool isParty = profile.RulePack == RulePackType.HD05_VPTW;
            bool youthDots = RulePackTraits.IsYouthUnion(profile.RulePack);
            StyleInsertedParagraph(p, Word.WdParagraphAlignment.wdAlignParagraphCenter,
                isParty || youthDots ? 14f : 10f, !youthDots, false, before: 2f, after: 6f);
        }

        private static string TitleSeparatorText(ProfileModel profile)
        {
            if (profile.RulePack == RulePackType.HD05_VPTW) return "-----"; // 5 gạch
            return RulePackTraits.IsYouthUnion(profile.RulePack)
                ? "---------------" // 15 gạch
                : "————————————————"; // 16 gạch dài
        }
    }
}
