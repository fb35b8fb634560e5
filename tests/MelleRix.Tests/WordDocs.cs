using System.Collections.Generic;
using MelleRix.Core.Enums;
using MelleRix.Core.Rules;
using MelleRix.WordHost;
using Microsoft.Office.Interop.Word;

namespace MelleRix.Tests
{
    /// <summary>Documents the engine job tests build on the stand-in Word, one paragraph a line, unformatted.</summary>
    internal static class WordDocs
    {
        public static Document New(params string[] lines)
        {
            Document doc = new WordApplication().Documents.Add();
            doc.Content.Text = string.Join("\r", lines);
            return doc;
        }

        /// <summary>A decision as typed: agency, national (or organization) header, number, title, body, recipients, signer.</summary>
        public static Document Decision(RulePackType pack = RulePackType.ND30_2020, string upper = "UBND TỈNH BẮC NINH",
            string agency = "SỞ TÀI CHÍNH", string number = "Số: 12/QĐ-STC")
        {
            var lines = new List<string>();
            if (upper.Length > 0) lines.Add(upper);
            lines.Add(agency);
            if (RulePackTraits.UsesOrganizationHeader(pack))
                lines.AddRange(new[] { RulePackTraits.GetAgencySeparator(pack), RulePackTraits.GetOrganizationHeaderText(pack) });
            else
                lines.AddRange(new[] { "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", "Độc lập - Tự do - Hạnh phúc" });
            lines.AddRange(new[]
            {
                number, "Bắc Ninh, ngày 05 tháng 3 năm 2024", "QUYẾT ĐỊNH", "Về việc ban hành quy chế làm việc",
                "Căn cứ Luật Tổ chức chính quyền địa phương ngày 19 tháng 6 năm 2015;", "QUYẾT ĐỊNH:",
                "Điều 1. Ban hành kèm theo Quyết định này Quy chế làm việc của cơ quan.",
                "Các phòng, ban và cá nhân có liên quan chịu trách nhiệm thi hành Quyết định này.",
                "Điều 2. Quyết định này có hiệu lực kể từ ngày ký.",
                "Nơi nhận:", "- Như Điều 2;", "- Lưu: VT.", "GIÁM ĐỐC", "Nguyễn Văn An",
            });
            return New(lines.ToArray());
        }

        /// <summary>Numbered one-line paragraphs: 130 of them fill four pages by the stand-in's page rule (40 lines a page).</summary>
        public static Document Pages(int paragraphs = 130)
        {
            var lines = new string[paragraphs];
            for (int i = 0; i < paragraphs; i++) lines[i] = "Đoạn " + (i + 1) + ".";
            return New(lines);
        }

        /// <summary>A table as typed at a document position, a row per array; "\r" parts a cell's lines.</summary>
        public static Table Table(Document doc, int at, params string[][] rows)
        {
            Table table = doc.Tables.Add(doc.Range(at, at), rows.Length, rows[0].Length);
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++) table.Cell(r + 1, c + 1).Range.Text = rows[r][c];
            return table;
        }

        public static Paragraph Find(Document doc, string start)
        {
            foreach (Paragraph p in doc.Paragraphs)
                if (p.Range.Text.StartsWith(start)) return p;
            return null;
        }
    }
}
