/*
 * Holds one order's piece table, imported from the clipboard or pasted from Excel. It also
 * provides a caption line and a piece count derived from the table.
 */
namespace CydaRel.Core;

/// <summary>一个物理订单带回来的配料图档案。和主清单是两码事。</summary>
public sealed class PieceArchive
{
    public string Id { get; set; } = Customer.NewId();
    public string OrderId { get; set; } = "";
    public DateTime ImportedAt { get; set; }
    public string Title { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public List<string> Headers { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();

    public string Caption => $"{ImportedAt:yyyy-MM-dd HH:mm}\u3000{PieceCount} 块\u3000{Path.GetFileName(DrawingPath)}";

    /// <summary>块数 = 各行数量之和。人造石与成品条行、空行不计；数量列为空的行按一块计。</summary>
    public int PieceCount
    {
        get
        {
            // The count reads PieceTableView.Build's output, not the raw Headers and Rows, so the
            // "编号" and "数量" lookups use that view's column names. A missing column gives -1.
            var v = PieceTableView.Build(this);
            int iNo = v.Headers.ToList().IndexOf("编号");
            int iQty = v.Headers.ToList().IndexOf("数量");
            decimal n = 0;
            foreach (var r in v.Rows)
            {
                var no = iNo >= 0 ? r[iNo].Trim() : "";
                if (no == "人造石" || no.EndsWith("条", StringComparison.Ordinal)) continue;
                if (r.All(c => c.Length == 0)) continue;
                // For quantities "2", "" and "1.5", n = 2 + 1 + 1.5 = 4.5, which rounds away from
                // zero to 5. A non-empty, non-numeric quantity adds 0.
                n += iQty >= 0 && r[iQty].Length > 0 ? TablePaste.Number(r[iQty]) ?? 0 : 1;
            }
            return (int)Math.Round(n, MidpointRounding.AwayFromZero);
        }
    }
}
