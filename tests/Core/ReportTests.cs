/*
 * Every public report, the custom statistics and the Excel export, run over a ReportData that
 * ReportData.Load reads from a real repository on a temp database. The shop: customer 王总 with
 * project 张宅 (one formal order of 4000 that was cut from a slab, and a draft), customer 赵总 with
 * 李宅 (one order of 2000), a settlement, two payments, a stock-in of two slabs and glue.
 */
using System.Data;
using CydaRel.Core;
using CydaRel.Tests.Db;

namespace CydaRel.Tests.Core;

/// <summary>
/// Amounts the reports rely on: O1 is 4 × 500 + 20 × 50 = 3000, the draft O2 is 5 × 300 = 1500, and
/// O3 is 8 × 200 + 400 = 2000. A is settled at 2800 with 2000 paid, and B has 500 paid.
/// </summary>
public sealed class ShopData : IDisposable
{
    public static readonly DateOnly From = new(2025, 1, 1), To = new(2025, 12, 31);
    public readonly TempDb Db = new();
    public readonly ReportData Data;
    public readonly Project A, B;
    public readonly ProjectOrder O1, O2, O3;
    /// <summary>
    /// Grey keeps the default kind and is stocked as slabs; Glue is an auxiliary item counted in 支.
    /// </summary>
    public readonly StockItem Grey = new() { Name = "亚洲灰" }, Glue = new() { Name = "胶水", Kind = StockItem.AuxKind, Unit = "支" };

    public ShopData()
    {
        var repo = Db.Repo;
        A = Project("张宅", new(2025, 3, 1), repo.GetOrCreateCustomer("王总", "138").Id, "加急,返工", ("业务员", "小李"), ("加工厂", "一厂"));
        B = Project("李宅", new(2025, 4, 10), repo.GetOrCreateCustomer("赵总", null).Id, null, ("加工厂", "二厂"));
        O1 = new() { ProjectId = A.Id, OrderDate = new(2025, 3, 5), Finished = true, FinishedAt = new(2025, 3, 20) };
        O1.Extra["车间"] = "一车间";
        // O1 has 下料 done with 甲 and 乙 and is the only finished order; O3 has 下料 done with no
        // people recorded.
        O1.Stages["下料"] = "2025-03-06";
        O1.SetStageInfo("下料", ["甲", "乙"], "先切");
        repo.InsertOrder(O1, [Line("材料", "亚洲灰", 4, "㎡", 500), Line("加工", "磨边", 20, "米", 50)]);
        // A draft, so reports that count only formal orders leave out its 1500.
        O2 = new() { ProjectId = A.Id, OrderDate = new(2025, 3, 10), IsDraft = true };
        repo.InsertOrder(O2, [Line("材料", "亚洲灰", 5, "㎡", 300)]);
        O3 = new() { ProjectId = B.Id, OrderDate = new(2025, 4, 12) };
        O3.Stages["下料"] = "2025-04-13";
        repo.InsertOrder(O3, [Line("材料", "白麻", 8, "㎡", 200), Line("其他", "运费", 1, "次", 400)]);
        repo.SaveSettlement(new Settlement { ProjectId = A.Id, Date = new(2025, 3, 25), Amount = 2800 });
        repo.SavePayment(new Payment { ProjectId = A.Id, OrderId = O1.Id, Date = new(2025, 3, 26), Amount = 2000, Account = "现金" });
        repo.SavePayment(new Payment { ProjectId = B.Id, Date = new(2025, 4, 20), Amount = 500 });

        Grey.MinQty = 10;
        repo.SaveStockItems([Grey, Glue]);
        // Each slab is 3.2 × 1.6 = 5.12 ㎡ at 200 per ㎡, so Cost is 1024.
        Slab S() => new() { ItemId = Grey.Id, Length = 3200, Height = 1600, UnitCost = 200, Cost = 1024 };
        var slabs = new[] { S(), S() };
        repo.InsertStockIn(new StockIn { Date = new(2025, 3, 1), Supplier = "石材厂" }, slabs,
            [new StockMove { ItemId = Glue.Id, Kind = StockMove.In, Qty = 10, UnitCost = 20, Date = new(2025, 3, 1) }]);
        // The first slab goes to O1, and a 1 ㎡ remnant of it returns to stock; the second slab is
        // never used.
        repo.UseSlabs([slabs[0].Id], O1.Id, new(2025, 3, 7));
        repo.AddRemnants(slabs[0].Id, [new Slab { Length = 1000, Height = 1000 }]);
        // Out moves carry a negative quantity: two units of glue at 20 each charge 40 to O1.
        repo.InsertStockMoves([new StockMove { ItemId = Glue.Id, Kind = StockMove.Out, Qty = -2, OrderId = O1.Id, Date = new(2025, 3, 8) }]);
        // Loaded once, after every insert, so the reports read repository state and not these
        // objects.
        Data = ReportData.Load(repo);
    }

