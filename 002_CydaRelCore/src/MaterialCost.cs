/*
 * Adds up material cost per order. The Cost of each used, non-deleted slab is charged to its
 * UsedOrderId, and the Cost of each live child slab is credited back to the order its used parent
 * went to. Stock ledger Out and Return rows linked to an order add the negated ledger amount as
 * auxiliary cost.
 */
using System.Collections.Generic;
using System.Linq;

namespace CydaRel.Core;

/// <summary>
/// 订单「材料成本」计算：板材成本与辅料成本，按订单汇总。
/// </summary>
public static class MaterialCost
{
    /// <summary>
    /// (slabCost, auxCost) keyed by OrderId.
    /// </summary>
    public static Dictionary<string, (decimal SlabCost, decimal AuxCost)> ByOrder(
        IReadOnlyList<Slab> slabs, IReadOnlyList<StockMove> moves)
    {
        var map = new Dictionary<string, (decimal Slab, decimal Aux)>();
        // Deleted slabs are left out both as charges and as parents for the credit-back lookup.
        var alive = slabs.Where(s => !s.IsDeleted).ToList();
        var byId = alive.ToDictionary(s => s.Id);

        // Only slabs with status "已用" and a set UsedOrderId are charged.
        foreach (var slab in alive.Where(s => s.Status == "已用" && s.UsedOrderId != null))
            Add(map, slab.UsedOrderId!, slab.Cost, 0);
        // 子板成本从母板所用订单中扣回
        foreach (var slab in alive.Where(s => s.ParentId != null))
            if (byId.TryGetValue(slab.ParentId!, out var parent) && parent.Status == "已用" && parent.UsedOrderId != null)
                Add(map, parent.UsedOrderId!, -slab.Cost, 0);

        // 出库/退库流水按账本金额计入辅料成本
        foreach (var row in StockLedger.Replay(moves)
            .Where(r => r.Move.OrderId != null && r.Move.Kind is StockMove.Out or StockMove.Return))
            Add(map, row.Move.OrderId!, 0, -row.Amount);

        // Orders with no slabs and no linked stock rows have no entry in the map.
        return map;
    }

    static void Add(Dictionary<string, (decimal, decimal)> map, string? orderId, decimal slab, decimal aux)
    {
        // The first addition for an order starts from (0, 0). For example, an Out of -2 units at
        // an average of 50 has an amount of -100 and so adds +100 of auxiliary cost.
        var cur = map.GetValueOrDefault(orderId!);
        map[orderId!] = (cur.Item1 + slab, cur.Item2 + aux);
    }
}
