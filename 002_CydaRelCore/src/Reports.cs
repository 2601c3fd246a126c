/*
 * Turns the loaded ReportData into Report objects, each holding a title, a summary sentence and
 * one or more DataTables. Every public report builds its columns with NewTable, fills rows by
 * filtering and grouping projects, orders, settlements and payments, and then closes each table
 * with AddTotal. Where a table is ranked, Sort runs before AddTotal so the total row stays last.
 * The debt, statement and overview reports age a project by counting days from the date AgingStart
 * picks for it. The private helpers at the end are shared with the other parts of this partial
 * class.
 */
using System.Data;

namespace CydaRel.Core;

public static partial class Reports
{
    /// <summary>
    /// Stands in for a null customer name in grouping keys and filters, so CustomerProjects must be
    /// given this exact text to reach projects without a customer.
    /// </summary>
    public const string NoCustomer = "（未填客户）";
    public const string AllPeople = "全部人员";
    public const string AllStages = "全部状态";
    /// <summary>
    /// Person label for stage entries that list nobody; StaffStats sorts it after every real name.
    /// </summary>
    public const string NoPerson = "（未填人员）";

    // 客户欠款
    public static Report CustomerDebt(ReportData data, DateOnly asOf)
    {
        var table = NewTable("客户欠款",
            ("客户", typeof(string)), ("电话", typeof(string)), ("项目数", typeof(int)),
            ("应收", typeof(decimal)), ("已收", typeof(decimal)), ("余额", typeof(decimal)),
            ("30天内", typeof(decimal)), ("31-60天", typeof(decimal)), ("61-90天", typeof(decimal)),
            ("90天以上", typeof(decimal)), ("最近回款", typeof(string)));

        // Latest payment date per project; a project without payments has no entry, and the lookup
        // below turns that into null.
        var lastPay = data.Payments.GroupBy(p => p.ProjectId)
            .ToDictionary(g => g.Key, g => g.Max(p => p.Date));

        // One row per customer name, with null names merged under NoCustomer. The customer owing
        // most comes first, and a negative project balance lowers its customer's place in this
        // ordering.
        foreach (var g in data.Projects
            .GroupBy(p => p.CustomerName ?? NoCustomer)
            .Select(g => new { Customer = g.Key, Items = g.ToList() })
            .OrderByDescending(g => g.Items.Sum(i => i.Money.Balance)))
        {
            // Buckets are 0–30, 31–60, 61–90 and over 90 days. Only projects with a positive
            // balance are aged, and each puts its whole balance into one bucket: 45 days since its
            // aging start lands in the 31–60 bucket.
            var aging = new decimal[4];
            foreach (var item in g.Items.Where(i => i.Money.Balance > 0))
            {
                int days = asOf.DayNumber - AgingStart(data, item).DayNumber;
                aging[days <= 30 ? 0 : days <= 60 ? 1 : days <= 90 ? 2 : 3] += item.Money.Balance;
            }

            // Max over nullable dates ignores nulls and gives null when none of the customer's
            // projects has a payment; that prints as an empty cell.
            var last = g.Items.Select(i => lastPay.TryGetValue(i.Project.Id, out var d) ? (DateOnly?)d : null).Max();
            // The phone is the first non-null one among the customer's projects, in list order.
            table.Rows.Add(g.Customer,
                g.Items.Select(i => i.CustomerPhone).FirstOrDefault(x => x != null) ?? "",
                g.Items.Count,
                g.Items.Sum(i => i.Money.Receivable), g.Items.Sum(i => i.Money.Paid), g.Items.Sum(i => i.Money.Balance),
                aging[0], aging[1], aging[2], aging[3],
                last?.ToString("yyyy-MM-dd") ?? "");
        }
        // Every number column is totaled, including project count and the aging buckets; the
        // customer column carries the label.
        AddTotal(table, "合计", "客户");

        // The summary counts only projects with a positive balance, so its sum can differ from the
        // table's balance total, which also nets negative balances.
        var owed = data.Projects.Where(p => p.Money.Balance > 0).ToList();
        return new Report
        {
            Title = $"客户欠款（截至 {asOf:yyyy-MM-dd}）",
            Summary = $"有余额的客户 {owed.Select(p => p.CustomerName ?? NoCustomer).Distinct().Count()} 个、项目 {owed.Count} 个，"
                    + $"余额合计 {owed.Sum(p => p.Money.Balance):#,0.##}。账龄从项目最后一张订单（或最后一次结算）的日期算起。",
            Tables = { table },
        };
    }

