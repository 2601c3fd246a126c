/*
 * Builds a material view of one order and makes every material change for it. Reload reads stock
 * items, slabs and stock moves from the repository each time and rebuilds the plan, slab and
 * auxiliary grids and the cost line; nothing is cached between calls except _plan. Each change
 * goes through Write, which checks write access, runs one repository call, sets Changed and
 * reloads. The dialogs only collect input, except StockInWindow, which writes by itself. That is
 * why Purchase_Click sets Changed and reloads without calling Write.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CydaRel.Core;
#nullable enable

namespace CydaRel;

/// <summary>
/// 按订单用料：大板净需求（订单面积×损耗）对照库存，倒推可用余料，差多少就显示出来；
/// 出库/领辅料/退库/大板预留/余料入库都关联到这个订单。同一个订单从订单那边和
/// 这里打开看到的是同一份东西（各自读库，改了重读）。
/// </summary>
public partial class OrderMaterialWindow : Window
{
    /// <summary>
    /// Fixed at construction; every query filter and every repository write in this window uses
    /// this id.
    /// </summary>
    private readonly string _orderId;
    private readonly string _orderText;
    /// <summary>
    /// Rebuilt on each Reload. Pick_Click reads it to find the first short material when no plan
    /// row is selected.
    /// </summary>
    private List<MaterialNeed> _plan = [];

    public OrderMaterialWindow(OrderListItem order)
    {
        InitializeComponent();
        _orderId = order.Order.Id;
        _orderText = StockUi.OrderText(order);
        Title = "订单用料 - " + _orderText;
        OrderText.Text = _orderText;
        // The loss box shows the shared setting, not a per-order value, so a change here also
        // affects other orders.
        LossBox.Text = App.Settings.SlabLossRate.ToString("0.##");
        Reload();
    }

    /// <summary>可能改了数据，调用方要刷新。</summary>
    public bool Changed { get; private set; }

    private void Reload()
    {
        IOrderRepository repo = App.Repository;
        IReadOnlyList<StockItem> items = repo.GetStockItems();
        // ToDictionary throws on a duplicate key, so stock item ids must be unique for Reload to
        // succeed.
        Dictionary<string, StockItem> itemsById = items.ToDictionary(i => i.Id);
        // An item id that is not found gives an empty name instead of an exception.
        string Name(string itemId) => itemsById.TryGetValue(itemId, out StockItem? i) ? i.DisplayName : "";
        IReadOnlyList<Slab> slabs = repo.GetSlabs();
        IReadOnlyList<StockMove> moves = repo.GetStockMoves();

        // 订单行：净需求对照库存，缺料一眼看出多少
        IReadOnlyList<OrderLine> lines = repo.GetOrder(_orderId)?.Lines ?? [];
        // The loss rate is read from settings, not from LossBox, so an edit counts only after
        // Loss_LostFocus saves it.
        _plan = StockPlan.Build(_orderId, lines, items, slabs, App.Settings.SlabLossRate).ToList();
        PlanGrid.ItemsSource = _plan.Select(n => new PlanRow { Need = n }).ToList();

        // 余料又用于哪个订单：用拼好的订单文字显示
        Dictionary<string, string> orders = StockUi.OrderChoices()
            .ToDictionary(o => o.Id, o => o.Text);

        // 大板里标给这个订单的（预留/出库）+ 余料（出自已出库的大板）
        List<Slab> mine = slabs.Where(s => (s.Status == "在库" && s.ReservedOrderId == _orderId)
            || s.Status == "已用" && s.UsedOrderId == _orderId).ToList();
        // Only slabs issued to this order can be parents of the remnant rows added below. Reserved
        // slabs were never cut, so they have no offcuts.
        HashSet<string> usedIds = mine.Where(s => s.Status == "已用").Select(s => s.Id).ToHashSet();
        // Built over all slabs so that a remnant row can show its parent's number. Slab ids must
        // be unique for the same reason as above.
        var parentNo = slabs.ToDictionary(s => s.Id, s => s.SlabNo);
        var rows = mine.Select(s => new SlabRow
        {
            Slab = s, Material = Name(s.ItemId),
            State = s.Status == "在库" ? "预留（在库）" : "已出库" + (s.IsRemnant ? "（余料）" : "")
        }).ToList();
        // 切出来退回库存的余料（父板标了这个订单）：成本已扣在出库，这里只显示在做什么
        rows.AddRange(slabs.Where(s => s.ParentId != null && usedIds.Contains(s.ParentId))
            .Select(s => new SlabRow
            {
                Slab = s, Material = Name(s.ItemId), IsRemnantBack = true,
                State = "余料已入库（来自 " + parentNo.GetValueOrDefault(s.ParentId!)
                    + "）" + (s.Status == "已用" && s.UsedOrderId is { } u
                        ? "，又用于 " + orders.GetValueOrDefault(u, "其他订单")
                        : s.Status == "报损" ? "，已报损" : "")
            }));
        // False sorts before true, so the order's own slabs come first and returned remnants last.
        // Each group is sorted by slab number in ordinal order.
        SlabGrid.ItemsSource = rows.OrderBy(r => r.IsRemnantBack)
            .ThenBy(r => r.Slab.SlabNo, StringComparer.Ordinal).ToList();

        // 辅料：这个订单的辅料流水（净消耗）
        List<LedgerRow> mineMoves = [.. StockLedger.Replay(moves).Where(r => r.Move.OrderId == _orderId)];
        // Out negates the summed 出库 quantities, Back sums 退库 as they are, and Cost is the negated
        // sum of both kinds' amounts, so a return offsets its issue. For example, sums of −10 and
        // 3 give Out 10, Back 3 and Net 7.
        AuxGrid.ItemsSource = mineMoves.GroupBy(r => r.Move.ItemId).Select(g =>
        {
            // The result is discarded on purpose. An unknown item leaves item null, and the unit
            // falls back to an empty string.
            _ = itemsById.TryGetValue(g.Key, out StockItem? item);
            return new AuxRow(Name(g.Key), item?.Unit ?? "",
                -g.Where(r => r.Move.Kind == "出库").Sum(r => r.Move.Qty),
                g.Where(r => r.Move.Kind == "退库").Sum(r => r.Move.Qty),
                -g.Where(r => r.Move.Kind is "出库" or "退库").Sum(r => r.Amount));
        }).ToList();

        // 大板成本（切出来的余料不另算）+ 辅料 = 材料成本，对照订单金额看毛利
        (decimal slabCost, decimal auxCost) = MaterialCost.ByOrder(slabs, moves).GetValueOrDefault(_orderId);
        // An order that cannot be found counts as zero income. If the order has no cost entry,
        // GetValueOrDefault on the line above makes both costs zero.
        decimal income = repo.GetOrders().FirstOrDefault(o => o.Order.Id == _orderId)?.Amount ?? 0m;
        decimal cost = slabCost + auxCost;
        // The percentage is shown only when income is not zero, which avoids dividing by zero. For
        // example, income 1000 and cost 700 give a margin of 300 (30%).
        CostText.Text = $"材料成本：大板 {StockUi.Money(slabCost)} + 辅料 {StockUi.Money(auxCost)} = {StockUi.Money(cost)}　　" +
            $"订单金额 {StockUi.Money(income)}　　毛利 {StockUi.Money(income - cost)}" +
            (income == 0 ? "" : $"（{(income - cost) / income * 100:0.#}%）");
    }

    /// <summary>写库：成功记下改动，失败提示，之后都重读。</summary>
    private void Write(Action action)
    {
        // When writing is refused, the method returns without reloading, because nothing changed.
        if (!App.RequireWrite(this))
        {
            return;
        }
        // Changed is set only if the action finished. An InvalidOperationException is shown as a
        // message; any other exception propagates and skips the Reload.
        try { action(); Changed = true; }
        catch (InvalidOperationException ex)
        { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Information); }
        // Reloads after a failure too, so the grids match what the repository now holds.
        Reload();
    }

    public sealed class PlanRow
    {
        public required MaterialNeed Need { get; init; }
        public string Name => Need.Name;
        public decimal OrderArea => Need.OrderArea;
        public decimal NeedArea => Need.NeedArea;
        public string ReservedText => Need.ReservedCount == 0 ? "" : $"{Need.ReservedCount} 片 {Need.ReservedArea:0.##}㎡";
        public string UsedText => Need.UsedCount == 0 ? "" : $"{Need.UsedCount} 片 {Need.UsedArea:0.##}㎡";
        /// <summary>
        /// Left blank when no stock item matched the order line, because there is no stock to
        /// count.
        /// </summary>
        public string AvailableText => Need.Item == null ? "" : $"{Need.AvailableCount} 片 {Need.AvailableArea:0.##}㎡";
        public string State => Need.State;
        /// <summary>
        /// Marked red when no stock item matched or when the state text starts with "缺".
        /// </summary>
        public bool Warn => Need.Item == null || Need.State.StartsWith("缺", StringComparison.Ordinal);
        /// <summary>
        /// Marked green only for a matched item with a positive order area and no shortage.
        /// </summary>
        public bool Done => Need.Item != null && Need.OrderArea > 0 && Need.Shortage == 0;
    }

    public sealed class SlabRow
    {
        public required Slab Slab { get; init; }
        public string Material { get; init; } = "";
        public string State { get; init; } = "";
        public bool IsRemnantBack { get; init; }
        /// <summary>
        /// Thickness is added only when it is set, for example 3200×1600 or 3200×1600×2.
        /// </summary>
        public string Size => $"{Slab.Length:0.#}×{Slab.Height:0.#}" + (Slab.Thickness is { } t ? $"×{t:0.#}" : "");
        /// <summary>
        /// The minus sign marks a remnant's value; MaterialCost does not add it to this order's
        /// cost a second time.
        /// </summary>
        public string CostText => (IsRemnantBack ? "−" : "") + StockUi.Money(Slab.Cost);
    }

    public sealed record AuxRow(string Name, string Unit, decimal Out, decimal Back, decimal Cost)
    { public decimal Net => Out - Back; }

    // --- 按订单用料（大板预留 / 辅料领出退库） ---

    private void Loss_LostFocus(object sender, RoutedEventArgs e)
    {
        // Accepts 0 to 200 inclusive. Text that does not parse, or a value such as 250, restores
        // the saved rate.
        if (TablePaste.Number(LossBox.Text) is not { } loss || loss < 0 || loss > 200)
        {
            LossBox.Text = App.Settings.SlabLossRate.ToString("0.##");
            return;
        }
        // Saving and reloading happen only on a real change, so leaving the box unedited writes
        // nothing.
        if (loss != App.Settings.SlabLossRate)
        {
            App.Settings.SlabLossRate = loss;
            App.SaveSettings();
            Reload();
        }
    }

    private void LossBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the same check as losing focus. Marking the key handled keeps it from
        // reaching the window.
        if (e.Key == Key.Enter) { Loss_LostFocus(sender, e); e.Handled = true; }
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        // 缺哪种选哪种；选中一行就按那一行挑
        MaterialNeed? need = (PlanGrid.SelectedItem as PlanRow)?.Need
            ?? _plan.FirstOrDefault(n => n.Item != null && n.Shortage > 0);
        // Permission is checked before the picker opens, so the user fills nothing in that cannot
        // be saved.
        if (!App.RequireWrite(this))
        {
            return;
        }
        // With no selection and no shortage, need is null, so the picker gets a null item id and a
        // shortage of 0.
        var picker = new SlabPickWindow(_orderId, _orderText, need?.Item?.Id, need?.Shortage ?? 0) { Owner = this };
        if (picker.ShowDialog() != true)
        {
            return;
        }
        Write(() =>
        {
            // UseNow issues the slabs at once with the picker's date; otherwise they are only
            // reserved for this order.
            if (picker.UseNow)
            {
                App.Repository.UseSlabs(picker.SlabIds, _orderId, picker.Date);
            }
            else
            {
                App.Repository.ReserveSlabs(picker.SlabIds, _orderId);
            }
        });
    }

    private void PlanGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only rows with a matched stock item open the picker. Pick_Click then uses this selected
        // row.
        if (PlanGrid.SelectedItem is PlanRow { Need.Item: not null })
        {
            Pick_Click(sender, e);
        }
    }

    private void Purchase_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(this))
        {
            return;
        }
        var win = new StockInWindow { Owner = this };
        win.PresetOrder(_orderId);
        // StockInWindow has already saved its own data, so Write is not used here.
        if (win.ShowDialog() == true)
        {
            // 进货窗口自己写库：这里只记下改动并刷新
            Changed = true;
            Reload();
        }
    }

    /// <summary>大板表当前选中的行。</summary>
    private List<SlabRow> Selected
        => SlabGrid.SelectedItems.OfType<SlabRow>().ToList();

    private void UseSelected_Click(object sender, RoutedEventArgs e)
    {
        // 选中的大板都是这个订单预留的：出库使用（余料行不能出库）。
        // 一片都没选：把所有预留的在库大板出掉
        List<SlabRow> reserved = (SlabGrid.ItemsSource as IEnumerable<SlabRow>)
            ?.Where(r => !r.IsRemnantBack && r.Slab.Status == "在库").ToList() ?? [];
        List<SlabRow> slabs = Selected.Where(r => !r.IsRemnantBack && r.Slab.Status == "在库").ToList();
        // If nothing usable is selected, all slabs still reserved ("在库") are issued.
        if (slabs.Count == 0)
        {
            slabs = reserved;
        }
        if (slabs.Count == 0)
        {
            MessageBox.Show(this, "没有预留的大板。先点“从库存选大板…”预留或直接出库。", Title);
            return;
        }
        if (MessageBox.Show(this,
                $"出库 {slabs.Count} 片（{slabs.Sum(r => r.Slab.Area):0.###} ㎡），出库日期记今天？",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            // Always dated today. Write checks permission only after the user confirms.
            Write(() => App.Repository.UseSlabs(slabs.Select(r => r.Slab.Id).ToList(), _orderId, DateOnly.FromDateTime(DateTime.Today)));
        }
    }

    private void Unreserve_Click(object sender, RoutedEventArgs e)
    {
        List<SlabRow> slabs = Selected.Where(r => !r.IsRemnantBack && r.Slab.Status == "在库").ToList();
        if (slabs.Count == 0)
        {
            MessageBox.Show(this, "请选中预留的大板。", Title);
            return;
        }
        // Passing null as the order clears the reservation of each selected slab.
        Write(() => App.Repository.ReserveSlabs(slabs.Select(r => r.Slab.Id).ToList(), null));
    }

    private void ReturnSlab_Click(object sender, RoutedEventArgs e)
    {
        // Only whole issued ("已用") slabs qualify; returned remnant rows are excluded.
        List<SlabRow> slabs = Selected.Where(r => !r.IsRemnantBack && r.Slab.Status == "已用").ToList();
        if (slabs.Count == 0)
        {
            MessageBox.Show(this, "请选中已出库、没用上的大板。切过的请用“余料入库”。", Title);
            return;
        }
        if (MessageBox.Show(this,
                $"把 {slabs.Count} 片整片退回库存？成本不再算给这个订单。",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            Write(() => App.Repository.ReturnSlabs(slabs.Select(r => r.Slab.Id).ToList()));
        }
    }

    private void Remnant_Click(object sender, RoutedEventArgs e)
    {
        // 余料是从一片已出库的大板上切下来的：选中那片板来登记
        if (Selected is not [{ IsRemnantBack: false } slab] || slab.Slab.Status != "已用")
        {
            MessageBox.Show(this, "请选中一片已出库的大板（余料是从它切剩的）。", Title);
            return;
        }
        if (!App.RequireWrite(this))
        {
            return;
        }
        var win = new RemnantWindow(slab.Slab) { Owner = this };
        if (win.ShowDialog() == true)
        {
            // The new remnants are recorded under the issued slab's id, which makes them show up
            // as remnant rows after the reload.
            Write(() => App.Repository.AddRemnants(slab.Slab.Id, win.Remnants));
        }
    }

    private void AuxOut_Click(object sender, RoutedEventArgs e) => AuxMove(StockOutWindow.Mode.AuxOut);

    private void AuxReturn_Click(object sender, RoutedEventArgs e) => AuxMove(StockOutWindow.Mode.AuxReturn);

    private void AuxMove(StockOutWindow.Mode mode)
    {
        if (!App.RequireWrite(this))
        {
            return;
        }
        var win = new StockOutWindow(mode, "", _orderId) { Owner = this };
        if (win.ShowDialog() == true)
        {
            // Writes the moves that the dialog built; the mode decides whether they are issues or
            // returns.
            Write(() => App.Repository.InsertStockMoves(win.Moves));
        }
    }
}
