/*
 * Edits one slab in a modal dialog. The constructor copies the slab into the form, and edits to
 * length, height or unit price refresh the area and cost preview. Save writes the form back onto
 * the same Slab object and passes it to the repository. A true DialogResult means the save
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;
using MessageBox = System.Windows.MessageBox;

namespace CydaRel;

/// <summary>修改一片大板的信息。</summary>
public partial class SlabEditWindow : Window
{
    /// <summary>
    /// Label of the placeholder reservation choice, whose Id is empty; Save turns that empty Id
    /// back into null.
    /// </summary>
    private const string NoOrder = "（不预留）";
    private readonly Slab _slab;

    public SlabEditWindow(Slab slab, IReadOnlyList<StockItem> items)
    {
        InitializeComponent();
        _slab = slab;
        Title = (slab.IsRemnant ? "余料 " : "大板 ") + slab.SlabNo;

        var orders = StockUi.OrderChoices();
        StatusText.Text = slab.Status
            + (slab.UsedAt is DateOnly d ? $"（{d:yyyy-MM-dd}）" : "")
            + (slab.UsedOrderId is string used
                   && orders.FirstOrDefault(o => o.Id == used) is { } u
                   ? $"，用于 {u.Text}"
                   : "")
            + (slab.IsRemnant ? "；这是余料" : "");

        NoBox.Text = slab.SlabNo;
        // Deleted materials are left out unless this slab already uses one, so its current
        // material can still be shown and kept.
        var slabItems = items.Where(i => i.IsSlab && (!i.IsDeleted || i.Id == slab.ItemId)).ToList();
        ItemBox.ItemsSource = slabItems;
        ItemBox.SelectedItem = slabItems.FirstOrDefault(i => i.Id == slab.ItemId);
        BlockBox.Text = slab.BlockNo ?? "";
        LengthBox.Text = StockUi.Num(slab.Length);
        HeightBox.Text = StockUi.Num(slab.Height);
        ThickBox.Text = StockUi.Num(slab.Thickness);
        UnitBox.Text = StockUi.Num(slab.UnitCost, "0.####");

        ReservedBox.ItemsSource = new[] { new StockUi.OrderChoice("", NoOrder) }.Concat(orders).ToList();
        // A null reservation is matched as the empty Id, so it selects the placeholder.
        ReservedBox.SelectedItem = (ReservedBox.ItemsSource as IEnumerable<StockUi.OrderChoice>)!
            .FirstOrDefault(c => c.Id == (slab.ReservedOrderId ?? ""));

        // The reservation can only be changed while the status is 在库.
        ReservedBox.IsEnabled = slab.Status == "在库";
        LocationBox.Text = slab.Location ?? "";
        NoteBox.Text = slab.Note ?? "";
        Size_Changed();
    }

    /// <summary>
    /// Returns null when length or height does not parse, and the stored cost when only the unit
    /// price is missing. Otherwise it returns area times unit price, rounded to 2 decimals away
    /// from zero: 0.5 ㎡ × 123.45 = 61.725 → 61.73.
    /// </summary>
    private decimal? Cost()
    {
        if (TablePaste.Number(LengthBox.Text) is not { } l
            || TablePaste.Number(HeightBox.Text) is not { } h)
            return null;
        if (TablePaste.Number(UnitBox.Text) is not { } unit)
            return _slab.Cost;
        return decimal.Round(Slab.AreaOf(l, h) * unit, 2, MidpointRounding.AwayFromZero);
    }

    private void Size_Changed(object? sender = null, TextChangedEventArgs? e = null)
    {
        // CostText can still be null if a text change fires during InitializeComponent, before
        // every named element is connected.
        if (CostText == null) return;
        CostText.Text = TablePaste.Number(LengthBox.Text) is { } l && TablePaste.Number(HeightBox.Text) is { } h
            ? $"面积 {Slab.AreaOf(l, h):0.###} ㎡，成本 {StockUi.Money(Cost() ?? 0)} 元"
            : "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(this)) return;
        if (string.IsNullOrWhiteSpace(NoBox.Text)
            || ItemBox.SelectedItem is not StockItem item)
        {
            MessageBox.Show(this, "编号和材料要填。", Title); return;
        }
        // The pattern "is not > 0" rejects unparseable text (null) as well as zero and negative
        // values.
        if (TablePaste.Number(LengthBox.Text) is not > 0
            || TablePaste.Number(HeightBox.Text) is not > 0)
        {
            MessageBox.Show(this, "长、高要填大于 0 的数字（mm）。", Title); return;
        }

        _slab.SlabNo = NoBox.Text.Trim();
        _slab.ItemId = item.Id;
        _slab.BlockNo = string.IsNullOrWhiteSpace(BlockBox.Text) ? null : BlockBox.Text.Trim();
        // Not null here, because the check above already rejected unparseable length and height.
        _slab.Length = TablePaste.Number(LengthBox.Text)!.Value;
        _slab.Height = TablePaste.Number(HeightBox.Text)!.Value;
        _slab.Thickness = TablePaste.Number(ThickBox.Text);
        _slab.UnitCost = TablePaste.Number(UnitBox.Text);
        // Through Cost(), a blank unit price leaves the stored cost unchanged.
        _slab.Cost = Cost() ?? _slab.Cost;
        _slab.ReservedOrderId = ((StockUi.OrderChoice?)ReservedBox.SelectedItem)?.Id is { Length: > 0 } r
            ? r : null;
        _slab.Location = string.IsNullOrWhiteSpace(LocationBox.Text) ? null : LocationBox.Text.Trim();
        _slab.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

        // The slab object has already been changed at this point; if the repository refuses, the
        // message is shown and the dialog stays open.
        try
        {
            App.Repository.UpdateSlab(_slab);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, Title);
            return;
        }
        DialogResult = true;
    }
}
