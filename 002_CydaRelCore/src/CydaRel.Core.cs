/*
 * Stores an order's extra fields as a JSON map of strings, filters order list items against a
 * query, and rebuilds imported piece tables under one fixed header set. ExtraJson turns stored
 * JSON into an ordinal dictionary and back. OrderSearch builds one joined search key per item and
 * checks every query condition in a single predicate. PieceTableView maps source columns onto
 * standard headers by alias, keeps the unmatched columns as extras, and fills in a missing area
 * from length, height and quantity.
 */
using System.Text.Json;

namespace CydaRel.Core;

internal static class ExtraJson
{
    /// <summary>
    /// Blank input, malformed JSON, a JSON null or a non-string value all give an empty ordinal
    /// dictionary, because the JsonException is caught.
    /// </summary>
    public static Dictionary<string, string> Parse(string json)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (parsed != null) return new Dictionary<string, string>(parsed, StringComparer.Ordinal);
            }
            catch (JsonException) { }
        }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Blank values are dropped and the rest trimmed, and keys are sorted ordinally so the same map
    /// always gives the same text. Returns null when nothing is left. Relaxed escaping writes
    /// non-ASCII text such as Chinese as it is.
    /// </summary>
    public static string? Format(IReadOnlyDictionary<string, string> extra)
    {
        var pairs = extra.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
        return pairs.Count == 0 ? null : JsonSerializer.Serialize(pairs, new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }
}

public static class PathText
{
    /// <summary>
    /// Trims, resolves against the current directory, then removes a trailing separator so that
    /// equal paths compare equal.
    /// </summary>
    public static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
}

/// <summary>
/// A null, false or empty member adds no filter, and every member that is set must match.
/// OnlyDeleted is compared exactly, so leaving it false hides deleted orders.
/// </summary>
public sealed class OrderQuery
{
    public string? Text { get; init; }
    public int? Year { get; init; }
    public string? ProjectId { get; init; }
    public IReadOnlyDictionary<string, string> Columns { get; init; } = new Dictionary<string, string>();
    public string? PendingStep { get; init; }
    public bool OnlyDraft { get; init; }
    public bool OnlyUnfinished { get; init; }
    public bool OnlyFinished { get; init; }
    public IReadOnlyCollection<string>? People { get; init; }
    public bool ThisMonth { get; init; }
    public bool OnlyDeleted { get; init; }
}

public static class OrderSearch
{
    /// <summary>
    /// The people are deduplicated across all stages before they are joined with "|".
    /// </summary>
    public static string KeyOf(OrderListItem item) => string.Join("|", new[]
    {
        ProjectSearch.Key(item.Order.OrderNo), ProjectSearch.Key(item.ProjectName), ProjectSearch.Key(item.ProjectNo), item.Order.SubNoText,
        ProjectSearch.Key(item.CustomerName), ProjectSearch.Key(item.MaterialText), ProjectSearch.Key(item.Order.Note), ProjectSearch.Key(item.Order.Parts),
    }.Concat(item.Order.Extra.Values.Select(ProjectSearch.Key))
     .Concat(item.Order.StagePeople.Values.SelectMany(p => p).Distinct().Select(ProjectSearch.Key))
     .Concat(item.Order.StageNotes.Values.Select(ProjectSearch.Key)));

    public static int? YearOf(OrderListItem item)
    {
        var orderNo = item.Order.OrderNo;
        // The first four characters of the order number are the year, so "20240315" gives 2024.
        // Shorter or non-numeric numbers give null and never match a Year filter.
        return orderNo is { Length: >= 4 } && int.TryParse(orderNo.AsSpan(0, 4), out var year) ? year : null;
    }

    public static IReadOnlyList<OrderListItem> Apply(IEnumerable<OrderListItem> items, OrderQuery query, DateOnly? today = null)
    {
        // Passing today lets callers fix which month counts as this month.
        var now = today ?? DateOnly.FromDateTime(DateTime.Today);
        // Splits on both the ASCII space and the full-width space. Each lowercased word must occur
        // ordinally somewhere in KeyOf.
        var words = (query.Text ?? "").ToLowerInvariant().Split([' ', '　'], StringSplitOptions.RemoveEmptyEntries);
        return items.Where(item =>
        {
            var o = item.Order;
            // An order counts as deleted if it or its project is deleted.
            return (o.IsDeleted || item.ProjectDeleted) == query.OnlyDeleted
                && (string.IsNullOrEmpty(query.ProjectId) || o.ProjectId == query.ProjectId)
                && (query.Year == null || YearOf(item) == query.Year)
                && query.Columns.All(c => string.IsNullOrEmpty(c.Value) || o.ExtraValue(c.Key) == c.Value)
                && (string.IsNullOrEmpty(query.PendingStep) || o.ExtraValue(query.PendingStep).Length == 0)
                && (!query.OnlyDraft || o.IsDraft)
                && (!query.OnlyUnfinished || !o.Finished)
                && (!query.OnlyFinished || o.Finished)
                && (query.People is null or { Count: 0 } || o.StagePeople.Values.Any(p => p.Any(query.People.Contains)))
                && (!query.ThisMonth || o.OrderDate is { } d && d.Year == now.Year && d.Month == now.Month)
                && (words.Length == 0 || words.All(w => KeyOf(item).Contains(w, StringComparison.Ordinal)));
        }).ToList();
    }
}