    Project Project(string name, DateOnly date, string customerId, string? tags, params (string, string)[] extra)
    {
        var p = new Project { Name = name, OrderDate = date, CustomerId = customerId, Tags = tags, FolderPath = Path.Combine(Db.Dir, name) };
        foreach (var (k, v) in extra) p.Extra[k] = v;
        Db.Repo.InsertProjects([p]);
        return p;
    }

    public static OrderLine Line(string kind, string name, decimal qty, string unit, decimal price)
        => new() { Kind = kind, ItemName = name, Qty = qty, Unit = unit, UnitPrice = price, Amount = OrderLine.Calc(qty, price) };

    public void Dispose() => Db.Dispose();
}

/// <summary>
/// IClassFixture builds one ShopData for every test in this class, so no test may change it.
/// </summary>
public class ReportTests(ShopData shop) : IClassFixture<ShopData>
{
    readonly ReportData d = shop.Data;
    static readonly DateOnly From = ShopData.From, To = ShopData.To, AsOf = new(2025, 6, 30);

    /// <summary>The row whose first column holds key, as column → value.</summary>
    static DataRow Row(DataTable t, object key) => t.Rows.Cast<DataRow>().Single(r => Equals(r[0], key));
    /// <summary>
    /// Reports put their total row last.
    /// </summary>
    static DataRow Total(DataTable t) => t.Rows[t.Rows.Count - 1];

    /// <summary>The cells after the key column; numbers compare by value, whatever their type or scale.</summary>
    static void Cells(DataRow row, params object[] expected)
        => Assert.Equal(expected.Select(N), row.ItemArray.Skip(1).Take(expected.Length).Select(x => N(x!)));
    /// <summary>
    /// Going through decimal to double lets an int 3000 equal a decimal 3000.00 from a table;
    /// strings and DBNull compare as they are.
    /// </summary>
    static object N(object x) => x is string or DBNull ? x : (double)Convert.ToDecimal(x);

    [Fact]
    public void CustomerDebt_AgesEachBalanceFromLastSettlementOrOrder()
    {
        // As of 2025-06-30, 王总's 800 (2800 − 2000) is 97 days past the 2025-03-25 settlement. It
        // lands one age column later than 赵总's 1500, which is 79 days past the 2025-04-12 order.
        // The last column is the last payment date.
        var t = Reports.CustomerDebt(d, AsOf).Tables[0];
        Assert.Equal("赵总", t.Rows[0][0]);                       // biggest balance first
        Cells(Row(t, "王总"), "138", 1, 2800, 2000, 800, 0, 0, 0, 800, "2025-03-26");
        Cells(Row(t, "赵总"), "", 1, 2000, 500, 1500, 0, 0, 1500, 0, "2025-04-20");
        Assert.Equal(2300m, Total(t)["余额"]);
    }

