/*
 * Lists stock items with their book balances, and on save turns each counted difference into an
 * adjustment movement collected in Moves before closing with a true result; _rows pairs grid rows
 * with items so edits map back to item ids.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

/// <summary>盘点：填实盘数量，差额记成「盘点」流水。</summary>
public partial class StocktakeWindow : Window
{
    private readonly List<(StockItem Item, AuxEntry Row)> _rows;
    public List<StockMove> Moves { get; } = new();

    public StocktakeWindow()
    {
        InitializeComponent();
        DateBox.SelectedDate = DateTime.Today;

        var balances = StockLedger.Balances(App.Repository.GetStockMoves());
        // Slab and deleted items are left out.
        _rows = App.Repository.GetStockItems().Where(i => !i.IsSlab && !i.IsDeleted)
.Select(i => (Item: i, Row: new AuxEntry { Item = $"{i.DisplayName}（{i.Unit}）", BookQty = balances.GetValueOrDefault(i.Id).Qty }))
            .ToList();
        Grid.ItemsSource = _rows.Select(r => r.Row).ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell still being edited so its typed quantity is read.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        var date = DateOnly.FromDateTime(DateBox.SelectedDate ?? DateTime.Today);
        foreach (var (item, row) in _rows)
        {
            // Blank, negative or unchanged counts are skipped.
            if (row.Qty is not { } actual || actual < 0 || actual == row.BookQty)
            { continue; }
            // Qty is the signed difference: book 10, counted 7 gives -3.
            Moves.Add(new StockMove
            {
                ItemId = item.Id, Kind = "盘点",
                Qty = actual - row.BookQty, Date = date,
                Note = string.IsNullOrWhiteSpace(row.Note) ? $"账面 {row.BookQty:0.###}，实盘 {actual:0.###}" : row.Note,
            });
        }
        if (Moves.Count == 0)
        { MessageBox.Show(this, "没有差异（或没有填实盘数量），不用记盘点。", Title); return; }
        DialogResult = true;
    }
}
