/*
 * Formats every table in a document from a TablePreset: rows centred on the page, Times New Roman
 * black text, cell padding, rows kept whole across pages and a repeating, resized first row.
 * FormatTables goes through the tables by 1-based index, hands each to FormatSingleTable and
 * releases it afterwards. FormatSingleTable first asks IsMetadataTable whether a small two-column
 * table is a document header block; if so, it only removes the borders and stops. Errors are
 * caught per table, so one failing table leaves the rest formatted.
 */
using System;
using MelleRix.Core.Models;
using Microsoft.Office.Interop.Word;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Оформление таблиц: шрифт, выравнивание, отступы ячеек и повтор заголовка.
    /// </summary>
    public static class TableFormatter
    {
        /// <summary>
        /// Makes no change when either argument is null.
        /// </summary>
        public static void FormatTables(Document doc, TablePreset preset)
        {
            if (doc == null || preset == null) return;

            Tables tables = null;
            try
            {
                tables = doc.Tables;
                int count = tables.Count;
                for (int i = 1; i <= count; i++)
                {
                    Table tbl = null;
                    try
                    {
                        tbl = tables[i];
                        FormatSingleTable(tbl, preset);
                    }
                    catch { }
                    finally { ComReleaser.Release(ref tbl); }
                }
            }
            catch { }
            finally { ComReleaser.Release(ref tables); }
        }

        private static void FormatSingleTable(Table table, TablePreset preset)
        {
            if (table == null) return;

            Rows rows = null;
            Row firstRow = null;
            Range rngTable = null;
            try
            {
                rows = table.Rows;
                int rowCount = rows.Count;
                int colCount = table.Columns.Count;

                // Centring is tried first in its own try, so it also applies to the header-block
                // tables that return below, and a failure here does not skip the rest.
                try { rows.Alignment = WdRowAlignment.wdAlignRowCenter; } catch { }

                // Таблица-шапка документа (две колонки, не больше четырёх строк)
                // остаётся без границ и дальше не оформляется.
                if (colCount == 2 && rowCount <= 4 && IsMetadataTable(table))
                {
                    // Only the borders are turned off; font, padding and heading settings stay as
                    // they were.
                    table.Borders.Enable = (int)WdTriState.wdFalse;
                    return;
                }

                // Шрифт таблицы: Times New Roman, чёрный.
                rngTable = table.Range;
                rngTable.Font.Name        = "Times New Roman";
                rngTable.Font.ColorIndex  = WdColorIndex.wdBlack;

                // Set again outside the inner try, so on this path a failure here ends the
                // remaining formatting of this table.
                rows.Alignment = WdRowAlignment.wdAlignRowCenter;

                // Padding values are passed in points as given, with no checks.
                table.TopPadding    = preset.CellPaddingTopPt;
                table.BottomPadding = preset.CellPaddingBottomPt;
                table.LeftPadding   = preset.CellPaddingLeftPt;
                table.RightPadding  = preset.CellPaddingRightPt;

                // Запрет разрыва строк на границе страниц.
                if (preset.CantSplit)
                {
                    // Applied only when CantSplit is true; otherwise the table keeps its current
                    // row-break setting.
                    rows.AllowBreakAcrossPages = (int)WdTriState.wdFalse;
                }

                // Повтор заголовка таблиц на следующем листе.
                if (preset.RepeatHeader && rowCount > 1)
                {
                    // Needs at least two rows; a one-row table gets no heading. The heading size
                    // and bold are applied only here, so with RepeatHeader off or a single row,
                    // the first row keeps its current size and weight.
                    firstRow = rows[1];
                    firstRow.HeadingFormat = (int)WdTriState.wdTrue;
                    Range rngHeader = null;
                    try
                    {
                        rngHeader = firstRow.Range;
                        rngHeader.Font.Size = preset.HeaderFontSizePt;
                        rngHeader.Font.Bold = preset.HeaderBold
                            ? (int)WdTriState.wdTrue
                            : (int)WdTriState.wdFalse;
                    }
                    catch { }
                    finally { ComReleaser.Release(ref rngHeader); }
                }
            }
            catch { }
            finally
            {
                ComReleaser.Release(ref rngTable);
                ComReleaser.Release(ref firstRow);
                ComReleaser.Release(ref rows);
                // table освобождается вызывающей стороной.
            }
        }

        /// <summary>
        /// True only when the table text is non-empty and matches at least one of the five patterns
        /// in Core.Common.RegexPatterns. Any exception while reading the text or matching gives
        /// false, so the table is then formatted normally.
        /// </summary>
        private static bool IsMetadataTable(Table table)
        {
            try
            {
                string txt = table.Range.Text;
                if (string.IsNullOrEmpty(txt)) return false;
                if (Core.Common.RegexPatterns.NationalHeader.IsMatch(txt)
                    || Core.Common.RegexPatterns.Motto.IsMatch(txt)
                    || Core.Common.RegexPatterns.PartyHeader.IsMatch(txt)
                    || Core.Common.RegexPatterns.RecipientHeader.IsMatch(txt)
                    || Core.Common.RegexPatterns.YouthUnionHeader.IsMatch(txt))
                    return true;
            }
            catch { }
            return false;
        }
    }
}
