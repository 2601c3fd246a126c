/*
 * Builds four stock views (slabs, sundry materials, the movement ledger and goods-received notes)
 * from one Reload pass over the repository. Reload reads items, orders, stock-in notes, slabs and
 * moves, and wraps each in a display row class, resolving names through lookup dictionaries. The
 * slab and move rows are kept in fields, so ApplySlabFilter and ApplyMoveFilter re-filter in
 * memory without reading again. Both filter methods do nothing while the _loading flag is set.
 * Every write action runs through Write, which checks write permission, shows
 * InvalidOperationException messages and then always reloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CydaRel.Core;

namespace CydaRel;

/// <summary>库存：大板 / 辅料 / 出入库流水。</summary>
public partial class InventoryPage : UserControl
{
    /// <summary>
    /// Sentinel entry placed first in the material, status and move-item combo boxes. The filters
    /// treat it, or an empty selection, as no restriction.
    /// </summary>
    private const string All = "全部";

    /// <summary>
    /// Wraps one slab for display. Dimension, cost and status columns read the Slab when bound.
    /// Looked-up texts (material, parent, reservation, order, stock-in date, supplier) are set once
    /// in Reload, because they need its dictionaries.
    /// </summary>
    public sealed class SlabRow
    {
        public required Slab Slab { get; init; }
        public string No => Slab.SlabNo;
        public string BlockNo => Slab.BlockNo;
        public string Material { get; init; } = "";
        public string Parent { get; init; } = "";
        public string Length => StockUi.Num(Slab.Length, "0.#");
        public string Height => StockUi.Num(Slab.Height, "0.#");
        public string Thickness => StockUi.Num(Slab.Thickness, "0.#");
        public string Area => StockUi.Num(Slab.Area, "0.000");
        public string UnitCost => StockUi.Num(Slab.UnitCost, "0.##");
        public string Cost => StockUi.Money(Slab.Cost);
        public string Status => Slab.Status;
        public string Reserved { get; init; } = "";
        public string UsedFor { get; init; } = "";
        public string UsedAt => Slab.UsedAt?.ToString("yyyy-MM-dd") ?? "";
        public string Location => Slab.Location;
        public string Note => Slab.Note;
        public string InDate { get; init; } = "";
        public string Supplier { get; init; } = "";
        /// <summary>
        /// Any status other than in stock greys the row through the Dim data trigger in the grid's
        /// row style.
        /// </summary>
        public bool Dim => Slab.Status != "在库";
        /// <summary>
        /// The search box is split on spaces and every word must occur in this joined text. That
        /// makes material, reservation, order and supplier names searchable alongside the slab's
        /// own fields.
        /// </summary>
        public string SearchText =>
            string.Join(" ", Slab.SlabNo, Slab.BlockNo, Slab.Location, Slab.Note, Material, Reserved, UsedFor, Supplier);
    }

    /// <summary>
    /// One sundry item with its ledger balance, filled in Reload from StockLedger.Balances.
    /// </summary>
    public sealed class AuxRow
    {
        public required StockItem Item { get; init; }
        public string Name => Item.DisplayName;
        public string Unit => Item.Unit;
        public decimal QtyValue { get; init; }
        public decimal AmountValue { get; init; }
        public string Qty => StockUi.Num(QtyValue, "0.###");
        /// <summary>
        /// Amount divided by quantity, left blank when the quantity is zero or below so nothing is
        /// divided by zero. For example, 12 units worth 30 show 2.5.
        /// </summary>
        public string Average => QtyValue > 0 ? StockUi.Num(AmountValue / QtyValue, "0.##") : "";
        public string Amount => StockUi.Money(AmountValue);
        public string Min => StockUi.Num(Item.MinQty, "0.###");
        /// <summary>
        /// Flags a row only when a minimum is set, so items without MinQty are never red. With a
        /// minimum of 5 and a balance of 4, the row turns red and Hint shows the warning.
        /// </summary>
        public bool Low => Item.MinQty is { } m && QtyValue < m;
        public string Hint => Low ? "低于下限" : "";
        public string Note => Item.Note;
    }

    /// <summary>
    /// Wraps a LedgerRow from StockLedger.Replay, which carries the unit cost, amount and running
    /// balance next to the move. Item, order and note texts are filled in Reload.
    /// </summary>
    public sealed class MoveRow
    {
        public required LedgerRow Row { get; init; }
        public StockMove Move => Row.Move;
        public string Date => Move.Date.ToString("yyyy-MM-dd");
        public string Item { get; init; } = "";
        public string Kind => Move.Kind;
        public string Qty => StockUi.Num(Move.Qty, "0.###");
        public string Unit => StockUi.Num(Row.UnitCost, "0.##");
        public string Amount => StockUi.Money(Row.Amount);
        public string Balance => StockUi.Num(Row.BalanceQty, "0.###");
        public string Order { get; init; } = "";
        public string Note { get; init; } = "";
    }

    /// <summary>
    /// Totals for one goods-received note. Counts and sums are computed in Reload from the slabs
    /// and ledger rows tagged with its id, and Total adds the slab and sundry amounts.
    /// </summary>
    public sealed class InRow
    {
        public required StockIn StockIn { get; init; }
        public string Date => StockIn.Date.ToString("yyyy-MM-dd");
        public string Supplier => StockIn.Supplier;
        public int SlabCount { get; init; }
        public decimal AreaValue { get; init; }
        public decimal SlabAmountValue { get; init; }
        public int AuxCount { get; init; }
        public decimal AuxAmountValue { get; init; }
        public string Area => StockUi.Num(AreaValue, "0.000");
        public string SlabAmount => StockUi.Money(SlabAmountValue);
        public string AuxAmount => StockUi.Money(AuxAmountValue);
        public string Total => StockUi.Money(SlabAmountValue + AuxAmountValue);
        public string Order { get; init; } = "";
        public string Note => StockIn.Note;
    }

    /// <summary>大板页的全部行，筛选在它上面做。</summary>
    private List<SlabRow> _slabRows = [];
    /// <summary>
    /// Ledger rows from the last Reload, newest first. ApplyMoveFilter narrows these by item name.
    /// </summary>
    private List<MoveRow> _moveRows = [];
    /// <summary>
    /// Every item from the last Reload. It feeds the combo boxes and is also handed to the slab
    /// edit window.
    /// </summary>
    private List<StockItem> _items = [];

    /// <summary>只看某张入库单的大板（从“入库单”页带过来）。</summary>
    private string? _stockInFilter;
    /// <summary>
    /// Set while Reload or ClearFilters_Click change controls in code. The change events those
    /// controls raise then skip filtering against half-updated state, and the filters run once
    /// explicitly at the end.
    /// </summary>
    private bool _loading;

    public InventoryPage()
    {
        InitializeComponent();
        // Status filter starts on in-stock slabs (index 0).
        StatusBox.ItemsSource = new[] { "在库", "已用", "报损", All };
        StatusBox.SelectedIndex = 0;
    }

    public void Reload()
    {
        // Set before any combo box is touched, because assigning ItemsSource or SelectedItem
        // raises SelectionChanged and would call the filters.
        _loading = true;
        var repo = App.Repository;
        _items = [.. repo.GetStockItems()];
        var items = _items.ToDictionary(i => i.Id);
        var orders = repo.GetOrders().ToDictionary(o => o.Order.Id);
        // Deleted notes are left out. Their slabs then show no supplier and fall back to the
        // creation date, their moves show the move's own note, and the notes are not listed in the
        // InGrid.
        var ins = repo.GetStockIns().Where(i => !i.IsDeleted).ToDictionary(i => i.Id);
        var slabs = repo.GetSlabs();
        var moves = repo.GetStockMoves();
        var slabById = slabs.ToDictionary(s => s.Id);

        // An id missing from the item dictionary gets a placeholder name instead of throwing.
        string ItemName(string id) => items.TryGetValue(id, out var i) ? i.DisplayName : "（已删除的物料）";
        // A null or unknown order id gives empty text.
        string Order(string? id) => id is not null && orders.TryGetValue(id, out var o) ? StockUi.OrderText(o) : "";

        SlabRow ToRow(Slab s)
        {
            // Slabs without a note, or whose note is deleted, get a null source, and their InDate
            // falls back to the slab's creation date.
            var source = s.StockInId is not null && ins.TryGetValue(s.StockInId, out var i) ? i : null;
            return new SlabRow
            {
                Slab = s,
                Material = ItemName(s.ItemId),
                Parent = s.ParentId is not null && slabById.TryGetValue(s.ParentId, out var parent) ? parent.SlabNo : "",
                // “预留给”只对在库的大板有意义；出库之后 ReservedOrderId 已不再承载这个含义。
                Reserved = s.Status == "在库" ? Order(s.ReservedOrderId) : "",
                UsedFor = Order(s.UsedOrderId),
                InDate = (source?.Date ?? DateOnly.FromDateTime(s.CreatedAt)).ToString("yyyy-MM-dd"),
                Supplier = source?.Supplier ?? "",
            };
        }

        // InDate is a yyyy-MM-dd string, so sorting it as text is chronological. Ties are broken
        // by slab number in ordinal order.
        _slabRows = slabs.Select(ToRow).OrderByDescending(r => r.InDate).ThenBy(r => r.No, StringComparer.Ordinal).ToList();

        // The current material choice is kept across reloads. If it is no longer offered, the
        // selection falls back to All.
        var selectedMaterial = MaterialBox.SelectedItem as string;
        var materials = new List<string> { All };
        // Only non-deleted slab materials are offered, so slabs of a deleted material appear only
        // under All.
        materials.AddRange(_items.Where(i => i.IsSlab && !i.IsDeleted).Select(i => i.DisplayName));
        MaterialBox.ItemsSource = materials;
        MaterialBox.SelectedItem = materials.Contains(selectedMaterial ?? "") ? selectedMaterial : All;

        // 辅料页：下限红色、结存金额合计；删了的辅料只在还有库存时露面。
        var balances = StockLedger.Balances(moves);
        AuxRow AuxToRow(StockItem i) => new()
        {
            Item = i,
            QtyValue = balances.GetValueOrDefault(i.Id).Qty,
            AmountValue = balances.GetValueOrDefault(i.Id).Amount,
        };
        // A deleted sundry item stays listed while the balances contain its id.
        var auxRows = _items.Where(i => !i.IsSlab && (!i.IsDeleted || balances.ContainsKey(i.Id))).Select(AuxToRow).ToList();
        AuxGrid.ItemsSource = auxRows;
        // The low-stock count is captured with a pattern and mentioned only when it is above zero.
        AuxStatus.Text = $"辅料 {auxRows.Count} 种，结存金额 {StockUi.Money(auxRows.Sum(r => r.AmountValue))}"
            + $"{(auxRows.Count(r => r.Low) is var low and > 0 ? $"，{low} 种低于下限（红色）。" : "。")}双击一行查看它的流水。";

        // 出入库流水
        MoveRow ToMoveRow(LedgerRow row) => new()
        {
            Row = row,
            Item = ItemName(row.Move.ItemId),
            Order = Order(row.Move.OrderId),
            Note = row.Move.StockInId is not null && ins.TryGetValue(row.Move.StockInId, out var i) ? i.Supplier ?? "" : row.Move.Note ?? "",
        };
        // Display order is newest date first, and moves on the same date are ordered by creation
        // time, newest first.
        _moveRows = StockLedger.Replay(moves).Select(ToMoveRow)
            .OrderByDescending(r => r.Move.Date).ThenByDescending(r => r.Move.CreatedAt).ToList();

        // 流水页：按物料筛
        var selectedName = MoveItemBox.SelectedItem as string;
        var names = new List<string> { All };
        // Deleted sundry items are included here. Distinct merges identical display names, and
        // ApplyMoveFilter matches by name, so items sharing a name are shown together.
        names.AddRange(_items.Where(i => !i.IsSlab).Select(i => i.DisplayName).Distinct());
        MoveItemBox.ItemsSource = names;
        MoveItemBox.SelectedItem = names.Contains(selectedName ?? "") ? selectedName : All;

        // 入库单页：一单 = 进了什么。
        InGrid.ItemsSource = ins.Values.OrderByDescending(i => i.Date).Select(i =>
        {
            // A note's contents are the slabs and ledger rows carrying its id. AuxCount is the
            // number of such moves and AuxAmount is the sum of their amounts.
            var inSlabs = slabs.Where(s => s.StockInId == i.Id).ToList();
            var inMoves = _moveRows.Where(m => m.Move.StockInId == i.Id).ToList();
            return new InRow
            {
                StockIn = i,
                Order = Order(i.OrderId),
                SlabCount = inSlabs.Count,
                AreaValue = inSlabs.Sum(s => s.Area),
                SlabAmountValue = inSlabs.Sum(s => s.Cost),
                AuxCount = inMoves.Count,
                AuxAmountValue = inMoves.Sum(m => m.Row.Amount),
            };
        }).ToList();
        // Cleared before the two filters run once, so the grids get their rows.
        _loading = false;
        ApplySlabFilter();
        ApplyMoveFilter();
    }

    private void ApplySlabFilter()
    {
        // Skipped during bulk control updates. Reload and ClearFilters_Click call this again
        // afterwards.
        if (_loading) return;
        var text = SearchBox.Text.Trim();
        var material = MaterialBox.SelectedItem as string;
        var status = StatusBox.SelectedItem as string;
        // Fits treats a null minimum as zero.
        var minL = TablePaste.Number(MinLengthBox.Text);
        var minH = TablePaste.Number(MinHeightBox.Text);
        // Every condition must hold. The stock-in filter, set from the notes tab, is applied on
        // top of all the visible controls.
        var rows = _slabRows.Where(r =>
            (_stockInFilter is null || r.Slab.StockInId == _stockInFilter)
            && (status is null or All || r.Slab.Status == status)
            && (material is null or All || r.Material == material)
            && (RemnantBox.IsChecked != true || r.Slab.IsRemnant)
            && (ReservedBox.IsChecked != true || r.Reserved.Length > 0)
            && Fits(r.Slab, minL, minH)
            && (text.Length == 0 || text.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => r.SearchText.Contains(w, StringComparison.OrdinalIgnoreCase))))
            .ToList();
        SlabGrid.ItemsSource = rows;
        // The totals describe only the filtered rows and count full slabs and offcuts separately.
        SlabStatus.Text = $"{(_stockInFilter is null ? "" : "只看一张入库单的大板（点“清除筛选”看全部）。　")}"
            + $"当前 {rows.Count(r => !r.Slab.IsRemnant)} 片大板、{rows.Count(r => r.Slab.IsRemnant)} 块余料，"
            + $"面积 {rows.Sum(r => r.Slab.Area):0.###} ㎡，金额 {StockUi.Money(rows.Sum(r => r.Slab.Cost))}。";
    }

    /// <summary>
    /// Returns whether the slab covers the minimum size in either orientation. For example, a
    /// 300×160 slab with minimum length 150 and height 280 fails upright (160 &lt; 280) but passes
    /// rotated, since 300 ≥ 280 and 160 ≥ 150.
    /// </summary>
    private static bool Fits(Slab s, decimal? minL, decimal? minH)
    {
        var l = minL ?? 0;
        var h = minH ?? 0;
        // 横放竖放都能装下
        return (s.Length >= l && s.Height >= h) || (s.Length >= h && s.Height >= l);
    }

    /// <summary>流水按物料筛选。</summary>
    private void ApplyMoveFilter()
    {
        if (_loading) return;
        var item = MoveItemBox.SelectedItem as string;
        // Matches on the display name set in Reload, not on the item id.
        MoveGrid.ItemsSource = item is null or All ? _moveRows : _moveRows.Where(r => r.Item == item).ToList();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplySlabFilter();
    private void MoveFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyMoveFilter();

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        _loading = true;
        // Also drops the stock-in filter. The status filter goes back to in-stock (index 0), not
        // All.
        _stockInFilter = null;
        SearchBox.Text = MinLengthBox.Text = MinHeightBox.Text = "";
        MaterialBox.SelectedItem = All;
        StatusBox.SelectedIndex = 0;
        RemnantBox.IsChecked = ReservedBox.IsChecked = false;
        _loading = false;
        ApplySlabFilter();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// Read from the grid selection each time it is used. Returns the Slab objects from the last
    /// Reload.
    /// </summary>
    private List<Slab> SelectedSlabs => SlabGrid.SelectedItems.OfType<SlabRow>().Select(r => r.Slab).ToList();

    /// <summary>写操作：先确认可写，出错时说明原因，最后重新载入。</summary>
    private void Write(Action action)
    {
        // Without write permission nothing runs and nothing reloads. Only
        // InvalidOperationException is caught and shown. Reload follows both success and that
        // failure, so the grids match the stored data, while other exceptions skip it.
        if (!App.RequireWrite(Owner)) return;
        try
        {
            action();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Owner, ex.Message, "库存", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        Reload();
    }

    private void StockIn_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(Owner)) return;
        // Reloads only when the dialog reports success.
        if (new StockInWindow { Owner = Owner }.ShowDialog() == true) Reload();
    }

    private void Items_Click(object sender, RoutedEventArgs e)
    {
        if (new StockItemWindow { Owner = Owner }.ShowDialog() == true) Reload();
    }

    /// <summary>选中的大板出库到一张订单。可以多选——一单用掉几片。</summary>
    private void UseSlabs_Click(object sender, RoutedEventArgs e)
    {
        // Selected slabs that are not in stock are dropped without notice. The message appears
        // only when none remain.
        var slabs = SelectedSlabs.Where(s => s.Status == "在库").ToList();
        if (slabs.Count == 0)
        {
            MessageBox.Show(Owner, "请先选中在库的大板（可以多选）。", "出库到订单");
            return;
        }
        if (!App.RequireWrite(Owner)) return;
        // Distinct reservations, with null counting as one value. An order is pre-filled only when
        // all slabs share one. Two slabs reserved for one order plus one unreserved slab give two
        // values, so nothing is pre-filled.
        var reservedFor = slabs.Select(s => s.ReservedOrderId).Distinct().ToList();
        var window = new StockOutWindow(StockOutWindow.Mode.UseSlabs,
                                        $"出库 {slabs.Count} 片，面积 {slabs.Sum(s => s.Area):0.###} ㎡，成本 {StockUi.Money(slabs.Sum(s => s.Cost))}。",
                                        reservedFor.Count == 1 ? reservedFor[0] : null) { Owner = Owner };
        if (window.ShowDialog() != true) return;
        // Warns only when a slab is reserved for a different order than the one chosen. Unreserved
        // slabs never trigger it.
        if (reservedFor.Any(r => r is not null && r != window.OrderId)
            && MessageBox.Show(Owner, "有大板是预留给别的订单的，确定出库到这个订单吗？",
                               "出库到订单", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var ids = slabs.Select(s => s.Id).ToList();
        // The null-forgiving operator relies on the dialog having set OrderId when it returned
        // true.
        Write(() => App.Repository.UseSlabs(ids, window.OrderId!, window.Date));
    }

    /// <summary>选中一片已出库的大板，把切剩的料登记成新大板。</summary>
    private void Remnant_Click(object sender, RoutedEventArgs e)
    {
        // The list pattern matches exactly one selected slab. Any other count gives null.
        var parent = SelectedSlabs is [{ } one] ? one : null;
        if (parent is null)
        {
            MessageBox.Show(Owner, "请选中一片已出库的大板（余料是从它切剩的）。", "余料入库");
            return;
        }
        // Offcuts can be registered only against a slab already used for an order.
        if (parent.Status != "已用")
        {
            MessageBox.Show(Owner, $"{parent.SlabNo} 还没有出库。先把它出库到订单，再登记切剩的余料。", "余料入库");
            return;
        }
        if (!App.RequireWrite(Owner)) return;
        var window = new RemnantWindow(parent) { Owner = Owner };
        if (window.ShowDialog() != true) return;
        Write(() => App.Repository.AddRemnants(parent.Id, window.Remnants));
    }

    /// <summary>整片退回库存——误出库、订单取消了就用它。</summary>
    private void ReturnSlabs_Click(object sender, RoutedEventArgs e)
    {
        // Anything not in stock, whether used or scrapped, can be returned.
        var slabs = SelectedSlabs.Where(s => s.Status != "在库").ToList();
        if (slabs.Count == 0)
        {
            MessageBox.Show(Owner, "请先选中已出库或报损的大板。", "整片退回");
            return;
        }
        // The confirmation names at most five slab numbers and adds an ellipsis beyond that.
        if (MessageBox.Show(Owner, $"把 {slabs.Count} 片退回在库（{string.Join("、", slabs.Select(s => s.SlabNo).Take(5))}{(slabs.Count > 5 ? "…" : "")}）？",
                            "整片退回", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var ids = slabs.Select(s => s.Id).ToList();
        Write(() => App.Repository.ReturnSlabs(ids));
    }

    /// <summary>把选中的在库大板预留给一张订单——别人的订单出这片会提醒。</summary>
    private void Reserve_Click(object sender, RoutedEventArgs e)
    {
        // Only in-stock slabs can be reserved. The dialog starts with no order pre-filled.
        var slabs = SelectedSlabs.Where(s => s.Status == "在库").ToList();
        if (slabs.Count == 0)
        {
            MessageBox.Show(Owner, "请先选中在库的大板。", "预留给订单");
            return;
        }
        if (!App.RequireWrite(Owner)) return;
        var window = new StockOutWindow(StockOutWindow.Mode.UseSlabs, $"预留 {slabs.Count} 片，面积 {slabs.Sum(s => s.Area):0.###} ㎡。", null)
        {
            Owner = Owner,
            Title = "预留给订单",
        };
        window.ForReserve();
        if (window.ShowDialog() != true) return;
        var ids = slabs.Select(s => s.Id).ToList();
        // Reserving overwrites whatever reservation the slabs had.
        Write(() => App.Repository.ReserveSlabs(ids, window.OrderId!));
    }

    /// <summary>
    /// Reached only from the context menu. Passing a null order clears the reservation, and the
    /// handler returns silently when no selected slab is reserved.
    /// </summary>
    private void Unreserve_Click(object sender, RoutedEventArgs e)
    {
        var slabs = SelectedSlabs.Where(s => s.Status == "在库" && s.ReservedOrderId is not null).ToList();
        if (slabs.Count == 0) return;
        var ids = slabs.Select(s => s.Id).ToList();
        Write(() => App.Repository.ReserveSlabs(ids, null));
    }

    /// <summary>报损：坏了的大板不在库里了。</summary>
    private void Scrap_Click(object sender, RoutedEventArgs e)
    {
        // Only in-stock slabs can be scrapped. Returning them later is done through
        // ReturnSlabs_Click.
        var slabs = SelectedSlabs.Where(s => s.Status == "在库").ToList();
        if (slabs.Count == 0)
        {
            MessageBox.Show(Owner, "请先选中在库的大板。", "报损");
            return;
        }
        if (!App.RequireWrite(Owner)) return;
        var window = new StockOutWindow(StockOutWindow.Mode.Scrap,
                                        $"报损 {slabs.Count} 片，成本 {StockUi.Money(slabs.Sum(s => s.Cost))}。") { Owner = Owner };
        if (window.ShowDialog() != true) return;
        var ids = slabs.Select(s => s.Id).ToList();
        Write(() => App.Repository.ScrapSlabs(ids, window.Date, window.Note));
    }

    private void EditSlab_Click(object sender, RoutedEventArgs e)
    {
        // Editing needs exactly one selected slab.
        if (SelectedSlabs is not [{ } one])
        {
            MessageBox.Show(Owner, "请选中一片大板。", "编辑");
            return;
        }
        // _items 是最近一次载入的物料。
        if (new SlabEditWindow(one.Clone(), _items) { Owner = Owner }.ShowDialog() == true) Reload();
    }

    private void DeleteSlabs_Click(object sender, RoutedEventArgs e)
    {
        // Deletes slabs of any status. The confirmation text limits it to entry mistakes.
        var slabs = SelectedSlabs;
        if (slabs.Count == 0) return;
        if (MessageBox.Show(Owner,
                            $"删除 {slabs.Count} 片（{string.Join("、", slabs.Select(s => s.SlabNo).Take(5))}{(slabs.Count > 5 ? "…" : "")}）？\n"
                            + "只用于录错的大板；用掉的请“出库到订单”，坏了的请“报损”。",
                            "删除", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var ids = slabs.Select(s => s.Id).ToList();
        Write(() => App.Repository.DeleteSlabs(ids));
    }

    private void SlabGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Opens the editor only when a slab row is selected.
        if (SlabGrid.SelectedItem is SlabRow) EditSlab_Click(sender, e);
    }

    /// <summary>右键先选中行。</summary>
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        => FilterUi.SelectRowUnderMouse((DataGrid)sender, e);

    /// <summary>右键菜单：选中了大板才弹出。</summary>
    private void SlabGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The menu is rebuilt on every opening. Marking the event handled cancels it when nothing
        // is selected.
        var menu = SlabGrid.ContextMenu!;
        menu.Items.Clear();
        if (SelectedSlabs.Count == 0) { e.Handled = true; return; }

        // Each entry calls the same handler as the toolbar button, so the handler's own selection
        // and status checks still apply.
        void Add(string header, RoutedEventHandler handler)
            => menu.Items.Add(ProjectActions.MenuItem(header, () => handler(this, new RoutedEventArgs())));

        Add("出库到订单…", UseSlabs_Click);
        Add("余料入库…", Remnant_Click);
        Add("整片退回库存", ReturnSlabs_Click);
        Add("预留给订单…", Reserve_Click);
        Add("取消预留", Unreserve_Click);
        Add("报损…", Scrap_Click);
        menu.Items.Add(new Separator());
        Add("编辑…", EditSlab_Click);
        Add("删除", DeleteSlabs_Click);
    }

    private void AuxOut_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(Owner)) return;
        var window = new StockOutWindow(StockOutWindow.Mode.AuxOut) { Owner = Owner };
        // Write checks permission again before saving the moves.
        if (window.ShowDialog() == true) Write(() => App.Repository.InsertStockMoves(window.Moves));
    }

    private void AuxReturn_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(Owner)) return;
        var window = new StockOutWindow(StockOutWindow.Mode.AuxReturn) { Owner = Owner };
        if (window.ShowDialog() == true) Write(() => App.Repository.InsertStockMoves(window.Moves));
    }

    private void Stocktake_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(Owner)) return;
        var window = new StocktakeWindow { Owner = Owner };
        if (window.ShowDialog() == true) Write(() => App.Repository.InsertStockMoves(window.Moves));
    }

    /// <summary>双击一种辅料：跳到“出入库流水”页、物料下拉选它——一种物料的来龙去脉一眼见。</summary>
    private void AuxGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AuxGrid.SelectedItem is not AuxRow row) return;
        // Setting the item raises MoveFilter_Changed, which filters the ledger. This works because
        // both lists use the same DisplayName.
        MoveItemBox.SelectedItem = row.Name;
        SubTabs.SelectedItem = MoveTab;
    }

    private void DeleteMove_Click(object sender, RoutedEventArgs e)
    {
        if (MoveGrid.SelectedItem is not MoveRow row) { MessageBox.Show(Owner, "请先选中一条记录。", "删除"); return; }
        // Moves created by a goods-received note can only go away with the whole note.
        if (row.Move.StockInId is not null)
        {
            MessageBox.Show(Owner, "这条是入库单生成的，请到“入库单”页整单删除后重新入库。", "删除");
            return;
        }
        if (MessageBox.Show(Owner, $"删除 {row.Date} {row.Item} {row.Kind} {row.Qty}？",
                            "删除", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Write(() => App.Repository.DeleteStockMove(row.Move.Id));
    }

    private void DeleteStockIn_Click(object sender, RoutedEventArgs e)
    {
        if (InGrid.SelectedItem is not InRow row) { MessageBox.Show(Owner, "请先选中一张入库单。", "删除入库单"); return; }
        if (MessageBox.Show(Owner, $"删除 {row.Date} {row.Supplier} 的入库单（大板 {row.SlabCount} 片、辅料 {row.AuxCount} 项）？",
                            "删除入库单", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Write(() => App.Repository.DeleteStockIn(row.StockIn.Id));
    }

    /// <summary>这张入库单进的大板：跳到大板页只看它们。</summary>
    private void ShowInSlabs_Click(object sender, RoutedEventArgs e)
    {
        if (InGrid.SelectedItem is not InRow row) return;
        // Status is set to All so that used and scrapped slabs from the note also show. Search and
        // the other filters stay as they are.
        _stockInFilter = row.StockIn.Id;
        StatusBox.SelectedItem = All;
        SubTabs.SelectedItem = SlabTab;
        // Called explicitly because no change event fires when the status was already All.
        ApplySlabFilter();
    }

    private void InGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ShowInSlabs_Click(sender, e);
}
