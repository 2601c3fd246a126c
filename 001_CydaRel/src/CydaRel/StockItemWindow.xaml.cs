/*
 * Edits the stock item list in a grid. Non-deleted items are loaded into an observable collection
 * that the buttons add to, remove from and reorder in place. On save, nameless rows are dropped,
 * duplicate kind and display-name pairs are rejected, and the rest go to the repository in grid
 * order.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

/// <summary>物料清单：大板 + 辅料，仓库自己增删、编辑和排序。</summary>
public partial class StockItemWindow : Window
{
    private readonly ObservableCollection<StockItem> _items;

    public StockItemWindow()
    {
        InitializeComponent();
        // Kind cells offer only these two strings, the same values the two add buttons set.
        KindColumn.ItemsSource = new[] { "大板", "辅料" };

        _items = new ObservableCollection<StockItem>(
            App.Repository.GetStockItems().Where(i => !i.IsDeleted));
        Grid.ItemsSource = _items;
    }

    private void Add(StockItem item)
    {
        // Any open cell edit is committed first, so the typed value reaches its item before the
        // collection changes; the other buttons do the same.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        _items.Add(item);
        Grid.SelectedItem = item;
        Grid.ScrollIntoView(item);
        // Index 1 is the name column, so a new row opens with its name cell in edit mode;
        // reordering the columns would change this.
        Grid.CurrentCell = new DataGridCellInfo(item, Grid.Columns[1]);   // 名称
        Grid.BeginEdit();
    }

    private void AddSlab_Click(object sender, RoutedEventArgs e)
        => Add(new StockItem { Kind = "大板", Unit = "㎡" });

    private void AddAux_Click(object sender, RoutedEventArgs e)
        => Add(new StockItem { Kind = "辅料", Unit = "个" });

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // The selection is copied first, since removing rows changes SelectedItems while it is
        // being walked.
        foreach (var item in Grid.SelectedItems.OfType<StockItem>().ToList())
            _items.Remove(item);
    }

    private void Move(int delta)
    {
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        if (Grid.SelectedItem is not StockItem item) return;
        var index = _items.IndexOf(item);
        var target = index + delta;
        // Moves past either end are ignored: Up on the first row gives target -1, and nothing
        // happens.
        if (target < 0 || target >= _items.Count) return;
        _items.Move(index, target);
        Grid.SelectedItem = item;
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Rows with an empty or whitespace name, such as an added row never filled in, are left
        // out of the save without a warning.
        var rows = _items.Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList();

        // 同类里名称+规格要能区分开，否则选不出来
        var dup = rows.GroupBy(i => (i.Kind, i.DisplayName)).FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
        {
            MessageBox.Show(this, $"“{dup.Key.DisplayName}”重复了，名称或规格要能区分开。", Title);
            return;
        }

        App.Repository.SaveStockItems(rows);
        DialogResult = true;
    }
}
