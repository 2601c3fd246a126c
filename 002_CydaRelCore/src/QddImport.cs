/*
 * Turns the JSON that the drawing tool puts on the clipboard into an import object, which then
 * becomes order lines or a piece archive. Parse reads optional top-level fields: strings, a
 * "lines" array, a "headers" array and a "rows" array of arrays. A missing or wrongly typed field
 * falls back to an empty value, and only malformed JSON yields null. ToOrderLines stamps every
 * line with the same note text that QddLineMerge.IsFromQdd matches. ToArchive copies the whole
 * table so it can be stored beside the order.
 */
using System.Text.Json;

namespace CydaRel.Core;

/// <summary>解析 QDD 的「复制到剪贴板」产出：它不是 Excel，走剪贴板的 JSON（格式码 TortaRia.QddOrder.v1）。</summary>
public sealed class QddImport
{
    public const string ClipboardFormat = "TortaRia.QddOrder.v1";

    public string DrawingPath { get; init; } = "";
    public string Title { get; init; } = "";
    public string ExportedAt { get; init; } = "";
    public IReadOnlyList<SummaryLine> Lines { get; init; } = Array.Empty<SummaryLine>();
    /// <summary>整页表。编号/材料/长/高/宽/厚/数量/面积。</summary>
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = Array.Empty<IReadOnlyList<string>>();

    public static QddImport? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Entries whose name reads as empty are dropped, and non-string kind, qty or unit
            // values become "". For example, {"name":"台面","qty":3} keeps the line but gives
            // Quantity "" because 3 is a JSON number.
            var lines = root.TryGetProperty("lines", out var l) && l.ValueKind == JsonValueKind.Array
                ? l.EnumerateArray().Select(x => new SummaryLine(
                    ReadString(x, "kind"), ReadString(x, "name"), ReadString(x, "qty"), ReadString(x, "unit")))
                    .Where(x => x.Name.Length > 0).ToList()
                : new List<SummaryLine>();
            var headers = root.TryGetProperty("headers", out var h) && h.ValueKind == JsonValueKind.Array
                ? h.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").ToList()
                : new List<string>();
            // Each row keeps its cells in order, and rows are not padded or checked against the
            // header count. A non-string cell reads as "" and a row that is not an array as empty.
            var rows = root.TryGetProperty("rows", out var r) && r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray().Select(row => (IReadOnlyList<string>)(row.ValueKind != JsonValueKind.Array ? [] :
                    row.EnumerateArray().Select(c => c.ValueKind == JsonValueKind.String ? c.GetString()! : "").ToList())).ToList()
                : new List<IReadOnlyList<string>>();

            return new QddImport
            {
                DrawingPath = ReadString(root, "drawingPath"),
                Title = ReadString(root, "title"),
                ExportedAt = ReadString(root, "exportedAt"),
                Lines = lines,
                Headers = headers,
                Rows = rows,
            };
        }
        catch (JsonException)
        {
            // Only a JsonException from parsing turns into null here, so callers treat null as
            // both "empty input" and "not valid JSON".
            return null;
        }
    }

    /// <summary>
    /// An unknown kind falls back to "其他", and Qty comes from TablePaste.Number. A blank unit
    /// becomes null, which QddLineMerge.Merge takes as "keep the existing unit".
    /// </summary>
    public IReadOnlyList<OrderLine> ToOrderLines() =>
        Lines.Select(l => new OrderLine
        {
            Kind = OrderLine.Kinds.Contains(l.Kind) ? l.Kind : "其他",
            ItemName = l.Name,
            Qty = TablePaste.Number(l.Quantity),
            Unit = string.IsNullOrWhiteSpace(l.Unit) ? null : l.Unit,
            Note = QddLineMerge.QddNote,
        }).ToList();

    /// <summary>整页模式落进订单附属档。</summary>
    public PieceArchive ToArchive(string orderId) => new()
    {
        OrderId = orderId,
        ImportedAt = DateTime.Now,
        Title = Title,
        DrawingPath = DrawingPath,
        Headers = Headers.ToList(),
        Rows = Rows.Select(r => r.ToList()).ToList(),
    };

    /// <summary>
    /// A missing property, a non-string value, such as a number or JSON null, or an element that
    /// is not an object reads as "", so callers never receive null.
    /// </summary>
    internal static string ReadString(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public sealed record SummaryLine(string Kind, string Name, string Quantity, string Unit);
}
