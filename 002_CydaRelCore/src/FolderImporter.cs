/*
 * Turns folders on disk into project candidates. Scan walks root\yyyy年\order folders, while
 * ScanFolder handles one chosen folder or its children. Both drop hidden or system folders and
 * names matching the exclude regex, split a leading date off each name, and sort every candidate
 * into new, registered or deleted by looking up its normalized path in registeredFolders, where
 * true marks a deleted row. Import then turns the chosen candidates into Project rows and inserts
 * them through the repository in the shared sort order.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CydaRel.Core;

/// <summary>
/// A project folder found by scanning, shaped into what a project row needs.
/// </summary>
public sealed record FolderCandidate(
    string FolderPath,
    string Name,
    DateOnly? OrderDate,
    int Year);

/// <summary>
/// Excluded holds directory paths as enumerated, not normalized, and is left unsorted; Years is
/// ascending.
/// </summary>
public sealed record FolderScanResult(
    IReadOnlyList<FolderCandidate> NewFolders,
    IReadOnlyList<FolderCandidate> AlreadyRegistered,
    IReadOnlyList<FolderCandidate> PreviouslyDeleted,
    IReadOnlyList<string> Excluded,
    IReadOnlyList<int> Years);

public static partial class FolderImporter
{
    /// <summary>
    /// Default exclusions: names starting with 0000–0007 or _, and 测试.
    /// </summary>
    public const string DefaultExcludePattern = @"^000[0-7]|^_|^测试$";

    /// <summary>
    /// Exactly four digits followed by 年, e.g. "2024年" gives 2024, while "2024年备份" does not match.
    /// </summary>
    [GeneratedRegex(@"^(\d{4})年$")]
    private static partial Regex YearFolderRegex();

    /// <summary>
    /// Eight digits, an optional '-', '_' or space, then the rest, e.g. "20240315-厨房" gives
    /// "20240315" and "厨房".
    /// </summary>
    [GeneratedRegex(@"^(\d{8})[-_ ]?(.*)$")]
    private static partial Regex DatedNameRegex();

    /// <summary>
    /// Splits a leading yyyyMMdd date off the folder name. Undated names are kept as-is.
    /// </summary>
    public static (DateOnly? OrderDate, string Name) ParseFolderName(string folderName)
    {
        var trimmed = folderName.Trim();
        var match = DatedNameRegex().Match(trimmed);
        // Digits that are no real date, such as 20241345, fail TryParseExact, and the whole name
        // is kept with a null date.
        if (match.Success &&
            DateOnly.TryParseExact(match.Groups[1].Value, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            var rest = match.Groups[2].Value.Trim();
            // When nothing follows the date, e.g. "20240315", the full trimmed name is used so
            // Name is not left empty.
            return (date, rest.Length > 0 ? rest : trimmed);
        }
        return (null, trimmed);
    }

    /// <param name="excludePattern">Regex; null/blank disables exclusion.</param>
    public static FolderScanResult Scan(
        string rootPath,
        int fromYear,
        string? excludePattern,
        IReadOnlyDictionary<string, bool> registeredFolders)
    {
        // The pattern is compiled once per scan; an invalid pattern makes the Regex constructor
        // throw ArgumentException.
        var excluder = string.IsNullOrWhiteSpace(excludePattern)
            ? null
            : new Regex(excludePattern);

        var found = new List<FolderCandidate>();
        var registered = new List<FolderCandidate>();
        var deleted = new List<FolderCandidate>();
        var excluded = new List<string>();
        var years = new List<int>();

        // Unlike FileLocator, a missing root throws rather than returning an empty result.
        if (!Directory.Exists(rootPath))
            throw new DirectoryNotFoundException($"项目根目录不存在：{rootPath}");

        foreach (var yearDir in Directory.EnumerateDirectories(rootPath))
        {
            // Root children that are not year folders are skipped silently and never show up in
            // Excluded.
            var yearMatch = YearFolderRegex().Match(Path.GetFileName(yearDir));
            if (!yearMatch.Success)
                continue;

            var year = int.Parse(yearMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            // Years before fromYear are skipped entirely and left out of Years.
            if (year < fromYear)
                continue;
            years.Add(year);

            foreach (var dir in Directory.EnumerateDirectories(yearDir))
            {
                var info = new DirectoryInfo(dir);
                // hidden/system folders are never orders, regardless of the exclude regex
                if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 ||
                    excluder?.IsMatch(info.Name) == true)
                {
                    excluded.Add(dir);
                    continue;
                }

                var (orderDate, name) = ParseFolderName(info.Name);
                // The normalized path is also the dictionary key, so registeredFolders must hold
                // keys in that same form, or registered folders show up as new.
                var candidate = new FolderCandidate(PathText.Normalize(dir), name, orderDate, year);

                // Absent means new; true means deleted, which is reported but not re-imported;
                // false means already registered.
                if (!registeredFolders.TryGetValue(candidate.FolderPath, out var isDeleted))
                    found.Add(candidate);
                else if (isDeleted)
                    deleted.Add(candidate);   // surface, don't resurrect
                else
                    registered.Add(candidate);
            }
        }

        years.Sort();
        return new FolderScanResult(Order(found), Order(registered), Order(deleted), excluded, years);
    }

    /// <summary>
    /// 用户明确选了某个文件夹。
    /// includeChildren=true 时把选中夹下各子夹当订单；
    /// false 时选中夹自身就是一个订单。
    /// </summary>
    public static FolderScanResult ScanFolder(
        string folder,
        bool includeChildren,
        string? excludePattern,
        IReadOnlyDictionary<string, bool> registeredFolders)
    {
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"文件夹不存在：{folder}");

        var excluder = string.IsNullOrWhiteSpace(excludePattern) ? null : new Regex(excludePattern);

        // With includeChildren false, the chosen folder itself is the only target.
        var targets = includeChildren
            ? Directory.EnumerateDirectories(folder).ToList()
            : new List<string> { folder };

        var found = new List<FolderCandidate>();
        var registered = new List<FolderCandidate>();
        var deleted = new List<FolderCandidate>();
        var excluded = new List<string>();

        foreach (var dir in targets)
        {
            var info = new DirectoryInfo(dir);
            // Exclusion applies only to children, so a folder the user picked directly is never
            // excluded.
            if (includeChildren &&
                ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 ||
                 excluder?.IsMatch(info.Name) == true))
            {
                excluded.Add(dir);
                continue;
            }

            var (orderDate, name) = ParseFolderName(info.Name);

            // 年份：上级夹名像「2026年」就认；否则按日期算；都没有取今年
            var parent = Path.GetFileName(Path.GetDirectoryName(PathText.Normalize(dir)) ?? "");
            int year;
            var parentMatch = YearFolderRegex().Match(parent);
            if (parentMatch.Success)
                year = int.Parse(parentMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (orderDate.HasValue)
                year = orderDate.Value.Year;
            else
                year = DateTime.Today.Year;

            var candidate = new FolderCandidate(PathText.Normalize(dir), name, orderDate, year);
            if (!registeredFolders.TryGetValue(candidate.FolderPath, out var isDeleted))
                found.Add(candidate);
            else if (isDeleted)
                deleted.Add(candidate);
            else
                registered.Add(candidate);
        }

        // Here Years comes from new and registered candidates, distinct and ascending, with
        // deleted ones left out, unlike Scan, which lists every year folder it walked.
        return new FolderScanResult(
            Order(found),
            Order(registered),
            Order(deleted),
            excluded,
            found.Concat(registered).Select(c => c.Year).Distinct().Order().ToList());
    }

    public static IReadOnlyList<Project> Import(IOrderRepository repository, IEnumerable<FolderCandidate> candidates)
    {
        // Candidates are re-sorted before insert; Year is used only for ordering and is not copied
        // into the Project.
        var projects = Order(candidates).Select(c => new Project
        {
            Name = c.Name,
            OrderDate = c.OrderDate,
            FolderPath = c.FolderPath,
        }).ToList();

        // The returned list holds the same instances that were handed to the repository.
        repository.InsertProjects(projects);
        return projects;
    }

    /// <summary>
    /// Sorts by year, then dated before undated (false sorts before true), then by date, then by
    /// folder name in the current culture.
    /// </summary>
    static List<FolderCandidate> Order(IEnumerable<FolderCandidate> items)
        => items
            .OrderBy(c => c.Year)
            .ThenBy(c => c.OrderDate is null)        // dated orders first, undated after
            .ThenBy(c => c.OrderDate)
            .ThenBy(c => Path.GetFileName(c.FolderPath), StringComparer.CurrentCulture)
            .ToList();
}
