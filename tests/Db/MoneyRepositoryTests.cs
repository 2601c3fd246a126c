/*
 * Settlements and payments through the repository, summed into the project's money, and the
 * settled amount that keeps one automatic settlement and makes up the missing payment.
 */
using CydaRel.Core;

namespace CydaRel.Tests.Db;

public class MoneyRepositoryTests
{
    private static readonly DateOnly Day = new(2026, 11, 4);

    [Fact]
    public void SettlementsAndPayments_SumIntoTheProject_AndAuditOnIt()
    {
        using var t = new TempDb();
        var p = t.AddProject("A");
        t.AddOrder(p, new OrderLine { ItemName = "雅士白", Amount = 1000 });
        var s = new Settlement { ProjectId = p.Id, Amount = 800, Date = Day };
        t.Repo.SaveSettlement(s);
        // Saving the same settlement a second time updates it, raising RowVersion to 1. Only one
        // settlement exists, so the project sums 900, not 800 or 1700.
        s.Amount = 900;
        t.Repo.SaveSettlement(s);
        Assert.Equal(1, s.RowVersion);
        var pay = new Payment { ProjectId = p.Id, Amount = 600, Account = " 微信 ", Date = Day };
        t.Repo.SavePayment(pay);
        // The project's money reflects the 1000 order line, the updated 900 settlement and the 600
        // payment. The payment's account is stored trimmed.
        Assert.Equal(new ProjectMoney(1, 1000m, true, 900m, 600m), t.Repo.GetProjects().Single().Money);
        Assert.Equal("微信", t.Repo.GetPayments(p.Id).Single().Account);
        Assert.Single(t.Repo.GetAllSettlements());
        // The audit holds two settlement entries, one for the insert and one for the update, plus
        // one payment entry.
        Assert.Equal(["结算", "结算", "回款"], t.Repo.GetAudit(p.Id).Select(e => e.Field).Where(f => f is "结算" or "回款"));

        // This repository checks versions. After it saves s, the clone taken before that save
        // still carries the old RowVersion and is refused.
        var stale = new SqliteOrderRepository(t.Db) { CheckConflicts = true };
        var old = s.Clone();
        stale.SaveSettlement(s);
        Assert.Throws<ConcurrencyConflictException>(() => stale.SaveSettlement(old));

        t.Repo.DeleteSettlement(s.Id);
        t.Repo.DeletePayment(pay.Id);
        // Deleting both entries clears the settled flag and both sums.
        Assert.Equal(new ProjectMoney(1, 1000m, false, 0m, 0m), t.Repo.GetProjects().Single().Money);
    }

    [Theory]
    [InlineData(1000, 400)]
    [InlineData(500, null)]
    public void ApplySettledAmount_KeepsOneAutoSettlement_AndMakesUpTheMissingPayment(int target, int? autoPaid)
    {
        using var t = new TempDb();
        var p = t.AddProject("A");
        t.Repo.SavePayment(new Payment { ProjectId = p.Id, Amount = 600, Date = Day });
        // The call for 700 would need an auto payment of 100. The next call replaces it rather
        // than adding a second settlement. For 1000, the existing 600 leaves 400 to make up. For
        // 500, the 600 already covers it, so no auto payment remains.
        t.Repo.ApplySettledAmount(p.Id, Day, 700m);
        t.Repo.ApplySettledAmount(p.Id, Day, target);
        Assert.Equal(target, t.Repo.GetSettledAmount(p.Id));
        Assert.Single(t.Repo.GetSettlements(p.Id));
        Assert.Equal(autoPaid, t.Repo.GetPayments(p.Id).Where(x => SqliteOrderRepository.IsAutoSettle(x.Note)).Select(x => (int?)x.Amount).SingleOrDefault());

        // Null removes the settlement and its auto payment, leaving only the hand-entered 600.
        t.Repo.ApplySettledAmount(p.Id, Day, null);
        Assert.Null(t.Repo.GetSettledAmount(p.Id));
        Assert.Empty(t.Repo.GetSettlements(p.Id));
        Assert.Equal([600m], t.Repo.GetPayments(p.Id).Select(x => x.Amount));
    }
}