    [Fact]
    public void CustomerProjects_ListsOneCustomersProjects()
    {
        var t = Reports.CustomerProjects(d, "赵总", AsOf).Tables[0];
        // One project row plus the total row; age has no total, so that cell is DBNull.
        Assert.Equal(2, t.Rows.Count);
        Assert.Equal(79, t.Rows[0]["账龄(天)"]);
        Assert.Equal(DBNull.Value, Total(t)["账龄(天)"]);
    }

    [Fact]
    public void ProjectOverview_FiltersAndAddsFieldColumns()
    {
        // Only projects with a balance and dated in April remain: 李宅, with an empty 业务员, plus the
        // total row.
        var filter = new Reports.OverviewFilter { OnlyWithBalance = true, OnlyInRange = true, From = new(2025, 4, 1), To = new(2025, 4, 30) };
        var t = Reports.ProjectOverview(d, filter, AsOf, ["业务员"]).Tables[0];
        Assert.Equal(["李宅", ""], [t.Rows[0]["项目名称"], t.Rows[0]["业务员"]]);
        Assert.Equal(2, t.Rows.Count);
        // Settled-only and unsettled-only together exclude every project, leaving only the total
        // row.
        var none = new Reports.OverviewFilter { OnlySettled = true, OnlyUnsettled = true };
        Assert.Equal(1, Reports.ProjectOverview(d, none, AsOf, []).Tables[0].Rows.Count);
    }

    [Fact]
    public void PaymentFlow_ListsPaymentsAndSumsByAccount()
    {
        var r = Reports.PaymentFlow(d, From, To);
        // 2000 + 500; the 500 payment has no account, so it is grouped under the placeholder.
        Assert.Equal(2500m, Total(r.Tables[0])["金额"]);
        Assert.Equal(["现金", "（未填）", "合计"], r.Tables[1].Rows.Cast<DataRow>().Select(x => x[0]));
        // A payment tied to an order shows the order's index and number.
        Assert.Equal("1# " + shop.O1.OrderNo, Row(r.Tables[0], "2025-03-26")["订单"]);
        Assert.Single(Reports.PaymentFlow(d, From, To, account: "（未填）").Tables[1].Rows.Cast<DataRow>().SkipLast(1));
    }

    [Fact]
    public void PeriodSummary_CountsPerMonthAndOutstandingAtEachEnd()
    {
        var t = Reports.PeriodSummary(d, new(2025, 3, 1), new(2025, 4, 30), PeriodUnit.Month).Tables[0];
        // Outstanding is cumulative: 800 at the end of March, then 800 + 1500 = 2300 at the end of
        // April, so the total row leaves it blank.
        Cells(Row(t, "2025-03"), 1, 1, 3000, 2800, 2000, 800);
        Cells(Row(t, "2025-04"), 1, 1, 2000, 0, 500, 2300);
        Assert.Equal(DBNull.Value, Total(t)["期末未收"]);
    }

    [Theory]
    [InlineData(PeriodUnit.Month, "2025-05")]
    [InlineData(PeriodUnit.Quarter, "2025年 第2季度")]
    [InlineData(PeriodUnit.Year, "2025年")]
    public void PeriodKey_NamesThePeriod(PeriodUnit unit, string key) => Assert.Equal(key, Reports.PeriodKey(new(2025, 5, 15), unit));

    [Fact]
    public void ProjectStatement_CountsFormalOrdersOnly()
    {
        // A's total of 3000 is O1 only; the draft gets a row with amount 0 and a note saying it is
        // not counted.
        var r = Reports.ProjectStatement(d, shop.A.Id, withLines: true);
        Assert.Equal(3000m, Total(r.Tables[0])["金额"]);
        Assert.StartsWith("未正式，不计入；", (string)r.Tables[0].Rows.Cast<DataRow>().Single(x => (decimal)x["金额"] == 0)["备注"]);
        Assert.Equal(3, r.Tables[1].Rows.Count);                    // the draft's line is left out
        Assert.Equal(["结算", "回款"], r.Tables[2].Rows.Cast<DataRow>().Select(x => x[0]));
        // An unknown project id throws instead of returning an empty statement.
        Assert.Throws<InvalidOperationException>(() => Reports.ProjectStatement(d, "nope", false));
    }

