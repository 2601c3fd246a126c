/*
 * Summarises a project's orders and payments: Receivable uses the settlement amount when one
 * exists, and Balance subtracts Paid from it.
 */
namespace CydaRel.Core;

public sealed record ProjectMoney(
    int OrderCount,
    [property: Sensitive(SensitiveKind.Price)] decimal OrderAmount,
    [property: Sensitive(SensitiveKind.Money)] bool HasSettlement,
    [property: Sensitive(SensitiveKind.Money)] decimal SettlementAmount,
    [property: Sensitive(SensitiveKind.Money)] decimal Paid)
{
    /// <summary>
    /// Zero-valued instance with no settlement, so its Receivable and Balance are both 0.
    /// </summary>
    public static readonly ProjectMoney Empty = new(0, 0m, false, 0m, 0m);

    /// <summary>应收：有结算时取结算金额，否则取关联订单金额</summary>
    [Sensitive(SensitiveKind.Price, SensitiveKind.Money)]
    public decimal Receivable => HasSettlement ? SettlementAmount : OrderAmount;

    /// <summary>
    /// Goes negative on overpayment, e.g. settlement 800 with 1000 paid gives -200.
    /// </summary>
    [Sensitive(SensitiveKind.Price, SensitiveKind.Money)]
    public decimal Balance => Receivable - Paid;
}
