/*
 * Orders through the repository: numbers, sub-numbers and drafts, lines and stage info on update,
 * order columns and their rename, piece archives, the price table, stage rules and custom stats.
 */
using CydaRel.Core;

namespace CydaRel.Tests.Db;

public class OrderRepositoryTests
{
    [Fact]
    public void InsertOrder_NumbersByDayWithinTheYear_SubNumbers_Drafts_AndUniqueness()
    {
        using var t = new TempDb();
        var p = t.AddProject("A");
        // AddOrder goes through TempDb's repository, whose day gives the 20261104 prefix below.
        var a = t.AddOrder(p);
        var b = t.AddOrder(p);
        var draft = new ProjectOrder { ProjectId = p.Id, IsDraft = true, OrderNo = "x" };
        t.Repo.InsertOrder(draft, []);
        // A draft gets no order number even when one is given, yet it still takes the next
        // sub-number, 3.
        Assert.Equal(("20261104001", "20261104002", (string?)null), (a.OrderNo, b.OrderNo, draft.OrderNo));
        Assert.Equal([1, 2, 3], [a.SubNo, b.SubNo, draft.SubNo]);
        // GetOrders lists b before a, with the draft last. An empty id list returns nothing.
        Assert.Equal([b.Id, a.Id, draft.Id], t.Repo.GetOrders().Select(i => i.Order.Id));
        Assert.Equal([a.Id], t.Repo.GetOrdersByIds([a.Id]).Select(i => i.Order.Id));
        Assert.Empty(t.Repo.GetOrdersByIds([]));
        // An order number already in use is refused, and so is a sub-number already used in the
        // same project.
        Assert.Throws<InvalidOperationException>(() => t.Repo.InsertOrder(new ProjectOrder { ProjectId = p.Id, OrderNo = a.OrderNo }, []));
        Assert.Throws<InvalidOperationException>(() => t.Repo.InsertOrder(new ProjectOrder { ProjectId = p.Id, SubNo = 1 }, []));

        // A new year starts its running number again; a deleted order's number stays taken.
        t.Repo.DeleteOrder(b.Id);
        // A second repository over the same file, with Today in 2027, starts the new year at 001.
        var next = new SqliteOrderRepository(t.Db) { Today = () => new DateOnly(2027, 1, 2) };
        var c = new ProjectOrder { ProjectId = p.Id };
        next.InsertOrder(c, []);
        Assert.Equal("20270102001", c.OrderNo);
        // Back in 2026, the deleted b still holds 002, so the next order gets 003.
        Assert.Equal("20261104003", t.AddOrder(p).OrderNo);

        // Turning a draft formal gives it the next number; a blank number keeps the stored one.
        draft.IsDraft = false;
        t.Repo.UpdateOrder(draft, []);
        // With 001 to 003 taken in 2026, the draft turned formal gets 004.
        Assert.Equal("20261104004", draft.OrderNo);
        draft.OrderNo = " ";
        t.Repo.UpdateOrder(draft, []);
        // The blank number is not saved over the stored one, so reading the order back still shows
        // 004.
        Assert.Equal("20261104004", t.Repo.GetOrder(draft.Id)!.Value.Order.OrderNo);
    }

    [Fact]
    public void UpdateOrder_RewritesLinesAndStageInfo_AndProjectFollowsLiveOrders()
    {
        using var t = new TempDb();
        t.Repo.SaveList("Statuses", ["下料", "加工", "完工"]);
        var p = t.AddProject("A", customerId: "c1");
        var o = t.AddOrder(p, new OrderLine { ItemName = "雅士白", Qty = 2, UnitPrice = 300, Amount = 600, Unit = "㎡" });
        var o2 = t.AddOrder(p);
        var (order, lines) = t.Repo.GetOrder(o.Id)!.Value;
        order.Stages["下料"] = "2026-11-01";
        // The people are stored trimmed and de-duplicated, and the note is stored trimmed.
        order.SetStageInfo("下料", [" 老王", "老王", "小李"], " 先切 ");
        // 加工 gets people but no date, and those people are not kept.
        order.SetStageInfo("加工", ["没日期"], null);
        order.Extra["车间"] = "一车间";
        // The update replaces all lines. The empty-kind line is saved as 其他, and the line with a
        // blank name is dropped.
        t.Repo.UpdateOrder(order, [.. lines, new OrderLine { Kind = "", ItemName = "磨边", Amount = 50 }, new OrderLine { ItemName = " " }]);
        Assert.Equal(1, order.RowVersion);

        var (back, backLines) = t.Repo.GetOrder(o.Id)!.Value;
        Assert.Equal(["雅士白", "磨边"], backLines.Select(l => l.ItemName));
        Assert.Equal("其他", backLines[1].Kind);
        Assert.Equal(["老王", "小李"], back.PeopleOf("下料"));
        Assert.Equal(("先切", "一车间"), (back.NoteOf("下料"), back.ExtraValue("车间")));
        Assert.False(back.StagePeople.ContainsKey("加工"));
        // The project's order amount follows the rewritten lines, 600 + 50 = 650. The material
        // summary names only 雅士白.
        Assert.Equal(650m, t.Repo.GetProjects().Single().Money.OrderAmount);
        Assert.Equal("雅士白", t.Repo.GetOrders().Single(i => i.Order.Id == o.Id).MaterialSummary);
        Assert.Equal(2, t.Repo.GetAllOrderLines()[o.Id].Count);
        // Saving records the line's unit price in price history under the project's customer. The
        // people change is audited, joined with 、.
        Assert.Contains(t.Repo.GetPriceHistory(), r => r is { ItemName: "雅士白", UnitPrice: 300m, CustomerId: "c1" });
        Assert.Contains(t.Repo.GetAudit(o.Id), e => e is { Field: "人员:下料", NewValue: "老王、小李" });

        // A stage counts for the project only once every live order has it.
        Assert.Null(t.Repo.GetProject(p.Id)!.Status);
        t.Repo.DeleteOrder(o2.Id);
        Assert.Equal("下料", t.Repo.GetProject(p.Id)!.Status);
        Assert.True(t.Repo.GetOrder(o2.Id)!.Value.Order.IsDeleted);
        t.Repo.RestoreOrder(o2.Id);
        Assert.Null(t.Repo.GetProject(p.Id)!.Status);
        Assert.Equal(["(删除)", "(恢复)"], t.Repo.GetAudit(o2.Id).TakeLast(2).Select(e => e.Field));
        Assert.Null(t.Repo.GetOrder("unknown"));
        // Updating an order that was never inserted throws.
        Assert.Throws<InvalidOperationException>(() => t.Repo.UpdateOrder(new ProjectOrder(), []));
    }

