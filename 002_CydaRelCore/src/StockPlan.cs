/*
 * Builds a per-material stock plan for one order by comparing contracted material areas against
 * slab stock. Build first groups the order's material lines by the stock item that Match finds for
 * them. It then adds zero-demand groups for items that already have slabs reserved or used by this
 * order. For each group it reports the required area including loss, plus the count and area of
 * reserved, used and free slabs. Deleted items and slabs never take part.
 */
namespace CydaRel.Core;

/// <summary>
/// 一种料的备料情况：合同面积、含损耗的净需求、这单已预留 / 已切用的板和库里还空着的板。
/// Shortage is what is still to be prepared, net of reserved and used area; State says it in words.
/// </summary>
public sealed record MaterialNeed(
    string Name, StockItem? Item, decimal OrderArea, decimal NeedArea,
    int ReservedCount, decimal ReservedArea, int UsedCount, decimal UsedArea,
    int AvailableCount, decimal AvailableArea)
{
    public decimal Shortage => Math.Max(0m, NeedArea - ReservedArea - UsedArea);

    public string State =>
        Item == null ? "库存里没有这种料"
        : Shortage == 0 ? (OrderArea == 0 ? "合同没写这种料" : "已备齐")
        : AvailableArea >= Shortage ? $"待备 {Shortage:0.##}㎡（库存够）"
        : $"缺 {Shortage - AvailableArea:0.##}㎡";
}

/// <summary>备料计划：把合同的材料明细，对比库存现有板材，算出还差什么。</summary>
public static class StockPlan
{
    /// <summary>
    /// IsArea trims the unit and compares it case-insensitively against this list; a null unit is
    /// never an area.
    /// </summary>
    private static readonly string[] AreaUnits = { "㎡", "m2", "m²", "平方", "平米", "平方米" };

