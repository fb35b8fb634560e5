/*
 * Detects and rebuilds the signing and recipient block at the end of a Word document as a
 * borderless one-row, two-column table. Detection reads paragraph and table text only after
 * ConvertToUnsigned strips Vietnamese diacritics and the text is upper-cased, so every keyword
 * test compares plain ASCII. ConvertRawSignatureToTable and RebuildSignatureCleanly both build the
 * table and then hand it to FormatExistingSignatureTable, which sets the widths, fonts and the
 * blank gap before the signer line. AutoInsertMissingSignature chooses between appending an end
 * marker, for documents that IsDocumentAttachedToDecision flags, and a full rebuild at the
 * document end. The class holds no state, and every method edits the live document passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Word = Microsoft.Office.Interop.Word;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Common;

namespace MelleRix.WordEngine.Builders
{
    public static class SignatureRebuilder
    {
        /// <summary>
        /// Returns the text with all diacritics removed, so "Nơi nhận" becomes "Noi nhan"; null or
        /// empty input gives an empty string, never null.
        /// </summary>
        private static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string pattern = @"\p{IsCombiningDiacriticalMarks}+";
            // FormD splits each accented letter into a base letter followed by combining marks,
            // and the pattern then removes runs of marks from the Unicode combining-diacritics
            // block.
            string normalizedString = text.Normalize(NormalizationForm.FormD);
            // đ and Đ are separate letters with no decomposed form, so normalisation leaves them
            // alone and they are mapped by hand; the rest of the result stays in FormD.
            string result = Regex.Replace(normalizedString, pattern, string.Empty)
                                .Replace('đ', 'd')
                                .Replace('Đ', 'D');
            return result;
        }

        // ================================================================
        //  CÁC HÀM HỖ TRỢ TÁI TẠO KHỐI CHỮ KÝ (STANDALONE VÀ ĐÍNH KÈM)
        // ================================================================

        public static bool IsDocumentAttachedToDecision(Word.Document doc)
        {
            // Only the first ten paragraphs are read, because the phrase is expected near the top
            // of an attached document; an empty or null document counts as not attached.
            if (doc == null || doc.Paragraphs.Count == 0) return false;
            int checkLimit = Math.Min(doc.Paragraphs.Count, 10);
            for (int i = 1; i <= checkLimit; i++)
            {
                // Paragraph text is upper-cased before the accents are stripped; this works
                // because ConvertToUnsigned maps both the lower-case and upper-case d-bar.
                string pText = (doc.Paragraphs[i].Range.Text ?? "").ToUpperInvariant();
                string unsignedText = ConvertToUnsigned(pText);
                if (unsignedText.Contains("BAN HANH KEM THEO QUYET DINH") ||
                    unsignedText.Contains("KEM THEO QUYET DINH") ||
                    unsignedText.Contains("BAN HANH KEM THEO QUY DINH") ||
                    unsignedText.Contains("KEM THEO NGHI QUYET"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keyword test on one piece of text, applied after trimming and accent stripping; callers
        /// pass either raw or already stripped text, since stripping twice gives the same result.
        /// </summary>
        public static bool IsSignatureOrRecipientBlock(string rawText)
        {
            string text = (rawText ?? "").Trim();
            if (text.Length == 0) return false;

            // Every test is a substring match anywhere in the text, so a long paragraph that
            // merely contains one of these phrases also returns true; callers limit paragraph
            // length or skip legal clauses before they rely on it.
            string upper = ConvertToUnsigned(text).ToUpperInvariant();

            // 1. Từ khóa Nơi nhận và lưu vết văn bản hành chính
            if (upper.Contains("NOI NHAN") || upper.Contains("LUU: VT") || upper.Contains("LUU VT") ||
                upper.Contains("LUU: TCHC") || upper.Contains("NHU TREN"))
            {
                return true;
            }

            // 2. Từ khóa "TM.", "KT.", "TL."
            if (upper.Contains("TM.") || upper.Contains("KT.") || upper.Contains("TL.") ||
                upper.Contains("TUQ.") || upper.Contains("T/M") || upper.Contains("K/T") || upper.Contains("T/L"))
            {
                return true;
            }

            // 3. Từ khóa Chức danh người ký chính thức viết hoa
            if (upper.Contains("CHU TICH") || upper.Contains("BI THU") || upper.Contains("GIAM DOC") ||
                upper.Contains("HIEU TRUONG") || upper.Contains("VIEN TRUONG") || upper.Contains("TRUONG BAN") ||
                upper.Contains("TRUONG PHONG") || upper.Contains("CHU NHIEM") || upper.Contains("CHI HUY TRUONG") ||
                upper.Contains("CHINH UY") || upper.Contains("CUC TRUONG") || upper.Contains("VU TRUONG") ||
                upper.Contains("THU TRUONG") || upper.Contains("TONG GIAM DOC") || upper.Contains("NGUOI KY") ||
                upper.Contains("DAI DIEN"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes the document's last table when that table holds either of the two default signer
        /// names and an earlier multi-column table already looks like a signature block. This
        /// removes a default block appended while a real one exists. It returns true only when a
        /// table was deleted.
        /// </summary>
        public static bool CleanDuplicatePlaceholderSignatures(Word.Document doc)
        {
            // At least two tables are needed, because the last table is compared with the ones
            // before it.
            if (doc == null || doc.Tables.Count < 2) return false;
            try
            {
                // Tables are indexed from 1 in document order, so this is the last table in the
                // document despite the variable name.
                Word.Table firstTable = doc.Tables[doc.Tables.Count];
                // The check is true when either the column count or the first row's cell count
                // shows at least two cells.
                if (firstTable.Columns.Count >= 2 || firstTable.Rows[1].Cells.Count >= 2)
                {
                    string firstRaw = firstTable.Range.Text;
                    string firstUnsigned = ConvertToUnsigned(firstRaw).ToUpperInvariant();

                    // These two names are the defaults that ConvertRawSignatureToTable and
                    // RebuildSignatureCleanly write when no signer name is known.
                    bool isPlaceholder = firstUnsigned.Contains("TRAN VAN B") || firstUnsigned.Contains("NGUYEN VAN A");

                    if (isPlaceholder)
                    {
                        // The scan starts one before the last table, so the table under test is
                        // never matched against itself.
                        for (int i = doc.Tables.Count - 1; i >= 1; i--)
                        {
                            Word.Table ct = doc.Tables[i];
                            if (ct.Columns.Count >= 2 || ct.Rows[1].Cells.Count >= 2)
                            {
                                string ctText = ct.Range.Text;
                                string ctUnsigned = ConvertToUnsigned(ctText).ToUpperInvariant();

                                // Tables that carry the national or party header are the
                                // document's heading tables and are excluded, even though they are
                                // two-column.
                                bool hasNationalHeader = ctUnsigned.Contains("CONG HOA XA HOI") || ctUnsigned.Contains("DANG CONG SAN");
                                if (!hasNationalHeader && IsSignatureOrRecipientBlock(ctUnsigned))
                                {
                                    // Only the last table is removed; the earlier matching table
                                    // is kept as the real block.
                                    firstTable.Delete();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Any COM error while reading tables is swallowed and reported as false.
            return false;
        }

        /// <summary>
        /// Decides whether the document already ends with a signing block. It tries the last table
        /// first, then the last twelve paragraphs outside tables, and returns false on any COM
        /// error.
        /// </summary>
        public static bool IsDocEndingWithSignatureBlock(Word.Document doc)
        {
            if (doc == null || doc.Paragraphs.Count == 0) return false;
            try
            {
                // Check last table
                if (doc.Tables.Count > 0)
                {
                    Word.Table lastTable = doc.Tables[doc.Tables.Count];
                    // The last table counts only if it starts after 35% of the content length; for
                    // a content end of 10000 the table must start beyond position 3500, which
                    // keeps heading tables near the top out.
                    if (lastTable.Range.Start > (doc.Content.End * 0.35))
                    {
                        string rawText = lastTable.Range.Text;
                        string upper = ConvertToUnsigned(rawText).ToUpperInvariant();
                        // Both a recipient or filing keyword and a signer title or
                        // signing-on-behalf prefix must be present in the same table.
                        if (upper.Contains("NOI NHAN") || upper.Contains("LUU: VT") || upper.Contains("LUU VT"))
                        {
                            if (upper.Contains("CHU TICH") || upper.Contains("GIAM DOC") || upper.Contains("BO TRUONG") ||
                                upper.Contains("CUC TRUONG") || upper.Contains("BI THU") || upper.Contains("TM.") ||
                                upper.Contains("KT.") || upper.Contains("TL.") || upper.Contains("CHINH UY") ||
                                upper.Contains("CHI HUY TRUONG") || upper.Contains("NGUOI KY"))
                            {
                                return true;
                            }
                        }
                    }
                }

                // Check last 12 paragraphs
                int total = doc.Paragraphs.Count;
                // For 20 paragraphs the loop visits 20 down to 9; for 5 paragraphs it visits all
                // of them, down to 1.
                int checkLimit = Math.Min(total, 12);
                for (int i = total; i >= total - checkLimit + 1; i--)
                {
                    var p = doc.Paragraphs[i];
                    // Paragraphs inside tables were already judged by the table check above.
                    if (p.Range.Tables.Count > 0) continue;

                    // Paragraph and cell end marks (\r and \a) are removed, so the exact-equality
                    // tests below compare only the visible text.
                    string text = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    string unsignedUpper = ConvertToUnsigned(text).ToUpperInvariant();

                    // Lines of 60 or more characters, and lines that read like article clauses or
                    // enforcement wording, are rejected before the keyword tests; titles must
                    // match the whole line exactly, not as substrings.
                    if (unsignedUpper.Length > 0 && unsignedUpper.Length < 60 && !unsignedUpper.StartsWith("DIEU ") &&
                        !unsignedUpper.Contains("CHIU TRACH NHIEM") && !unsignedUpper.Contains("THI HANH"))
                    {
                        if (unsignedUpper.StartsWith("NOI NHAN") || unsignedUpper.StartsWith("- LUU:") || unsignedUpper.StartsWith("LUU: VT") ||
                            unsignedUpper.StartsWith("TM.") || unsignedUpper.StartsWith("KT.") || unsignedUpper.StartsWith("TL.") || unsignedUpper.StartsWith("TUQ.") ||
                            unsignedUpper == "CHU TICH" || unsignedUpper == "GIAM DOC" || unsignedUpper == "BO TRUONG" || unsignedUpper == "CUC TRUONG" ||
                            unsignedUpper == "BI THU" || unsignedUpper == "PHO BI THU" || unsignedUpper == "PHO CHU TICH" || unsignedUpper == "PHO GIAM DOC" ||
                            unsignedUpper == "CHINH UY" || unsignedUpper == "CHI HUY TRUONG")
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the last multi-column table that has no national header and passes
        /// IsSignatureOrRecipientBlock, or null when none does. Unlike the other checks, COM errors
        /// here are not caught.
        /// </summary>
        public static Word.Table FindExistingSignatureTable(Word.Document doc)
        {
            if (doc == null || doc.Tables.Count == 0) return null;
            for (int i = doc.Tables.Count; i >= 1; i--)
            {
                Word.Table t = doc.Tables[i];
                if (t.Columns.Count >= 2 || t.Rows[1].Cells.Count >= 2)
                {
                    string rawText = t.Range.Text;
                    string unsignedText = ConvertToUnsigned(rawText).ToUpperInvariant();

                    // This adds the motto text to the two header markers that
                    // CleanDuplicatePlaceholderSignatures uses, so a header table is rejected here
                    // more often.
                    bool hasNationalHeader = unsignedText.Contains("CONG HOA XA HOI") || unsignedText.Contains("DANG CONG SAN") || unsignedText.Contains("DOC LAP - TU DO");
                    if (!hasNationalHeader && IsSignatureOrRecipientBlock(rawText))
                    {
                        return t;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a signing block written as loose paragraphs near the end, deletes it and writes
        /// its lines into a new two-column table. Recipient lines go left and signer lines go
        /// right. It returns false without changes when no block reaches the last few paragraphs.
        /// </summary>
        public static bool ConvertRawSignatureToTable(Word.Document doc, RulePackType rulePack)
        {
            // Documents with fewer than five paragraphs are too short to hold both a body and a
            // block.
            if (doc == null || doc.Paragraphs.Count < 5) return false;

            if (IsDocumentAttachedToDecision(doc)) return false;

            int total = doc.Paragraphs.Count;
            // The scan starts at the later of the middle paragraph and 25 from the end; for 100
            // paragraphs start is max(50, 75) = 75, and for 30 paragraphs it is max(15, 5) = 15.
            int start = Math.Max((int)(total * 0.5), total - 25);
            if (start < 1) start = 1;

            string leftHtml = "";
            string rightHtml = "";
            int firstSigIdx = 0;
            int lastSigIdx = 0;
            bool hasSignatureBlock = false;

            for (int i = start; i <= total; i++)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                // Paragraphs already inside a table are skipped without ending the block.
                if (p.Range.Tables.Count > 0) continue;

                string text = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                if (text.Length == 0) continue;
                // A line over 150 characters is body text: before the block starts it is passed
                // over, and after the block starts it ends the scan.
                if (text.Length > 150) { if (hasSignatureBlock) break; else continue; }

                string unsignedText = ConvertToUnsigned(text).ToUpperInvariant();
                // Article clauses and opening address lines can contain signer titles, so they are
                // excluded before the keyword test.
                bool isLegalHeader = unsignedText.StartsWith("DIEU ") || unsignedText.Contains("CHIU TRACH NHIEM") || unsignedText.Contains("THI HANH");
                bool isRecipientStart = unsignedText.StartsWith("KINH GUI") || Core.Common.RegexPatterns.DirectRecipient.IsMatch(text);
                bool isSigRecipient = !isLegalHeader && !isRecipientStart && IsSignatureOrRecipientBlock(unsignedText);

                // Once a block has started, lines beginning with - or + and lines with a tab or a
                // three-space run are taken as continuations even with no keyword.
                if (isSigRecipient || (hasSignatureBlock && (text.StartsWith("-") || text.StartsWith("+") || text.Contains("\t") || text.Contains("   "))))
                {
                    hasSignatureBlock = true;
                    if (firstSigIdx == 0) firstSigIdx = i;
                    lastSigIdx = i;

                    // Chia cột xem có bị lẫn Chức vụ hay không
                    bool split = false;
                    string[] cells = null;
                    // A tab or a wide space run means the line holds both a left and a right
                    // column typed side by side.
                    if (text.Contains("\t"))
                    {
                        cells = text.Split('\t');
                        split = true;
                    }
                    else if (text.Contains("   "))
                    {
                        // Repeated replacement turns every pair of spaces into a tab; "A    B"
                        // becomes "A\t\tB" and "A   B" becomes "A\t B". A single space is never
                        // treated as a separator.
                        string normalized = text;
                        while (normalized.Contains("  ")) normalized = normalized.Replace("  ", "\t");
                        cells = normalized.Split('\t');
                        split = true;
                    }

                    if (split && cells != null)
                    {
                        string lCell = "";
                        string rCell = "";
                        // The first non-empty piece goes left and the last non-empty piece goes
                        // right; for "A\tB\tC" left gets A, right gets C, and B is dropped.
                        foreach (var c in cells)
                        {
                            string trimmedC = c.Trim();
                            if (trimmedC.Length > 0)
                            {
                                if (string.IsNullOrEmpty(lCell)) lCell = trimmedC;
                                else rCell = trimmedC;
                            }
                        }

                        if (!string.IsNullOrEmpty(lCell))
                        {
                            if (leftHtml.Length > 0) leftHtml += "\r\n";
                            leftHtml += lCell;
                        }
                        if (!string.IsNullOrEmpty(rCell))
                        {
                            if (rightHtml.Length > 0) rightHtml += "\r\n";
                            rightHtml += rCell;
                        }
                    }
                    else
                    {
                        // Without a column split, recipient headings, list lines and filing lines
                        // go to the left column, and everything else goes to the right as signer
                        // text.
                        if (unsignedText.Contains("NOI NHAN") || text.StartsWith("-") || text.StartsWith("+") ||
                            unsignedText.Contains("LUU: VT") || unsignedText.Contains("LUU VT") || unsignedText.Contains("NHU TREN"))
                        {
                            if (leftHtml.Length > 0) leftHtml += "\r\n";
                            leftHtml += text;
                        }
                        else
                        {
                            if (rightHtml.Length > 0) rightHtml += "\r\n";
                            rightHtml += text;
                        }
                    }
                }
                else if (hasSignatureBlock)
                {
                    // The first line that is neither keyword nor continuation ends the block, so
                    // only one contiguous block is collected.
                    break;
                }
            }

            // The block must end within the last four paragraphs; with 40 paragraphs a block
            // ending at 37 is accepted and one ending at 36 is rejected.
            if (firstSigIdx == 0 || lastSigIdx == 0 || lastSigIdx < total - 3) return false;

            // The deleted range runs from the first to the last block paragraph and so also
            // removes any empty or table paragraphs skipped between them.
            Word.Range blockRange = doc.Range(doc.Paragraphs[firstSigIdx].Range.Start, doc.Paragraphs[lastSigIdx].Range.End);
            blockRange.Delete();

            // After the deletion, index firstSigIdx refers to the paragraph that now sits where
            // the block began.
            Word.Range insertRange = firstSigIdx <= doc.Paragraphs.Count ? doc.Paragraphs[firstSigIdx].Range : doc.Content;
            insertRange.Collapse(Word.WdCollapseDirection.wdCollapseStart);

            // Tables.Add replaces the collapsed range with a one-row, two-column table at that
            // spot.
            Word.Table tbl = doc.Tables.Add(insertRange, 1, 2);
            tbl.Borders.Enable = 0;

            // An empty side gets fixed default text, so both cells are never left blank.
            if (string.IsNullOrEmpty(leftHtml)) leftHtml = "Nơi nhận:\r\n- Như trên;\r\n- Lưu: VT.";
            tbl.Cell(1, 1).Range.Text = leftHtml;

            if (string.IsNullOrEmpty(rightHtml))
            {
                // The rule pack picks which default authority, title and signer name are written.
                rightHtml = rulePack == RulePackType.HaiQuan
                    ? "T/M BAN CHẤP HÀNH\r\nBÍ THƯ\r\n\r\n\r\n\r\nNguyễn Văn A"
                    : "TM. ỦY BAN NHÂN DÂN\r\nCHỦ TỊCH\r\n\r\n\r\n\r\nTrần Văn B";
            }
            tbl.Cell(1, 2).Range.Text = rightHtml;

            FormatExistingSignatureTable(tbl, rulePack);
            return true;
        }

        /// <summary>
        /// Applies the shared layout to a signature table, whether it was found in the document or
        /// just built here. The layout covers zero borders and padding, fixed column widths, fonts
        /// per cell and a four-line gap above the signer line. All failures are swallowed, so an
        /// error partway leaves the table only partly formatted.
        /// </summary>
        public static void FormatExistingSignatureTable(Word.Table tbl, RulePackType rulePack)
        {
            if (tbl == null) return;
            try
            {
                // Fixed autofit is set first, so the explicit widths set below are not resized by
                // Word to fit the content.
                tbl.Borders.Enable = 0;
                tbl.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitFixed);
                tbl.Rows.WrapAroundText = 0;
                tbl.Rows.LeftIndent = 0;
                tbl.Rows.Alignment = Word.WdRowAlignment.wdAlignRowLeft;
                tbl.Rows.AllowBreakAcrossPages = 0;
                tbl.Range.ParagraphFormat.KeepWithNext = -1; // Keep entire standalone table block together on same page

                tbl.LeftPadding = 0;
                tbl.RightPadding = 0;
                tbl.TopPadding = 0;
                tbl.BottomPadding = 0;

                // Borders are cleared at table, row, cell and paragraph level, because a border
                // set at any one level would still be drawn.
                for (int r = 1; r <= tbl.Rows.Count; r++)
                {
                    Word.Row row = tbl.Rows[r];
                    row.Borders.Enable = 0;
                    for (int c = 1; c <= row.Cells.Count; c++)
                    {
                        Word.Cell cell = row.Cells[c];
                        cell.Borders.Enable = 0;
                        cell.LeftPadding = 0;
                        cell.RightPadding = 0;

                        foreach (Word.Paragraph p in cell.Range.Paragraphs)
                        {
                            try
                            {
                                p.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                p.Borders[Word.WdBorderType.wdBorderTop].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                p.Borders[Word.WdBorderType.wdBorderLeft].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                p.Borders[Word.WdBorderType.wdBorderRight].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                            }
                            catch { }
                        }
                    }
                }

                bool isHaiQuan = (rulePack == RulePackType.HaiQuan);

                float pageWidth = 0;
                try
                {
                    // This is the usable text width, page width minus the side margins, in points.
                    pageWidth = (float)(tbl.Range.Document.PageSetup.PageWidth - tbl.Range.Document.PageSetup.LeftMargin - tbl.Range.Document.PageSetup.RightMargin);
                }
                catch { }

                // Widths outside the range between MmToPt(140) and MmToPt(200), including 0 when
                // PageSetup could not be read, fall back to MmToPt(165).
                if (pageWidth < UnitConverter.MmToPt(140) || pageWidth > UnitConverter.MmToPt(200))
                {
                    pageWidth = UnitConverter.MmToPt(165);
                }

                // The left column is always MmToPt(75). The right column takes the rest but never
                // less than MmToPt(85); with the fallback width it is MmToPt(165) minus
                // MmToPt(75).
                float leftW = UnitConverter.MmToPt(75);
                float rightW = pageWidth - leftW;
                if (rightW < UnitConverter.MmToPt(85)) rightW = UnitConverter.MmToPt(85);

                // The preferred width is set in points to the sum of both columns, so it matches
                // the column widths set next.
                tbl.PreferredWidthType = Word.WdPreferredWidthType.wdPreferredWidthPoints;
                tbl.PreferredWidth = leftW + rightW;
                tbl.Columns[1].Width = leftW;
                tbl.Columns[2].Width = rightW;

                // Cell widths are set row by row as well; rows with fewer than two cells are
                // skipped.
                for (int r = 1; r <= tbl.Rows.Count; r++)
                {
                    if (tbl.Rows[r].Cells.Count >= 2)
                    {
                        tbl.Rows[r].Cells[1].LeftPadding = 0;
                        tbl.Rows[r].Cells[1].RightPadding = 0;
                        tbl.Rows[r].Cells[2].LeftPadding = 0;
                        tbl.Rows[r].Cells[2].RightPadding = 0;
                        tbl.Rows[r].Cells[1].Width = leftW;
                        tbl.Rows[r].Cells[2].Width = rightW;
                    }
                }

                // Left cell: left-aligned, single-spaced, no indents or spacing, Times New Roman;
                // the per-paragraph loop below repeats this for each paragraph.
                Word.Cell cell1 = tbl.Cell(1, 1);
                cell1.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                cell1.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                cell1.Range.ParagraphFormat.SpaceBefore = 0;
                cell1.Range.ParagraphFormat.SpaceAfter = 0;
                cell1.Range.ParagraphFormat.FirstLineIndent = 0;
                cell1.Range.ParagraphFormat.LeftIndent = 0;
                cell1.Range.ParagraphFormat.RightIndent = 0;
                cell1.Range.Font.Name = "Times New Roman";

                // The paragraph count is read once before the loop; the loop only formats and
                // never adds or removes paragraphs.
                for (int p = 1, pCount = cell1.Range.Paragraphs.Count; p <= pCount; p++)
                {
                    Word.Paragraph para = cell1.Range.Paragraphs[p];
                    para.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                    para.Format.FirstLineIndent = 0;
                    para.Format.LeftIndent = 0;
                    para.Format.RightIndent = 0;
                    para.Format.SpaceBefore = 0;
                    para.Format.SpaceAfter = 0;
                    para.Range.Font.Name = "Times New Roman";

                    string pText = (para.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    string pUnsigned = ConvertToUnsigned(pText).ToUpperInvariant();

                    // The recipients heading is bold, at 14 pt underlined without italics for the
                    // HaiQuan pack, and at 12 pt italic for other packs.
                    if (pUnsigned.StartsWith("NOI NHAN"))
                    {
                        para.Range.Font.Size = isHaiQuan ? 14 : 12;
                        para.Range.Font.Bold = -1;
                        para.Range.Font.Italic = isHaiQuan ? 0 : -1;
                        para.Range.Font.Underline = isHaiQuan ? Word.WdUnderline.wdUnderlineSingle : Word.WdUnderline.wdUnderlineNone;
                    }
                    else if (pText.Length > 0)
                    {
                        // Other non-empty lines are plain, 12 pt for HaiQuan and 11 pt otherwise;
                        // empty lines keep their size.
                        para.Range.Font.Size = isHaiQuan ? 12 : 11;
                        para.Range.Font.Bold = 0;
                        para.Range.Font.Italic = 0;
                        para.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                    }
                }

                // Right cell: everything is centred, and the layout below is driven by where the
                // non-empty lines are.
                Word.Cell cell2 = tbl.Cell(1, 2);
                cell2.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                cell2.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                cell2.Range.ParagraphFormat.SpaceBefore = 0;
                cell2.Range.ParagraphFormat.SpaceAfter = 0;
                cell2.Range.ParagraphFormat.FirstLineIndent = 0;
                cell2.Range.ParagraphFormat.LeftIndent = 0;
                cell2.Range.ParagraphFormat.RightIndent = 0;
                cell2.Range.Font.Name = "Times New Roman";

                // Only the CongAn pack gets the rank-line check in the formatting loop.
                bool isMilitary = (rulePack == RulePackType.CongAn);

                // titleIdx is the last non-empty paragraph of the right cell; in a table from
                // RebuildSignatureCleanly that is the signer name line.
                int cTotal = cell2.Range.Paragraphs.Count;
                int titleIdx = -1;
                for (int r = cTotal; r >= 1; r--)
                {
                    string pt = (cell2.Range.Paragraphs[r].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    if (pt.Length > 0)
                    {
                        titleIdx = r;
                        break;
                    }
                }

                // authorityIdx is the nearest non-empty paragraph above titleIdx, so the
                // paragraphs strictly between them form the signing gap.
                int authorityIdx = -1;
                if (titleIdx > 1)
                {
                    for (int r = titleIdx - 1; r >= 1; r--)
                    {
                        string pt = (cell2.Range.Paragraphs[r].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (pt.Length > 0)
                        {
                            authorityIdx = r;
                            break;
                        }
                    }
                }

                // The gap is normalised only when both anchors exist. With authority at 2 and name
                // at 5 the gap is 2, and two empty paragraphs are added. With name at 10 the gap
                // is 7, and three are removed. Gaps of 4 or 5 are left unchanged.
                if (authorityIdx > 0 && titleIdx > authorityIdx)
                {
                    int playing = (titleIdx - 1) - authorityIdx;
                    if (playing < 4)
                    {
                        // Each insert adds an empty paragraph right after the anchor line, so text
                        // above the gap never moves.
                        for (int k = 0, removingTimes = 4 - playing; k < removingTimes; k++)
                        {
                            try
                            {
                                cell2.Range.Paragraphs[authorityIdx].Range.InsertParagraphAfter();
                            }
                            catch { }
                        }
                    }
                    else if (playing > 5)
                    {
                        // The paragraph just after the anchor is deleted each time, including its
                        // mark, so the gap shrinks by one per pass.
                        for (int k = 0, removingTimes = playing - 4; k < removingTimes; k++)
                        {
                            try
                            {
                                cell2.Range.Paragraphs[authorityIdx + 1].Range.Delete();
                            }
                            catch { }
                        }
                    }

                    // The paragraph count and the signer line index change after inserts or
                    // deletes, so both are found again before formatting.
                    cTotal = cell2.Range.Paragraphs.Count;
                    for (int r = cTotal; r >= 1; r--)
                    {
                        string pt = (cell2.Range.Paragraphs[r].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (pt.Length > 0)
                        {
                            titleIdx = r;
                            break;
                        }
                    }
                }

                // Tab stops and up to 30 leading spaces, tabs, no-break spaces and ideographic
                // spaces are removed, so centring is not offset by typed indentation.
                for (int p = 1; p <= cTotal; p++)
                {
                    Word.Paragraph para = cell2.Range.Paragraphs[p];
                    try
                    {
                        para.Format.TabStops.ClearAll();
                        // The count must stay above 1, so the paragraph mark itself is never
                        // deleted; safeGuard caps the loop at 30 deletions.
                        for (int safeGuard = 0; para.Range.Characters.Count > 1 && safeGuard++ < 30;)
                        {
                            string ch = para.Range.Characters[1].Text;
                            if (ch == " " || ch == "\t" || ch == "\u00A0" || ch == "\u3000")
                            {
                                para.Range.Characters[1].Delete();
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    catch { }

                    // Shared settings for every right-cell paragraph; the branches below then pick
                    // a size and weight, and the first branch that matches wins.
                    para.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    para.Format.FirstLineIndent = 0;
                    para.Format.LeftIndent = 0;
                    para.Format.RightIndent = 0;
                    para.Format.SpaceBefore = 0;
                    para.Format.SpaceAfter = 0;
                    para.Range.Font.Name = "Times New Roman";
                    para.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;

                    string pt = (para.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    string pu = ConvertToUnsigned(pt).ToUpperInvariant();

                    // The last non-empty line is bold 14 pt with 18 pt space before it, which sets
                    // it off below the empty gap lines.
                    if (p == titleIdx && (pt.Length > 1))
                    {
                        para.Range.Font.Size = 14;
                        para.Range.Font.Bold = -1;
                        para.Range.Font.Italic = 0;
                        para.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        para.Format.SpaceBefore = 18;
                        para.Format.SpaceAfter = 0;
                    }
                    else if (p > authorityIdx && p < titleIdx && authorityIdx > 0)
                    {
                        // Gap lines are plain 14 pt with 6 pt after, so each blank line has a
                        // fixed height for the handwritten signature.
                        para.Range.Font.Size = 14;
                        para.Range.Font.Bold = 0;
                        para.Range.Font.Italic = 0;
                        para.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        para.Format.SpaceBefore = 0;
                        para.Format.SpaceAfter = 6;
                        para.Format.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                    }
                    else if (isMilitary && Core.Common.RegexPatterns.MilitaryRank.IsMatch(pt))
                    {
                        // With the CongAn pack, a line matching the shared MilitaryRank pattern is
                        // bold.
                        para.Range.Font.Size = 14;
                        para.Range.Font.Bold = -1;
                        para.Range.Font.Italic = 0;
                        para.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    }
                    else if (pu.StartsWith("TM.") || pu.StartsWith("KT.") || pu.StartsWith("TL.") || pu.StartsWith("TUQ.") || pu.StartsWith("T/M") || pu.StartsWith("K/T"))
                    {
                        // Lines starting with a signing-on-behalf prefix are bold for every pack.
                        para.Range.Font.Size = 14;
                        para.Range.Font.Bold = -1;
                        para.Range.Font.Italic = 0;
                        para.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    }
                    else if (pt.Length > 0)
                    {
                        // Any other non-empty line, such as the title, is bold except under
                        // HaiQuan; empty lines outside the gap keep only the shared settings.
                        para.Range.Font.Size = 14;
                        para.Range.Font.Bold = isHaiQuan ? 0 : -1;
                        para.Range.Font.Italic = 0;
                        para.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    }
                }

                // Tables built in this class have one row, so this only affects multi-row tables
                // passed in by callers.
                if (tbl.Rows.Count >= 2)
                {
                    try
                    {
                        Word.Row lastRow = tbl.Rows[tbl.Rows.Count];
                        lastRow.HeightRule = Word.WdRowHeightRule.wdRowHeightAtLeast;
                        // The last row is at least MmToPt(38) tall, and its right cell gets
                        // MmToPt(30) of space before, so the signer name sits below the signing
                        // space.
                        lastRow.Height = UnitConverter.MmToPt(38);
                        if (lastRow.Cells.Count >= 2)
                        {
                            Word.Cell sigNameCell = lastRow.Cells[2];
                            sigNameCell.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                            sigNameCell.Range.Font.Name = "Times New Roman";
                            sigNameCell.Range.Font.Size = 14;
                            sigNameCell.Range.Font.Bold = -1;
                            sigNameCell.Range.ParagraphFormat.SpaceBefore = UnitConverter.MmToPt(30);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces or adds a signature table from SignatureData and returns the new table, or null
        /// when doc is null. The insertion point is chosen in this order: the old table's position,
        /// then targetInsertPos, then a new final paragraph. The new table is formatted by
        /// FormatExistingSignatureTable before it is returned.
        /// </summary>
        public static Word.Table RebuildSignatureCleanly(Word.Document doc, SignatureData data, RulePackType rulePack, Word.Table existingTable = null, int? targetInsertPos = null)
        {
            if (doc == null) return null;
            // With no data supplied, it is extracted from the document and the existing table
            // before that table is deleted below.
            if (data == null) data = ComponentDataExtractor.ExtractSignatureData(doc, existingTable, rulePack);

            int insertIndexStart = -1;
            if (existingTable != null)
            {
                try
                {
                    // The start position is read before Delete, because the table's range is no
                    // longer usable once it has been removed.
                    insertIndexStart = existingTable.Range.Start;
                    existingTable.Delete();
                }
                catch { }
            }

            Word.Range range;
            if (insertIndexStart >= 0)
            {
                // Positions are clamped to one before the content end; with Content.End = 500, a
                // requested position of 800 becomes 499.
                int safePos = Math.Min(insertIndexStart, Math.Max(0, doc.Content.End - 1));
                range = doc.Range(safePos, safePos);
            }
            else if (targetInsertPos != null)
            {
                int safePos = Math.Min(targetInsertPos.Value, Math.Max(0, doc.Content.End - 1));
                range = doc.Range(safePos, safePos);
            }
            else
            {
                // With no position given, an empty paragraph is appended and the collapsed end of
                // the content, inside that new paragraph, receives the table.
                Word.Range end = doc.Content;
                end.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                end.InsertParagraphAfter();
                range = doc.Content;
                range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }

            Word.Table tbl = doc.Tables.Add(range, 1, 2);
            tbl.Borders.Enable = 0;

            // The left cell always starts with the recipients heading; with no recipients it lists
            // the same two default lines that ConvertRawSignatureToTable uses.
            List<string> leftLines = new List<string>();
            leftLines.Add("Nơi nhận:");
            if (data.Recipients != null && data.Recipients.Count > 0)
            {
                leftLines.AddRange(data.Recipients);
            }
            else
            {
                leftLines.Add("- Như trên;");
                leftLines.Add("- Lưu: VT.");
            }
            tbl.Cell(1, 1).Range.Text = string.Join("\r\n", leftLines.ToArray());

            // Authority and title are added only when present, so the right cell can begin
            // directly with the empty lines.
            List<string> rightLines = new List<string>();
            if (!string.IsNullOrEmpty(data.Authority)) rightLines.Add(data.Authority);
            if (!string.IsNullOrEmpty(data.Title)) rightLines.Add(data.Title);
            // Four empty lines make a gap that FormatExistingSignatureTable leaves as it is,
            // provided there is a non-empty line above them.
            rightLines.Add(""); rightLines.Add(""); rightLines.Add(""); rightLines.Add("");

            // A missing signer name falls back to the per-pack default, the same one
            // ConvertRawSignatureToTable writes.
            string signerName = !string.IsNullOrEmpty(data.SignerName) ? data.SignerName : (rulePack == RulePackType.HaiQuan ? "Nguyễn Văn A" : "Trần Văn B");
            // For CongAn the rank is put in front of the name, joined by one space after trimming
            // both, unless the name already contains the rank text regardless of case.
            if (rulePack == RulePackType.CongAn && !string.IsNullOrEmpty(data.MilitaryRank))
            {
                if (!signerName.ToLowerInvariant().Contains(data.MilitaryRank.ToLowerInvariant()))
                {
                    signerName = data.MilitaryRank.Trim() + " " + signerName.Trim();
                }
            }
            rightLines.Add(signerName);

            tbl.Cell(1, 2).Range.Text = string.Join("\r\n", rightLines.ToArray());

            FormatExistingSignatureTable(tbl, rulePack);
            return tbl;
        }

        /// <summary>
        /// Adds a closing block to a document: attached documents get only an end marker, and all
        /// others get a rebuilt signature table at the end.
        /// </summary>
        public static void AutoInsertMissingSignature(Word.Document doc, RulePackType rulePack)
        {
            if (doc == null) return;

            if (IsDocumentAttachedToDecision(doc))
            {
                // Both variables refer to the same Range, so collapsing one collapses the other,
                // and the marker is added at the end of the document on a new line, unless the
                // document already ends with "./." or "/.".
                Word.Range end = doc.Content;
                Word.Range docEnd = end;
                object collapseEnd = Word.WdCollapseDirection.wdCollapseEnd;
                docEnd.Collapse(ref collapseEnd);
                if (!(end.Paragraphs.Last.Range.Text ?? "").Trim().EndsWith("/."))
                    end.InsertAfter("\r\n./.");
                return;
            }

            // No data and no existing table are passed, so the data is extracted from the document
            // and the table is appended after the last paragraph.
            RebuildSignatureCleanly(doc, null, rulePack);
        }
    }
}
