/*
 * Turns text pasted from Excel into a piece archive for an order. It decides whether the first row
 * is a header and pads every row to the width of the widest row.
 */
namespace CydaRel.Core;

/// <summary>物理订单附带的配料图纸 Excel：部件级材料表（编号 / 材料 / 长 / 高 / 宽 / 厚 / 数量 / 面积 / 部位 / 加工 / 备注）。</summary>
public static class PieceListPaste
{
    private static readonly string[] HeaderWords = { "编号", "材料", "长", "高", "宽", "厚", "数量", "面积", "部位", "加工", "备注", "序号", "规格", "名称" };

    /// <summary>标准列见 <see cref="PieceTableView.Headers"/>。</summary>
    public static readonly string[] StandardHeaders = PieceTableView.Headers;

    public static PieceArchive? ToArchive(string text, string orderId)
    {
        var rows = TablePaste.ParseRows(text);
        if (rows.Count == 0) return null;

        var width = rows.Max(r => r.Count);
        var first = rows[0];
        // A header needs a known word and a majority of non-numeric cells. For example,
        // ["编号","材料","600","2"] has 2 non-numeric cells of 4, and 2 > 2 fails, so it is read as
        // data.
        bool hasHeader = first.Any(c => HeaderWords.Any(w => c.Contains(w, StringComparison.Ordinal)))
            && first.Count(c => TablePaste.Number(c) is null) > first.Count / 2;

        // Blank header cells and columns past the header row get "列N". Without a header, columns
        // take the standard names by position.
        var headers = hasHeader
            ? Enumerable.Range(0, width).Select(i => i < first.Count && first[i].Length > 0 ? first[i] : "列" + (i + 1)).ToList()
            : Enumerable.Range(0, width).Select(i => i < StandardHeaders.Length ? StandardHeaders[i] : "列" + (i + 1)).ToList();
        var body = (hasHeader ? rows.Skip(1) : (IEnumerable<List<string>>)rows)
            .Select(r => Enumerable.Range(0, width).Select(i => i < r.Count ? r[i] : "").ToList()).ToList();
        // A paste holding only a header row also yields null.
        if (body.Count == 0) return null;

        return new PieceArchive { OrderId = orderId, ImportedAt = DateTime.Now, Title = "从 Excel 粘贴", Headers = headers, Rows = body };
    }
}
