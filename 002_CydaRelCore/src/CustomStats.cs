/*
 * Builds one custom statistics table from order, material-line and payment data in an inclusive
 * date range. `LevelOf` first decides where group keys come from: the project, the order's own
 * custom fields, the date period, or material line names. `Build` then fills one `Acc` per key. It
 * takes orders first, with whole-order totals and material cost, or only material lines at
 * material level. Payments come second, except at material level. The groups then become sorted
 * `DataTable` rows plus a total row, with hint text chosen by level and metrics. `GroupChoices`
 * lists the same keys for the UI to offer.
 */
using System.Data;

namespace CydaRel.Core;

/// <summary>
/// 自定义统计：按一个字段分组，算一组选定的指标。报表里最通用的那一种。
///
/// 分组依据的取值是这样定的：
///   客户 / 项目 / 标签 / 项目自定义字段 → 出现在项目上的，用这个项目
///   订单自定义字段                      → 出现在订单上的，用这个订单
///   材料                                → 材料明细行，用材料名称
///   月份 / 季度 / 年份                  → 订单按订单日期，回款按回款日期
/// 一个项目可以有多个标签，算进每个标签，所以按标签分组时金额合计没有意义。
/// </summary>
public sealed class CustomStat
{
    /// <summary>名称，显示在报表标题里。</summary>
    public string Name { get; set; } = "";

    /// <summary>分组依据：客户 / 项目 / 标签 / 材料 / 月份 / 季度 / 年份 / 某个自定义字段的名字。</summary>
    public string GroupBy { get; set; } = CustomStats.ByCustomer;

    /// <summary>要算的指标，<see cref="CustomStats.AllMetrics"/> 里的那些。</summary>
    public List<string> Metrics { get; set; } = new();
}

/// <summary>
/// 自定义统计支持的分组依据和指标。
///
/// 分组没做成代码写死的一组，因为每个五金厂在项目上加的自定义字段不一样
/// （产品类型、送货方式……），写死就得改代码。所以分组的取值是：
/// 客户 / 项目 / 标签 / 材料 / 月份 / 季度 / 年份 + 用户建的项目自定义字段名
/// + 有人建的订单自定义字段名。
/// </summary>
public static class CustomStats
{
    /// <summary>
    /// Group-by values are compared with `spec.GroupBy`, and `ByMaterial` doubles as the
    /// `OrderLine.Kind` value that marks material lines.
    /// </summary>
    public const string ByCustomer = "客户";
    public const string ByProject = "项目";
    public const string ByTag = "标签";
    public const string ByMaterial = "材料";
    public const string ByMonth = "月份";
    public const string ByQuarter = "季度";
    public const string ByYear = "年份";

    /// <summary>
    /// Metric names are also used verbatim as the `DataTable` column names.
    /// </summary>
    public const string OrderCount = "订单数";
    public const string ProjectCount = "项目数";
    public const string OrderAmount = "订单金额";
    public const string MaterialAmount = "材料金额";
    public const string ProcessAmount = "加工金额";
    public const string OtherAmount = "其他金额";
    public const string Area = "材料面积㎡";
    public const string Paid = "回款金额";
    public const string Balance = "当前余额";
    public const string Cost = "材料成本";
    public const string Profit = "毛利";
    public const string ProfitRate = "毛利率%";

    /// <summary>
    /// `Build` filters this array by the spec, so this order fixes the column order, whatever order
    /// the user picked.
    /// </summary>
    public static readonly string[] AllMetrics =
    {
        OrderCount, ProjectCount, OrderAmount, MaterialAmount, ProcessAmount,
        OtherAmount, Area, Paid, Balance, Cost, Profit, ProfitRate,
    };

    /// <summary>新建时默认选中的三个指标。</summary>
    public static readonly string[] DefaultMetrics = { OrderCount, OrderAmount, Paid };

    /// <summary>可以拿来分组的全部取值（界面上列出来给用户选）。</summary>
    public static IReadOnlyList<string> GroupChoices(
        IReadOnlyList<string> fields, IReadOnlyList<OrderColumnDef> columns)
    {
        List<string> choices = new() { ByCustomer, ByProject, ByTag };
        choices.AddRange(fields);
        // 文本类的订单自定义列才拿来分组（数字列做分组键没有意义）。
        choices.AddRange(columns.Where(c => c.Type == OrderColumnType.Text).Select(c => c.Name));
        choices.AddRange(new[] { ByMaterial, ByMonth, ByQuarter, ByYear });
        // `Distinct` keeps the first occurrence, so a custom field named like a built-in value, or
        // a name used for both a project field and an order column, appears once.
        return choices.Distinct().ToList();
    }

