using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine.Builders
{
    /// <summary>
    /// Khối ký tên từ mẫu cá nhân hóa: bảng 1x2 "Nơi nhận" bên trái, thẩm quyền ký, chức vụ, chỗ ký
    /// và họ tên người ký bên phải. Đối ứng của NationalHeaderBuilder cho phần cuối văn bản; bảng
    /// được dựng bởi SignatureRebuilder.RebuildSignatureCleanly từ SignatureData, nên khối chèn mới
    /// và khối tái tạo trình bày giống hệt nhau.
    /// </summary>
    public static class SignerBlockBuilder
    {
        /// <summary>
        /// As NationalHeaderBuilder reuses only the first table of the document as the header, only
        /// the last table is reused as the signer table, and only when it is a signature table.
        /// Otherwise the block is added at the end of the document, after whatever is there (for
        /// example a copy block), and an earlier signature table is left untouched.
        /// </summary>
        public static Table InsertOrUpdateSignerTable(Document doc, ProfileModel profile, SignerProfile signer, RecipientProfile recipient)
        {
            if (doc == null || profile == null) return null;

            try
            {
                SignatureData data = BuildSignatureData(signer, recipient);

                Table target = null;
                if (doc.Tables.Count > 0)
                {
                    Table last = doc.Tables[doc.Tables.Count];
                    if (SignatureRebuilder.HasAtLeastTwoColumns(last) && SignatureRebuilder.IsLikelySignatureTable(doc, last))
                        target = last;
                }

                // RebuildSignatureCleanly looks for a signature table of its own when none is
                // given. When the only one sits earlier in the document, an empty slot table at the
                // end is handed over instead, so that table is the one replaced.
                if (target == null && SignatureRebuilder.FindExistingSignatureTable(doc) != null)
                {
                    target = AddSlotTableAtEnd(doc);
                }

                return SignatureRebuilder.RebuildSignatureCleanly(doc, data, profile.RulePack, target, null, profile);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Signer and recipient templates as SignatureData. The recipient template's items come
        /// first; without them the signer's own recipient and storage text is used. The signer
        /// title "authority\nposition" is split into Authority (every line but the last) and Title
        /// (the last line). Missing parts stay empty, and RebuildSignatureCleanly fills in its
        /// placeholders for them.
        /// </summary>
        private static SignatureData BuildSignatureData(SignerProfile signer, RecipientProfile recipient)
        {
            var data = new SignatureData();

            List<string> items = recipient != null ? recipient.GetFormattedItems() : new List<string>();
            if (items.Count == 0 && signer != null)
            {
                items = new RecipientProfile { Content = signer.ComposeRecipientText() }.GetFormattedItems();
            }
            data.Recipients.AddRange(items);

            if (signer != null)
            {
                var titleLines = new List<string>();
                foreach (string line in signer.ComposeSignTitle().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = line.Trim();
                    if (t.Length > 0) titleLines.Add(t);
                }
                if (titleLines.Count > 0)
                {
                    data.Title = titleLines[titleLines.Count - 1];
                    titleLines.RemoveAt(titleLines.Count - 1);
                    // Paragraph marks keep a multi-line authority as separate lines in the cell.
                    data.Authority = string.Join("\r", titleLines.ToArray());
                }

                data.SignerName = (signer.FullName ?? "").Trim();
                data.MilitaryRank = (signer.MilitaryRank ?? "").Trim();
            }

            return data;
        }

        /// <summary>
        /// Adds an empty 1x2 table after the last paragraph, away from any table it could merge
        /// with, the same way RebuildSignatureCleanly places a new block.
        /// </summary>
        private static Table AddSlotTableAtEnd(Document doc)
        {
            Range r = doc.Content;
            r.Collapse(WdCollapseDirection.wdCollapseEnd);
            r.InsertParagraphAfter();
            ComReleaser.Release(ref r);
            r = doc.Content;
            r.Collapse(WdCollapseDirection.wdCollapseEnd);
            int pos = HeaderRebuilder.EnsureNotAdjacentToTable(doc, r.Start);
            ComReleaser.Release(ref r);
            return doc.Tables.Add(doc.Range(pos, pos), 1, 2);
        }
    }
}
