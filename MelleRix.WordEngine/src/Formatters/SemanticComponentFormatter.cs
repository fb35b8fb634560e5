/*
 * Formats the components that the paragraph pass leaves alone: the header block (as a table or as
 * raw paragraphs at the top of the document) and the signature block (as a table, or as raw
 * paragraphs at the end). Each component is recognised from its text, the way the rule engine
 * classifies table cells, and gets the character part of the profile's style for its role (font,
 * size, bold, italic, case). Paragraph layout (alignment, spacing, column widths, line shapes)
 * belongs to the header and signature builders and is not touched. Lines typed as two columns
 * (tabs or wide gaps) hold two roles at once and are skipped.
 *
 * Two switches fill an empty slot with the fill-in text the builders use for missing data:
 * fillAddressCell writes "..., ngày ... tháng ... năm 20..." into an empty place-and-date cell of
 * the header table, and fillName adds the signing space and a placeholder name under a signer
 * title that has no name below it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Rules;
using MelleRix.WordEngine.Builders;
using Word = Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Nhận diện và định dạng từng thành phần trong khối Tiêu đề và khối Chữ ký/Nơi nhận
    /// (trong bảng hoặc dạng đoạn thô) theo kiểu thành phần của profile.
    /// </summary>
    public static class SemanticComponentFormatter
    {
        /// <summary>Dòng điền sau cho ô địa danh, ngày tháng còn trống.</summary>
        private const string DateFillIn = "..., ngày ... tháng ... năm 20...";

        /// <summary>Blank lines left for the signature and stamp above the name, as in RebuildSignatureCleanly.</summary>
        private const int SigningBlankLines = 4;

        /// <summary>A raw signature block is looked for among this many paragraphs before the last content paragraph.</summary>
        private const int SignatureWindow = 30;

        // Tab or three or more spaces: the line is typed as two columns.
        private static readonly Regex ColumnGap = new Regex(@"\t|\p{Zs}{3,}", RegexOptions.Compiled);

        private enum AreaKind
        {
            Header,
            Signature
        }

        /// <summary>
        /// End position (character offset) of the raw header at the top of the document: the
        /// national title and motto, agency lines, number, place and date, and the separators
        /// between them, typed as paragraphs rather than placed in a table. The scan follows
        /// HeaderRebuilder.ConvertRawHeaderToTable: at most twelve paragraphs outside tables, ending
        /// at the title, the subject, "Kính gửi", a legal ground or any other body line. Returns 0
        /// when there is no raw header (agency lines alone do not make one).
        /// </summary>
        public static int RawHeaderEnd(Word.Document doc)
        {
            if (doc == null) return 0;
            try
            {
                int total = doc.Paragraphs.Count;
                if (total < 2) return 0;
                int scanLimit = Math.Min(total, 12);
                int tableLimit = Math.Min(total, 80);

                bool fixedHeader = false, hasNumber = false, hasDate = false;
                int consumed = 0;
                int headerEnd = 0;

                for (int i = 1; i <= scanLimit; i++)
                {
                    Word.Paragraph p = doc.Paragraphs[i];
                    if (p.Range.Tables.Count > 0)
                    {
                        // Table paragraphs do not count toward the twelve.
                        if (scanLimit < tableLimit) scanLimit++;
                        continue;
                    }
                    string raw = CleanText(p.Range.Text);
                    if (raw.Length == 0) continue;
                    string u = SignatureRebuilder.ConvertToUnsigned(raw).ToUpperInvariant();

                    if (IsHeaderEndLine(raw, u) || (hasDate && !raw.Contains("\t") && !raw.Contains("   ")))
                        break;

                    string left, right;
                    bool isSplit = HeaderRebuilder.TrySplitRawHeaderLine(raw, out left, out right);
                    if (!isSplit && (raw.Contains("\t") || raw.Contains("   ")))
                    {
                        raw = Regex.Replace(raw.Replace("\t", " "), @"\s{2,}", " ").Trim();
                        u = SignatureRebuilder.ConvertToUnsigned(raw).ToUpperInvariant();
                    }

                    bool take;
                    if (isSplit)
                    {
                        string rightUpper = SignatureRebuilder.ConvertToUnsigned(right).ToUpperInvariant();
                        if (HeaderRebuilder.IsNationalOrMottoText(rightUpper)) fixedHeader = true;
                        else if (HeaderRebuilder.IsHeaderDateText(rightUpper)) hasDate = true;
                        if (HeaderRebuilder.IsDocNumberLine(left)) hasNumber = true;
                        take = true;
                    }
                    else if (HeaderRebuilder.IsNationalOrMottoText(u) || (fixedHeader && Regex.IsMatch(u, @"^VIET\s*NAM\.?$")))
                    {
                        fixedHeader = true;
                        take = true;
                    }
                    else if (HeaderRebuilder.IsHeaderDateText(u))
                    {
                        hasDate = true;
                        take = true;
                    }
                    else if (!hasNumber && HeaderRebuilder.IsDocNumberLine(raw))
                    {
                        hasNumber = true;
                        take = true;
                    }
                    else if (IsSeparatorText(raw))
                    {
                        // A separator belongs to the header only once a header line was seen.
                        take = headerEnd > 0;
                    }
                    else
                    {
                        // Agency lines: the same stop rule as the conversion.
                        if (consumed >= 5 || hasDate ||
                            (!IsAgencyText(raw) &&
                             (hasNumber || raw.Length >= 60 || raw.Contains(".") || !Regex.IsMatch(raw, @"\p{L}{2,}"))))
                            break;
                        take = true;
                    }

                    if (take)
                    {
                        consumed++;
                        headerEnd = p.Range.End;
                    }
                }

                if (!fixedHeader && !hasNumber && !hasDate) return 0;
                return headerEnd;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Định dạng các thành phần Tiêu đề và Chữ ký theo profile. Trả về số đoạn đã định dạng.
        /// </summary>
        /// <param name="scope">Null: the whole document, that is the header table or raw header,
        /// and the signature table or, without one, the raw signature block at the end. Otherwise
        /// the header and signature tables inside this range.</param>
        /// <param name="fillAddressCell">Write the fill-in line into an empty place-and-date cell of
        /// the header table.</param>
        /// <param name="fillName">Add the signing space and a placeholder name under a signer title
        /// that has no name below it.</param>
        public static int Apply(Word.Document doc, ProfileModel profile, Word.Range scope, bool fillAddressCell, bool fillName)
        {
            if (doc == null || profile == null) return 0;
            int formatted = 0;
            try
            {
                if (scope != null)
                {
                    int count = scope.Tables.Count;
                    for (int t = 1; t <= count; t++)
                    {
                        Word.Table tbl = scope.Tables[t];
                        AreaKind kind = IsHeaderLikeTable(tbl) ? AreaKind.Header : AreaKind.Signature;
                        formatted += FormatTable(doc, profile, tbl, kind, fillAddressCell, fillName);
                    }
                    return formatted;
                }

                Word.Table header = HeaderRebuilder.FindExistingHeaderTable(doc);
                if (header != null)
                {
                    formatted += FormatTable(doc, profile, header, AreaKind.Header, fillAddressCell, fillName);
                }
                int rawHeaderEnd = RawHeaderEnd(doc);
                if (rawHeaderEnd > 0)
                {
                    formatted += FormatRawHeader(doc, profile, rawHeaderEnd);
                }

                Word.Table signature = SignatureRebuilder.FindExistingSignatureTable(doc);
                if (signature != null)
                {
                    formatted += FormatTable(doc, profile, signature, AreaKind.Signature, fillAddressCell, fillName);
                }
                else
                {
                    formatted += FormatRawSignatureBlock(doc, profile, fillName);
                }
            }
            catch { }
            return formatted;
        }

        // ------------------------------------------------------------------
        // Tables
        // ------------------------------------------------------------------

        private static int FormatTable(Word.Document doc, ProfileModel profile, Word.Table tbl, AreaKind kind, bool fillAddressCell, bool fillName)
        {
            int formatted = 0;

            if (kind == AreaKind.Header)
            {
                if (fillAddressCell) FillEmptyDateCell(tbl);
                foreach (Word.Cell cell in tbl.Range.Cells)
                {
                    try { formatted += FormatHeaderCell(profile, cell); } catch { }
                }
                return formatted;
            }

            // A signature table is read column by column: recipients on the left, the signer on
            // the right, where the name may sit in a lower row than the title.
            var columns = new SortedDictionary<int, List<SignatureLine>>();
            int cellNo = 0;
            foreach (Word.Cell cell in tbl.Range.Cells)
            {
                try
                {
                    cellNo++;
                    List<SignatureLine> lines;
                    if (!columns.TryGetValue(cell.ColumnIndex, out lines))
                    {
                        lines = new List<SignatureLine>();
                        columns.Add(cell.ColumnIndex, lines);
                    }
                    int count = cell.Range.Paragraphs.Count;
                    for (int i = 1; i <= count; i++)
                        lines.Add(new SignatureLine(cell.Range.Paragraphs[i], cellNo));
                }
                catch { }
            }
            foreach (List<SignatureLine> column in columns.Values)
            {
                try { formatted += FormatSignatureLines(doc, profile, column, fillName); } catch { }
            }
            return formatted;
        }

        /// <summary>
        /// Header cell: national title, motto, Party/Union name, number, place and date, subject.
        /// In the agency cell (row 1, column 1) the other text lines above the number or subject
        /// are agency lines: the issuing agency is chosen by
        /// HeaderRebuilder.IdentifyIssuingAgencyParaIndices and the others are superior agencies.
        /// </summary>
        private static int FormatHeaderCell(ProfileModel profile, Word.Cell cell)
        {
            int formatted = 0;
            var agencyIndices = new List<int>();
            // Agency lines come first in their cell; a wrapped subject line below the number is
            // not an agency.
            bool agencyBlockOpen = cell.RowIndex == 1 && cell.ColumnIndex == 1;
            int count = cell.Range.Paragraphs.Count;
            for (int i = 1; i <= count; i++)
            {
                Word.Paragraph p = cell.Range.Paragraphs[i];
                string raw = CleanText(p.Range.Text);
                if (raw.Length == 0 || IsSeparatorText(raw)) continue;

                SemanticRole? role = ClassifyHeaderLine(raw);
                if (role.HasValue)
                {
                    ApplyRole(profile, p, role.Value);
                    formatted++;
                    if (role.Value == SemanticRole.DocumentNumber || role.Value == SemanticRole.DispatchSubject)
                        agencyBlockOpen = false;
                }
                else if (agencyBlockOpen)
                {
                    agencyIndices.Add(i);
                }
            }

            if (agencyIndices.Count > 0)
            {
                HashSet<int> issuing = HeaderRebuilder.IdentifyIssuingAgencyParaIndices(cell, agencyIndices);
                foreach (int i in agencyIndices)
                {
                    ApplyRole(profile, cell.Range.Paragraphs[i],
                        issuing.Contains(i) ? SemanticRole.IssuingAgency : SemanticRole.SuperiorAgency);
                    formatted++;
                }
            }
            return formatted;
        }

        /// <summary>
        /// Writes the fill-in line into the place-and-date cell (row 2, column 2) when it holds no
        /// text. Tables of another shape have no such cell and are left alone.
        /// </summary>
        private static void FillEmptyDateCell(Word.Table tbl)
        {
            try
            {
                if (tbl.Rows.Count < 2 || tbl.Columns.Count < 2) return;
                Word.Cell dateCell = tbl.Cell(2, 2);
                if (CleanText(dateCell.Range.Text).Length > 0) return;
                dateCell.Range.Text = DateFillIn;
            }
            catch { }
        }

        private static bool IsHeaderLikeTable(Word.Table tbl)
        {
            try
            {
                string text = tbl.Range.Text ?? "";
                // A signature anchor (TM./KT./Nơi nhận, signer titles) makes it a signature table;
                // otherwise the national title, motto, Party/Union name, number or date makes it a
                // header.
                if (SignatureRebuilder.HasStrongSignatureAnchor(text)) return false;
                foreach (string line in text.Split(new[] { '\r', '\n', '\a', '\v' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string raw = line.Trim();
                    if (raw.Length > 0 && ClassifyHeaderLine(raw).HasValue) return true;
                }
            }
            catch { }
            return false;
        }

        // ------------------------------------------------------------------
        // Raw header paragraphs
        // ------------------------------------------------------------------

        private static int FormatRawHeader(Word.Document doc, ProfileModel profile, int headerEnd)
        {
            int formatted = 0;
            var agencies = new List<Word.Paragraph>();
            var agencyTexts = new List<string>();

            int total = doc.Paragraphs.Count;
            for (int i = 1; i <= total; i++)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                if (p.Range.Start >= headerEnd) break;
                if (p.Range.Tables.Count > 0) continue;

                string text = p.Range.Text ?? "";
                string raw = CleanText(text);
                if (raw.Length == 0 || IsSeparatorText(raw)) continue;
                // "UBND TỈNH …<tab>CỘNG HÒA …" holds two roles in one paragraph.
                if (ColumnGap.IsMatch(raw)) continue;

                SemanticRole? role = ClassifyHeaderLine(raw);
                if (role.HasValue)
                {
                    ApplyRole(profile, p, role.Value);
                    formatted++;
                }
                else
                {
                    agencies.Add(p);
                    agencyTexts.Add(raw);
                }
            }

            // The last agency line is the issuing agency, together with the line before it when
            // the two are one name split in two; the lines above are superior agencies.
            int n = agencies.Count;
            for (int k = 0; k < n; k++)
            {
                bool issuing = k == n - 1 ||
                               (k == n - 2 && HeaderRebuilder.IsSingleAgencySplitInTwo(agencyTexts[k], agencyTexts[k + 1]));
                ApplyRole(profile, agencies[k], issuing ? SemanticRole.IssuingAgency : SemanticRole.SuperiorAgency);
                formatted++;
            }
            return formatted;
        }

        /// <summary>
        /// Role of a header line that can be told from its text alone, or null for an agency line
        /// or anything else.
        /// </summary>
        private static SemanticRole? ClassifyHeaderLine(string raw)
        {
            if (RegexPatterns.NationalHeader.IsMatch(raw)) return SemanticRole.NationalHeader;
            if (RegexPatterns.Motto.IsMatch(raw)) return SemanticRole.Motto;
            // The Youth Union name takes the Party header style, as in the rule engine.
            if (RegexPatterns.PartyHeader.IsMatch(raw)) return SemanticRole.PartyHeader;
            if (RegexPatterns.YouthUnionHeader.IsMatch(raw) && raw.Length <= 60) return SemanticRole.PartyHeader;
            if (HeaderRebuilder.IsDocNumberLine(raw)) return SemanticRole.DocumentNumber;
            if (HeaderRebuilder.IsHeaderDateText(raw)) return SemanticRole.DocumentDate;
            if (RegexPatterns.DispatchSubject.IsMatch(raw)) return SemanticRole.DispatchSubject;
            return null;
        }

        private static bool IsHeaderEndLine(string raw, string u)
        {
            return HeaderRebuilder.IsHeaderBodyBoundary(raw) || HeaderRebuilder.IsDocumentTitle(raw) ||
                   RegexPatterns.DocumentType.IsMatch(raw) ||
                   u.StartsWith("V/V") || u.StartsWith("VE VIEC") || u.StartsWith("VE ") || u.StartsWith("KINH GUI") ||
                   u.StartsWith("NOI NHAN") || u.StartsWith("CAN CU") || u.StartsWith("THEO ") ||
                   SignatureRebuilder.IsSignatureOrRecipientBlock(raw);
        }

        private static bool IsAgencyText(string raw)
        {
            return RegexPatterns.AdminAgency.IsMatch(raw) || RegexPatterns.PartyAgency.IsMatch(raw) ||
                   RegexPatterns.MilitaryAgency.IsMatch(raw) || RegexPatterns.YouthUnionAgency.IsMatch(raw);
        }

        // ------------------------------------------------------------------
        // Signature block
        // ------------------------------------------------------------------

        /// <summary>
        /// Raw signature block: from the first signature cue ("Nơi nhận", TM./KT./TL., a standalone
        /// signer title) among the last paragraphs to the last content paragraph. A long body
        /// paragraph or a table above the cue ends the search.
        /// </summary>
        private static int FormatRawSignatureBlock(Word.Document doc, ProfileModel profile, bool fillName)
        {
            int last = SignatureRebuilder.LastContentParagraphIndex(doc);
            if (last < 1) return 0;

            int start = 0;
            for (int i = last; i >= Math.Max(1, last - SignatureWindow); i--)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) break;
                string raw = CleanText(p.Range.Text);
                if (raw.Length == 0) continue;
                if (raw.Length <= 80 && IsSignatureCue(raw)) start = i;
                else if (raw.Length > 80) break;
            }
            if (start == 0) return 0;

            var block = new List<SignatureLine>();
            for (int i = start; i <= last; i++)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;
                block.Add(new SignatureLine(p, 0));
            }
            return FormatSignatureLines(doc, profile, block, fillName);
        }

        private static bool IsSignatureCue(string raw)
        {
            return RegexPatterns.RecipientHeader.IsMatch(raw) ||
                   RegexPatterns.SignAuthority.IsMatch(raw) ||
                   RegexPatterns.IsStandaloneSignPosition(raw);
        }

        /// <summary>One paragraph of a signature block and the cell it sits in (0 outside tables).</summary>
        private sealed class SignatureLine
        {
            public readonly Word.Paragraph Paragraph;
            public readonly int Cell;
            public readonly string Text;

            public SignatureLine(Word.Paragraph paragraph, int cell)
            {
                Paragraph = paragraph;
                Cell = cell;
                Text = CleanText(paragraph.Range.Text);
            }
        }

        /// <summary>
        /// Recipients and signer lines in reading order: "Nơi nhận" and the dash items under it,
        /// the authority (TM./KT./TL.), the signer title, the rank line for packs that put the rank
        /// before the name, and the signer name. The name is the first name-like line after the
        /// signer lines that is set apart from them by a blank line or sits in another cell; a line
        /// right under the title without a gap continues the title ("TM. ỦY BAN NHÂN DÂN" /
        /// "TỈNH ...").
        /// </summary>
        private static int FormatSignatureLines(Word.Document doc, ProfileModel profile, List<SignatureLine> lines, bool fillName)
        {
            int formatted = 0;
            bool inRecipients = false;
            bool signerSeen = false;
            bool nameFound = false;
            bool rankSeen = false;
            bool gapSinceSigner = false;
            SignatureLine lastSignerLine = null;
            bool usesRank = RulePackTraits.UsesRankBeforeSignerName(profile.RulePack);

            foreach (SignatureLine line in lines)
            {
                string raw = line.Text;
                if (raw.Length == 0)
                {
                    if (signerSeen) gapSinceSigner = true;
                    continue;
                }

                if (ColumnGap.IsMatch(raw))
                {
                    // Two columns on one line: nothing is styled, but a "Nơi nhận" column still
                    // opens the recipient list below it.
                    if (RegexPatterns.RecipientHeader.IsMatch(raw)) inRecipients = true;
                    continue;
                }

                SemanticRole? role = null;
                if (RegexPatterns.RecipientHeader.IsMatch(raw))
                {
                    role = SemanticRole.RecipientHeader;
                    inRecipients = true;
                }
                else if (inRecipients && IsRecipientItem(raw))
                {
                    role = SemanticRole.RecipientItem;
                }
                else if (RegexPatterns.SignAuthority.IsMatch(raw) || RegexPatterns.IsStandaloneSignPosition(raw))
                {
                    role = RegexPatterns.SignAuthority.IsMatch(raw) ? SemanticRole.SignAuthority : SemanticRole.SignTitle;
                    inRecipients = false;
                    signerSeen = true;
                    gapSinceSigner = false;
                    lastSignerLine = line;
                }
                else if (usesRank && signerSeen && !nameFound && RegexPatterns.MilitaryRank.IsMatch(raw) && IsLikelySignerName(raw))
                {
                    role = SemanticRole.SignRankName;
                    rankSeen = true;
                    // "Đại tá Nguyễn Văn A" carries the name; a bare rank leaves it to the next line.
                    if (RegexPatterns.MilitaryRank.Replace(raw, "").Trim().Length > 0) nameFound = true;
                }
                else if (signerSeen && !nameFound && !inRecipients &&
                         (gapSinceSigner || rankSeen || line.Cell != lastSignerLine.Cell) && IsLikelySignerName(raw))
                {
                    role = SemanticRole.SignerName;
                    nameFound = true;
                }
                else if (inRecipients)
                {
                    // Any other line ends the recipient list.
                    inRecipients = false;
                }

                if (role.HasValue)
                {
                    ApplyRole(profile, line.Paragraph, role.Value);
                    formatted++;
                }
            }

            if (fillName && signerSeen && !nameFound && !rankSeen && lastSignerLine != null)
            {
                Word.Paragraph namePara = AddPlaceholderName(doc, profile, lastSignerLine.Paragraph);
                if (namePara != null)
                {
                    ApplyRole(profile, namePara, SemanticRole.SignerName);
                    formatted++;
                }
            }
            return formatted;
        }

        private static bool IsRecipientItem(string raw)
        {
            if (raw.StartsWith("-", StringComparison.Ordinal) || raw.StartsWith("+", StringComparison.Ordinal) ||
                raw.StartsWith("–", StringComparison.Ordinal)) return true;
            // "Lưu: VT" is often typed without its dash.
            return SignatureRebuilder.IsFilingLine(raw);
        }

        /// <summary>
        /// A person's name line: 2 to 7 words of letters, at most 50 characters, no digits and no
        /// sentence or list punctuation, and not itself a recipient or signature marker.
        /// </summary>
        private static bool IsLikelySignerName(string raw)
        {
            if (raw.Length < 3 || raw.Length > 50) return false;
            if (Regex.IsMatch(raw, @"[\d:;,()\[\]/""“”]")) return false;
            if (raw.EndsWith(".", StringComparison.Ordinal)) return false;
            string[] words = raw.Split(new[] { ' ', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || words.Length > 7) return false;
            foreach (string w in words)
            {
                if (!char.IsLetter(w[0])) return false;
            }
            return !SignatureRebuilder.IsSignatureOrRecipientBlock(raw);
        }

        /// <summary>
        /// Adds the signing space and a placeholder name under the last signer line. The name is
        /// the one RebuildSignatureCleanly uses for a missing signer ("Nguyễn Văn A" under an
        /// organization header, "Trần Văn B" otherwise), which CleanDuplicatePlaceholderSignatures
        /// also recognises as a placeholder.
        /// </summary>
        private static Word.Paragraph AddPlaceholderName(Word.Document doc, ProfileModel profile, Word.Paragraph signerLine)
        {
            try
            {
                // Fields would shift the offsets the insertion relies on.
                if (signerLine.Range.Fields.Count > 0) return null;

                string name = RulePackTraits.UsesOrganizationHeader(profile.RulePack) ? "Nguyễn Văn A" : "Trần Văn B";
                string gap = new string('\r', SigningBlankLines);

                // Right after the line's visible text, before its paragraph (or end-of-cell)
                // mark: the line keeps its mark and the new lines split off after it. Without
                // fields, text offsets match range positions one to one.
                string lineText = (signerLine.Range.Text ?? "").TrimEnd('\r', '\a');
                int at = signerLine.Range.Start + lineText.Length;
                Word.Range insertion = doc.Range(at, at);
                insertion.InsertAfter(gap + name);
                int nameStart = at + gap.Length;
                Word.Range nameRange = doc.Range(nameStart, nameStart + name.Length);
                return nameRange.Paragraphs[1];
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Shared
        // ------------------------------------------------------------------

        private static void ApplyRole(ProfileModel profile, Word.Paragraph p, SemanticRole role)
        {
            try
            {
                ComponentStyle style = profile.GetComponentStyle(role);
                ParagraphFormatter.ApplyCharacterStyle(p.Range, style, profile.Typography);
            }
            catch { }
        }

        private static bool IsSeparatorText(string raw)
        {
            return HeaderRebuilder.IsAsteriskLine(raw) || HeaderRebuilder.IsSeparatorLine(raw);
        }

        private static string CleanText(string text)
        {
            return (text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
        }
    }
}
