/*
 * Provides read-only rows for customer and project lists, where a project row comes with its
 * customer's name, phone and money totals. AuditEntry records one field's old and new value along
 * with user and machine. TagText splits free text on ASCII and full-width commas, semicolons,
 * spaces, the ideographic space and "、". Join writes tags back with ASCII commas, and JoinParts
 * writes parts back with "、". Both separators appear in the split set, so joined text splits back
 * into the same items.
 */
namespace CydaRel.Core;

public sealed class CustomerListItem
{
    public required Customer Customer { get; init; }
    public int ProjectCount { get; init; }
}

/// <summary>项目列表行：额外携带客户名与金额，查询一次完成。</summary>
public sealed class ProjectListItem
{
    public required Project Project { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public ProjectMoney Money { get; init; } = ProjectMoney.Empty;
}

/// <summary>审计流水一行。</summary>
public sealed class AuditEntry
{
    public DateTime At { get; init; }
    public string Entity { get; init; } = "";
    public string EntityId { get; init; } = "";
    public string Field { get; init; } = "";
    public string? OldValue { get; init; }
    public string? NewValue { get; init; }
    public string? UserName { get; init; }
    public string? Machine { get; init; }
}

/// <summary>多标签文本的拆分与合并。</summary>
public static class TagText
{
    /// <summary>
    /// Null gives an empty list. Entries are trimmed, blank ones dropped, and duplicates removed in
    /// first-seen order using case-sensitive comparison. For example, "a, b，a" gives ["a", "b"].
    /// </summary>
    public static IReadOnlyList<string> Split(string? text)
        => (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Returns null rather than an empty string when no non-blank tag remains.
    /// </summary>
    public static string? Join(IEnumerable<string> tags)
    {
        var text = string.Join(",", tags.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct());
        return text.Length == 0 ? null : text;
    }

    /// <summary>与 Tags 使用相同分隔符拆分。</summary>
    public static IReadOnlyList<string> SplitParts(string? text) => Split(text);

    /// <summary>
    /// Blank parts are dropped and the result is null when nothing remains, the same as Join.
    /// </summary>
    public static string? JoinParts(IEnumerable<string> parts)
    {
        var text = string.Join("、", parts.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct());
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Includes both ASCII and full-width forms, so mixed input splits the same way.
    /// </summary>
    static readonly char[] Separators = [',', '，', ' ', '\u3000', ';', '；', '、'];
}