    public static bool IsArea(string? unit) =>
        unit != null && AreaUnits.Contains(unit.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>去掉空白和括号，便于比较「合同写的料」和「库存里的料」。</summary>
    private static string Norm(string? text) => new(
        (text ?? "").Where(c => !char.IsWhiteSpace(c) && c is not '(' and not ')' and not '（' and not '）').ToArray());

    /// <summary>把合同材料行匹配到库存物料：全等优先，再退到「库存物料名是合同料名的一部分」，取最长的那个，同长时规格也对上的优先。</summary>
    public static StockItem? Match(string lineName, IEnumerable<StockItem> items)
    {
        // Both sides go through Norm, so "亚洲灰 (哑光)" and "亚洲灰哑光" compare equal.
        var name = Norm(lineName);
        if (name.Length == 0) return null;
        // Only live slab items are candidates, so a name that matches a non-slab item returns
        // null.
        var slabs = items.Where(i => i.IsSlab && !i.IsDeleted).ToList();
        // An exact match on Name+Spec or DisplayName wins outright. Otherwise the longest stock
        // Name contained in the line name wins. On equal length, a candidate whose Spec also
        // appears in the line name sorts first, because true orders above false when descending.
        return slabs.FirstOrDefault(i => Norm(i.Name + i.Spec) == name || Norm(i.DisplayName) == name)
               ?? slabs.Where(i => Norm(i.Name).Length > 0 && name.Contains(Norm(i.Name), StringComparison.OrdinalIgnoreCase))
                       .OrderByDescending(i => Norm(i.Name).Length)
                       .ThenByDescending(i => !string.IsNullOrEmpty(i.Spec) && name.Contains(Norm(i.Spec), StringComparison.OrdinalIgnoreCase))
                       .FirstOrDefault();
    }

    /// <summary>算备料计划。只收「材料」行，面积只算面积类单位——板材按面积算，要打的洞板等加工不属于板材用量。</summary>
    public static IReadOnlyList<MaterialNeed> Build(
        string orderId, IReadOnlyList<OrderLine> lines, IReadOnlyList<StockItem> items,
        IReadOnlyList<Slab> slabs, decimal lossRate)
    {
        var live = slabs.Where(s => !s.IsDeleted).ToList();
        var liveById = live.ToDictionary(s => s.Id);

        // 按「物料」归堆合同需求。料可能写得_细一点（大理石 vs 亚洲灰），就归到能认出来的物料上。
        var groups = new List<(string key, StockItem? item, decimal area)>();
        // Only lines of kind "材料" that have a non-blank name count; all other kinds add nothing.
        foreach (var l in lines.Where(l => l.Kind == "材料" && !string.IsNullOrWhiteSpace(l.ItemName)))
        {
            var item = Match(l.ItemName, items);
            // A non-area unit or a missing Qty still creates the group, but it contributes 0 area.
            var area = IsArea(l.Unit) ? l.Qty ?? 0 : 0m;
            // Matched lines group by item Id. Unmatched lines group only with other unmatched
            // groups that have the same trimmed name.
            var idx = groups.FindIndex(g => item == null ? g.item == null && g.key == l.ItemName.Trim() : g.item?.Id == item.Id);
            // List elements are value tuples, so the summed area has to be written back as a whole
            // new tuple.
            if (idx >= 0) groups[idx] = (groups[idx].key, groups[idx].item, groups[idx].area + area);
            else groups.Add((item?.DisplayName ?? l.ItemName.Trim(), item, area));
        }
        // 有板的物料、合同却没写它的需求：也要算出来，别让它从计划上消失
        foreach (var itemId in live.Where(s => s.ReservedOrderId == orderId || s.UsedOrderId == orderId)
                                   .Select(s => s.ItemId).Distinct())
        {
            // Groups are only added here for items with no demand group yet. An Id missing from
            // items is skipped.
            if (groups.All(g => g.item?.Id != itemId))
            {
                var item = items.FirstOrDefault(i => i.Id == itemId);
                if (item != null) groups.Add((item.DisplayName, item, 0m));
            }
        }

        // Required area is area × (1 + lossRate/100), rounded to 3 places. For example, 10 ㎡ at
        // lossRate 5 gives 10.5.
        return groups.Select(g =>
        {
            // An unmatched material has no stock item, so all slab counts and areas are 0.
            if (g.item == null)
                return new MaterialNeed(g.key, null, g.area, Round(g.area * (1 + lossRate / 100)),
                                        0, 0, 0, 0, 0, 0);
            var stock = live.Where(s => s.ItemId == g.item.Id).ToList();

            // 这单已预约、还在库的板
            var reserved = stock.Where(s => s.Status == "在库" && s.ReservedOrderId == orderId).ToList();
            // 这单已切用的板
            var used = stock.Where(s => s.Status == "已用" && s.UsedOrderId == orderId).ToList();
            // Child slabs cut from this order's used slabs are found through ParentId. The child
            // may be in any status.
            var usedIds = used.Select(s => s.Id).ToHashSet();

            // 从这单已用板上切出来的子板面积，从已用面积里扣
            var childArea = live.Where(s => s.ParentId != null && usedIds.Contains(s.ParentId)).Sum(s => s.Area);
            // Free stock means in-stock slabs of this item that no order has reserved.
            var freeStock = stock.Where(s => s.Status == "在库" && s.ReservedOrderId == null).ToList();

            // Used area is net of offcuts. A used slab of 3.0 ㎡ with a 0.8 ㎡ child gives 2.2.
            return new MaterialNeed(
                g.key, g.item, g.area, Round(g.area * (1 + lossRate / 100)),
                reserved.Count,
                reserved.Sum(s => s.Area),
                used.Count,
                used.Sum(s => s.Area) - childArea,
                freeStock.Count,
                freeStock.Sum(s => s.Area));
        }).ToList();
    }

    /// <summary>
    /// Midpoints round away from zero: 10.5005 becomes 10.501.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
}
