/*
 * Stock through the repository: stock-ins with numbered slabs and moves, use, remnants, return,
 * reserve, scrap and delete under the slab rules, slab edits and material moves.
 */
using CydaRel.Core;

namespace CydaRel.Tests.Db;

public class StockRepositoryTests
{
    /// <summary>
    /// Shared date for every stock-in, use and scrap here, so slab and move dates can be compared
    /// against it.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 3, 1);

    /// <summary>
    /// Seeds one stone item, one auxiliary item and one blank-named item, then one stock-in of
    /// three stone slabs and one glue move. The slabs are built as Used and the move as Out. The
    /// first test shows they are stored as InStock and In, so stock-in sets status and kind itself.
    /// Ids are filled in on the passed objects by the save calls, which is why the slabs can use
    /// stone.Id.
    /// </summary>
    private static (StockItem Stone, StockItem Glue, StockIn In, Slab[] Slabs) Receive(TempDb t)
    {
        var stone = new StockItem { Name = " 雅士白 " };
        var glue = new StockItem { Name = "胶", Kind = StockItem.AuxKind, Unit = "" };
        // GetStockItems later lists only the two named items, with their names trimmed, so the
        // blank-named one is not kept.
        t.Repo.SaveStockItems([stone, glue, new StockItem { Name = " " }]);
        var stockIn = new StockIn { Date = Day, Supplier = "石材厂" };
        var slabs = Enumerable.Range(0, 3).Select(_ => new Slab { ItemId = stone.Id, Length = 3000, Height = 2000, Cost = 600, Status = Slab.Used }).ToArray();
        t.Repo.InsertStockIn(stockIn, slabs, [new StockMove { ItemId = glue.Id, Qty = 5, Kind = StockMove.Out }]);
        return (stone, glue, stockIn, slabs);
    }

    /// <summary>
    /// Re-reads a slab by Id; Single throws once the slab is gone, so this only suits slabs that
    /// still exist.
    /// </summary>
    private static Slab Get(TempDb t, string id) => t.Repo.GetSlabs().Single(s => s.Id == id);

    [Fact]
    public void StockIn_NumbersSlabs_PutsThemInStock_AndWritesItsMoves()
    {
        using var t = new TempDb();
        var (stone, glue, stockIn, _) = Receive(t);
        Assert.Equal(["雅士白", "胶"], t.Repo.GetStockItems().Select(i => i.Name));
        // Units left unset or empty come back as a default per kind: square metres for stone and 个
        // for the auxiliary item.
        Assert.Equal(["㎡", "个"], t.Repo.GetStockItems().Select(i => i.Unit));
        // Slabs are numbered in insertion order, continuing one sequence.
        Assert.Equal(["D260001", "D260002", "D260003"], t.Repo.GetSlabs().Select(s => s.SlabNo));
        Assert.All(t.Repo.GetSlabs(), s => Assert.Equal((Slab.InStock, stockIn.Id, stone.Id), (s.Status, s.StockInId, s.ItemId)));
        var move = t.Repo.GetStockMoves().Single();
        Assert.Equal((StockMove.In, Day, 5m, stockIn.Id), (move.Kind, move.Date, move.Qty, move.StockInId));
        Assert.Equal("石材厂", t.Repo.GetStockIns().Single().Supplier);
        // A stock-in with neither slabs nor moves is refused.
        Assert.Throws<InvalidOperationException>(() => t.Repo.InsertStockIn(new StockIn(), [], []));

        // The next stock-in of the year continues the numbers; dropping an item from the list deletes it.
        t.Repo.InsertStockIn(new StockIn { Date = Day }, [new Slab { ItemId = stone.Id, Length = 1, Height = 1 }], []);
        Assert.Equal("D260004", t.Repo.GetSlabs().Last().SlabNo);
        t.Repo.SaveStockItems([stone]);
        // The dropped item is still returned, flagged IsDeleted, so dropping it is a soft delete.
        Assert.True(t.Repo.GetStockItems().Single(i => i.Id == glue.Id).IsDeleted);
        // The stock-in writes one audit entry under its own Id that sums it up: 3 slabs and 1
        // auxiliary line.
        Assert.Contains(t.Repo.GetAudit(stockIn.Id), e => e is { Field: "入库", NewValue: "大板 3 片，辅料 1 项" });
    }