    /// <summary>
    /// Picks the date aging counts from: the latest settlement of the project if there is one, else
    /// the day of its latest counted order, else the project's order date, else the day it was
    /// created. Each call scans all settlements and counted orders, so cost grows with data size
    /// times the number of projects aged.
    /// </summary>
    private static DateOnly AgingStart(ReportData data, ProjectListItem p)
    {
        var lastSettlement = data.Settlements.Where(s => s.ProjectId == p.Project.Id).Select(s => (DateOnly?)s.Date).Max();
        var lastOrder = data.CountedOrders.Where(o => o.Order.ProjectId == p.Project.Id).Select(o => (DateOnly?)ReportData.OrderDay(o)).Max();
        return lastSettlement ?? lastOrder ?? p.Project.OrderDate ?? DateOnly.FromDateTime(p.Project.CreatedAt);
    }

    // 客户对账单：某客户每个项目的账
    public static Report CustomerProjects(ReportData data, string customer, DateOnly asOf)
    {
        // The table is named after the customer, and its rows are that customer's projects,
        // biggest balance first.
        var table = NewTable(customer,
            ("序号", typeof(string)), ("项目名称", typeof(string)), ("日期", typeof(string)),
            ("订单金额", typeof(decimal)), ("结算金额", typeof(decimal)), ("应收", typeof(decimal)),
            ("已收", typeof(decimal)), ("余额", typeof(decimal)), ("账龄(天)", typeof(int)), ("清账", typeof(string)));

        // Matches against the same NoCustomer label as CustomerDebt, so a customer row picked
        // there finds its projects here.
        foreach (var p in data.Projects.Where(p => (p.CustomerName ?? NoCustomer) == customer).OrderByDescending(p => p.Money.Balance))
        {
            var m = p.Money;
            // Projects without a positive balance show 0 rather than a day count.
            var aging = m.Balance > 0 ? asOf.DayNumber - AgingStart(data, p).DayNumber : 0;
            // The settlement column shows 0 when no settlement exists, so it still sums.
            table.Rows.Add(p.Project.ProjectNo, p.Project.Name, p.Project.OrderDate?.ToString("yyyy-MM-dd") ?? "",
                m.OrderAmount, m.HasSettlement ? m.SettlementAmount : 0m, m.Receivable, m.Paid, m.Balance, aging,
                p.Project.Settled ? "已清" : "");
        }
        // Aging days are left out of the total because summed ages mean nothing.
        AddTotal(table, "合计", "序号", "账龄(天)");

        return new Report
        {
            Title = "客户欠款明细：" + customer,
            Summary = "双击可在项目页打开对应项目。",
            Tables = { table },
        };
    }

    // 项目总览：按清账、余额、订单、日期范围筛选项目
    public sealed class OverviewFilter
    {
        /// <summary>
        /// Each Only flag narrows the list when true and passes everything when false; setting both
        /// OnlyUnsettled and OnlySettled leaves no rows.
        /// </summary>
        public bool OnlyUnsettled { get; init; }
        public bool OnlySettled { get; init; }
        public bool OnlyWithBalance { get; init; }
        public bool OnlyWithOrders { get; init; }
        /// <summary>
        /// From and To are read only when OnlyInRange is set. Both are inclusive and are compared
        /// with the project's order date, so projects without an order date are dropped by this
        /// filter.
        /// </summary>
        public bool OnlyInRange { get; init; }
        public DateOnly From { get; init; }
        public DateOnly To { get; init; }
    }