    [Fact]
    public void FieldPerformance_GroupsByProjectField()
    {
        var t = Reports.FieldPerformance(d, "业务员", From, To).Tables[0];
        Assert.Equal("小李", t.Rows[0][0]);
        // 小李's balance is 2800 − 2000 = 800, because the settlement replaces the 3000 ordered.
        Cells(Row(t, "小李"), 1, 1, 3000, 2000, 800);
        Cells(Row(t, "（未填）"), 1, 1, 2000, 500, 1500);
    }

    [Fact]
    public void ItemUsage_SumsFormalLinesByKindNameUnit()
    {
        var grey = Reports.ItemUsage(d, From, To, null).Tables[0].Rows.Cast<DataRow>().Single(x => Equals(x["名称"], "亚洲灰"));
        // Only O1's 4 ㎡ count; the draft's 5 ㎡ at 300 do not, so the price column stays 500.
        Cells(grey, "亚洲灰", "㎡", 4, 2000, 500, 1);
        // 加工 gives 磨边 plus the total row.
        Assert.Equal(2, Reports.ItemUsage(d, From, To, "加工").Tables[0].Rows.Count);
    }

    [Fact]
    public void Progress_CountsOpenOrdersPerStage()
    {
        // The finished O1 is left out, but the draft O2 counts. Of O2 and O3, only O3 has 下料 done,
        // so O2 is listed as pending by project name and order index. Neither has 加工.
        var t = Reports.Progress(d, ["下料", "加工"]).Tables[0];
        Cells(Row(t, "下料"), 2, 1, 1, "张宅2#");
        Cells(Row(t, "加工"), 2, 0, 2);
    }

    [Fact]
    public void FactoryStats_GroupsByProjectValueElseOrderValue()
    {
        var r = Reports.FactoryStats(d, "加工厂", From, To);
        // 加工厂 is a project field. 一厂 gets O1's 4 ㎡, 2000 of material and 1000 of processing. 二厂
        // gets O3's 8 ㎡ and 1600 of material, with the 400 freight only in its 2000 total.
        Cells(Row(r.Tables[0], "一厂"), 1, 1, 4, 2000, 1000, 3000);
        Cells(Row(r.Tables[0], "二厂"), 1, 0, 8, 1600, 0, 2000);
        Assert.Equal(2, r.Tables[1].Rows.Count);
        // 车间 is set only on O1, so grouping falls back to the order's own value, and O3 goes to
        // the placeholder.
        var byShop = Reports.FactoryStats(d, "车间", From, To).Tables[0];
        Assert.Equal(["一车间", "（未填）", "合计"], byShop.Rows.Cast<DataRow>().Select(x => x[0]));
    }

    [Fact]
    public void SupplierPurchase_SumsSlabsAndSundries()
        => Cells(Row(Reports.SupplierPurchase(d, From, To).Tables[0], "石材厂"), 1, 2, 10.24, 2048, 200, 2248);

    [Fact]
    public void SlabLoss_NetsRemnantsOffDrawnSlabs()
    {
        // O1 drew 5.12 ㎡ and got 1 ㎡ back, so 4.12 ㎡ went into 4 ㎡ of order. The 0.12 ㎡ loss is
        // 3.0% of 4. The last argument is the loss rate that the summary quotes.
        var r = Reports.SlabLoss(d, From, To, 10);
        Cells(r.Tables[1].Rows[0], "2025-03-05", "张宅", "1#", "亚洲灰", 4, 5.12, 1, 4.12, 0.12, 3.0);
        Assert.Equal(3.0m, Total(r.Tables[0])["损耗率%"]);
        Assert.Contains("设置里的损耗率 10%", r.Summary);
    }

