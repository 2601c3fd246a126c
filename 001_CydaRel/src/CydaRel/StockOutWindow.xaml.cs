/*
 * One dialog serves four stock actions chosen by Mode: the constructor fills the order choices and
 * hides what each mode does not use, and ForReserve can relabel it further. In slab modes OK only
 * checks that issuing has an order, and the caller then reads Date, OrderId and Note. In aux modes
 * each complete grid row becomes an unsaved StockMove in Moves, negative for issue and positive
 * for return. These moves are compared with book balances or the order's net usage, and the user
 * is asked before any excess is accepted.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

/// <summary>大板出库/报损 或 辅料出库/退库。辅料出库多行一起领。
/// <see cref="Moves"/> 是写好的辅料流水（还没保存），确定后由调用方保存。</summary>
public partial class StockOutWindow : Window
{
    public enum Mode { UseSlabs, Scrap, AuxOut, AuxReturn }

    /// <summary>
    /// A cleared date picker falls back to today.
    /// </summary>
    public DateOnly Date => DateBox.SelectedDate is DateTime d ? DateOnly.FromDateTime(d) : DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Null for the no-order entry, for no selection, and for typed text that matched no choice.
    /// </summary>
    public string? OrderId => (OrderBox.SelectedItem as StockUi.OrderChoice)?.Id is { Length: > 0 } id ? id : null;
    public string? Note => string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
    /// <summary>
    /// Filled only in aux modes, and only left filled when the dialog is accepted.
    /// </summary>
    public List<StockMove> Moves { get; } = new();

    private readonly Mode _mode;
    private const string NoOrder = "（不关联订单）";

    /// <summary>
    /// Starts with one blank row so there is a line to fill in straight away.
    /// </summary>
    private readonly ObservableCollection<AuxEntry> _aux = new() { new AuxEntry() };
    /// <summary>
    /// The item column holds display-name strings, so rows are mapped back to these items by
    /// DisplayName, and a repeated display name resolves to the first match.
    /// </summary>
    private readonly List<StockItem> _auxItems = new();

    /// <param name="presetOrderId">预选订单。</param>
    public StockOutWindow(Mode mode, string summary = "", string? presetOrderId = null)
    {
        InitializeComponent();
        _mode = mode;
        DateBox.SelectedDate = DateTime.Today;
        SummaryText.Text = summary;
        SummaryText.Visibility = summary.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        var orders = StockUi.OrderChoices();
        var hasNoOrder = mode is Mode.AuxOut or Mode.AuxReturn;   // 辅料可以不关联订单
        var choices = hasNoOrder ? orders.Prepend(new StockUi.OrderChoice("", NoOrder)).ToList() : orders;
        OrderBox.ItemsSource = choices;
        // A null preset is looked up as the blank id, which only the no-order entry carries; when
        // nothing matches, aux modes default to no order and slab modes leave the box empty.
        OrderBox.SelectedItem = choices.FirstOrDefault(c => c.Id == (presetOrderId ?? "")) ?? (hasNoOrder ? choices[0] : null);

        switch (mode)
        {
            case Mode.UseSlabs:
                Title = "大板出库到订单";
                OkButton.Content = "出库";
                NoteLabel.Visibility = NoteBox.Visibility = Visibility.Collapsed;
                AuxPanel.Visibility = Visibility.Collapsed;
                break;
            case Mode.Scrap:
                Title = "大板报损";
                OkButton.Content = "报损";
                OrderLabel.Visibility = OrderBox.Visibility = Visibility.Collapsed;
                NoteLabel.Content = "原因";
                AuxPanel.Visibility = Visibility.Collapsed;
                break;
            default: // 辅料
                Title = mode == Mode.AuxReturn ? "辅料退库" : "辅料领用出库";
                OkButton.Content = mode == Mode.AuxReturn ? "退库" : "出库";
                AuxHint.Text = mode == Mode.AuxReturn
                    ? "领多了退回仓库：每行一种辅料、退回数量。关联订单时冲减该订单的辅料成本。"
                    : AuxHint.Text;
                NoteLabel.Visibility = NoteBox.Visibility = Visibility.Collapsed;
                _auxItems.AddRange(App.Repository.GetStockItems().Where(i => !i.IsSlab && !i.IsDeleted));
                AuxItemColumn.ItemsSource = _auxItems.Select(i => i.DisplayName).ToList();
                AuxGrid.ItemsSource = _aux;
                break;
        }
    }

    /// <summary>大板预留：只改按钮、藏掉时间（预留不计时间）。</summary>
    public void ForReserve()
    {
        // Only the UI changes; Date still reports the picker value, which the constructor set to
        // today.
        OkButton.Content = "预留";
        DateBox.Visibility = DateLabel.Visibility = Visibility.Collapsed;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == Mode.UseSlabs && OrderId is null)
        {
            MessageBox.Show(this, "请选择订单（可以输入编号或项目名查找）。", Title);
            return;
        }

        if (_mode is Mode.AuxOut or Mode.AuxReturn)
        {
            AuxGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Rows without an item or a positive quantity, including the grid's blank rows, are
            // dropped here, so the message shows only when no complete row is left.
            var rows = _aux.Where(a => a.Item != null && a.Qty is > 0).ToList();
            if (rows.Count == 0 || rows.Any(a => a.Item == null || a.Qty is not > 0))
            {
                MessageBox.Show(this, "每行都要选物料、填数量（大于 0）。", Title);
                return;
            }

            var moves = App.Repository.GetStockMoves();
            var balances = StockLedger.Balances(moves);
            var isReturn = _mode == Mode.AuxReturn;
            var shortages = new List<string>();
            // Rows naming the same item are checked with their running total.
            var taken = new Dictionary<string, decimal>();

            foreach (var row in rows)
            {
                var item = _auxItems.First(i => i.DisplayName == row.Item);
                var qty = taken[item.Id] = taken.GetValueOrDefault(item.Id) + row.Qty!.Value;

                // 出库：领用超过账面结存就提示（没录过入库就会查成负数）。
                // 可能是仓管还没把收货录进来 → 提示确认，不硬卡。
                if (!isReturn && qty > balances.GetValueOrDefault(item.Id).Qty)
                    shortages.Add($"{item.DisplayName}：结存 {balances.GetValueOrDefault(item.Id).Qty:0.###}，领用 {qty:0.###}");

                // 退库：退回超过这个订单的净领用就提示。按 物料+订单 数流水，
                // 不能只看物料——一物料多订单，总净领 5 也可能全在别的订单，退 5 会劣化那张单的成本。
                if (isReturn && OrderId is { } orderId)
                {
                    // Issues are stored negative and returns positive, so the sum is negated:
                    // issuing 8 and returning 3 sums to -5, a net usage of 5, and a return of 6
                    // would warn. Returns with no order skip this check.
                    var netFromOrder = -moves.Where(m => m.ItemId == item.Id && m.OrderId == orderId
                                                         && m.Kind is "出库" or "退库")
                                            .Sum(m => m.Qty);
                    if (qty > netFromOrder)
                        shortages.Add($"{item.DisplayName}：这个订单净领用 {netFromOrder:0.###}，退回 {qty:0.###}");
                }

                // One move per row; rows naming the same item stay separate moves.
                Moves.Add(new StockMove
                {
                    ItemId = item.Id,
                    Kind = isReturn ? "退库" : "出库",
                    Qty = isReturn ? row.Qty!.Value : -row.Qty!.Value,
                    Date = Date,
                    OrderId = OrderId,
                    Note = row.Note,
                });
            }

            if (shortages.Count > 0 && MessageBox.Show(this,
                    (isReturn ? "退回数量超过领用：\n" : "领用数量超过账面结存：\n") + string.Join("\n", shortages)
                    + (isReturn ? "\n\n仍然退库吗？" : "\n\n可能是入库还没录。仍然出库吗？"),
                    Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                // The dialog stays open after a declined warning, so Moves is emptied; otherwise
                // the next OK would append the same rows again.
                Moves.Clear();
                return;
            }
        }

        // Slab modes reach here without building moves; the caller works from the dialog's
        // properties instead.
        DialogResult = true;
    }
}
