using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine
{
    public static partial class WordToolEngine
    {
        /// <summary>
        /// True khi Word đang mở đúng tệp này (so đường dẫn đầy đủ, không phân biệt hoa thường).
        /// Dùng khi Documents.Open báo tệp đang mở: nếu chính bản sao đó đã mở thì coi như thành công.
        /// </summary>
        private static bool IsOpenedDocumentCopy(Application app, string path)
        {
            if (app == null || string.IsNullOrEmpty(path)) return false;
            Documents docs = null;
            try
            {
                string wanted = System.IO.Path.GetFullPath(path);
                docs = app.Documents;
                int count = docs.Count;
                for (int i = 1; i <= count; i++)
                {
                    Document doc = null;
                    try
                    {
                        doc = docs[i];
                        string fullName = doc.FullName ?? "";
                        // A document that was never saved has a bare name such as "Document1",
                        // and a cloud document has a URL; neither can be the copy on disk.
                        if (fullName.Length == 0 || !System.IO.Path.IsPathRooted(fullName)) continue;
                        if (string.Equals(System.IO.Path.GetFullPath(fullName), wanted, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                    finally { ComReleaser.Release(ref doc); }
                }
            }
            catch { }
            finally { ComReleaser.Release(ref docs); }
            return false;
        }

        /// <summary>
        /// Tên các phông mã cũ còn dùng trong tài liệu, ở mọi story (thân văn bản, đầu/chân trang,
        /// khung chữ): TCVN3 (".Vn…", tìm bằng CollectLegacyFonts như ConvertTcvn3InDocument) và VNI
        /// ("VNI-…"). Tập rỗng nghĩa là văn bản đã ở Unicode.
        /// </summary>
        internal static HashSet<string> FindLegacyEncodingFonts(Document doc)
        {
            var fonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (doc == null) return fonts;
            try
            {
                // StoryRanges gives only the first range of each story type; NextStoryRange walks
                // the linked ones, such as the headers of later sections.
                foreach (Range story in doc.StoryRanges)
                {
                    for (Range current = story; current != null; current = current.NextStoryRange)
                    {
                        CollectLegacyFonts(current, fonts, includeVni: true);
                    }
                }
            }
            catch { }
            return fonts;
        }
    }
}
