/*
 * Tables pasted from Excel: rows with quoted cells, order lines and price items by header or by
 * position, and the leading number read from a cell.
 */
using CydaRel.Core;

namespace CydaRel.Tests.Core;

public class TablePasteTests
{
    [Fact]
    public void ParseRows_KeepsQuotedTabsAndNewlines_DropsBlankRows()
    {
        // The quoted cell keeps its tab, and doubled quotes become one quote. " 3 " is trimmed.
        // The row holding only a tab counts as blank and is dropped.
        var rows = TablePaste.ParseRows("名称\t数量\r\n\"台面\t左\"\t2\n\t\n\"He said \"\"hi\"\"\"\t 3 \n");
        Assert.Equal(3, rows.Count);
        Assert.Equal(["名称", "数量"], rows[0]);
        Assert.Equal(["台面\t左", "2"], rows[1]);
        Assert.Equal(["He said \"hi\"", "3"], rows[2]);
    }

    [Fact]
    public void ToLines_MapsHeadersAndInfersKinds()
    {
        var text = "类别\t名称（规格）\t数量\t单位\t单价\t金额\n"
                 + "\t亚洲灰\t2.5\t㎡\t￥300\t\n"
                 + "\t开孔\t3\t个\t20\t100\n"
                 + "其他\t运费\t1\t次\t50\t50\n"
                 + "\t胶水\t1\t支\t\t\n"
                 + "\t合计\t\t\t\t900";
        // The name column is found through the header 名称（规格）. 亚洲灰 has no amount, so it gets 2.5 ×
        // 300 = 750 once ￥ is stripped. 开孔's given 100 differs from 3 × 20 = 60, so it is kept and
        // marked manual. 运费's 50 equals 1 × 50, so it is not marked. 胶水 takes its kind from the
        // callback. The 合计 row yields no line.
        var lines = TablePaste.ToLines(text, 0, name => name == "胶水" ? "材料" : null);
        Assert.Equal([("材料", "亚洲灰", 750m, false), ("加工", "开孔", 100m, true), ("其他", "运费", 50m, false), ("材料", "胶水", 0m, false)],
            lines.Select(l => (l.Kind, l.ItemName, l.Amount, l.AmountManual)));
    }

    [Fact]
    public void ToLines_WithoutHeaders_MapsByPositionFromTheStartColumn()
    {
        // With no header row, cells are read by position as name, quantity, unit and unit price,
        // and the amount is 2 × 100.
        var line = Assert.Single(TablePaste.ToLines("台面\t2\t㎡\t100", 1, _ => null));
        Assert.Equal(("台面", 2m, "㎡", 100m, 200m), (line.ItemName, line.Qty, line.Unit, line.UnitPrice, line.Amount));
    }

    [Fact]
    public void ToPriceItems_KeepsNamedRows()
    {
        // The 磨边 row has a blank type and comes out as 加工. The row with no name is dropped.
        var items = TablePaste.ToPriceItems("名称\t单价\t类型\n磨边\t12.5元\t\n\t5\t\n台面\t300\t材料", 0);
        Assert.Equal([("加工", "磨边", 12.5m), ("材料", "台面", 300m)], items.Select(i => (i.Kind, i.Name, i.Price!.Value)));
    }

    /// <summary>
    /// Currency signs, thousand separators and trailing text are passed over. Text before the
    /// number, as in 约12, gives null.
    /// </summary>
    [Theory]
    [InlineData("¥1,234.50元", 1234.5)]
    [InlineData(" -3 ", -3.0)]
    [InlineData("约12", null)]
    [InlineData("", null)]
    public void Number_ReadsTheLeadingNumber(string text, double? expected)
        => Assert.Equal(expected, TablePaste.Number(text) is { } n ? (double)n : null);
}
