/*
 * Defines the order row, its price lines and the joined list entry. ProjectOrder keeps free-form
 * column values, per-stage values, people and notes in ordinal-keyed dictionaries. SetStageInfo
 * normalises people and notes, StageInfoText and CurrentStage read them back for display, and
 * Clone rebuilds the dictionaries so that editing a copy leaves the original unchanged. OrderLine
 * computes an amount from quantity and unit price, and OrderListItem pairs an order with project
 * and customer fields, an amount and a material summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaRel.Core;

/// <summary>
/// 一条加工跟踪行。
/// </summary>
public sealed class ProjectOrder
{
    public string Id { get; set; } = Customer.NewId();

    public string ProjectId { get; set; } = "";

    public string OrderNo { get; set; }

    /// <summary>同一项目可以发多份，子号把它们区分开。</summary>
    public int SubNo { get; set; }

    public DateOnly? OrderDate { get; set; }

    public string? Material { get; set; }

    public bool Finished { get; set; }

    public DateOnly? FinishedAt { get; set; }

    public string? Note { get; set; }

    public bool IsDraft { get; set; }

    public string? DwgPath { get; set; }

    public string? Progress { get; set; }

    public string? Parts { get; set; }

    /// <summary>
    /// Recomputed from Parts on every read, so it always reflects the current text.
    /// </summary>
    public IReadOnlyList<string> PartList => TagText.SplitParts(Parts);

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    public long RowVersion { get; set; }

    /// <summary>子号大于 0 时显示为「n#」，否则为空。</summary>
    public string SubNoText => SubNo > 0 ? SubNo + "#" : "";

    /// <summary>
    /// Ordinal keys make column names match case-sensitively and exactly.
    /// </summary>
    public Dictionary<string, string> Extra { get; set; } = new(StringComparer.Ordinal);

    /// <summary>取不到时返回空串。</summary>
    public string ExtraValue(string column) => Extra.TryGetValue(column, out var v) ? v : "";

    public Dictionary<string, string> Stages { get; set; } = new(StringComparer.Ordinal);

    /// <summary>每阶段的责任人。</summary>
    public Dictionary<string, List<string>> StagePeople { get; set; } = new(StringComparer.Ordinal);

    /// <summary>每阶段的备注。</summary>
    public Dictionary<string, string> StageNotes { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the stored list itself, typed as read-only; callers see later changes to it.
    /// </summary>
    public IReadOnlyList<string> PeopleOf(string stage) =>
        StagePeople.TryGetValue(stage, out var list) ? list : Array.Empty<string>();

    /// <summary>
    /// An empty stored note is treated the same as a missing one.
    /// </summary>
    public string? NoteOf(string stage) =>
        StageNotes.TryGetValue(stage, out var n) && n.Length > 0 ? n : null;

    /// <summary>人和备注一起写回阶段字典；note 为空视为未备注，人为空也视为未负责过，双方都是空就是清阶段。</summary>
    public void SetStageInfo(string stage, IEnumerable<string> people, string? note)
    {
        // Null people counts as none; for example [" A ", "A", ""] becomes ["A"], and duplicates
        // are removed case-sensitively.
        var list = (people ?? Array.Empty<string>()).Select(p => p.Trim()).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (list.Count > 0)
            StagePeople[stage] = list;
        else
            StagePeople.Remove(stage);
        // A whitespace-only note removes the stage's note instead of storing blanks.
        if (!string.IsNullOrWhiteSpace(note))
            StageNotes[stage] = note!.Trim();
        else
            StageNotes.Remove(stage);
    }

    public string? StageInfoText(string stage)
    {
        var who = TagText.JoinParts(PeopleOf(stage));
        var n = NoteOf(stage);
        // For example, people "A" with note "x" gives "A（x）"; a note alone gives just the note; if
        // both are missing the result is null.
        return (who, n) switch
        {
            (null, null) => null,
            (_, null) => who,
            (null, _) => n,
            _ => who + "（" + n + "）",
        };
    }

    /// <summary>
    /// For example, with order [cut, weld, pack] and stages cut and weld recorded, the result is
    /// weld. If no recorded stage appears in the order, it falls back to the first dictionary key,
    /// and it returns null when Stages is empty.
    /// </summary>
    public string? CurrentStage(IReadOnlyList<string> stageOrder) =>
        stageOrder.Where(Stages.ContainsKey).LastOrDefault() ?? Stages.Keys.FirstOrDefault();

    public ProjectOrder Clone()
    {
        // MemberwiseClone shares reference fields, so each dictionary and each people list is
        // rebuilt below; the strings need no copying because they cannot change.
        var copy = (ProjectOrder)MemberwiseClone();
        copy.Extra = new Dictionary<string, string>(Extra, StringComparer.Ordinal);
        copy.Stages = new Dictionary<string, string>(Stages, StringComparer.Ordinal);
        copy.StagePeople = StagePeople.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(), StringComparer.Ordinal);
        copy.StageNotes = new Dictionary<string, string>(StageNotes, StringComparer.Ordinal);
        return copy;
    }
}

/// <summary>
/// 订单上的一行价格明细。
/// </summary>
public sealed class OrderLine
{
    public const string MaterialKind = "材料";

    public const string ProcessKind = "加工";
    public const string OtherKind = "其他";

    /// <summary>价格行的三种类别。</summary>
    public static readonly string[] Kinds = [MaterialKind, ProcessKind, OtherKind];

    public string Id { get; set; } = Customer.NewId();

    public string Kind { get; set; } = MaterialKind;

    public string ItemName { get; set; } = "";

    public decimal? Qty { get; set; }

    public string? Unit { get; set; }

    [Sensitive(SensitiveKind.Price)]
    public decimal? UnitPrice { get; set; }

    [Sensitive(SensitiveKind.Price)]
    public decimal Amount { get; set; }

    [Sensitive(SensitiveKind.Price)]
    public bool AmountManual { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Both values must be present, otherwise the result is 0; for example 2.5 × 3.333 = 8.3325,
    /// which rounds to 8.33.
    /// </summary>
    public static decimal Calc(decimal? qty, decimal? price) =>
        qty is { } q && price is { } p ? Math.Round(q * p, 2, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>
    /// A shallow copy duplicates every field, since all of them are value types or strings.
    /// </summary>
    public OrderLine Clone() => (OrderLine)MemberwiseClone();

    /// <summary>
    /// For example "Bolt 2.5kg×3.33=8.33", with a marker added when the amount was set by hand.
    /// </summary>
    public string Describe() =>
        $"{ItemName} {Qty:0.###}{Unit}×{UnitPrice:0.##}={Amount:0.##}{(AmountManual ? "(手改)" : "")}";
}

public sealed class OrderListItem
{
    public required ProjectOrder Order { get; init; }

    public string ProjectNo { get; init; }

    public string ProjectName { get; init; } = "";

    public string ProjectFolder { get; init; } = "";

    public string? ProjectRelFolder { get; init; }

    public bool ProjectDeleted { get; init; }

    public string? CustomerId { get; init; }

    public string? CustomerName { get; init; }

    [Sensitive(SensitiveKind.Price)]
    public decimal Amount { get; init; }

    public string MaterialSummary { get; init; } = "";

    /// <summary>订单自身填了材料时优先用它，否则用汇总出来的材料。</summary>
    public string MaterialText => string.IsNullOrWhiteSpace(Order.Material)
        ? MaterialSummary
        : Order.Material!;
}