    public static Report ProjectOverview(ReportData data, OverviewFilter filter, DateOnly asOf,
        IReadOnlyList<string> fields)
    {
        // Column order is the fixed columns, then the caller's extra fields, then the money
        // columns; the row built below must follow the same order or values land in the wrong
        // columns.
        var columns = new List<(string, Type)>
        {
            ("序号", typeof(string)), ("项目名称", typeof(string)), ("客户", typeof(string)),
            ("日期", typeof(string)), ("状态", typeof(string)),
        };
        columns.AddRange(fields.Select(f => (f, typeof(string))));
        columns.AddRange(new[]
        {
            ("订单数", typeof(int)), ("订单金额", typeof(decimal)), ("结算金额", typeof(decimal)),
            ("应收", typeof(decimal)), ("已收", typeof(decimal)), ("余额", typeof(decimal)),
            ("账龄(天)", typeof(int)), ("清账", typeof(string)),
        });
        var table = NewTable("项目总览", columns.ToArray());
        // Rows are sorted descending by ProjectNoService.SortKey compared ordinally, not by date.
        foreach (var p in data.Projects
            .Where(p => (!filter.OnlyUnsettled || !p.Project.Settled)
                     && (!filter.OnlySettled || p.Project.Settled)
                     && (!filter.OnlyWithBalance || p.Money.Balance != 0)
                     && (!filter.OnlyWithOrders || p.Money.OrderCount > 0)
                     && (!filter.OnlyInRange || (p.Project.OrderDate is { } d && d >= filter.From && d <= filter.To)))
            .OrderByDescending(p => ProjectNoService.SortKey(p.Project.ProjectNo), StringComparer.Ordinal))
        {
            var m = p.Money;
            var row = new List<object>
            {
                p.Project.ProjectNo ?? "", p.Project.Name, p.CustomerName ?? "",
                p.Project.OrderDate?.ToString("yyyy-MM-dd") ?? "", p.Project.Status ?? "",
            };
            // Extra field values come from Project.ExtraValue in the same order as their header
            // columns.
            row.AddRange(fields.Select(f => p.Project.ExtraValue(f)));
            row.AddRange(new object[]
            {
                m.OrderCount, m.OrderAmount, m.HasSettlement ? m.SettlementAmount : 0m,
                m.Receivable, m.Paid, m.Balance,
                m.Balance > 0 ? asOf.DayNumber - AgingStart(data, p).DayNumber : 0,
                p.Project.Settled ? p.Project.SettledAt?.ToString("yyyy-MM-dd") ?? "已清" : "",
            });
            table.Rows.Add(row.ToArray());
        }
        // The row count is taken before the total row is added, so the summary counts projects
        // only.
        var shown = table.Rows.Count;
        AddTotal(table, "合计", "序号", "账龄(天)");
        return new Report
        {
            Title = "项目总览" + (filter.OnlyInRange ? $"（{filter.From:yyyy-MM-dd} ～ {filter.To:yyyy-MM-dd} 新建的项目）" : ""),
            Summary = $"共 {shown} 个项目。双击项目看对账单。",
            Tables = { table },
        };
    }

