/*
 * Filters project list items against the main window's project query and builds the lowercased
 * search key that project, order and customer searches share. Every member of the query that is
 * set must match; text words must all occur in the project's joined key.
 */
namespace CydaRel.Core;

/// <summary>
/// A null, false or empty member adds no filter. OnlyDeleted is compared exactly, so leaving it
/// false hides deleted projects.
/// </summary>
public sealed class ProjectQuery
{
    public string? Text { get; init; }
    public DateOnly? DateFrom { get; init; }
    public DateOnly? DateTo { get; init; }
    public string? Status { get; init; }
    public IReadOnlyCollection<string> Tags { get; init; } = [];
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    public bool OnlyUnsettled { get; init; }
    public bool OnlySettled { get; init; }
    /// <summary>待处理：项目目录已经找不到。</summary>
    public bool OnlyPending { get; init; }
    public bool OnlyDeleted { get; init; }
}

public static class ProjectSearch
{
    /// <summary>搜索用的小写文本；null 为空串。</summary>
    public static string Key(string? text) => (text ?? "").ToLowerInvariant();

    /// <summary>
    /// The phone number is used raw, like the customer search does.
    /// </summary>
    public static string KeyOf(ProjectListItem item)
    {
        var p = item.Project;
        return string.Join("|", new[]
        {
            Key(p.ProjectNo), Key(p.Name), Key(item.CustomerName), item.CustomerPhone ?? "",
            Key(p.Tags), Key(p.Status), Key(p.Note),
        }.Concat(p.Extra.Values.Select(Key)));
    }

    public static IReadOnlyList<ProjectListItem> Apply(IEnumerable<ProjectListItem> items, ProjectQuery query,
        Func<string, bool> folderExists)
    {
        var words = Key(query.Text).Split([' ', '　'], StringSplitOptions.RemoveEmptyEntries);
        return items.Where(item =>
        {
            var p = item.Project;
            // A date bound leaves out projects without an order date.
            return p.IsDeleted == query.OnlyDeleted
                && (query.DateFrom == null || p.OrderDate >= query.DateFrom)
                && (query.DateTo == null || p.OrderDate <= query.DateTo)
                && (query.Status == null || p.Status == query.Status)
                && query.Tags.All(p.TagList.Contains)
                && query.Fields.All(f => string.IsNullOrEmpty(f.Value) || p.ExtraValue(f.Key) == f.Value)
                && (!query.OnlyUnsettled || !p.Settled)
                && (!query.OnlySettled || p.Settled)
                && (!query.OnlyPending || !folderExists(p.FolderPath))
                && (words.Length == 0 || words.All(w => KeyOf(item).Contains(w, StringComparison.Ordinal)));
        }).ToList();
    }
}

/// <summary>项目目录在本机上的位置。</summary>
public static class ProjectPaths
{
    /// <summary>
    /// 存了相对目录的项目，目录 = 共享目录 + 相对目录；没有相对目录的保持原来的绝对路径。
    /// </summary>
    public static string Resolve(Project project, string share)
        => string.IsNullOrWhiteSpace(project.RelFolder) ? project.FolderPath : Path.Combine(share, project.RelFolder);
}