    [Fact]
    public void CustomerRanking_RanksByAmountWithShares()
    {
        var r = Reports.CustomerRanking(d, From, To);
        // 王总's 3000 is 60% of the 5000 in formal orders; the 2000 is the amount paid.
        Cells(Row(r.Tables[0], 1), "王总", 1, 3000, 60.0, 0, DBNull.Value, 2000);
        Assert.Equal([DBNull.Value, 100m], [Total(r.Tables[0])["排名"], Total(r.Tables[0])["占比%"]]);
        Assert.Equal(13, r.Tables[1].Rows.Count);                   // 12 months and a total
    }

    [Fact]
    public void InventoryBalance_CountsStockAndFlagsLowItems()
    {
        // Grey is worth the unused slab's 1024 plus the 1 ㎡ remnant at 200 = 1224, and is below
        // its minimum of 10. Glue is 10 in − 2 out = 8, at 20 each = 160.
        var r = Reports.InventoryBalance(d);
        Cells(Row(r.Tables[0], "亚洲灰"), 1, 5.12, 1, 1, 0, 1224, 10, "低于下限");
        Cells(Row(r.Tables[1], "胶水"), "支", 8, 20, 160, DBNull.Value, "");
        Assert.Contains("1 种低于下限", r.Summary);
    }

    [Fact]
    public void OrderProfit_ChargesSlabsLessRemnantsAndSundries()
    {
        var r = Reports.OrderProfit(d, From, To);
        // Slab cost is 1024 less the 200 remnant = 824, and sundries are 2 × 20 = 40. Profit is
        // 3000 − 864 = 2136, a margin of 71.2%.
        Cells(Row(r.Tables[0], shop.O1.OrderNo), "2025-03-05", "张宅", "1#", "王总", 3000, 824, 40, 864, 2136, 71.2);
        // O3 carries no cost, so the total margin is (2136 + 2000) / 5000 = 82.7%.
        Assert.Equal(82.7m, Total(r.Tables[0])["毛利率%"]);
        Assert.Contains("其中 1 张没有出库记录", r.Summary);
    }

    [Fact]
    public void StockFlow_ListsSignedMovesByDate()
    {
        var t = Reports.StockFlow(d, new(2025, 3, 1), new(2025, 3, 31)).Tables[0];
        // Moves sort by date: both slab ins and the glue in on 03-01, the slab out on 03-07, the
        // glue out on 03-08. Out amounts are negative: −2 × 20 = −40.
        Assert.Equal(["大板入库", "大板入库", "辅料入库", "大板出库", "辅料出库"], t.Rows.Cast<DataRow>().Select(x => x["类型"]));
        Assert.Equal(-40m, t.Rows[4]["金额"]);
    }

    [Fact]
    public void StaffStats_OneRowPerPersonAndStage()
    {
        var r = Reports.StaffStats(d, From, To, null, null, true, ["下料"]);
        // O3's 下料 has no people, so it is reported under NoPerson, in the third row.
        Assert.Equal(Reports.NoPerson, r.Tables[0].Rows[2][0]);
        Cells(Row(r.Tables[0], "甲"), "下料", 1, 4, 3000);
        // The detail table names each person's teammates on the stage and the stage's note.
        Assert.Equal(["乙", "先切"], [Row(r.Tables[1], "甲")["同组人员"], Row(r.Tables[1], "甲")["说明"]]);
        Assert.Equal(2, Reports.StaffStats(d, From, To, "甲", null, true, []).Tables[0].Rows.Count);
        // With the flag off, stages nobody was recorded for are left out.
        Assert.DoesNotContain(Reports.NoPerson, Reports.StaffStats(d, From, To, null, null, false, []).Tables[0].Rows.Cast<DataRow>().Select(x => x[0]));
    }