    public static Report Build(ReportData data, CustomStat spec,
        DateOnly from, DateOnly to, IReadOnlyList<string> fields)
    {
        string group = spec.GroupBy;
        // `level` decides whether keys come from the project, the order, the date or the line. The
        // same `group` string is then read by `Keys`, `TimeKey` and `OrderKey`.
        Level level = LevelOf(group, fields);

        // 选了哪些指标；一个都没选就兜底成默认三个，不让用户看到一张空表。
        List<string> metrics = AllMetrics.Where(spec.Metrics.Contains).ToList();
        if (metrics.Count == 0) metrics = DefaultMetrics.ToList();

        // `ToDictionary` throws on a duplicate key, so project ids and order ids must be unique.
        Dictionary<string, ProjectListItem> projects = data.Projects.ToDictionary(p => p.Project.Id);
        // Both ends of the range are inclusive, and only `CountedOrders` are counted. `orderById`
        // below uses all `data.Orders`, so payments still find their linked order even when that
        // order is out of range or not counted.
        List<OrderListItem> orders = data.CountedOrders
            .Where(o => ReportData.OrderDay(o) >= from && ReportData.OrderDay(o) <= to).ToList();
        Dictionary<string, OrderListItem> orderById = data.Orders.ToDictionary(o => o.Order.Id);
        // Orders absent from this map get `(0, 0)` through `GetValueOrDefault`, which means zero
        // cost.
        Dictionary<string, (decimal SlabCost, decimal AuxCost)> costByOrder = MaterialCost.ByOrder(data.Slabs, data.StockMoves);

        Dictionary<string, Acc> acc = new();

        // ---- 订单与材料行 ----
        foreach (OrderListItem o in orders)
        {
            // An order without lines gets an empty list, so its line sums and area are 0.
            IReadOnlyList<OrderLine> lines = data.Lines.TryGetValue(o.Order.Id, out IReadOnlyList<OrderLine>? l)
                ? l
                : Array.Empty<OrderLine>();

            // Only material-kind lines with a non-blank name count here. Names are trimmed, so "铝板
            // " and "铝板" merge into one group. Cost and balance projects are not filled at this
            // level.
            if (level == Level.Material)
            {
                // 一行一个材料名，金额就是这一行的金额。
                foreach (OrderLine line in lines.Where(
                    x => x.Kind == CustomStats.ByMaterial && x.ItemName.Trim().Length > 0))
                {
                    Acc a = Into(line.ItemName.Trim());
                    a.Orders.Add(o.Order.Id);
                    a.Projects.Add(o.Order.ProjectId);
                    a.Amount += line.Amount;
                    a.Material += line.Amount;
                    // Area is added only for area units, and a null `Qty` counts as 0.
                    a.Area += StockPlan.IsArea(line.Unit) ? (line.Qty ?? 0) : 0;
                }
                // `continue` skips the whole-order accumulation below, so material level never
                // mixes order totals in.
                continue;
            }

            // At project level a tag grouping yields one key per tag, so the same order lands in
            // several groups.
            IEnumerable<string> keys = level switch
            {
                Level.Project => Keys(o.Order.ProjectId),
                Level.Time => new[] { TimeKey(ReportData.OrderDay(o)) },
                _ => new[] { OrderKey(o) },
            };

            (decimal slabCost, decimal auxCost) = costByOrder.GetValueOrDefault(o.Order.Id);
            // For example, a 1000 order in a project tagged A and B adds 1000 to both A and B.
            // Summing the groups would then show 2000, which is why amounts are blanked in the tag
            // total.
            foreach (string key in keys)
            {
                Acc a = Into(key);
                a.Orders.Add(o.Order.Id);
                a.Projects.Add(o.Order.ProjectId);
                // `BalanceProjects` is read only by the `Balance` metric, and only at project
                // level.
                a.BalanceProjects.Add(o.Order.ProjectId);
                a.Amount += o.Amount;
                // Line sums are recomputed for each key, and every key receives the same
                // order-level figures.
                a.Material += lines.Where(x => x.Kind == CustomStats.ByMaterial).Sum(x => x.Amount);
                a.Process += lines.Where(x => x.Kind == "加工").Sum(x => x.Amount);
                a.Other += lines.Where(x => x.Kind == "其他").Sum(x => x.Amount);
                a.Area += lines.Where(x => x.Kind == CustomStats.ByMaterial && StockPlan.IsArea(x.Unit))
                    .Sum(x => x.Qty ?? 0);
                // The order's cost is its slab cost plus its auxiliary-material cost.
                a.Cost += slabCost + auxCost;
            }
        }

        // ---- 回款 ----
        // 按材料分组时回款按行就没有意义了（一笔回款是收的钱，不是材料的钱），
        // 所以材料分组下回款不算。
        if (level != Level.Material)
        {
            // At order level a payment follows its linked order's field value. An unlinked
            // payment, or one whose order id is unknown, goes to its own row. A payment can create
            // a group that has no orders, with `Amount` 0.
            foreach (Payment p in data.Payments.Where(p => p.Date >= from && p.Date <= to))
            {
                IEnumerable<string> keys = level switch
                {
                    Level.Project => Keys(p.ProjectId),
                    Level.Time => new[] { TimeKey(p.Date) },
                    _ => new[] { p.OrderId != null && orderById.TryGetValue(p.OrderId, out OrderListItem? linkedOrder)
                        ? OrderKey(linkedOrder) : "（回款未关联订单）" },
                };
                foreach (string key in keys)
                {
                    Acc a = Into(key);
                    a.Paid += p.Amount;
                    a.BalanceProjects.Add(p.ProjectId);
                }
            }
        }

        // ---- 列 ----
        List<(string Name, Type Type)> columns = new() { (group, typeof(string)) };
        // Count metrics are `int` columns and all others are `decimal`. `Value` may still put
        // `DBNull` into any of them.
        columns.AddRange(metrics.Select(m => (m, m == OrderCount || m == ProjectCount ? typeof(int) : typeof(decimal))));

        DataTable table = new("自定义统计");
        foreach (var (name, type) in columns) table.Columns.Add(name, type);

        // 按时间分组时按时间排，别的按金额从大到小。
        IOrderedEnumerable<KeyValuePair<string, Acc>> ordered = level == Level.Time
            ? acc.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            : acc.OrderByDescending(kv => kv.Value.Amount).ThenByDescending(kv => kv.Value.Paid);

        foreach ((string key, Acc a) in ordered)
        {
            List<object> row = new() { key };
            row.AddRange(metrics.Select(m => Value(m, a, level, projects)));
            table.Rows.Add(row.ToArray());
        }

        // 合计行。按标签分组时金额不能合计（一个项目算进每个标签），订单数/项目数可以。
        DataRow total = table.NewRow();
        total[group] = "合计";
        // Sets are unioned, so an order or project that sits in several tag groups is counted once
        // in the total. Amounts are summed, which doubles them under tags.
        Acc all = new();
        foreach (Acc a in acc.Values)
        {
            all.Orders.UnionWith(a.Orders);
            all.Projects.UnionWith(a.Projects);
            all.BalanceProjects.UnionWith(a.BalanceProjects);
            all.Amount += a.Amount;
            all.Material += a.Material;
            all.Process += a.Process;
            all.Other += a.Other;
            all.Area += a.Area;
            all.Cost += a.Cost;
            all.Paid += a.Paid;
        }
        // The total's balance uses the union of `BalanceProjects`, so each project's balance is
        // counted once.
        foreach (string m in metrics)
            total[m] = (m == OrderCount || m == ProjectCount || group != ByTag)
                ? Value(m, all, level, projects) : DBNull.Value;
        table.Rows.Add(total);
        // Marks the last row of the table as the total row.
        table.ExtendedProperties["HasTotal"] = true;

        // Hints are joined with no separator, so each hint ends with its own full stop.
        List<string> hint = new() { "只算正式订单；订单按订单日期、回款按回款日期统计。" };
        hint.Add(level switch
        {
            Level.Material => "按材料分组时统计的是材料明细行：金额是材料行金额，回款、余额、成本不按材料分摊，留空。",
            Level.Order => $"回款按关联的订单归到“{group}”，没关联订单的回款单独一行；余额按项目算，这里留空。",
            Level.Time => "当前余额是项目到今天为止的余额，按时间分组时留空。",
            _ => "当前余额 = 这些项目到今天为止的余额（不受日期范围影响）。",
        });
        if (group == ByTag) hint.Add("一个项目有多个标签时会算进每个标签，金额合计不重复相加，只显示订单数、项目数。");
        if (metrics.Any(m => m is Cost or Profit or ProfitRate))
            hint.Add("材料成本 = 出库到订单的大板（扣余料）+ 领用的辅料，没有出库记录的订单成本按 0 计。");

        return new Report
        {
            Title = $"{(spec.Name.Length > 0 ? spec.Name : "自定义统计")}：按{group}（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = string.Join("", hint),
            Tables = { table },
        };

        // Creates a group's accumulator the first time its key is seen. The local functions
        // capture `acc`, `group` and `projects`.
        Acc Into(string key) => acc.TryGetValue(key, out Acc? existing) ? existing : acc[key] = new Acc();

        // 分组依据对应的取值。分不出来（自定义字段为空）的归到“（未填）”一组。
        IEnumerable<string> Keys(string projectId)
        {
            // Ids not found in `projects` are pooled under one "deleted project" key.
            if (!projects.TryGetValue(projectId, out ProjectListItem? item)) return new[] { "（已删除的项目）" };
            return group switch
            {
                ByCustomer => new[] { item.CustomerName ?? "（未填客户）" },
                ByProject => new[] { $"{item.Project.Name}（{item.Project.ProjectNo}）" },
                ByTag => item.Project.TagList.Count > 0 ? (IReadOnlyList<string>)item.Project.TagList : new[] { "（无标签）" },
                _ => new[] { item.Project.ExtraValue(group) is { Length: > 0 } v ? v : "（未填）" },
            };
        }

        // Any time group other than year or quarter falls back to month.
        string TimeKey(DateOnly d) => group switch
        {
            ByYear => Reports.PeriodKey(d, PeriodUnit.Year),
            ByQuarter => Reports.PeriodKey(d, PeriodUnit.Quarter),
            _ => Reports.PeriodKey(d, PeriodUnit.Month),
        };

        // 分组依据对应的取值（订单自定义字段那一种）。
        string OrderKey(OrderListItem o)
        {
            // group 取的是自定义字段的名字
            return o.Order.Extra.TryGetValue(group, out string? v) && v.Trim().Length > 0 ? v.Trim() : "（未填）";
        }
    }

