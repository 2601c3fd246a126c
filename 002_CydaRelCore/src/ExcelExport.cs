/*
 * Writes each DataTable of a report to its own worksheet: title in row 1, summary in row 2, column
 * headers in row 4 and data from row 5. After the cells are typed by their runtime values, the
 * block gets borders, a frozen header, fitted widths and an optional bold total row. The workbook
 * is saved once, after all sheets are built.
 */
using System.Data;
using ClosedXML.Excel;

namespace CydaRel.Core;

/// <summary>统计报表导出 Excel：列头加粗 + 底色、冻结表头、数字右对齐带千分位、合计行加粗。</summary>
public static class ExcelExport
{
    public static void Save(Report report, string path)
    {
        using var wb = new XLWorkbook();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataTable table in report.Tables)
        {
            var name = SheetName(table.TableName, used);
            var ws = wb.Worksheets.Add(name);
            ws.Cell(1, 1).Value = report.Title;
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;
            ws.Cell(2, 1).Value = report.Summary;
            ws.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;

            const int header = 4;
            for (var c = 0; c < table.Columns.Count; c++)
            {
                var cell = ws.Cell(header, c + 1);
                cell.Value = table.Columns[c].ColumnName;
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF2FB");
            }
            for (var r = 0; r < table.Rows.Count; r++)
                for (var c = 0; c < table.Columns.Count; c++)
                {
                    var cell = ws.Cell(header + 1 + r, c + 1);
                    var val = table.Rows[r][c];
                    switch (val)
                    {
                        // Only decimal and int stay numeric, with decimals shown with thousands
                        // separators and two places; DBNull leaves the cell empty and every other
                        // type is written as text.
                        case decimal d: cell.Value = d; cell.Style.NumberFormat.Format = "#,##0.00"; break;
                        case int i: cell.Value = i; break;
                        case DBNull: break;
                        default: cell.Value = val.ToString(); break;
                    }
                }
            // 合计行（最后一行）加粗
            if (table.ExtendedProperties["HasTotal"] is true && table.Rows.Count > 0)
                ws.Row(header + table.Rows.Count).Style.Font.Bold = true;
            // Spans at least one row below the header, so an empty table still gets a boxed header
            // row.
            var block = ws.Range(header, 1, header + Math.Max(table.Rows.Count, 1), table.Columns.Count);
            block.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            block.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.SheetView.FreezeRows(header);
            // Fitting only from the header row to the last data row keeps the long title in row 1
            // from widening column 1; each width then gains 2 and is capped at 60.
            ws.Columns(1, table.Columns.Count).AdjustToContents(header, header + table.Rows.Count);
            foreach (var col in ws.Columns(1, table.Columns.Count))
                col.Width = Math.Min(col.Width + 2, 60);
        }
        wb.SaveAs(path);
    }

    /// <summary>Excel 工作表名限制（最长 31，禁 []:*?/\）+ 重名去重（不分大小写）。</summary>
    private static string SheetName(string name, HashSet<string> used)
    {
        var clean = new string([.. name.Where(ch => !"[]:*?/\\".Contains(ch))]);
        // Truncating to 28 characters leaves room for a numeric suffix within Excel's 31-character
        // limit; a repeated "Sales" becomes "Sales2", then "Sales3".
        clean = string.IsNullOrWhiteSpace(clean) ? "表" : clean[..Math.Min(clean.Length, 28)];
        var candidate = clean;
        for (var i = 2; !used.Add(candidate); i++)
            candidate = $"{clean}{i}";
        return candidate;
    }
}
