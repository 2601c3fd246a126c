/*
 * Converts between SQLite column values and model types. Dates and timestamps are stored as
 * fixed-format text, empty text and missing dates are written as NULL, and money is written as
 * REAL and rounded when read back. The read helpers find columns by name, so they work with any
 * SELECT that uses the expected column names.
 */
using System;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CydaRel.Core;

/// <summary>Shared helpers for mapping between SQLite rows and domain models.</summary>
internal static class Db
{
    /// <summary>Dates are stored as <c>yyyy-MM-dd</c> text, which sorts and compares correctly as a string and is unambiguous next to SQLite's <c>date()</c>.</summary>
    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// A fixed-width 24-hour pattern, so text order matches time order; Now writes it and Time
    /// parses it, so both must keep this exact pattern.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Scans the column names instead of calling GetOrdinal, so a query without a RowVersion column
    /// yields 0 rather than throwing; a NULL value also yields 0.
    /// </summary>
    public static long Version(SqliteDataReader reader)
    {
        for (var i = 0; i < reader.FieldCount; i++)
            if (reader.GetName(i) == "RowVersion")
                return reader.IsDBNull(i) ? 0 : reader.GetInt64(i);
        return 0;
    }

    /// <summary>Timestamps follow the machine's local time.</summary>
    public static string Now() => DateTime.Now.ToString(TimeFormat);

    /// <summary>
    /// Empty text is written as NULL, so an empty string reads back as null through Text.
    /// </summary>
    public static object Value(string? text) =>
        string.IsNullOrEmpty(text) ? DBNull.Value : text;

    public static object Value(DateOnly? date) => date?.ToString(DateFormat) ?? (object)DBNull.Value;

    public static string? Format(DateOnly? date) => date?.ToString(DateFormat);

    /// <summary>
    /// Unlike Version, a column missing from the query makes GetOrdinal throw here.
    /// </summary>
    public static string? Text(SqliteDataReader reader, string name)
    {
        var i = reader.GetOrdinal(name);
        return reader.IsDBNull(i) ? null : reader.GetString(i);
    }

    public static DateOnly? Date(SqliteDataReader reader, string name)
    {
        var text = Text(reader, name);
        // ParseExact throws FormatException if the stored text does not match DateFormat exactly.
        return text is null ? null : DateOnly.ParseExact(text, DateFormat);
    }

    /// <summary>Amounts are stored as REAL, so every read is rounded to the cent to keep sums stable after repeated additions.</summary>
    public static decimal Money(SqliteDataReader reader, string name)
    {
        var i = reader.GetOrdinal(name);
        // NULL reads as 0, not null; for example 12.345000001 becomes 12.35 and 12.3449 becomes
        // 12.34.
        return reader.IsDBNull(i) ? 0m : Math.Round((decimal)reader.GetDouble(i), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>可以是 NULL；REAL 转 decimal 时做四舍五入，避免浮点尾差影响金额。</summary>
    public static decimal? MoneyOrNull(SqliteDataReader reader, string name, int digits = 4)
    {
        var i = reader.GetOrdinal(name);
        // Keeps four decimals by default, for example 3.14159 reads as 3.1416; NULL stays null.
        return reader.IsDBNull(i) ? null : Math.Round((decimal)reader.GetDouble(i), digits, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A decimal is written as a double, so precision beyond a double's is lost; the Money readers
    /// round on the way back.
    /// </summary>
    public static object Value(decimal? value) => value is { } v ? (double)v : DBNull.Value;

    public static DateTime Time(SqliteDataReader reader, string name)
    {
        var text = Text(reader, name);
        // NULL gives default(DateTime) rather than an error.
        return text is null ? default : DateTime.ParseExact(text, TimeFormat, null);
    }
}
