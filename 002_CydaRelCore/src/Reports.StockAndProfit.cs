/*
 * Adds the factory, supplier, slab-loss, customer-ranking, stock and profit reports to the Reports
 * class, using its NewTable, AddTotal, Sort, LinesOf and AreaOf helpers. Order-based reports keep
 * only counted orders whose OrderDay falls inside the inclusive range and sort them by day, then
 * by ProjectNoService.OrderSortKey. Stock reports read slabs, stock-ins and material moves, with
 * StockLedger supplying material balances and running amounts and MaterialCost supplying per-order
 * costs. When a ratio column can't be summed, it is skipped in AddTotal and its total cell is set
 * afterwards from the overall totals.
 */
using System.Data;

namespace CydaRel.Core;

public static partial class Reports
{

    // 按项目的某一列（如工厂）分组，统计订单、材料面积、材料和加工金额，带订单明细
    public static Report FactoryStats(ReportData data, string column, DateOnly from, DateOnly to)
    {
        var table = NewTable("按" + column,
            (column, typeof(string)), ("订单数", typeof(int)), ("已出货", typeof(int)),
            ("材料面积㎡", typeof(decimal)), ("材料金额", typeof(decimal)), ("加工金额", typeof(decimal)), ("订单金额", typeof(decimal)));
        var detail = NewTable("订单明细",
            (column, typeof(string)), ("订单编号", typeof(string)), ("日期", typeof(string)),
            ("项目名称", typeof(string)), ("小号", typeof(string)), ("材料", typeof(string)),
            ("材料面积㎡", typeof(decimal)), ("加工金额", typeof(decimal)), ("订单金额", typeof(decimal)), ("出货日期", typeof(string)));

        var orders = data.CountedOrders.Where(o => ReportData.OrderDay(o) >= from && ReportData.OrderDay(o) <= to).ToList();
        var projects = data.Projects.ToDictionary(p => p.Project.Id, p => p.Project);
        // The group key is the project's trimmed value for column. When the project is missing or
        // that value is blank, the order's own Extra entry is used, and （未填） when both are empty.
        // Groups are ordered by order amount, largest first, which also fixes the order of the
        // detail rows.
        foreach (var group in orders
            .GroupBy(o => projects.TryGetValue(o.Order.ProjectId, out var p)
                    && p.ExtraValue(column).Trim() is { Length: > 0 } value ? value
                : o.Order.Extra.TryGetValue(column, out var v) && v.Trim().Length > 0 ? v.Trim() : "（未填）")
            .OrderByDescending(g => g.Sum(o => o.Amount)))
        {
            decimal processing = 0, area = 0, material = 0;
            // Within a group, detail rows go by order day, then by ordinal OrderSortKey.
            foreach (var o in group.OrderBy(ReportData.OrderDay).ThenBy(o => ProjectNoService.OrderSortKey(o.Order.OrderNo), StringComparer.Ordinal))
            {
                var lines = LinesOf(data, o.Order.Id);
                // materialArea is the area of the order's material lines with an area unit.
                // Processing and material sums come from lines of kind 加工 and 材料, so lines of
                // any other kind count in neither.
                var materialArea = AreaOf(lines);
                var work = lines.Where(l => l.Kind == "加工").Sum(l => l.Amount);
                area += materialArea;
                processing += work;
                material += lines.Where(l => l.Kind == "材料").Sum(l => l.Amount);
                detail.Rows.Add(group.Key, o.Order.OrderNo, ReportData.OrderDay(o).ToString("yyyy-MM-dd"), o.ProjectName, $"{o.Order.SubNo}#",
                    o.MaterialSummary, materialArea, work, o.Amount,
                    o.Order.Finished ? o.Order.FinishedAt?.ToString("yyyy-MM-dd") ?? "已出货" : "");
            }
            // Order amount is the orders' own Amount, which need not equal material plus
            // processing.
            table.Rows.Add(group.Key, group.Count(), group.Count(o => o.Order.Finished),
                area, material, processing, group.Sum(o => o.Amount));
        }
        // No Sort is needed because groups were already added in amount order.
        AddTotal(table, "合计", column);

        return new Report
        {
            Title = $"{column}统计（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = $"按项目的“{column}”分组（多订单项目的每个订单都算这一家），订单按订单日期统计；材料面积是单位为㎡的材料行合计。"
                    + $"下面的明细可以导出 Excel 和{column}对账。",
            Tables = { table, detail },
        };
    }

