using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Builders
{
    public static partial class HeaderRebuilder
    {
        /// <summary>
        /// Gỡ các dòng kẻ vẽ tay (shape kiểu đường thẳng) neo trong bảng tiêu đề, trước khi khối tiêu đề
        /// được phân tích hoặc tái tạo. Đường kẻ do V-Format vẽ (tên bắt đầu "MelleRix_") được giữ, vì
        /// UnderlineFormatter tự vẽ lại chúng; hình ảnh, logo và mọi shape khác không phải đường thẳng
        /// cũng được giữ nguyên.
        /// </summary>
        public static void RemoveHandDrawnLines(Document doc, Table headerTable)
        {
            if (doc == null || headerTable == null) return;
            try
            {
                int start = headerTable.Range.Start;
                int end = headerTable.Range.End;

                // Shapes are collected first and deleted afterwards, so the Shapes collection is
                // not changed while it is being enumerated.
                var handDrawn = new List<Shape>();
                foreach (Shape sh in doc.Shapes)
                {
                    try
                    {
                        // Compared with the Office line type value, as in HasVisualContent.
                        if (sh.Type != MsoShapeTypeLine) continue;
                        if ((sh.Name ?? "").StartsWith("MelleRix_", StringComparison.Ordinal)) continue;
                        int anchor = sh.Anchor.Start;
                        if (anchor >= start && anchor < end) handDrawn.Add(sh);
                    }
                    catch { }
                }

                foreach (Shape line in handDrawn)
                {
                    try { line.Delete(); } catch { }
                }
            }
            catch { }
        }
    }
}