public static class PieceTableView
{
    /// <summary>
    /// This order sets the first output columns, and extra columns follow after them.
    /// </summary>
    public static readonly string[] Headers =
        ["部位", "材料", "编号", "长度", "高度", "数量", "加工说明", "面积", "备注"];

    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.Ordinal)
    {
        ["部位"] = ["部位", "位置", "区域"],
        ["材料"] = ["材料", "材质", "石材", "品名"],
        ["编号"] = ["编号", "板号", "序号"],
        ["长度"] = ["长度", "长", "L"],
        ["高度"] = ["高度", "高", "宽度", "宽", "H", "W"],
        ["数量"] = ["数量", "块数", "件数", "片数"],
        ["加工说明"] = ["加工说明", "加工", "工艺", "加工内容"],
        ["面积"] = ["面积", "面积㎡", "面积(㎡)", "面积（㎡）", "面积m2"],
        ["备注"] = ["备注", "说明"],
    };

    public sealed record View(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows);

    public static View Build(PieceArchive archive)
    {
        var source = archive.Headers.Select(h => (h ?? "").Trim()).ToList();
        var map = new Dictionary<string, List<int>>();
        var used = new HashSet<int>();
        // Headers claim columns in this order, and a claimed column cannot match a later header.
        // Several columns can map to one header, and in each row the first non-empty cell wins.
        foreach (var header in Headers)
        {
            var matched = Enumerable.Range(0, source.Count)
                .Where(i => !used.Contains(i) && Aliases[header].Any(a => string.Equals(source[i], a, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (matched.Count > 0)
            {
                map[header] = matched;
                used.UnionWith(matched);
            }
        }
        // Unclaimed columns become extras, except columns whose header contains "粘条", which are
        // dropped. Blank headers are named 列n by their one-based index. Extras with the same name
        // merge into one column, again taking the first non-empty cell.
        var extraIndexes = Enumerable.Range(0, source.Count)
            .Where(i => !used.Contains(i) && !source[i].Contains("粘条", StringComparison.Ordinal))
            .ToList();
        var extras = extraIndexes.GroupBy(i => source[i].Length == 0 ? $"列{i + 1}" : source[i]).ToList();
        var headers = Headers.Concat(extras.Select(g => g.Key)).ToList();
        var rows = new List<IReadOnlyList<string>>();
        foreach (var row in archive.Rows)
        {
            // Short rows and null cells read as empty strings.
            string Cell(int j) => j < 0 || j >= row.Count ? "" : (row[j] ?? "").Trim();
            string First(IEnumerable<int> indexes) => indexes.Select(Cell).FirstOrDefault(v => v.Length > 0) ?? "";
            string ValueOf(string h) => map.TryGetValue(h, out var columns) ? First(columns) : "";
            var area = ValueOf("面积");
            // The area is computed only when the source has no area, and it is written with at
            // most three decimals.
            if (area.Length == 0 && Area(ValueOf("长度"), ValueOf("高度"), ValueOf("数量")) is { } a) area = a.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            rows.Add(Headers.Select(h => h == "面积" ? area : ValueOf(h)).Concat(extras.Select(First)).ToList());
        }
        return new View(headers, rows);
    }

    /// <summary>
    /// Divides by 1,000,000, turning millimetre inputs into square metres. For example, 600 × 300 ×
    /// 2 gives 360000, which becomes 0.36. An empty quantity counts as 1, and an unparsable one as
    /// 0, which gives null.
    /// </summary>
    public static decimal? Area(string length, string height, string qty)
    {
        if (TablePaste.Number(length) is not { } lengthMm || TablePaste.Number(height) is not { } heightMm || lengthMm <= 0 || heightMm <= 0) return null;
        var count = qty.Length == 0 ? decimal.One : TablePaste.Number(qty) ?? decimal.Zero;
        return count > 0 ? Math.Round(lengthMm * heightMm * count / 1_000_000m, 3, MidpointRounding.AwayFromZero) : null;
    }
}
