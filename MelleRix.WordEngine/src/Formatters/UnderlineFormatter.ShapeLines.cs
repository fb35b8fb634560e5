/*
 * Third piece of UnderlineFormatter: the real line shapes of the header block. Every line is drawn
 * with the line helpers of the second piece (AddParagraphUnderline, which anchors the shape at the
 * paragraph start, places it under the last wrapped line and redraws shapes that Word anchored
 * with simple positioning), is 0.75 pt black, carries a "MelleRix_" name and has its effects
 * switched off. Lines are redrawn, never stacked: the engine's own lines anchored in the area are
 * deleted before a new one is drawn, so running a pass twice leaves one line in each place.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Rules;

namespace MelleRix.WordEngine.Formatters
{
    public static partial class UnderlineFormatter
    {
        /// <summary>Tên shape mà DrawAgencyLine đặt cho đường dưới tên cơ quan.</summary>
        private const string AgencyLineName = "MelleRix_Agency_Line";

        /// <summary>Đường dưới Tiêu ngữ (hoặc dưới tên Đảng/Đoàn) ở ô 2 của bảng tiêu đề.</summary>
        private const string HeaderTitleLineName = "MelleRix_Motto_Line";

        /// <summary>Đường dưới Tiêu ngữ của văn bản cá nhân (đơn, tờ khai).</summary>
        private const string PersonalMottoLineName = "MelleRix_Personal_Motto_Line";

        /// <summary>Prefix of every shape this engine draws; other shapes are never deleted here.</summary>
        private const string EngineShapePrefix = "MelleRix_";

        /// <summary>
        /// Tính lại đường kẻ dưới tên cơ quan theo khối tiêu đề hiện tại: xóa đường cũ của V-Format
        /// trong bảng tiêu đề rồi vẽ lại bằng DrawAgencyLine. Không có bảng tiêu đề thì không làm gì.
        /// </summary>
        public static void RefreshAgencyLine(Document doc)
        {
            if (doc == null) return;
            try
            {
                var header = MelleRix.WordEngine.Builders.HeaderRebuilder.FindExistingHeaderTable(doc);
                if (header == null) return;

                // Only the agency line is replaced; the motto line keeps its place. When the
                // separator paragraph is gone, the old line is removed and none is drawn.
                DeleteEngineLines(doc, header.Range, AgencyLineName);
                DrawAgencyLine(doc, header);
            }
            catch { }
        }

        /// <summary>
        /// Vẽ lại các đường kẻ thật của bảng tiêu đề: đường dưới tên cơ quan ở ô (1,1) và đường dưới
        /// Tiêu ngữ ở ô (1,2) — với khối Đảng/Đoàn là đường dưới "ĐẢNG CỘNG SẢN VIỆT NAM" /
        /// "ĐOÀN TNCS HỒ CHÍ MINH". Mọi đường cũ của V-Format neo trong bảng bị xóa trước, nên
        /// RepairHeaderLines có thể gọi lại nhiều lần.
        /// </summary>
        /// <param name="col1Width">Width of column 1 in points. The agency line is measured inside
        /// cell (1,1) itself by DrawAgencyLine; a width of 0 (not measured) draws no agency line.</param>
        /// <param name="col2Width">Width of column 2 in points; the line under the motto is at most
        /// this width less the cell padding.</param>
        public static void EnsureHeaderShapeLines(Table tbl, RulePackType rulePack, float col1Width, float col2Width)
        {
            if (tbl == null) return;
            try
            {
                Document doc = tbl.Range.Document;
                DeleteEngineLines(doc, tbl.Range, null);

                if (col1Width > 0f)
                {
                    DrawAgencyLine(doc, tbl);
                }
                if (col2Width > 0f)
                {
                    DrawHeaderTitleLine(doc, tbl, rulePack, col2Width);
                }
            }
            catch { }
        }

        /// <summary>
        /// Kẻ đường dưới dòng "Độc lập - Tự do - Hạnh phúc" của văn bản cá nhân, dài bằng dòng chữ
        /// và căn theo lề của đoạn. Đường cũ của V-Format neo ở đoạn này bị xóa trước khi vẽ.
        /// </summary>
        public static void EnsurePersonalMottoShapeLine(Document doc, Paragraph mottoPara)
        {
            if (doc == null || mottoPara == null) return;
            try
            {
                DeleteEngineLines(doc, mottoPara.Range, null);

                string visible = (mottoPara.Range.Text ?? "")
                    .Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                if (visible.Length == 0) return;

                float lineW = MeasureTextWidthPt(visible, mottoPara.Range.Font);
                if (lineW <= 0f) return;

                // Outside a table the line is placed relative to the page, so its left edge is
                // worked out from the margins, the paragraph indents and the alignment. Inside a
                // table AddParagraphUnderline centres it in the cell column itself.
                float left = 0f;
                if (mottoPara.Range.Tables.Count == 0)
                {
                    PageSetup ps = mottoPara.Range.PageSetup;
                    float textLeft = ps.LeftMargin + mottoPara.Format.LeftIndent;
                    float available = ps.PageWidth - ps.LeftMargin - ps.RightMargin
                                      - mottoPara.Format.LeftIndent - mottoPara.Format.RightIndent;
                    if (available > 0f && lineW > available) lineW = available;

                    switch (mottoPara.Format.Alignment)
                    {
                        case WdParagraphAlignment.wdAlignParagraphCenter:
                            left = textLeft + Math.Max(0f, (available - lineW) / 2f);
                            break;
                        case WdParagraphAlignment.wdAlignParagraphRight:
                            left = textLeft + Math.Max(0f, available - lineW);
                            break;
                        default:
                            left = textLeft;
                            break;
                    }
                }

                var line = AddParagraphUnderline(doc, mottoPara, left, left + lineW);
                StyleEngineLine(line, PersonalMottoLineName);
            }
            catch { }
        }

        /// <summary>
        /// Line under the last line of the right header block: the motto for national headers,
        /// the Party or Youth Union name for organization headers. It is as long as the widest
        /// wrapped line of that text, capped at the cell's text width.
        /// </summary>
        private static void DrawHeaderTitleLine(Document doc, Table tbl, RulePackType rulePack, float colWidth)
        {
            Cell cell = tbl.Cell(1, 2);
            bool organization = RulePackTraits.UsesOrganizationHeader(rulePack);

            Paragraph target = null;
            string targetText = "";
            int count = cell.Range.Paragraphs.Count;
            for (int i = 1; i <= count; i++)
            {
                var p = cell.Range.Paragraphs[i];
                string visible = (p.Range.Text ?? "")
                    .Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                if (visible.Length == 0) continue;

                bool isTitle = organization
                    ? RegexPatterns.PartyHeader.IsMatch(visible) || RegexPatterns.YouthUnionHeader.IsMatch(visible)
                    : RegexPatterns.Motto.IsMatch(visible);
                if (isTitle)
                {
                    target = p;
                    targetText = visible;
                    break;
                }
            }
            if (target == null) return;

            float contentW = colWidth - cell.LeftPadding - cell.RightPadding;
            if (contentW <= 2f) return;
            float lineW = LongestWrappedLineWidth(targetText, target.Range.Font, contentW - 2f);
            if (lineW <= 0f) return;

            // Left 0 and right lineW make the line exactly lineW long; AddParagraphUnderline then
            // centres it in the cell column.
            var line = AddParagraphUnderline(doc, target, 0f, lineW);
            StyleEngineLine(line, HeaderTitleLineName);
        }

        /// <summary>
        /// Gives a drawn line the look DrawAgencyLine gives the agency line: 0.75 pt, black, no
        /// shadow or other effect, and its final name.
        /// </summary>
        private static void StyleEngineLine(Shape line, string name)
        {
            if (line == null) return;
            line.Line.Weight = 0.75f;
            line.Line.ForeColor.RGB = 0;
            line.Name = name;
            DisableShapeEffects(line);
        }

        /// <summary>
        /// Deletes this engine's shapes anchored inside the area: those with exactly the given name,
        /// or every "MelleRix_" shape when name is null. Shapes are collected first and deleted
        /// afterwards, so the Shapes collection is not changed while it is enumerated.
        /// </summary>
        private static void DeleteEngineLines(Document doc, Range area, string name)
        {
            int start = area.Start;
            int end = area.End;
            var linesToDelete = new List<Shape>();
            foreach (Shape sh in doc.Shapes)
            {
                try
                {
                    string shapeName = sh.Name ?? "";
                    if (!shapeName.StartsWith(EngineShapePrefix, StringComparison.Ordinal)) continue;
                    if (name != null && !string.Equals(shapeName, name, StringComparison.Ordinal)) continue;
                    int anchor = sh.Anchor.Start;
                    if (anchor >= start && anchor < end) linesToDelete.Add(sh);
                }
                catch { }
            }
            foreach (var sh in linesToDelete)
            {
                try { sh.Delete(); } catch { }
            }
        }
    }
}
