/*
 * Counts who did which orders by reading each order's stage entries: every stage whose value
 * parses as a date within the range yields one row per person named for it. These rows feed a
 * per-person, per-stage summary of order count, material area and amount, and a detail list that
 * also names the co-workers.
 */
using System.Data;

namespace CydaRel.Core;

public static partial class Reports
{
    // 人员统计：按状态打勾的日期统计谁做了哪些单。一个状态里有几个人就每人一行，
    // 按 (人, 状态) 分组求单数、材料面积和订单金额。
    public static Report StaffStats(ReportData data, DateOnly from, DateOnly to,
        string? person, string? stage, bool includeEmpty, IReadOnlyList<string> stageOrder)
    {
        var byPerson = NewTable("按人员",
            ("人员", typeof(string)), ("状态", typeof(string)), ("单数", typeof(int)),
            ("材料面积㎡", typeof(decimal)), ("订单金额", typeof(decimal)));
        var detail = NewTable("订单明细",
            ("人员", typeof(string)), ("状态", typeof(string)), ("日期", typeof(string)), ("订单编号", typeof(string)),
            ("项目名称", typeof(string)), ("小号", typeof(string)), ("客户", typeof(string)), ("部位", typeof(string)),
            ("材料", typeof(string)), ("材料面积㎡", typeof(decimal)), ("订单金额", typeof(decimal)), ("同组人员", typeof(string)),
            ("说明", typeof(string)));

        // 每一行：人、状态(阶段)、时间、单。同一单在不同状态是不同的时间。
        var rows = new List<(string Person, string Stage, DateOnly Date, OrderListItem Order)>();
        foreach (var o in data.Orders)
            foreach (var (key, value) in o.Order.Stages)
            {
                if (stage != null && key != stage) continue;
                // Stage values that DateOnly.TryParse can't read as a date are skipped, as are
                // dates outside the range.
                if (!DateOnly.TryParse(value, out var d) || d < from || d > to) continue;

                var people = o.Order.PeopleOf(key);
                // A stage with nobody listed becomes a NoPerson row only when includeEmpty is set
                // and no single person was asked for.
                if (people.Count == 0)
                {
                    if (includeEmpty && person == null) rows.Add((NoPerson, key, d, o));
                    continue;
                }
                foreach (var p in people.Where(p => person == null || p == person)) rows.Add((p, key, d, o));
            }

        // 人员按名称排，未填人员放最后；状态按传入的状态顺序排，不在列表里的排后面
        int StageOrder(string s)
        {
            // Stages missing from stageOrder sort after the listed ones and then by name.
            var i = stageOrder.ToList().IndexOf(s);
            return i >= 0 ? i : int.MaxValue;
        }
        foreach (var p in rows.Select(r => r.Person).Distinct()
            .OrderBy(p => p == NoPerson ? 1 : 0).ThenBy(p => p, StringComparer.CurrentCulture))
        {
            foreach (var g in rows.Where(r => r.Person == p).GroupBy(r => r.Stage).OrderBy(g => StageOrder(g.Key)).ThenBy(g => g.Key))
            {
                decimal area = 0, amount = 0;
                foreach (var row in g.OrderBy(r => r.Date).ThenBy(r => ProjectNoService.OrderSortKey(r.Order.Order.OrderNo), StringComparer.Ordinal))
                {
                    var lines = LinesOf(data, row.Order.Order.Id);
                    var materialArea = AreaOf(lines);
                    area += materialArea;
                    amount += row.Order.Amount;
                    // Others are the remaining people on the same stage of this order.
                    var others = row.Order.Order.PeopleOf(row.Stage).Where(x => x != row.Person).ToList();
                    detail.Rows.Add(row.Person, row.Stage, row.Date.ToString("yyyy-MM-dd"), row.Order.Order.OrderNo ?? "未正式",
                        row.Order.ProjectName, row.Order.Order.SubNoText, row.Order.CustomerName ?? "",
                        row.Order.Order.Parts ?? "", row.Order.MaterialText,
                        materialArea, row.Order.Amount,
                        string.Join("、", others), row.Order.Order.NoteOf(row.Stage) ?? "");
                }
                byPerson.Rows.Add(p, g.Key, g.Count(), area, amount);
            }
        }
        AddTotal(byPerson, "合计", "人员");

        // 不同的 (订单, 状态) 数——一个状态里有几个人就每个人都算一遍，所以“合计”会多。
        var singles = rows.Select(r => (r.Order.Order.Id, r.Stage)).Distinct().Count();

        return new Report
        {
            Title = $"人员统计（{from:yyyy-MM-dd} ～ {to:yyyy-MM-dd}）",
            Summary = $"按状态打勾的日期统计，共 {singles} 单次。一单有几个人一起做时每人都算这一单，所以“合计”可能比实际单数多；"
                    + "材料面积是单位为㎡的材料行合计。",
            Tables = { byPerson, detail },
        };
    }
}