    // 供应商采购汇总：按供应商统计大板金额、片数、面积、辅料金额
    public static Report SupplierPurchase(ReportData data, DateOnly from, DateOnly to)
    {
        var table = NewTable("按供应商",
            ("供应商", typeof(string)), ("入库次数", typeof(int)), ("大板片数", typeof(int)), ("大板面积㎡", typeof(decimal)),
            ("大板金额", typeof(decimal)), ("辅料金额", typeof(decimal)), ("合计", typeof(decimal)));
        var detail = NewTable("入库单明细",
            ("供应商", typeof(string)), ("日期", typeof(string)), ("按单采购", typeof(string)), ("大板片数", typeof(int)),
            ("大板面积㎡", typeof(decimal)), ("大板金额", typeof(decimal)), ("辅料金额", typeof(decimal)), ("合计", typeof(decimal)), ("备注", typeof(string)));
        var orders = data.Orders.ToDictionary(o => o.Order.Id);
        // Only whole slabs linked to a stock-in count; remnants and deleted slabs are left out. A
        // lookup returns an empty sequence for a stock-in with no slabs or moves.
        var slabsOf = data.Slabs.Where(s => !s.IsDeleted && !s.IsRemnant && s.StockInId != null).ToLookup(s => s.StockInId);
        var materialsOf = data.StockMoves.Where(m => m.StockInId != null).ToLookup(m => m.StockInId);

        // Suppliers are trimmed and blank ones go under （未填）, so names that differ only by outer
        // spaces merge.
        static string Supplier(StockIn i) => string.IsNullOrWhiteSpace(i.Supplier) ? "（未填）" : i.Supplier.Trim();
        foreach (var g in data.StockIns.Where(i => i.Date >= from && i.Date <= to).ToList()
            .GroupBy(Supplier))
        {
            int pieces = 0;
            decimal area = 0, slabCost = 0, materialCost = 0;
            foreach (var stockIn in g.OrderBy(i => i.Date))
            {
                var slabs = slabsOf[stockIn.Id].ToList();
                // Each move costs its quantity times its unit cost, rounded to 2 places; a null
                // unit cost makes the product null, which counts as 0. Example: 4 at 2.5 gives 10.
                var material = materialsOf[stockIn.Id].Sum(m => Math.Round(m.Qty * m.UnitCost ?? 0, 2));
                var slabArea = slabs.Sum(s => s.Area);
                var cost = slabs.Sum(s => s.Cost);
                pieces += slabs.Count;
                area += slabArea;
                slabCost += cost;
                materialCost += material;
                // Source order text comes from the stock-in's order and is empty when it has none
                // or the id is unknown.
                string sourceOrder = stockIn.OrderId != null && orders.TryGetValue(stockIn.OrderId, out var o) ? OrderText(o) : "";
                detail.Rows.Add(g.Key, stockIn.Date.ToString("yyyy-MM-dd"), sourceOrder, slabs.Count, slabArea, cost, material, cost + material, stockIn.Note ?? "");
            }
            // The stock-in count is the number of stock-in records in the group, including ones
            // with no slabs or moves.
            table.Rows.Add(g.Key, g.Count(), pieces, area, slabCost, materialCost, slabCost + materialCost);
        }
        // Sorted by grand total before the total row goes in; detail rows keep their
        // group-then-date order.
        Sort(table, "合计");
        AddTotal(table, "合计", "供应商");
        return new Report
        {
            Title = $"供应商采购汇总（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = "按入库单的日期和供应商统计（不含登记的余料）。大板金额是入库时的进价，辅料金额 = 入库数量 × 入库单价。",
            Tables = { table, detail },
        };
    }

