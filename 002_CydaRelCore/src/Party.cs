/*
 * Holds settlement and payment records of money for a project, each optionally tied to one order.
 * Both carry a row version, and Clone makes a shallow copy that duplicates every field, because
 * all of them are value types or strings.
 */
using System;

namespace CydaRel.Core;

public sealed class Settlement
{
    public string Id { get; set; } = Customer.NewId();

    public string? OrderId { get; set; }

    public string ProjectId { get; set; } = "";

    /// <summary>
    /// Set from the machine's local clock when the object is created.
    /// </summary>
    public DateOnly Date { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Sensitive(SensitiveKind.Money)]
    public decimal Amount { get; set; }

    public string? Note { get; set; }

    public long RowVersion { get; set; }

    public Settlement Clone() => (Settlement)MemberwiseClone();
}

public sealed class Payment
{
    public string Id { get; set; } = Customer.NewId();

    public string? OrderId { get; set; }

    public string ProjectId { get; set; } = "";

    public DateOnly Date { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Sensitive(SensitiveKind.Money)]
    public decimal Amount { get; set; }

    public string? Account { get; set; }

    public string? Note { get; set; }

    public long RowVersion { get; set; }

    public Payment Clone() => (Payment)MemberwiseClone();
}
