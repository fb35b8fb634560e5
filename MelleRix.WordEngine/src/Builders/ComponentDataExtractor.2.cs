/*
 * Rebuilds structured header, signature and title/abstract data from a Word document that already
 * has its layout. Each extractor reads a given table cell by cell through CellsByRow. When no
 * table is given, it scans a bounded window of paragraphs instead. Both paths classify each line
 * with HeaderRebuilder, SignatureRebuilder and RegexPatterns tests, using an accent-stripped,
 * upper-cased copy made by ConvertToUnsigned. Whatever is still missing is filled with placeholder
 * text chosen by the rule pack. The methods share no state and can be called in any order; each
 * builds a new data object and returns it untouched when doc is null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Word = Microsoft.Office.Interop.Word;
using MelleRix.Core.Models;
using MelleRix.Core.Enums;
using MelleRix.Core.Common;
using MelleRix.Core.Rules;

namespace MelleRix.WordEngine.Builders
{
    /// <summary>
    /// Utilities to extract structured component data from existing Word AST (AST reverse-mapping).
    /// </summary>
    public static class ComponentDataExtractor
    {
        /// <summary>
        /// Produces the accent-free copy used for every keyword test. FormD splits each accented
        /// letter into a base letter plus combining marks, and the regex removes the marks. đ and Đ
        /// are mapped by hand because they have no decomposition. For example, "Kính gửi" becomes
        /// "Kinh gui"; callers then upper-case it, so "KINH GUI" matches whatever accents or case
        /// the document uses. Null or empty input returns "".
        /// </summary>
        private static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string strFormD = "\\p{IsCombiningDiacriticalMarks}+";
            string normalized = text.Normalize(System.Text.NormalizationForm.FormD);
            string clean = Regex.Replace(normalized, strFormD, string.Empty)
                                .Replace('đ', 'd')
                                .Replace('Đ', 'D');
            return clean;
        }

        /// <summary>
        /// The table's cells grouped by row, read through Range.Cells: Word refuses Rows[i] in a
        /// table with vertically merged cells, and a merged cell stands once, in its first row.
        /// </summary>
        private static List<List<Word.Cell>> CellsByRow(Word.Table table)
        {
            // The SortedDictionary keeps rows in ascending RowIndex order whatever order
            // Range.Cells yields them, while cells inside a row keep their enumeration order. A
            // table with no cells gives an empty list, so callers' loops simply do nothing.
            var rows = new SortedDictionary<int, List<Word.Cell>>();
            foreach (Word.Cell cell in table.Range.Cells)
            {
                if (!rows.ContainsKey(cell.RowIndex)) rows[cell.RowIndex] = new List<Word.Cell>();
                rows[cell.RowIndex].Add(cell);
            }
            return new List<List<Word.Cell>>(rows.Values);
        }

        /// <summary>
        /// Collects agency lines, the first document number, the first date and the dispatch
        /// subject, from the header table or, when existingTable is null, from the opening
        /// paragraphs. It then splits the agency lines into superior and issuing agency, fills
        /// rule-pack placeholders when none were found, and passes the raw number and date through
        /// the HeaderRebuilder normalizers.
        /// </summary>
        public static HeaderData ExtractHeaderData(Word.Document doc, Word.Table existingTable, RulePackType rulePack)
        {
            HeaderData data = new HeaderData();
            if (doc == null) return data;

            // These locals live outside the try below, so whatever the table scan gathered before
            // a Word exception is still used by the assembly steps at the end.
            List<string> agencyLines = new List<string>();
            string rawDocNumber = string.Empty;
            string rawDateText = string.Empty;

            // 1) Level 1: Read from existing table AST if found
            if (existingTable != null)
            {
                // Any exception while reading the table ends the table pass silently. The
                // paragraph fallback sits inside the same try, so it is skipped too in that case.
                try
                {
                    int colCount = existingTable.Columns.Count;

                    foreach (List<Word.Cell> rowCells in CellsByRow(existingTable))
                    {
                        foreach (Word.Cell cell in rowCells)
                        {
                            // ColumnIndex is 1-based. Column 1 is the only column whose lines can
                            // become agency text or continue a subject without a subject marker.
                            int c = cell.ColumnIndex;
                            string cellText = (cell.Range.Text ?? "").Replace("\u0007", "").Trim();
                            if (string.IsNullOrEmpty(cellText)) continue;

                            string[] lines = cellText.Split(new[] { '\r', '\n', '\u000B' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string l in lines)
                            {
                                string txt = l.Trim();
                                if (string.IsNullOrEmpty(txt)) continue;

                                // The tests below run in a fixed order and the first match wins:
                                // motto or organisation title, asterisk, separator, number, date,
                                // recipient, subject, then agency. Reordering them changes which
                                // bucket an ambiguous line falls into.
                                string unsigned = ConvertToUnsigned(txt).ToUpperInvariant();

                                // Skip national motto
                                if (unsigned.Contains("CONG HOA XA HOI") || unsigned.Contains("DOC LAP - TU DO") || HeaderRebuilder.ContainsOrganizationTitle(unsigned))
                                {
                                    continue;
                                }

                                // Detect asterisk
                                if (HeaderRebuilder.IsAsteriskLine(txt))
                                {
                                    data.HasAsterisk = true;
                                    continue;
                                }
                                if (HeaderRebuilder.IsSeparatorLine(txt))
                                {
                                    continue;
                                }

                                // Check doc number & date
                                if (HeaderRebuilder.IsDocNumberLine(txt) || RegexPatterns.DocumentNumberGeneral.IsMatch(txt))
                                {
                                    // Only the first number line is kept. Later matches are still
                                    // consumed by continue, so they never become agency or subject
                                    // text.
                                    if (string.IsNullOrEmpty(rawDocNumber)) rawDocNumber = txt;
                                    continue;
                                }
                                if (HeaderRebuilder.IsHeaderDateText(unsigned))
                                {
                                    if (string.IsNullOrEmpty(rawDateText)) rawDateText = txt;
                                    continue;
                                }

                                // Check dispatch subject
                                if (unsigned.StartsWith("KINH GUI") || unsigned.StartsWith("KINH TRINH") || RegexPatterns.DirectRecipient.IsMatch(txt))
                                {
                                    // Recipient lines are dropped here, before the subject test,
                                    // so a "KINH GUI" line is never appended to the subject.
                                    continue;
                                }
                                // Once a subject has started, every later line in column 1 is
                                // treated as its continuation and joined with a space, even
                                // without a marker. Lines in other columns still need a subject
                                // marker.
                                if (RegexPatterns.DispatchSubject.IsMatch(txt) || unsigned.StartsWith("V/V ") || unsigned.StartsWith("V/V:") || unsigned.StartsWith("V/V.") 
                                    || (!string.IsNullOrEmpty(data.DispatchSubject) && c == 1))
                                {
                                    if (string.IsNullOrEmpty(data.DispatchSubject))
                                        data.DispatchSubject = txt;
                                    else
                                        data.DispatchSubject += " " + txt;
                                    continue;
                                }

                                // If in the table and C=1, it is an agency text unless overridden
                                if (c == 1 && string.IsNullOrEmpty(data.DispatchSubject))
                                {
                                    // Agency lines are taken only from column 1 and only until a
                                    // subject appears. Exact duplicates are ignored, so a repeated
                                    // line does not change the count that drives the agency split.
                                    if (!agencyLines.Contains(txt)) agencyLines.Add(txt);
                                }
                            }
                        }
                    }

                    // Missing doc number or date in table? Search paragraphs below the table
                    if (string.IsNullOrEmpty(rawDocNumber) || string.IsNullOrEmpty(rawDateText))
                    {
                        // The fallback looks at most at the first 15 paragraphs of the document.
                        // It skips any paragraph that starts before the table ends or lies in a
                        // table, and stops at the document title or the header/body boundary. Each
                        // missing value takes the first paragraph that matches it.
                        int tableEnd = existingTable.Range.End;
                        for (int p = 1; p <= Math.Min(doc.Paragraphs.Count, 15); p++)
                        {
                            Word.Paragraph para = doc.Paragraphs[p];
                            if (para.Range.Start < tableEnd || para.Range.Tables.Count > 0) continue;
                            string txt = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
                            if (string.IsNullOrEmpty(txt)) continue;

                            if (HeaderRebuilder.IsDocumentTitle(txt) || HeaderRebuilder.IsHeaderBodyBoundary(txt)) break;

                            string unsigned = ConvertToUnsigned(txt).ToUpperInvariant();

                            if (string.IsNullOrEmpty(rawDocNumber) && (HeaderRebuilder.IsDocNumberLine(txt) || RegexPatterns.DocumentNumberGeneral.IsMatch(txt)))
                            {
                                rawDocNumber = txt;
                                continue;
                            }
                            if (string.IsNullOrEmpty(rawDateText) && HeaderRebuilder.IsHeaderDateText(unsigned))
                            {
                                rawDateText = txt;
                            }
                        }
                    }

                }
                catch { /* Let fallback decide */ }
            }
            else
            {
                // 2) Level 2: Raw scanning of first 12 paragraphs if no table detected
                int degradedLimit = Math.Min(doc.Paragraphs.Count, 12);
                // degradedLimit starts at 12 and grows by one for each paragraph that sits in a
                // table, capped at rawLimit (80), so table paragraphs do not use up the window.
                // The loop condition is re-read every pass, so the growth takes effect. With
                // paragraphs 1–5 inside a table and 100 paragraphs in all, the scan reaches
                // paragraph 17.
                int rawLimit = Math.Min(doc.Paragraphs.Count, 80);
                for (int i = 1; i <= degradedLimit; i++)
                {
                    Word.Paragraph para = doc.Paragraphs[i];
                    if (para.Range.Tables.Count > 0)
                    {
                        if (degradedLimit < rawLimit) degradedLimit++;
                        continue;
                    }

                    string rawText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "");
                    string text = rawText.Trim();
                    if (string.IsNullOrEmpty(text)) continue;

                    string unsigned = ConvertToUnsigned(text).ToUpperInvariant();

                    // Stop if document title is reached
                    if (HeaderRebuilder.IsDocumentTitle(text) || HeaderRebuilder.IsHeaderBodyBoundary(text)) break;

                    // Decompose raw lines if multiple entities are on the same paragraph line
                    string[] segments;
                    // When TrySplitRawHeaderLine finds two entities on one paragraph, both halves
                    // go through the same classification. Otherwise whitespace runs are collapsed
                    // to single spaces, so keyword and regex tests see normalised spacing.
                    if (HeaderRebuilder.TrySplitRawHeaderLine(text, out string seg1, out string seg2))
                    {
                        segments = new[] { seg1, seg2 };
                    }
                    else
                    {
                        segments = new[] { Regex.Replace(text, @"\s+", " ") };
                    }

                    foreach (string seg in segments)
                    {
                        string txt = seg.Trim();
                        if (string.IsNullOrEmpty(txt)) continue;

                        // Unlike the table pass, motto detection here uses IsNationalOrMottoText.
                        // It also drops a segment that is only "VIET NAM", with optional space and
                        // trailing period.
                        string unsignedSeg = ConvertToUnsigned(txt).ToUpperInvariant();

                        // Skip national motto
                        if (HeaderRebuilder.IsNationalOrMottoText(unsignedSeg) || Regex.IsMatch(unsignedSeg, @"^VIET\s*NAM\.?$"))
                        {
                            continue;
                        }

                        // Detect asterisk
                        if (HeaderRebuilder.IsAsteriskLine(txt))
                        {
                            data.HasAsterisk = true;
                            continue;
                        }
                        if (HeaderRebuilder.IsSeparatorLine(txt))
                        {
                            continue;
                        }

                        // Check doc number & date
                        if (HeaderRebuilder.IsDocNumberLine(txt) || RegexPatterns.DocumentNumberGeneral.IsMatch(txt))
                        {
                            // As in the table pass, only the first number and the first date are
                            // kept; later matches are consumed and discarded.
                            if (string.IsNullOrEmpty(rawDocNumber)) rawDocNumber = txt;
                            continue;
                        }
                        if (HeaderRebuilder.IsHeaderDateText(unsignedSeg))
                        {
                            if (string.IsNullOrEmpty(rawDateText)) rawDateText = txt;
                            continue;
                        }

                        // Check dispatch subject
                        if (unsignedSeg.StartsWith("KINH GUI") || unsignedSeg.StartsWith("KINH TRINH") || RegexPatterns.DirectRecipient.IsMatch(txt))
                        {
                            continue;
                        }

                        // Is Subject
                        if (RegexPatterns.DispatchSubject.IsMatch(txt) || unsignedSeg.StartsWith("V/V ") || unsignedSeg.StartsWith("V/V:") || unsignedSeg.StartsWith("V/V.")
                            || !string.IsNullOrEmpty(data.DispatchSubject))
                        {
                            // On this path, once a subject exists, every later segment is appended
                            // to it whatever its content. This also ends agency collection for the
                            // rest of the scan.
                            if (string.IsNullOrEmpty(data.DispatchSubject))
                                data.DispatchSubject = txt;
                            else
                                data.DispatchSubject += " " + txt;
                            continue;
                        }

                        // Agency lines detection
                        if (string.IsNullOrEmpty(data.DispatchSubject))
                        {
                            // A segment becomes an agency line if it matches one of the four
                            // agency patterns, or unconditionally while fewer than two lines are
                            // collected. The first two segments that reach this point are
                            // therefore always taken.
                            if (RegexPatterns.PartyAgency.IsMatch(txt) || RegexPatterns.YouthUnionAgency.IsMatch(txt) || 
                                RegexPatterns.MilitaryAgency.IsMatch(txt) || RegexPatterns.AdminAgency.IsMatch(txt) || 
                                agencyLines.Count < 2)
                            {
                                if (!agencyLines.Contains(txt)) agencyLines.Add(txt);
                            }
                        }
                    }
                }
            }

            // Assemble Header Agency Split
            if (agencyLines.Count == 1)
            {
                // A single line is the issuing agency, with no superior. HasExtractedAgency marks
                // that the agency values came from the document rather than from the placeholder
                // fallback below.
                data.IssuingAgency = agencyLines[0].Trim();
                data.SuperiorAgency = "";
                data.HasExtractedAgency = true;
            }
            else if (agencyLines.Count == 2)
            {
                // With two lines, IsSingleAgencySplitInTwo decides whether they are one name
                // broken over two lines. If so, they are rejoined with CRLF as the issuing agency;
                // otherwise the first is the superior and the second the issuing agency.
                if (HeaderRebuilder.IsSingleAgencySplitInTwo(agencyLines[0], agencyLines[1]))
                {
                    data.SuperiorAgency = "";
                    data.IssuingAgency = agencyLines[0].Trim() + "\r\n" + agencyLines[1].Trim();
                }
                else
                {
                    data.SuperiorAgency = agencyLines[0].Trim();
                    data.IssuingAgency = agencyLines[1].Trim();
                }
                data.HasExtractedAgency = true;
            }
            else if (agencyLines.Count == 3)
            {
                if (HeaderRebuilder.IsSingleAgencySplitInTwo(agencyLines[0], agencyLines[1]))
                {
                    data.SuperiorAgency = agencyLines[0].Trim() + "\r\n" + agencyLines[1].Trim();
                    data.IssuingAgency = agencyLines[2].Trim();
                }
                else if (HeaderRebuilder.IsSingleAgencySplitInTwo(agencyLines[1], agencyLines[2]))
                {
                    data.SuperiorAgency = agencyLines[0].Trim();
                    data.IssuingAgency = agencyLines[1].Trim() + "\r\n" + agencyLines[2].Trim();
                }
                else
                {
                    data.SuperiorAgency = agencyLines[0].Trim() + "\r\n" + agencyLines[1].Trim();
                    data.IssuingAgency = agencyLines[2].Trim();
                }
                data.HasExtractedAgency = true;
            }
            else if (agencyLines.Count >= 4)
            {
                // With four or more lines, only the last two are tested as a split name. For lines
                // A, B, C, D, a split gives issuing "C\r\nD" and superior "A\r\nB". Otherwise
                // issuing is D and superior is A, B and C joined by CRLF.
                if (HeaderRebuilder.IsSingleAgencySplitInTwo(agencyLines[agencyLines.Count - 2], agencyLines[agencyLines.Count - 1]))
                {
                    data.IssuingAgency = agencyLines[agencyLines.Count - 2].Trim() + "\r\n" + agencyLines[agencyLines.Count - 1].Trim();
                    data.SuperiorAgency = string.Join("\r\n", agencyLines.GetRange(0, agencyLines.Count - 2).ToArray()).Trim();
                }
                else
                {
                    data.IssuingAgency = agencyLines[agencyLines.Count - 1].Trim();
                    data.SuperiorAgency = string.Join("\r\n", agencyLines.GetRange(0, agencyLines.Count - 1).ToArray()).Trim();
                }
                data.HasExtractedAgency = true;
            }

            // Default labels fallback
            if (string.IsNullOrEmpty(data.IssuingAgency))
            {
                // Reached only when no agency line was collected, since any collected line is
                // non-empty and sets IssuingAgency. Placeholders depend on the rule pack, and
                // HasExtractedAgency stays false. The HD05_VPTW and youth-union packs also force
                // HasAsterisk.
                if (rulePack == RulePackType.HD05_VPTW)
                {
                    data.SuperiorAgency = "TỈNH ỦY...";
                    data.IssuingAgency = "ĐẢNG ỦY...";
                    data.HasAsterisk = true;
                }
                else if (RulePackTraits.IsYouthUnion(rulePack))
                {
                    data.SuperiorAgency = "TỈNH ĐOÀN...";
                    data.IssuingAgency = "BCH ĐOÀN...";
                    data.HasAsterisk = true;
                }
                else if (rulePack == RulePackType.TT68_2023_BQP)
                {
                    data.SuperiorAgency = "BỘ QUỐC PHÒNG";
                    data.IssuingAgency = "BỘ CHỈ HUY QUÂN SỰ...";
                }
                else
                {
                    data.SuperiorAgency = "ỦY BAN NHÂN DÂN TỈNH...";
                    data.IssuingAgency = "SỞ...";
                }
            }

            // Both normalizers run even when nothing was found; in that case they receive an empty
            // string.
            data.DocNumber = HeaderRebuilder.NormalizeDocNumber(rawDocNumber, rulePack);
            data.DateText = HeaderRebuilder.NormalizeDocDate(rawDateText);

            return data;
        }

        /// <summary>
        /// AST Reverse-mapping of Signature specification.
        /// </summary>
        public static SignatureData ExtractSignatureData(Word.Document doc, Word.Table existingTable, RulePackType rulePack)
        {
            // Collects recipient lines and signature-block lines, from the given table or, without
            // one, from the last paragraphs of the document. Recipient lines are then normalised
            // to "- " bullets. Signature lines are sorted into Authority, MilitaryRank, Title and
            // SignerName, with rule-pack placeholders for anything still missing.
            SignatureData data = new SignatureData();
            if (doc == null) return data;

            List<string> recipientsList = new List<string>();
            List<string> bodyLines = new List<string>();

            // 1) Level 1: Parse existing table AST
            if (existingTable != null)
            {
                try
                {
                    // Each row is read only through its first and last cell; middle cells of rows
                    // with three or more cells are ignored. In a row with two or more cells, the
                    // left cell feeds recipients and the right cell mostly feeds the signature
                    // block.
                    foreach (List<Word.Cell> rowCells in CellsByRow(existingTable))
                    {
                        int cCount = rowCells.Count;

                        if (cCount >= 1)
                        {
                            // Left Cell: Recipients or Authority Signature
                            string leftText = (rowCells[0].Range.Text ?? "").Replace("\u0007", "").Trim();
                            string[] lines = leftText.Split(new[] { '\r', '\n', '\u000B' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string l in lines)
                            {
                                string txt = l.Trim();
                                if (string.IsNullOrEmpty(txt)) continue;

                                // In a one-cell row, a line goes to the signature block when it
                                // starts with TM. or KT., contains CHU TICH or GIAM DOC, or is
                                // simply not bullet, filing or NOI NHAN text. So in such rows most
                                // plain lines count as signature text. In wider rows every
                                // left-cell line is a recipient.
                                string unsigned = ConvertToUnsigned(txt).ToUpperInvariant();

                                // Signature block on left? (Only for single-cell / legacy tables)
                                if (cCount == 1 && (unsigned.StartsWith("TM.") || unsigned.StartsWith("KT.") || unsigned.StartsWith("CHU TICH") ||
                                    unsigned.Contains("CHU TICH") || unsigned.Contains("GIAM DOC") || (!txt.StartsWith("-") && !txt.StartsWith("+") && !SignatureRebuilder.IsFilingLine(txt) && !unsigned.Contains("NOI NHAN"))))
                                {
                                    bodyLines.Add(txt);
                                }
                                else
                                {
                                    // Recipients are de-duplicated by exact text; signature lines
                                    // are not.
                                    if (!recipientsList.Contains(txt)) recipientsList.Add(txt);
                                }
                            }
                        }

                        if (cCount >= 2)
                        {
                            // Right Cell: Must be Signature Block or Preword block
                            string rightText = (rowCells[cCount - 1].Range.Text ?? "").Replace("\u0007", "").Trim();
                            string[] lines = rightText.Split(new[] { '\r', '\n', '\u000B' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string l in lines)
                            {
                                string txt = l.Trim();
                                if (string.IsNullOrEmpty(txt)) continue;
                                string unsigned = ConvertToUnsigned(txt).ToUpperInvariant();

                                // Right-cell lines that look like recipient or archive entries are
                                // moved to recipients: a bullet start, NOI NHAN, a filing line,
                                // LUU:, NHU TREN or NHU THANH PHAN. Everything else stays in the
                                // signature lines, in order.
                                if (txt.StartsWith("-") || txt.StartsWith("+") || unsigned.StartsWith("NOI NHAN") || SignatureRebuilder.IsFilingLine(txt) ||
                                    unsigned.Contains("LUU:") || unsigned.Contains("NHU TREN") || unsigned.Contains("NHU THANH PHAN"))
                                {
                                    // It is actually a recipient or archive line
                                    if (!recipientsList.Contains(txt)) recipientsList.Add(txt);
                                }
                                else
                                {
                                    bodyLines.Add(txt);
                                }
                            }
                        }
                    }

                    // Fallback: detect missing signature block if no signer-like line was found
                    bool hasStrongSignatureAnchor = false;
                    // The flag turns true on the first signature line that carries none of the
                    // authority prefixes or position keywords and is 4–40 characters long, a line
                    // shaped like a signer's name. Without such a line, the two searches below
                    // look for the signature elsewhere.
                    foreach(string bl in bodyLines)
                    {
                        string unsBl = ConvertToUnsigned(bl).ToUpperInvariant();
                        if (!unsBl.StartsWith("TM.") && !unsBl.StartsWith("KT.") && !unsBl.StartsWith("TL.") && !unsBl.StartsWith("TUQ.") && 
                            !unsBl.Contains("CHU TICH") && !unsBl.Contains("BI THU") && !unsBl.Contains("GIAM DOC") && 
                            bl.Length >= 4 && bl.Length <= 40)
                        {
                            hasStrongSignatureAnchor = true; break;
                        }
                    }
                    if (!hasStrongSignatureAnchor)
                    {
                        // 1. Search for any other single-cell table located immediately below the recipient table
                        try
                        {
                            // Takes the first other table that starts within 150 characters after
                            // this table's end and that IsLikelySignatureTable accepts. The last
                            // cell of each of its rows is added as a signature line, and the break
                            // stops after that one table. A failure here is swallowed so that the
                            // paragraph search still runs.
                            int recTableEnd = existingTable.Range.End;
                            for (int tIdx = 1; tIdx <= doc.Tables.Count; tIdx++)
                            {
                                Word.Table subTable = doc.Tables[tIdx];
                                if (subTable.Range.Start != existingTable.Range.Start && subTable.Range.Start >= recTableEnd && 
                                    subTable.Range.Start <= recTableEnd + 150 && SignatureRebuilder.IsLikelySignatureTable(doc, subTable))
                                {
                                    foreach (List<Word.Cell> rowCells in CellsByRow(subTable))
                                    {
                                        int cCount = rowCells.Count;
                                        if (cCount >= 1)
                                        {
                                            string t = (rowCells[cCount - 1].Range.Text ?? "").Replace("\u0007", "").Trim();
                                            if (t.Length > 0 && !bodyLines.Contains(t)) bodyLines.Add(t);
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        catch { }

                        // 2. Fallback: search for any signature paragraphs immediately following the table (up to 6 paragraphs)
                        try
                        {
                            int recTableEnd = existingTable.Range.End;
                            int totalParas = doc.Paragraphs.Count;
                            // The window is the document's last seven paragraphs; with 20
                            // paragraphs that is 14 to 20. A paragraph is used only if it starts
                            // at or after the table end and is outside tables. It must also be
                            // 4–40 characters, contain no colon, not start with "-", and not
                            // already be collected.
                            for (int pIdx = Math.Max(1, totalParas - 6); pIdx <= totalParas; pIdx++)
                            {
                                Word.Paragraph para = doc.Paragraphs[pIdx];
                                if (para.Range.Start >= recTableEnd && para.Range.Tables.Count == 0)
                                {
                                    string txt = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
                                    if (txt.Length >= 4 && txt.Length <= 40 && !txt.Contains(":") && !txt.StartsWith("-") && !bodyLines.Contains(txt))
                                    {
                                        bodyLines.Add(txt);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            else
            {
                // 2) Level 2: Raw scanning last non-empty paragraph signature area (at most last 12 paragraphs)
                int end = SignatureRebuilder.LastContentParagraphIndex(doc);
                // Without a table, the window runs from 12 paragraphs before the last content
                // paragraph through that paragraph, at most 13 paragraphs. Lines are used only
                // from the first one that HasStrongSignatureAnchor accepts. After that,
                // areaStarted stays true and every line is used until an over-long or body-like
                // line ends the area.
                int start = Math.Max(1, end - 12);
                bool areaStarted = false;

                for (int i = start; i <= end; i++)
                {
                    Word.Paragraph para = doc.Paragraphs[i];
                    if (para.Range.Tables.Count > 0) continue;

                    string rawText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "");
                    string text = rawText.Trim();
                    if (string.IsNullOrEmpty(text)) continue;
                    // Paragraphs over 120 characters are skipped while the area has not begun, and
                    // end it once it has.
                    if (text.Length > 120)
                    {
                        if (areaStarted) break;
                        continue;
                    }

                    string unsigned = ConvertToUnsigned(text).ToUpperInvariant();

                    // Stop if body text is reached
                    bool isLongBody = unsigned.StartsWith("DIEU ") || unsigned.Contains("CHIU TRACH NHIEM") || unsigned.Contains("THI HANH");
                    // The same skip-or-stop rule applies to lines that start with DIEU or contain
                    // CHIU TRACH NHIEM or THI HANH.
                    if (isLongBody)
                    {
                        if (areaStarted) break;
                        continue;
                    }

                    bool isAnchor = SignatureRebuilder.HasStrongSignatureAnchor(rawText);
                    if (isAnchor || areaStarted)
                    {
                        areaStarted = true;

                        // Decompose line: Splits on single tab or multi-space (indicating 2-column columns on the same paragraph)
                        bool hasTabs = rawText.StartsWith("\t") || rawText.StartsWith("   ") || para.Format.Alignment == Word.WdParagraphAlignment.wdAlignParagraphRight;
                        string leftVal = "";
                        string rightVal = "";

                        string raw = text.Trim();
                        // A tab run or two or more spaces is treated as the gap between a left
                        // recipient column and a right signature column typed on one paragraph.
                        // With two or more parts, the first is the left value and the last the
                        // right value; any middle parts are dropped.
                        string[] parts = Regex.Split(raw, @"\t+|\s{2,}");
                        List<string> filteredParts = new List<string>();
                        foreach (string p in parts)
                        {
                            if (!string.IsNullOrEmpty(p) && !string.IsNullOrEmpty(p.Trim())) filteredParts.Add(p.Trim());
                        }

                        if (filteredParts.Count >= 2)
                        {
                            // Glue bullet characters to next word: "-" + "Như trên;" -> "- Như trên;"
                            if (filteredParts[0] == "-" || filteredParts[0] == "+" || filteredParts[0] == "*" || filteredParts[0] == "–" || filteredParts[0] == "—")
                            {
                                filteredParts[1] = filteredParts[0] + " " + filteredParts[1];
                                filteredParts.RemoveAt(0);
                            }
                        }
                        string[] cells = filteredParts.ToArray();
                        if (cells.Length >= 2)
                        {
                            leftVal = cells[0];
                            rightVal = cells[cells.Length - 1];
                        }
                        else if (cells.Length == 1)
                        {
                            // A single part is classified in steps. Recipient markers go left, and
                            // authority prefixes, position keywords or hasTabs go right. Otherwise
                            // a line of at most five words that does not start with "-" is taken
                            // as signature text, as a three-word personal name would be. Longer
                            // lines are taken as recipients.
                            string single = cells[0];
                            string unsignedSingle = ConvertToUnsigned(single).ToUpperInvariant();
                            if (unsignedSingle.Contains("NOI NHAN") || single.StartsWith("-") || single.StartsWith("+") ||
                                SignatureRebuilder.IsFilingLine(single) || unsignedSingle.Contains("NHU TREN") || unsignedSingle.Contains("NHU THANH PHAN"))
                            {
                                leftVal = single;
                            }
                            else if (unsignedSingle.Contains("TM.") || unsignedSingle.Contains("KT.") || unsignedSingle.Contains("TL.") || 
                                     unsignedSingle.Contains("TUQ.") || unsignedSingle.Contains("CHU TICH") || unsignedSingle.Contains("BI THU") || 
                                     unsignedSingle.Contains("GIAM DOC") || hasTabs)
                            {
                                rightVal = single;
                            }
                            else
                            {
                                if (single.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length <= 5 && !single.StartsWith("-"))
                                {
                                    rightVal = single;
                                }
                                else
                                {
                                    leftVal = single;
                                }
                            }
                        }

                        // Re-verify if the right cell is actually a recipient/archive line
                        if (!string.IsNullOrEmpty(rightVal))
                        {
                            // A right value that looks like a recipient or archive line is moved
                            // left, joined to any existing left value with a space. This keeps a
                            // mis-split bullet from being read as signer text.
                            string unsignedRight = ConvertToUnsigned(rightVal).ToUpperInvariant();
                            if (SignatureRebuilder.IsFilingLine(rightVal) || unsignedRight.Contains("LUU:") ||
                                unsignedRight.Contains("NHU TREN") || unsignedRight.Contains("NHU THANH PHAN") ||
                                unsignedRight.Contains("NOI NHAN") || rightVal.StartsWith("-") || rightVal.StartsWith("+"))
                            {
                                if (string.IsNullOrEmpty(leftVal)) leftVal = rightVal;
                                else leftVal = leftVal + " " + rightVal;
                                rightVal = "";
                            }
                        }

                        // Strip a "Nơi nhận:" label from the right value and put it before the left recipients if missing
                        if (!string.IsNullOrEmpty(rightVal))
                        {
                            if (rightVal.ToUpperInvariant().Contains("NOI NHAN") || rightVal.ToLowerInvariant().Contains("nơi nhận"))
                            {
                                rightVal = Regex.Replace(rightVal, @"(?i)nơi\s*nhận\s*:?\s*", "").Trim();
                                bool alreadyContainsNoiNhan = false;
                                foreach (string rl in recipientsList)
                                {
                                    if (rl.ToLowerInvariant().Contains("nơi nhận"))
                                    {
                                        alreadyContainsNoiNhan = true;
                                        break;
                                    }
                                }

                                if (!alreadyContainsNoiNhan && !leftVal.ToLowerInvariant().Contains("nơi nhận"))
                                {
                                    leftVal = !string.IsNullOrEmpty(leftVal) ? "Nơi nhận:\r\n" + leftVal : "Nơi nhận:";
                                }
                            }
                        }

                        // The left value is added to recipients once per distinct text. The right
                        // value is appended to the signature lines, keeping their order.
                        if (!string.IsNullOrEmpty(leftVal) && !recipientsList.Contains(leftVal)) recipientsList.Add(leftVal);
                        if (!string.IsNullOrEmpty(rightVal)) bodyLines.Add(rightVal);
                    }
                }
            }

            // Normalize recipients layout
            foreach (string rr in recipientsList)
            {
                // Each entry is trimmed. Entries starting with NOI NHAN and bare -, +, en-dash or
                // em-dash entries are dropped. The rest get one "- " bullet: a leading -, +, *, en
                // or em dash and its following spaces are replaced, and other lines are prefixed.
                // "+Như trên;" and "Như trên;" both become "- Như trên;", and the second is
                // skipped as a duplicate.
                string r = rr.Trim();
                string unsignedR = ConvertToUnsigned(r).ToUpperInvariant();
                // Filter out the bare "Nơi nhận:" prefix since we want to structure the recipients list cleanly
                if (!unsignedR.StartsWith("NOI NHAN") && r != "-" && r != "+" && r != "–" && r != "—")
                {
                    if (r.StartsWith("-") || r.StartsWith("+") || r.StartsWith("–") || r.StartsWith("—") || r.StartsWith("*"))
                    {
                        r = Regex.Replace(r, @"^[-+*–—]\s*", "- ");
                    }
                    else
                    {
                        r = "- " + r;
                    }
                    if (!data.Recipients.Contains(r)) data.Recipients.Add(r);
                }
            }

            // Fallbacks for recipients
            if (data.Recipients.Count == 0)
            {
                // With no recipients left after normalising, two default entries are added, so the
                // list always ends with at least one entry.
                data.Recipients.Add("- Như trên;");
                data.Recipients.Add("- Lưu: VT.");
            }

            // Decompose body lines into: Authority, MilitaryRank, Title, SignerName
            List<string> titlesList = new List<string>();
            string signer = string.Empty;

            // Signature lines are classified in order. Authority prefixes come first, and several
            // authority lines are joined with "\r". Then come military rank and position keywords,
            // where only the first match becomes Title. Any other line is either the signer or
            // leftover text for title resolution.
            for (int i = 0; i < bodyLines.Count; i++)
            {
                string b = bodyLines[i].Trim();
                string unsignedB = ConvertToUnsigned(b).ToUpperInvariant();

                if (RegexPatterns.SignAuthority.IsMatch(b) || unsignedB.StartsWith("TM.") || unsignedB.StartsWith("KT.") || 
                    unsignedB.StartsWith("TL.") || unsignedB.StartsWith("TUQ.") || unsignedB.StartsWith("T/M") || unsignedB.StartsWith("K/T"))
                {
                    data.Authority = string.IsNullOrEmpty(data.Authority) ? b : data.Authority + "\r" + b;
                }
                else if (RegexPatterns.MilitaryRank.IsMatch(b))
                {
                    if (string.IsNullOrEmpty(data.MilitaryRank))
                    {
                        Match mRank = RegexPatterns.MilitaryRank.Match(b);
                        if (mRank.Success) data.MilitaryRank = mRank.Value.Trim();
                    }
                    // A rank line longer than 10 characters also becomes the signer when none is
                    // set yet. A later qualifying last line still overwrites it.
                    if (b.Length > 10 && string.IsNullOrEmpty(signer)) signer = b;
                }
                else if (RegexPatterns.SignPosition.IsMatch(b) || unsignedB.Contains("CHU TICH") || unsignedB.Contains("GIAM DOC") || 
                         unsignedB.Contains("BI THU") || unsignedB.Contains("TRUONG PHONG") || unsignedB.Contains("TRUONG BAN") || 
                         unsignedB.Contains("HIEU TRUONG") || unsignedB.Contains("CHI HUY TRUONG") || unsignedB.Contains("CHINH UY") || 
                         unsignedB.Contains("CUC TRUONG") || unsignedB.Contains("BO TRUONG") || unsignedB.Contains("THU TRUONG") || 
                         unsignedB.Contains("CHU NHIEM") || unsignedB.Contains("TONG GIAM DOC") || unsignedB.Contains("DAI DIEN"))
                {
                    if (string.IsNullOrEmpty(data.Title)) data.Title = b;
                }
                else
                {
                    // If it's the last line AND short (like a name), assign signer
                    if (i == bodyLines.Count - 1 && b.Length >= 4 && b.Length <= 40 && !unsignedB.Contains("KY") && !unsignedB.Contains("DONG DAU"))
                    {
                        // The signer is the last signature line when it is 4–40 characters and its
                        // accent-stripped form contains neither KY nor DONG DAU. Any other
                        // unmatched line is kept for title resolution.
                        signer = b;
                    }
                    else
                    {
                        titlesList.Add(b);
                    }
                }
            }

            // Resolve position/title
            if (string.IsNullOrEmpty(data.Title) && titlesList.Count > 0)
            {
                // With one leftover line, that line becomes the Title. With several, the first
                // fills Authority if it is still empty and the last becomes Title; lines in
                // between are dropped.
                if (titlesList.Count == 1)
                {
                    data.Title = titlesList[0];
                }
                else
                {
                    if (string.IsNullOrEmpty(data.Authority)) data.Authority = titlesList[0];
                    data.Title = titlesList[titlesList.Count - 1];
                }
            }

            // When no signer was found, a placeholder name is used: one for HD05_VPTW and the
            // youth-union packs, another for all other packs.
            data.SignerName = !string.IsNullOrEmpty(signer) ? signer : (rulePack == RulePackType.HD05_VPTW || RulePackTraits.IsYouthUnion(rulePack) ? "Nguyễn Văn A" : "Trần Văn B");

            // Default position fallbacks
            if (string.IsNullOrEmpty(data.Title))
            {
                // Placeholder authority and title apply only when no Title was found. An Authority
                // already taken from the document is kept.
                if (rulePack == RulePackType.HD05_VPTW)
                {
                    if (string.IsNullOrEmpty(data.Authority)) data.Authority = "T/M BAN CHẤP HÀNH";
                    data.Title = "BÍ THƯ";
                }
                else if (RulePackTraits.IsYouthUnion(rulePack))
                {
                    if (string.IsNullOrEmpty(data.Authority)) data.Authority = "TM. BAN THƯỜNG VỤ";
                    data.Title = "BÍ THƯ";
                }
                else
                {
                    if (string.IsNullOrEmpty(data.Authority)) data.Authority = "TM. ỦY BAN NHÂN DÂN";
                    data.Title = "CHỦ TỊCH";
                }
            }

            return data;
        }
        /// <summary>
        /// AST reverse-mapping of Title/Abstract specifications (document type and scope extraction).
        /// </summary>
        public static TitleAbstractData ExtractTitleAbstractData(Word.Document doc)
        {
            // Scans the first 25 non-table paragraphs, using Word's 1-based indexes, for the first
            // line that is either a document title or a dispatch subject. If a subject comes
            // first, the document is marked as a dispatch and the method returns at once with that
            // line as SubjectText. If a title comes first, it is stored upper-cased as
            // DocumentType and the subject lines beneath it are read. If neither appears, the
            // object is returned without these fields set.
            TitleAbstractData data = new TitleAbstractData();
            if (doc == null) return data;

            int maxScope = Math.Min(doc.Paragraphs.Count, 25);
            int titleParaIdx = -1;

            for (int i = 1; i <= maxScope; i++)
            {
                Word.Paragraph para = doc.Paragraphs[i];
                if (para.Range.Tables.Count > 0) continue;

                string rawText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "");
                string text = rawText.Trim();
                if (string.IsNullOrEmpty(text)) continue;

                string unsigned = ConvertToUnsigned(text).ToUpperInvariant();

                if (HeaderRebuilder.IsDocumentTitle(text))
                {
                    data.DocumentType = text.ToUpperInvariant();
                    data.IsDispatch = false;
                    titleParaIdx = i;
                    break;
                }
                else if (RegexPatterns.DispatchSubject.IsMatch(text) || unsigned.StartsWith("V/V ") || unsigned.StartsWith("V/V:"))
                {
                    data.IsDispatch = true;
                    data.SubjectText = text;
                    return data;
                }
            }

            // Extract subject lines below title type
            if (titleParaIdx > 0)
            {
                List<string> subjLines = new List<string>();
                // The subject is read from at most five paragraphs after the title; a title at
                // paragraph 8 gives paragraphs 9 to 13. Reading stops at a table, or at a
                // paragraph that matches LegalGround or opens with "Căn cứ ", "Điều ", "I." or
                // "1.". Empty and separator paragraphs are skipped.
                int subjStart = titleParaIdx + 1;
                int subjLimit = Math.Min(doc.Paragraphs.Count, titleParaIdx + 5);

                for (int j = subjStart; j <= subjLimit; j++)
                {
                    Word.Paragraph para = doc.Paragraphs[j];
                    if (para.Range.Tables.Count > 0) break;

                    string text = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
                    if (string.IsNullOrEmpty(text) || HeaderRebuilder.IsSeparatorLine(text)) continue;

                    if (RegexPatterns.LegalGround.IsMatch(text) || text.StartsWith("Căn cứ ") || text.StartsWith("Điều ") || text.StartsWith("I.") || text.StartsWith("1."))
                    {
                        break;
                    }
                    subjLines.Add(text);
                }

                // The kept lines are joined with CRLF. If none were kept, SubjectText becomes an
                // empty string.
                data.SubjectText = string.Join("\r\n", subjLines.ToArray());
            }

            return data;
        }
    }
}