    // 大板损耗：每张订单用了多少大板、其中多少是余料，算实际损耗率
    public static Report SlabLoss(ReportData data, DateOnly from, DateOnly to, decimal lossRate)
    {
        var detail = NewTable("按订单",
            ("订单编号", typeof(string)), ("日期", typeof(string)), ("项目名称", typeof(string)), ("小号", typeof(string)),
            ("材料", typeof(string)), ("订单用量㎡", typeof(decimal)), ("出库大板㎡", typeof(decimal)),
            ("余料㎡", typeof(decimal)), ("净用料㎡", typeof(decimal)), ("损耗㎡", typeof(decimal)), ("损耗率%", typeof(decimal)));
        var byMaterial = NewTable("按材料",
            ("材料", typeof(string)), ("订单数", typeof(int)), ("订单用量㎡", typeof(decimal)),
            ("净用料㎡", typeof(decimal)), ("损耗㎡", typeof(decimal)), ("损耗率%", typeof(decimal)));

        // Deleted slabs are ignored both as drawn slabs and as remnants.
        var slabs = data.Slabs.Where(s => !s.IsDeleted).ToList();
        // Remnant area per parent slab is the total area of non-deleted slabs whose ParentId
        // points at it.
        var remnantArea = slabs.Where(s => s.ParentId != null).GroupBy(s => s.ParentId!)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Area));
        // Drawn slabs per order have status 已用 and an order id set; slabs with any other status
        // count toward no order.
        var usedByOrder = slabs.Where(s => s.Status == "已用" && s.UsedOrderId != null)
            .ToLookup(s => s.UsedOrderId!);
        var items = data.StockItems.ToDictionary(i => i.Id);

        // Only counted orders in the range that drew at least one slab.
        var orders = data.CountedOrders.Where(o => ReportData.OrderDay(o) >= from && ReportData.OrderDay(o) <= to
            && usedByOrder.Contains(o.Order.Id))
            .OrderBy(ReportData.OrderDay).ThenBy(o => ProjectNoService.OrderSortKey(o.Order.OrderNo), StringComparer.Ordinal)
            .ToList();
        var usage = new List<(string Material, decimal Need, decimal Net)>();
        foreach (var o in orders)
        {
            // 订单用量：订单里单位为㎡、能对上这种大板的材料行
            var areaLines = LinesOf(data, o.Order.Id).Where(l => l.Kind == "材料" && StockPlan.IsArea(l.Unit)).ToList();

            // Each slab item the order drew makes one detail row.
            foreach (var g in usedByOrder[o.Order.Id].GroupBy(s => s.ItemId))
            {
                var item = items.GetValueOrDefault(g.Key);
                // Need is the quantity of the order's area material lines whose name
                // StockPlan.Match ties to this item; an unknown item gives 0.
                var need = item == null ? 0m
                    : areaLines.Where(l => StockPlan.Match(l.ItemName, new[] { item }) != null).Sum(l => l.Qty ?? 0);
                var drawn = g.Sum(s => s.Area);
                // Reuse subtracts the remnant area cut back from these very slabs. Example: need
                // 10, drawn 12 and remnant 1 give net 11, loss 1 and a rate of 10.0.
                var reuse = g.Sum(s => remnantArea.GetValueOrDefault(s.Id));
                var net = drawn - reuse;
                var material = item?.DisplayName ?? "";
                // With need 0, loss and rate are left blank, and such rows are kept out of the
                // per-material summary.
                detail.Rows.Add(o.Order.OrderNo, ReportData.OrderDay(o).ToString("yyyy-MM-dd"), o.ProjectName, $"{o.Order.SubNo}#", material,
                    need, drawn, reuse, net, need == 0 ? DBNull.Value : net - need, need == 0 ? DBNull.Value : LossRate(net, need));
                if (need > 0) usage.Add((material, need, net));
            }
        }
        // Materials are sorted by name in the current culture; the count is detail rows for that
        // material, not distinct orders.
        foreach (var g in usage.GroupBy(r => r.Material).OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            var need = g.Sum(r => r.Need);
            var net = g.Sum(r => r.Net);
            byMaterial.Rows.Add(g.Key, g.Count(), need, net, net - need, LossRate(net, need));
        }
        var needTotal = usage.Sum(r => r.Need);
        var netTotal = usage.Sum(r => r.Net);
        AddTotal(byMaterial, "合计", "材料", "损耗率%");
        // 实际平均损耗率按总量算，比各行相加准
        var last = byMaterial.Rows.Count - 1;
        // The total rate is recomputed from overall net and need, so it is weighted by area: rows
        // of need 10, net 11 and need 2, net 3 give 2 over 12, which is 16.7, not the mean of 10
        // and 50.
        byMaterial.Rows[last]["损耗率%"] = needTotal == 0 ? DBNull.Value : LossRate(netTotal, needTotal);
        var rateText = needTotal == 0 ? "—" : $"{LossRate(netTotal, needTotal):0.#}%";
        return new Report
        {
            Title = $"大板实际损耗（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = $"只统计有大板出库记录的正式订单。净用料 = 出库大板面积 − 登记的余料面积；损耗率 = (净用料 − 订单用量) ÷ 订单用量。"
                    + $"实际平均损耗率 {rateText}，设置里的损耗率 {lossRate:0.#}%。余料没登记时，实际损耗会偏高。",
            Tables = { byMaterial, detail },
        };
    }

    /// <summary>
    /// Percentage above need, rounded to one place away from zero; net below need gives a negative
    /// rate, and need 0 gives 0.
    /// </summary>
    private static decimal LossRate(decimal net, decimal need) => need == 0 ? 0m : Math.Round((net - need) / need * 100, 1, MidpointRounding.AwayFromZero);

    // 客户销售排行与同比：订单金额按客户排行、占比、对比去年同期，按月列出变化
    public static Report CustomerRanking(ReportData data, DateOnly from, DateOnly to)
    {
        // The comparison window is the same dates one year earlier, taken with AddYears.
        var lastFrom = from.AddYears(-1);
        var lastTo = to.AddYears(-1);
        var table = NewTable("客户排行",
            ("排名", typeof(int)), ("客户", typeof(string)), ("订单数", typeof(int)), ("订单金额", typeof(decimal)),
            ("占比%", typeof(decimal)), ("去年同期", typeof(decimal)), ("增长%", typeof(decimal)),
            ("回款金额", typeof(decimal)), ("去年同期回款", typeof(decimal)));

        // Payments reach a customer through their project; a project id not in the map falls under
        // NoCustomer.
        var projectCustomer = data.Projects.ToDictionary(p => p.Project.Id, p => p.CustomerName ?? NoCustomer);
        string CustomerOf(string projectId) => projectCustomer.GetValueOrDefault(projectId, NoCustomer);

        var orders = data.CountedOrders.ToList();
        var now = orders.Where(o => InRange(ReportData.OrderDay(o), from, to)).ToList();
        var last = orders.Where(o => InRange(ReportData.OrderDay(o), lastFrom, lastTo)).ToList();
        var paidNow = data.Payments.Where(p => InRange(p.Date, from, to)).ToList();
        var paidLast = data.Payments.Where(p => InRange(p.Date, lastFrom, lastTo)).ToList();

        var total = now.Sum(o => o.Amount);
        var rank = 0;
        // Customers come from this period's orders, last year's orders and this period's payments,
        // so one with only last-year payments gets no row. Ranking is by order amount, then by
        // amount paid.
        foreach (var c in now.Select(o => o.CustomerName ?? NoCustomer)
            .Concat(last.Select(o => o.CustomerName ?? NoCustomer))
            .Concat(paidNow.Select(p => CustomerOf(p.ProjectId))).Distinct()
            .Select(c => new
            {
                Name = c,
                Orders = now.Where(o => (o.CustomerName ?? NoCustomer) == c).ToList(),
                Last = last.Where(o => (o.CustomerName ?? NoCustomer) == c).Sum(o => o.Amount),
                Paid = paidNow.Where(p => CustomerOf(p.ProjectId) == c).Sum(p => p.Amount),
                PaidLast = paidLast.Where(p => CustomerOf(p.ProjectId) == c).Sum(p => p.Amount),
            })
            .OrderByDescending(c => c.Orders.Sum(o => o.Amount)).ThenByDescending(c => c.Paid))
        {
            var amount = c.Orders.Sum(o => o.Amount);
            table.Rows.Add(++rank, c.Name, c.Orders.Count, amount, Percent(amount, total), c.Last, Growth(amount, c.Last), c.Paid, c.PaidLast);
        }
        // Rank, share and growth are not sums, so they are skipped and set below: rank is cleared,
        // share is 100 when there is any amount, and growth comes from the two period totals.
        AddTotal(table, "合计", "客户", "排名", "占比%", "增长%");
        var lastTotal = last.Sum(o => o.Amount);
        table.Rows[table.Rows.Count - 1]["排名"] = DBNull.Value;
        table.Rows[table.Rows.Count - 1]["占比%"] = total == 0 ? DBNull.Value : 100m;
        table.Rows[table.Rows.Count - 1]["增长%"] = Growth(total, lastTotal);

        // 按月算同比：和 Summary 里的对比区间一样是“往前推一年的同一段日期”
        var byMonth = NewTable("按月同比",
            ("月份", typeof(string)), ("订单金额", typeof(decimal)), ("去年同月", typeof(decimal)), ("增长%", typeof(decimal)),
            ("回款金额", typeof(decimal)), ("去年同月回款", typeof(decimal)));
        // Months start on the first of from's month. Each is clipped to the range, so a from on
        // day 10 makes the first row cover day 10 to the month's end, compared with the same days
        // a year earlier.
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1))
        {
            var monthEnd = m.AddMonths(1).AddDays(-1);
            var start = Math.Max(m.DayNumber, from.DayNumber);
            var end = Math.Min(monthEnd.DayNumber, to.DayNumber);
            var (ms, me) = (DateOnly.FromDayNumber(start), DateOnly.FromDayNumber(end));
            decimal OrderAmount(DateOnly s, DateOnly e) => orders.Where(o => InRange(ReportData.OrderDay(o), s, e)).Sum(o => o.Amount);
            var thisMonth = OrderAmount(ms, me);
            var oneYearAgo = OrderAmount(ms.AddYears(-1), me.AddYears(-1));
            byMonth.Rows.Add($"{m:yyyy-MM}", thisMonth, oneYearAgo, Growth(thisMonth, oneYearAgo),
                data.Payments.Where(p => InRange(p.Date, ms, me)).Sum(p => p.Amount),
                data.Payments.Where(p => InRange(p.Date, ms.AddYears(-1), me.AddYears(-1))).Sum(p => p.Amount));
        }
        // The total growth uses the same period totals as the ranking table.
        AddTotal(byMonth, "合计", "月份", "增长%");
        byMonth.Rows[byMonth.Rows.Count - 1]["增长%"] = Growth(total, lastTotal);

        return new Report
        {
            Title = $"客户排行与同比（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}，对比 {lastFrom:yyyy-MM-dd} ～ {lastTo:yyyy-MM-dd}）",
            Summary = "订单按订单日期、回款按回款日期统计，只算正式订单。去年同期 = 往前推一年的同一段日期；去年同期为 0 时增长率留空。",
            Tables = { table, byMonth },
        };
    }

    /// <summary>
    /// Share in percent with one decimal, blank when the total is 0.
    /// </summary>
    private static object Percent(decimal part, decimal total) => total == 0 ? DBNull.Value : Math.Round(part / total * 100, 1, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Change against last in percent, rounded away from zero and blank when last is 0, so a
    /// customer new this year shows no growth. Example: now 1200 and last 1000 give 20.0.
    /// </summary>
    private static object Growth(decimal now, decimal last) => last == 0 ? DBNull.Value : Math.Round((now - last) / last * 100, 1, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Both ends are inclusive.
    /// </summary>
    private static bool InRange(DateOnly d, DateOnly a, DateOnly b) => d >= a && d <= b;

    // 库存余额：大板按材料统计(在库片数、余料块数、金额)，辅料按物料统计(结存数量、金额)，低库存标出
    public static Report InventoryBalance(ReportData data)
    {
        var slabTable = NewTable("大板库存",
            ("材料", typeof(string)), ("整板片数", typeof(int)), ("整板面积㎡", typeof(decimal)),
            ("余料块数", typeof(int)), ("余料面积㎡", typeof(decimal)), ("预留片数", typeof(int)),
            ("金额", typeof(decimal)), ("下限㎡", typeof(decimal)), ("提示", typeof(string)));
        // Only slabs with status 在库 count; reserved slabs are still in stock and are counted in
        // the reserved column as well.
        var inStock = data.Slabs.Where(s => s.Status == "在库").ToList();
        // A deleted slab item is still listed while it has stock.
        foreach (var item in data.StockItems
            .Where(i => i.IsSlab && (!i.IsDeleted || inStock.Any(s => s.ItemId == i.Id))))
        {
            var slabs = inStock.Where(s => s.ItemId == item.Id).ToList();
            var whole = slabs.Where(s => !s.IsRemnant).ToList();
            var remnant = slabs.Where(s => s.IsRemnant).ToList();
            var area = slabs.Sum(s => s.Area);
            // Low when the in-stock area, whole plus remnant, is under MinQty; an item without
            // MinQty is never low.
            bool low = item.MinQty is { } min && area < min;
            slabTable.Rows.Add(item.DisplayName,
                whole.Count, whole.Sum(s => s.Area),
                remnant.Count, remnant.Sum(s => s.Area),
                slabs.Count(s => s.ReservedOrderId != null), slabs.Sum(s => s.Cost),
                (object?)item.MinQty ?? DBNull.Value, low ? "低于下限" : "");
        }
        AddTotal(slabTable, "合计", "材料", "下限㎡");

        var matTable = NewTable("辅料库存",
            ("物料", typeof(string)), ("单位", typeof(string)), ("结存数量", typeof(decimal)),
            ("平均单价", typeof(decimal)), ("结存金额", typeof(decimal)), ("下限", typeof(decimal)), ("提示", typeof(string)));
        // Balances gives quantity and amount per item id; an item missing there defaults to zero
        // for both.
        var balances = StockLedger.Balances(data.StockMoves);
        foreach (var item in data.StockItems
            .Where(i => !i.IsSlab && (!i.IsDeleted || balances.ContainsKey(i.Id))))
        {
            var (qty, amount) = balances.GetValueOrDefault(item.Id);
            bool low = item.MinQty is { } min && qty < min;
            // Average price is amount over quantity rounded to 2 places, and 0 when the quantity
            // is not positive.
            matTable.Rows.Add(item.DisplayName, item.Unit, qty,
                qty > 0 ? Math.Round(amount / qty, 2) : 0m, amount,
                (object?)item.MinQty ?? DBNull.Value, low ? "低于下限" : "");
        }
        // Quantities mix units, and average price and lower limit are not additive, so only the
        // amount is totaled.
        AddTotal(matTable, "合计", "物料", "结存数量", "平均单价", "下限");

        // The total rows have no hint, so only item rows are counted.
        int lowCount = slabTable.Rows.Cast<DataRow>().Count(r => r["提示"] as string == "低于下限")
                     + matTable.Rows.Cast<DataRow>().Count(r => r["提示"] as string == "低于下限");
        return new Report
        {
            Title = "库存余额",
            Summary = $"在库大板 {inStock.Count(s => !s.IsRemnant)} 片、余料 {inStock.Count(s => s.IsRemnant)} 块，"
                    + $"大板金额 {inStock.Sum(s => s.Cost):#,0.##}，辅料金额 {balances.Values.Sum(b => b.Amount):#,0.##}"
                    + (lowCount > 0 ? $"；{lowCount} 种低于下限。" : "。"),
            Tables = { slabTable, matTable },
        };
    }

    // 订单毛利：订单金额 − 出库到订单的大板成本 − 辅料成本
    // 口径：大板成本 = 出库(扣掉余料)的真实进价；辅料按移动加权平均。
    public static Report OrderProfit(ReportData data, DateOnly from, DateOnly to)
    {
        var table = NewTable("订单毛利",
            ("订单编号", typeof(string)), ("日期", typeof(string)), ("项目名称", typeof(string)), ("小号", typeof(string)),
            ("客户", typeof(string)), ("订单金额", typeof(decimal)), ("大板成本", typeof(decimal)),
            ("辅料成本", typeof(decimal)), ("材料成本", typeof(decimal)), ("毛利", typeof(decimal)), ("毛利率%", typeof(decimal)));

        var costs = MaterialCost.ByOrder(data.Slabs, data.StockMoves);
        var orders = data.CountedOrders
            .Where(o => ReportData.OrderDay(o) >= from && ReportData.OrderDay(o) <= to)
            .OrderBy(ReportData.OrderDay).ThenBy(o => ProjectNoService.OrderSortKey(o.Order.OrderNo), StringComparer.Ordinal)
            .ToList();
        foreach (var o in orders)
        {
            // An order without a cost entry gets (0, 0) by default, so its cost is 0 and its
            // profit is the whole amount.
            var (slab, material) = costs.GetValueOrDefault(o.Order.Id);
            var cost = slab + material;
            table.Rows.Add(o.Order.OrderNo,
                ReportData.OrderDay(o).ToString("yyyy-MM-dd"), o.ProjectName, $"{o.Order.SubNo}#", o.CustomerName ?? "",
                o.Amount, slab, material, cost, o.Amount - cost, Rate(o.Amount - cost, o.Amount));
        }
        AddTotal(table, "合计", "订单编号", "毛利率%");
        decimal amountTotal = orders.Sum(o => o.Amount);
        decimal costTotal = orders.Sum(o => costs.GetValueOrDefault(o.Order.Id) is var (s, m) ? s + m : 0m);
        // The overall margin is taken from totals instead of summing the row rates.
        table.Rows[table.Rows.Count - 1]["毛利率%"] = Rate(amountTotal - costTotal, amountTotal);
        // Counts orders with no entry in the cost map at all.
        int noCost = orders.Count(o => !costs.ContainsKey(o.Order.Id));

        return new Report
        {
            Title = $"订单毛利（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = $"正式订单 {orders.Count} 张，金额 {amountTotal:#,0.##}，材料成本 {costTotal:#,0.##}，毛利 {amountTotal - costTotal:#,0.##}。"
                    + "大板成本 = 出库到订单的大板进价（扣除登记的余料）；辅料按移动加权平均。"
                    + (noCost > 0 ? $"其中 {noCost} 张没有出库记录，成本按 0 计。" : ""),
            Tables = { table },
        };
    }

    /// <summary>
    /// Margin in percent, rounded to one place away from zero, and 0 for a zero amount. Example:
    /// amount 1000 and cost 750 give 25.0.
    /// </summary>
    private static decimal Rate(decimal profit, decimal amount) => amount == 0 ? 0m : Math.Round(profit / amount * 100, 1, MidpointRounding.AwayFromZero);
    // 出入库流水：大板入库/出库/报损/余料登记，辅料收发，按日期排序
    public static Report StockFlow(ReportData data, DateOnly from, DateOnly to)
    {
        var table = NewTable("出入库流水",
            ("日期", typeof(string)), ("类型", typeof(string)), ("物料", typeof(string)), ("编号", typeof(string)),
            ("尺寸", typeof(string)), ("数量", typeof(decimal)), ("面积㎡", typeof(decimal)), ("金额", typeof(decimal)),
            ("订单", typeof(string)), ("供应商/备注", typeof(string)));

        // 出入库统一成带符号的“数量/面积/金额”：入库为正，出库/报损为负
        var items = data.StockItems.ToDictionary(i => i.Id, i => i.DisplayName);
        var orders = data.Orders.ToDictionary(o => o.Order.Id);
        string Item(string id) => items.TryGetValue(id, out var name) ? name : "";
        string Order(string? id)
            => id != null && orders.TryGetValue(id, out var o) ? $"{o.Order.OrderNo ?? "未正式"} {o.ProjectName} {o.Order.SubNo}#" : "";
        // Rows are gathered with their dates first and filtered and sorted afterwards, because
        // slab rows and material rows come from different sources.
        var rows = new List<(DateOnly Date, object[] Row)>();
        var stockInOf = data.StockIns.ToDictionary(i => i.Id);
        // Each slab adds at most one incoming row: a remnant dated on its creation, or a whole
        // slab dated by its known stock-in. A whole slab whose stock-in is unknown gets no
        // incoming row. The order shown is the reserved order, else the stock-in's order.
        foreach (var s in data.Slabs)
        {
            var size = $"{s.Length:0.##}×{s.Height:0.##}" + (s.Thickness is { } t ? $"×{t:0.##}" : "");
            // 登记余料没有入库单，用登记的日期做入库日期
            if (s.IsRemnant)
                rows.Add((DateOnly.FromDateTime(s.CreatedAt), ["登记余料", Item(s.ItemId), s.SlabNo, size, 1m, s.Area, s.Cost, "", s.Note ?? ""]));
            else if (s.StockInId != null && stockInOf.TryGetValue(s.StockInId, out var stockIn))
                rows.Add((stockIn.Date, ["大板入库", Item(s.ItemId), s.SlabNo, size, 1m, s.Area, s.Cost, Order(s.ReservedOrderId ?? stockIn.OrderId), stockIn.Supplier ?? ""]));
            // A slab that left stock and has a UsedAt date also gets a negative outgoing row:
            // status 已用 counts as issue to an order, any other status as scrap.
            if (s.UsedAt is { } used && s.Status != "在库")
                rows.Add((used, [s.Status == "已用" ? "大板出库" : "大板报损", Item(s.ItemId), s.SlabNo, size, -1m, -s.Area, -s.Cost, Order(s.UsedOrderId), s.Note ?? ""]));
        }
        // Replay supplies each move with its computed amount. Moves tied to a stock-in show its
        // supplier; others show their note.
        foreach (var row in StockLedger.Replay(data.StockMoves))
        {
            var m = row.Move;
            var note = m.StockInId != null && stockInOf.TryGetValue(m.StockInId, out var stockIn)
                ? stockIn.Supplier ?? ""
                : m.Note ?? "";
            // Material rows leave slab number, size and area blank.
            rows.Add((m.Date, ["辅料" + m.Kind, Item(m.ItemId), "", "", m.Qty, DBNull.Value, row.Amount, Order(m.OrderId), note]));
        }
        // OrderBy is stable, so same-day rows keep slabs before materials and their original
        // order.
        foreach (var (date, row) in rows.Where(r => r.Date >= from && r.Date <= to).OrderBy(r => r.Date))
            table.Rows.Add(new object[] { date.ToString("yyyy-MM-dd") }.Concat(row).ToArray());

        // There is no total row, so the count is the number of entries.
        return new Report
        {
            Title = $"出入库流水（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = $"共 {table.Rows.Count} 条。数量、面积、金额：入库为正，出库、报损为负；登记余料按来源大板单价计价。",
            Tables = { table },
        };
    }
}
