/*
 * An order's editable line items, the price hints offered while typing them, a project's money
 * and the date filter's choices and ranges.
 */
using CydaRel.Core;

namespace CydaRel.Tests.Core;

public class LineMoneyTests
{
    [Fact]
    public void LineItem_RecalculatesUntilTheAmountIsTypedByHand()
    {
        // The name is trimmed, and 2.5 × 3.333 = 8.3325 rounds to 8.33, so the line starts
        // automatic.
        var line = new LineItem { ItemName = " 台面 ", Qty = 2.5m, UnitPrice = 3.333m };
        var changed = new List<string?>();
        line.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        Assert.Equal(("台面", 8.33m, false), (line.ItemName, line.Amount, line.AmountManual));

        // 10 differs from the computed 8.33, so the line turns manual and raises Amount, then
        // AmountManual.
        line.Amount = 10;
        // While the line is manual, a new Qty raises only Qty and leaves the amount at 10.
        line.Qty = 4;
        Assert.Equal((10m, true), (line.Amount, line.AmountManual));   // a typed amount sticks
        // Resetting recomputes 4 × 3.333 = 13.332, which rounds to 13.33, and raises AmountManual,
        // then Amount.
        line.ResetAmount();
        Assert.Equal((13.33m, false), (line.Amount, line.AmountManual));
        // Setting the value the line already holds raises no notification, as the final event list
        // shows.
        line.Amount = 13.33m;
        Assert.False(line.AmountManual);                                 // equal to the sum: still automatic
        Assert.Equal(["Amount", "AmountManual", "Qty", "AmountManual", "Amount"], changed);
    }

    [Fact]
    public void LineItem_RoundTripsAnOrderLine()
    {
        // From keeps the stored 99 and its manual flag, even though 2 × 5 would give 10.
        var line = LineItem.From(new OrderLine { Kind = "加工", ItemName = "磨边", Qty = 2, UnitPrice = 5, Amount = 99, AmountManual = true });
        var names = 0;
        line.NameChanged += (_, _) => names++;
        // Only a name that differs after trimming raises NameChanged, so "磨边 " raises nothing and
        // "倒角" raises the one counted event.
        line.ItemName = "磨边 ";
        line.ItemName = "倒角";
        // ToLine turns this blank unit into null, trims the note and replaces the null kind with
        // 其他.
        line.Unit = " ";
        line.Note = "  急 ";
        line.Kind = null!;
        var back = line.ToLine();
        Assert.Equal((1, 99m, true, "急", null, "其他"), (names, back.Amount, back.AmountManual, back.Note, back.Unit, back.Kind));
    }

    /// <summary>
    /// Each record holds item, kind, unit, unit price, customer id and date; the third record has
    /// no date.
    /// </summary>
    static readonly PriceRecord[] History =
    [
        new("台面", "材料", "㎡", 300, "c1", new(2024, 1, 1)),
        new("台面", "材料", "㎡", 320, "c2", new(2025, 1, 1)),
        new("台面", "材料", "㎡", 280, "c2", null),
        new("开孔", "加工", "个", 20, "c1", new(2025, 2, 1)),
    ];

    /// <summary>
    /// There is one price-table entry, for 台面 only, so 开孔 can only be priced from history.
    /// </summary>
    static readonly PriceItem[] Table = [new() { Name = "台面", Kind = "材料", Unit = "米", Price = 310 }];

    /// <summary>
    /// The customer's own price wins, then the price table, then the newest record from anyone. c3
    /// and a null customer have no records of their own, and 开孔 is not in the table.
    /// </summary>
    [Theory]
    [InlineData("台面", "c1", 300, PriceHint.Source.SameCustomer)]   // older, but the same customer's
    [InlineData("台面", "c3", 310, PriceHint.Source.PriceTable)]
    [InlineData("台面", null, 310, PriceHint.Source.PriceTable)]
    [InlineData("开孔", "c2", 20, PriceHint.Source.Latest)]
    public void PriceHint_SameCustomerThenTableThenLatest(string item, string? customer, int price, PriceHint.Source source)
    {
        var hint = PriceHint.Find(History, Table, item, customer)!.Value;
        Assert.Equal(((decimal)price, source), (hint.Price!.Value, hint.Source));
    }

