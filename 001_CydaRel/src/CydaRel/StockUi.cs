/*
 * Formats order labels, numbers and money, and lists orders that are neither deleted nor in a
 * deleted project, newest first by order date or else creation date, with ties broken by order
 * number descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CydaRel.Core;

namespace CydaRel;

/// <summary>进销存各窗口共用的几个小工具。</summary>
public static class StockUi
{
    /// <summary>「PO-260800016  客户备料单  1#（某客户）」。</summary>
    public static string OrderText(OrderListItem o) =>
        $"{o.Order.OrderNo ?? "未正式"}  {o.ProjectName}  {o.Order.SubNo}#" +
        (o.CustomerName is null ? "" : $"（{o.CustomerName}）");

    /// <summary>按月份/单号排的订单选择项。</summary>
    public static List<OrderChoice> OrderChoices() =>
        App.Repository.GetOrders()
            .Where(o => !o.Order.IsDeleted && !o.ProjectDeleted)
            .OrderByDescending(o => o.Order.OrderDate ?? DateOnly.FromDateTime(o.Order.CreatedAt))
            .ThenByDescending(o => o.Order.OrderNo, StringComparer.Ordinal)
            .Select(o => new OrderChoice(o.Order.Id, OrderText(o)))
            .ToList();

    public sealed record OrderChoice(string Id, string Text)
    {
        /// <summary>
        /// Returning Text lets a list control show the label.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// Null gives an empty string; 2.500 prints "2.5".
    /// </summary>
    public static string Num(decimal? value, string format = "0.###") =>
        value?.ToString(format) ?? "";

    /// <summary>
    /// 1234.5 prints "1,234.5".
    /// </summary>
    public static string Money(decimal value) => value.ToString("#,0.##");
}
