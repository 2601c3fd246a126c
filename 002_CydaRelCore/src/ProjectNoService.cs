/*
 * Hands out project and order numbers inside the caller's transaction and gives the keys they
 * sort by. A project number is the year and a running number within it (2026001); an order number
 * is the day and a running number within the year (20261104001). Numbers of deleted rows count
 * as used. SortKey pads every run of digits, so numbers compare by their segments' values.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CydaRel.Core;

/// <summary>项目序号、订单编号的分配和排序。</summary>
public static partial class ProjectNoService
{
    /// <summary>下一个项目序号：年份 + 当年流水号（至少三位），如 2026001。</summary>
    public static string Next(SqliteConnection connection, SqliteTransaction? tx, int year)
        => $"{year}{LastRunning(connection, tx, "SELECT ProjectNo FROM Project WHERE ProjectNo GLOB $p", $"{year}[0-9][0-9][0-9]*", 4) + 1:000}";

    /// <summary>下一个订单编号：年月日 + 当年流水号（至少三位），如 20261104001。</summary>
    public static string NextOrderNo(SqliteConnection connection, SqliteTransaction? tx, DateOnly today)
        => $"{today:yyyyMMdd}{LastRunning(connection, tx, "SELECT OrderNo FROM ProjectOrder WHERE OrderNo GLOB $p", $"{today.Year}[0-9][0-9][0-9][0-9][0-9][0-9][0-9]*", 8) + 1:000}";

    /// <summary>项目算在哪一年：有接单日期按接单日期，没有按今天。</summary>
    public static int YearOf(Project project, DateOnly today) => (project.OrderDate ?? today).Year;

    /// <summary>按号段数值排的键："3-2" 排在 "3-10" 之前；没有序号为空串。</summary>
    public static string SortKey(string? projectNo)
        => Digits().Replace(projectNo ?? "", m => m.Value.TrimStart('0').PadLeft(20, '0'));

    /// <summary>订单编号的排序键（未正式的订单为空串）。</summary>
    public static string OrderSortKey(string? orderNo) => SortKey(orderNo);

    [GeneratedRegex(@"\d+")]
    private static partial Regex Digits();

    /// <summary>
    /// The highest running number after the first <paramref name="skip"/> characters among the
    /// numbers matching the pattern; numbers with anything but digits there are passed over.
    /// </summary>
    private static int LastRunning(SqliteConnection connection, SqliteTransaction? tx, string sql, string pattern, int skip)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$p", pattern);
        using var reader = command.ExecuteReader();
        var last = 0;
        while (reader.Read())
            if (int.TryParse(reader.GetString(0).AsSpan(skip), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > last) last = n;
        return last;
    }
}
