/*
 * The stock plan an order's material window shows, material cost per order and the weighted
 * average stock ledger, on records the test builds.
 */
using CydaRel.Core;

namespace CydaRel.Tests.Core;

public class StockTests
{
    /// <summary>
    /// Both items are shared by the tests below. Slabs and moves point to them through their Id.
    /// </summary>
    static readonly StockItem Grey = new() { Name = "亚洲灰" }, White = new() { Name = "白麻" };

    /// <summary>
    /// Builds a slab of the given item. By default it is an in-stock 3200 × 1600 slab, which the
    /// plan counts as 5.12 ㎡, so lengths are taken in millimetres.
    /// </summary>
    static Slab Slab(StockItem item, string status = CydaRel.Core.Slab.InStock, string? reserved = null, string? used = null,
        decimal length = 3200, decimal height = 1600, decimal cost = 0, string? parent = null, bool deleted = false)
        => new() { ItemId = item.Id, Status = status, ReservedOrderId = reserved, UsedOrderId = used, Length = length, Height = height,
            Cost = cost, ParentId = parent, IsDeleted = deleted };

    [Fact]
    public void StockPlan_ComparesOrderAreaWithReservedUsedAndFreeSlabs()
    {
        // The used slab is kept in a variable because the 1000 × 1000 offcut below names it as its
        // parent.
        var used = Slab(Grey, CydaRel.Core.Slab.Used, used: "o1");
        // The grey slab reserved for o2 and the deleted grey slab must drop out of every grey
        // count.
        var slabs = new[]
        {
            Slab(Grey, reserved: "o1"), used, Slab(Grey),
            Slab(Grey, length: 1000, height: 1000, parent: used.Id),
            Slab(Grey, reserved: "o2"), Slab(Grey, deleted: true),
            Slab(White, reserved: "o1"),
        };
        OrderLine L(string kind, string name, decimal? qty, string unit) => new() { Kind = kind, ItemName = name, Qty = qty, Unit = unit };
        var lines = new[]
        {
            L("材料", "亚洲灰（哑光）", 8, "㎡"), L("材料", "亚洲灰", 2, "m2"), L("材料", "亚洲灰", 5, "块"),
            L("加工", "亚洲灰", 9, "㎡"), L("材料", " 黑金沙 ", 3, "㎡"), L("材料", "黑金沙", null, "㎡"),
        };

        // Grey trace: the order area of 10 comes from the 8 ㎡ and 2 m2 material lines. The 块 line
        // and the 加工 line add nothing. The last argument, 5, turns 10 into a need of 10.5.
        // Reserved is one 5.12 slab. Used is 5.12 less its 1 ㎡ offcut, giving 4.12. Available is
        // the free slab plus that offcut: 2 slabs and 6.12. The shortage is 10.5 − 5.12 − 4.12 =
        // 1.26, which the 6.12 available covers.
        var plan = StockPlan.Build("o1", lines, [Grey, White], slabs, 5).ToDictionary(n => n.Name);

        // Names from the lines come first, in line order, and the blank-padded name is trimmed
        // into the same entry. A stock item reserved for the order but absent from the lines
        // follows them.
        Assert.Equal(["亚洲灰", "黑金沙", "白麻"], plan.Keys);
        var grey = plan["亚洲灰"];
        Assert.Equal((10m, 10.5m, 1, 5.12m, 1, 4.12m, 2, 6.12m),
            (grey.OrderArea, grey.NeedArea, grey.ReservedCount, grey.ReservedArea, grey.UsedCount, grey.UsedArea, grey.AvailableCount, grey.AvailableArea));
        Assert.Equal((1.26m, "待备 1.26㎡（库存够）"), (grey.Shortage, grey.State));
        // 黑金沙 sums only the 3 ㎡ line, since the null quantity adds nothing, and 3 × 1.05 gives
        // 3.15. No stock item carries that name, so Item stays null.
        Assert.Equal((null, 3.15m, "库存里没有这种料"), (plan["黑金沙"].Item, plan["黑金沙"].NeedArea, plan["黑金沙"].State));
        // 白麻 appears only through its reservation for o1. With no order area, nothing is short.
        Assert.Equal((0m, 0m, "合同没写这种料"), (plan["白麻"].OrderArea, plan["白麻"].Shortage, plan["白麻"].State));
    }

    [Theory]
    [InlineData(10, 9, 0, 0, "已备齐")]
    [InlineData(10, 4, 2, 5, "缺 3㎡")]
    public void MaterialNeed_StateSaysWhatIsMissing(int need, int reserved, int available, int shortage, string state)
    {
        // Only need, reserved and available vary, and used area stays at 1. With need 10 and
        // reserved 4, the shortage is 10 − 4 − 1 = 5, and the 2 available leave the 3 the state
        // reports. With reserved 9, the shortage is 0.
        var n = new MaterialNeed("亚洲灰", Grey, need, need, 1, reserved, 1, 1, 1, available);
        Assert.Equal((shortage, state), ((int)n.Shortage, n.State));
    }

