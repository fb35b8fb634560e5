/*
 * Builds or refreshes a borderless two-by-two header table at the top of a Word document. The
 * document's first table is reused when it has two columns and its text matches the national,
 * party or youth-union header pattern; otherwise a new table is inserted at position 0. The
 * top-left cell gets the agency lines, and the top-right cell gets either the organization header
 * text or the national title and motto. The bottom-left cell gets the document number and the
 * bottom-right cell gets the location and date. Font sizes come from the profile's component
 * styles, with per-rule-pack fallbacks, and underline shapes are added last from widths taken from
 * the page setup.
 */
using System;
using System.Reflection;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.Core.Rules;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine.Builders
{
    public static class NationalHeaderBuilder
    {
        /// <summary>
        /// Returns null only when doc or profile is null. documentNumber and documentDate replace
        /// the generated placeholders when they are non-empty. If a later step throws, the table is
        /// still returned, possibly only partly filled.
        /// </summary>
        public static Table InsertOrUpdateHeaderTable(Document doc, ProfileModel profile, AgencyProfile agency, string documentNumber = null, string documentDate = null)
        {
            if (doc == null || profile == null)
                return null;

            Range headRange = null;
            Table table = null;
            try
            {
                if (doc.Tables.Count > 0)
                {
                    // Word collections are 1-based, so this is the first table in the document; no
                    // other table is examined.
                    Table existingTable = doc.Tables[1];
                    // A first table that lacks two columns or fails all three patterns is left
                    // alone, and a new header is inserted above the content.
                    if (existingTable.Columns.Count == 2)
                    {
                        string text = existingTable.Range.Text;
                        if (RegexPatterns.NationalHeader.IsMatch(text) ||
                            RegexPatterns.PartyHeader.IsMatch(text) ||
                            RegexPatterns.YouthUnionHeader.IsMatch(text))
                        {
                            table = existingTable;
                        }
                    }
                }

                if (table == null)
                {
                    // A table at the very start first gets an empty paragraph above it, so the
                    // header is not nested in its first cell.
                    int headPos = HeaderRebuilder.EnsureNotAdjacentToTable(doc, 0);
                    headRange = doc.Range(headPos, headPos);
                    // headRange is empty, so the new 2-row, 2-column table starts exactly at
                    // headPos.
                    table = doc.Tables.Add(headRange, 2, 2, Missing.Value, Missing.Value);
                }

                // Zero disables all borders; the visible rules under the header come from the
                // shape lines added at the end.
                table.Borders.Enable = 0;
                table.Rows.Alignment = WdRowAlignment.wdAlignRowCenter;
                table.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                table.PreferredWidth = 100;

                // The column percentages of 45 and 55 add up to the table's 100 percent and match
                // the 0.45 and 0.55 factors used for the shape widths below.
                table.Columns[1].PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                table.Columns[1].PreferredWidth = 45;
                table.Columns[2].PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                table.Columns[2].PreferredWidth = 55;

                Cell cell11 = table.Cell(1, 1);
                Range r11 = cell11.Range;
                r11.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                r11.ParagraphFormat.SpaceBefore = 0;
                r11.ParagraphFormat.SpaceAfter = 0;
                r11.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

                // A null agency or missing names become empty strings, so the cell text is still
                // assigned without null checks.
                string parentAgency = agency?.ParentAgency ?? "";
                string agencyName = agency?.AgencyName ?? "";

                ComponentStyle agencyLineStyle = profile.GetComponentStyle(SemanticRole.IssuingAgency);
                bool isYouthUnion = RulePackTraits.UsesOrganizationHeader(profile.RulePack);
                // A style counts as set only when SizePt is positive. With no style,
                // organization-header packs default to 14 pt and all other packs default to 13 pt.
                float agencyFontSize = (agencyLineStyle != null && agencyLineStyle.SizePt > 0)
                    ? agencyLineStyle.SizePt
                    : (isYouthUnion ? 14 : 13);
                ComponentStyle orgStyle = profile.GetComponentStyle(SemanticRole.SuperiorAgency);
                // The superior-agency line falls back to the agency line's size, so both lines
                // match unless the profile sets a separate size.
                float orgFontSize = (orgStyle != null && orgStyle.SizePt > 0)
                    ? orgStyle.SizePt
                    : agencyFontSize;
                string separator = isYouthUnion ? RulePackTraits.GetAgencySeparator(profile.RulePack) : string.Empty;
                // A leading carriage return puts the separator in its own final paragraph, so it
                // can be styled apart from the agency name.
                string separatorText = isYouthUnion && !string.IsNullOrEmpty(separator)
                    ? "\r" + separator
                    : string.Empty;
                if (!string.IsNullOrEmpty(parentAgency))
                {
                    // Each "\r" in Range.Text starts a new paragraph, so Paragraphs[1] is the
                    // parent agency and Paragraphs[2] is the agency name. In Word, -1 means true
                    // and 0 means false.
                    r11.Text = parentAgency.ToUpperInvariant() + "\r" + agencyName.ToUpperInvariant() + separatorText;
                    r11.Paragraphs[1].Range.Font.Size = orgFontSize;
                    r11.Paragraphs[1].Range.Font.Bold = 0;
                    r11.Paragraphs[2].Range.Font.Size = agencyFontSize;
                    r11.Paragraphs[2].Range.Font.Bold = -1;
                    if (separatorText.Length > 0)
                    {
                        // The separator is the cell's last paragraph; the cell range is read again
                        // after the text assignment so the new paragraph count is used.
                        Range separatorRange = cell11.Range.Paragraphs[cell11.Range.Paragraphs.Count].Range;
                        separatorRange.Font.Size = agencyFontSize;
                        separatorRange.Font.Bold = 0;
                    }
                }
                else
                {
                    // Without a parent agency, the whole cell is bolded first, and then the
                    // separator paragraph, if present, is set back to regular weight.
                    r11.Text = agencyName.ToUpperInvariant() + separatorText;
                    r11.Font.Size = agencyFontSize;
                    r11.Font.Bold = -1;
                    if (separatorText.Length > 0)
                    {
                        Range separatorRange = cell11.Range.Paragraphs[cell11.Range.Paragraphs.Count].Range;
                        separatorRange.Font.Size = agencyFontSize;
                        separatorRange.Font.Bold = 0;
                    }
                }

                Cell cell12 = table.Cell(1, 2);
                Range r12 = cell12.Range;
                r12.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                r12.ParagraphFormat.SpaceBefore = 0;
                r12.ParagraphFormat.SpaceAfter = 0;
                r12.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

                // Organization-header packs take the right-hand text from the rule pack instead of
                // the national title and motto.
                if (isYouthUnion)
                {
                    ComponentStyle partyTitleStyle = profile.GetComponentStyle(SemanticRole.PartyHeader);
                    float partyFontSize = (partyTitleStyle != null && partyTitleStyle.SizePt > 0) ? partyTitleStyle.SizePt : 15;
                    r12.Text = RulePackTraits.GetOrganizationHeaderText(profile.RulePack);
                    r12.Font.Size = partyFontSize;
                    r12.Font.Bold = -1;
                    r12.Font.Underline = WdUnderline.wdUnderlineNone;
                }
                else
                {
                    ComponentStyle rep1Style = profile.GetComponentStyle(SemanticRole.NationalHeader);
                    float rep1FontSize = (rep1Style != null && rep1Style.SizePt > 0)
                        ? rep1Style.SizePt
                        : (profile.RulePack == RulePackType.TT68_2023_BQP ? 13 : 12);

                    ComponentStyle rep2Style = profile.GetComponentStyle(SemanticRole.Motto);
                    float rep2FontSize = (rep2Style != null && rep2Style.SizePt > 0) ? rep2Style.SizePt : 13;

                    r12.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\rĐộc lập - Tự do - Hạnh phúc";
                    r12.Paragraphs[1].Range.Font.Size = rep1FontSize;
                    r12.Paragraphs[1].Range.Font.Bold = -1;
                    r12.Paragraphs[2].Range.Font.Size = rep2FontSize;
                    r12.Paragraphs[2].Range.Font.Bold = -1;
                    r12.Paragraphs[2].Range.Font.Underline = WdUnderline.wdUnderlineNone;
                }

                Cell cell21 = table.Cell(2, 1);
                Range r21 = cell21.Range;
                r21.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                r21.ParagraphFormat.SpaceBefore = 4;
                r21.ParagraphFormat.SpaceAfter = 0;
                r21.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

                // uppercaseCode only selects the fallback size here: 14 pt for organization-header
                // packs, 13 pt otherwise.
                bool uppercaseCode = isYouthUnion;
                ComponentStyle codeStyle = profile.GetComponentStyle(SemanticRole.DocumentNumber);
                float codeFontSize = (codeStyle != null && codeStyle.SizePt > 0)
                    ? codeStyle.SizePt
                    : (uppercaseCode ? 14 : 13);

                r21.Font.Size = codeFontSize;
                r21.Font.Bold = 0;

                // IsYouthUnion is checked separately from UsesOrganizationHeader. The prefix order
                // is the agency's CodePrefix, then "ĐTN" for youth-union packs, then "ĐU" for
                // other organization-header packs, then "UBND".
                bool isYouthUnionCode = RulePackTraits.IsYouthUnion(profile.RulePack);
                string codePrefix = (agency != null && !string.IsNullOrEmpty(agency.CodePrefix))
                    ? agency.CodePrefix
                    : (isYouthUnionCode ? "ĐTN" : (isYouthUnion ? "ĐU" : "UBND"));
                // For example, with no number, no agency prefix and neither flag set, the cell
                // reads "Số: .../UBND".
                string numDoc = !string.IsNullOrEmpty(documentNumber)
                    ? documentNumber
                    : (isYouthUnionCode
                        ? $"Số:     -.../{codePrefix}"
                        : (isYouthUnion ? $"Số     -{codePrefix}" : $"Số: .../{codePrefix}"));

                r21.Text = numDoc;

                Cell cell22 = table.Cell(2, 2);
                Range r22 = cell22.Range;
                r22.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                r22.ParagraphFormat.SpaceBefore = 4;
                r22.ParagraphFormat.SpaceAfter = 0;
                r22.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;

                ComponentStyle locationDateStyle = profile.GetComponentStyle(SemanticRole.DocumentDate);
                float locationFontSize = (locationDateStyle != null && locationDateStyle.SizePt > 0)
                    ? locationDateStyle.SizePt
                    : (profile.RulePack == RulePackType.TT68_2023_BQP || isYouthUnionCode ? 13 : 14);

                r22.Font.Size = locationFontSize;
                r22.Font.Italic = -1;
                r22.Font.Bold = 0;

                string location = (agency != null && !string.IsNullOrEmpty(agency.Location))
                    ? agency.Location
                    : "...";
                // DateTime.Today is the local date. D2 pads the day and month, so day 5 of month 3
                // prints as "ngày 05 tháng 03".
                DateTime now = DateTime.Today;

                string dateText = !string.IsNullOrEmpty(documentDate)
                    ? documentDate
                    : $"{location}, ngày {now.Day:D2} tháng {now.Month:D2} năm {now.Year}";
                r22.Text = dateText;

                // The font name is applied after every cell's text is set, so it covers all four
                // cells.
                table.Range.Font.Name = "Times New Roman";

                try
                {
                    // Converts the 45/55 split into points. For example, a 595 pt page with 85 pt
                    // and 57 pt margins gives 453 pt, split into 203.85 pt and 249.15 pt.
                    float availableW = doc.PageSetup.PageWidth - doc.PageSetup.LeftMargin - doc.PageSetup.RightMargin;
                    float w1 = availableW * 0.45f;
                    float w2 = availableW * 0.55f;
                    // Any failure while drawing the lines is swallowed, so the table is still
                    // returned without them.
                    UnderlineFormatter.EnsureHeaderShapeLines(table, profile.RulePack, w1, w2);
                }
                catch { }

                return table;
            }
            catch
            {
                // Returns whatever table was found or created by the time of the failure; it is
                // null only if the failure happened before a table was assigned.
                return table;
            }
            finally
            {
                // headRange is set only when a new table is inserted and stays null when an
                // existing table is reused. The table itself is not released here because it is
                // returned to the caller.
                ComReleaser.Release(ref headRange);
            }
        }
    }
}
