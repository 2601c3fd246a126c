/*
 * Loads every customer with its project count, then filters that list in memory on each search
 * change. Add and edit open CustomerEditWindow and reload afterwards, reselecting the affected
 * customer by Id. Delete refuses while projects remain, both from the cached count and from the
 * repository's answer. In pick mode the chosen customer comes back through Picked with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CydaRel.Core;

namespace CydaRel;

// Customer records with their project counts. Doubles as a customer picker
// (pickMode): the same filtered list, with a pick button.
public partial class CustomerWindow : Window
{
    private readonly bool _pickMode;

    public CustomerWindow(bool pickMode = false)
    {
        InitializeComponent();
        _pickMode = pickMode;
        PickButton.Visibility = pickMode ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => { Reload(); SearchBox.Focus(); };
    }

    /// <summary>The customer chosen in pick mode; null when cancelled.</summary>
    public Customer? Picked { get; private set; }

    /// <summary>
    /// The unfiltered list; ApplyFilter works from it without going back to the repository.
    /// </summary>
    private List<CustomerListItem> _all = new();

    private CustomerListItem? Selected => Grid.SelectedItem as CustomerListItem;

    private void Reload(string? selectId = null)
    {
        // Without an explicit id, the current selection survives the reload.
        selectId ??= Selected?.Customer.Id;
        _all = App.Repository.GetCustomers().ToList();
        ApplyFilter(selectId);
    }

    private void ApplyFilter(string? selectId = null)
    {
        // Splits on both ordinary and full-width spaces, so mixed-width input still yields
        // separate words.
        var words = SearchBox.Text.ToLowerInvariant().Split(
            [' ', '　'], StringSplitOptions.RemoveEmptyEntries);
        var shown = _all.Where(i =>
        {
            var c = i.Customer;
            // A row matches only when every word is a substring of this combined key, so "wang
            // 138" needs both words. The phone number is used raw, not passed through
            // ProjectSearch.Key.
            var key = string.Join("|", ProjectSearch.Key(c.Name), c.Phone ?? "",
                ProjectSearch.Key(c.Address), ProjectSearch.Key(c.Note));
            return words.All(w => key.Contains(w, StringComparison.Ordinal));
        }).ToList();

        Grid.ItemsSource = shown;
        // The selection is restored only if that customer is still visible under the current
        // filter.
        if (shown.FirstOrDefault(r => r.Customer.Id == selectId) is { } keep)
        {
            Grid.SelectedItem = keep;
            Grid.ScrollIntoView(keep);
        }
        StatusText.Text = $"共 {_all.Count} 个客户，当前显示 {shown.Count} 个";
    }

    // Re-filters on every change, keeping the selected customer while it still matches; a client
    // list is small enough not to debounce.
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter(Selected?.Customer.Id);

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerEditWindow(new Customer()) { Owner = this };
        // Reselects by the Id the customer holds after saving.
        if (window.ShowDialog() == true) Reload(window.Customer.Id);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } item) return;
        // Editing a clone leaves the row's own object untouched if the dialog is cancelled.
        var window = new CustomerEditWindow(item.Customer.Clone()) { Owner = this };
        if (window.ShowDialog() == true) Reload(item.Customer.Id);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } item) return;
        // ProjectCount comes from the last load. The repository's return value below still catches
        // projects added since then.
        if (item.ProjectCount > 0)
        {
            MessageBox.Show(this, $"“{item.Customer.Name}”还有 {item.ProjectCount} 个项目，不能删除。", Title);
            return;
        }
        if (MessageBox.Show(this, $"删除客户“{item.Customer.Name}”？", Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes
            && !App.Repository.DeleteCustomer(item.Customer.Id))
            MessageBox.Show(this, "这个客户还有项目，不能删除。", Title);
        // Runs whether or not anything was deleted, which also refreshes stale counts.
        Reload();
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // Double-clicks on headers or empty grid space don't open or pick anything.
        if (ItemsControl.ContainerFromElement(Grid, source) is not DataGridRow) return;
        if (_pickMode) Pick_Click(sender, e); else Edit_Click(sender, e);
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } item) return;
        // Returns the list's own object, not a copy.
        Picked = item.Customer;
        DialogResult = true;
    }
}
