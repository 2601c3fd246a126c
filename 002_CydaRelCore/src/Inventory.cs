/*
 * Records stock quantity changes per item and turns them into a priced ledger using a
 * weighted-average cost. Replay handles each item on its own: it sorts that item's moves by date,
 * then by creation time, and carries a running balance quantity and amount. Each row is priced
 * from the average that held before the row was applied. Balances replays all the moves and keeps
 * the last row for each item.
 */
using System.Runtime.CompilerServices;

namespace CydaRel.Core;

/// <summary>
/// 库存流水一行。
/// </summary>
public sealed class StockMove
{
    /// <summary>
    /// Replay gives special treatment only to In; every other kind is priced at the running
    /// average, unless its quantity is positive and it carries an explicit UnitCost.
    /// </summary>
    public const string In = "入库";
    public const string Out = "出库";
    public const string Count = "盘点";
    public const string Loss = "报损";
    public const string Return = "退库";

    public string Id { get; set; } = Customer.NewId();
    public string ItemId { get; set; } = "";
    public string Kind { get; set; } = In;

    /// <summary>数量：入库为正，出库、报损为负。</summary>
    public decimal Qty { get; set; }

    /// <summary>显式单价；留空时按当前加权平均单价计。</summary>
    [Sensitive(SensitiveKind.Cost)]
    public decimal? UnitCost { get; set; }

    public string? StockInId { get; set; }

    /// <summary>关联订单，用于订单成本匹配。</summary>
    public string? OrderId { get; set; }

    public string? Note { get; set; }
    public DateOnly Date { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateTime CreatedAt { get; set; }
}

/// <summary>带成本与结余的账本行。</summary>
public sealed record LedgerRow(
    StockMove Move,
    [property: Sensitive(SensitiveKind.Cost)] decimal UnitCost,
    [property: Sensitive(SensitiveKind.Cost)] decimal Amount,
    decimal BalanceQty,
    [property: Sensitive(SensitiveKind.Cost)] decimal BalanceAmount);

/// <summary>库存账本：按物料、日期回放加权平均单价与结余。</summary>
public static class StockLedger
{
    /// <summary>
    /// 按「加权平均单价」把账本回放成带成本的结余行。
    /// 入库（或带显式单价的正数量行）按自身单价入账，缺省取当前均价；其余行按当前均价计。
    /// 结余数量不为正时，结余金额按当行单价重估（为 0 时清零）。
    /// </summary>
    public static IReadOnlyList<LedgerRow> Replay(IEnumerable<StockMove> moves)
    {
        var rows = new List<LedgerRow>();
        foreach (var item in moves.GroupBy(m => m.ItemId))
        {
            decimal balanceQty = 0m, balanceAmount = 0m;
            foreach (var move in item.OrderBy(m => m.Date).ThenBy(m => m.CreatedAt))
            {
                // For example, a balance of 10 units worth 1000 gives an average of 100. A zero or
                // negative balance gives an average of 0.
                decimal average = balanceQty > 0m ? balanceAmount / balanceQty : 0m;
                // A positive row with its own price counts as a purchase whatever its Kind, so a
                // Return with a price is valued at that price.
                bool purchase = move.Kind == StockMove.In
                    || (move.Qty > 0 && move.UnitCost.HasValue);
                decimal unitCost = purchase ? (move.UnitCost ?? average) : average;
                // Amounts are rounded to 2 places, away from zero. For example, -3 units at
                // 33.3333 give -100.00.
                decimal amount = Round(move.Qty * unitCost);

                balanceQty += move.Qty;
                balanceAmount += amount;
                // Once the quantity reaches zero or below, the amount is recomputed from quantity
                // and price, so no rounding residue is left without stock behind it.
                if (balanceQty <= 0m)
                    balanceAmount = balanceQty == 0m ? 0m : Round(balanceQty * unitCost);

                // Only the reported unit cost is rounded to 4 places; the amount was computed from
                // the unrounded cost.
                rows.Add(new LedgerRow(move, Math.Round(unitCost, 4, MidpointRounding.AwayFromZero),
                    amount, balanceQty, Round(balanceAmount)));
            }
        }
        return rows;
    }

    /// <summary>各物料当前结余（数量、金额）。</summary>
    public static Dictionary<string, (decimal Qty, decimal Amount)> Balances(IEnumerable<StockMove> moves)
        => Replay(moves).GroupBy(r => r.Move.ItemId)
            .ToDictionary(g => g.Key, g => (g.Last().BalanceQty, g.Last().BalanceAmount));

    static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