    [Theory]
    [InlineData("客户", "王总", "当前余额", 800)]
    [InlineData("客户", "王总", "毛利", 2136)]
    [InlineData("标签", "返工", "订单金额", 3000)]
    [InlineData("业务员", "（未填）", "订单金额", 2000)]
    [InlineData("车间", "一车间", "回款金额", 2000)]
    [InlineData("车间", "（回款未关联订单）", "回款金额", 500)]
    [InlineData("季度", "2025年 第1季度", "订单金额", 3000)]
    [InlineData("材料", "白麻", "材料面积㎡", 8)]
    public void CustomStats_GroupsAtEachLevel(string group, string key, string metric, int expected)
    {
        // All metrics are requested at once, and 业务员 is passed as a project field so it can be
        // grouped on. The 500 paid without an order gets its own group under 车间, and 白麻's 8 ㎡ come
        // from O3.
        var t = CustomStats.Build(d, new CustomStat { GroupBy = group, Metrics = [.. CustomStats.AllMetrics] }, From, To, ["业务员"]).Tables[0];
        Assert.Equal(expected, Convert.ToDecimal(Row(t, key)[metric]));
    }

    [Fact]
    public void CustomStats_BlanksWhatALevelCannotSum()
    {
        CustomStat Spec(string g, params string[] m) => new() { GroupBy = g, Metrics = [.. m] };
        var tags = CustomStats.Build(d, Spec("标签", "订单数", "订单金额"), From, To, []).Tables[0];
        // O1 falls under both of its tags, so the amount total is blank instead of counting its
        // 3000 twice.
        Assert.Equal([2, DBNull.Value], [Total(tags)["订单数"], Total(tags)["订单金额"]]);
        // Payments cannot be split by material, and a current balance is not a per-month figure,
        // so both cells are blank.
        Assert.Equal(DBNull.Value, Row(CustomStats.Build(d, Spec("材料", "回款金额"), From, To, []).Tables[0], "亚洲灰")["回款金额"]);
        Assert.Equal(DBNull.Value, Row(CustomStats.Build(d, Spec("月份", "当前余额"), From, To, []).Tables[0], "2025-03")["当前余额"]);
        // With no metrics given, the default set is used.
        var fallback = CustomStats.Build(d, Spec("客户"), From, To, []).Tables[0];
        Assert.Equal(["客户", .. CustomStats.DefaultMetrics], fallback.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
    }

    [Fact]
    public void GroupChoices_OffersFieldsAndTextColumnsOnce()
    {
        var columns = new[]
        {
            new OrderColumnDef { Name = "车间", Type = OrderColumnType.Text },
            new OrderColumnDef { Name = "加工厂", Type = OrderColumnType.Choice },
            new OrderColumnDef { Name = "业务员", Type = OrderColumnType.Text },
        };
        // 业务员 appears once, though it is both a project field and a text column; the Choice column
        // 加工厂 is not offered, while the text column 车间 is.
        Assert.Equal(["客户", "项目", "标签", "业务员", "车间", "材料", "月份", "季度", "年份"], CustomStats.GroupChoices(["业务员"], columns));
    }

    [Fact]
    public void ExcelExport_WritesOneSheetPerTable()
    {
        var path = Path.Combine(shop.Db.Dir, "r.xlsx");
        var report = Reports.ProjectStatement(d, shop.A.Id, withLines: true);
        // The slash is removed from the sheet name, which then clashes with the statement's own
        // third table and is numbered 2.
        report.Tables.Add(new DataTable("结算/与回款") { Columns = { "备注" } });     // cleaned, then numbered
        ExcelExport.Save(report, path);

        using var wb = new ClosedXML.Excel.XLWorkbook(path);
        Assert.Equal(["订单", "明细", "结算与回款", "结算与回款2"], wb.Worksheets.Select(w => w.Name));
        var ws = wb.Worksheet("订单");
        // The title sits in A1 and the header in row 4. O1 and O2 fill rows 5 and 6, and the bold
        // total row is row 7.
        Assert.Equal(report.Title, ws.Cell(1, 1).GetString());
        Assert.Equal("小号", ws.Cell(4, 1).GetString());
        Assert.Equal(3000, ws.Cell(7, 5).GetDouble());              // the total row, typed as a number
        Assert.True(ws.Cell(7, 1).Style.Font.Bold);
        Assert.False(ws.Cell(5, 1).Style.Font.Bold);
    }
}
