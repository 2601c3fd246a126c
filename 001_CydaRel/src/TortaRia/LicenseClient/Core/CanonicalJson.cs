/*
 * Writes the one text form a ticket's claims are signed in: object keys sorted by ordinal order, no
 * spaces, strings with only quote, backslash and control characters escaped (\b \f \n \r \t, else
 * \u00xx) and other characters as they are, whole numbers in invariant digits. Any other value,
 * such as a fractional number, throws NotSupportedException, which TicketVerifier turns into a
 * failed check.
 */
using System.Collections;
using System.Globalization;
using System.Text;

namespace TortaRia.LicenseClient.Core;

public static class CanonicalJson
{
    public static string Serialize(object? value)
    {
        var builder = new StringBuilder();
        Write(builder, value);
        return builder.ToString();
    }

    private static void Write(StringBuilder builder, object? value)
    {
        switch (value)
        {
            case null:
                builder.Append("null");
                break;
            case bool flag:
                builder.Append(flag ? "true" : "false");
                break;
            case string text:
                WriteString(builder, text);
                break;
            case long or int:
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
            case IDictionary<string, object?> values:
                builder.Append('{');
                var first = true;
                foreach (var key in values.Keys.OrderBy(key => key, StringComparer.Ordinal))
                {
                    if (!first)
                        builder.Append(',');
                    first = false;
                    WriteString(builder, key);
                    builder.Append(':');
                    Write(builder, values[key]);
                }
                builder.Append('}');
                break;
            case IEnumerable items:
                builder.Append('[');
                var separator = "";
                foreach (var item in items)
                {
                    builder.Append(separator);
                    separator = ",";
                    Write(builder, item);
                }
                builder.Append(']');
                break;
            default:
                throw new NotSupportedException("Canonical JSON has no form for " + value.GetType().Name + ".");
        }
    }

    private static void WriteString(StringBuilder builder, string text)
    {
        builder.Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (c < 0x20)
                        builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        builder.Append(c);
                    break;
            }
        }
        builder.Append('"');
    }
}
