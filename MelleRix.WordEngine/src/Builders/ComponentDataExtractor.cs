/*
 * Pulls header, signature and title data out of a Word document. It reads from a header or
 * signature table passed in by the caller, or, when that table is null, by scanning plain
 * paragraphs near the start or end of the document. All keyword tests compare text after
 * ConvertToUnsigned plus upper-casing, so the keywords are written without diacritics. The header
 * and signature extractors classify each line in a fixed order and keep the first hit per field.
 * They then fill empty agency, title or signer fields with defaults chosen by the rule pack. The
 * three methods are independent and need no call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Word = Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.WordEngine.Builders
{
    /// <summary>
    /// Stateless helpers that read the document through Word interop, whose Paragraphs, Rows and
    /// Cells collections are 1-based, so every loop runs from 1 to Count inclusive.
    /// </summary>
    public static class ComponentDataExtractor
    {
        /// <summary>
        /// Strips Vietnamese diacritics for keyword matching. FormD splits an accented letter into
        /// its base letter plus combining marks, and the regex removes the marks. đ and Đ are
        /// replaced by hand because they have no decomposed form. For example "Nơi nhận" becomes
        /// "Noi nhan", which callers upper-case to "NOI NHAN". Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string strFormD = text.Normalize(System.Text.NormalizationForm.FormD);
            string pattern = @"\p{IsCombiningDiacriticalMarks}+";
            string result = System.Text.RegularExpressions.Regex.Replace(strFormD, pattern, string.Empty)
                                                                .Replace('đ', 'd').Replace('Đ', 'D');
            return result;
        }

        /// <summary>
        /// Phân tích và thu thập HeaderData (Cơ quan ban hành, Số hiệu, Ngày tháng) từ tài liệu hiện tại.
        /// </summary>
        public static HeaderData ExtractHeaderData(Word.Document doc, Word.Table existingTable, RulePackType rulePack)
        {
            // A null document returns a HeaderData holding only its constructor defaults; the
            // rule-pack fallbacks below are not applied in that case.
            var data = new HeaderData();
            if (doc == null) return data;

            // Candidate values: only the first number line and the first date line are kept, while
            // agencies accumulate in order without duplicates.
            List<string> granularAgencies = new List<string>();
            string granularNumber = string.Empty;
            string granularDate = string.Empty;

            if (existingTable != null)
            {
                // Any interop failure during the table scan is swallowed; whatever was collected
                // so far is kept and the defaults below still run.
                try
                {
                    int rows = existingTable.Rows.Count;
                    int cols = existingTable.Columns.Count;
                    
                    // 1. Quét toàn bộ bảng để trích xuất cơ quan, số hiệu, ngày tháng theo từng dòng
                    for (int r = 1; r <= rows; r++)
                    {
                        var row = existingTable.Rows[r];
                        // Uses each row's own cell count, so rows with merged or differing cell
                        // counts are read without indexing past their end.
                        for (int c = 1; c <= row.Cells.Count; c++)
                        {
                            var cell = row.Cells[c];
                            // Word ends a cell's text with an end-of-cell mark (\a) after the
                            // paragraph mark, so it is removed before trimming; otherwise an empty
                            // cell would not test as empty.
                            string cellText = (cell.Range.Text ?? "").Replace("\a", "").Trim();
                            
                            if (string.IsNullOrEmpty(cellText)) continue;
                            
                            // A cell may hold several paragraphs, and each line is classified on
                            // its own, so one cell can supply an agency as well as a number.
                            string[] lines = cellText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string line in lines)
                            {
                                string l = line.Trim();
                                if (string.IsNullOrEmpty(l)) continue;
                                
                                // The keyword tests below run on this diacritic-free upper-case
                                // form, so matches ignore accents and case.
                                string unsignedUpper = ConvertToUnsigned(l).ToUpperInvariant();
                                
                                // Skip cụm Quốc hiệu / khung tiêu ngữ
                                if (unsignedUpper.Contains("CONG HOA XA HOI") || unsignedUpper.Contains("DOC LAP - TU DO") || unsignedUpper.Contains("DANG CONG SAN") || HeaderRebuilder.IsSeparatorLine(l))
                                {
                                    continue;
                                }
                                
                                // A lone asterisk line is not stored as text; it only sets
                                // HasAsterisk.
                                if (l == "*")
                                {
                                    data.HasAsterisk = true;
                                    continue;
                                }
                                
                                // Số hiệu
                                if (HeaderRebuilder.IsDocNumberLine(l) || RegexPatterns.DocumentNumberGeneral.IsMatch(l))
                                {
                                    // The first matching line wins; later number lines are still
                                    // consumed by continue, so they never fall into the agency
                                    // list.
                                    if (string.IsNullOrEmpty(granularNumber))
                                    {
                                        granularNumber = l;
                                    }
                                    continue;
                                }
                                
                                // Ngày tháng
                                if (unsignedUpper.Contains("NGAY "))
                                {
                                    // A date line needs "NGAY " plus either "THANG " or "NAM ". A
                                    // line with only "NGAY " falls through and becomes an agency
                                    // if it sits in column 1.
                                    if (unsignedUpper.Contains("THANG ") || unsignedUpper.Contains("NAM "))
                                    {
                                        if (string.IsNullOrEmpty(granularDate))
                                        {
                                            granularDate = l;
                                        }
                                        continue;
                                    }
                                }
                                
                                // Cơ quan ban hành (Kiểm tra Cột 1 hoặc các dòng không phải ngày/số)
                                if (c == 1 && !granularAgencies.Contains(l))
                                {
                                    // Only column 1 supplies agencies; unmatched lines in other
                                    // columns are dropped.
                                    granularAgencies.Add(l);
                                }
                            }
                        }
                    }
                    
                    // 2. Nếu cột số hiệu/ngày tháng bị để trống, quét thêm các đoạn văn bản bên ngoài bảng trong 15 đoạn đầu
                    if (string.IsNullOrEmpty(granularNumber) || string.IsNullOrEmpty(granularDate))
                    {
                        // Covers tables whose number or date sits in ordinary paragraphs below
                        // them. Only paragraphs starting at or after the table's end and outside
                        // any table count, and only within the document's first 15 paragraphs.
                        int tableEnd = existingTable.Range.End;
                        int scanLimit = Math.Min(doc.Paragraphs.Count, 15);
                        for (int p = 1; p <= scanLimit; p++)
                        {
                            var para = doc.Paragraphs[p];
                            if (para.Range.Start >= tableEnd && para.Range.Tables.Count == 0)
                            {
                                string pText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                                if (string.IsNullOrEmpty(pText)) continue;
                                
                                // Reaching the document title ends the header region, so body text
                                // is never read as a number or date.
                                if (HeaderRebuilder.IsDocumentTitle(pText)) break;
                                
                                string unsigned = ConvertToUnsigned(pText).ToUpperInvariant();
                                // Each field is filled only while still empty, and a paragraph
                                // taken as the number is not also tested as a date.
                                if (string.IsNullOrEmpty(granularNumber))
                                {
                                    if (HeaderRebuilder.IsDocNumberLine(pText) || RegexPatterns.DocumentNumberGeneral.IsMatch(pText))
                                    {
                                        granularNumber = pText;
                                        continue;
                                    }
                                }
                                if (string.IsNullOrEmpty(granularDate))
                                {
                                    if (unsigned.Contains("NGAY "))
                                    {
                                        if (unsigned.Contains("THANG ") || unsigned.Contains("NAM "))
                                        {
                                            granularDate = pText;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            else
            {
                // Quét đoạn văn bản thuần In-place ở 12 đoạn đầu tiên
                int scanLimit = Math.Min(doc.Paragraphs.Count, 12);
                // Paragraphs inside tables are skipped. The scan stops at the first text that
                // HeaderRebuilder.IsDocumentTitle accepts, which here receives the diacritic-free
                // upper-case form.
                for (int p = 1; p <= scanLimit; p++)
                {
                    var para = doc.Paragraphs[p];
                    if (para.Range.Tables.Count > 0) continue;
                    
                    string pText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    if (string.IsNullOrEmpty(pText)) continue;
                    
                    string unsigned = ConvertToUnsigned(pText).ToUpperInvariant();
                    if (HeaderRebuilder.IsDocumentTitle(unsigned)) break;
                    
                    // Left and right header blocks are often laid side by side with tabs, so each
                    // tab-separated piece is classified separately. For example, "BỘ QUỐC
                    // PHÒNG<tab>CỘNG HÒA XÃ HỘI..." gives one agency candidate and one skipped
                    // motto piece.
                    string[] subs = (pText.Contains("\t")) ? pText.Split('\t') : new string[] { pText };
                    foreach (string sub in subs)
                    {
                        string sTrim = sub.Trim();
                        if (string.IsNullOrEmpty(sTrim)) continue;
                        
                        string upperUnsigned = ConvertToUnsigned(sTrim).ToUpperInvariant();
                        // Motto, party slogan and separator pieces are dropped before any other
                        // test.
                        if (!upperUnsigned.Contains("CONG HOA XA HOI") && !upperUnsigned.Contains("DOC LAP - TU DO") && !upperUnsigned.Contains("DANG CONG SAN") && !HeaderRebuilder.IsSeparatorLine(sTrim))
                        {
                            if (sTrim == "*")
                            {
                                data.HasAsterisk = true;
                                continue;
                            }
                            
                            if (HeaderRebuilder.IsDocNumberLine(sTrim) || RegexPatterns.DocumentNumberGeneral.IsMatch(sTrim))
                            {
                                if (string.IsNullOrEmpty(granularNumber))
                                {
                                    granularNumber = sTrim;
                                }
                                continue;
                            }
                            
                            if (upperUnsigned.Contains("NGAY "))
                            {
                                if (upperUnsigned.Contains("THANG ") || upperUnsigned.Contains("NAM "))
                                {
                                    if (string.IsNullOrEmpty(granularDate))
                                    {
                                        granularDate = sTrim;
                                    }
                                    continue;
                                }
                            }
                            
                            // Cơ quan ban hành
                            if (RegexPatterns.PartyAgency.IsMatch(sTrim) || RegexPatterns.MilitaryAgency.IsMatch(sTrim) || 
                                RegexPatterns.AdminAgency.IsMatch(sTrim) || granularAgencies.Count < 2)
                            {
                                // With no column to rely on, a piece counts as an agency when it
                                // matches an agency pattern, or unconditionally while fewer than
                                // two agencies are held. The first two unmatched pieces are
                                // therefore always accepted.
                                if (!granularAgencies.Contains(sTrim))
                                {
                                    granularAgencies.Add(sTrim);
                                }
                            }
                        }
                    }
                }
            }

            // With two or more agencies, the first is the superior body and the rest form the
            // issuing body on separate lines: [A, B, C] gives SuperiorAgency A and IssuingAgency
            // "B\r\nC". A single agency sets only IssuingAgency and leaves SuperiorAgency as it
            // was.
            if (granularAgencies.Count >= 2)
            {
                data.SuperiorAgency = granularAgencies[0].Trim();
                data.IssuingAgency = string.Join("\r\n", granularAgencies.GetRange(1, granularAgencies.Count - 1).ToArray()).Trim();
            }
            else if (granularAgencies.Count == 1)
            {
                data.IssuingAgency = granularAgencies[0].Trim();
            }

            // Defaults apply only when no issuing agency was found. The party pack also sets
            // HasAsterisk, and every pack other than party and military gets the administrative
            // placeholders.
            if (string.IsNullOrEmpty(data.IssuingAgency))
            {
                if (rulePack == RulePackType.RegulationParty)
                {
                    data.SuperiorAgency = "TỈNH ỦY...";
                    data.IssuingAgency = "ĐẢNG ỦY...";
                    data.HasAsterisk = true;
                }
                else if (rulePack == RulePackType.RegulationMilitary)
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

            // Both values go through HeaderRebuilder normalization even when nothing was found, in
            // which case an empty string is passed.
            data.DocNumber = HeaderRebuilder.NormalizeDocNumber(granularNumber, rulePack);
            data.DateText = HeaderRebuilder.NormalizeDocDate(granularDate);

            return data;
        }

        /// <summary>
        /// Phân tích và thu thập SignatureData (Nơi nhận, Ký, Thẩm quyền, Chức vụ, Họ tên).
        /// </summary>
        public static SignatureData ExtractSignatureData(Word.Document doc, Word.Table existingTable, RulePackType rulePack)
        {
            // A null document returns only constructor defaults, skipping the recipient and signer
            // fallbacks.
            var data = new SignatureData();
            if (doc == null) return data;

            // Left holds recipient lines and right holds the signing block. Table-read left lines
            // are de-duplicated on entry, while right lines keep repeats and order because
            // position decides the signer name.
            List<string> leftColList = new List<string>();
            List<string> rightColList = new List<string>();

            if (existingTable != null)
            {
                // Interop failures end the table read silently; the lines collected up to then are
                // still classified below.
                try
                {
                    int max = existingTable.Rows.Count;
                    for (int r = 1; r <= max; r++)
                    {
                        var tRow = existingTable.Rows[r];
                        // Only the first and last cells of a row are read. In a three-cell row the
                        // middle cell is ignored, and a one-cell row feeds the left list only.
                        int w = tRow.Cells.Count;
                        if (w >= 1)
                        {
                            string cText = (tRow.Cells[1].Range.Text ?? "").Replace("\a", "").Trim();
                            string[] lLines = cText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string ll in lLines)
                            {
                                string l = ll.Trim();
                                if (l.Length > 0 && !leftColList.Contains(l)) leftColList.Add(l);
                            }
                        }
                        if (w >= 2)
                        {
                            string cText = (tRow.Cells[w].Range.Text ?? "").Replace("\a", "").Trim();
                            string[] rLines = cText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string rl in rLines)
                            {
                                string l = rl.Trim();
                                if (l.Length > 0) rightColList.Add(l);
                            }
                        }
                    }
                }
                catch { }
            }
            else
            {
                // Quét tối đa 25 đoạn cuối tài liệu (không quá nửa sau) tìm In-place signatures
                int paraCount = doc.Paragraphs.Count;
                // Starts at the larger of the midpoint and 25 paragraphs before the end. For
                // example, 100 paragraphs start at 75 and 30 paragraphs start at 15. A
                // one-paragraph document gives 0, which is raised to 1 below.
                int startSearch = Math.Max((int)(paraCount * 0.5), paraCount - 25);
                if (startSearch < 1) startSearch = 1;

                // Once a signature or recipient paragraph is seen, every following short paragraph
                // joins the block until a long or legal-basis paragraph ends it.
                bool foundSignatureBlock = false;
                for (int i = startSearch; i <= paraCount; i++)
                {
                    var para = doc.Paragraphs[i];
                    if (para.Range.Tables.Count > 0) continue;
                    
                    string pText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    if (string.IsNullOrEmpty(pText)) continue;
                    
                    // Bỏ qua các đoạn văn bản nội dung dài hơn 150 ký tự không phải chữ ký
                    if (pText.Length > 150) 
                    {
                        // Before the block starts, long body paragraphs are skipped; after it
                        // starts, one ends the scan.
                        if (!foundSignatureBlock) continue;
                        else break;
                    }
                    
                    string pUnsigned = ConvertToUnsigned(pText).ToUpperInvariant();
                    // Article headings and responsibility or enforcement clauses mark body text
                    // before the signature and are handled like long paragraphs.
                    bool isLegalBasis = pUnsigned.StartsWith("DIEU ") || pUnsigned.Contains("CHIU TRACH NHIEM") || pUnsigned.Contains("THI HANH");
                    if (isLegalBasis)
                    {
                        if (!foundSignatureBlock) continue;
                        else break;
                    }
                    
                    if (SignatureRebuilder.IsSignatureOrRecipientBlock(pUnsigned) || foundSignatureBlock)
                    {
                        foundSignatureBlock = true;
                        
                        if (pText.Contains("\t"))
                        {
                            // A tabbed line carries both columns. The first piece goes left and
                            // the last goes right, middle pieces are dropped, and empty pieces are
                            // not added.
                            string[] parts = pText.Split('\t');
                            if (parts.Length >= 2)
                            {
                                string left = parts[0].Trim();
                                string right = parts[parts.Length - 1].Trim();
                                if (left.Length > 0) leftColList.Add(left);
                                if (right.Length > 0) rightColList.Add(right);
                                continue;
                            }
                        }
                        
                        // Untabbed lines go left when they look like recipient entries (the
                        // heading, a dash or plus bullet, archive or "as above" wording) and right
                        // otherwise.
                        if (pUnsigned.Contains("NOI NHAN") || pText.StartsWith("-") || pText.StartsWith("+") || pUnsigned.Contains("LUU: VT") || pUnsigned.Contains("LUU VT") || pUnsigned.Contains("NHU TREN"))
                        {
                            leftColList.Add(pText);
                        }
                        else
                        {
                            rightColList.Add(pText);
                        }
                    }
                }
            }

            // Tách nhận diện Nơi nhận (Left Column)
            foreach (string l in leftColList)
            {
                string line = l.Trim();
                string unsignedUpper = ConvertToUnsigned(line).ToUpperInvariant();
                // The heading line and a bare dash are dropped. Other lines get a "- " bullet
                // unless they already start with a dash or plus, so "Như trên;" becomes "- Như
                // trên;". Duplicates after bulleting are skipped.
                if (unsignedUpper.StartsWith("NOI NHAN") || line == "-") continue;
                if (!line.StartsWith("-") && !line.StartsWith("+"))
                {
                    line = "- " + line;
                }
                if (!data.Recipients.Contains(line)) data.Recipients.Add(line);
            }

            // With no recipients at all, the two standard entries are supplied.
            if (data.Recipients.Count == 0)
            {
                data.Recipients.Add("- Như trên;");
                data.Recipients.Add("- Lưu: VT.");
            }

            // Tách nhận diện Thẩm quyền, Chức vụ, Họ tên (Right Column)
            List<string> reserved = new List<string>();
            string prospectiveName = string.Empty;
            // Each right-hand line is tested in a fixed order: authority prefix, military rank,
            // position keyword, then the last-line name test. Anything else goes to reserved. Only
            // the first authority, rank and title found are kept.
            for (int i = 0; i < rightColList.Count; i++)
            {
                string l = rightColList[i].Trim();
                string unsigned = ConvertToUnsigned(l).ToUpperInvariant();
                
                if (RegexPatterns.SignAuthority.IsMatch(l) || unsigned.StartsWith("TM.") || unsigned.StartsWith("KT.") || 
                    unsigned.StartsWith("TL.") || unsigned.StartsWith("TUQ.") || unsigned.StartsWith("T/M") || unsigned.StartsWith("K/T"))
                {
                    if (string.IsNullOrEmpty(data.Authority)) data.Authority = l;
                }
                else if (RegexPatterns.MilitaryRank.IsMatch(l))
                {
                    if (string.IsNullOrEmpty(data.MilitaryRank))
                    {
                        Match m = RegexPatterns.MilitaryRank.Match(l);
                        if (m.Success) data.MilitaryRank = m.Value.Trim();
                    }
                    // A rank line longer than ten characters becomes the name candidate when none
                    // is held yet, since rank and name can share a line. The last-line test below
                    // can still replace it.
                    if (l.Length > 10 && string.IsNullOrEmpty(prospectiveName)) prospectiveName = l;
                }
                else if (RegexPatterns.SignPosition.IsMatch(l) || unsigned.Contains("CHU TICH") || unsigned.Contains("GIAM DOC") || 
                         unsigned.Contains("BI THU") || unsigned.Contains("TRUONG PHONG") || unsigned.Contains("TRUONG BAN") || 
                         unsigned.Contains("HIEU TRUONG") || unsigned.Contains("CHI HUY TRUONG") || unsigned.Contains("CHINH UY") || 
                         unsigned.Contains("CUC TRUONG") || unsigned.Contains("BO TRUONG") || unsigned.Contains("THU TRUONG") || 
                         unsigned.Contains("CHU NHIEM") || unsigned.Contains("TONG GIAM DOC") || unsigned.Contains("DAI DIEN"))
                {
                    if (string.IsNullOrEmpty(data.Title)) data.Title = l;
                }
                else if (i == rightColList.Count - 1 && l.Length >= 4 && l.Length <= 40 && !unsigned.Contains("KY") && !unsigned.Contains("DONG DAU"))
                {
                    // Only the final right-hand line can be the name, and only if it has 4 to 40
                    // characters and its unaccented form lacks "KY" and "DONG DAU".
                    prospectiveName = l;
                }
                else
                {
                    reserved.Add(l);
                }
            }

            // Gán Thẩm quyền và Chức vụ nếu chưa tách được rõ ràng
            if (string.IsNullOrEmpty(data.Title) && reserved.Count > 0)
            {
                // Reserved lines fill the title only when no position keyword matched. One line
                // becomes the title. With several, the first becomes the authority if still empty,
                // the last becomes the title, and lines in between are dropped.
                if (reserved.Count == 1)
                {
                    data.Title = reserved[0];
                }
                else
                {
                    if (string.IsNullOrEmpty(data.Authority)) data.Authority = reserved[0];
                    data.Title = reserved[reserved.Count - 1];
                }
            }

            // Without a name candidate, the signer gets a placeholder that depends only on whether
            // the pack is the party pack.
            data.SignerName = !string.IsNullOrEmpty(prospectiveName) ? prospectiveName : (rulePack == RulePackType.RegulationParty ? "Nguyễn Văn A" : "Trần Văn B");
            // If there is still no title, the party pack gets party defaults and every other pack,
            // military included, gets the people's committee defaults. An authority already found
            // is kept.
            if (string.IsNullOrEmpty(data.Title))
            {
                if (rulePack == RulePackType.RegulationParty) 
                {
                    if (string.IsNullOrEmpty(data.Authority)) data.Authority = "T/M BAN CHẤP HÀNH";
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
        /// Phân tích và thu thập TitleAbstractData (Trích yếu / Loại hình tài liệu, V/v công văn).
        /// </summary>
        public static TitleAbstractData ExtractTitleAbstractData(Word.Document doc)
        {
            // A null document returns an empty TitleAbstractData.
            var data = new TitleAbstractData();
            if (doc == null) return data;

            int scanLimit = Math.Min(doc.Paragraphs.Count, 25);
            int titleIdx = -1;

            // 1. Quét 25 đoạn văn bản đầu tiên tìm tiêu đề loại hình tài liệu
            for (int p = 1; p <= scanLimit; p++)
            {
                var para = doc.Paragraphs[p];
                // Paragraphs inside tables, such as a header table, are skipped so their text is
                // never taken for the title.
                if (para.Range.Tables.Count > 0) continue;
                
                string pText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                if (string.IsNullOrEmpty(pText)) continue;
                
                string pUnsigned = ConvertToUnsigned(pText).ToUpperInvariant();
                // The first paragraph accepted as a title becomes the upper-cased DocumentType,
                // and its index marks where the subject starts.
                if (HeaderRebuilder.IsDocumentTitle(pText))
                {
                    data.DocumentType = pText.ToUpperInvariant();
                    data.IsDispatch = false;
                    titleIdx = p;
                    break;
                }
                else if (RegexPatterns.DispatchSubject.IsMatch(pText) || pUnsigned.StartsWith("V/V ") || pUnsigned.StartsWith("V/V:"))
                {
                    // A dispatch subject line found before any type heading returns at once. It
                    // sets IsDispatch, uses that single line as SubjectText and leaves
                    // DocumentType unset.
                    data.IsDispatch = true;
                    data.SubjectText = pText;
                    return data;
                }
            }

            // 2. Thu thập trích yếu bên dưới tiêu đề văn bản
            if (titleIdx > 0)
            {
                List<string> trichyeuLines = new List<string>();
                // The subject comes from at most five paragraphs after the title, capped at the
                // document end; a title at paragraph 8 scans 9 to 13. Empty and separator lines
                // are skipped but still use up part of that window.
                int trichyeuScan = Math.Min(doc.Paragraphs.Count, titleIdx + 5);
                for (int p = titleIdx + 1; p <= trichyeuScan; p++)
                {
                    var para = doc.Paragraphs[p];
                    // A table right after the title ends the subject, as does a legal-ground or
                    // numbered-section opening checked below.
                    if (para.Range.Tables.Count > 0) break;
                    
                    string pText = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    if (string.IsNullOrEmpty(pText) || HeaderRebuilder.IsSeparatorLine(pText)) continue;
                    
                    if (RegexPatterns.LegalGround.IsMatch(pText) || pText.StartsWith("Căn cứ ") || pText.StartsWith("Điều ") || pText.StartsWith("I.") || pText.StartsWith("1."))
                    {
                        break;
                    }
                    
                    trichyeuLines.Add(pText);
                }
                // Lines are joined with CR LF; when none qualify, SubjectText becomes an empty
                // string.
                data.SubjectText = string.Join("\r\n", trichyeuLines.ToArray());
            }

            // If neither a title nor a dispatch subject appears in the first 25 paragraphs,
            // DocumentType and SubjectText are not set here.
            return data;
        }
    }
}
