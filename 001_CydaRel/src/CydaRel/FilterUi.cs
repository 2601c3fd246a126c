/*
 * Builds the filter controls of list screens and reads them back. AddCombo and AddCheck add
 * controls to a panel and hook the caller's handler. Chosen turns a drop-down into a filter value,
 * where null means no limit, and Clear resets the controls. AddCheckColumn puts a column in front
 * of a DataGrid whose ticks mirror row selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CydaRel.Core;

namespace CydaRel;

/// <summary>列表界面上“选一个就按这个筛”的几个下拉框、肉眼勾选的按钮，以及表格顶上的“打勾列”。</summary>
internal static class FilterUi
{
    public const string All = "全部";   // 下拉框里“不限制”那一项

    /// <summary>在 <paramref name="panel"/> 里加一个“标签 + 下拉框”；首项是“全部”（什么都不选=不限制），其余追加在后面。</summary>
    public static ComboBox AddCombo(Panel panel, string label, IEnumerable<string> values, string? keep, RoutedEventHandler changed)
    {
        var items = new List<string> { All };
        items.AddRange(values);

        // A kept value is restored only if it is still among the items, otherwise All; the
        // selection is set before SelectionChanged is hooked, so building the box does not call
        // changed.
        var box = new ComboBox { MinWidth = 90, Margin = new Thickness(0, 0, 12, 4), ItemsSource = items, SelectedItem = keep is not null && items.Contains(keep) ? keep : All };
        box.SelectionChanged += (sender, e) => changed(sender, e);

        panel.Children.Add(new Label { Content = label });
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// 在 <paramref name="panel"/> 里加一个肉眼可见的“打勾按钮”：勾上或取消都会触发 <paramref name="changed"/>。
    /// <paramref name="bold"/> = 加粗显示；其余正常字重。
    /// </summary>
    public static CheckBox AddCheck(Panel panel, string text, bool isChecked, RoutedEventHandler changed, bool bold = false)
    {
        var box = new CheckBox
        {
            Content = text, IsChecked = isChecked, Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
        // Both events go to the same handler, so ticking and unticking each trigger it.
        box.Checked += changed;
        box.Unchecked += changed;
        panel.Children.Add(box);
        return box;
    }

    /// <summary>下拉框现在选了哪一项；“全部”或没选当“不限制”返回 null。</summary>
    public static string? Chosen(ComboBox box) => box?.SelectedItem is string s && s != All ? s : null;

    /// <summary>把一排下拉框清回“全部”、把肉眼勾选全取消。</summary>
    public static void Clear(IEnumerable<ComboBox> combos, IEnumerable<CheckBox> checks)
    {
        // OfType skips null entries; each combo not already on All raises SelectionChanged and so
        // runs its handler.
        foreach (var combo in combos.OfType<ComboBox>()) combo.SelectedItem = All;
        foreach (var box in checks) box.IsChecked = false;
    }

    /// <summary>把鼠标按下位置那一行带上选中——例如按住右键拉出来的菜单先搞清楚是哪一行，少一步再点左键。</summary>
    public static void SelectRowUnderMouse(DataGrid grid, MouseButtonEventArgs e)
    {
        // A row that is already selected is left alone, so a multi-row selection survives a right
        // click on one of its rows.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(grid, source) is DataGridRow row && !row.IsSelected)
        {
            grid.SelectedItem = row.Item;
            row.Focus();
        }
    }

    /// <summary>
    /// 列表开头（第 0 列）那个“打勾列”：
    /// 顶上那个勾是“全选 / 全取消这一页”；列里每个勾就是那一行选中状态（<see cref="DataGridRow.IsSelected"/>），
    /// 两边同步。
    /// </summary>
    public static void AddCheckColumn(DataGrid grid)
    {
        var header = new CheckBox { ToolTip = "全选 / 全不选（当前页）", HorizontalAlignment = HorizontalAlignment.Center };
        header.Click += (_, _) =>
        {
            // Click is raised only by user clicks, not when the SelectionChanged handler below
            // sets IsChecked.
            if (header.IsChecked == true) grid.SelectAll(); else grid.UnselectAll();
        };

        // 一行里那个勾跟 IsSelected 绑在一起（不抢焦点）
        var factory = new FrameworkElementFactory(typeof(CheckBox));
        factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.SetValue(UIElement.FocusableProperty, false);
        // TwoWay to the nearest DataGridRow, so ticking selects the row and selecting the row
        // ticks the box.
        factory.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1),
            Mode = BindingMode.TwoWay
        });

        grid.Columns.Insert(0, new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = new DataTemplate { VisualTree = factory },
            Width = new DataGridLength(34), CanUserResize = false, CanUserSort = false, CanUserReorder = false
        });

        // The header is ticked only when every item is selected and an empty grid stays unticked;
        // e.g. 9 of 10 selected leaves it clear.
        grid.SelectionChanged += (_, _) => header.IsChecked =
            grid.Items.Count > 0 && grid.SelectedItems.Count == grid.Items.Count;
    }
}