    [Fact]
    public void PriceHint_HistoryOnly()
    {
        // An item found in neither history nor table gives null, not a hint without a price.
        Assert.Null(PriceHint.Find(History, Table, "地脚线", "c1"));
        // Without a table, c1's own 300 wins. For c9, who has no records, the newest dated record
        // (320, from 2025) beats the undated 280.
        Assert.Equal(300m, PriceHint.Find(History, "台面", "c1")!.UnitPrice);
        Assert.Equal(320m, PriceHint.Find(History, "台面", "c9")!.UnitPrice);   // undated records come last
        Assert.Null(PriceHint.Find(History, "地脚线", null));
    }

    /// <summary>
    /// Receivable is the settlement when the project is settled, else the 1000 order amount.
    /// Balance is receivable minus paid, so paying 1000 against 800 gives -200, and a settlement of
    /// 0 still counts instead of falling back to 1000.
    /// </summary>
    [Theory]
    [InlineData(false, 800, 500, 1000, 500)]
    [InlineData(true, 800, 1000, 800, -200)]
    [InlineData(true, 0, 0, 0, 0)]
    public void ProjectMoney_ReceivableIsTheSettlementWhenThereIsOne(bool settled, int settlement, int paid, int receivable, int balance)
    {
        var money = new ProjectMoney(2, 1000, settled, settlement, paid);
        Assert.Equal(((decimal)receivable, (decimal)balance), (money.Receivable, money.Balance));
    }

    [Fact]
    public void DateFilter_ChoicesFollowTheData()
    {
        // Years and then months appear newest first, one for each period a date falls in, between
        // the fixed quick choices and Custom.
        var choices = DateFilter.Choices([new(2024, 11, 5), new(2025, 2, 1), new(2025, 2, 20)]);
        Assert.Equal([DateFilter.All, .. DateFilter.Quick, "2025年", "2024年", "2025年2月", "2024年11月", DateFilter.Custom], choices);
        // Every choice between All and Custom must turn into a range.
        Assert.All(choices.Skip(1).SkipLast(1), c => Assert.NotNull(DateFilter.Range(c, new(2025, 6, 15))));
    }

    /// <summary>
    /// The cases cover quarter 3 for August, a twelve-month window ending at the current month's
    /// end and a leap February. The rejected inputs (month 13, year 1900, Custom and null) each
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("本月", "2025-01-15", "2025-01-01", "2025-01-31")]
    [InlineData("上月", "2025-01-15", "2024-12-01", "2024-12-31")]
    [InlineData("本季", "2025-08-15", "2025-07-01", "2025-09-30")]
    [InlineData("今年", "2025-08-15", "2025-01-01", "2025-12-31")]
    [InlineData("去年", "2025-08-15", "2024-01-01", "2024-12-31")]
    [InlineData("近12个月", "2025-08-15", "2024-09-01", "2025-08-31")]
    [InlineData("2024年2月", "2025-08-15", "2024-02-01", "2024-02-29")]
    [InlineData("2023年", "2025-08-15", "2023-01-01", "2023-12-31")]
    [InlineData("2024年13月", "2025-08-15", null, null)]
    [InlineData("1900年", "2025-08-15", null, null)]
    [InlineData("自定义…", "2025-08-15", null, null)]
    [InlineData(null, "2025-08-15", null, null)]
    public void DateFilter_TurnsAChoiceIntoARange(string? choice, string today, string? from, string? to)
    {
        var range = DateFilter.Range(choice, DateOnly.Parse(today));
        Assert.Equal(from == null ? null : (DateOnly.Parse(from), DateOnly.Parse(to!)), range);
    }
}
