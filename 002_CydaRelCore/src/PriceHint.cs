/*
 * Suggests a unit price for an item name from past price records and a price table. Both Find
 * overloads keep only the records whose name matches exactly and sort them newest first, with
 * undated records last. The first overload tries the same customer's newest record, then the table
 * entry, then the newest record from any customer, and reports which one it used. The second
 * overload skips the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaRel.Core;

public sealed record PriceRecord(
    string? ItemName,
    string? Kind,
    string? Unit,
    [property: Sensitive(SensitiveKind.Price)] decimal? UnitPrice,
    string? CustomerId,
    DateOnly? Date);

public sealed class PriceItem
{
    public string Id { get; set; } = Customer.NewId();

    public string Kind { get; set; } = OrderLine.ProcessKind;

    public string Name { get; set; } = "";

    public string? Unit { get; set; }

    [Sensitive(SensitiveKind.Price)]
    public decimal? Price { get; set; }

    public string? Note { get; set; }
}

public static class PriceHint
{
    public enum Source { SameCustomer, PriceTable, Latest }

    /// <summary>按同客户最近价、价格表、最近一条历史价的顺序找参考单价，并带回来源。</summary>
    public static (decimal? Price, string? Unit, string? Kind, Source Source)? Find(
        IEnumerable<PriceRecord> history, IEnumerable<PriceItem> table,
        string itemName, string? customerId)
    {
        // The sort is stable, so records with equal dates keep their input order.
        var records = history
            .Where(r => r.ItemName == itemName)
            .OrderByDescending(r => r.Date ?? DateOnly.MinValue)
            .ToList();
        if (customerId is not null)
        {
            var same = records.FirstOrDefault(r => r.CustomerId == customerId);
            // A match ends the search even if its UnitPrice is null.
            if (same is not null) return (same.UnitPrice, same.Unit, same.Kind, Source.SameCustomer);
        }

        var item = table.FirstOrDefault(p => p.Name == itemName);
        // The table lookup ignores customer and date; the first entry whose name matches exactly
        // wins.
        if (item is not null) return (item.Price, item.Unit, item.Kind, Source.PriceTable);

        var latest = records.FirstOrDefault();
        // Null only when no record matches and the table has no entry for the name.
        return latest is null ? null : (latest.UnitPrice, latest.Unit, latest.Kind, Source.Latest);
    }

    /// <summary>优先取同客户最近的一条记录，否则取最近的一条。</summary>
    public static PriceRecord? Find(IEnumerable<PriceRecord> history, string itemName, string? customerId)
    {
        var records = history
            .Where(r => r.ItemName == itemName)
            .OrderByDescending(r => r.Date ?? DateOnly.MinValue)
            .ToList();
        // For example, if customer A's newest record is older than customer B's, A's record is
        // still chosen for A; with no customer, or no record from that customer, the newest
        // overall is returned.
        return (customerId is null ? null : records.FirstOrDefault(r => r.CustomerId == customerId))
            ?? records.FirstOrDefault();
    }
}
