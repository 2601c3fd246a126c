/*
 * Loads one project's record, its non-deleted orders, its settlements and its payments from
 * App.Repository into fields, then fills a summary line and two grids of display rows. Every add,
 * edit, delete or clear-account action writes through the repository and then calls Reload, so the
 * fields and grids are rebuilt from stored data rather than patched in place. Entry and editing go
 * through MoneyEditWindow.Edit, and a null result means the user cancelled, so nothing is saved.
 * The totals, receivable and balance come from the repository's project list and are not computed
 * in this window.
 */
using System.Windows;
using CydaRel.Core;

namespace CydaRel;

/// <summary>一个项目的明细账：结算、回款与余额、清账。</summary>
public partial class MoneyWindow : Window
{
    private readonly string _projectId;
    /// <summary>
    /// Assigned by Reload in the constructor, so it is set before any click handler can run.
    /// </summary>
    private Project _project = null!;
    /// <summary>
    /// Holds only non-deleted orders; OrderText and OrderChoices read it to label and offer order
    /// links.
    /// </summary>
    private List<OrderListItem> _orders = [];
    private List<Settlement> _settlements = [];
    private List<Payment> _payments = [];

    public MoneyWindow(string projectId)
    {
        InitializeComponent();
        _projectId = projectId;
        Reload();
    }

    private void Reload()
    {
        // A missing project throws, so the window cannot be constructed for an unknown id.
        _project = App.Repository.GetProject(_projectId) ?? throw new InvalidOperationException("项目不存在。");
        // Single throws unless the project appears exactly once in the list; the money figures are
        // taken from this entry.
        var item = App.Repository.GetProjects().Single(p => p.Project.Id == _projectId);
        _orders = App.Repository.GetOrders().Where(o => o.Order.ProjectId == _projectId && !o.Order.IsDeleted).ToList();
        _settlements = App.Repository.GetSettlements(_projectId).ToList();
        _payments = App.Repository.GetPayments(_projectId).ToList();

        var money = item.Money;
        ProjectText.Text = _project.ProjectNo + "　" + _project.Name + (item.CustomerName == null ? "" : "　客户：" + item.CustomerName);
        // The "可以清账" hint appears only while the project is not cleared, the balance is at most 0
        // and the receivable is positive. For example, receivable 1,000 with balance 0 shows it,
        // but receivable 0 shows nothing.
        SummaryText.Text =
            $"订单 {money.OrderCount} 个，订单金额 {money.OrderAmount:#,0.##}" +
            $"　｜　结算金额 {(money.HasSettlement ? money.SettlementAmount.ToString("#,0.##") : "（未结算）")}" +
            $"　｜　应收 {money.Receivable:#,0.##}　｜　已回款 {money.Paid:#,0.##}　｜　余额 {money.Balance:#,0.##}" +
            (_project.Settled ? $"　｜　已清账（{_project.SettledAt:yyyy-MM-dd}）" :
             (money.Balance <= 0 && money.Receivable > 0 ? "　｜　可以清账" : ""));
        SettleButton.Content = _project.Settled ? "取消清账" : "标记已清账";

        // Rows carry preformatted strings, and Id links each row back to its entity for edit and
        // delete.
        SettlementGrid.ItemsSource = _settlements.Select(s => new MoneyRow(s.Id, s.Date.ToString("yyyy-MM-dd"),
            s.Amount.ToString("#,0.##"), null, OrderText(s.OrderId), s.Note)).ToList();
        PaymentGrid.ItemsSource = _payments.Select(p => new MoneyRow(p.Id, p.Date.ToString("yyyy-MM-dd"),
            p.Amount.ToString("#,0.##"), p.Account, OrderText(p.OrderId), p.Note)).ToList();
    }

    private string OrderText(string? orderId)
    {
        // An unlinked entry shows an empty cell.
        if (orderId == null) return "";
        var order = _orders.FirstOrDefault(o => o.Order.Id == orderId);
        // An id that is not among the loaded non-deleted orders is labelled as a deleted order
        // instead of failing.
        return order == null ? "（已删除的订单）" : $"{order.Order.SubNoText} {order.Order.OrderNo}";
    }

    private IReadOnlyList<(string? Id, string Text)> OrderChoices()
    {
        // The first choice has a null id and means "no link"; the orders follow, sorted by SubNo.
        return new[] { ((string?)null, "（不关联）") }
            .Concat(_orders.OrderBy(o => o.Order.SubNo).Select(o => ((string?)o.Order.Id,
                $"{o.Order.SubNoText} {o.Order.OrderNo}　{o.MaterialText}　{o.Amount:#,0.##}")))
            .ToList();
    }

