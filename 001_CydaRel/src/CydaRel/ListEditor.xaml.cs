/*
 * Keeps an observable list of names bound to the ListBox and edits it through the buttons,
 * checking the trimmed text box content before adding or renaming. Selecting an entry copies it
 * into the text box, which is how a rename starts from the current name. Each rename adds an
 * old/new pair to Renames. Load fills the list and defaults, and Reset swaps in the defaults.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CydaRel;

/// <summary>
/// 单列表编辑器：增 / 删 / 改名 / 排序。
/// </summary>
public partial class ListEditor : UserControl
{
    private readonly ObservableCollection<string> _items = new();
    private IReadOnlyList<string> _defaults = System.Array.Empty<string>();

    public IReadOnlyList<string> Items => _items;

    /// <summary>改名动作的记录（旧名, 新名）。</summary>
    public List<(string Old, string New)> Renames { get; } = new();

    public ListEditor()
    {
        InitializeComponent();
        List.ItemsSource = _items;
    }

    /// <summary>
    /// Until Load runs, _defaults is empty, so Reset would leave an empty list.
    /// </summary>
    public void Load(IEnumerable<string> items, IReadOnlyList<string> defaults, string hint)
    {
        _items.Clear();
        foreach (var s in items) _items.Add(s);
        _defaults = defaults;
        HintText.Text = hint;
    }

    // ---- 校验 ----

    private string Input => InputBox.Text.Trim();

    private bool CheckInput()
    {
        if (Input.Length == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "请先在输入框里填写名称。");
            return false;
        }
        if (Input.IndexOfAny(new[] { ',', '，', '[', ']' }) >= 0)
        {
            MessageBox.Show(Window.GetWindow(this), "名称里不能有逗号或方括号。");
            return false;
        }
        // The check is exact and case-sensitive, so renaming an entry to its own current name is
        // also rejected.
        if (_items.Contains(Input))
        {
            MessageBox.Show(Window.GetWindow(this), $"“{Input}”已经在列表里了。");
            return false;
        }
        return true;
    }

    // ---- 按钮 ----

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckInput()) return;
        _items.Add(Input);
        List.SelectedIndex = _items.Count - 1;
        // Clearing comes after the selection change, because that change copies the new name back
        // into the box.
        InputBox.Clear();
    }

    /// <summary>输入框里回车 = 添加。</summary>
    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Add_Click(sender, e);
            e.Handled = true;
        }
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (List.SelectedItem is string s) InputBox.Text = s;
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedIndex < 0) return;
        if (!CheckInput()) return;
        int i = List.SelectedIndex;
        // The pair is recorded before the item is overwritten, so renaming A to B and then B to C
        // records two pairs.
        Renames.Add((_items[i], Input));
        _items[i] = Input;
        List.SelectedIndex = i;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedIndex < 0) return;
        int i = List.SelectedIndex;
        _items.RemoveAt(i);
        // Keeps the same position or the new last entry: removing index 2 of three selects index
        // 1, and emptying the list gives -1, which means no selection.
        List.SelectedIndex = System.Math.Min(i, _items.Count - 1);
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int delta)
    {
        int i = List.SelectedIndex;
        int j = i + delta;
        // Moving the first entry up gives j = -1, so nothing happens.
        if (i < 0 || j < 0 || j >= _items.Count) return;
        _items.Move(i, j);
        List.SelectedIndex = j;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Window.GetWindow(this), "恢复成默认列表？（不会修改已有项目）",
            "恢复默认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Renames is left as it is.
        _items.Clear();
        foreach (var s in _defaults) _items.Add(s);
    }
}