    [Fact]
    public void OrderColumns_SaveCleaned_AndRenameMovesOrderValues()
    {
        using var t = new TempDb();
        Assert.Equal(OrderColumnDef.Defaults().Select(c => c.Name), t.Repo.GetOrderColumns().Select(c => c.Name));
        // Names and options are trimmed, blanks dropped and repeats collapsed. The first 车间, with
        // its Choice type, is the one column left.
        t.Repo.SaveOrderColumns([new() { Name = " 车间 ", Type = OrderColumnType.Choice, Options = [" 一车间", "", "一车间"] }, new() { Name = "车间" }, new() { Name = " " }]);
        var column = t.Repo.GetOrderColumns().Single();
        Assert.Equal(("车间", OrderColumnType.Choice), (column.Name, column.Type));
        Assert.Equal(["一车间"], column.Options);

        var o = new ProjectOrder { ProjectId = t.AddProject("A").Id, Extra = { ["车间"] = "一车间" } };
        t.Repo.InsertOrder(o, []);
        // The rename also moves the order's Extra value from the old key to the new one.
        t.Repo.RenameOrderColumn("车间", "工段");
        Assert.Equal(["工段"], t.Repo.GetOrder(o.Id)!.Value.Order.Extra.Keys);
    }

    [Fact]
    public void PieceArchives_SaveReadDelete()
    {
        using var t = new TempDb();
        var o = t.AddOrder(t.AddProject("A"));
        var archive = new PieceArchive { OrderId = o.Id, ImportedAt = new DateTime(2026, 11, 4, 9, 30, 0), Title = "清单", DrawingPath = "a.dwg", Headers = ["编号", "数量"], Rows = [["1", "2"], ["2", ""]] };
        t.Repo.SavePieceArchive(archive);
        var back = t.Repo.GetPieceArchives(o.Id).Single();
        // The archive comes back with its time, title and drawing path, and it counts 3 pieces
        // from its two rows.
        Assert.Equal((archive.ImportedAt, "清单", "a.dwg", 3), (back.ImportedAt, back.Title, back.DrawingPath, back.PieceCount));
        Assert.Equal(archive.Rows, back.Rows);
        // Saving the archive is audited on the order.
        Assert.Contains(t.Repo.GetAudit(o.Id), e => e.Field == "板件清单");
        t.Repo.DeletePieceArchive(archive.Id);
        Assert.Empty(t.Repo.GetPieceArchives(o.Id));
    }

    [Fact]
    public void PriceItems_StageRules_AndCustomStats_SaveCleaned()
    {
        using var t = new TempDb();
        // An empty kind is saved as 加工, the name is trimmed, and the blank-named row is dropped.
        // The audit text ends with name, price and unit.
        t.Repo.SavePriceItems([new PriceItem { Kind = "", Name = " 磨边 ", Unit = "米", Price = 12.5m }, new PriceItem { Name = " " }]);
        Assert.Equal([("加工", "磨边", 12.5m)], t.Repo.GetPriceItems().Select(i => (i.Kind, i.Name, i.Price!.Value)));
        Assert.Contains(t.Repo.GetAudit("PriceItem"), e => e.Field == "单价表" && e.NewValue!.EndsWith("磨边 12.5/米"));

        Assert.Empty(t.Repo.GetStageRules());
        // The rule key and default people are trimmed and de-duplicated, with blanks dropped. The
        // blank key is dropped.
        t.Repo.SaveStageRules(new Dictionary<string, StagePeopleRule> { [" 下料 "] = new() { Record = false, Defaults = [" 老王", "老王", ""] }, [" "] = new() });
        var rule = Assert.Single(t.Repo.GetStageRules());
        Assert.Equal(("下料", false), (rule.Key, rule.Value.Record));
        Assert.Equal(["老王"], rule.Value.Defaults);

        Assert.Empty(t.Repo.GetCustomStats());
        // The two 月度 stats collapse into one, and the surviving GroupBy is the second stat's. The
        // repeated metric is kept once, and the unnamed stat is dropped.
        t.Repo.SaveCustomStats([new CustomStat { Name = " 月度 ", Metrics = [CustomStats.Paid] }, new CustomStat { Name = "月度", GroupBy = CustomStats.ByMonth, Metrics = [CustomStats.Paid, CustomStats.Paid] }, new CustomStat()]);
        var stat = Assert.Single(t.Repo.GetCustomStats());
        Assert.Equal(("月度", CustomStats.ByMonth), (stat.Name, stat.GroupBy));
        Assert.Equal([CustomStats.Paid], stat.Metrics);
    }
}
