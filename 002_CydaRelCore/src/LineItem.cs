/*
 * Wraps an OrderLine as a bindable row. Every setter goes through Set, which writes the field and
 * raises PropertyChanged only when the value really changes. Changing Qty or UnitPrice calls
 * Recalc, which overwrites Amount with OrderLine.Calc unless the amount is marked manual. Writing
 * Amount by hand marks it manual whenever it differs from Calc's result, and ResetAmount removes
 * that mark. From copies straight into the backing fields, so loading raises no events and keeps
 * the stored manual flag. ToLine copies the values back and trims Note.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CydaRel.Core;

/// <summary>
/// 可绑定的订单明细行。数量或单价变化时按 OrderLine.Calc 重算金额；
/// 金额被手工改动后不再自动重算，直到 ResetAmount。
/// </summary>
public sealed class LineItem : INotifyPropertyChanged
{
    bool _amountManual;
    public string Id { get; init; } = Customer.NewId();
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? NameChanged;

    string _kind = "材料";
    /// <summary>
    /// A null Kind is stored as "其他", not left null.
    /// </summary>
    public string Kind { get => _kind; set => Set(ref _kind, value ?? "其他"); }

    string _itemName = "";
    public string ItemName
    {
        get => _itemName;
        // NameChanged fires only when the trimmed name actually differs from the old one.
        set { if (Set(ref _itemName, (value ?? "").Trim())) NameChanged?.Invoke(this, EventArgs.Empty); }
    }

    decimal? _qty;
    public decimal? Qty { get => _qty; set { if (Set(ref _qty, value)) Recalc(); } }

    string? _unit;
    public string? Unit { get => _unit; set => Set(ref _unit, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }

    decimal? _unitPrice;
    public decimal? UnitPrice { get => _unitPrice; set { if (Set(ref _unitPrice, value)) Recalc(); } }

    decimal _amount;
    public decimal Amount
    {
        get => _amount;
        set
        {
            var v = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            // Setting an amount equal to Calc's result clears the manual flag, so recalculation
            // turns back on.
            if (Set(ref _amount, v)) AmountManual = v != OrderLine.Calc(Qty, UnitPrice);
        }
    }

    public bool AmountManual { get => _amountManual; private set => Set(ref _amountManual, value); }

    string? _note;
    public string? Note { get => _note; set => Set(ref _note, value); }

    /// <summary>
    /// The flag has to be cleared first, because Recalc returns early while the amount is manual.
    /// </summary>
    public void ResetAmount() { AmountManual = false; Recalc(); }

    void Recalc()
    {
        if (AmountManual) return;
        // This writes the backing field directly so that the Amount setter does not run and
        // recompute the manual flag.
        _amount = OrderLine.Calc(Qty, UnitPrice);
        OnChanged(nameof(Amount));
    }

    /// <summary>
    /// The object initializer assigns private fields, so no change notifications or recalculations
    /// run during the copy.
    /// </summary>
    public static LineItem From(OrderLine line) => new()
    {
        Id = line.Id, _kind = line.Kind, _itemName = line.ItemName, _qty = line.Qty, _unit = line.Unit,
        _unitPrice = line.UnitPrice, _amount = line.Amount, _amountManual = line.AmountManual, _note = line.Note
    };

    public OrderLine ToLine() => new()
    {
        Id = Id, Kind = Kind, ItemName = ItemName, Qty = Qty, Unit = Unit,
        UnitPrice = UnitPrice, Amount = Amount, AmountManual = AmountManual,
        Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()
    };

    /// <summary>
    /// Returns true only on a real change; callers use this to decide whether to recalculate or
    /// raise NameChanged.
    /// </summary>
    bool Set<T>(ref T field, T value,
        [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        return true;
    }
    void OnChanged(string? name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
