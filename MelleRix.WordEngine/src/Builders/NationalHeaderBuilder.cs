/*
 * Builds or refreshes a borderless two-row, two-column table at the start of a Word document. The
 * top row holds the issuing body on the left and, on the right, either the party name or the
 * national motto. The bottom row holds the document number and a place-and-date line. The first
 * table is reused only when it has two columns and its text matches a national or party header
 * pattern; otherwise a new 2x2 table is added at offset 0. Each call overwrites the text of all
 * four cells, so calling again refreshes the heading instead of adding a second one.
 */
using System;
using MelleRix.Core.Common;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;

namespace MelleRix.WordEngine.Builders
{
    public static class NationalHeaderBuilder
    {
        /// <summary>
        /// Returns the header table, or null when doc or profile is null. agency may be null, and
        /// then the names, code prefix and location fall back to defaults. A non-empty
        /// documentNumber or documentDate is written as given instead of the generated placeholder.
        /// </summary>
        public static Microsoft.Office.Interop.Word.Table InsertOrUpdateHeaderTable(Microsoft.Office.Interop.Word.Document doc, ProfileModel profile, AgencyProfile agency, string documentNumber = null, string documentDate = null)
        {
            if (doc == null || profile == null) return null;

            Microsoft.Office.Interop.Word.Range docRange = null;
            Microsoft.Office.Interop.Word.Table table = null;
            try
            {
                // Attempt to find existing header table
                if (doc.Tables.Count > 0)
                {
                    // Word collections are 1-based, so index 1 is the first table in the document.
                    var firstTable = doc.Tables[1];
                    if (firstTable.Columns.Count == 2)
                    {
                        string tableText = firstTable.Range.Text;
                        // Only the table's text decides reuse. A two-column table without header
                        // text is left alone, and the new table is inserted above it.
                        if (RegexPatterns.NationalHeader.IsMatch(tableText) || RegexPatterns.PartyHeader.IsMatch(tableText))
                        {
                            table = firstTable;
                        }
                    }
                }

                if (table == null)
                {
                    // Insert a new table at the start of the document
                    if (doc.Tables.Count > 0 && doc.Tables[1].Range.Start == 0)
                    {
                        // Splitting before row 1 puts an empty paragraph above the first table.
                        doc.Tables[1].Split(1);
                    }
                    docRange = doc.Range(0, 0);
                    // A collapsed range at offset 0 puts the new table before any existing
                    // content.
                    table = doc.Tables.Add(docRange, 2, 2);
                }

                // Setup table formatting
                table.Borders.Enable = 0; // No borders
                table.Rows.Alignment = Microsoft.Office.Interop.Word.WdRowAlignment.wdAlignRowCenter;
                table.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                // The widths are percentages of the available width. The column shares add up to
                // 100 (45 + 55), and the right column, which holds the longer motto line, gets
                // more room.
                table.PreferredWidth = 100f;

                table.Columns[1].PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                table.Columns[1].PreferredWidth = 45f;

                table.Columns[2].PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                table.Columns[2].PreferredWidth = 55f;

                // Left Cell: Agency Name
                var leftCell = table.Cell(1, 1);
                var leftRange = leftCell.Range;
                leftRange.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                leftRange.ParagraphFormat.SpaceBefore = 0f;
                leftRange.ParagraphFormat.SpaceAfter = 0f;
                leftRange.ParagraphFormat.LineSpacingRule = Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceSingle;

                string parentAgency = agency?.ParentAgency ?? "";
                string agencyName = agency?.AgencyName ?? "";

                if (!string.IsNullOrEmpty(parentAgency))
                {
                    // "\r" is Word's paragraph mark, so this assignment splits the cell into two
                    // paragraphs, which Paragraphs[1] and Paragraphs[2] then address separately.
                    leftRange.Text = parentAgency.ToUpperInvariant() + "\r" + agencyName.ToUpperInvariant();
                    // Paragraph 1 is parent (13pt, not bold), Paragraph 2 is agency name (13pt, bold)
                    leftRange.Paragraphs[1].Range.Font.Size = 13f;
                    // In Word interop, 0 means false and -1 means true for Bold, Italic and
                    // similar font flags.
                    leftRange.Paragraphs[1].Range.Font.Bold = 0;
                    leftRange.Paragraphs[2].Range.Font.Size = 13f;
                    leftRange.Paragraphs[2].Range.Font.Bold = -1;
                }
                else
                {
                    // With no parent agency, the single line is bold. When agency is null,
                    // agencyName is empty, so the cell ends up empty.
                    leftRange.Text = agencyName.ToUpperInvariant();
                    leftRange.Font.Size = 13f;
                    leftRange.Font.Bold = -1;
                }

                // Right Cell: Lead Party or Independence format
                var rightCell = table.Cell(1, 2);
                var rightRange = rightCell.Range;
                rightRange.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                rightRange.ParagraphFormat.SpaceBefore = 0f;
                rightRange.ParagraphFormat.SpaceAfter = 0f;
                rightRange.ParagraphFormat.LineSpacingRule = Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceSingle;

                // The rule pack picks the right-hand heading. Party documents get one bold 15pt
                // line; every other pack gets the two-line national motto, with the second line
                // underlined.
                if (profile.RulePack == Core.Enums.RulePackType.PartyDocuments)
                {
                    rightRange.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
                    rightRange.Font.Size = 15f;
                    rightRange.Font.Bold = -1;
                }
                else
                {
                    rightRange.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM" + "\r" + "Độc lập - Tự do - Hạnh phúc";
                    rightRange.Paragraphs[1].Range.Font.Size = 13f;
                    rightRange.Paragraphs[1].Range.Font.Bold = -1;
                    rightRange.Paragraphs[2].Range.Font.Size = 14f;
                    rightRange.Paragraphs[2].Range.Font.Bold = -1;
                    rightRange.Paragraphs[2].Range.Font.Underline = Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineSingle;
                }

                // Row 2: Doc Number & Doc Date
                var leftRow2Cell = table.Cell(2, 1);
                var leftRow2Range = leftRow2Cell.Range;
                leftRow2Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                // The 4pt space before sets the number and date row apart from the heading row
                // above it.
                leftRow2Range.ParagraphFormat.SpaceBefore = 4f;
                leftRow2Range.ParagraphFormat.SpaceAfter = 0f;
                leftRow2Range.ParagraphFormat.LineSpacingRule = Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceSingle;
                bool isParty = profile.RulePack == Core.Enums.RulePackType.PartyDocuments;
                leftRow2Range.Font.Size = isParty ? 14f : 13f;
                leftRow2Range.Font.Bold = 0;

                // The agency's own prefix wins; otherwise the prefix is "ĐU" for party documents
                // and "UBND" for the rest. Example: with no agency, a non-party profile and no
                // documentNumber, the cell reads "Số: .../UBND".
                string codePrefix = agency != null && !string.IsNullOrEmpty(agency.CodePrefix) ? agency.CodePrefix : (isParty ? "ĐU" : "UBND");
                string docNumBlock = !string.IsNullOrEmpty(documentNumber) 
                    ? documentNumber 
                    : (isParty ? $"Số     -{codePrefix}" : $"Số: .../{codePrefix}");
                
                leftRow2Range.Text = docNumBlock;

                var rightRow2Cell = table.Cell(2, 2);
                var rightRow2Range = rightRow2Cell.Range;
                rightRow2Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                rightRow2Range.ParagraphFormat.SpaceBefore = 4f;
                rightRow2Range.ParagraphFormat.SpaceAfter = 0f;
                rightRow2Range.ParagraphFormat.LineSpacingRule = Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceSingle;
                rightRow2Range.Font.Size = 14f;
                rightRow2Range.Font.Italic = -1;
                rightRow2Range.Font.Bold = 0;

                string location = agency != null && !string.IsNullOrEmpty(agency.Location) ? agency.Location : "...";
                var today = DateTime.Today;
                // D2 pads the day and month to two digits. Example: day 5 of month 3 gives "ngày
                // 05 tháng 03", followed by the four-digit year and preceded by the location or
                // "...".
                string docDate = !string.IsNullOrEmpty(documentDate) 
                    ? documentDate 
                    : $"{location}, ngày {today.Day:D2} tháng {today.Month:D2} năm {today.Year}";

                rightRow2Range.Text = docDate;

                return table;
            }
            catch
            {
                // A failure at any step is swallowed. The caller then gets whatever table was
                // found or created so far, possibly only partly filled, or null if neither step
                // was reached.
                return table;
            }
            finally
            {
                // docRange is non-null only when a new table was inserted, so a reused table
                // leaves nothing to release here. The returned table is not passed to the
                // releaser.
                Interop.ComReleaser.Release(ref docRange);
            }
        }
    }
}
