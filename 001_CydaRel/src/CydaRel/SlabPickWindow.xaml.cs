/*
 * Picks in-stock slabs for one order. The constructor loads every candidate slab once, and Apply
 * filters and sorts that list into the grid whenever a filter control changes. Selecting rows
 * updates a running area and cost total against the area still needed. Either button fills SlabIds
 * from the selection and closes, with UseNow telling the caller whether to reserve the slabs or
 * use them on Date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;
using MessageBox = System.Windows.MessageBox;

namespace CydaRel;

/// <summary>给订单挑在库的大板：先预留，或者立刻用掉。</summary>
public partial class SlabPickWindow : Window
{
    /// <summary>
    /// Area the order still needs; zero or less hides the shortfall text.
    /// </summary>
    private readonly decimal _needArea;
    /// <summary>
    /// Filled once in the constructor; the filters only narrow this list and never query the
    /// repository again.
    /// </summary>
    private readonly List<PickRow> _all;

    public sealed class PickRow
    {
        public required Slab Slab { get; init; }
        public string Material { get; init; } = "";
        public string Reserved { get; init; } = "";
        public string RemnantText => Slab.IsRemnant ? "余料" : "";
    }

    /// <summary>被选中的大板。</summary>
    public List<string> SlabIds { get; } = [];
    /// <summary>选好之后按"立刻用"还是"先预留"。</summary>
    public bool UseNow { get; private set; }
    /// <summary>改成生产的时间。</summary>
    public DateOnly Date =>
        DateOnly.FromDateTime(DateBox.SelectedDate ?? DateTime.Today);

    public SlabPickWindow(string orderId, string orderText, string itemId, decimal needArea)
    {
        InitializeComponent();
        _needArea = needArea;
        HeadText.Text = "订单：" + orderText
            + (needArea > 0 ? $"　还要备 {needArea:0.##} ㎡" : "");
        DateBox.SelectedDate = DateTime.Today;

        var items = App.Repository.GetStockItems().Where(i => i.IsSlab).ToList();
        var names = items.ToDictionary(i => i.Id, i => i.DisplayName);
        var orders = StockUi.OrderChoices().ToDictionary(o => o.Id, o => o.Text);
        // Slabs already reserved for this order are left out. One reserved for an order that is
        // missing from the choices shows as （其他订单）.
        _all = App.Repository.GetSlabs()
            .Where(s => s.Status == "在库" && s.ReservedOrderId != orderId)
            .Select(s => new PickRow
            {
                Slab = s,
                Material = names.GetValueOrDefault(s.ItemId, ""),
                Reserved = s.ReservedOrderId is { } o ? orders.GetValueOrDefault(o, "（其他订单）") : ""
            })
            .ToList();

        var materials = new List<StockItem>
        {
            new() { Id = "", Name = "全部材料" }
        };
        // After the all-materials entry with an empty Id, only materials that are not deleted and
        // are used by at least one candidate slab are offered.
        materials.AddRange(items.Where(i => !i.IsDeleted
            && _all.Any(r => r.Slab.ItemId == i.Id)));
        MaterialBox.ItemsSource = materials;
        // Falls back to all materials when the order's material has no candidate slab.
        MaterialBox.SelectedItem = materials.FirstOrDefault(c => c.Id == itemId) ?? materials[0];

        FilterUi.AddCheckColumn(Grid);
        Apply();
    }

    private void Apply()
    {
        var itemId = (MaterialBox.SelectedItem as StockItem)?.Id ?? "";
        // Blank or unparseable minimums become 0, meaning no limit.
        decimal minL = TablePaste.Number(MinLengthBox.Text) ?? 0;
        decimal minH = TablePaste.Number(MinHeightBox.Text) ?? 0;

        // A slab fits in either orientation: with minimums 3000 × 1500, a 1600 × 3200 slab passes
        // through the swapped test. Because true sorts first, remnants lead only when the box is
        // ticked; otherwise rows go oldest first, then by slab number.
        var rows = _all
            .Where(r => (itemId.Length == 0 || r.Slab.ItemId == itemId)
                        && ((OthersBox.IsChecked == true || r.Reserved.Length == 0))
                        && (r.Slab.Length >= minL && r.Slab.Height >= minH
                            || r.Slab.Length >= minH && r.Slab.Height >= minL))
            .OrderByDescending(r => RemnantFirstBox.IsChecked == true && r.Slab.IsRemnant)
            .ThenBy(r => r.Slab.CreatedAt)
            .ThenBy(r => r.Slab.SlabNo, StringComparer.Ordinal)
            .ToList();
        Grid.ItemsSource = rows;
        UpdatePick();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Skips events raised while the constructor is still setting up the controls, before Apply
        // has first filled the grid.
        if (IsLoaded || Grid.ItemsSource != null) Apply();
    }

    private void Grid_SelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdatePick();

    private void UpdatePick()
    {
        var picked = Grid.SelectedItems.OfType<PickRow>().ToList();
        decimal area = picked.Sum(r => r.Slab.Area);
        // With 5 ㎡ needed and 3.2 ㎡ selected, the text ends in 还差 1.8 ㎡.
        PickText.Text = $"已选 {picked.Count} 片，{area:0.###} ㎡，成本 {StockUi.Money(picked.Sum(r => r.Slab.Cost))}"
                        + (_needArea > 0
                            ? area >= _needArea ? "　✔ 够了" : $"　还差 {_needArea - area:0.##} ㎡"
                            : "");
    }

    /// <summary>
    /// Rebuilds SlabIds from the current selection on every click, and asks for confirmation when
    /// any chosen slab is reserved for another order.
    /// </summary>
    private bool Collect()
    {
        SlabIds.Clear();
        SlabIds.AddRange(Grid.SelectedItems.OfType<PickRow>().Select(r => r.Slab.Id));
        if (SlabIds.Count == 0)
        {
            MessageBox.Show(this, "请勾选要用的大板（可以多选）。", Title); return false;
        }
        if (Grid.SelectedItems.OfType<PickRow>().Any(r => r.Reserved.Length > 0)
            && MessageBox.Show(this, "有大板是预留给别的订单的，确定改给这个订单吗？",
                   Title, MessageBoxButton.OKCancel, MessageBoxImage.Question)
               != MessageBoxResult.OK) return false;
        return true;
    }

    private void Reserve_Click(object sender, RoutedEventArgs e)
    {
        if (!Collect()) return;
        UseNow = false;
        DialogResult = true;
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (!Collect()) return;
        UseNow = true;
        DialogResult = true;
    }
}
