/*
 * Wraps a project list item, and optionally one of its orders, into one table row. Every column's
 * text and sort value depends on the row's shape: a child row (one order pinned under its
 * project), a group row (several orders, or forced grouping with visible children), or a plain
 * project row, which may carry its only order as Single. OrderItem picks the order the row binds
 * to, so order-level columns, stage ticks and selection matching follow the child or the single
 * order. Stage columns go through the string indexer: a '@' key gives a short tick date, a '?' key
 * gives a hover hint from StageTip and StageDetail, and any other key reads a project extra value.
 * Expanded is the only state that changes after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CydaRel.Core;

namespace CydaRel;

/// <summary>
/// 主表的一行——一个项目（ProjectListItem）或挂在它下面的一张单（OrderListItem）。
/// </summary>
public sealed class ProjectRow
{
    /// <summary>可见的子行。</summary>
    public IReadOnlyList<OrderListItem> VisibleChildren { get; init; } = Array.Empty<OrderListItem>();
    public ProjectRow(ProjectListItem item, bool folderExists, IReadOnlyList<OrderListItem> orders,
        OrderListItem? child = null)
    {
        ListItem = item;
        // A child row always reports its folder as present, whatever folderExists says, so only
        // project rows can show a missing folder.
        FolderExists = child is not null || folderExists;
        Orders = orders;
        Child = child;
    }
    public ProjectListItem ListItem { get; }
    public Project Project => ListItem.Project;
    public ProjectMoney Money => ListItem.Money;
    public bool FolderExists { get; }
    public IReadOnlyList<OrderListItem> Orders { get; }
    /// <summary>按钉选中了 1 张单——主表只留订单层级时整行落在它上面；null 就是项目行。</summary>
    public OrderListItem? Child { get; }
    /// <summary>强制展开。</summary>
    public bool AutoExpand { get; init; }
    /// <summary>不足 2 张单但有可见子行时也当作组行。</summary>
    public bool ForceGroup { get; init; }
    /// <summary>组行是否展开子行。</summary>
    public bool Expanded { get; set; }
    public bool IsChild => Child is not null;
    /// <summary>
    /// A child row is never a group. A project with 2 orders is a group. With 1 order it is a group
    /// only when ForceGroup is set and VisibleChildren is non-empty, and then Single is null even
    /// though Orders.Count is 1.
    /// </summary>
    public bool IsGroup => !IsChild && (Orders.Count > 1 || (ForceGroup && VisibleChildren.Count > 0));
    /// <summary>只有 1 张单的项目。</summary>
    public OrderListItem? Single => IsChild || IsGroup || Orders.Count != 1 ? null : Orders[0];
    /// <summary>有单的行绑它——改订单栏摘要盖章、打勾。</summary>
    public OrderListItem? OrderItem => Child ?? Single;
    /// <summary>选择状态用的稳定键。组行是项目级临时视图，真实状态由它绑定的单行表达。</summary>
    public string Key => IsChild ? $"O:{Child!.Order.Id}" : $"P:{Project.Id}";
    /// <summary>
    /// Matches the row's own key, and also "O:&lt;id&gt;" of the single order a project row wraps.
    /// A selection stored as that order's key therefore also selects the wrapping project row. Null
    /// never matches.
    /// </summary>
    public bool Matches(string? key)
    {
        if (key is null) return false;
        if (key == Key) return true;
        var order = OrderItem;
        return order is not null && key == $"O:{order.Order.Id}";
    }
    /// <summary>
    /// A child row counts as deleted when either the order itself or its parent project is deleted.
    /// </summary>
    public bool IsDeletedRow => IsChild ? (Child!.Order.IsDeleted || Child.ProjectDeleted) : Project.IsDeleted;
    public bool IsDraftOrder => OrderItem?.Order.IsDraft == true;
    /// <summary>此单已完结——整行变灰（只看子行，项目行不变灰）。</summary>
    public bool ChildFinished => IsChild && Child!.Order.Finished;
    /// <summary>
    /// Only group rows show an expander sign; non-group rows get an empty string.
    /// </summary>
    public string Expander => !IsGroup ? "" : Expanded ? "−" : "+";
    public string No => IsChild ? "" : Project.ProjectNo ?? "";
    /// <summary>号列排序用：按号段数值排——"3-2" 排在 "3-10" 之前。</summary>
    public string NoSortKey => ProjectNoService.SortKey(Project.ProjectNo);
    public string Date => (IsChild ? Child!.Order.OrderDate : Project.OrderDate)?.ToString("yyyy-MM-dd") ?? "";
    /// <summary>子行带 └ 和 #2，看得出嵌套。</summary>
    public string Name => IsChild
        ? $"　　└ {Child!.Order.SubNoText}{(Child.Order.IsDeleted ? "（已删除）" : "")}" : Project.Name;
    public string Customer => IsChild ? "" : ListItem.CustomerName ?? "";
    public string Phone => IsChild ? "" : ListItem.CustomerPhone ?? "";
    public string Tags => IsChild ? "" : string.Join(" ", Project.TagList);
    /// <summary>
    /// A child row shows the order's current stage, worked out against App.Statuses; a project row
    /// shows its stored status.
    /// </summary>
    public string Status => IsChild ? Child!.Order.CurrentStage(App.Statuses) ?? "" : Project.Status ?? "";
    /// <summary>
    /// A project with zero orders shows a blank cell rather than 0.
    /// </summary>
    public string OrderCount => IsChild || Money.OrderCount == 0 ? "" : Money.OrderCount.ToString();
    public string OrderAmount => ProjectActions.Money(OrderAmountValue);
    public string SettlementAmount => IsChild || !Money.HasSettlement ? ""
        : Money.SettlementAmount.ToString("#,0.##");
    public string Paid => IsChild ? "" : ProjectActions.Money(Money.Paid);
    public string Balance => IsChild ? "" : ProjectActions.Money(Money.Balance);
    /// <summary>排序用数值（字符串比较列也给一份数值，显示和排序不是一回事）。</summary>
    public decimal OrderAmountValue => IsChild ? Child!.Amount : Money.OrderAmount;
    /// <summary>
    /// These sort values always come from the project totals, even on child rows, where the
    /// matching text columns are blank.
    /// </summary>
    public decimal SettlementValue => Money.SettlementAmount;
    public decimal PaidValue => Money.Paid;
    public decimal BalanceValue => Money.Balance;
    /// <summary>项目已结清的标记和日期；子行不显示。</summary>
    public string SettledText => !IsChild && Project.Settled ? "已清" : "";
    public string SettledDate => (IsChild ? null : Project.SettledAt)?.ToString("yyyy-MM-dd") ?? "";
    /// <summary>
    /// On a project row, the project note and the single order's note are joined with " / ", and
    /// blank ones are skipped. Line breaks become spaces, so "a\r\nb" plus "c" gives "a b / c".
    /// </summary>
    public string Note => ((IsChild ? Child!.Order.Note : string.Join(" / ",
        new[] { Project.Note, Single?.Order.Note }.Where(n => !string.IsNullOrWhiteSpace(n)))) ?? "")
        .Replace("\r", "").Replace("\n", " ");
    public string Folder => IsChild ? "" : Project.FolderPath;
    /// <summary>子行显示 #N；组行带个数，让靠左那列在主表只剩组行时不至于全空。</summary>
    public string SubNo => OrderItem?.Order.SubNoText ?? (IsGroup ? $"{Orders.Count}单" : "");
    /// <summary>
    /// Rows with no bound order sort as 0.
    /// </summary>
    public int SubNoValue => OrderItem?.Order.SubNo ?? 0;
    /// <summary>主表最右一列——正式号立起来为止整列显示「未正式」。</summary>
    public string OrderNo => OrderItem is { } o ? o.Order.OrderNo ?? "未正式" : "";
    public string OrderNoSortKey => ProjectNoService.OrderSortKey(OrderItem?.Order.OrderNo);
    /// <summary>
    /// A group row lists the distinct non-empty material texts of its orders, joined with "、".
    /// </summary>
    public string Material => OrderItem?.MaterialText ?? (IsGroup
        ? string.Join("、", Orders.Select(o => o.MaterialText).Where(m => m.Length > 0).Distinct()) : "");
    /// <summary>✓ 完结日期；组行全部完结时显示「✓ 全部」。</summary>
    public string FinishedText => OrderItem is { } o
        ? (o.Order.Finished ? StageText(o.Order.FinishedAt?.ToString("yyyy-MM-dd") ?? "") : "")
        : (IsGroup && Orders.All(x => x.Order.Finished) ? "✓ 全部" : "");
    /// <summary>列里只显示图纸的文件名。</summary>
    public string Dwg
    {
        // Only the file name of the drawing path is shown; a null or empty path gives an empty
        // cell.
        get { var p = OrderItem?.Order?.DwgPath; return string.IsNullOrEmpty(p) ? "" : Path.GetFileName(p); }
    }
    /// <summary>单行看自己那几段，组行汇总子单（去重）。</summary>
    public string Parts => OrderItem is { } item ? item.Order.Parts ?? ""
        : (IsGroup ? TagText.JoinParts(Orders.SelectMany(x => x.Order.PartList)) ?? "" : "");
    /// <summary>显示层统一规则写在这里：
    ///   @字段  流程打勾的短日期，如 ✓ 05-06
    ///   ?字段  悬停说明
    /// 单行读那张单；组行把每张单的当前流程各占一行。</summary>
    public string this[string key] => key.StartsWith('?') ? StageTip(key[1..])
        : key.StartsWith('@') ? StageText((OrderItem?.Order.Stages ?? Project.Stages).GetValueOrDefault(key[1..]))
        : IsChild ? "" : Project.ExtraValue(key);

    /// <summary>
    /// The branch taken follows the row's shape: bound order first, then group, then the project's
    /// own stages.
    /// </summary>
    private string StageTip(string stage)
    {
        if (OrderItem is { } one) return one.Order.Stages.ContainsKey(stage)
            ? StageDetail(one.Order, stage) + "\n单击可改日期、人员，或取消打勾"
            : "单击打勾（选日期、负责人员）";
        if (IsGroup) return string.Join("\n",
                Orders.Select(o => o.Order.SubNoText + "　" + StageDetail(o.Order, stage)))
            + "\n单击展开，到各订单里打勾";
        // Reached only by a project row that neither binds an order nor forms a group, so it reads
        // the project's own stage dates.
        return Project.Stages.TryGetValue(stage, out var d) ? stage + " " + d + "\n单击可改日期或取消打勾" : "单击打勾";
    }

    /// <summary>✓ 05-06 这种短日期（今年省略年份）；流程内部仍存 yyyy-MM-dd。</summary>
    public static string StageText(string? date) => date is null ? ""
        : "✓ " + (System.DateOnly.TryParse(date, out var d)
            ? d.ToString(d.Year == System.DateTime.Today.Year ? "MM-dd" : "yy-MM-dd") : date);
    /// <summary>悬停说明用的长文本（带年、带人员）。</summary>
    internal static string StageDetail(ProjectOrder o, string stage) => o.Stages.TryGetValue(stage, out var d)
        ? $"{stage} {d}" + (o.StageInfoText(stage) is { } info ? $"\u3000{info}" : "")
        : stage + " 未打勾";
}
