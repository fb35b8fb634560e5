/*
 * Tests run the formatting engine and the tool engine on documents built with the WordDocs
 * helpers, through the same entry points the add-in's ribbon and task pane reach. Each result is
 * read back through the Word object model. Most tests build a fresh document, run one job, and
 * then check fonts, paragraph formats, tables, sections, fields or text. Expected values come from
 * a separate RuleEngine profile, so the engine is not checked against its own output. Word interop
 * reports booleans as -1 for true and 0 for false. One test writes personalization to the default
 * repository path and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.Core.Rules;
using MelleRix.Core.Serialization;
using MelleRix.Core.SpellCheck;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.WordEngine;
using MelleRix.WordEngine.SpellCheck;
using MelleRix.WordHost;
using Microsoft.Office.Interop.Word;
using Xunit;

namespace MelleRix.Tests
{
    /// <summary>
    /// The engine's jobs on documents built in the stand-in Word, called as the add-in calls them
    /// once its licence check has passed (the ribbon and task-pane callbacks and their dialogs).
    /// </summary>
    public class EngineJobTests
    {
        /// <summary>
        /// Most header and footer checks read a section's primary header or footer. The first-page
        /// one is read directly only where a hidden first-page number is tested.
        /// </summary>
        private const WdHeaderFooterIndex Primary = WdHeaderFooterIndex.wdHeaderFooterPrimary;

        /// <summary>
        /// xUnit creates a new instance of the class for every test, so TestHome.Ensure runs before
        /// each test method, not once per run.
        /// </summary>
        public EngineJobTests() { TestHome.Ensure(); }

        /// <summary>
        /// Runs a full standardization with single-sided print layout and false for the boolean
        /// argument. Null options become StandardizeOptions.All, so every part runs unless a test
        /// narrows them, as the page-setup test does.
        /// </summary>
        private static FormattingResult Standardize(WordFormatEngine engine, Document doc, RulePackType pack, StandardizeOptions options = null) =>
            engine.StandardizeDocument(doc, pack, PrintLayoutMode.SingleSided, false, options ?? StandardizeOptions.All);

        /// <summary>
        /// Builds its own RuleEngine to read the expected profile for a pack. Assertions then
        /// compare the output with the rule data, not with values the engine under test reports.
        /// </summary>
        private static ProfileModel Rules(RulePackType pack)
        {
            var rules = new RuleEngine();
            rules.SetActiveProfile(pack);
            return rules.ActiveProfile;
        }

        /// <summary>
        /// Range text ends with a paragraph mark, and a table cell's text also ends with the
        /// end-of-cell marker \a. Trimming both lets paragraph and cell text be compared with plain
        /// strings.
        /// </summary>
        private static string Text(Range range) => range.Text.TrimEnd('\r', '\a');

        /// <summary>
        /// One decision per rule pack, each with its own superior agency, issuing agency and number
        /// format. The HD29 row has an empty superior agency, so the header must still be built
        /// without that line.
        /// </summary>
        [Theory]
        [InlineData(RulePackType.ND30_2020, "UBND TỈNH BẮC NINH", "SỞ TÀI CHÍNH", "Số: 12/QĐ-STC")]
        [InlineData(RulePackType.HD05_VPTW, "ĐẢNG BỘ TỈNH BẮC NINH", "TỈNH ỦY", "Số 15-QĐ/TU")]
        [InlineData(RulePackType.TT68_2023_BQP, "BỘ QUỐC PHÒNG", "BỘ CHỈ HUY QUÂN SỰ TỈNH", "Số: 25/QĐ-BCH")]
        [InlineData(RulePackType.HD29_TWDTN, "", "BCH ĐOÀN TỈNH BẮC NINH", "Số: 10-QĐ/TĐTN")]
        [InlineData(RulePackType.CAND_TT26_BCA, "BỘ CÔNG AN", "CÔNG AN TỈNH BẮC NINH", "Số: 30/QĐ-CAT")]
        [InlineData(RulePackType.CONGDOAN_QD933_TLD, "LIÊN ĐOÀN LAO ĐỘNG TỈNH BẮC NINH", "CÔNG ĐOÀN SỞ TÀI CHÍNH", "Số: 05/QĐ-CĐ")]
        public void StandardizingADecisionAppliesItsRulePackAndASecondRunChangesNothing(RulePackType pack, string upper, string agency, string number)
        {
            Document doc = WordDocs.Decision(pack, upper, agency, number);
            var engine = new WordFormatEngine();
            Assert.True(Standardize(engine, doc, pack).Success);

            // Expected body values come from the pack's profile: the font from its typography and
            // the size from the BodyText component style. Space after comes from the component
            // style when it sets one, otherwise from the typography default.
            ProfileModel profile = Rules(pack);
            ComponentStyle bodyStyle = profile.GetComponentStyle(SemanticRole.BodyText);
            Range body = WordDocs.Find(doc, "Các phòng, ban").Range;
            Assert.Equal(profile.Typography.FontName, body.Font.Name);
            Assert.Equal(bodyStyle.SizePt, body.Font.Size);
            Assert.Equal(bodyStyle.SpacingAfterPt ?? profile.Typography.SpacingAfterPt, body.ParagraphFormat.SpaceAfter);
            Assert.Equal(WdParagraphAlignment.wdAlignParagraphJustify, body.ParagraphFormat.Alignment);
            PageSetup page = doc.Sections[1].PageSetup;
            Assert.Equal(new[] { profile.PageSetup.MarginTopPt, profile.PageSetup.MarginBottomPt, profile.PageSetup.MarginLeftPt, profile.PageSetup.MarginRightPt },
                new[] { page.TopMargin, page.BottomMargin, page.LeftMargin, page.RightMargin });

            // The first table must be the rebuilt header. Its top-left cell holds the issuing
            // agency. Its top-right cell starts with the pack's organization header for packs that
            // use one, otherwise with the national motto. The second-row left cell holds exactly
            // the document number.
            Table header = doc.Tables[1];
            Assert.Contains(agency, header.Cell(1, 1).Range.Text);
            Assert.StartsWith(RulePackTraits.UsesOrganizationHeader(pack) ? RulePackTraits.GetOrganizationHeaderText(pack) : "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM",
                header.Cell(1, 2).Range.Text);
            Assert.Equal(number, Text(header.Cell(2, 1).Range));
            // A header table gets no data-table padding or repeated heading row.
            Assert.Equal(new[] { 0f, 0f }, new[] { header.TopPadding, header.LeftPadding });
            Assert.Equal(0, header.Rows[1].HeadingFormat);
            // Assert.Single requires exactly one field in the primary header, the page number. Its
            // result must use Times New Roman at the profile's page-number size, with bold -1 or 0
            // per the profile.
            Range pageNumber = Assert.Single(doc.Sections[1].Headers[Primary].Range.Fields.Cast<Field>()).Result;
            Assert.Equal(new object[] { "Times New Roman", profile.PageNumber.SizePt, profile.PageNumber.Bold ? -1 : 0 },
                new object[] { pageNumber.Font.Name, pageNumber.Font.Size, pageNumber.Font.Bold });
            // The last table is the signature block: recipients in the left cell, and the right
            // cell ending with the signer's name.
            Table signature = doc.Tables[doc.Tables.Count];
            Assert.StartsWith("Nơi nhận:", signature.Cell(1, 1).Range.Text);
            Assert.EndsWith("Nguyễn Văn An", Text(signature.Cell(1, 2).Range));

            // Idempotence check: the printed form after a second run with the same engine must
            // equal the printed form after the first. A re-run must not rebuild tables, add fields
            // or stack spacing again.
            string once = WordHostPrinter.Print(doc);
            Assert.True(Standardize(engine, doc, pack).Success);
            Assert.Equal(once, WordHostPrinter.Print(doc));
        }

        [Fact]
        public void StandardizingKeepsTheTextOfTheHeaderSignatureAndBodyItRebuilds()
        {
            var engine = new WordFormatEngine();
            // A công văn: no document title, so only the body's start ends the header's scan.
            Document letter = WordDocs.New("Kính gửi: Sở Y tế tỉnh Bắc Ninh.",
                "Vừa qua, ngày 10 tháng 02 năm 2024, trên địa bàn tỉnh đã xảy ra mưa lớn.", "Đề nghị các đơn vị báo cáo tình hình.");
            // Inserts a two-column header table at position 0: agency, number and subject on the
            // left, motto and place-date on the right. The first body sentence also contains a
            // date, and it must survive the header scan rather than be absorbed into the header.
            WordDocs.Table(letter, 0, new[] { "UBND TỈNH BẮC NINH\rSỞ TÀI CHÍNH\rSố: 12/STC-VP\rV/v báo cáo tình hình mưa lũ",
                "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\rĐộc lập - Tự do - Hạnh phúc\rBắc Ninh, ngày 05 tháng 3 năm 2024" });
            Assert.True(Standardize(engine, letter, RulePackType.ND30_2020).Success);
            Assert.NotNull(WordDocs.Find(letter, "Vừa qua, ngày 10 tháng 02 năm 2024"));

            // Two signing-authority lines.
            Document decision = WordDocs.New("QUYẾT ĐỊNH", "Điều 1. Quyết định này có hiệu lực kể từ ngày ký.", "");
            // Inserts the signature table before the final paragraph mark. The first row holds the
            // recipients and the three authority lines; the second row holds the signer's name in
            // its right cell.
            WordDocs.Table(decision, decision.Content.End - 1, new[] { "Nơi nhận:\r- Như Điều 3;\r- Lưu: VT.", "TM. ỦY BAN NHÂN DÂN\rKT. CHỦ TỊCH\rPHÓ CHỦ TỊCH" },
                new[] { "", "Nguyễn Văn An" });
            Assert.True(Standardize(engine, decision, RulePackType.ND30_2020).Success);
            // After standardizing, the three authority lines must still appear in order, one per
            // paragraph, in the last table's text.
            string signer = Text(decision.Tables[decision.Tables.Count].Range);
            Assert.Matches("TM. ỦY BAN NHÂN DÂN\rKT. CHỦ TỊCH\rPHÓ CHỦ TỊCH", signer);

            // A header with no agency, number or date is formatted in place.
            Document contract = WordDocs.New("HỢP ĐỒNG LAO ĐỘNG", "Hôm nay chúng tôi gồm có:");
            WordDocs.Table(contract, 0, new[] { "", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\rĐộc lập - Tự do - Hạnh phúc" });
            Assert.True(Standardize(engine, contract, RulePackType.ND30_2020).Success);
            // No agency text may be invented for the empty left cell, and the motto must stay at
            // the start of the right cell.
            Assert.DoesNotContain("ỦY BAN NHÂN DÂN", contract.Tables[1].Range.Text);
            Assert.StartsWith("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", contract.Tables[1].Cell(1, 2).Range.Text);

            // Two signers typed with tabs keep their signing space.
            Document minutes = WordDocs.New("BIÊN BẢN", "Về việc họp giao ban tháng 3", "Cuộc họp kết thúc lúc 11 giờ cùng ngày.",
                "THƯ KÝ\t\t\tCHỦ TRÌ", "", "", "", "Nguyễn Văn A\t\t\tTrần Văn B");
            Assert.True(Standardize(engine, minutes, RulePackType.ND30_2020).Success);
            Table signers = minutes.Tables[minutes.Tables.Count];
            // Each tab-separated column becomes its own cell: title, at least one empty paragraph
            // of signing space, then the name. The pattern requires one or more bare paragraph
            // marks between the title and the name.
            Assert.Matches("^THƯ KÝ\r(\r)+Nguyễn Văn A$", Text(signers.Cell(1, 1).Range));
            Assert.Matches("^CHỦ TRÌ\r(\r)+Trần Văn B$", Text(signers.Cell(1, 2).Range));

            // A personal document's motto typed after a manual line break.
            Document leave = WordDocs.New("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\vĐộc lập - Tự do - Hạnh phúc", "", "ĐƠN XIN NGHỈ PHÉP",
                "Kính gửi: Ban Giám đốc Công ty X.", "Tôi tên là Nguyễn Văn A.");
            // The manual line break \v separates the country name from the motto. After
            // standardizing, the paragraph found by the motto must hold only the motto.
            Assert.True(Standardize(engine, leave, RulePackType.ND30_2020).Success);
            Assert.Equal("Độc lập - Tự do - Hạnh phúc", Text(WordDocs.Find(leave, "Độc lập").Range));

            // A loose agency line over a form with no title: its tabbed lines are body text, not header lines.
            Document form = WordDocs.New("SỞ TÀI CHÍNH", "Họ và tên:\tNguyễn Văn A", "Chức vụ:\tChuyên viên", "Tôi xin cam đoan những lời khai trên là đúng sự thật.");
            Assert.True(Standardize(engine, form, RulePackType.ND30_2020).Success);
            Assert.NotNull(WordDocs.Find(form, "Họ và tên:"));
            Assert.NotNull(WordDocs.Find(form, "Chức vụ:"));

            // A typed header whose issuing agency is a border post ("Đồn"), not an application ("Đơn").
            Document post = WordDocs.New("BỘ CHỈ HUY BỘ ĐỘI BIÊN PHÒNG TỈNH\tCỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM",
                "ĐỒN BIÊN PHÒNG CỬA KHẨU\tĐộc lập - Tự do - Hạnh phúc", "Số: 12/QĐ-ĐBP\tLạng Sơn, ngày 05 tháng 3 năm 2024",
                "QUYẾT ĐỊNH", "Về việc tuần tra biên giới", "Điều 1. Quyết định này có hiệu lực kể từ ngày ký.");
            // The header is typed with tabs, so each left-column line must move into the header
            // table's first cell under this pack.
            Assert.True(Standardize(engine, post, RulePackType.TT68_2023_BQP).Success);
            Assert.Contains("ĐỒN BIÊN PHÒNG CỬA KHẨU", Text(post.Tables[1].Cell(1, 1).Range));

            // A signer whose family name is Lưu is a name under the title, not a filing line of the recipients.
            Document luu = WordDocs.Decision();
            // The new text ends with \r, which keeps the paragraph mark, so only the name changes.
            WordDocs.Find(luu, "Nguyễn Văn An").Range.Text = "Lưu Văn An\r";
            Assert.True(Standardize(engine, luu, RulePackType.ND30_2020).Success);
            Table signature = luu.Tables[luu.Tables.Count];
            // The recipients cell must stay exactly as built, with its one filing line. The
            // surname line must stay at the end of the signer's cell.
            Assert.Equal("Nơi nhận:\r- Như Điều 2;\r- Lưu: VT.", Text(signature.Cell(1, 1).Range));
            Assert.EndsWith("\rLưu Văn An", Text(signature.Cell(1, 2).Range));
        }

        [Fact]
        public void OnlyTheDocumentsFirstPageGoesWithoutANumberAndTheUsersOwnFooterStaysOnIt()
        {
            var engine = new WordFormatEngine();
            // A decision with an attached part from "Điều 2." on a new page.
            Document decision = WordDocs.Decision();
            // Collapsing to the start of the Điều 2. paragraph puts the next-page section break
            // just before it, which gives the document two sections.
            Range attached = WordDocs.Find(decision, "Điều 2.").Range;
            attached.Collapse(WdCollapseDirection.wdCollapseStart);
            attached.InsertBreak(WdBreakType.wdSectionBreakNextPage);
            Assert.True(Standardize(engine, decision, RulePackType.ND30_2020).Success);
            // Only section 1 gets a different first page, which hides the number on the document's
            // first page. Section 2 numbers every page and carries a page field in its primary
            // header.
            Assert.Equal(new[] { -1, 0 }, decision.Sections.Cast<Section>().Select(s => s.PageSetup.DifferentFirstPageHeaderFooter));
            Assert.Equal(WdFieldType.wdFieldPage, Assert.Single(decision.Sections[2].Headers[Primary].Range.Fields.Cast<Field>()).Type);

            Document own = WordDocs.Decision();
            // A footer the user typed must leave the first page ordinary, with
            // DifferentFirstPageHeaderFooter at 0, so that footer still shows on page one.
            own.Sections[1].Footers[Primary].Range.Text = "Tài liệu lưu hành nội bộ";
            Assert.True(Standardize(engine, own, RulePackType.ND30_2020).Success);
            Assert.Equal(0, own.Sections[1].PageSetup.DifferentFirstPageHeaderFooter);
            Assert.Equal("Tài liệu lưu hành nội bộ", Text(own.Sections[1].Footers[Primary].Range));

            // Moved to the bottom, the number leaves the header for the footer.
            Document bottom = WordDocs.Decision();
            // The first call applies numbers with no preset. The second, with bottom-right
            // position, must leave the header without fields and the footer with exactly one page
            // field.
            Assert.True(engine.ApplyPageNumbersOnly(bottom).Success);
            Assert.True(engine.ApplyPageNumbersOnly(bottom, new PageNumberPreset { Position = PageNumberPosition.BottomRight }).Success);
            Assert.Empty(bottom.Sections[1].Headers[Primary].Range.Fields);
            Assert.Equal(WdFieldType.wdFieldPage, Assert.Single(bottom.Sections[1].Footers[Primary].Range.Fields.Cast<Field>()).Type);
        }

        [Fact]
        public void StandardizingWithOnlyPageSetupSetsTheMarginsAndLeavesTheFontsAlone()
        {
            Document doc = WordDocs.Decision();
            // With every other option off, the margins follow the pack. No header or signature
            // table is built, and every paragraph keeps the Calibri 11 it was typed in.
            Assert.True(Standardize(new WordFormatEngine(), doc, RulePackType.ND30_2020, new StandardizeOptions { PageSetup = true }).Success);

            Assert.Equal(Rules(RulePackType.ND30_2020).PageSetup.MarginLeftPt, doc.PageSetup.LeftMargin);
            Assert.Equal(0, doc.Tables.Count);
            Assert.All(doc.Paragraphs.Cast<Paragraph>(), p => Assert.Equal("Calibri 11", p.Range.Font.Name + " " + p.Range.Font.Size));
        }

        [Fact]
        public void StandardizingASelectionFormatsOnlyTheParagraphsSelected()
        {
            Document doc = WordDocs.Decision();
            Selection selection = doc.Application.Selection;
            // The selection runs from the start of the Điều 1. paragraph to the end of the Các
            // phòng, ban paragraph. The first paragraph and Điều 2. lie outside it and must keep
            // Calibri.
            selection.SetRange(WordDocs.Find(doc, "Điều 1.").Range.Start, WordDocs.Find(doc, "Các phòng, ban").Range.End);

            Assert.True(new WordFormatEngine().StandardizeSelection(selection, RulePackType.ND30_2020).Success);

            Range body = WordDocs.Find(doc, "Các phòng, ban").Range;
            Assert.Equal("Times New Roman 14", body.Font.Name + " " + body.Font.Size);
            // Characters[1] is the first character of the article paragraph, and it must come out
            // bold (-1).
            Assert.Equal(-1, WordDocs.Find(doc, "Điều 1.").Range.Characters[1].Font.Bold);
            Assert.Equal("Calibri", WordDocs.Find(doc, "Điều 2.").Range.Font.Name);
            Assert.Equal("Calibri", doc.Paragraphs[1].Range.Font.Name);
        }

        [Fact]
        public void BodySentencesThatStartLikeAPartANumberOrATitleAreStandardizedAsBodyText()
        {
            // These sentences open with words that also start a part heading ('Phần'), a number
            // line ('Số') and a plan title ('Kế hoạch'). They must still get plain body
            // formatting.
            string[] sentences =
            {
                "Phần lớn các trường đã hoàn thành kế hoạch kiểm tra đúng thời hạn.",
                "Số lượng giáo viên được kiểm tra là 125 người, đạt 98% kế hoạch.",
                "Kế hoạch này áp dụng cho các trường trung học cơ sở trên địa bàn huyện.",
            };
            // A factory builds identical, independent reports, so the full-document run and the
            // selection run never share a document.
            Func<Document> report = () => WordDocs.New(new[]
            {
                "UBND HUYỆN GIA BÌNH", "PHÒNG GIÁO DỤC VÀ ĐÀO TẠO", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", "Độc lập - Tự do - Hạnh phúc",
                "Số: 45/BC-PGDĐT", "Gia Bình, ngày 10 tháng 5 năm 2024", "BÁO CÁO", "Kết quả kiểm tra nội bộ năm học 2023-2024",
                "Thực hiện Kế hoạch số 12/KH-PGDĐT, Phòng Giáo dục và Đào tạo báo cáo như sau:",
            }.Concat(sentences).Concat(new[]
            {
                "Các trường báo cáo kết quả về Phòng trước ngày 30 tháng 5 năm 2024.",
                "Nơi nhận:", "- UBND huyện;", "- Lưu: VT.", "TRƯỞNG PHÒNG", "Trần Văn Bình",
            }).ToArray());
            Document whole = report(), part = report();
            Assert.True(Standardize(new WordFormatEngine(), whole, RulePackType.ND30_2020).Success);
            Selection selection = part.Application.Selection;
            // The selection runs from the opening body sentence to the closing one, so it covers
            // both reference paragraphs and the three sentences between them.
            selection.SetRange(WordDocs.Find(part, "Thực hiện").Range.Start, WordDocs.Find(part, "Các trường báo cáo").Range.End);
            Assert.True(new WordFormatEngine().StandardizeSelection(selection, RulePackType.ND30_2020).Success);

            // Joins font name, size, bold, alignment, first-line indent, space before and space
            // after into one string, so a single equality compares a paragraph's whole format.
            Func<Range, string> format = r => string.Join(" ", r.Font.Name, r.Font.Size, r.Font.Bold, r.ParagraphFormat.Alignment,
                r.ParagraphFormat.FirstLineIndent, r.ParagraphFormat.SpaceBefore, r.ParagraphFormat.SpaceAfter);
            foreach (Document doc in new[] { whole, part })
            {
                string body = format(WordDocs.Find(doc, "Các trường báo cáo").Range);
                // The closing paragraph sets the reference format, which starts 'Times New Roman
                // 14 0 wdAlignParagraphJustify' and goes on with indent and spacing. Each tricky
                // sentence must match it exactly in both documents.
                Assert.StartsWith("Times New Roman 14 0 wdAlignParagraphJustify", body);
                Assert.All(sentences, s => Assert.Equal(body, format(WordDocs.Find(doc, s).Range)));
            }
        }

        [Fact]
        public void CleaningSpacingErrorsKeepsTheBlanksLeftForFillingIn()
        {
            // The space runs after 'Số:' and between ngày, tháng and năm are blanks for filling in
            // and must survive. The double space before 'ngày' collapses to one, and spaces before
            // ',' and '.' or inside the parentheses are removed.
            Document doc = WordDocs.New("Số:     /QĐ-UBND  ngày   tháng   năm", "Trong  năm  qua ,  đơn vị đã ( hoàn thành ) nhiệm vụ .");
            WordToolEngine.CleanSpacingErrors(doc);
            Assert.Equal("Số:     /QĐ-UBND ngày   tháng   năm\rTrong năm qua, đơn vị đã (hoàn thành) nhiệm vụ.\r", doc.Content.Text);

            // A selected passage is cleaned alone; the paragraph before it keeps its spaces.
            Document part = WordDocs.New("Trong  năm  qua .", "Đơn vị  đã ( hoàn thành ) .");
            Selection selection = part.Application.Selection;
            // The selection runs from the second paragraph to the document's end, so only that
            // paragraph is cleaned.
            selection.SetRange(WordDocs.Find(part, "Đơn vị").Range.Start, part.Content.End);
            WordToolEngine.CleanSpacingErrors(part, selection);
            Assert.Equal("Trong  năm  qua .\rĐơn vị đã (hoàn thành).\r", part.Content.Text);
        }

        [Fact]
        public void ToneMarksMoveToTheNewPlaceAndBack()
        {
            // Each word puts the tone mark on the second vowel (oà, oả, uỷ, uỳ). Standardizing
            // moves it to the first vowel, and the reverse conversion must give back the exact
            // original text.
            const string old = "Hoà bình và thoả thuận, thuỷ lợi, tuỳ ý.\r";
            Document doc = WordDocs.New(old.TrimEnd('\r'));
            WordToolEngine.StandardizeToneMarks(doc);
            Assert.Equal("Hòa bình và thỏa thuận, thủy lợi, tùy ý.\r", doc.Content.Text);
            WordToolEngine.ConvertToTraditionalToneMarks(doc);
            Assert.Equal(old, doc.Content.Text);
        }

        [Fact]
        public void DeletingBlankPagesLeavesThePagesWithText()
        {
            // The form feed \f is a manual page break, so there are three pages. The middle page
            // holds only an empty paragraph and spaces before another break; the last holds text
            // followed by two empty paragraphs.
            Document doc = WordDocs.New("Trang một.\f", "", "  \f", "Trang ba.", "", "");
            Assert.Equal(3, doc.ComputeStatistics(WdStatistic.wdStatisticPages));

            // The call returns 2 for this document. Afterwards two pages remain, the blank middle
            // and trailing empty paragraphs are gone, and one break separates the two pages of
            // text.
            Assert.Equal(2, WordToolEngine.DeleteBlankPages(doc));
            Assert.Equal(2, doc.ComputeStatistics(WdStatistic.wdStatisticPages));
            Assert.Equal("Trang một.\f\rTrang ba.\r", doc.Content.Text);
        }

        [Fact]
        public void PageSetupMakesAnA4PageWithTheRuleMarginsThenTheMarginsTypedInMillimetres()
        {
            Document doc = WordDocs.Decision();
            PageSetup page = doc.Sections[1].PageSetup;
            // The page starts as Letter, so the check proves the call also sets the paper size,
            // not only the margins.
            page.PaperSize = WdPaperSize.wdPaperLetter;

            WordToolEngine.ApplyPageSetupA4(doc, RulePackType.ND30_2020);
            LayoutPreset rules = Rules(RulePackType.ND30_2020).PageSetup;
            // A4 is 210 by 297 mm. At 72/25.4 points per millimetre that is about 595.3 by 841.9
            // points, so width and height are rounded to one decimal.
            Assert.Equal(new[] { 595.3f, 841.9f, rules.MarginTopPt, rules.MarginBottomPt, rules.MarginLeftPt, rules.MarginRightPt },
                new[] { (float)Math.Round(page.PageWidth, 1), (float)Math.Round(page.PageHeight, 1), page.TopMargin, page.BottomMargin, page.LeftMargin, page.RightMargin });

            // The margin dialog passes millimetres: top, bottom, left, right, header, footer.
            WordToolEngine.ApplyCustomPageMargins(doc, 25f, 20f, 35f, 15f, 12f, 10f, false, false, false);
            // Millimetres become points when multiplied by 72/25.4: 25 mm is 70.87, 20 mm 56.69,
            // 35 mm 99.21, 15 mm 42.52, 12 mm 34.02 and 10 mm 28.35. Rounding to two places
            // absorbs float error.
            Assert.Equal(new[] { 70.87f, 56.69f, 99.21f, 42.52f, 34.02f, 28.35f },
                new[] { page.TopMargin, page.BottomMargin, page.LeftMargin, page.RightMargin, page.HeaderDistance, page.FooterDistance }.Select(v => (float)Math.Round(v, 2)));
        }

        [Fact]
        public void ALandscapePageAtTheCursorGetsItsOwnSectionBetweenPortraitOnes()
        {
            Document doc = WordDocs.Decision();
            // A collapsed selection at the start of the Về việc paragraph acts as the cursor.
            doc.Application.Selection.SetRange(WordDocs.Find(doc, "Về việc").Range.Start, WordDocs.Find(doc, "Về việc").Range.Start);

            WordToolEngine.InsertLandscapePage(doc.Application);

            // Three sections: portrait text before the cursor, then a landscape section whose page
            // is wider than tall, then portrait again from Về việc onward. The cursor must end up
            // in the landscape section.
            Assert.Equal(3, doc.Sections.Count);
            Assert.Equal("wdOrientPortrait wdOrientLandscape wdOrientPortrait", string.Join(" ", doc.Sections.Cast<Section>().Select(s => s.PageSetup.Orientation)));
            Assert.True(doc.Sections[2].PageSetup.PageWidth > doc.Sections[2].PageSetup.PageHeight);
            Assert.Equal(2, doc.Application.Selection.Sections[1].Index);
            Assert.StartsWith("Về việc", doc.Sections[3].Range.Text);
        }

        [Fact]
        public void PageNumbersFromPageTwoAreAppliedRemovedAndAPageBeyondTheEndIsRefused()
        {
            // Existing numbers are removed first, so the one field found afterwards comes from
            // this request.
            Document doc = WordDocs.Pages();
            WordToolEngine.RemoveAllPageNumbers(doc);
            // Numbering starts at 1 from page 1 with the first page hidden. The page field goes
            // into section 1's primary header, and the first-page header stays empty.
            WordToolEngine.ApplyPageNumbering(doc, new PageNumberRequest { FromPage = 1, StartNumber = 1, HideFirstPage = true, Position = PageNumberPosition.TopCenter });

            HeaderFooter header = doc.Sections[1].Headers[Primary];
            Assert.Equal(WdFieldType.wdFieldPage, Assert.Single(header.Range.Fields.Cast<Field>()).Type);
            Assert.Equal(-1, doc.Sections[1].PageSetup.DifferentFirstPageHeaderFooter);
            Assert.Equal("", Text(doc.Sections[1].Headers[WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range));

            WordToolEngine.RemoveAllPageNumbers(doc);
            Assert.Equal(0, header.Range.Fields.Count);

            // FromPage 5 lies past the document's end, and the message must name its 4 pages ('4
            // trang'). The call throws and must leave no footer field behind.
            var refused = Assert.Throws<InvalidOperationException>(() =>
                WordToolEngine.ApplyPageNumbering(doc, new PageNumberRequest { FromPage = 5, Position = PageNumberPosition.BottomCenter }));
            Assert.Contains("4 trang", refused.Message);
            Assert.Equal(0, doc.Sections[1].Footers[Primary].Range.Fields.Count);
        }

        [Fact]
        public void TwoPartPageNumbersStartTheBackPartInANewSectionWithItsOwnStyle()
        {
            Document doc = WordDocs.Pages();
            WordToolEngine.RemoveAllPageNumbers(doc);
            // The front part ends on page 1. FrontStyle 1 and BackStyle 0 must come out as
            // lowercase Roman and Arabic, and the back part restarts its numbering at 1.
            WordToolEngine.ApplyPageNumbering(doc, new PageNumberRequest
            {
                TwoPart = true, FrontEndPage = 1, FrontStyle = 1, BackStyle = 0, BackStartNumber = 1, Position = PageNumberPosition.BottomCenter
            });

            Assert.Equal(2, doc.Sections.Count);
            // The back part's new section must begin at the 'Đoạn 41.' paragraph, and each
            // section's primary footer carries exactly one page field.
            Assert.StartsWith("Đoạn 41.", doc.Sections[2].Range.Text);
            HeaderFooter front = doc.Sections[1].Footers[Primary], back = doc.Sections[2].Footers[Primary];
            Assert.Equal(WdPageNumberStyle.wdPageNumberStyleLowercaseRoman, front.PageNumbers.NumberStyle);
            Assert.Equal(WdPageNumberStyle.wdPageNumberStyleArabic, back.PageNumbers.NumberStyle);
            Assert.True(back.PageNumbers.RestartNumberingAtSection);
            Assert.Equal(1, back.PageNumbers.StartingNumber);
            Assert.Equal(new[] { 1, 1 }, new[] { front.Range.Fields.Count, back.Range.Fields.Count });
        }

        [Fact]
        public void HeaderTitleSignatureAndUrgencyMarkAreInsertedWhereTheUserPutsTheCursor()
        {
            Document doc = WordDocs.New("Nội dung văn bản.");
            Selection selection = doc.Application.Selection;

            // Ribbon_InsertAdminAgency3: the third built-in administrative agency.
            AgencyProfile agency = UserPersonalization.CreateDefault().AgenciesAdmin[2];
            // The header is built from the agency's fields: superior and issuing agency, a number
            // line ending in the code prefix, and a place-date line with blanks.
            WordToolEngine.InsertCustomHeader(selection, agency.ParentAgency, agency.AgencyName, "Số: .../" + agency.CodePrefix,
                agency.Location + ", ngày ... tháng ... năm 20...", false, false);
            Table header = doc.Tables[1];
            // The first cell must hold exactly two paragraphs: superior agency, then issuing
            // agency.
            Assert.Equal(new[] { agency.ParentAgency, agency.AgencyName }, header.Cell(1, 1).Range.Paragraphs.Cast<Paragraph>().Select(p => Text(p.Range)));
            // The superior agency stays regular; only the issuing agency is bold.
            Assert.Equal(new[] { 0, -1 }, header.Cell(1, 1).Range.Paragraphs.Cast<Paragraph>().Select(p => p.Range.Font.Bold));
            Assert.StartsWith("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", header.Cell(1, 2).Range.Text);

            // The selection sits in the header's first cell; the user clicks below the table.
            selection.SetRange(header.Range.End, header.Range.End);
            new WordFormatEngine().InsertTitleBlock(doc, selection, RulePackType.ND30_2020, "QUYẾT ĐỊNH", "Về việc ...");
            // The header table starts the document, so the paragraph after its own paragraphs is
            // the first one below it, where the title must go.
            Paragraph title = doc.Paragraphs[header.Range.Paragraphs.Count + 1];
            Assert.Equal("QUYẾT ĐỊNH", Text(title.Range));
            Assert.Equal(new[] { -1, (int)WdParagraphAlignment.wdAlignParagraphCenter }, new[] { title.Range.Font.Bold, (int)title.Format.Alignment });

            selection.SetRange(doc.Content.End - 1, doc.Content.End - 1);
            // The strings use \n and \r\n as line separators. The signature table must turn each
            // line into a paragraph and put 'Nơi nhận:' before the recipients.
            WordToolEngine.InsertCustomSignature(selection, "- Như trên;\n- Lưu: VT.", "KT. CHỦ TỊCH\r\nPHÓ CHỦ TỊCH", "Nguyễn Văn C");
            Table signature = doc.Tables[2];
            Assert.Equal("Nơi nhận:\r- Như trên;\r- Lưu: VT.", Text(signature.Cell(1, 1).Range));
            Assert.StartsWith("KT. CHỦ TỊCH\rPHÓ CHỦ TỊCH", signature.Cell(1, 2).Range.Text);
            // The signature table must land after the body paragraph, at the cursor placed at the
            // document's end.
            Assert.True(signature.Range.Start > WordDocs.Find(doc, "Nội dung văn bản.").Range.Start);

            selection.SetRange(title.Range.Start, title.Range.Start);
            // With the cursor at the title, the urgency mark must be the document's only shape.
            // Its outline colour 255 is pure red in Word's RGB integer (red + green×256 +
            // blue×65536). Its anchor sits at the title's start, which equals the header table's
            // end.
            WordToolEngine.InsertCalloutBox(doc.Application, "HỎA TỐC", true, 36f, 8.5f);
            Shape mark = Assert.Single(doc.Shapes.Cast<Shape>());
            Assert.Equal("HỎA TỐC", Text(mark.TextFrame.TextRange));
            Assert.Equal(255, mark.Line.ForeColor.RGB);
            Assert.Equal(header.Range.End, mark.Anchor.Start);
        }

        [Fact]
        public void TitleAndHeaderInsertedAfterSavingPersonalizationTakeTheSavedSizes()
        {
            // The add-in makes its engine once, at start; the user then saves other sizes in
            // Personalization, which saves through the repository on the default path.
            var engine = new WordFormatEngine();
            var repository = new JsonProfileRepository(null);
            UserPersonalization saved = repository.LoadPersonalization();
            TypographyProfile sizes = saved.GetActiveTypography(RulePackType.ND30_2020);
            // The original sizes are kept so the finally block can write them back and leave the
            // saved personalization as it was for later tests.
            float title = sizes.SizeTenLoai, agencySize = sizes.SizeCoQuan;
            try
            {
                Document doc = WordDocs.New("Nội dung văn bản.");

                // InsertDocTitleHelper, past the licence check, after the title size is saved.
                sizes.SizeTenLoai = 13;
                repository.SavePersonalization(saved);
                // The engine was created before the save, so a 13 pt title shows it reads the
                // saved sizes when it inserts, not when it is created.
                engine.InsertTitleBlock(doc, doc.Application.Selection, RulePackType.ND30_2020, "QUYẾT ĐỊNH", "Về việc ...");
                Assert.Equal(13f, WordDocs.Find(doc, "QUYẾT ĐỊNH").Range.Font.Size);

                // InsertAgencyHeaderHelper, after the agency size is saved too.
                sizes.SizeCoQuan = 12;
                repository.SavePersonalization(saved);
                AgencyProfile agency = saved.GetSelectedAgency();
                // The agency header call takes no rule pack, so the engine's own rule engine is
                // set to ND30 first; the title call takes the pack as an argument instead.
                engine.RuleEngine.SetActiveProfile(RulePackType.ND30_2020);
                engine.InsertAgencyHeader(doc, agency);
                Assert.Equal(12f, WordDocs.Find(doc, agency.AgencyName).Range.Font.Size);
            }
            finally
            {
                sizes.SizeTenLoai = title;
                sizes.SizeCoQuan = agencySize;
                repository.SavePersonalization(saved);
            }
        }

        [Fact]
        public void TheDispatchSubjectGoesUnderTheNumberAndTheRecipientLineAfterTheHeader()
        {
            Document doc = WordDocs.New("Nội dung văn bản.");
            Selection selection = doc.Application.Selection;
            // The header is built first, so the dispatch block has a number cell to extend.
            WordToolEngine.InsertCustomHeader(selection, "UBND TỈNH BẮC NINH", "SỞ TÀI CHÍNH", "Số: .../STC-VP", "Bắc Ninh, ngày ... tháng ... năm 20...", false, false);
            Table header = doc.Tables[1];

            // Ribbon_InsertTitleCongVan, past the licence check.
            new WordFormatEngine().InsertDispatchSubjectBlock(doc, selection, RulePackType.ND30_2020);

            // The number cell must gain a second paragraph holding the subject placeholder. The
            // recipient placeholder must be the paragraph right after the table, and neither may
            // be bold.
            Paragraph[] cell = header.Cell(2, 1).Range.Paragraphs.Cast<Paragraph>().ToArray();
            Assert.Equal(new[] { "Số: .../STC-VP", "V/v ..." }, cell.Select(p => Text(p.Range)));
            Paragraph recipient = doc.Range(header.Range.End, header.Range.End).Paragraphs[1];
            Assert.Equal("Kính gửi: ...", Text(recipient.Range));
            Assert.Equal(new[] { 0, 0 }, new[] { cell[1].Range.Font.Bold, recipient.Range.Font.Bold });
            // No title separator: the header's empty paragraph and the body follow.
            Assert.Equal(new[] { "", "Nội dung văn bản." }, doc.Paragraphs.Cast<Paragraph>().Skip(8).Select(p => Text(p.Range)));
            // A dispatch gets no title separator, so no shape may be drawn.
            Assert.Empty(doc.Shapes.Cast<Shape>());
        }

        [Fact]
        public void TheAuditReportsAndCommentsOnWrongMarginsAndFonts()
        {
            Document doc = WordDocs.Decision();
            // The audit returns a text report and also leaves comments in the document prefixed
            // [V-FORMAT]. The typed decision fails both the section margin check and the font
            // check.
            string report = WordToolEngine.AuditDocument(doc, RulePackType.ND30_2020);

            Assert.Contains("Section 1: lề trên/dưới/trái/phải 25", report);
            Assert.Contains("Đoạn 1: phông chữ chưa khớp cấu hình Times New Roman.", report);
            string[] comments = doc.Comments.Cast<Comment>().Select(c => c.Range.Text).ToArray();
            // There is more than one comment: the section's margin comment plus per-paragraph font
            // comments such as the one for paragraph 12.
            Assert.True(comments.Length > 1);
            Assert.Contains(comments, c => c.StartsWith("[V-FORMAT] Section 1: lề trên/dưới/trái/phải 25"));
            Assert.Contains("[V-FORMAT] Đoạn 12: phông chữ chưa khớp cấu hình Times New Roman.", comments);
        }

        [Fact]
        public void SpellCheckFindsTheErrorsThenReplacesSomeAndAllTheRestWithoutARescan()
        {
            Document doc = WordDocs.New("Ủy ban nhân dân tỉnh ko ban hành quyêt định ko.", "Các nghành chức năng và các các đơn vị thực hiện sml.");
            // The service loads its dictionaries from the dictionaries folder next to the test
            // binaries.
            var controller = new WordSpellCheckController(doc.Application,
                new SpellCheckService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dictionaries")));

            // Issues come back in document order. Both 'ko' occurrences are listed, and the
            // repeated 'các các' counts as one issue.
            var issues = controller.ScanDocument(doc, SpellCheckProfile.Administrative).ToList();
            Assert.Equal(new[] { "ko", "quyêt", "ko", "nghành", "các các", "sml" }, issues.Select(i => i.Issue.Original));

            // A longer word, then a later one in the same paragraph, then one in the next paragraph.
            Assert.True(controller.ReplaceIssue(doc, issues[0], "không"));
            Assert.True(controller.ReplaceIssue(doc, issues[2], "không"));
            Assert.True(controller.ReplaceIssue(doc, issues[4], issues[4].Issue.FirstSuggestion));
            // The plan covers the issues still open: 'quyêt', 'nghành' and 'sml'. The final text
            // shows the first two fixed by the plan, counted as 2, and 'sml' left as the one
            // skipped and replaced by hand next.
            Assert.Equal(2, controller.ReplaceAllIssues(doc, controller.BuildReplacementPlan(out int skipped)));
            Assert.Equal(1, skipped);
            Assert.True(controller.ReplaceIssue(doc, issues[5], "ngay"));
            // The final text confirms every replacement landed in its place despite the earlier
            // edits, with no rescan between them.
            Assert.Equal("Ủy ban nhân dân tỉnh không ban hành quyết định không.\rCác ngành chức năng và các đơn vị thực hiện ngay.\r", doc.Content.Text);
        }

        [Fact]
        public void UndoAfterStandardizingRestoresTheDocument()
        {
            Document doc = WordDocs.Decision();
            // The typed text is kept so it can be compared after the undo.
            string typed = doc.Content.Text;
            Assert.True(Standardize(new WordFormatEngine(), doc, RulePackType.ND30_2020).Success);
            Assert.NotEqual(typed, doc.Content.Text);

            // Missing.Value leaves Undo's count at its default of one step. The whole
            // standardization must therefore undo as a single step, bringing back the text, the
            // table count and the fonts together.
            object times = Missing.Value;
            doc.Undo(ref times);

            Assert.Equal(typed, doc.Content.Text);
            Assert.Equal(0, doc.Tables.Count);
            Assert.Equal("Calibri", doc.Paragraphs[1].Range.Font.Name);
        }
    }
}