    [Theory]
    [InlineData("亚洲灰(哑光)", "亚洲灰")]                  // brackets and blanks are ignored
    [InlineData("亚洲灰 600x600", "亚洲灰/600x600")]        // same length: the one whose spec appears wins
    [InlineData("进口亚洲灰", "亚洲灰")]                   // the longest contained name
    [InlineData("鱼肚白", null)]                          // only a live slab item matches
    [InlineData("胶水", null)]
    [InlineData("", null)]
    public void StockPlan_MatchesLineNamesToStockItems(string line, string? expected)
    {
        // "灰" is contained in every grey line name, so only the longest-name rule keeps it from
        // winning. The deleted item and the auxiliary item show that neither kind matches.
        StockItem[] items =
        [
            new() { Name = "亚洲灰" }, new() { Name = "亚洲灰", Spec = "600x600" }, new() { Name = "灰" },
            new() { Name = "鱼肚白", IsDeleted = true }, new() { Name = "胶水", Kind = StockItem.AuxKind },
        ];
        var hit = StockPlan.Match(line, items);
        Assert.Equal(expected, hit == null ? null : hit.Name + (hit.Spec == null ? "" : "/" + hit.Spec));
    }

    [Fact]
    public void MaterialCost_ChargesUsedSlabsLessOffcutsPlusSundries()
    {
        var used = Slab(Grey, CydaRel.Core.Slab.Used, used: "o1", cost: 1000);
        var glue = new StockItem { Name = "胶水", Kind = StockItem.AuxKind };
        StockMove M(string kind, decimal qty, decimal? cost = null, string? order = null, int day = 1)
            => new() { ItemId = glue.Id, Kind = kind, Qty = qty, UnitCost = cost, OrderId = order, Date = new(2025, 3, day) };
        // o1 is charged its used slab's 1000 less the 300 offcut, which is 700. The deleted used
        // slab for o2 and the slab only reserved for o3 charge nothing, so o1 is the only key.
        var costs = MaterialCost.ByOrder(
            [used, Slab(Grey, cost: 300, parent: used.Id), Slab(Grey, CydaRel.Core.Slab.Used, used: "o2", cost: 500, deleted: true), Slab(Grey, reserved: "o3", cost: 900)],
            [M(StockMove.In, 10, 20), M(StockMove.Out, -3, order: "o1", day: 2), M(StockMove.Return, 1, order: "o1", day: 3), M(StockMove.Loss, -1, day: 4)]);
        // Glue for o1 nets 3 out less 1 returned, which is 2 at the stock-in unit cost of 20,
        // giving 40. The loss carries no order and adds nothing.
        Assert.Equal(["o1"], costs.Keys);
        Assert.Equal((700m, 40m), costs["o1"]);
    }

    [Fact]
    public void StockLedger_ReplaysAtWeightedAverage()
    {
        var item = Customer.NewId();
        // Moves are listed out of order. The replay sorts by Date and then by CreatedAt, which is
        // why the two day-2 stock-ins differ only in their seconds.
        StockMove M(string kind, decimal qty, decimal? cost, int day, int second = 0)
            => new() { ItemId = item, Kind = kind, Qty = qty, UnitCost = cost, Date = new(2025, 3, day), CreatedAt = new DateTime(2025, 1, 1, 0, 0, second) };
        var moves = new[]
        {
            M(StockMove.Count, -17, null, 5), M(StockMove.Out, -5, null, 3), M(StockMove.In, 10, 200, 2, 1),
            M(StockMove.In, 10, 100, 2, 0), M(StockMove.Return, 2, null, 4), M(StockMove.In, 4, 30, 6),
        };
        // Sorted trace: In 10 at 100 gives a balance of 1000. In 10 at 200 brings 20 units to
        // 3000, an average of 150. Out 5 is priced at 150, an amount of −750, leaving 2250. Return
        // 2 adds 300, giving 2550. The count of −17 empties it to 0. In 4 at 30 gives 120.
        var rows = StockLedger.Replay(moves);
        Assert.Equal([100m, 200m, 150m, 150m, 150m, 30m], rows.Select(r => r.UnitCost));
        Assert.Equal([1000m, 3000m, 2250m, 2550m, 0m, 120m], rows.Select(r => r.BalanceAmount));
        Assert.Equal(-750m, rows[2].Amount);
        // Balances ends where the last row does: 4 units worth 120.
        Assert.Equal((4m, 120m), StockLedger.Balances(moves)[item]);
    }
}
