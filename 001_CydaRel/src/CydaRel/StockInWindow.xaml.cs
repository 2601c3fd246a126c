/*
 * Collects one stock-in receipt in a WPF dialog. The constructor loads the catalogue without
 * deleted items, exposes slab and auxiliary names for the grid dropdowns, and binds two observable
 * row collections whose changes refresh a running total. Slab rows can be typed, copied forward
 * from the previous row, or pasted from tab-separated clipboard text through StockPaste. Save
 * validates the rows and asks before adding unknown names to the catalogue. It then writes the
 * receipt, its slabs and its auxiliary moves in one repository call and closes with DialogResult
 * true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CydaRel.Core;

namespace CydaRel;

/// <summary>
/// 录入一张入库单：大板明细和辅料明细。
/// 日期默认选当天。
/// </summary>
public partial class StockInWindow : Window
{
    /// <summary>
    /// Label for the order choice with an empty Id; Save turns that empty Id into a null OrderId.
    /// </summary>
    private const string NoOrder = "（不关联订单）";

    /// <summary>
    /// Catalogue snapshot searched by FindItem; Save appends newly created items so lookups later
    /// in the same save can find them.
    /// </summary>
    private readonly List<StockItem> _items;
    private readonly List<StockUi.OrderChoice> _orders;
    /// <summary>
    /// Grid rows, including blank ones; totals and Save filter the blank rows out.
    /// </summary>
    private readonly ObservableCollection<SlabEntry> _slabs = [];
    private readonly ObservableCollection<AuxEntry> _aux = [];

    /// <summary>大板物料档案（名称），供大板表格的“材料”下拉。</summary>
    public List<string> SlabMaterials { get; }
    /// <summary>辅料档案（名称），供辅料表格的“物料”下拉。</summary>
    public List<string> AuxNames { get; }

    public StockInWindow()
    {
        InitializeComponent();
        // 已停用的物料不能再录入（停用只是为了不进选项、不删名字）。
        _items = [.. App.Repository.GetStockItems().Where(i => !i.IsDeleted)];
        SlabMaterials = [.. _items.Where(i => i.IsSlab).Select(i => i.DisplayName)];
        AuxNames = [.. _items.Where(i => !i.IsSlab).Select(i => i.DisplayName)];
        // The name lists are filled before DataContext is set, so the dropdown bindings read them
        // already populated.
        DataContext = this;

        DateBox.SelectedDate = DateTime.Today;
        // Suggestions are the distinct suppliers of earlier receipts; OfType<string> drops
        // receipts with no supplier.
        SupplierBox.ItemsSource = App.Repository.GetStockIns().Select(i => i.Supplier).OfType<string>().Distinct().ToList();
        _orders = StockUi.OrderChoices();
        // The "no order" entry comes first and is selected by default.
        OrderBox.ItemsSource = new[] { new StockUi.OrderChoice("", NoOrder) }.Concat(_orders).ToList();
        OrderBox.SelectedIndex = 0;

        SlabGrid.ItemsSource = _slabs;
        AuxGrid.ItemsSource = _aux;
        _slabs.CollectionChanged += (_, e) =>
        {
            // Rows added later also get a PropertyChanged handler, so editing a cell refreshes the
            // total, not just adding or removing rows.
            foreach (SlabEntry s in e.NewItems ?? Array.Empty<SlabEntry>()) s.PropertyChanged += (_, _) => UpdateTotal();
            UpdateTotal();
        };
        _aux.CollectionChanged += (_, e) =>
        {
            foreach (AuxEntry a in e.NewItems ?? Array.Empty<AuxEntry>()) a.PropertyChanged += (_, _) => UpdateTotal();
            UpdateTotal();
        };
        // Shows the zero totals for the empty grids.
        UpdateTotal();
    }

    /// <summary>为某个订单入库时预选该订单。</summary>
    public void PresetOrder(string orderId)
        => OrderBox.SelectedItem = (OrderBox.ItemsSource as IEnumerable<StockUi.OrderChoice>)?.FirstOrDefault(o => o.Id == orderId);

    /// <summary>
    /// Slab figures sum only non-blank rows; for example, rows with Count 3 and 2 show "大板 5 片".
    /// Auxiliary rows count only when an item name is filled.
    /// </summary>
    private void UpdateTotal()
    {
        var slabs = _slabs.Where(s => !s.IsBlank).ToList();
        var aux = _aux.Where(a => !string.IsNullOrWhiteSpace(a.Item)).ToList();
        TotalText.Text = $"大板 {slabs.Sum(s => s.Count)} 片，{slabs.Sum(s => s.TotalArea):0.###} ㎡，{StockUi.Money(slabs.Sum(s => s.Total))} 元；" +
            $"辅料 {aux.Count} 项，{StockUi.Money(aux.Sum(a => a.Total))} 元；" +
            $"合计 {StockUi.Money(slabs.Sum(s => s.Total) + aux.Sum(a => a.Total))} 元";
    }

    // ===== 大板表格 =====
    private void SlabGrid_InitializingNewItem(object? sender, InitializingNewItemEventArgs e)
    {
        // 新行沿用上一行的材料/厚度/单价/板号（同一张单子里常一口气录一样一种）
        if (e.NewItem is SlabEntry entry && _slabs.LastOrDefault(s => s != entry && !s.IsBlank) is { } prev)
        {
            // The new row may already be in the collection, so the lookup skips it and copies from
            // the last non-blank row before it.
            entry.Material = prev.Material;
            entry.Thickness = prev.Thickness;
            entry.UnitCost = prev.UnitCost;
            entry.BlockNo = prev.BlockNo;
        }
    }
    private void AddSlab_Click(object sender, RoutedEventArgs e)
    {
        // Commits any pending edit first so the row being typed counts as the previous row.
        SlabGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var prev = _slabs.LastOrDefault();
        // Copies from the last row even when it is blank, unlike new rows started inside the grid.
        _slabs.Add(new SlabEntry { Material = prev?.Material, Thickness = prev?.Thickness, UnitCost = prev?.UnitCost, BlockNo = prev?.BlockNo });
    }
    private void RemoveSlab_Click(object sender, RoutedEventArgs e)
    {
        SlabGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The selection is copied with ToList before removing, because removing rows changes
        // SelectedItems.
        foreach (var s in SlabGrid.SelectedItems.OfType<SlabEntry>().ToList()) _slabs.Remove(s);
    }
    /// <summary>按钮：读剪贴板、拆分后填进表格（与 Ctrl+V 走同一个入口，方便没用过快捷键的人）。</summary>
    private void PasteSlabs_Click(object sender, RoutedEventArgs e)
    {
        if (!Clipboard.ContainsText())
        {
            MessageBox.Show(this, "剪贴板里没有文字。请先在 Excel 里选中几行复制（Ctrl+C）。", Title);
            return;
        }
        SlabGrid.CommitEdit(DataGridEditingUnit.Row, true);
        PasteSlabs(Clipboard.GetText());
    }
    /// <summary>Ctrl+V 粘贴：剪贴板里有多行（制表符/换行）就按 Excel 格式拆分成多行大板。</summary>
    private void SlabGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || !Clipboard.ContainsText()) return;
        var text = Clipboard.GetText();
        // Text such as "12" has no tab and no inner line break, so the grid pastes it into one
        // cell; "12\t8" is split here.
        if (!text.Contains('\t') && !text.Trim().Contains('\n')) return;   // 单个值：交给表格自己处理
        e.Handled = true;
        // Drops any half-typed cell so the edit does not interfere with the rows being added.
        SlabGrid.CancelEdit();
        PasteSlabs(text);
    }
    private void PasteSlabs(string text)
    {
        // The current column's display position tells the parser where header-less data starts;
        // with no current cell it starts at 0.
        var start = SlabGrid.CurrentCell.Column?.DisplayIndex ?? 0;
        var parsed = StockPaste.ToSlabEntries(text, Math.Max(start, 0));
        if (parsed.Count == 0)
        {
            MessageBox.Show(this, "没有识别出大板行。\n\n请复制带“长、宽（高）”的几列；不带表头时，先在表格里点到对应的列再粘贴（从“材料”列开始按表格顺序）。", Title);
            return;
        }
        // A parsed row without a material takes the material of the row just above it, so rows
        // pasted after a group's first row (merged cells in Excel) follow that row.
        var prev = _slabs.LastOrDefault(s => !s.IsBlank);              // 解析出来没写材料的沿用上一行的材料
        foreach (var p in parsed)
        {
            p.Material ??= prev?.Material;
            _slabs.Add(p);
            prev = p;
        }
    }

    // ===== 辅料表格 =====
    private void AddAux_Click(object sender, RoutedEventArgs e) { AuxGrid.CommitEdit(DataGridEditingUnit.Row, true); _aux.Add(new AuxEntry()); }
    private void RemoveAux_Click(object sender, RoutedEventArgs e)
    {
        AuxGrid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var a in AuxGrid.SelectedItems.OfType<AuxEntry>().ToList()) _aux.Remove(a);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SlabGrid.CommitEdit(DataGridEditingUnit.Row, true);
        AuxGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var slabs = _slabs.Where(s => !s.IsBlank).ToList();
        // A row with a quantity but no item is kept so validation reports it instead of dropping
        // it silently.
        var aux = _aux.Where(a => !string.IsNullOrWhiteSpace(a.Item) || a.Qty is > 0).ToList();
        if (slabs.Count == 0 && aux.Count == 0)
        {
            MessageBox.Show(this, "请至少录一片大板或一项辅料。", Title);
            return;
        }
        // The reported number is the row's position in the full grid, blank rows included; for
        // example, the third grid row gives "第 3 行".
        if (slabs.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.Material) || s.Length is not > 0 || s.Height is not > 0) is { } badSlab)
        {
            MessageBox.Show(this, $"第 {_slabs.IndexOf(badSlab) + 1} 行大板：材料、长、高都要填。", Title);
            return;
        }
        if (aux.FirstOrDefault(a => string.IsNullOrWhiteSpace(a.Item) || a.Qty is not > 0) is { } badAux)
        {
            MessageBox.Show(this, $"第 {_aux.IndexOf(badAux) + 1} 行辅料：物料和数量（大于 0）都要填。", Title);
            return;
        }

        // 没见过的材料/辅料：问一声，保存时自动加进档案
        var unknown = slabs.Select(s => s.Material.Trim()).Distinct().Where(n => FindItem(n, true) is null).ToList();
        var unknownAux = aux.Select(a => a.Item.Trim()).Distinct().Where(n => FindItem(n, false) is null).ToList();
        if (unknown.Count + unknownAux.Count > 0)
        {
            var msg = "下面这些物料档案里还没有，保存时自动加入：\n" +
                (unknown.Count > 0 ? "大板：" + string.Join("、", unknown) + "\n" : "") +
                (unknownAux.Count > 0 ? "辅料：" + string.Join("、", unknownAux) + "（单位“个”）\n" : "") +
                "\n继续保存吗？";
            // Cancel stops the whole save and writes nothing.
            if (MessageBox.Show(this, msg, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // “大板/辅料”对应 StockItem.Kind
            var added = unknown.Select(n => new StockItem { Kind = "大板", Name = n })
                .Concat(unknownAux.Select(n => new StockItem { Kind = "辅料", Name = n, Unit = "个" })).ToList();
            // The full catalogue is saved with the new items. Adding them to _items lets the
            // lookups below resolve every name, which the null-forgiving operators there rely on.
            App.Repository.SaveStockItems([.. _items, .. added]);
            _items.AddRange(added);
        }

        var order = OrderBox.SelectedItem as StockUi.OrderChoice;
        // Blank text fields become null, and a cleared date falls back to today.
        var stockIn = new StockIn
        {
            Date = DateOnly.FromDateTime(DateBox.SelectedDate ?? DateTime.Today),
            Supplier = string.IsNullOrWhiteSpace(SupplierBox.Text) ? null : SupplierBox.Text.Trim(),
            OrderId = string.IsNullOrEmpty(order?.Id) ? null : order.Id,
            Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim(),
        };
        // One entry can expand into several slabs, each tied to the catalogue Id of its material.
        var slabList = slabs.SelectMany(s => s.ToSlabs(FindItem(s.Material, true)!.Id)).ToList();
        // Qty was checked to be greater than 0 above, so Value is present; a missing unit cost is
        // stored as 0.
        var moveList = aux.Select(a => new StockMove { ItemId = FindItem(a.Item, false)!.Id, Qty = a.Qty!.Value, UnitCost = a.UnitCost ?? 0, Note = a.Note }).ToList();
        App.Repository.InsertStockIn(stockIn, slabList, moveList);
        // Closes the dialog and tells the caller that a receipt was saved.
        DialogResult = true;
    }

    /// <summary>
    /// Returns the first item of the requested kind whose display name or name equals the trimmed
    /// name.
    /// </summary>
    private StockItem? FindItem(string name, bool slab)
        => _items.FirstOrDefault(i => i.IsSlab == slab && (i.DisplayName == name.Trim() || i.Name == name.Trim()));
}
