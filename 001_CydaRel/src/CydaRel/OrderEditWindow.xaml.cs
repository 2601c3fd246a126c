/*
 * Adds or edits one order with its lines. ForEdit loads the order through GetOrder and ForNew starts
 * a blank one under a project; both show the dialog and report whether it was saved. The form holds
 * the order's date, material, parts, tracking columns, draft and shipped flags and note, and a grid
 * of LineItem rows. A changed item name asks PriceHint for a unit price. Lines can be pasted from
 * Excel, and the drawing tool's clipboard data is merged into the lines with its piece table kept as
 * an archive. Pasted piece lists and deleted archives are held until Save, which writes nothing
 * unless App.RequireWrite allows it, and stores the order before its archives.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

/// <summary>
/// 编辑一张订单：下单日期、材料、部位、跟踪列、未正式/已出货、备注，以及明细行和尺寸清单存档。
/// 订单编号由库里给，这里不填。
/// </summary>
public partial class OrderEditWindow : Window
{
    readonly ProjectOrder _order;
    readonly bool _isNew;
    readonly ObservableCollection<LineItem> _lines = new();
    readonly List<CheckBox> _partBoxes = new();
    readonly List<(OrderColumnDef Column, Control Box)> _columnBoxes = new();   // 跟踪列 -> 输入控件
    readonly ObservableCollection<PieceArchive> _archives = new();
    readonly List<PieceArchive> _newArchives = new();       // 保存时才写库
    readonly List<string> _deletedArchives = new();
    readonly string? _customerId;
    IReadOnlyList<PriceRecord>? _history;
    IReadOnlyList<PriceItem>? _priceItems;

    /// <summary>编辑已有订单；保存了返回 true。</summary>
    public static bool ForEdit(Window owner, string orderId)
    {
        if (App.Repository.GetOrder(orderId) is not { } found)
        {
            MessageBox.Show(owner, "找不到这张订单，可能已被删除。", "订单");
            return false;
        }
        return new OrderEditWindow(found.Order, found.Lines, false) { Owner = owner }.ShowDialog() == true;
    }

    /// <summary>给项目新建一张订单；保存了返回 true，并带回新订单的 Id。</summary>
    public static bool ForNew(Window owner, string projectId, out string orderId)
    {
        var order = new ProjectOrder { ProjectId = projectId, OrderDate = DateOnly.FromDateTime(DateTime.Today) };
        orderId = order.Id;
        return new OrderEditWindow(order, [], true) { Owner = owner }.ShowDialog() == true;
    }

    OrderEditWindow(ProjectOrder order, IReadOnlyList<OrderLine> lines, bool isNew)
    {
        InitializeComponent();
        _order = order;
        _isNew = isNew;
        Title = isNew ? "新建订单" : $"订单 {order.OrderNo ?? "未正式"} {order.SubNoText}";
        // The customer picks which past prices count as "same customer" in the price hint.
        _customerId = App.Repository.GetProject(order.ProjectId).CustomerId;

        DateBox.SelectedDate = order.OrderDate?.ToDateTime(TimeOnly.MinValue);
        MaterialBox.Text = order.Material ?? "";
        NoteBox.Text = order.Note ?? "";
        DraftBox.IsChecked = order.IsDraft;
        FinishedBox.IsChecked = order.Finished;
        FinishedDateBox.SelectedDate = order.FinishedAt?.ToDateTime(TimeOnly.MinValue);
        BuildParts();
        BuildColumns();

        // Hooked before the rows are added, so loaded, pasted, merged and grid-added rows all get
        // the price hint when their name is changed later.
        _lines.CollectionChanged += (_, e) =>
        {
            foreach (var line in e.NewItems?.OfType<LineItem>() ?? [])
                line.NameChanged += Line_NameChanged;
        };
        foreach (var line in lines) _lines.Add(LineItem.From(line));
        LinesGrid.ItemsSource = _lines;

        // A new order has no stored archives yet.
        if (!isNew)
            foreach (var archive in App.Repository.GetPieceArchives(order.Id)) _archives.Add(archive);
        ArchiveList.ItemsSource = _archives;
    }

    /// <summary>部位：设置里的部位 + 这张单已有的部位，各一个勾选。</summary>
    void BuildParts()
    {
        foreach (var part in App.Parts.Concat(_order.PartList).Distinct())
        {
            var box = new CheckBox { Content = part, IsChecked = _order.PartList.Contains(part), Margin = new Thickness(0, 0, 12, 0) };
            _partBoxes.Add(box);
            PartsPanel.Children.Add(box);
        }
    }

    /// <summary>跟踪列按类型给控件：勾选、日期、下拉，其余按文本。</summary>
    void BuildColumns()
    {
        foreach (var column in App.OrderColumns)
        {
            var value = _order.ExtraValue(column.Name);
            Control box = column.Type switch
            {
                OrderColumnType.Check => new CheckBox { Content = column.Name, IsChecked = value.Length > 0, VerticalAlignment = VerticalAlignment.Center },
                OrderColumnType.Date => new DatePicker { Width = 120, SelectedDate = DateTime.TryParse(value, out var d) ? d : null },
                // The current value is offered even when it is no longer among the options.
                OrderColumnType.Choice => new ComboBox { Width = 100, IsEditable = true, ItemsSource = column.Options.Append(value).Distinct().ToList(), Text = value },
                _ => new TextBox { Width = 120, Text = value, VerticalAlignment = VerticalAlignment.Center },
            };
            _columnBoxes.Add((column, box));
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 12, 2) };
            // A check box carries its own name; the other kinds get a label in front.
            if (box is not CheckBox) cell.Children.Add(new TextBlock { Text = column.Name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            cell.Children.Add(box);
            ColumnsPanel.Children.Add(cell);
        }
    }

    // ---------- 明细 ----------

    /// <summary>改了名称就按同客户最近价、价格表、最近一条历史价给出参考单价。</summary>
    void Line_NameChanged(object? sender, EventArgs e)
    {
        if (sender is not LineItem line || line.ItemName.Length == 0) return;
        _history ??= App.Repository.GetPriceHistory();
        _priceItems ??= App.Repository.GetPriceItems();
        if (PriceHint.Find(_history, _priceItems, line.ItemName, _customerId) is not { } hint)
        {
            HintText.Text = "";
            return;
        }
        // A hint without a price leaves the typed price alone; a unit is only filled when empty.
        if (hint.Price is { } price) line.UnitPrice = price;
        line.Unit ??= hint.Unit;
        if (hint.Kind is { } kind && OrderLine.Kinds.Contains(kind)) line.Kind = kind;
        HintText.Text = $"{line.ItemName} 参考单价 {hint.Price:0.##}（" + hint.Source switch
        {
            PriceHint.Source.SameCustomer => "同客户上次",
            PriceHint.Source.PriceTable => "价格表",
            _ => "最近一次",
        } + "）";
    }

    /// <summary>从 Excel / WPS 复制的明细，加到清单末尾。</summary>
    void PasteLines_Click(object sender, RoutedEventArgs e)
    {
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _priceItems ??= App.Repository.GetPriceItems();
        // Without recognised headers the block is aligned from the current column (the grid's
        // columns follow TablePaste.LineFields); with no current column it starts at the name.
        var start = LinesGrid.CurrentColumn is { DisplayIndex: var i } && i < TablePaste.LineFields.Length ? i : 1;
        var pasted = TablePaste.ToLines(Clipboard.GetText(), start, name => _priceItems.FirstOrDefault(p => p.Name == name)?.Kind);
        if (pasted.Count == 0)
        {
            MessageBox.Show(this, "剪贴板里没有认得出的明细（至少要有名称列）。", Title);
            return;
        }
        foreach (var line in pasted) _lines.Add(LineItem.From(line));
        HintText.Text = $"粘贴了 {pasted.Count} 行";
    }

    /// <summary>QDD「复制到剪贴板」：明细合入清单，整页表留作尺寸清单存档。</summary>
    void ImportQdd_Click(object sender, RoutedEventArgs e)
    {
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Another program may hand the format over as a byte stream rather than a string.
        var text = Clipboard.GetData(QddImport.ClipboardFormat) switch
        {
            string s => s,
            MemoryStream m => Encoding.UTF8.GetString(m.ToArray()).TrimEnd('\0'),
            _ => "",
        };
        if (QddImport.Parse(text) is not { } qdd)
        {
            MessageBox.Show(this, "剪贴板里没有 QDD 的数据，请先在 QDD 里点“复制到剪贴板”。", Title);
            return;
        }
        var result = QddLineMerge.Merge(_lines, qdd.ToOrderLines(), _lines.Count);
        HintText.Text = $"QDD：新增 {result.Added.Count} 行，更新 {result.Updated} 行，删除 {result.Removed} 行";
        if (qdd.Rows.Count > 0) AddArchive(qdd.ToArchive(_order.Id));
    }

    /// <summary>勾选的行（没选就是全部）取消手改金额，按数量×单价重算。</summary>
    void ResetAmount_Click(object sender, RoutedEventArgs e)
    {
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var selected = LinesGrid.SelectedItems.OfType<LineItem>().ToList();
        foreach (var line in selected.Count > 0 ? selected : _lines.ToList()) line.ResetAmount();
    }

    // ---------- 尺寸清单存档 ----------

    void PastePieces_Click(object sender, RoutedEventArgs e)
    {
        if (PieceListPaste.ToArchive(Clipboard.GetText(), _order.Id) is not { } archive)
        {
            MessageBox.Show(this, "剪贴板里没有尺寸清单（从 Excel 复制表格后再粘贴）。", Title);
            return;
        }
        AddArchive(archive);
    }

    void AddArchive(PieceArchive archive)
    {
        _newArchives.Add(archive);
        _archives.Insert(0, archive);      // 新的排在最前，和库里按时间倒序一致
    }

    void DeleteArchive_Click(object sender, RoutedEventArgs e)
    {
        if (ArchiveList.SelectedItem is not PieceArchive archive) return;
        // An archive added in this session was never stored, so it is just dropped.
        if (!_newArchives.Remove(archive)) _deletedArchives.Add(archive.Id);
        _archives.Remove(archive);
    }

    // ---------- 保存 ----------

    void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(this)) return;
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);

        _order.OrderDate = DateBox.SelectedDate is DateTime d ? DateOnly.FromDateTime(d) : null;
        _order.Material = string.IsNullOrWhiteSpace(MaterialBox.Text) ? null : MaterialBox.Text.Trim();
        _order.Parts = TagText.JoinParts(_partBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content!));
        _order.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        _order.IsDraft = DraftBox.IsChecked == true;
        _order.Finished = FinishedBox.IsChecked == true;
        // A shipped order without a date is dated today; an unshipped one keeps no date.
        _order.FinishedAt = _order.Finished
            ? DateOnly.FromDateTime(FinishedDateBox.SelectedDate ?? DateTime.Today) : null;
        foreach (var (column, box) in _columnBoxes)
        {
            var old = _order.ExtraValue(column.Name);
            var value = box switch
            {
                // A check that was already set keeps its stored text.
                CheckBox c => c.IsChecked == true ? (old.Length > 0 ? old : "✓") : "",
                DatePicker p => p.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                ComboBox c => c.Text.Trim(),
                TextBox t => t.Text.Trim(),
                _ => old,
            };
            // Empty values are removed, so an unticked step reads as pending.
            if (value.Length > 0) _order.Extra[column.Name] = value;
            else _order.Extra.Remove(column.Name);
        }
        // Rows left without a name (for example a half-filled new row) are not saved.
        var lines = _lines.Where(l => l.ItemName.Length > 0).Select(l => l.ToLine()).ToList();

        // A conflict with someone else's edit, or a number already in use, is shown and the
        // dialog stays open.
        try
        {
            if (_isNew) App.Repository.InsertOrder(_order, lines);
            else App.Repository.UpdateOrder(_order, lines);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Archives are written only after the order exists.
        foreach (var archive in _newArchives) App.Repository.SavePieceArchive(archive);
        foreach (var id in _deletedArchives) App.Repository.DeletePieceArchive(id);
        DialogResult = true;
    }
}