    // 回款流水：一段日期的收款，附每笔对应的项目和订单，末尾按账户汇总
    public static Report PaymentFlow(ReportData data, DateOnly from, DateOnly to,
        string? customer = null, string? account = null)
    {
        // Payments whose project is missing from data.Projects are dropped by the first filter,
        // which also keeps the projects[...] lookups below from throwing. A null account is shown
        // and matched as （未填）, so filtering on that label selects payments with no account.
        var projects = data.Projects.ToDictionary(p => p.Project.Id);
        var orders = data.Orders.ToDictionary(o => o.Order.Id);
        var payments = data.Payments
            .Where(p => p.Date >= from && p.Date <= to && projects.ContainsKey(p.ProjectId))
            .Where(p => customer == null || (projects[p.ProjectId].CustomerName ?? NoCustomer) == customer)
            .Where(p => account == null || (p.Account ?? "（未填）") == account)
            .OrderBy(p => p.Date)
            .ToList();

        var table = NewTable("回款流水",
            ("日期", typeof(string)), ("客户", typeof(string)), ("项目序号", typeof(string)),
            ("项目名称", typeof(string)), ("订单", typeof(string)), ("账户", typeof(string)),
            ("金额", typeof(decimal)), ("备注", typeof(string)));

        foreach (var p in payments)
        {
            var project = projects[p.ProjectId];
            // Order text is the sub-number text plus the order number; a payment without an order,
            // or whose order id is not in data.Orders, gets an empty cell.
            string order = p.OrderId != null && orders.TryGetValue(p.OrderId, out var o)
                ? o.Order.SubNoText + " " + o.Order.OrderNo : "";
            table.Rows.Add(p.Date.ToString("yyyy-MM-dd"), project.CustomerName ?? NoCustomer,
                project.Project.ProjectNo, project.Project.Name, order,
                p.Account ?? "（未填）", p.Amount, p.Note ?? "");
        }
        AddTotal(table, "合计", "日期");

        // 分账户汇总
        var byAccount = new DataTable("按账户汇总");
        // Built directly rather than through NewTable. It groups the same filtered payments, so
        // its total equals the amount total of the flow table.
        byAccount.Columns.Add("账户", typeof(string));
        byAccount.Columns.Add("笔数", typeof(int));
        byAccount.Columns.Add("金额", typeof(decimal));
        // Accounts are ordered by amount, largest first.
        foreach (var g in payments.GroupBy(p => p.Account ?? "（未填）").OrderByDescending(g => g.Sum(p => p.Amount)))
            byAccount.Rows.Add(g.Key, g.Count(), g.Sum(p => p.Amount));
        AddTotal(byAccount, "合计", "账户");

        return new Report
        {
            Title = $"回款流水（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = $"共 {payments.Count} 笔，合计 {payments.Sum(p => p.Amount):#,0.##}。",
            Tables = { table, byAccount },
        };
    }

    // 经营汇总：按月/季/年，新项目数、订单金额、结算金额、回款金额和各期末的欠款
    public static string PeriodKey(DateOnly d, PeriodUnit unit)
        => unit switch
        {
            PeriodUnit.Quarter => $"{d.Year}年 第{(d.Month - 1) / 3 + 1}季度",
            PeriodUnit.Year => $"{d.Year}年",
            _ => $"{d.Year}-{d.Month:00}",
        };

    // 期间的最后一天：月末、季末、年末
    private static DateOnly PeriodEnd(DateOnly d, PeriodUnit unit)
        => unit switch
        {
            PeriodUnit.Quarter => new DateOnly(d.Year, (d.Month - 1) / 3 * 3 + 3, 1).AddMonths(1).AddDays(-1),
            PeriodUnit.Year => new DateOnly(d.Year, 12, 31),
            _ => new DateOnly(d.Year, d.Month, 1).AddMonths(1).AddDays(-1),
        };

    /// <summary>
    /// Returns the first day of the period after d's. For a quarter, month 5 maps to quarter start
    /// month 4, and adding three months gives month 7. Because it snaps to a period start, a loop
    /// that begins mid-period continues on period boundaries.
    /// </summary>
    private static DateOnly NextPeriod(DateOnly d, PeriodUnit unit)
        => unit switch
        {
            PeriodUnit.Quarter => new DateOnly(d.Year, (d.Month - 1) / 3 * 3 + 1, 1).AddMonths(3),
            PeriodUnit.Year => new DateOnly(d.Year + 1, 1, 1),
            _ => new DateOnly(d.Year, d.Month, 1).AddMonths(1),
        };

    /// <summary>
    /// The first row starts at from itself, even mid-month; later rows start at period starts, and
    /// the last one ends at to. By month, with from on day 15, the first row covers day 15 to the
    /// month's end and the next starts on day 1 of the following month.
    /// </summary>
    public static Report PeriodSummary(ReportData data, DateOnly from, DateOnly to, PeriodUnit unit)
    {
        var table = NewTable("经营汇总",
            ("期间", typeof(string)), ("新项目数", typeof(int)), ("订单数", typeof(int)),
            ("订单金额", typeof(decimal)), ("结算金额", typeof(decimal)), ("回款金额", typeof(decimal)),
            ("期末未收", typeof(decimal)));

        // 期末未收 = 截至期末的应收 − 截至期末的回款
        var orders = data.CountedOrders.ToList();
        for (var start = from; start <= to; start = NextPeriod(start, unit))
        {
            // For a quarter, month 5 gives end month 6, and its first day plus a month minus a day
            // is its last day. Capping at to keeps the final row inside the range.
            var end = PeriodEnd(start, unit);
            if (end > to) end = to;
            bool In(DateOnly d) => d >= start && d <= end;

            // New projects are counted by project order date; orders, settlements and payments by
            // their own dates, each only within this row's span.
            table.Rows.Add(PeriodKey(start, unit),
                data.Projects.Count(p => p.Project.OrderDate is { } d && In(d)),
                orders.Count(o => In(ReportData.OrderDay(o))),
                orders.Where(o => In(ReportData.OrderDay(o))).Sum(o => o.Amount),
                data.Settlements.Where(s => In(s.Date)).Sum(s => s.Amount),
                data.Payments.Where(p => In(p.Date)).Sum(p => p.Amount),
                OutstandingAt(data, orders, end));
        }
        // Period-end outstanding is a balance at a point in time, so it is not summed.
        AddTotal(table, "合计", "期间", "期末未收");

        return new Report
        {
            Title = $"经营汇总（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}，按{(unit == PeriodUnit.Quarter ? "季度" : unit == PeriodUnit.Year ? "年" : "月")}）",
            Summary = "订单金额按订单日期、结算按结算日期、回款按回款日期归入期间；未正式的订单不计入。"
                    + "期末未收 = 截至期末的应收（有结算的项目按结算金额，否则按订单金额）− 截至期末的回款。",
            Tables = { table },
        };
    }

    /// <summary>
    /// Sums over every project. Receivable as of end is the settlements dated on or before end when
    /// any exist, otherwise the counted orders up to end; payments up to end are then subtracted.
    /// Example: orders of 5000, no settlement yet and 2000 paid add 3000. A project paid ahead adds
    /// a negative amount and lowers the total.
    /// </summary>
    private static decimal OutstandingAt(ReportData data, IReadOnlyList<OrderListItem> orders, DateOnly end)
    {
        decimal outstanding = 0;
        foreach (var p in data.Projects)
        {
            var id = p.Project.Id;
            var settlements = data.Settlements.Where(s => s.ProjectId == id && s.Date <= end).ToList();
            var receivable = settlements.Count > 0
                ? settlements.Sum(s => s.Amount)
                : orders.Where(o => o.Order.ProjectId == id && ReportData.OrderDay(o) <= end).Sum(o => o.Amount);
            var paid = data.Payments.Where(x => x.ProjectId == id && x.Date <= end).Sum(x => x.Amount);
            outstanding += receivable - paid;
        }
        return outstanding;
    }

    // 项目对账单：一个项目的订单、结算、回款
    public static Report ProjectStatement(ReportData data, string projectId, bool withLines)
    {
        // Single throws when the id matches no project or more than one.
        var item = data.Projects.Single(x => x.Project.Id == projectId);
        var orders = data.Orders.Where(o => o.Order.ProjectId == projectId)
            .OrderBy(o => o.Order.SubNo).ToList();

        var workTable = NewTable("订单",
            ("小号", typeof(string)), ("订单编号", typeof(string)), ("日期", typeof(string)),
            ("材料", typeof(string)), ("金额", typeof(decimal)), ("出货日期", typeof(string)), ("备注", typeof(string)));
        // Draft orders are listed, but their amount is written as 0 and the note says they don't
        // count, so the total covers formal orders only. A missing order number shows 未正式.
        foreach (var o in orders)
            workTable.Rows.Add(o.Order.SubNoText, o.Order.OrderNo ?? "未正式", o.Order.OrderDate?.ToString("yyyy-MM-dd") ?? "",
                o.MaterialText, o.Order.IsDraft ? 0m : o.Amount,
                o.Order.Finished ? o.Order.FinishedAt?.ToString("yyyy-MM-dd") ?? "已出货" : "",
                (o.Order.IsDraft ? "未正式，不计入；" : "") + o.Order.Note);
        AddTotal(workTable, "合计", "小号");

        var report = new Report { Title = $"对账单：{item.Project.Name}（{item.Project.ProjectNo}）", Tables = { workTable } };
        if (withLines)
        {
            var lineTable = NewTable("明细",
                ("小号", typeof(string)), ("类型", typeof(string)), ("名称", typeof(string)),
                ("数量", typeof(decimal)), ("单位", typeof(string)), ("单价", typeof(decimal)),
                ("金额", typeof(decimal)), ("备注", typeof(string)));
            // Line detail skips drafts to match their zero amounts above; an order with no entry
            // in data.Lines adds nothing.
            foreach (var o in orders.Where(o => !o.Order.IsDraft))
                foreach (var line in data.Lines.GetValueOrDefault(o.Order.Id) ?? [])
                    lineTable.Rows.Add(o.Order.SubNoText, line.Kind, line.ItemName,
                        (object?)line.Qty ?? DBNull.Value, line.Unit ?? "", (object?)line.UnitPrice ?? DBNull.Value,
                        line.Amount, line.Note ?? "");
            // Quantity and unit price mix units and items, so they are not totaled.
            AddTotal(lineTable, "合计", "小号", "数量", "单价");
            report.Tables.Add(lineTable);
        }

        // There is no total row because settlements and payments share the amount column, and
        // summing it would mix what is owed with what was received.
        var moneyTable = NewTable("结算与回款",
            ("类别", typeof(string)), ("日期", typeof(string)), ("金额", typeof(decimal)),
            ("账户", typeof(string)), ("备注", typeof(string)));
        // Settlements are listed first, then payments, each in date order; the two are not merged
        // by date.
        foreach (var s in data.Settlements.Where(s => s.ProjectId == projectId).OrderBy(s => s.Date))
            moneyTable.Rows.Add("结算", s.Date.ToString("yyyy-MM-dd"), s.Amount, "", s.Note ?? "");
        foreach (var x in data.Payments.Where(x => x.ProjectId == projectId).OrderBy(x => x.Date))
            moneyTable.Rows.Add("回款", x.Date.ToString("yyyy-MM-dd"), x.Amount, x.Account ?? "", x.Note ?? "");
        report.Tables.Add(moneyTable);

        var money = item.Money;
        report.Summary = $"客户：{item.CustomerName ?? NoCustomer}　订单金额 {money.OrderAmount:#,0.##}　"
                       + (money.HasSettlement ? $"结算金额 {money.SettlementAmount:#,0.##}　" : "")
                       + $"应收 {money.Receivable:#,0.##}　已收 {money.Paid:#,0.##}　余额 {money.Balance:#,0.##}";
        return report;
    }

    // 业绩：按项目的某一列分组，统计项目数、订单、回款和当前余额
    public static Report FieldPerformance(ReportData data, string field, DateOnly from, DateOnly to)
    {
        var table = NewTable("按" + field,
            (field, typeof(string)), ("项目数", typeof(int)), ("订单数", typeof(int)),
            ("订单金额", typeof(decimal)), ("回款金额", typeof(decimal)), ("当前余额", typeof(decimal)));

        var orders = data.CountedOrders.Where(o => ReportData.OrderDay(o) >= from && ReportData.OrderDay(o) <= to).ToList();
        // Projects are grouped by the field's value; a null or empty value goes under （未填）.
        foreach (var g in data.Projects.GroupBy(p => p.Project.ExtraValue(field) is { Length: > 0 } value ? value : "（未填）"))
        {
            var ids = g.Select(p => p.Project.Id).ToHashSet();
            var own = orders.Where(o => ids.Contains(o.Order.ProjectId)).ToList();
            var paid = data.Payments.Where(x => ids.Contains(x.ProjectId) && x.Date >= from && x.Date <= to).Sum(x => x.Amount);
            // A group with no order and no payment in the range is left out, even if it still
            // holds a balance.
            if (own.Count == 0 && paid == 0) continue;
            // The project count counts only projects with an order in the range, while the balance
            // covers every project in the group regardless of dates.
            table.Rows.Add(g.Key, own.Select(o => o.Order.ProjectId).Distinct().Count(), own.Count,
                own.Sum(o => o.Amount), paid, g.Sum(p => p.Money.Balance));
        }
        // Sort must run before AddTotal, otherwise the total row would be sorted in among the
        // groups.
        Sort(table, "订单金额");
        AddTotal(table, "合计", field);

        return new Report
        {
            Title = $"{field}业绩（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = "订单按订单日期、回款按回款日期统计；当前余额是这些项目到今天为止的余额。",
            Tables = { table },
        };
    }

    // 材料与加工用量：按类型、名称、单位汇总正式订单的明细
    public static Report ItemUsage(ReportData data, DateOnly from, DateOnly to, string? kind)
    {
        var table = NewTable("用量",
            ("类型", typeof(string)), ("名称", typeof(string)), ("单位", typeof(string)),
            ("数量", typeof(decimal)), ("金额", typeof(decimal)), ("平均单价", typeof(decimal)), ("订单数", typeof(int)));

        // Each line of a counted order in the range is paired with its order id, optionally
        // narrowed to one kind, and grouped by kind, name and unit, so the same item in two units
        // gets two rows.
        foreach (var g in data.CountedOrders
            .Where(o => ReportData.OrderDay(o) >= from && ReportData.OrderDay(o) <= to)
            .SelectMany(o => LinesOf(data, o.Order.Id).Select(l => (OrderId: o.Order.Id, Line: l)))
            .Where(x => kind == null || x.Line.Kind == kind)
            .GroupBy(x => (Kind: x.Line.Kind, Name: x.Line.ItemName, Unit: x.Line.Unit ?? "")))
        {
            // Null quantities count as 0 in the sum, but their amounts still count.
            var qty = g.Sum(x => x.Line.Qty ?? 0);
            var amount = g.Sum(x => x.Line.Amount);
            // A quantity of 12.5 and an amount of 1000 give an average price of 80; a zero
            // quantity gives 0 instead of dividing.
            table.Rows.Add(g.Key.Kind, g.Key.Name, g.Key.Unit, qty, amount,
                qty == 0 ? 0m : Math.Round(amount / qty, 2),
                g.Select(x => x.OrderId).Distinct().Count());
        }
        Sort(table, "金额");
        // Quantity mixes units across rows, average price is not additive, and the order count
        // would count an order once per item it holds, so these three are not totaled.
        AddTotal(table, "合计", "类型", "数量", "平均单价", "订单数");

        return new Report
        {
            Title = $"{kind ?? "材料与加工"}用量（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = "按订单日期统计正式订单的明细；同名不同单位的分开列。",
            Tables = { table },
        };
    }

    // 生产进度：未出货的订单在每个状态上完成了多少
    public static Report Progress(ReportData data, IReadOnlyList<string> stages)
    {
        // Open orders include drafts in the counts; the summary amount leaves drafts out.
        var open = data.Orders.Where(o => !o.Order.Finished).ToList();
        var table = NewTable("生产进度",
            ("状态", typeof(string)), ("未出货订单", typeof(int)), ("已完成", typeof(int)),
            ("未完成", typeof(int)), ("未完成的订单", typeof(string)));

        foreach (var stage in stages)
        {
            // A stage counts as done when its key is present in the order's Stages, whatever value
            // it holds.
            var pending = open.Where(o => !o.Order.Stages.ContainsKey(stage)).ToList();
            // At most 15 pending orders are named, each as project name plus sub-number text, with
            // an ellipsis when more remain.
            table.Rows.Add(stage, open.Count, open.Count - pending.Count, pending.Count,
                string.Join("、", pending.Take(15).Select(o => o.ProjectName + o.Order.SubNoText)) + (pending.Count > 15 ? "……" : ""));
        }

        return new Report
        {
            Title = "生产进度（未出货的订单）",
            Summary = $"未出货订单 {open.Count} 个，金额 {open.Where(o => !o.Order.IsDraft).Sum(o => o.Amount):#,0.##}。",
            Tables = { table },
        };
    }

    /// <summary>
    /// Creates an empty DataTable with typed columns in the given order; rows added later must
    /// match that order.
    /// </summary>
    private static DataTable NewTable(string name, params (string Name, Type Type)[] columns)
    {
        var table = new DataTable(name);
        foreach (var (column, type) in columns)
            table.Columns.Add(column, type);
        return table;
    }

    // 末尾加一行合计：标签列写标签，数字列求和，skip 里的列留空
    private static void AddTotal(DataTable table, string label, string labelColumn, params string[] skip)
    {
        // Built from NewRow so it has every column; text columns and skipped columns stay DBNull.
        var total = table.NewRow();
        foreach (DataColumn c in table.Columns)
        {
            if (c.ColumnName == labelColumn)
                total[c] = label;
            else if (!skip.Contains(c.ColumnName) && (c.DataType == typeof(decimal) || c.DataType == typeof(int)))
            {
                // DBNull cells are skipped. Int columns are summed as decimal and cast back, so a
                // sum beyond int range throws OverflowException.
                var sum = table.Rows.Cast<DataRow>().Where(r => r[c] != DBNull.Value).Sum(r => Convert.ToDecimal(r[c]));
                total[c] = c.DataType == typeof(int) ? (object)(int)sum : sum;
            }
        }
        table.Rows.Add(total);
        // Records on the table that its last row is a total.
        table.ExtendedProperties["HasTotal"] = true;
    }

    /// <summary>
    /// Reorders rows by a decimal column, largest first; non-decimal or null cells count as 0. Rows
    /// are copied out as value arrays, cleared and added back, because DataRows can't be moved in
    /// place.
    /// </summary>
    private static void Sort(DataTable table, string column)
    {
        var rows = table.Rows.Cast<DataRow>()
            .OrderByDescending(r => r[column] is decimal d ? d : 0m)
            .Select(r => r.ItemArray)
            .ToList();
        table.Rows.Clear();
        foreach (var row in rows)
            table.Rows.Add(row);
    }

    /// <summary>
    /// Counts material lines whose unit StockPlan.IsArea accepts; null quantities count as 0.
    /// </summary>
    private static decimal AreaOf(IEnumerable<OrderLine> lines)
        => lines.Where(l => l.Kind == "材料" && StockPlan.IsArea(l.Unit)).Sum(l => l.Qty ?? 0);

    /// <summary>
    /// An order without an entry in data.Lines gets an empty list.
    /// </summary>
    private static IReadOnlyList<OrderLine> LinesOf(ReportData data, string orderId)
        => data.Lines.TryGetValue(orderId, out var lines) ? lines : Array.Empty<OrderLine>();

    /// <summary>
    /// Label for a stock-in's source order, used in SupplierPurchase.
    /// </summary>
    private static string OrderText(OrderListItem o) => $"{o.Order.OrderNo} {o.ProjectName} {o.Order.SubNo}#";
}
