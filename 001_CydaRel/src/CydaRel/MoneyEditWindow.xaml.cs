/*
 * A modal dialog for entering one money record. The static Edit method fills the controls from the
 * caller's values, shows the dialog and returns the Result that Save_Click stored, or null if the
 * dialog closed without saving. Save_Click checks the amount and the date before it builds the
 * Result.
 */
using System.Globalization;
using System.Windows;
using CydaRel.Core;

namespace CydaRel;

/// <summary>
/// 记一笔钱的小窗口 —— 收款、退款都能用它。
/// 金额可以是负数，例如退款。
/// </summary>
public partial class MoneyEditWindow : Window
{
    private Result? _result;

    private MoneyEditWindow() => InitializeComponent();

    public static Result? Edit(Window owner, string title, DateOnly date, decimal? amount, string? account, string? orderId, string? note, IReadOnlyList<(string Id, string Text)> orders, bool withAccount = false)
    {
        var w = new MoneyEditWindow { Owner = owner, Title = title };
        w.DateBox.SelectedDate = date.ToDateTime(TimeOnly.MinValue);
        // A null or zero amount leaves the box empty, so the user types a fresh value.
        w.AmountBox.Text = amount is { } a && a != 0 ? a.ToString("0.##") : "";
        w.AccountLabel.Visibility = w.AccountBox.Visibility = withAccount ? Visibility.Visible : Visibility.Collapsed;
        // The fixed account names come first, followed by accounts already used in payments. Null
        // accounts are dropped and duplicates removed.
        w.AccountBox.ItemsSource = new[] { "现金", "微信", "支付宝", "对公账户", "银行卡" }.Concat(App.Repository.GetPayments(null).Select(p => p.Account).OfType<string>()).Distinct().ToList();
        w.AccountBox.Text = account ?? "";

        var choices = orders.Select(o => new Choice(o.Id, o.Text)).ToList();
        w.OrderBox.ItemsSource = choices;
        // Falls back to the first order when orderId has no match, and to no selection when the
        // list is empty.
        w.OrderBox.SelectedItem = choices.FirstOrDefault(c => c.Id == orderId) ?? choices.FirstOrDefault();
        w.NoteBox.Text = note ?? "";
        w.Loaded += (_, _) => { w.AmountBox.Focus(); w.AmountBox.SelectAll(); };

        // Closing with the title bar leaves DialogResult unset, so this returns null.
        return w.ShowDialog() == true ? w._result : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Removes ASCII and full-width commas, so "1，234.5" parses as 1234.5. A zero or unparsable
        // amount is rejected.
        if (!decimal.TryParse(AmountBox.Text.Trim().Replace(",", "").Replace("，", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var amt) || amt == 0)
        {
            MessageBox.Show(this, "请填写金额（可以是负数，例如退款）。", Title);
            return;
        }
        if (DateBox.SelectedDate is not { } d) { MessageBox.Show(this, "请填写日期。", Title); return; }
        // Rounds half away from zero, so -2.005 becomes -2.01. A blank account or note is stored
        // as null.
        _result = new Result(DateOnly.FromDateTime(d), Math.Round(amt, 2, MidpointRounding.AwayFromZero),
            string.IsNullOrWhiteSpace(AccountBox.Text) ? null : AccountBox.Text.Trim(),
            (OrderBox.SelectedItem as Choice)?.Id,
            string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim());
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private sealed record Choice(string Id, string Text);
    public sealed record Result(DateOnly Date, decimal Amount, string? Account, string? OrderId, string? Note);
}
