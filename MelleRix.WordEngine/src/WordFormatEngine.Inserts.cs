/*
 * Inserts ready-made blocks into an open Word document through interop: a document-type title, a
 * dispatch subject line, an appendix heading, a recipient list and a certified-copy frame. It also
 * provides static passes that tidy an already formatted document. Each insert method returns early
 * on a null document, sets the active rule profile for the chosen pack, and does its edits inside
 * a SafeUndoScope named after the action. Inserted paragraphs are styled with sizes from the
 * profile's semantic roles, with fixed point sizes as fallbacks. The static passes scan a bounded
 * number of leading paragraphs or tables, match text by regex, then change formatting or delete
 * paragraphs in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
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
    public partial class WordFormatEngine
    {
        /// <summary>
        /// Inserts the document-type title and, when a subject is given, a subject line and a short
        /// separator below it. The cursor insert yields one paragraph per line, and those
        /// paragraphs are then styled by position.
        /// </summary>
        public void InsertTitleBlock(Word.Document doc, Word.Selection sel, RulePackType pack, string title, string subject)
        {
            if (doc == null) return;
            // Personalization is reloaded before the profile is set, so StyleSize reads current
            // values for this insert.
            ReloadPersonalization();
            _ruleEngine.SetActiveProfile(pack);
            var profile = _ruleEngine.ActiveProfile;

            // Phân hóa trường hợp chỉ có một dòng tiêu đề hoặc có thêm dòng trích yếu
            bool isYouth = (pack == RulePackType.HD29_TWDTN);
            // A null subject is treated as empty, which leaves a single title line with no
            // separator.
            string safeSub = subject ?? "";
            // For the HD29_TWDTN pack only the first letter of a leading "Về " is lowercased. For
            // example, "Về việc tuyển dụng" becomes "về việc tuyển dụng".
            if (isYouth && safeSub.StartsWith("Về "))
                safeSub = "v" + safeSub.Substring(1);
            // The separator text takes the third slot, and AddTitleSeparator later styles that
            // paragraph, so the order title, subject, separator must match the indexes used below.
            string[] lines = (safeSub.Length > 0)
                ? new string[] { title, safeSub, TitleSeparatorText(profile) }
                : new string[] { title };
            Word.Range rng;

            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chèn Tên Loại Văn Bản"))
            {
                rng = InsertParagraphsAtCursor(doc, sel, lines);

                // Dòng 1: tên loại văn bản — [style role:TITLE]
                StyleInsertedParagraph(rng.Paragraphs[1],
                    Word.WdParagraphAlignment.wdAlignParagraphCenter,
                    StyleSize(profile, SemanticRole.DocumentType, 14), bold: true, italic: false,
                    before: 6, after: 0);

                // Paragraphs 2 and 3 exist only in the three-line case, so this guard keeps the
                // indexes within the inserted range.
                if (lines.Length > 1)
                {
                    // Dòng 2: trích yếu — [style role:SUBTITLE]
                    StyleInsertedParagraph(rng.Paragraphs[2],
                        Word.WdParagraphAlignment.wdAlignParagraphCenter,
                        StyleSize(profile, SemanticRole.SubjectExcerpt, 14), bold: true, italic: false,
                        before: 0, after: 0);

                    // Dòng 3: đường kẻ ngắn
                    AddTitleSeparator(profile, rng.Paragraphs[3]);
                }
            }
        }

        /// <summary>
        /// Adds "V/v ..." and "Kính gửi: ..." lines. When an existing header table has at least two
        /// rows, they go into and just after that table. Otherwise they are inserted at the cursor.
        /// Text is italic only for the HD29_TWDTN pack.
        /// </summary>
        public void InsertDispatchSubjectBlock(Word.Document doc, Word.Selection sel, RulePackType pack)
        {
            if (doc == null) return;
            ReloadPersonalization();
            _ruleEngine.SetActiveProfile(pack);
            var profile = _ruleEngine.ActiveProfile;

            bool isYouth = (pack == RulePackType.HD29_TWDTN);
            // Subject and recipient sizes come from their own roles, defaulting to 12pt and 14pt.
            float sizeVV = StyleSize(profile, SemanticRole.DispatchSubject, 12);
            float sizeKG = StyleSize(profile, SemanticRole.DirectRecipient, 14);

            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chèn Trích Yếu Công Văn"))
            {
                // Thử chèn vào khối tiêu đề sẵn có (ô hàng 2, cột 1 của bảng header)
                var headerTable = HeaderRebuilder.FindExistingHeaderTable(doc);
                // With fewer than two rows, cell (2,1) does not exist, so the block falls back to
                // the cursor.
                if (headerTable != null && headerTable.Rows.Count >= 2)
                {
                    var col2 = headerTable.Cell(2, 1);
                    // A new empty paragraph is added at the end of the cell, and the cell's last
                    // paragraph is then that new one. The subject text goes there without touching
                    // existing cell content.
                    col2.Range.InsertParagraphAfter();
                    var pV = col2.Range.Paragraphs[col2.Range.Paragraphs.Count];
                    pV.Range.InsertBefore("V/v ...");
                    StyleInsertedParagraph(pV, Word.WdParagraphAlignment.wdAlignParagraphCenter,
                        sizeVV, bold: false, italic: isYouth, before: 6, after: 0);

                    // A collapsed range at the table's end puts the recipient line directly after
                    // the table. The trailing CR makes it a paragraph of its own.
                    Word.Range afterTable = doc.Range(headerTable.Range.End, headerTable.Range.End);
                    afterTable.InsertBefore("Kính gửi: ...\r");
                    // The position is recomputed from the table end after the insert, so
                    // Paragraphs[1] is the newly inserted recipient paragraph.
                    var pKg = doc.Range(headerTable.Range.End, headerTable.Range.End).Paragraphs[1];
                    StyleInsertedParagraph(pKg, Word.WdParagraphAlignment.wdAlignParagraphCenter,
                        sizeKG, bold: false, italic: isYouth, before: 6, after: 6);
                    // Returning from inside the using block still disposes the undo scope, so the
                    // header-table path ends the same undo step.
                    return;
                }

                // Fallback: tạo độc lập tại vị trí con trỏ
                var rng = InsertParagraphsAtCursor(doc, sel, new[] { "V/v ...", "Kính gửi: ..." });
                // In the cursor path the subject line gets 6pt after, unlike the 0pt used inside
                // the header cell, because here no table cell separates it from the recipient
                // line.
                StyleInsertedParagraph(rng.Paragraphs[1], Word.WdParagraphAlignment.wdAlignParagraphCenter,
                    sizeVV, bold: false, italic: isYouth, before: 6, after: 6);
                StyleInsertedParagraph(rng.Paragraphs[2], Word.WdParagraphAlignment.wdAlignParagraphCenter,
                    sizeKG, bold: false, italic: isYouth, before: 0, after: 6);
            }
        }

        /// <summary>
        /// Inserts a four-line appendix heading: numbered label, name, an italic attachment note
        /// and a separator. The first three lines use fixed 14pt sizes, not profile roles.
        /// </summary>
        public void InsertAppendixBlock(Word.Document doc, Word.Selection sel, RulePackType pack)
        {
            if (doc == null) return;
            _ruleEngine.SetActiveProfile(pack);
            var profile = _ruleEngine.ActiveProfile;

            bool isYouth = (pack == RulePackType.HD29_TWDTN);
            // HD29_TWDTN numbers the appendix with Arabic digits ("Phụ lục 1"), and other packs
            // use Roman numerals ("Phụ lục I").
            string[] lines = {
                isYouth ? "Phụ lục 1" : "Phụ lục I",
                "TÊN PHỤ LỤC",
                "(Kèm theo Quyết định số .../... ngày ... tháng ... năm 20... của ...)",
                TitleSeparatorText(profile)
            };

            Word.Range rng;
            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chèn Phụ Lục"))
            {
                rng = InsertParagraphsAtCursor(doc, sel, lines);
                StyleInsertedParagraph(rng.Paragraphs[1], Word.WdParagraphAlignment.wdAlignParagraphCenter, 14, bold: true, italic: false, before: 0, after: 0);
                StyleInsertedParagraph(rng.Paragraphs[2], Word.WdParagraphAlignment.wdAlignParagraphCenter, 14, bold: true, italic: false, before: 0, after: 0);
                StyleInsertedParagraph(rng.Paragraphs[3], Word.WdParagraphAlignment.wdAlignParagraphCenter, 14, bold: false, italic: true, before: 0, after: 0);
                // Dòng 4: đường kẻ ngắn
                AddTitleSeparator(profile, rng.Paragraphs[4]);
            }
        }

        // ------------------------------------------------------------------
        // Khối Nơi nhận: nhãn "Nơi nhận:" và các dòng nội dung (tách bằng xuống dòng).
        // ------------------------------------------------------------------
        public void InsertRecipientBlock(Word.Document doc, Word.Selection sel, RulePackType pack, string content)
        {
            // Inserts the "Nơi nhận:" label followed by one paragraph per content line. Styling
            // depends on whether the pack is HD29_TWDTN and on RulePackTraits.IsYouthUnion.
            if (doc == null) return;
            _ruleEngine.SetActiveProfile(pack);
            var profile = _ruleEngine.ActiveProfile;

            bool isYouth = (pack == RulePackType.HD29_TWDTN);
            bool isDecision = RulePackTraits.IsYouthUnion(pack);
            var lines = new List<string> { "Nơi nhận:" };
            // CRLF is normalized before splitting on LF so Windows line ends do not leave stray
            // CRs. Null or empty content still yields one empty item paragraph after the label.
            lines.AddRange((content ?? "").Replace("\r\n", "\n").Split('\n'));

            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chèn Nơi Nhận"))
            {
                var rng = InsertParagraphsAtCursor(doc, sel, lines.ToArray());
                // [style role:RECIPIENT_HEAD] — Đoàn: nhãn không đậm, 14pt; Hành chính: đậm nghiêng, 12pt.
                float sizeHead = StyleSize(profile, SemanticRole.RecipientHeader, (isYouth ? 14 : 12));
                // Defaults are 14pt label and 12pt items for HD29_TWDTN, and 12pt label and 11pt
                // items otherwise.
                float sizeItems = StyleSize(profile, SemanticRole.RecipientItem, (isYouth ? 12 : 11));
                // The label is bold for non-HD29_TWDTN packs. It is italic only when the pack is
                // neither HD29_TWDTN nor one for which isDecision is true.
                StyleInsertedParagraph(rng.Paragraphs[1], Word.WdParagraphAlignment.wdAlignParagraphLeft,
                    sizeHead, bold: !isYouth, italic: (!isYouth && !isDecision), before: 6, after: 0);

                // Đoàn: gạch chân nhãn "Nơi nhận".
                if (isYouth) rng.Paragraphs[1].Range.Font.Underline = Word.WdUnderline.wdUnderlineSingle;

                // Paragraph i of the range matches lines[i-1], which relies on the cursor insert
                // producing exactly one paragraph per array element.
                for (int i = 2; i <= lines.Count; i++)
                    // [style role:RECIPIENT_ITEM]
                    StyleInsertedParagraph(rng.Paragraphs[i], Word.WdParagraphAlignment.wdAlignParagraphLeft,
                        sizeItems, bold: false, italic: false, before: 0, after: 0);
            }
        }

        // ------------------------------------------------------------------
        // Khối Bản sao: đường kẻ phân cách, bảng 2x2 không viền và khối ký.
        // ------------------------------------------------------------------
        public void InsertCopyBlock(Word.Document doc, RulePackType pack)
        {
            // Appends, at the document end, a ruled separator, a borderless 2x2 layout table for
            // the copying agency, copy type, number and date, then a signer and recipient table.
            if (doc == null) return;
            _ruleEngine.SetActiveProfile(pack);
            var profile = _ruleEngine.ActiveProfile;

            using (var undo = new SafeUndoScope(doc.Application, "V-Format Chèn Khung Bản Sao"))
            {
                // Đường kẻ phân cách cuối văn bản.
                doc.Content.InsertParagraphAfter();
                var pDash = doc.Paragraphs[doc.Paragraphs.Count];
                StyleInsertedParagraph(pDash, Word.WdParagraphAlignment.wdAlignParagraphLeft, 6, false, false, 6, 6);
                var dashBorder = pDash.Borders[Word.WdBorderType.wdBorderBottom];
                dashBorder.LineStyle = Word.WdLineStyle.wdLineStyleSingle;
                dashBorder.LineWidth = Word.WdLineWidth.wdLineWidth075pt;

                // Bảng bố cục không viền
                doc.Content.InsertParagraphAfter();
                var pTable = doc.Paragraphs[doc.Paragraphs.Count];
                // The paragraph that will host the table has its borders cleared, so the
                // separator's bottom border does not carry into it.
                pTable.Borders.Enable = 0;

                // Table.Add replaces the range of the last paragraph, so the table sits directly
                // under the separator.
                var tbl = doc.Tables.Add(pTable.Range, 2, 2, Type.Missing, Type.Missing);
                tbl.Borders.Enable = 0;

                tbl.Range.Font.Name = InsertFont;
                tbl.Cell(1, 1).Range.Text = "TÊN CƠ QUAN, TỔ CHỨC\u000BSAO VĂN BẢN";
                tbl.Cell(1, 2).Range.Text = "SAO Y";
                tbl.Cell(2, 1).Range.Text = "Số: .../SY-...";
                tbl.Cell(2, 2).Range.Text = "..., ngày ... tháng ... năm 20...";

                // Cỡ chữ lấy theo profile, mặc định 13/14pt.
                StyleInsertedParagraph(tbl.Cell(1, 1).Range.Paragraphs[1], Word.WdParagraphAlignment.wdAlignParagraphCenter,
                    StyleSize(profile, SemanticRole.IssuingAgency, 13), bold: true, italic: false, before: 0, after: 0);
                // The copy-type cell is fixed at 14pt. The other cells take sizes from the
                // IssuingAgency, DocumentNumber and DocumentDate roles.
                StyleInsertedParagraph(tbl.Cell(1, 2).Range.Paragraphs[1], Word.WdParagraphAlignment.wdAlignParagraphCenter,
                    14, bold: true, italic: false, before: 0, after: 0);
                StyleInsertedParagraph(tbl.Cell(2, 1).Range.Paragraphs[1], Word.WdParagraphAlignment.wdAlignParagraphCenter,
                    StyleSize(profile, SemanticRole.DocumentNumber, 13), bold: false, italic: false, before: 4, after: 0);
                StyleInsertedParagraph(tbl.Cell(2, 2).Range.Paragraphs[1], Word.WdParagraphAlignment.wdAlignParagraphCenter,
                    StyleSize(profile, SemanticRole.DocumentDate, 14), bold: false, italic: true, before: 4, after: 0);

                // Khối ký và nơi nhận mẫu cho bản sao
                var copySigner = new SignerProfile()
                {
                    Id = "copy_signer",
                    AuthorityTitle = "TL. GIÁM ĐỐC\nCHÁNH VĂN PHÒNG",
                    Position = "",
                    FullName = "Nguyễn Văn A",
                    MilitaryRank = ""
                };
                // A fixed signer profile with id "copy_signer" and a fixed recipient profile for
                // this pack are passed to SignerBlockBuilder, which builds the signature area for
                // the copy.
                SignerBlockBuilder.InsertOrUpdateSignerTable(doc, profile, copySigner,
                    new RecipientProfile("copy_rec", "Nơi nhận", "- ...;\n- Lưu: VT.", pack));
            }
        }

        // ------------------------------------------------------------------
        // Chèn một đoạn mới chứa dấu phân cách ngay trước dấu kết đoạn;
        // trả về range bao đúng dấu phân cách vừa chèn.
        // ------------------------------------------------------------------
        private static Word.Range InsertSeparatorParagraph(Word.Document doc, Word.Paragraph paragraph, string separator)
        {
            // The insertion point is just before the paragraph mark. For an empty paragraph, End-1
            // equals Start, and Math.Max keeps the point from falling before the paragraph.
            int insertionStart = Math.Max(paragraph.Range.Start, paragraph.Range.End - 1);
            var insertion = doc.Range(insertionStart, insertionStart);
            // Writing "\r" first ends the original paragraph there. The separator then becomes a
            // new paragraph that takes over the original paragraph mark.
            insertion.Text = "\r" + separator;
            ComReleaser.Release(ref insertion);

            // The returned range skips the inserted CR. For example, with insertionStart 50 and a
            // three-character separator, it covers 51 to 54.
            return doc.Range(insertionStart + 1, insertionStart + 1 + separator.Length);
        }

        private static string CleanParagraphText(string raw)
        {
            // Gỡ CR, dấu kết ô và khoảng trắng hai đầu.
            return (raw ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
        }

        /// <summary>
        /// Finds, among at most the first three tables, the first 1x2 table whose left cell reads
        /// "Kính gửi" and rewrites it as plain paragraphs. Processing stops after that table
        /// whatever the outcome.
        /// </summary>
        internal static void ConvertRecipientTableToParagraphs(Word.Document doc)
        {
            // Quét các bảng 1x2 "Kính gửi" đầu văn bản và chuyển thành đoạn văn.
            int scanLimit = Math.Min(doc.Tables.Count, 3);
            for (int i = 1; i <= scanLimit; i++)
            {
                var table = doc.Tables[i];
                if (table.Rows.Count == 1 && table.Columns.Count == 2)
                {
                    string first = CleanParagraphText(table.Cell(1, 1).Range.Text);
                    // The pattern accepts optional spacing and an optional trailing colon, such as
                    // "Kính gửi:" or "KÍNH GỬI", but nothing else in the cell.
                    if (Regex.IsMatch(first, @"^Kính\s+gửi\s*:?$", RegexOptions.IgnoreCase))
                    {
                        var recipientParagraphs = new List<string>();
                        foreach (Word.Paragraph paragraph in table.Cell(1, 2).Range.Paragraphs)
                        {
                            string text = CleanParagraphText(paragraph.Range.Text);
                            if (text.Length > 0)
                                recipientParagraphs.Add(text);
                        }

                        if (recipientParagraphs.Count == 0)
                            return;   // không tự bịa người nhận

                        // Several recipients are converted only when every line starts with a
                        // hyphen or en dash. A mix of plain lines is left in its table.
                        bool allDashBuckets = recipientParagraphs.Count > 1 &&
                            recipientParagraphs.All(p => p[0] == '-' || p[0] == '–');
                        if (recipientParagraphs.Count > 1 && !allDashBuckets)
                            return;
                        // One recipient gives "Kính gửi: A" on a single line. Several give "Kính
                        // gửi:" followed by each dash line as its own paragraph. For example, "-
                        // A" and "- B" become three paragraphs.
                        string normalized = recipientParagraphs.Count == 1
                            ? first.TrimEnd(' ', ':') + ": " + recipientParagraphs[0]
                            : first.TrimEnd(' ', ':') + ":\r" + string.Join("\r", recipientParagraphs);

                        // The start is captured before deletion, so the new text goes where the
                        // table was.
                        int tableStart = table.Range.Start;
                        table.Delete();
                        doc.Range(tableStart, tableStart).InsertBefore(normalized + "\r");

                        // Xóa đoạn trống liền trước (nếu có).
                        if (tableStart > 0)
                        {
                            // The range covering the character before the inserted text falls in
                            // the preceding paragraph. That paragraph is removed only when it is
                            // empty and not part of a table.
                            var nextParagraph = doc.Range(tableStart - 1, tableStart).Paragraphs[1];
                            if (nextParagraph.Range.Tables.Count == 0 &&
                                CleanParagraphText(nextParagraph.Range.Text).Length == 0)
                            {
                                nextParagraph.Range.Delete();
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes empty paragraphs sandwiched between two long plain paragraphs. The loop runs
        /// from the end backwards, so a deletion does not shift the indexes still to be visited.
        /// </summary>
        internal static void RemoveBlankBodyParagraphs(Word.Document doc)
        {
            // Xóa đoạn trống nằm giữa hai đoạn văn bản dài (không phải bảng, không có hình).
            for (int i = doc.Paragraphs.Count - 1; i >= 2; i--)
            {
                var p = doc.Paragraphs[i];
                string txt = p.Range.Text ?? "";
                // Whitespace here includes non-breaking spaces. The first paragraph is never
                // checked because of the loop bound. The last is skipped because it has no
                // following paragraph, and Count is re-read after each deletion.
                if (txt.Trim(new[] { ' ', '\t', '\r', '\u00A0' }).Length == 0 &&
                    p.Range.Tables.Count <= 0 &&
                    i != doc.Paragraphs.Count)
                {
                    var prev = doc.Paragraphs[i - 1];
                    var next = doc.Paragraphs[i + 1];

                    if (prev.Range.Tables.Count <= 0 && next.Range.Tables.Count <= 0)
                    {
                        // Both neighbours must have at least 40 characters of cleaned text. A
                        // blank line next to a short heading or label is therefore kept.
                        if (CleanParagraphText(prev.Range.Text).Length >= 40 &&
                            CleanParagraphText(next.Range.Text).Length >= 40 &&
                            p.Range.ShapeRange.Count <= 0 &&
                            p.Range.InlineShapes.Count <= 0)
                        {
                            p.Range.Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs three passes over the document head: it strips leading whitespace from centred
        /// paragraphs, left-aligns Roman-numbered list items, and gives the paragraph after the
        /// header table at least 12pt space before.
        /// </summary>
        internal static void TidyDocumentHead(Word.Document doc)
        {
            // Xóa tab/khoảng trắng đầu dòng của các đoạn căn giữa ở đầu văn bản
            int headLimit = Math.Min(doc.Paragraphs.Count, 25);
            for (int i = 1; i <= headLimit; i++)
            {
                var p = doc.Paragraphs[i];
                if (p.Format.Alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter)
                {
                    string text = p.Range.Text ?? "";
                    int leading = 0;
                    // Only tabs, spaces and non-breaking spaces count as leading whitespace. For
                    // example, "\t\tQUYẾT ĐỊNH" has leading = 2.
                    while (leading < text.Length && (text[leading] == '\t' || text[leading] == ' ' || text[leading] == '\u00A0'))
                        leading++;
                    // Chỉ xóa khi sau phần khoảng trắng vẫn còn nội dung.
                    bool hasPattern = false;
                    // A paragraph that is only whitespace reaches its paragraph or cell mark right
                    // after the whitespace, so it is left intact rather than emptied.
                    if (leading > 0 && leading < text.Length)
                    {
                        char first = text[leading];
                        hasPattern = (first != '\r' && first != '\u0007');
                    }
                    if (hasPattern)
                    {
                        var r = doc.Range(p.Range.Start, p.Range.Start + leading);
                        r.Delete();
                    }
                }
            }

            // Các mục danh sách La Mã: căn trái, bỏ thụt lề
            int tidyLimit = Math.Min(doc.Paragraphs.Count, 200);
            for (int i = 1; i <= tidyLimit; i++)
            {
                var p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;

                string listStr = p.Range.ListFormat.ListString ?? "";
                // The list string must be Roman letters from I, V, X, L, C followed by a dot, such
                // as "II." or "XIV.". Arabic or lettered numbering is not changed.
                if (System.Text.RegularExpressions.Regex.IsMatch(listStr, @"^[IVXLC]+\.$"))
                {
                    p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                    p.Format.LeftIndent = 0f;
                    p.Format.FirstLineIndent = 0f;
                }
            }

            // Đoạn đầu tiên sau bảng header cần khoảng cách trước tối thiểu 12pt.
            var headerTable = HeaderRebuilder.FindExistingHeaderTable(doc);
            // The end check makes sure a paragraph follows the header table. Space before is only
            // raised, so a value already above 12pt is kept.
            if (headerTable != null && headerTable.Range.End < doc.Content.End)
            {
                var paraAfter = doc.Range(headerTable.Range.End, headerTable.Range.End).Paragraphs[1];
                if (paraAfter.Range.Tables.Count == 0 &&
                    CleanParagraphText(paraAfter.Range.Text).Length > 0 &&
                    paraAfter.Format.SpaceBefore < 12f)
                {
                    paraAfter.Format.SpaceBefore = 12f;
                }
            }
        }

        /// <summary>
        /// Lays out the first direct-recipient line ("Kính gửi") and its dash lines as a block
        /// centred on its longest line. This runs only when the profile's DirectRecipient style is
        /// centred.
        /// </summary>
        internal static void FinalizeDirectRecipients(Word.Document doc, ProfileModel profile)
        {
            // Chỉ áp dụng khi style dòng gửi trực tiếp được căn giữa.
            if (doc == null || profile == null) return;
            var style = profile.GetComponentStyle(SemanticRole.DirectRecipient);
            if (style == null || style.Alignment != AlignmentType.Center)
                return;

            int count = doc.Paragraphs.Count;
            int scanned = 0;
            // Up to 60 non-table paragraphs are examined. Table paragraphs are skipped without
            // counting toward that limit.
            for (int i = 1; i <= count && scanned < 60; i++)
            {
                var p = doc.Paragraphs[i];
                // Không đụng vào dòng trong bảng.
                if (p.Range.Tables.Count > 0) continue;
                scanned++;

                string raw = (p.Range.Text ?? "").Replace("\r", "").Replace("\u0007", "");
                string trimmed = raw.Trim();
                if (!RegexPatterns.DirectRecipient.IsMatch(trimmed)) continue;

                int colonIdx = trimmed.IndexOf(':');
                // A match with no colon, or one that starts with a colon, stops processing,
                // because the label width cannot be measured.
                if (colonIdx <= 0) return;

                // Thu gom các dòng gạch đầu dòng ngay sau
                var buckets = new List<Word.Paragraph>();
                int probe = i + 1;
                // Consecutive following paragraphs that start with a hyphen or en dash are
                // collected, up to 30. An empty line, a table or any other text ends the list.
                while (probe <= count && buckets.Count < 30)
                {
                    var nxt = doc.Paragraphs[probe];
                    if (nxt.Range.Tables.Count > 0) break;
                    string nt = CleanParagraphText(nxt.Range.Text);
                    if (nt.Length == 0 || (nt[0] != '-' && nt[0] != '–')) break;
                    buckets.Add(nxt);
                    probe++;
                }
                bool shortLastLine = raw.IndexOf('\u000B') >= 0;

                // Fast pass: if no buckets, simply center the line!
                if (buckets.Count == 0 && !shortLastLine)
                {
                    p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    p.Format.LeftIndent = 0f;
                    p.Format.RightIndent = 0f;
                    p.Format.FirstLineIndent = 0f;
                    return;
                }

                // This size is applied only to the dash lines below. It falls back to 14pt when
                // the style gives no positive size.
                float size = style.SizePt > 0 ? style.SizePt : 14f;

                // --- Tính thụt treo để cả khối căn giữa theo dòng dài nhất ---
                var ps0 = p.Range.Sections[1].PageSetup;
                // The usable line width is the page width minus both margins of the paragraph's
                // first section.
                float maxLineW = ps0.PageWidth - ps0.LeftMargin - ps0.RightMargin;
                var font0 = p.Range.Font;
                float leadPart = MelleRix.WordEngine.Formatters.UnderlineFormatter.MeasureTextWidthPt(trimmed.Substring(0, colonIdx), font0);
                float maxTail = 0f;
                string[] chunks = raw.Split('\u000B');
                for (int ci = 0; ci < chunks.Length; ci++)
                {
                    string txt = chunks[ci].Trim();
                    if (ci == 0) txt = txt.Substring(colonIdx + 1).Trim();
                    // The first chunk is measured without its label and colon, so maxTail is the
                    // widest recipient text across line breaks and dash lines.
                    if (txt.Length > 0) maxTail = Math.Max(maxTail, MelleRix.WordEngine.Formatters.UnderlineFormatter.MeasureTextWidthPt(txt, font0));
                }
                foreach (var bp in buckets)
                    maxTail = Math.Max(maxTail, MelleRix.WordEngine.Formatters.UnderlineFormatter.MeasureTextWidthPt(CleanParagraphText(bp.Range.Text), font0));
                
                // Width of ": " separator
                float sepWidth = MelleRix.WordEngine.Formatters.UnderlineFormatter.MeasureTextWidthPt(": ", font0);
                float paraTextWidth = leadPart + sepWidth + maxTail;
                // For example, with a 450pt line, a 60pt label, a 6pt ": " and a 200pt widest
                // tail, the block is 266pt wide and the offset is 92pt. A block as wide as the
                // line or wider gets no offset.
                float centerOffset = paraTextWidth >= maxLineW ? 0f : (maxLineW - paraTextWidth) / 2f;
                
                // leftIndent is the hanging indent location
                float leftIndent = centerOffset + leadPart;
                float firstLineIndentLocal = -leadPart;

                p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                p.Format.RightIndent = 0f;
                p.Format.LeftIndent = leftIndent;
                p.Format.FirstLineIndent = firstLineIndentLocal;

                for (int bi = 0; bi < buckets.Count; bi++)
                {
                    var bp = buckets[bi];
                    bp.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                    bp.Format.RightIndent = 0f;
                    bp.Format.LeftIndent = leftIndent;
                    bp.Format.FirstLineIndent = 0f;
                    bp.Range.Font.Size = size;
                    // Word uses -1 for true in Font.Bold, so the dash lines copy the style's
                    // boldness and lose any italic.
                    bp.Range.Font.Bold = style.Bold ? -1 : 0;
                    bp.Range.Font.Italic = 0;
                }
                return; // chỉ xử lý nơi nhận trực tiếp đầu tiên
            }
        }

        /// <summary>
        /// Finds the first legal-basis line ("căn cứ") near the top and works on the paragraphs
        /// around it. An uppercase issuing-authority line just before it is centred and bolded, and
        /// the proposal lines after the basis block are aligned and italicized to match.
        /// </summary>
        internal static void FinalizeDecisionPreamble(Word.Document doc, ProfileModel profile)
        {
            if (doc == null || profile == null) return;
            int count = doc.Paragraphs.Count;
            int scanned = 0;
            Word.Paragraph leadParagraph = null;

            for (int i = 1; i <= count && scanned < 60; i++)
            {
                var para = doc.Paragraphs[i];
                if (para.Range.Tables.Count > 0) continue;
                scanned++;

                string raw = CleanParagraphText(para.Range.Text);
                // Empty lines and separator lines are skipped without becoming the lead candidate,
                // so the authority line can sit above a rule.
                if (raw.Length == 0 || HeaderRebuilder.IsSeparatorLine(raw)) continue;

                // Leading dashes and spaces are removed before matching, so "- Căn cứ ..." counts
                // as a legal-basis line. Any other line replaces the remembered lead paragraph.
                if (!RegexPatterns.LegalGround.IsMatch(raw.TrimStart('-', ' ')))
                {
                    leadParagraph = para;
                    continue;
                }

                // Gặp dòng căn cứ đầu tiên: đoạn đứng ngay trước (in hoa) là dòng thẩm quyền ban hành.
                if (leadParagraph != null)
                {
                    string query = CleanParagraphText(leadParagraph.Range.Text);
                    // The candidate must be 4 to 120 characters long, equal to its current-culture
                    // uppercase form, contain at least one letter, and not end in a colon or
                    // period. This rules out sentences and labels.
                    bool isTitleCandidate = query.Length >= 4 && query.Length <= 120 &&
                                          query == query.ToUpper(System.Globalization.CultureInfo.CurrentCulture) &&
                                          !query.EndsWith(":") && !query.EndsWith(".") &&
                                          Regex.IsMatch(query, @"\p{L}");

                    // Lines that IsLikelyDocumentTitle recognises are left alone, so the
                    // document's own title is not restyled as an authority line.
                    if (isTitleCandidate && !IsLikelyDocumentTitle(query, 0, false))
                    {
                        var preambleTitleStyle = profile.GetComponentStyle(SemanticRole.SignAuthority);
                        leadParagraph.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        leadParagraph.Format.LeftIndent = 0f;
                        leadParagraph.Format.RightIndent = 0f;
                        leadParagraph.Format.FirstLineIndent = 0f;
                        leadParagraph.Format.SpaceBefore = 6f;
                        leadParagraph.Format.SpaceAfter = 6f;
                        leadParagraph.Range.Font.Bold = -1;
                        leadParagraph.Range.Font.Italic = 0;

                        // The font size is changed only when the SignAuthority style gives a
                        // positive size. Otherwise the existing size stays.
                        if (preambleTitleStyle != null && preambleTitleStyle.SizePt > 0)
                            leadParagraph.Range.Font.Size = preambleTitleStyle.SizePt;
                    }
                }

                // Các dòng đề xuất sau khối căn cứ lấy theo định dạng của dòng căn cứ liền trước.
                Word.Paragraph prevPara = para;
                // At most 15 paragraphs after the first legal-basis line are examined. Empty ones
                // are skipped, and a table ends the scan.
                for (int j = i + 1; j <= count && j <= i + 15; j++)
                {
                    var nextPara = doc.Paragraphs[j];
                    if (nextPara.Range.Tables.Count > 0) break;
                    string nextRaw = CleanParagraphText(nextPara.Range.Text);
                    if (nextRaw.Length == 0) continue;

                    if (RegexPatterns.LegalGround.IsMatch(nextRaw.TrimStart('-', ' ')))
                    {
                        // Each further legal-basis line becomes the reference, so proposal lines
                        // copy the indent and alignment of the basis line directly above them.
                        prevPara = nextPara;
                        continue;
                    }
                    else if (ProposalLine.IsMatch(nextRaw))
                    {
                        nextPara.Format.LeftIndent = prevPara.Format.LeftIndent;
                        nextPara.Format.FirstLineIndent = prevPara.Format.FirstLineIndent;
                        nextPara.Format.Alignment = prevPara.Format.Alignment;
                        // Câu đề xuất luôn phải in nghiêng để phân biệt rõ với nội dung Quyết định.
                        nextPara.Range.Font.Italic = -1;
                        nextPara.Range.Font.Bold = 0;
                    }
                    else
                    {
                        break;
                    }
                }
                // The outer loop ends after the first legal-basis line, so only one preamble is
                // processed.
                break;
            }
        }

        /// <summary>
        /// Replaces a paragraph's text but keeps its mark, and with it the paragraph formatting. It
        /// returns the paragraph looked up again by index after the edit.
        /// </summary>
        private static Word.Paragraph SetParagraphTextKeepMark(Word.Document doc, int index, string text)
        {
            // Thay nội dung đoạn, giữ nguyên dấu kết đoạn.
            var range = doc.Paragraphs[index].Range.Duplicate;
            // Shrinking the duplicate by one character leaves the paragraph mark out of the
            // replaced text. The duplicate keeps the document's paragraph range unchanged.
            range.MoveEnd(Word.WdUnits.wdCharacter, -1);
            // Text is written only when it differs, so an unchanged paragraph is not rewritten.
            if ((range.Text ?? "") != text) range.Text = text;
            return doc.Paragraphs[index];
        }

        /// <summary>
        /// Treats text as a full body sentence when it has at least 20 characters, starts with an
        /// uppercase letter, ends in '.', '!' or '?' but not an ellipsis, and has at least six
        /// words. For example, "Các đơn vị triển khai thực hiện nghiêm túc." qualifies.
        /// </summary>
        internal static bool IsCompleteBodySentence(string text)
        {
            string clean = (text ?? "").Trim();
            if (clean.Length < 20 || !char.IsUpper(clean[0])) return false;
            if (clean.EndsWith("...") || clean.EndsWith("…")) return false;
            char last = clean[clean.Length - 1];
            if (last != '.' && last != '!' && last != '?') return false;
            int wordCount = clean.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            return wordCount >= 6;
        }

        /// <summary>
        /// Decides whether a paragraph starts a new body element rather than continuing the
        /// previous one. The checks run in order: empty or lowercase-initial text is never a
        /// boundary, and a list number, structural heading, key prefix or complete sentence always
        /// is.
        /// </summary>
        private static bool IsAbstractBodyBoundary(Word.Paragraph paragraph, string text)
        {
            string clean = (text ?? "").Trim();
            if (clean.Length == 0) return false;
            if (char.IsLower(clean[0])) return false;

            try
            {
                // Reading ListFormat through interop can throw. The exception is swallowed, and
                // the text checks then decide.
                if (paragraph != null && !string.IsNullOrEmpty(paragraph.Range.ListFormat.ListString))
                    return true;
            }
            catch { }

            // The key is upper-cased after ConvertToUnsigned, and the unaccented prefixes below,
            // such as "CAN CU " and "KINH GUI", are matched against it.
            string key = ConvertToUnsigned(clean).ToUpperInvariant();
            if (RegexPatterns.ArticleTitle.IsMatch(clean) ||
                RegexPatterns.ChapterHeader.IsMatch(clean) ||
                RegexPatterns.SectionHeader.IsMatch(clean) ||
                Regex.IsMatch(key, @"^(DIEU\s+\d+|PHAN\s+[IVXLCDM\d]+)\b"))
                return true;

            if (key.StartsWith("CAN CU ") || key.StartsWith("CAN CU:") ||
                key.StartsWith("KINH GUI") || key.StartsWith("NOI NHAN") ||
                key.StartsWith("TM.") || key.StartsWith("KT.") || key.StartsWith("TL.") || key.StartsWith("TUQ.") ||
                SignatureRebuilder.IsSignatureOrRecipientBlock(clean))
                return true;

            if (IsCompleteBodySentence(clean)) return true;

            // Font.Bold is -1 only when the whole range is bold, so mixed bold counts as not bold
            // here.
            bool centered = paragraph != null &&
                            paragraph.Range.ParagraphFormat.Alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter;
            bool bold = paragraph != null && paragraph.Range.Font.Bold == -1;
            // As a last check, a plain left or justified non-bold paragraph is a boundary only
            // when IsBodyStarter accepts its text.
            return !centered && !bold && IsBodyStarter(clean);
        }
    }
}
