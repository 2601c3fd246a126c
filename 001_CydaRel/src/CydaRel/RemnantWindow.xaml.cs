/*
 * Collects the offcuts cut from one used slab. Each grid row is a SlabEntry with a length, a
 * height and a count, and edits refresh the total area beside the parent's area. OK checks that
 * every filled row has both sides above 0, then expands the rows into unsaved Slab objects in
 * Remnants; the caller passes them to AddRemnants, which fills in the parent's item, block,
 * thickness, cost and numbers.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

/// <summary>余料入库：登记从一片已出库的大板上切剩的料。</summary>
public partial class RemnantWindow : Window
{
    private readonly Slab _parent;
    /// <summary>
    /// Starts with one blank row so there is a line to fill in straight away.
    /// </summary>
    private readonly ObservableCollection<SlabEntry> _rows = [new SlabEntry()];

    /// <summary>确定后的余料（还没保存）。</summary>
    public List<Slab> Remnants { get; } = [];

    public RemnantWindow(Slab parent)
    {
        InitializeComponent();
        _parent = parent;
        ParentText.Text = $"来源大板 {parent.SlabNo}：{StockUi.Num(parent.Length)} × {StockUi.Num(parent.Height)}，{parent.Area:0.###} ㎡";
        foreach (var row in _rows) row.PropertyChanged += (_, _) => UpdateArea();
        _rows.CollectionChanged += (_, e) =>
        {
            foreach (SlabEntry s in e.NewItems ?? Array.Empty<SlabEntry>()) s.PropertyChanged += (_, _) => UpdateArea();
            UpdateArea();
        };
        Grid.ItemsSource = _rows;
        UpdateArea();
    }

    private void UpdateArea()
        => AreaText.Text = $"余料合计 {_rows.Where(r => !r.IsBlank).Sum(r => r.TotalArea):0.###} ㎡（要小于来源大板的 {_parent.Area:0.###} ㎡）";

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        var rows = _rows.Where(r => !r.IsBlank).ToList();
        if (rows.Count == 0 || rows.Any(r => r.Length is not > 0 || r.Height is not > 0 || r.Count <= 0))
        {
            MessageBox.Show(this, "每行都要填长、高（大于 0）和片数。", Title);
            return;
        }
        Remnants.AddRange(rows.SelectMany(r => r.ToSlabs(_parent.ItemId)));
        DialogResult = true;
    }
}