    /// <summary>一个指标在一组里的取值；余额只在按项目那一层分组时才算。</summary>
    private static object Value(string metric, Acc a, Level level,
        IReadOnlyDictionary<string, ProjectListItem> projects)
    {
        // At material level, amounts other than order, material and area are blank, because lines
        // carry no payments or cost.
        bool material = level == Level.Material;   // 材料行没有订单级的回款/余额/成本
        return metric switch
        {
            OrderCount => (object)a.Orders.Count,
            ProjectCount => a.Projects.Count,
            OrderAmount => a.Amount,
            MaterialAmount => a.Material,
            ProcessAmount => material ? DBNull.Value : a.Process,
            OtherAmount => material ? DBNull.Value : a.Other,
            Area => a.Area,
            Paid => material ? DBNull.Value : a.Paid,
            Balance => level == Level.Project
                ? a.BalanceProjects.Sum(id => projects.TryGetValue(id, out ProjectListItem? p) ? p.Money.Balance : 0m)
                : DBNull.Value,
            Cost => material ? DBNull.Value : a.Cost,
            Profit => material ? DBNull.Value : a.Amount - a.Cost,
            ProfitRate => material || a.Amount == 0 ? DBNull.Value
                : Math.Round((a.Amount - a.Cost) / a.Amount * 100, 1, MidpointRounding.AwayFromZero),
            _ => DBNull.Value,
        };
    }

    /// <summary>
    /// 分到哪一层算：出现在项目上的用项目（客户 / 标签 / 项目自定义字段），出现在订单上的
    /// 用订单（订单自定义字段不在项目上）；<c>fields</c> 是项目自定义字段名单，剩下的就是订单的。
    /// </summary>
    private enum Level { Project, Order, Time, Material }

    /// <summary>
    /// Built-in values are checked first, so a custom field named 月份 still groups by time. Names in
    /// `fields` go to the project, and any other name is treated as an order field.
    /// </summary>
    private static Level LevelOf(string group, IReadOnlyList<string> fields)
    {
        if (group is ByCustomer or ByProject or ByTag) return Level.Project;
        if (group == ByMaterial) return Level.Material;
        if (group is ByMonth or ByQuarter or ByYear) return Level.Time;
        return fields.Contains(group) ? Level.Project : Level.Order;
    }

    private sealed class Acc
    {
        /// <summary>
        /// `Area` sums quantities. `Orders` and `Projects` are sets, so repeats within one group
        /// count once.
        /// </summary>
        public decimal Amount, Material, Process, Other, Area, Cost, Paid;
        public readonly HashSet<string> Orders = new(), Projects = new(), BalanceProjects = new();
    }
}