    [Fact]
    public void UseRemnantsReturnReserveScrap_FollowTheSlabRules_AndDeleteStockInAtTheEnd()
    {
        using var t = new TempDb();
        var (_, _, stockIn, s) = Receive(t);
        var o = t.AddOrder(t.AddProject("A"));
        t.Repo.UseSlabs([s[0].Id], o.Id, Day);
        Assert.Equal((Slab.Used, o.Id, Day), Get(t, s[0].Id) is var u ? (u.Status, u.UsedOrderId, u.UsedAt) : default);
        // One refused slab leaves the whole batch unchanged.
        Assert.Throws<InvalidOperationException>(() => t.Repo.UseSlabs([s[1].Id, s[0].Id], o.Id, Day));
        // s[1] comes first in the refused batch yet is still InStock, so the batch succeeds or
        // fails as a whole.
        Assert.Equal(Slab.InStock, Get(t, s[1].Id).Status);

        // Worked cost: the parent is 3000×2000 at 600, or 6 area units, giving a unit cost of 100.
        // The 1000×500 remnant is 0.5 units, so it costs 50. Its number is the parent's number
        // plus "-1", and it starts InStock.
        var remnant = t.Repo.AddRemnants(s[0].Id, [new Slab { Length = 1000, Height = 500 }]).Single();
        Assert.Equal(("D260001-1", 100m, 50m, Slab.InStock), (remnant.SlabNo, remnant.UnitCost!.Value, remnant.Cost, Get(t, remnant.Id).Status));
        // A remnant as large as its parent is refused, and so is any remnant cut from the unused
        // slab s[1].
        Assert.Throws<InvalidOperationException>(() => t.Repo.AddRemnants(s[0].Id, [new Slab { Length = 3000, Height = 2000 }]));
        Assert.Throws<InvalidOperationException>(() => t.Repo.AddRemnants(s[1].Id, [new Slab { Length = 100, Height = 100 }]));
        // While s[0] is used and has a remnant, it cannot be returned and its stock-in cannot be
        // deleted.
        Assert.Throws<InvalidOperationException>(() => t.Repo.ReturnSlabs([s[0].Id]));
        Assert.Throws<InvalidOperationException>(() => t.Repo.DeleteStockIn(stockIn.Id));
        // The unknown Id is skipped without error; removing the remnant is what lets s[0] be
        // returned next.
        t.Repo.DeleteSlabs([remnant.Id, "unknown"]);
        t.Repo.ReturnSlabs([s[0].Id]);
        // Returning clears the order and the use date.
        Assert.Equal((Slab.InStock, null, null), Get(t, s[0].Id) is var r ? (r.Status, r.UsedOrderId, r.UsedAt) : default);
        // Returning a slab that is already in stock is refused.
        Assert.Throws<InvalidOperationException>(() => t.Repo.ReturnSlabs([s[0].Id]));

        t.Repo.ReserveSlabs([s[1].Id], o.Id);
        Assert.Equal(o.Id, Get(t, s[1].Id).ReservedOrderId);
        t.Repo.ScrapSlabs([s[2].Id], Day, " 裂了 ");
        Assert.Equal((Slab.Scrapped, "裂了"), Get(t, s[2].Id) is var x ? (x.Status, x.Note) : default);
        // A scrapped slab cannot be deleted and still blocks deleting its stock-in; ReturnSlabs
        // takes it back out of scrap.
        Assert.Throws<InvalidOperationException>(() => t.Repo.DeleteSlabs([s[2].Id]));
        Assert.Throws<InvalidOperationException>(() => t.Repo.DeleteStockIn(stockIn.Id));
        t.Repo.ReturnSlabs([s[2].Id]);
        // With every slab back in stock, the delete removes the slabs and moves outright but only
        // flags the stock-in row as deleted.
        t.Repo.DeleteStockIn(stockIn.Id);
        Assert.Empty(t.Repo.GetSlabs());
        Assert.Empty(t.Repo.GetStockMoves());
        Assert.True(t.Repo.GetStockIns().Single().IsDeleted);
        // The slab's audit trail outlives the slab: use, remnant, then return, in that order.
        Assert.Equal(["出库", "登记余料", "撤销"], t.Repo.GetAudit(s[0].Id).Select(e => e.Field));
    }

    [Fact]
    public void UpdateSlab_MovesAndDeletedMove()
    {
        using var t = new TempDb();
        var (_, glue, _, s) = Receive(t);
        var slab = Get(t, s[0].Id);
        slab.Length = 2500;
        slab.Location = " A区 ";
        t.Repo.UpdateSlab(slab);
        // One update leaves RowVersion at 1, and the location is trimmed.
        Assert.Equal((2500m, "A区", 1L), Get(t, slab.Id) is var b ? (b.Length, b.Location, b.RowVersion) : default);
        // Each changed field gets its own audit entry: size, then location.
        Assert.Equal(["尺寸", "库位"], t.Repo.GetAudit(slab.Id).Select(e => e.Field));
        slab.Height = 0;
        // A zero dimension is refused.
        Assert.Throws<InvalidOperationException>(() => t.Repo.UpdateSlab(slab));

        var used = new StockMove { ItemId = glue.Id, Kind = StockMove.Out, Qty = -2, Date = Day };
        t.Repo.InsertStockMoves([used, new StockMove { ItemId = glue.Id, Kind = StockMove.Out, Qty = 0 }]);
        // The zero-quantity move is not stored, and the negative quantity is kept with its sign
        // after the stock-in's 5.
        Assert.Equal([5m, -2m], t.Repo.GetStockMoves().Select(m => m.Qty));
        t.Repo.DeleteStockMove(used.Id);
        Assert.Equal([5m], t.Repo.GetStockMoves().Select(m => m.Qty));
        // The deleted move keeps its audit history: the insert entry, then the delete entry.
        Assert.Equal(["出库", "删除"], t.Repo.GetAudit(used.Id).Select(e => e.Field));
    }
}