    private void AddSettlement_Click(object sender, RoutedEventArgs e)
    {
        // Reads fresh totals so the prefill reflects entries saved since the last Reload.
        var money = App.Repository.GetProjects().Single(p => p.Project.Id == _projectId).Money;
        // The first settlement is prefilled with the full order amount, and later ones start at 0.
        var draft = new Settlement { ProjectId = _projectId, Amount = money.HasSettlement ? 0 : money.OrderAmount };
        var result = MoneyEditWindow.Edit(this, "新增结算", draft.Date, draft.Amount, null, draft.OrderId, draft.Note, OrderChoices());
        if (result == null) return;
        draft.Date = result.Date;
        draft.Amount = result.Amount;
        draft.OrderId = result.OrderId;
        draft.Note = result.Note;
        App.Repository.SaveSettlement(draft);
        Reload();
    }

    private void EditSettlement_Click(object sender, RoutedEventArgs e)
    {
        if (SettlementGrid.SelectedItem is not MoneyRow row) return;
        // Maps the selected row back to the cached entity; if no entity matches, the handler does
        // nothing.
        var settlement = _settlements.FirstOrDefault(x => x.Id == row.Id);
        if (settlement == null) return;
        var result = MoneyEditWindow.Edit(this, "编辑结算", settlement.Date, settlement.Amount, null, settlement.OrderId, settlement.Note, OrderChoices());
        if (result == null) return;
        // Mutates the cached object before saving; Reload then replaces the whole list.
        settlement.Date = result.Date;
        settlement.Amount = result.Amount;
        settlement.OrderId = result.OrderId;
        settlement.Note = result.Note;
        App.Repository.SaveSettlement(settlement);
        Reload();
    }

    private void DeleteSettlement_Click(object sender, RoutedEventArgs e)
    {
        if (SettlementGrid.SelectedItem is not MoneyRow row) return;
        if (System.Windows.MessageBox.Show(this, $"删除 {row.Date} 的结算 {row.Amount}？", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        App.Repository.DeleteSettlement(row.Id);
        Reload();
    }

    private void AddPayment_Click(object sender, RoutedEventArgs e)
    {
        var draft = new Payment { ProjectId = _projectId };
        // Passes a null amount so the amount starts empty, unlike settlements; withAccount adds
        // the account field.
        var result = MoneyEditWindow.Edit(this, "新增回款", draft.Date, null, draft.Account, draft.OrderId, draft.Note, OrderChoices(), withAccount: true);
        if (result == null) return;
        draft.Date = result.Date;
        draft.Amount = result.Amount;
        draft.Account = result.Account!;
        draft.OrderId = result.OrderId;
        draft.Note = result.Note;
        App.Repository.SavePayment(draft);
        Reload();
    }

    private void EditPayment_Click(object sender, RoutedEventArgs e)
    {
        if (PaymentGrid.SelectedItem is not MoneyRow row) return;
        var payment = _payments.FirstOrDefault(x => x.Id == row.Id);
        if (payment == null) return;
        var result = MoneyEditWindow.Edit(this, "编辑回款", payment.Date, payment.Amount, payment.Account, payment.OrderId, payment.Note, OrderChoices(), withAccount: true);
        if (result == null) return;
        payment.Date = result.Date;
        payment.Amount = result.Amount;
        payment.Account = result.Account!;
        payment.OrderId = result.OrderId;
        payment.Note = result.Note;
        App.Repository.SavePayment(payment);
        Reload();
    }

    private void DeletePayment_Click(object sender, RoutedEventArgs e)
    {
        if (PaymentGrid.SelectedItem is not MoneyRow row) return;
        if (System.Windows.MessageBox.Show(this, $"删除 {row.Date} 的回款 {row.Amount}？", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        App.Repository.DeletePayment(row.Id);
        Reload();
    }

    private void Settle_Click(object sender, RoutedEventArgs e)
    {
        // Works on a clone so that _project stays unchanged if the user declines the warning;
        // Reload replaces it after saving.
        var edited = _project.Clone();
        if (edited.Settled)
        {
            edited.Settled = false;
            edited.SettledAt = null;
            // When undoing a clear, this passes today's date and a null value to
            // ApplySettledAmount before the project is saved.
            App.Repository.ApplySettledAmount(_projectId, DateOnly.FromDateTime(DateTime.Today), null);
        }
        else
        {
            var money = App.Repository.GetProjects().Single(p => p.Project.Id == _projectId).Money;
            // Warns only on a positive balance, so a zero or negative balance is cleared without
            // asking.
            if (money.Balance > 0
                && System.Windows.MessageBox.Show(this, $"还有余额 {money.Balance:#,0.##} 没收，仍然标记为已清账吗？", Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            edited.Settled = true;
            edited.SettledAt = DateOnly.FromDateTime(DateTime.Today);
        }
        App.Repository.UpdateProject(edited);
        Reload();
    }

    /// <summary>
    /// One row shape serves both grids; Account is null for settlement rows, and their grid has no
    /// account column.
    /// </summary>
    private sealed record MoneyRow(string Id, string Date, string Amount, string? Account, string Order, string Note);
}
