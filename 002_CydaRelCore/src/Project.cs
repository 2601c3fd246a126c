/*
 * Holds a project stored under a customer's folder, along with its order spreadsheet path,
 * free-form Extra fields, tags, settlement state and stage dates. Stages maps a stage name to its
 * confirmation date. ToggleStage adds or removes a stage, and CurrentStage reads back the furthest
 * stage in a caller-supplied order. Tags is a single text field that TagList splits with TagText.
 */
using System.Runtime.CompilerServices;

namespace CydaRel.Core;

/// <summary>项目 = 客户名下的一个文件夹。</summary>
public sealed class Project
{
    public string Id { get; set; } = Customer.NewId();
    public string ProjectNo { get; set; }
    public string CustomerId { get; set; }
    public string Name { get; set; } = "";

    public DateOnly? OrderDate { get; set; }

    /// <summary>客户根目录。</summary>
    public string FolderPath { get; set; } = "";

    /// <summary>项目目录相对客户根目录的路径（null = 根目录）。</summary>
    public string? RelFolder { get; set; }

    /// <summary>订单 Excel 文件路径。</summary>
    public string? ExcelPath { get; set; }

    public string? Tags { get; set; }
    public string? Status { get; set; }
    public Dictionary<string, string> Extra { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// MemberwiseClone would share the two dictionaries between the copies, so each is replaced
    /// with a new copy that keeps ordinal comparison.
    /// </summary>
    public Project Clone()
    {
        var clone = (Project)MemberwiseClone();
        clone.Extra = new Dictionary<string, string>(Extra, StringComparer.Ordinal);
        clone.Stages = new Dictionary<string, string>(Stages, StringComparer.Ordinal);
        return clone;
    }

    /// <summary>是否已结算。</summary>
    public bool Settled { get; set; }
    public DateOnly? SettledAt { get; set; }
    public string? SettledNote { get; set; }

    public string? Note { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>已删除（过去）的项目，不参与手工结算。</summary>
    public bool IsPast => IsDeleted;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public long RowVersion { get; set; }

    /// <summary>阶段 → 确认日期（yyyy-MM-dd）。</summary>
    public Dictionary<string, string> Stages { get; set; } = new(StringComparer.Ordinal);

    /// <summary>按给定顺序取最后一个已确认阶段；都不在顺序内时取任一已记录阶段。</summary>
    public string CurrentStage(IReadOnlyList<string> stageOrder)
        => stageOrder.LastOrDefault(Stages.ContainsKey) ?? Stages.Keys.FirstOrDefault()!;

    /// <summary>阶段开关：未记录时按日期记录，已记录时撤销。</summary>
    public void ToggleStage(string stage, DateOnly today)
    {
        // Remove returns false when the stage was never recorded, and only then is the stage added
        // with today's date.
        if (!Stages.Remove(stage)) Stages[stage] = today.ToString(Db.DateFormat);
    }

    /// <summary>
    /// A field that is not present reads as an empty string, not null.
    /// </summary>
    public string ExtraValue(string field) => Extra.TryGetValue(field, out var v) ? v : "";

    /// <summary>
    /// The list is recomputed on every access and matches the parsing TagText.Split applies.
    /// </summary>
    public IReadOnlyList<string> TagList => TagText.Split(Tags);
}
