/*
 * Turns tab-separated text copied from Excel into slab rows for the stock-in grid. TablePaste.Map
 * lines the cells up with SlabFields by their headers, or without headers by position from the
 * grid column the paste starts at; SlabFields therefore lists the fields in the grid's column
 * order. Rows with neither a length nor a height are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using CydaRel.Core;

namespace CydaRel;

/// <summary>从 Excel 粘贴大板明细。</summary>
public static class StockPaste
{
    /// <summary>
    /// 大板表格可粘贴的列，顺序与入库窗口大板表格的列一致（材料、长、高、厚、片数、单价、荒料号）。
    /// 材料的键是 name：TablePaste 按表头对齐时要认出名称列。
    /// </summary>
    public static readonly TablePaste.Field[] SlabFields =
    {
        new("name", "材料", "材料名称", "名称", "品名", "板材", "石材"),
        new("length", "长", "长度"),
        new("height", "高", "高度", "宽", "宽度"),
        new("thickness", "厚", "厚度"),
        new("count", "片数", "数量", "块数"),
        new("cost", "单价", "进价"),
        new("block", "荒料号", "块号", "板号"),
    };

    /// <summary>
    /// 没写材料的行 Material 为 null，由调用方沿用上一行；片数没写按 1 片。
    /// </summary>
    public static List<SlabEntry> ToSlabEntries(string text, int startColumn) =>
        TablePaste.Map(text, SlabFields, startColumn)
            .Select(d => new SlabEntry
            {
                Material = d.GetValueOrDefault("name"),
                Length = TablePaste.Number(d.GetValueOrDefault("length")),
                Height = TablePaste.Number(d.GetValueOrDefault("height")),
                Thickness = TablePaste.Number(d.GetValueOrDefault("thickness")),
                Count = TablePaste.Number(d.GetValueOrDefault("count")) is { } n ? (int)n : 1,
                UnitCost = TablePaste.Number(d.GetValueOrDefault("cost")),
                BlockNo = d.GetValueOrDefault("block"),
            })
            .Where(e => !e.IsBlank)
            .ToList();
}
