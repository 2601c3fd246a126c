/*
 * Describes one configurable tracking column: its display name, its value kind and, for choice
 * columns, the allowed options. TypeName gives the display label for each kind, and any kind it
 * does not list falls back to the check label.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CydaRel.Core;

/// <summary>
/// 一列跟踪列的定义。
/// </summary>
public sealed class OrderColumnDef
{
    public string Name { get; set; } = "";

    public OrderColumnType Type { get; set; } = OrderColumnType.Check;

    /// <summary>仅 <see cref="OrderColumnType.Choice"/> 使用；空列表表示该列尚无选项。</summary>
    public List<string> Options { get; set; } = [];

    public static string TypeName(OrderColumnType type) => type switch
    {
        OrderColumnType.Text => "文本",
        OrderColumnType.Choice => "下拉",
        OrderColumnType.Date => "日期",
        _ => "勾选",
    };

    /// <summary>
    /// Builds new instances on every call, so callers can edit the result without changing later
    /// defaults; both choice columns start with no options.
    /// </summary>
    public static IReadOnlyList<OrderColumnDef> Defaults() =>
    [
        new() { Name = "加工厂", Type = OrderColumnType.Choice },
        new() { Name = "车间", Type = OrderColumnType.Choice },
        new() { Name = "红外线", Type = OrderColumnType.Check },
        new() { Name = "手工", Type = OrderColumnType.Check },
        new() { Name = "包装", Type = OrderColumnType.Check },
        new() { Name = "运输", Type = OrderColumnType.Check },
        new() { Name = "安装", Type = OrderColumnType.Check },
    ];
}
