/*
 * The JSON the licence client reads and writes: Json parses text into plain dictionaries, lists,
 * strings, bools, longs and doubles and writes such values back; JsonObject reads one object's
 * fields with a fallback instead of an exception. Text that is not a JSON object parses to null.
 */
using System.Text.Json;

namespace TortaRia.LicenseClient.Core;

public sealed class JsonObject
{
    private readonly IDictionary<string, object?> _values;

    public JsonObject(IDictionary<string, object?> values) => _values = values;

    public IEnumerable<string> Keys => _values.Keys;

    public IDictionary<string, object?> Raw() => _values;

    public object? Raw(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>A missing field, or one that is not a string, gives the fallback.</summary>
    public string String(string key, string fallback = "") => Raw(key) as string ?? fallback;

    public bool Bool(string key) => Raw(key) is true;

    public int Int(string key) => Raw(key) switch { long value => (int)value, int value => value, _ => 0 };

    /// <summary>The string items of a list; other items are skipped.</summary>
    public IReadOnlyList<string> Strings(string key) =>
        Raw(key) is IEnumerable<object?> items ? items.OfType<string>().ToList() : [];

    /// <summary>A missing field, or one that is not an object, gives an empty object.</summary>
    public JsonObject Object(string key) =>
        new(Raw(key) as IDictionary<string, object?> ?? new Dictionary<string, object?>());
}

public static class Json
{
    public static string Serialize(object? value) => JsonSerializer.Serialize(value);

    public static JsonObject? ParseObject(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return ToValue(document.RootElement) is IDictionary<string, object?> values ? new JsonObject(values) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Whole numbers that fit become long, other numbers double; a repeated key keeps its last value.</summary>
    private static object? ToValue(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var values = new Dictionary<string, object?>();
                foreach (var property in element.EnumerateObject())
                    values[property.Name] = ToValue(property.Value);
                return values;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(ToValue).ToList();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                return element.TryGetInt64(out var number) ? number : (object)element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }
}
