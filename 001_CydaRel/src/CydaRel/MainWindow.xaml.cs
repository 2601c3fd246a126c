/*
 * Main project list window. It loads projects and orders from App.Repository and turns them into
 * one flat list of ProjectRow items: a project with several orders is a group row, and its order
 * rows are placed right under it while it is expanded. Filtering runs in layers. ApplyFilter first
 * applies the toolbar filters and the search text through ProjectSearch and OrderSearch, then the
 * header filters are applied, then Sort runs, and finally the pager cuts out one page. Every edit
 * clones the record, writes it through the repository and then refilters or reloads. Selection
 * survives rebuilds through row keys of the form "P:" plus a project id or "O:" plus an order id.
 */
using Microsoft.Win32;
using CydaRel.Core;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CydaRel;

/// <summary>
/// 项目列表主窗口：项目及其订单的筛选、展开、批量修改和导入。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shown as a header-filter choice for rows whose value in that column is empty. It is public,
    /// so other parts of the window can recognise the blank choice.
    /// </summary>
    public const string FilterBlank = "（空白）";
    /// <summary>
    /// FilterKeys produces these marker strings for stage and money columns, and GroupRank uses
    /// them to sort the choice list, so the two places must use the same texts.
    /// </summary>
    private const string MarkDone = "已打勾";
    private const string MarkNot = "未打勾";
    private const string PersonMark = "人员：";
    private const string NonZero = "有金额（不为 0）";
    private const string Zero = "为 0 或空";

    /// <summary>
    /// Maps a header text to the set of filter keys chosen for that column. A row passes a column
    /// when any one of its keys is in the set, and it must pass every filtered column.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _headerFilters = [];
    /// <summary>
    /// Rows after the toolbar and search filters but before header filters and sorting.
    /// FilterChoices counts its choices from these rows, so a popup only offers values the other
    /// filters still allow.
    /// </summary>
    private List<ProjectRow> _baseRows = [];
    private Popup _filterPopup = null!;
    /// <summary>
    /// Debounces the search box. It is created in the constructor because its Tick handler needs
    /// _pager.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// Delays the detail panel refresh after selection or list changes, so moving quickly through
    /// rows loads the panel only once.
    /// </summary>
    private readonly DispatcherTimer _detailTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };

    /// <summary>
    /// Cached data from the last Reload. _ordersByProject groups every order by project id, deleted
    /// orders included, and sorts each group by SubNo.
    /// </summary>
    private List<ProjectListItem> _all = [];
    private List<OrderListItem> _orders = [];
    private Dictionary<string, List<OrderListItem>> _ordersByProject = [];
    /// <summary>
    /// Set while filter controls are rebuilt or cleared in code, so Filter_Changed does not
    /// refilter for every control as it changes.
    /// </summary>
    private bool _building;
    private ComboBox _yearBox = null!;
    /// <summary>
    /// These date pickers and the label are created once and kept for the whole life of the window.
    /// BuildFilters moves them back into FilterPanel on every rebuild, so a custom date range
    /// survives the rebuild.
    /// </summary>
    readonly DatePicker _fromBox = new()
    { Width = 150, Margin = new Thickness(0, 0, 4, 4), ToolTip = "下单日期从（含）" };
    readonly DatePicker _toBox = new()
    { Width = 150, Margin = new Thickness(0, 0, 12, 4), ToolTip = "下单日期到（含）" };
    readonly Label _toLabel = new() { Content = "到" };
    private ComboBox _statusBox = null!;
    private readonly Dictionary<string, ComboBox> _fieldBoxes = [];
    private readonly List<CheckBox> _tagBoxes = [];
    private readonly Dictionary<string, CheckBox> _checkBoxes = [];
    /// <summary>
    /// The user's own expand and collapse choices, by project id. They override AutoExpand.
    /// _collapsed is cleared whenever the filters change, so rows that a new search expands are not
    /// kept shut by an earlier collapse.
    /// </summary>
    private readonly HashSet<string> _expanded = [];
    private readonly HashSet<string> _collapsed = [];
    /// <summary>
    /// A null _sortPath means no sorting: rows keep the order ProjectSearch returned.
    /// </summary>
    private string? _sortPath;
    private ListSortDirection _sortDirection;

    public const string AppName = "HS 订单管理系统";
    public static string AppTitle
    {
        get
        {
            // Builds the title from the assembly's major and minor version. If the assembly has no
            // version, it uses 1 and 0.
            var v = typeof(MainWindow).Assembly.GetName().Version;
            return $"{AppName}_单机版_v{v?.Major ?? 1}.{v?.Minor ?? 0}";
        }
    }
    private Pager _pager = null!;
    private List<ProjectRow> _filtered = [];
    /// <summary>
    /// Caches Directory.Exists per folder, with case-insensitive keys. Reload replaces the cache,
    /// so a folder that appears or disappears is noticed on refresh but not between refreshes.
    /// </summary>
    private Dictionary<string, bool> _folderExists = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Prefix for the keys under which Layout saves and restores this grid's column widths.
    /// </summary>
    private const string WidthPrefix = "项目:";
    /// <summary>
    /// Makes sure Layout.CapAutoWidths runs only once after columns are built, at the first render
    /// that has rows. BuildColumns resets it.
    /// </summary>
    private bool _widthsCapped;
    /// <summary>
    /// Fingerprint of the data behind the filter bar. BuildFilters compares it with a new one to
    /// skip rebuilding.
    /// </summary>
    private string _filterSignature = "";
    // 这些表头只排序，不筛选。
    private static readonly HashSet<string> SortOnlyHeaders = ["序号"];
    /// <summary>
    /// Columns whose filter is tested on each order rather than on the project. Every stage column
    /// (path "[@...]") is also order level, through IsOrderLevel.
    /// </summary>
    private static readonly HashSet<string> OrderLevelHeaders =
        ["出货日期", "订单编号", "部位", "材料", "关联DWG", "小号", "订单金额", "状态"];
    /// <summary>
    /// Values in these columns hold several items. FilterKeys splits them with TagText.Split, so a
    /// row can match on any one item.
    /// </summary>
    private static readonly HashSet<string> SplitHeaders = ["部位", "材料", "标签"];
    private static readonly HashSet<string> DateHeaders = ["下单日期", "结算日期"];

    /// <summary>
    /// Looks up the layout column by header text. It returns null when the header is no longer
    /// among the project columns, and ApplyHeaderFilters then ignores that filter.
    /// </summary>
    private static Layout.Column? ColumnOf(string header)
        => Layout.ProjectColumns().FirstOrDefault(c => c.Header == header);

    private static bool IsOrderLevel(Layout.Column c)
        => OrderLevelHeaders.Contains(c.Header) || c.Path.StartsWith("[@", StringComparison.Ordinal);
    private bool _datesHooked;

    /// <summary>表头筛选时，一行在这一列上对应的筛选项。</summary>
    private static IEnumerable<string> FilterKeys(ProjectRow r, Layout.Column c)
    {
        // A stage column path is "[@" + stage + "]". The slice [2..^1] strips the brackets and the
        // @, so "[@X]" gives X. An order row checks the order's stages; a project row without an
        // order checks the project's stages. The people recorded on that stage each add one more
        // key, "人员：" plus the name.
        if (c.Path.StartsWith("[@", StringComparison.Ordinal))
        {
            var stage = c.Path[2..^1];
            var order = r.OrderItem?.Order;
            yield return (order?.Stages.ContainsKey(stage) ?? r.Project.Stages.ContainsKey(stage)) ? MarkDone : MarkNot;
            foreach (var p in order?.PeopleOf(stage) ?? Array.Empty<string>()) yield return PersonMark + p;
            yield break;
        }
        // The shipping-date column is filtered by shipped or not shipped, not by the date itself.
        if (c.Header == "出货日期")
        {
            yield return (r.OrderItem?.Order.Finished ?? false) ? "已出货" : "未出货";
            yield break;
        }

        // All other columns filter on the cell's text, trimmed. Dates are grouped by month with
        // the format yyyy年MM月, so every day of one month shares one key, and text that does not
        // parse as a date counts as blank.
        var value = (RowValue(r, c.Path)?.ToString() ?? "").Trim();
        if (DateHeaders.Contains(c.Header))
        {
            yield return DateOnly.TryParse(value, out var d) ? d.ToString("yyyy年MM月") : FilterBlank;
        }
        else if (c.Right && c.Header != "订单数")
        {
            // Right-aligned columns other than the order count are money columns. They get only
            // two keys: empty or exactly "0" gives Zero, anything else gives NonZero.
            yield return value.Length == 0 || value == "0" ? Zero : NonZero;
        }
        else if (SplitHeaders.Contains(c.Header))
        {
            // A split column with no items still yields FilterBlank, so such rows can be chosen
            // through the blank choice.
            var parts = TagText.Split(value);
            if (parts.Count == 0) yield return FilterBlank;
            foreach (var x in parts) yield return x;
        }
        else yield return value.Length == 0 ? FilterBlank : value;
    }

    /// <summary>
    /// Text of a column value for a row. A null value gives an empty string.
    /// </summary>
    internal static string RowText(ProjectRow r, string path)
        => RowValue(r, path)?.ToString() ?? "";

    private static object? RowValue(ProjectRow r, string path)
    {
        // A path in brackets, such as "[key]", reads the row indexer with the bracket content. Any
        // other path is followed one property at a time by reflection: "Project.Name" reads
        // r.Project and then its Name. A missing property or a null along the way gives null.
        if (path.StartsWith('[') && path.EndsWith(']')) return r[path[1..^1]];
        object? o = r;
        foreach (var part in path.Split('.'))
            o = o?.GetType().GetProperty(part)?.GetValue(o);
        return o;
    }

    /// <summary>
    /// Makes a child row for one order of a project, sharing the project's list item and order
    /// list. FilterKeys can then read order-level values from it, and it is also what gets
    /// displayed.
    /// </summary>
    private static ProjectRow ChildRow(ProjectRow row, OrderListItem order)
        => new(row.ListItem, true, row.Orders, order);

    /// <summary>按表头筛选过滤；except 指定的列不参与，用来算这一列自己的可选项。</summary>
    private List<ProjectRow> ApplyHeaderFilters(IEnumerable<ProjectRow> rows, string? except)
    {
        // Leaves out the excepted column and any filter whose header no longer maps to a layout
        // column.
        var filters = _headerFilters.Where(kv => kv.Key != except)
            .Select(kv => (Column: ColumnOf(kv.Key), Values: kv.Value))
            .Where(f => f.Column is not null)
            .Select(f => (Column: f.Column!, f.Values))
            .ToList();
        // With no filters, the rows come back as a new list and are not changed.
        if (filters.Count == 0) return rows.ToList();

        // Project-level filters decide whether a project appears at all. Order-level filters
        // decide which of its orders stay visible.
        var projectFilters = filters.Where(f => !IsOrderLevel(f.Column)).ToList();
        var orderFilters = filters.Where(f => IsOrderLevel(f.Column)).ToList();

        // Every filtered column must pass, and within a column one matching key is enough.
        static bool Passes(ProjectRow r, IEnumerable<(Layout.Column Column, HashSet<string> Values)> list)
            => list.All(f => FilterKeys(r, f.Column).Any(f.Values.Contains));

        var result = new List<ProjectRow>();
        foreach (var row in rows)
        {
            if (!Passes(row, projectFilters)) continue;
            if (orderFilters.Count == 0) result.Add(row);
            else if (row.VisibleChildren.Count == 0)
            {
                if (Passes(row, orderFilters)) result.Add(row);
            }
            else
            {
                // 订单级筛选作用在各个订单上，项目只保留命中的订单
                var children = row.VisibleChildren.Where(o => Passes(ChildRow(row, o), orderFilters)).ToList();
                if (children.Count > 0)
                    result.Add(new ProjectRow(row.ListItem, row.FolderExists, row.Orders, null)
                    {
                        VisibleChildren = children,
                        AutoExpand = true,
                        ForceGroup = row.ForceGroup
                    });
            }
        }
        return result;
    }

    /// <summary>
    /// Counts, for each key, how many project rows carry it. This column's own filter is left out,
    /// so the user can still see and pick the other values.
    /// </summary>
    private List<(string Value, int Count)> FilterChoices(Layout.Column c)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in ApplyHeaderFilters(_baseRows, c.Header))
        {
            // For order-level columns of group rows, each visible order gives keys. Distinct then
            // counts a key once per project. For example, a project with three orders, two
            // shipped, adds 1 to "已出货" and 1 to "未出货".
            IEnumerable<ProjectRow> targets = IsOrderLevel(c) && row.VisibleChildren.Count > 0
                ? row.VisibleChildren.Select(o => ChildRow(row, o))
                : new[] { row };
            foreach (var key in targets.SelectMany(t => FilterKeys(t, c)).Distinct())
                counts[key] = counts.GetValueOrDefault(key) + 1;
        }
        // 已选中的项即使当前没有数据也要列出来，才能取消
        foreach (var kept in _headerFilters.GetValueOrDefault(c.Header) ?? new HashSet<string>())
            counts.TryAdd(kept, 0);

        // GroupRank sorts first: checked, shipped and non-zero keys come first, blank comes last.
        // Month keys sort newest first. Their text has fixed width, so ordinal order follows the
        // date. Other values use the current culture.
        var ordered = counts.Select(kv => (Value: kv.Key, Count: kv.Value)).OrderBy(x => GroupRank(x.Value));
        ordered = DateHeaders.Contains(c.Header)
            ? ordered.ThenByDescending(x => x.Value, StringComparer.Ordinal)
            : ordered.ThenBy(x => x.Value, StringComparer.CurrentCulture);
        return ordered.ToList();
    }

    /// <summary>
    /// Rank 0 for the positive markers, 1 for the negative markers, 2 for ordinary values and
    /// person keys, 3 for the blank choice.
    /// </summary>
    private static int GroupRank(string v) => v switch
    {
        MarkDone or "已出货" or NonZero => 0,
        MarkNot or "未出货" or Zero => 1,
        FilterBlank => 3,
        _ when v.StartsWith(PersonMark, StringComparison.Ordinal) => 2,
        _ => 2
    };

    private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the grid's own sort. Sort orders the project rows, and
        // children are then placed back under their parent, whereas the grid would sort the flat
        // list and mix order rows among the projects.
        e.Handled = true;
        var path = e.Column.SortMemberPath;
        // Columns without a sort path, the expander column and headers that are not text cannot be
        // sorted or filtered.
        if (string.IsNullOrEmpty(path) || path == Layout.ExpanderPath || e.Column.Header is not string header) return;

        // A click on a layout column that is not sort-only opens its filter popup instead of
        // sorting.
        if (!SortOnlyHeaders.Contains(header) && ColumnOf(header) is { } column)
        {
            ShowFilterPopup(e.Column, column);
            return;
        }
        // Clicking the column that is already sorted ascending switches it to descending. Any
        // other click sorts ascending.
        SortBy(e.Column, _sortPath == path && _sortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending);
    }

    private void SortBy(DataGridColumn column, ListSortDirection? direction)
    {
        // All sort arrows are cleared first, so only one column shows an arrow. A null direction
        // removes sorting altogether.
        foreach (var c in Grid.Columns) c.SortDirection = null;
        _sortPath = direction == null ? null : column.SortMemberPath;
        _sortDirection = direction.GetValueOrDefault();
        column.SortDirection = direction;
        ApplyFilter();
    }

    /// <summary>
    /// 表头筛选弹窗：上面是排序按钮，下面是这一列的可选值（后面是行数）。
    /// “确定”按勾上的值筛选，一个都不勾或“清除”就取消这一列的筛选。
    /// </summary>
    private void ShowFilterPopup(DataGridColumn column, Layout.Column c)
    {
        if (_filterPopup is { IsOpen: true }) _filterPopup.IsOpen = false;
        var chosen = _headerFilters.GetValueOrDefault(c.Header);
        var boxes = FilterChoices(c).Select(x => new CheckBox
        {
            Content = $"{x.Value}（{x.Count}）", Tag = x.Value, IsChecked = chosen?.Contains(x.Value) == true, Margin = new Thickness(0, 2, 0, 2)
        }).ToList();

        void Apply(HashSet<string>? values)
        {
            _filterPopup.IsOpen = false;
            if (values is { Count: > 0 }) _headerFilters[c.Header] = values;
            else _headerFilters.Remove(c.Header);
            UpdateHeaderStyles();
            _pager.Reset();
            _collapsed.Clear();
            ApplyFilter();
        }
        static void Button(Panel panel, string text, Action click)
        {
            var button = new Button { Content = text, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 4, 4) };
            button.Click += (_, _) => click();
            panel.Children.Add(button);
        }

        var sorts = new WrapPanel();
        Button(sorts, "升序", () => { _filterPopup.IsOpen = false; SortBy(column, ListSortDirection.Ascending); });
        Button(sorts, "降序", () => { _filterPopup.IsOpen = false; SortBy(column, ListSortDirection.Descending); });
        Button(sorts, "不排序", () => { _filterPopup.IsOpen = false; SortBy(column, null); });
        var list = new StackPanel();
        foreach (var box in boxes) list.Children.Add(box);
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        Button(actions, "全选", () => boxes.ForEach(b => b.IsChecked = true));
        Button(actions, "全不选", () => boxes.ForEach(b => b.IsChecked = false));
        Button(actions, "确定", () => Apply(boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToHashSet()));
        Button(actions, "清除", () => Apply(null));

        var panel = new StackPanel { Margin = new Thickness(8), MinWidth = 180 };
        panel.Children.Add(sorts);
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(actions);
        _filterPopup = new Popup
        {
            Child = new Border { Child = panel, Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) },
            PlacementTarget = (UIElement?)HeaderOf(column) ?? Grid,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            IsOpen = true,
        };
    }

    private DataGridColumnHeader? HeaderOf(DataGridColumn column)
    {
        // Searches the visual tree depth first for the header that belongs to the column. It
        // returns null when that header is not in the tree.
        DataGridColumnHeader? Find(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is DataGridColumnHeader header && header.Column == column) return header;
                if (Find(child) is { } found) return found;
            }
            return null;
        }
        return Find(Grid);
    }

    private void UpdateHeaderStyles()
    {
        // Drops filters on columns that are no longer shown, so a hidden column cannot keep
        // filtering rows with nothing visible to explain why.
        var shown = Grid.Columns.Select(c => c.Header).OfType<string>().ToHashSet();
        foreach (var key in _headerFilters.Keys.Where(k => !shown.Contains(k)).ToList())
            _headerFilters.Remove(key);

        // Each header gets a new Style based on the application's default header style, so theme
        // setters are kept and only colour, weight and tooltip are added.
        var baseStyle = TryFindResource(typeof(DataGridColumnHeader)) as Style;
        foreach (var column in Grid.Columns)
        {
            if (column.Header is not string header || header.Length == 0) continue;
            var style = new Style(typeof(DataGridColumnHeader), baseStyle);
            if (_headerFilters.TryGetValue(header, out var values))
            {
                style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(26, 95, 180))));
                style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
                // The tooltip lists up to eight chosen values. With ten chosen, it shows the first
                // eight followed by "等 10 项".
                style.Setters.Add(new Setter(ToolTipService.ToolTipProperty,
                    "已筛选：" + string.Join("、", values.Take(8)) + (values.Count > 8 ? $" 等 {values.Count} 项" : "") + "\n单击修改筛选或排序"));
            }
            else
            {
                style.Setters.Add(new Setter(ToolTipService.ToolTipProperty,
                    SortOnlyHeaders.Contains(header) ? "单击排序" : "单击筛选、排序"));
            }
            column.HeaderStyle = style;
        }
    }

    /// <summary>
    /// Added to the status line and names every column that has a header filter.
    /// </summary>
    private string HeaderFilterText()
        => _headerFilters.Count == 0 ? "" : "　｜　表头筛选：" + string.Join("、", _headerFilters.Keys);

    public MainWindow()
    {
        InitializeComponent();
        // Each search tick starts again from the first page and forgets manual collapses, because
        // the set of matching rows has changed.
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); _pager.Reset(); _collapsed.Clear(); ApplyFilter(); };
        _detailTimer.Tick += (_, _) => { _detailTimer.Stop(); ShowDetail(); };
        ShowLicense();
        // When the license state changes, the license button and the window title (read-only or
        // not) are updated.
        LicenseGate.Changed += ShowLicense;
        Closing += (_, _) => SaveLayout();

        Tabs.SelectionChanged += (s, e) =>
        {
            // SelectionChanged is a routed event that also bubbles up from combo boxes and the
            // grid inside the tabs. Only the TabControl's own change, after loading, reloads the
            // tab being entered.
            if (e.Source != Tabs || !IsLoaded) return;
            if (Tabs.SelectedItem == ProjectTab) Reload();
            else if (Tabs.SelectedItem == InventoryTab) InventoryView.Reload();
        };
        // The pager calls back into ApplyFilter when the user changes page.
        _pager = new Pager(PagerPanel, () => ApplyFilter());
        ShowDetailBox.IsChecked = App.Settings.ShowOrderDetail;
        ApplyDetailVisibility();

        Loaded += (_, _) =>
        {
            // Columns must exist before Reload, because ApplyFilter caps their widths and restores
            // the selection in them.
            BuildColumns();
            Reload();
            SearchBox.Focus();
            if (_all.Count == 0) StatusText.Text = "还没有项目。点“新建项目”，或点“导入项目”登记已有的项目目录。";
        };
    }

    /// <summary>
    /// The grid's focused selection. With several rows selected, it is just one of them.
    /// </summary>
    private ProjectRow? Selected => Grid.SelectedItem as ProjectRow;

    /// <summary>
    /// Called for each project during filtering. Directory.Exists is called only once per folder
    /// until the next Reload.
    /// </summary>
    private bool FolderExists(string folder)
        => _folderExists.TryGetValue(folder, out var v)
            ? v : _folderExists[folder] = Directory.Exists(folder);

    private void BuildColumns()
    {
        // Builds the grid columns from the layout, leaving out hidden ones, and restores widths
        // saved under WidthPrefix.
        Layout.BuildColumns(Grid, Layout.ProjectColumns(), App.HiddenColumnSet(),
            Layout.NameColumn, WidthPrefix);
        _widthsCapped = false;
        UpdateHeaderStyles();
    }

    /// <summary>
    /// Called on window closing and before the settings dialog opens, so widths the user dragged
    /// are stored with the other settings.
    /// </summary>
    public void SaveLayout()
    {
        Layout.SaveWidths(Grid, WidthPrefix);
        App.SaveSettings();
    }

    private void BuildFilters()
    {
        // 数据没有变化时不重建下拉框
        var signature = string.Join("|",
        [
            string.Join(",", _all.Select(i => i.Project.OrderDate is { } d ? d.Year * 100 + d.Month : 0).Distinct()),
            string.Join(",", App.Statuses.Concat(_all.Select(i => i.Project.Status)).OfType<string>().Distinct()),
            string.Join(";", App.Fields.Select(f => f + ":" + string.Join(",", _all.Select(i => i.Project.ExtraValue(f)).Distinct()))),
            string.Join(",", App.Tags),
            string.Join(",", App.Settings.HiddenFilters),
            string.Join(",", App.Settings.HiddenColumns)
        ]);

        // If the bar is unchanged, the controls and their selections are kept.
        if (signature == _filterSignature && FilterPanel.Children.Count > 0) return;
        _filterSignature = signature;

        _building = true;
        // The chosen date entry and the checked boxes are remembered by name, so the rebuilt
        // controls can take them back.
        var keepYear = _yearBox?.SelectedItem as string;
        var keptChecks = _checkBoxes.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToHashSet();

        FilterPanel.Children.Clear();
        _fieldBoxes.Clear();
        _tagBoxes.Clear();
        _checkBoxes.Clear();
        _yearBox = null!;
        _statusBox = null!;

        var hidden = App.Settings.HiddenFilters.ToHashSet();
        var hiddenColumns = App.HiddenColumnSet();
        // The date combo is added only when neither date filter is hidden and the order date
        // column is shown.
        if (!hidden.Contains(Layout.YearFilter) && !hidden.Contains("年份")
            && !hiddenColumns.Contains("下单日期"))
        {
            _yearBox = FilterUi.AddCombo(FilterPanel, "日期",
                DateFilter.Choices(_all.Select(i => i.Project.OrderDate).OfType<DateOnly>()).Skip(1),
                keepYear, Filter_Changed);
            _yearBox.ToolTip = "按下单日期筛选；选“自定义…”可以自己填起止日期";
            _yearBox.MaxDropDownHeight = 420;
            _yearBox.MinWidth = 120;

            _yearBox.SelectionChanged += (_, _) => ShowCustomDates();
            // The reused pickers and label are removed from their previous panel first. A WPF
            // element can have only one parent, so adding them while they are still in a panel
            // would throw.
            foreach (var b in new[] { _fromBox, _toBox })
                if (b.Parent is Panel pickerParent) pickerParent.Children.Remove(b);
            if (_toLabel.Parent is Panel labelParent) labelParent.Children.Remove(_toLabel);
            FilterPanel.Children.Add(_fromBox);
            FilterPanel.Children.Add(_toLabel);
            FilterPanel.Children.Add(_toBox);
            ShowCustomDates();
        }

        // A check filter is left out when it is hidden, or when the column it depends on is
        // hidden.
        foreach (var name in Layout.CheckFilters)
        {
            if (hidden.Contains(name)) continue;
            if (Layout.FilterColumn.TryGetValue(name, out var col) && hiddenColumns.Contains(col)) continue;
            _checkBoxes[name] = FilterUi.AddCheck(FilterPanel, name, keptChecks.Contains(name), Filter_Changed, true);
        }

        _building = false;
    }

    /// <summary>
    /// A filter box that was not built counts as unchecked, so hidden filters never restrict the
    /// list.
    /// </summary>
    private bool Checked(string name) => _checkBoxes.TryGetValue(name, out var b) && b.IsChecked == true;

    private void ShowCustomDates()
    {
        // The pickers outlive every rebuild, so their handlers are attached only once. Attaching
        // them again on each call would refilter several times per date change.
        if (!_datesHooked)
        {
            _datesHooked = true;
            _fromBox.SelectedDateChanged += (s, e) => Filter_Changed(s, e);
            _toBox.SelectedDateChanged += (s, e) => Filter_Changed(s, e);
        }
        var custom = _yearBox?.SelectedItem as string == DateFilter.Custom;
        // Choosing the custom entry with both pickers empty fills in the first of the current
        // month and today, so the range starts out usable.
        if (custom && _fromBox.SelectedDate == null && _toBox.SelectedDate == null)
        {
            _fromBox.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _toBox.SelectedDate = DateTime.Today;
        }
        var visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        _fromBox.Visibility = _toLabel.Visibility = _toBox.Visibility = visibility;
    }

    private (DateOnly? From, DateOnly? To) DateRange()
    {
        // In custom mode, either end may be empty, which leaves that side of the range open.
        if ((_yearBox?.SelectedItem as string) == DateFilter.Custom)
            return (_fromBox.SelectedDate is { } f ? DateOnly.FromDateTime(f) : null,
                    _toBox.SelectedDate is { } t ? DateOnly.FromDateTime(t) : null);
        // Other entries are turned into a range by DateFilter, relative to today. No range means
        // no date limit.
        return DateFilter.Range(_yearBox?.SelectedItem as string, DateOnly.FromDateTime(DateTime.Today)) is { } r
            ? (r.Item1, r.Item2) : (null, null);
    }

    private void Reload(string? selectKey = null)
    {
        // With no key passed in, the row selected now stays selected after the data is read again.
        selectKey ??= Selected?.Key;
        _all = App.Repository.GetProjects().ToList();
        _orders = App.Repository.GetOrders().ToList();
        _ordersByProject = _orders.GroupBy(o => o.Order.ProjectId)
            .ToDictionary(g => g.Key, g => g.OrderBy(o => o.Order.SubNo).ToList());
        // The folder cache is replaced, so directories that were added or removed show up on
        // refresh.
        _folderExists = new(StringComparer.OrdinalIgnoreCase);
        // BuildFilters must run before ApplyFilter, because ApplyFilter reads the filter controls
        // it creates.
        BuildFilters();
        ApplyFilter(selectKey);
    }

    /// <summary>
    /// A project without orders gives an empty list.
    /// </summary>
    private IReadOnlyList<OrderListItem> OrdersOf(string projectId)
        => _ordersByProject.TryGetValue(projectId, out var list) ? list : [];

    /// <summary>
    /// Turns a row key into a project id. "P:" keys hold the id directly. "O:" keys are looked up
    /// among the cached orders, and an unknown order gives null.
    /// </summary>
    private string? ProjectIdOf(string? key)
    {
        if (key == null) return null;
        return key.StartsWith("P:", StringComparison.Ordinal)
            ? key[2..]
            : _orders.FirstOrDefault(o => "O:" + o.Order.Id == key)?.Order.ProjectId;
    }

    /// <summary>
    /// Runs OrderSearch on a single order. OnlyDeleted is set to the order's own deleted state, so
    /// the deleted check always agrees with the item and only the text, step, draft, shipping and
    /// people conditions decide.
    /// </summary>
    private static bool OrderMatches(OrderListItem item, OrderQuery q)
        => OrderSearch.Apply([item], new OrderQuery
        {
            Text = q.Text,
            Columns = q.Columns,
            PendingStep = q.PendingStep,
            OnlyDraft = q.OnlyDraft,
            OnlyUnfinished = q.OnlyUnfinished,
            OnlyFinished = q.OnlyFinished,
            People = q.People,
            OnlyDeleted = item.Order.IsDeleted || item.ProjectDeleted
        }).Count > 0;

    private void ApplyFilter(string? selectKey = null)
    {
        // The project to keep on the page comes only from a key passed in, since this runs before
        // selectKey falls back to the current selection. The pager therefore jumps only to a row a
        // caller asks for.
        var keepProject = ProjectIdOf(selectKey);
        var rows = new List<ProjectRow>();
        selectKey ??= Selected?.Key;
        var (dateFrom, dateTo) = DateRange();
        var text = SearchBox.Text.Trim();
        var deleted = Checked("已删除");
        var orderQuery = new OrderQuery
        {
            OnlyDraft = Checked("未正式"),
            OnlyUnfinished = Checked("未出货"),
            OnlyFinished = Checked("已出货")
        };
        // Any order-level check box turns on order filtering. Projects then show only matching
        // orders and disappear when none match.
        var orderFilter = orderQuery.OnlyDraft || orderQuery.OnlyUnfinished || orderQuery.OnlyFinished || orderQuery.People != null;
        var textQuery = new OrderQuery { Text = text };

        // Project query shared by the deleted and non-deleted passes. Text is passed only when
        // computing text hits, not when picking the projects themselves.
        ProjectQuery Query(bool onlyDeleted, string? words) => new()
        {
            Text = words,
            DateFrom = dateFrom,
            DateTo = dateTo,
            Status = FilterUi.Chosen(_statusBox),
            Tags = _tagBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content).ToList(),
            Fields = _fieldBoxes.Where(kv => FilterUi.Chosen(kv.Value) != null)
                .ToDictionary(kv => kv.Key, kv => FilterUi.Chosen(kv.Value)!),
            OnlyUnsettled = Checked("未清账"),
            OnlySettled = Checked("已清账"),
            OnlyPending = Checked("待处理"),
            OnlyDeleted = onlyDeleted
        };

        void Add(IReadOnlyList<ProjectListItem> projects, bool onlyDeleted,
                 Func<ProjectListItem, IReadOnlyList<OrderListItem>> pool, bool force)
        {
            // Ids of projects whose own fields match the search text. Projects outside this set
            // can still appear through a matching order.
            var projectTextHit = text.Length == 0
                ? null
                : ProjectSearch.Apply(projects, Query(onlyDeleted, text), FolderExists).Select(p => p.Project.Id).ToHashSet();

            foreach (var p in projects)
            {
                // All non-deleted orders of the project. The row uses them for its order count and
                // details, whatever subset is shown under it.
                var all = OrdersOf(p.Project.Id).Where(o => !o.Order.IsDeleted).ToList();
                var visibleOrders = orderFilter ? pool(p).Where(o => OrderMatches(o, orderQuery)).ToList() : [.. pool(p)];
                // When order filtering or force is on, a project with no qualifying orders is
                // dropped.
                if ((orderFilter || force) && visibleOrders.Count == 0) continue;

                var auto = orderFilter || force;
                // If the search text does not match the project itself, at least one order must
                // match, and only those orders stay. For example, when 2 of 5 orders match, the
                // row shows those 2, expanded.
                if (text.Length > 0 && projectTextHit?.Contains(p.Project.Id) != true)
                {
                    visibleOrders = visibleOrders.Where(o => OrderMatches(o, textQuery)).ToList();
                    if (visibleOrders.Count == 0) continue;
                    auto = true;
                }
                rows.Add(new ProjectRow(p, FolderExists(p.Project.FolderPath), all, null)
                {
                    VisibleChildren = visibleOrders,
                    AutoExpand = auto,
                    ForceGroup = force
                });
            }
        }

        if (deleted)
        {
            // With the deleted filter on, deleted projects are listed with their live orders.
            Add(ProjectSearch.Apply(_all, Query(true, null), FolderExists), true, p => [.. OrdersOf(p.Project.Id).Where(o => !o.Order.IsDeleted)], false);

            // 未删除项目下的已删除订单，挂在所属项目下显示
            Add(ProjectSearch.Apply(_all, Query(false, null), FolderExists), false, p => [.. OrdersOf(p.Project.Id).Where(o => o.Order.IsDeleted)], true);
        }
        else
        {
            Add(ProjectSearch.Apply(_all, Query(false, null), FolderExists), false, p => [.. OrdersOf(p.Project.Id).Where(o => !o.Order.IsDeleted)], false);
        }
        // Saved before header filters, for FilterChoices to count from.
        _baseRows = rows;
        _filtered = Sort(ApplyHeaderFilters(rows, null));
        // The pager returns one page of the sorted rows. When a project must stay in view, it
        // returns the page that holds that project.
        var page = _pager.Slice(_filtered, keepProject == null ? null : r => r.Project.Id == keepProject);

        var displayRows = new List<ProjectRow>();
        foreach (var row in page)
        {
            var id = row.Project.Id;
            // Only group rows can expand. A row is open when the user expanded it, when it
            // auto-expands and the user has not collapsed it, or when it holds the order that must
            // be selected.
            row.Expanded = row.IsGroup &&
                (_expanded.Contains(id) || (row.AutoExpand && !_collapsed.Contains(id)) ||
                 (selectKey != null && row.VisibleChildren.Any(o => "O:" + o.Order.Id == selectKey)));
            displayRows.Add(row);
            // Child rows go right after their parent, so the flat list reads as a tree.
            if (row.Expanded) displayRows.AddRange(row.VisibleChildren.Select(o => new ProjectRow(row.ListItem, true, row.Orders, o)));
        }
        Grid.ItemsSource = displayRows;
        if (!_widthsCapped && displayRows.Count > 0) { Layout.CapAutoWidths(Grid, WidthPrefix); _widthsCapped = true; }
        // Selection is restored by key through ProjectRow.Matches and scrolled into view. If the
        // key is no longer in the page, nothing is selected.
        if (selectKey != null && displayRows.FirstOrDefault(r => r.Matches(selectKey)) is { } target)
        {
            Grid.SelectedItem = target;
            Grid.ScrollIntoView(target);
        }
        UpdateStatus();
        _detailTimer.Stop();
        _detailTimer.Start();
    }

    private List<ProjectRow> Sort(List<ProjectRow> rows)
    {
        // Only project rows are sorted here. Children are placed back under them later, in
        // ApplyFilter.
        if (_sortPath == null) return rows;
        var path = _sortPath;
        object? Get(ProjectRow r) => RowValue(r, path);
        var cmp = Comparer<object?>.Create((a, b) =>
        {
            // Strings compare by the current culture. Values of the same comparable type, such as
            // numbers or dates, compare directly. Anything else, including a value against null,
            // compares as text, with null first. OrderBy keeps equal rows in their previous order.
            if (a is string x && b is string y) return StringComparer.CurrentCulture.Compare(x, y);
            if (a is IComparable c && a.GetType() == (b?.GetType()))
                return c.CompareTo(b);
            return Comparer<object?>.Default.Compare(a?.ToString(), b?.ToString());
        });
        return _sortDirection == ListSortDirection.Ascending
            ? rows.OrderBy(Get, cmp).ToList()
            : rows.OrderByDescending(Get, cmp).ToList();
    }

    /// <summary>
    /// The choice is stored in both sets so it overrides AutoExpand. Refiltering with the project
    /// key keeps the project selected and on the current page.
    /// </summary>
    private void Toggle(ProjectRow row)
    {
        var id = row.Project.Id;
        if (row.Expanded) { _expanded.Remove(id); _collapsed.Add(id); }
        else { _expanded.Add(id); _collapsed.Remove(id); }
        ApplyFilter("P:" + id);
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on group rows in the grid, which means the current page.
        foreach (var r in Grid.Items.OfType<ProjectRow>().Where(r => r.IsGroup))
        { _expanded.Add(r.Project.Id); _collapsed.Remove(r.Project.Id); }
        ApplyFilter();
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var r in Grid.Items.OfType<ProjectRow>().Where(r => r.IsGroup))
        { _expanded.Remove(r.Project.Id); _collapsed.Add(r.Project.Id); }
        var selected = Selected;
        // If an order row was selected, its parent is selected instead, since the order row
        // disappears when the group collapses.
        ApplyFilter(selected is { IsChild: true } ? "P:" + selected.Project.Id : null);
    }

    private List<ProjectRow> SelectedRows => Grid.SelectedItems.OfType<ProjectRow>().ToList();

    /// <summary>
    /// Selected project rows, plus the projects of selected order rows whose project row is not
    /// selected too, with one row per project.
    /// </summary>
    private List<ProjectRow> SelectedProjects => SelectedRows.Where(r => !r.IsChild)
        .Concat(SelectedRows.Where(r => r.IsChild && SelectedRows.All(p => p.IsChild || p.Project.Id != r.Project.Id)))
        .GroupBy(r => r.Project.Id).Select(g => g.First()).ToList();

    /// <summary>
    /// Orders of the selected rows, one per order id.
    /// </summary>
    private List<OrderListItem> SelectedOrders => SelectedRows.Select(r => r.OrderItem)
        .OfType<OrderListItem>().GroupBy(o => o.Order.Id).Select(g => g.First()).ToList();

    private void BuildBatchMenu(ContextMenu menu, List<ProjectRow> selected)
    {
        var item = ProjectActions.MenuItem;
        // Only project rows count here. If only order rows are selected, the order batch menu is
        // built instead.
        var rows = selected.Where(r => !r.IsChild).ToList();
        var orders = SelectedOrders;
        if (rows.Count == 0) { BuildOrderBatchMenu(menu, orders); return; }
        // Deleted projects are left out of every change. They can only be restored.
        var active = rows.Where(r => !r.Project.IsDeleted).ToList();
        menu.Items.Add(new MenuItem { Header = $"已选 {rows.Count} 个项目", IsEnabled = false, FontWeight = FontWeights.Bold });
        menu.Items.Add(new Separator());

        var mark = new MenuItem { Header = "状态打勾…", ToolTip = "多个订单的项目：给它的每个订单都打勾" };
        var clear = new MenuItem { Header = "取消状态" };
        // Marking a stage asks once for a date, people and a note for all projects. SetStageMany
        // applies it to each project's orders, or to the project itself when it has none.
        foreach (var stage in App.Statuses)
        {
            mark.Items.Add(item(stage, () =>
            {
                var result = DateMarkWindow.Ask(this, $"已选 {active.Count} 个项目　·　{stage}（已打勾的不改）", null, "取消打勾", null,
                    new DateMarkWindow.StageInfo(stage, Array.Empty<string>(), null));
                if (result is { Date: { } })
                    SetStageMany(active, stage, result);
            }));
            clear.Items.Add(item(stage, () => SetStageMany(active, stage, null)));
        }
        menu.Items.Add(mark);
        menu.Items.Add(clear);
        var add = new MenuItem { Header = "添加标签" };
        var del = new MenuItem { Header = "移除标签" };
        foreach (var tag in App.Tags)
        {
            // Tags are rebuilt from the project's tag list with TagText.Join, so adding or
            // removing one tag keeps the others.
            add.Items.Add(item(tag, () => ChangeMany(active, p =>
                p.Tags = TagText.Join(p.TagList.Append(tag)))));
            del.Items.Add(item(tag, () => ChangeMany(active, p =>
                p.Tags = TagText.Join(p.TagList.Where(x => x != tag)))));
        }
        menu.Items.Add(add);
        menu.Items.Add(del);
        foreach (var f in App.Fields)
        {
            var set = new MenuItem { Header = "设置" + f };
            // Offers at most 30 distinct non-empty values that projects already use for this
            // field, plus free input and clearing.
            foreach (var v in _all.Select(i => i.Project.ExtraValue(f))
                         .Where(v => v.Length > 0).Distinct().Take(30))
                set.Items.Add(item(v, () => ChangeMany(active, p => p.Extra[f] = v)));
            set.Items.Add(item("其他（输入）…", () =>
            {
                var typed = InputWindow.Ask(this, f, $"给选中的 {active.Count} 个项目设置{f}：", "");
                if (typed is { Length: > 0 }) ChangeMany(active, p => p.Extra[f] = typed);
            }));
            set.Items.Add(item("（清空）", () => ChangeMany(active, p => p.Extra.Remove(f))));
            menu.Items.Add(set);
        }
        if (orders.Count > 0)
        {
            // The order menu is built in a scratch ContextMenu and its items are then moved over.
            // Each item must be removed before it is added, because it can belong to only one
            // container.
            var omenu = new MenuItem { Header = $"订单（{orders.Count} 个）" };
            var cm = new ContextMenu();
            BuildOrderBatchMenu(cm, orders);
            foreach (var x in cm.Items.OfType<Control>().ToList())
            { cm.Items.Remove(x); omenu.Items.Add(x); }
            menu.Items.Add(omenu);
        }
        menu.Items.Add(new Separator());
        // Only projects not yet settled are changed, so an existing settlement date is not
        // overwritten with today.
        menu.Items.Add(item("标记已清账（今天）", () => ChangeMany(
            active.Where(r => !r.Project.Settled).ToList(),
            p => { p.Settled = true; p.SettledAt = DateOnly.FromDateTime(DateTime.Today); }
        )));
        menu.Items.Add(item("取消清账", () =>
        {
            // 回款金额是按“已清账”口径推算的，全部未清后就不成立了
            foreach (var r in active.Where(r => r.Project.Settled))
                App.Repository.ApplySettledAmount(r.Project.Id, DateOnly.FromDateTime(DateTime.Today), null);
            // Only projects that were settled are changed back, and their settlement date is
            // cleared with the flag.
            ChangeMany(active.Where(r => r.Project.Settled).ToList(),
                p => { p.Settled = false; p.SettledAt = null; });
        }));
        menu.Items.Add(new Separator());
        if (rows.Any(r => r.Project.IsDeleted))
            menu.Items.Add(item("恢复所选", () =>
            {
                foreach (var r in rows.Where(r => r.Project.IsDeleted))
                    App.Repository.RestoreProject(r.Project.Id);
                Reload();
            }));
        // A soft delete, repeated for each active project, followed by one reload.
        menu.Items.Add(item($"删除所选项目（{active.Count} 个）…", () =>
        {
            if (System.Windows.MessageBox.Show(this,
                    $"从软件中删除选中的 {active.Count} 个项目？\n\n只删除软件里的记录，目录和文件不受影响，以后可以恢复。",
                    AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var r in active) App.Repository.DeleteProject(r.Project.Id);
                Reload();
            }
        }));
    }

    private void BuildOrderBatchMenu(ContextMenu menu, List<OrderListItem> orders)
    {
        var item = ProjectActions.MenuItem;
        // Deleted orders and orders of deleted projects are never changed by the batch actions.
        var active = orders.Where(o => !o.Order.IsDeleted && !o.ProjectDeleted).ToList();
        menu.Items.Add(new MenuItem { Header = $"已选 {orders.Count} 个订单", IsEnabled = false, FontWeight = FontWeights.Bold });
        menu.Items.Add(new Separator());
        var mark = new MenuItem { Header = "状态打勾…" };
        var clear = new MenuItem { Header = "取消状态" };
        foreach (var stage in App.Statuses)
        {
            mark.Items.Add(item(stage, () =>
            {
                var result = DateMarkWindow.Ask(this, $"已选 {active.Count} 个订单　·　{stage}（已打勾的不改）", null, "取消打勾", null,
                    new DateMarkWindow.StageInfo(stage, Array.Empty<string>(), null));
                // MarkNew leaves orders that already have this stage as they are, as the dialog
                // title says.
                if (result is { Date: { } })
                    ChangeOrders(active, o => MarkNew(o, stage, result));
            }));
            clear.Items.Add(item(stage, () => ChangeOrders(active, o => o.Stages.Remove(stage))));
        }
        menu.Items.Add(mark);
        menu.Items.Add(clear);
        menu.Items.Add(item("标记已出货…", () =>
        {
            // Only orders not yet shipped get the shipping date. Orders already shipped keep their
            // own date.
            var targets = active.Where(o => !o.Order.Finished).ToList();
            if (targets.Count > 0)
            {
                var result = DateMarkWindow.Ask(this, $"已选 {targets.Count} 个未出货订单　·　出货日期", null, "取消打勾", "出货日期", null);
                if (result is { Date: { } date })
                    ChangeOrders(targets, o => { o.Finished = true; o.FinishedAt = date; });
            }
        }));
        // Clears the shipped flag and date, only on orders that were shipped.
        menu.Items.Add(item("取消出货", () => ChangeOrders(active.Where(o => o.Order.Finished).ToList(),
            o => { o.Finished = false; o.FinishedAt = null; })));
        menu.Items.Add(new Separator());
        menu.Items.Add(item($"删除所选订单（{active.Count} 个）…", () =>
        {
            if (System.Windows.MessageBox.Show(this, $"删除选中的 {active.Count} 个订单？\n\n勾选“已删除”可以找到并恢复。",
                    AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var o in active) App.Repository.DeleteOrder(o.Order.Id);
                Reload();
            }
        }));
    }

    private void ChangeMany(IReadOnlyList<ProjectRow> rows, Action<Project> change)
    {
        foreach (var r in rows)
        {
            // Each project is cloned, changed and written. A single Reload at the end refreshes
            // everything, and the count is put in front of the status text that Reload has just
            // rewritten.
            var p = r.Project.Clone();
            change(p);
            App.Repository.UpdateProject(p);
        }
        Reload();
        StatusText.Text = $"已修改 {rows.Count} 个项目。　" + StatusText.Text;
    }

    private void SetStageMany(IReadOnlyList<ProjectRow> rows, string stage, DateMarkWindow.Result? result)
    {
        // A null result removes the stage. Otherwise the date is stored as yyyy-MM-dd text.
        var date = result?.Date is { } d ? d.ToString("yyyy-MM-dd") : null;
        // Projects that have orders get the stage on every one of their orders. For example, three
        // projects, two with two orders each and one with none, give four order updates and one
        // project update, reported as 3 projects and 4 orders.
        var orders = rows.SelectMany(r => r.Orders).ToList();
        foreach (var item in orders)
        {
            // Each order is read again with its lines, so UpdateOrder writes the lines back
            // unchanged. An order that can no longer be read is skipped.
            var got = App.Repository.GetOrder(item.Order.Id);
            if (got is not var (o, lines)) continue;
            var x = o.Clone();
            if (result == null) x.Stages.Remove(stage);
            else MarkNew(x, stage, result);
            App.Repository.UpdateOrder(x, lines);
        }
        foreach (var r in rows.Where(r => r.Orders.Count == 0))
        {
            var p = r.Project.Clone();
            if (date == null) p.Stages.Remove(stage);
            else p.Stages.TryAdd(stage, date);
            App.Repository.UpdateProject(p);
        }
        Reload();
        StatusText.Text = $"已修改 {rows.Count} 个项目（{orders.Count} 个订单）。　" + StatusText.Text;
    }

    private void ChangeOrders(IReadOnlyList<OrderListItem> orders, Action<ProjectOrder> change)
    {
        foreach (var item in orders)
        {
            // Reads each order again, with its lines, before changing it. Orders that no longer
            // exist are skipped, and one Reload follows.
            var got = App.Repository.GetOrder(item.Order.Id);
            if (got is not var (o, lines)) continue;
            var x = o.Clone();
            change(x);
            App.Repository.UpdateOrder(x, lines);
        }
        Reload();
        StatusText.Text = $"已修改 {orders.Count} 个订单。　" + StatusText.Text;
    }

    private static string MoneySummary(IReadOnlyList<ProjectMoney> money)
    {
        var parts = new List<string>();
        // Amounts use "#,0.##": thousands separators and at most two decimals, so 12345.5 shows as
        // 12,345.5.
        parts.Add($"订单金额 {money.Sum(m => m.OrderAmount):#,0.##}");
        parts.Add($"应收 {money.Sum(m => m.Receivable):#,0.##}");
        parts.Add($"已收 {money.Sum(m => m.Paid):#,0.##}");
        parts.Add($"余额 {money.Sum(m => m.Balance):#,0.##}");
        return parts.Count == 0 ? "" : "　｜　" + string.Join("　", parts);
    }

    private void UpdateStatus()
    {
        // Counts cover every filtered row across all pages, not just the page on screen. The total
        // leaves out deleted projects.
        var rows = _filtered;
        var total = _all.Count(i => !i.Project.IsDeleted);
        var missing = rows.Count(r => !r.FolderExists);
        var text = $"共 {total} 个项目，当前显示 {rows.Count} 个、{rows.Sum(r => r.Orders.Count)} 个订单"
            + (missing > 0 ? $"（{missing} 个目录失效）" : "") + HeaderFilterText() + MoneySummary([.. rows.Select(r => r.Money)]);

        var selected = SelectedRows;
        // When several rows are selected, money for the distinct selected projects goes in front.
        // With one row selected, its folder path goes at the end.
        if (selected.Count > 1)
        {
            var projects = selected.GroupBy(r => r.Project.Id).Select(g => g.First()).ToList();
            text = $"已选 {projects.Count} 个项目" + MoneySummary([.. projects.Select(r => r.Money)]) + "　｜　" + text;
        }
        else if (Selected is { } row) text += "　｜　" + row.Project.FolderPath;
        StatusText.Text = text;
        // The delete button becomes a restore button for rows that are already deleted.
        DeleteButton.Content = Selected?.IsDeletedRow == true ? "恢复" : "删除";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    { _searchTimer.Stop(); _searchTimer.Start(); }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while controls are being built or cleared, and before loading. Any filter change
        // starts again from page one and drops manual collapses.
        if (!_building && IsLoaded)
        {
            _pager.Reset();
            _collapsed.Clear();
            ApplyFilter();
        }
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // _building stops each cleared control from refiltering, so one ApplyFilter at the end is
        // enough. The pending search tick is stopped because the text was cleared here directly.
        _building = true;
        SearchBox.Text = "";
        FilterUi.Clear([_yearBox!, _statusBox!, .. _fieldBoxes.Values], [.. _tagBoxes, .. _checkBoxes.Values]);
        _fromBox.SelectedDate = _toBox.SelectedDate = null;
        ShowCustomDates();
        _headerFilters.Clear();
        UpdateHeaderStyles();
        _building = false;
        _searchTimer.Stop();
        _collapsed.Clear();
        ApplyFilter();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { UpdateStatus(); _detailTimer.Stop(); _detailTimer.Start(); }

    private void ShowDetail()
    {
        // Does nothing while the panel is hidden. An order row shows the order with its money; a
        // project row shows the project with its orders.
        if (!App.Settings.ShowOrderDetail) return;
        if (Selected is not { } row) { Detail.Clear(); return; }
        if (row.OrderItem is { } order) Detail.ShowOrder(order, row.Money);
        else Detail.ShowProject(row.ListItem, row.Orders);
    }

    private void ShowDetail_Changed(object sender, RoutedEventArgs e)
    {
        // Saves the preference, then resizes the column and fills the panel, which was not kept up
        // to date while hidden.
        App.Settings.ShowOrderDetail = ShowDetailBox.IsChecked == true;
        ApplyDetailVisibility();
        ShowDetail();
    }

    private void ApplyDetailVisibility()
    {
        var show = App.Settings.ShowOrderDetail;
        Detail.Visibility = DetailSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The panel is at least 260 wide when shown. Width 0 when hidden gives the grid all the
        // space.
        DetailColumn.Width = show ? new GridLength(Math.Max(App.Settings.OrderDetailWidth, 260))
                                  : new GridLength(0);
    }

    private void DetailSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => App.Settings.OrderDetailWidth = DetailColumn.ActualWidth;

    private static string PathOf(System.Windows.Controls.DataGridCell? cell)
        => cell?.Column?.SortMemberPath ?? "";
    private static string? StageOf(System.Windows.Controls.DataGridCell? cell)
    {
        var p = PathOf(cell);
        return p.StartsWith("[@", StringComparison.Ordinal) ? p[2..^1] : null;
    }
    private static string? FieldOf(System.Windows.Controls.DataGridCell? cell)
    {
        var p = PathOf(cell);
        return p.StartsWith('[') && !p.StartsWith("[@", StringComparison.Ordinal) ? p[1..^1] : null;
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Reacts only to double-clicks inside a data row, not on headers or empty space.
        if (e.OriginalSource is not System.Windows.DependencyObject d
            || System.Windows.Controls.ItemsControl.ContainerFromElement(Grid, d) is not System.Windows.Controls.DataGridRow)
            return;
        if (Selected is not { } row) return;

        // 状态列是开关，不弹窗
        var cell = Layout.CellAt(d);
        var path = PathOf(cell);
        // Stage, shipping and expander cells act on a single click, so a double-click there opens
        // no editor.
        if (StageOf(cell) != null || path == "FinishedText" || path == Layout.ExpanderPath)
            return;

        // Group rows and projects without an order open the project editor. Order rows and
        // single-order rows open the order editor.
        if (row.IsGroup || row.OrderItem == null) EditProject(row);
        else EditOrder(row.OrderItem);
    }

    private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only plain single clicks. Take marks the click handled, which stops the grid's own
        // selection, and selects the row by hand so the menus and dialogs act on it.
        if (e.ClickCount != 1) return;
        if (Layout.CellAt(e.OriginalSource as DependencyObject) is not { DataContext: ProjectRow row } cell) return;
        void Take() { e.Handled = true; Grid.SelectedItem = row; }

        var path = PathOf(cell);
        if (path == Layout.ExpanderPath)
        {
            if (row.IsGroup) { e.Handled = true; Toggle(row); }
            return;
        }
        // On deleted rows only the expander responds.
        if (row.IsDeletedRow) return;

        if (StageOf(cell) != null || path == "FinishedText")
        {
            if (row.OrderItem is { } item)
            {
                Take();
                if (path == "FinishedText") MarkFinished(item);
                else MarkStep(item, StageOf(cell)!);
            }
            else if (row.IsGroup) // 多订单项目没有项目级日期
            {
                Take();
                if (!row.Expanded) Toggle(row);
            }
            else if (StageOf(cell) is { } stage)
            {
                Take();
                MarkStage(row, stage);
            }
        }
        else if (path == "Parts")
        {
            if (row.OrderItem is { } item)
            {
                Take();
                ShowPartsMenu(item, cell);
            }
            else if (row.IsGroup && !row.Expanded)
            {
                Take();
                Toggle(row);
            }
        }
        else if (!row.IsChild)
        {
            if (cell.Column?.Header is string h && h == "客户")
            {
                Take();
                ShowCustomerMenu(row, cell);
            }
            else if (cell.Column?.Header is string h2 && h2 == "标签")
            {
                Take();
                ShowTagMenu(row, cell);
            }
            else if (FieldOf(cell) is { } field && App.Fields.Contains(field))
            {
                Take();
                ShowFieldMenu(row, field, cell);
            }
        }
    }

    private void ShowFieldMenu(ProjectRow row, string field, FrameworkElement target)
    {
        var item = ProjectActions.MenuItem;
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        var current = row.Project.ExtraValue(field);
        // Offers up to 40 values that projects already use for this field, most used first, with
        // the current value checked.
        foreach (var v in _all.Select(i => i.Project.ExtraValue(field))
                     .Where(x => x.Length > 0)
                     .GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(40))
        {
            var m = item(v, () => Change(row, p => p.Extra[field] = v));
            m.IsChecked = v == current;
            menu.Items.Add(m);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        menu.Items.Add(item("其他（输入）…", () =>
        {
            var typed = InputWindow.Ask(this, field, $"“{row.Name}”的{field}：", current);
            if (typed is { Length: > 0 }) Change(row, p => p.Extra[field] = typed);
        }));
        if (current.Length > 0) menu.Items.Add(item("（清空）", () => Change(row, p => p.Extra.Remove(field))));
        menu.Items.Add(new Separator());
        menu.Items.Add(SettingsItem("项目字段"));
        menu.IsOpen = true;
    }

    private void ShowCustomerMenu(ProjectRow row, FrameworkElement target)
    {
        var item = ProjectActions.MenuItem;
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        // Offers up to 40 customers, those with the most projects first and then by name, with the
        // phone after the name when there is one.
        foreach (var c in App.Repository.GetCustomers()
            .OrderByDescending(c => c.ProjectCount).ThenBy(c => c.Customer.Name, StringComparer.CurrentCulture).Take(40))
        {
            var id = c.Customer.Id;
            var m = item(c.Customer.Name + (string.IsNullOrEmpty(c.Customer.Phone) ? "" : "　" + c.Customer.Phone), () => SetCustomer(row, id));
            m.IsChecked = row.Project.CustomerId == id;
            menu.Items.Add(m);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        menu.Items.Add(item("更多 / 新客户…", () =>
        {
            var win = new CustomerWindow(true) { Owner = this };
            if (win.ShowDialog() == true && win.Picked is { } pickedCustomer) SetCustomer(row, pickedCustomer.Id);
        }));
        if (row.Project.CustomerId is not null)
            menu.Items.Add(item("（清空客户）", () => SetCustomer(row, null)));
        menu.Items.Add(new Separator());
        menu.Items.Add(item("客户管理（增删改）…", () =>
        {
            new CustomerWindow(false) { Owner = this }.ShowDialog();
            // Reloads after managing customers, since names or phones shown in the list may have
            // changed.
            Reload(row.Key);
        }));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Uses Reload rather than Change. Change keeps the cached customer name and phone, which would
    /// show the old customer.
    /// </summary>
    private void SetCustomer(ProjectRow row, string? customerId)
    {
        var p = row.Project.Clone();
        p.CustomerId = customerId;
        App.Repository.UpdateProject(p);
        Reload(row.Key);
    }

    private void ShowPartsMenu(OrderListItem item, FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        // Checkable items stay open on click and only edit the local list. The order is written
        // once, when the menu closes.
        var current = item.Order.PartList.ToList();
        var all = App.Parts.Concat(current).Distinct().ToList();
        foreach (var name in all)
        {
            var m = new MenuItem { Header = name, IsCheckable = true, IsChecked = current.Contains(name), StaysOpenOnClick = true };
            m.Click += (_, _) => { if (m.IsChecked) current.Add(name); else current.Remove(name); };
            menu.Items.Add(m);
        }
        // Records which extra action was clicked. It runs in Closed, after the menu has gone.
        string? next = null;
        menu.Items.Add(new Separator());
        var other = new MenuItem { Header = "其他（输入）…" }; other.Click += (_, _) => next = "other"; menu.Items.Add(other);
        if (current.Count > 0) { var clear = new MenuItem { Header = "（清空）" }; clear.Click += (_, _) => current.Clear(); menu.Items.Add(clear); }
        var open = new MenuItem { Header = "设置部位（增删改）…" }; open.Click += (_, _) => next = "settings"; menu.Items.Add(open);
        menu.Closed += (_, _) =>
        {
            if (next == "other")
            {
                var typed = InputWindow.Ask(this, "部位", $"{OrderCaption(item)} 的部位：", "");
                if (typed is { Length: > 0 })
                    current.AddRange(TagText.SplitParts(typed));
            }
            // Known parts come first in App.Parts order, then any others in the order they were
            // added. The order is written only when the joined text differs from what is stored.
            var parts = TagText.JoinParts(all.Concat(current).Distinct().Where(current.Contains));
            if (parts != item.Order.Parts) ChangeOrder(item, o => o.Parts = parts);
            if (next == "settings") OpenSettings("部位");
        };
        menu.IsOpen = true;
    }

    private void ShowTagMenu(ProjectRow row, FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        // Works like the parts menu: ticks change a local set, and the project is written once, on
        // close, only when the joined tags differ.
        var current = row.Project.TagList.ToHashSet();
        foreach (var t in App.Tags.Concat(current).Distinct())
        {
            var m = new MenuItem { Header = t, IsCheckable = true, IsChecked = current.Contains(t), StaysOpenOnClick = true };
            m.Click += (_, _) => { if (m.IsChecked) current.Add(t); else current.Remove(t); };
            menu.Items.Add(m);
        }
        var openSettings = false;
        menu.Items.Add(new Separator());
        var open = new MenuItem { Header = "设置标签（增删改）…" }; open.Click += (_, _) => openSettings = true; menu.Items.Add(open);
        menu.Closed += (_, _) =>
        {
            var tags = TagText.Join(App.Tags.Concat(current).Distinct().Where(current.Contains));
            if (tags != row.Project.Tags) Change(row, p => p.Tags = tags);
            if (openSettings) OpenSettings("标签");
        };
        menu.IsOpen = true;
    }

    private void MarkStage(ProjectRow row, string stage)
    {
        // The dialog starts from the stage's current date, or from nothing if the stage is not
        // set.
        row.Project.Stages.TryGetValue(stage, out var initial);
        var result = DateMarkWindow.Ask(this, row.Name + "　·　" + stage, initial, "取消打勾", null, null);
        if (result == null) return;
        Change(row, p =>
        {
            if (result.Remove) p.Stages.Remove(stage);
            else p.Stages[stage] = result.Date!.Value.ToString("yyyy-MM-dd");
        });
    }

    private static string OrderCaption(OrderListItem item) => item.ProjectName + " " + item.Order.SubNoText;

    /// <summary>
    /// Unlike project stages, an order stage also carries people and a note. Removing the stage
    /// clears them as well.
    /// </summary>
    private void MarkStep(OrderListItem item, string step)
    {
        item.Order.Stages.TryGetValue(step, out var initial);
        var info = new DateMarkWindow.StageInfo(step, item.Order.PeopleOf(step), item.Order.NoteOf(step));
        var result = DateMarkWindow.Ask(this, OrderCaption(item) + "　·　" + step, initial, "取消打勾", null, info);
        if (result == null) return;
        ChangeOrder(item, o =>
        {
            if (result.Remove)
            {
                o.Stages.Remove(step);
                o.SetStageInfo(step, null, null);
            }
            else
            {
                o.Stages[step] = result.Date!.Value.ToString("yyyy-MM-dd");
                o.SetStageInfo(step, result.People, result.Note);
            }
        });
    }

    /// <summary>给批量选中的订单“新建”这个阶段：已经有记录的订单原样不动。</summary>
    private static void MarkNew(ProjectOrder order, string stage, DateMarkWindow.Result result)
    {
        // When the stage already exists, people and note are left untouched too, so a batch never
        // overwrites what was recorded for an order.
        if (!order.Stages.TryAdd(stage, result.Date!.Value.ToString("yyyy-MM-dd"))) return;
        order.SetStageInfo(stage, result.People, result.Note);
    }

    private void MarkFinished(OrderListItem item)
    {
        var order = item.Order;
        // The dialog starts from the shipping date, falls back to today when the order is shipped
        // without a date, and starts empty when it is not shipped.
        var current = order.Finished ? order.FinishedAt?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd") : null;
        var result = DateMarkWindow.Ask(this, OrderCaption(item) + "　·　出货日期", current, "取消出货", "出货日期", null);
        if (result != null) ChangeOrder(item, x => { x.Finished = !result.Remove; x.FinishedAt = result.Remove ? null : result.Date; });
    }

    private void ShowAudit(ProjectRow row)
    {
        var targets = new List<(string Id, string Caption)> { (row.Project.Id, "项目") };
        // Lists the project and every one of its orders, deleted ones included, since OrdersOf is
        // not filtered.
        targets.AddRange(OrdersOf(row.Project.Id).Select(o => (o.Order.Id, "订单 " + o.Order.SubNoText)));
        new AuditWindow($"修改记录：{row.No} {row.Project.Name}（含它的订单）", targets) { Owner = this }.ShowDialog();
    }

    private void ShowOrderAudit(OrderListItem item)
        => new AuditWindow("修改记录：订单 " + (item.Order.OrderNo ?? "未正式") + "（" + OrderCaption(item) + "）",
            [(item.Order.Id, "订单")]) { Owner = this }.ShowDialog();

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the editor that fits the row. Right expands and Left collapses a group row.
        if (e.Key == Key.Enter) { Edit(Selected); e.Handled = true; return; }
        var selected = Selected;
        if (selected is { IsGroup: true } &&
            ((e.Key == Key.Right && !selected.Expanded) || (e.Key == Key.Left && selected.Expanded)))
        { Toggle(selected); e.Handled = true; }
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        => FilterUi.SelectRowUnderMouse(Grid, e);

    private void Grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var menu = Grid.ContextMenu!;
        // The grid's context menu is one shared instance that is refilled each time it opens.
        menu.Items.Clear();

        if (Selected is not { } row)
        {
            // 右键在表格空白处时不显示菜单
            e.Handled = true;
            return;
        }

        // With several rows selected, the batch menu replaces the single-row menu.
        if (SelectedRows.Count > 1) { BuildBatchMenu(menu, SelectedRows); return; }

        var item = ProjectActions.MenuItem;

        if (row.IsChild)
        {
            BuildOrderMenu(menu, row.Child!, bold: true);
            menu.Items.Add(new Separator());
            menu.Items.Add(item("编辑项目…", () => EditProject(row)));
            return;
        }

        BuildProjectMenu(menu, row);
        // A project with exactly one order also gets that order's actions, moved in as a submenu.
        if (row.Single is { } single && !row.Project.IsDeleted)
        {
            menu.Items.Add(new Separator());
            var submenu = new MenuItem { Header = "订单 " + single.Order.SubNoText + "　" + (single.Order.OrderNo ?? "未正式") };
            var cm = new ContextMenu();
            BuildOrderMenu(cm, single, false);
            foreach (var x in cm.Items.OfType<Control>().ToList()) { cm.Items.Remove(x); submenu.Items.Add(x); }
            menu.Items.Add(submenu);
        }
    }

    private void BuildProjectMenu(ContextMenu menu, ProjectRow row)
    {
        var item = ProjectActions.MenuItem;
        var p = row.Project;

        // Deleted projects offer only restore and open folder.
        if (p.IsDeleted)
        {
            menu.Items.Add(item("恢复", () => Restore(row)));
            menu.Items.Add(item("打开目录", () => ProjectActions.OpenFolder(this, p.FolderPath)));
            return;
        }

        // For a single-order project, editing the order is the main action and shows in bold.
        if (row.Single is { } single)
        {
            var editOrder = item("编辑订单（" + single.Order.SubNoText + "）…", () => EditOrder(single));
            editOrder.FontWeight = FontWeights.Bold;
            menu.Items.Add(editOrder);
            menu.Items.Add(item("编辑项目…", () => EditProject(row)));
        }
        else
        {
            var edit = item("编辑项目…", () => EditProject(row));
            edit.FontWeight = FontWeights.Bold;
            menu.Items.Add(edit);
        }
        if (row.IsGroup) menu.Items.Add(item(row.Expanded ? "收起订单" : $"展开订单（{row.Orders.Count}）", () => Toggle(row)));
        menu.Items.Add(new Separator());
        menu.Items.Add(item("打开目录", () => ProjectActions.OpenFolder(this, p.FolderPath)));
        menu.Items.Add(item("打开 Excel", () => OpenExcel(row)));

        var dwgMenu = new MenuItem { Header = "打开 DWG" };
        foreach (var it in ProjectActions.DwgMenuItems(p.FolderPath, row.Single is { } order ? LinkedDwg(order) : null))
            dwgMenu.Items.Add(it);
        menu.Items.Add(dwgMenu);

        menu.Items.Add(item("打开 PDF", () => ProjectActions.OpenPdf(this, p.FolderPath)));
        menu.Items.Add(item("复制目录路径", () => CopyPath(row)));
        menu.Items.Add(new Separator());
        menu.Items.Add(item("新增订单…", () => AddOrder(row)));
        menu.Items.Add(item("结算与回款…", () => OpenMoney(row)));
        menu.Items.Add(item("对账单（报表）", () => ShowStatement(row)));
        menu.Items.Add(new Separator());

        var stages = new MenuItem { Header = "状态（打勾）" };
        // Projects with several orders cannot be marked at project level. Their stages are set on
        // each order.
        if (row.IsGroup)
        {
            stages.Items.Add(new MenuItem { Header = "多个订单：状态在各订单里设置，项目状态自动汇总", IsEnabled = false });
        }
        else
        {
            // 项目列表的状态来自默认订单
            var source = row.Single?.Order.Stages ?? p.Stages;
            foreach (var stage in App.Statuses)
            {
                var isMarked = source.TryGetValue(stage, out var date);
                var stageItem = item(stage + (isMarked ? "　" + date + "（改日期/取消…）" : ""), () =>
                {
                    if (row.Single is { } one) MarkStep(one, stage);
                    else MarkStage(row, stage);
                });
                stageItem.IsChecked = isMarked;
                stages.Items.Add(stageItem);
            }
        }
        menu.Items.Add(stages);

        var tags = new MenuItem { Header = "标签" };
        foreach (var tag in App.Tags)
        {
            var has = p.TagList.Contains(tag);
            // The click adds or removes the tag, depending on whether it was present when the menu
            // was built.
            var tagItem = item(tag, () => Change(row, x =>
                x.Tags = TagText.Join(has ? x.TagList.Where(t => t != tag) : x.TagList.Append(tag))));
            tagItem.IsChecked = has;
            tags.Items.Add(tagItem);
        }
        menu.Items.Add(tags);
        menu.Items.Add(p.Settled ? item("取消清账", () =>
        {
            // Runs ApplySettledAmount with null before the settled flag is cleared. The Reload
            // afterwards is needed because Change keeps the cached money figures.
            App.Repository.ApplySettledAmount(p.Id, DateOnly.FromDateTime(DateTime.Today), null);
            Change(row, x => { x.Settled = false; x.SettledAt = null; });
            // 重新读取，让回款金额跟着刷新
            Reload(row.Key);
        }) : item("标记已清账（结算日期为今天）",
            () => Change(row, x => { x.Settled = true; x.SettledAt = DateOnly.FromDateTime(DateTime.Today); })));
        menu.Items.Add(new Separator());
        menu.Items.Add(item("修改记录…", () => ShowAudit(row)));
        menu.Items.Add(item("删除项目…", () => Delete(row)));
    }

    private void BuildOrderMenu(ItemsControl menu, OrderListItem order, bool bold)
    {
        var item = ProjectActions.MenuItem;
        var data = order.Order;
        var folder = order.ProjectFolder;

        // A deleted order, or an order of a deleted project, offers only restore. Restore is
        // disabled while the project is deleted.
        if (data.IsDeleted || order.ProjectDeleted)
        {
            var restore = item(order.ProjectDeleted ? "（所属项目已删除，请先恢复项目）" : "恢复订单", () => RestoreOrder(order));
            restore.IsEnabled = !order.ProjectDeleted;
            menu.Items.Add(restore);
            return;
        }

        var editItem = item("编辑订单…", () => EditOrder(order));
        if (bold) editItem.FontWeight = FontWeights.Bold;
        menu.Items.Add(editItem);
        menu.Items.Add(new Separator());

        var dwgMenu = new MenuItem { Header = "打开 DWG" };
        foreach (var it in ProjectActions.DwgMenuItems(folder, LinkedDwg(order)))
            dwgMenu.Items.Add(it);
        menu.Items.Add(dwgMenu);
        menu.Items.Add(item("关联 DWG…", () => LinkDwg(order)));
        // Unlinking the drawing is offered only when a path is stored.
        if (!string.IsNullOrEmpty(data.DwgPath))
            menu.Items.Add(item("取消关联 DWG", () => ChangeOrder(order, x => x.DwgPath = null)));
        if (data.IsDraft)
            menu.Items.Add(item("转为正式（生成编号）", () => ChangeOrder(order, x => x.IsDraft = false)));

        menu.Items.Add(new Separator());

        var stages = new MenuItem { Header = "状态（打勾）" };
        foreach (var stage in App.Statuses)
        {
            var date = data.Stages.GetValueOrDefault(stage);
            var stageItem = item(stage + (date != null ? "　" + date + "（改日期/取消…）" : ""), () => MarkStep(order, stage));
            stageItem.IsChecked = date != null;
            stages.Items.Add(stageItem);
        }
        menu.Items.Add(stages);
        menu.Items.Add(item(data.Finished ? $"出货日期　{data.FinishedAt:yyyy-MM-dd}（改日期/取消…）" : "标记已出货…", () => MarkFinished(order)));
        menu.Items.Add(new Separator());
        menu.Items.Add(item("用料与库存…", () => OpenMaterial(order)));
        menu.Items.Add(item("修改记录…", () => ShowOrderAudit(order)));
        menu.Items.Add(item("删除订单…", () => DeleteOrder(order)));
    }

    private ProjectRow? RequireSelected()
    {
        // Shows a message when nothing is selected, and returns the selection, which may be null.
        if (Selected == null) System.Windows.MessageBox.Show(this, "请先选中一个项目或订单。", AppName);
        return Selected;
    }

    private OrderListItem? RequireOrder()
    {
        if (RequireSelected() is not { } row) return null;
        // The message tells apart a project with several orders, where one must be expanded and
        // picked, from a project without orders.
        if (row.OrderItem == null)
            System.Windows.MessageBox.Show(this,
                row.IsGroup ? "这个项目有多个订单，请先点“+”展开，选中其中一个订单。" : "这个项目还没有订单。", AppName);
        return row.OrderItem;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) ProjectActions.OpenFolder(this, row.Project.FolderPath); }

    private void OpenExcel_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) OpenExcel(row); }

    /// <summary>
    /// Turns the stored drawing path into a full path using the project folder. It is null when no
    /// drawing is linked.
    /// </summary>
    private static string? LinkedDwg(OrderListItem item)
        => FileLocator.ResolveStoredPath(item.ProjectFolder, item.Order.DwgPath);

    private void OpenDwg_Click(object sender, RoutedEventArgs e)
    {
        if (RequireSelected() is not { } row) return;
        if (row.OrderItem is { } order && LinkedDwg(order) is { } dwg)
        {
            // A linked drawing that still exists is opened. If it is missing, the user is told and
            // the newest drawing in the project folder opens instead.
            if (File.Exists(dwg)) { Shell.Open(dwg); return; }
            System.Windows.MessageBox.Show(this, "关联的 DWG 找不到了：\n" + dwg + "\n\n将打开项目的 DWG。可以用“关联 DWG”重新选择。", AppName);
        }
        ProjectActions.OpenLatestDwg(this, row.Project.FolderPath);
    }

    private void DwgMore_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) ProjectActions.ShowDwgMenu(DwgMoreButton, row.Project.FolderPath, row.OrderItem is { } o ? LinkedDwg(o) : null); }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) ProjectActions.OpenPdf(this, row.Project.FolderPath); }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) CopyPath(row); }

    private void Edit_Click(object sender, RoutedEventArgs e) => Edit(RequireSelected());
    private void EditProject_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) EditProject(row); }
    private void AddOrder_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) AddOrder(row); }
    private void LinkDwg_Click(object sender, RoutedEventArgs e)
    { if (RequireOrder() is { } order) LinkDwg(order); }
    private void Material_Click(object sender, RoutedEventArgs e)
    { if (RequireOrder() is { } order) OpenMaterial(order); }
    private void Money_Click(object sender, RoutedEventArgs e)
    { if (RequireSelected() is { } row) OpenMoney(row); }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (RequireSelected() is not { } row) return;
        // Order rows delete or restore the order. Project rows delete or restore the project,
        // depending on whether it is deleted.
        if (row.IsChild)
        {
            if (row.IsDeletedRow) RestoreOrder(row.Child!);
            else DeleteOrder(row.Child!);
        }
        else if (row.Project.IsDeleted) Restore(row);
        else Delete(row);
    }

    private void Change(ProjectRow row, Action<Project> change)
    {
        // Writes the project, then replaces its cached entry in _all, keeping the customer fields
        // and money, and refilters without reading the database. Changes that affect customer or
        // money must Reload instead.
        var p = row.Project.Clone();
        change(p);
        App.Repository.UpdateProject(p);
        var index = _all.FindIndex(i => i.Project.Id == p.Id);
        if (index >= 0)
        {
            var old = _all[index];
            _all[index] = new ProjectListItem
            {
                Project = p,
                CustomerName = old.CustomerName,
                CustomerPhone = old.CustomerPhone,
                Money = old.Money
            };
        }
        ApplyFilter(row.Key);
    }

    private void ChangeOrder(OrderListItem item, Action<ProjectOrder> change)
    {
        // Reads the order with its lines again, changes a clone and writes both. Reload with the
        // order key keeps that order selected.
        var got = App.Repository.GetOrder(item.Order.Id);
        if (got is not var (o, lines)) return;
        var x = o.Clone();
        change(x);
        App.Repository.UpdateOrder(x, lines);
        Reload("O:" + x.Id);
    }

    private void OpenExcel(ProjectRow row)
    {
        // ProjectActions returns a chosen workbook path when one should be remembered, and it is
        // then stored on the project.
        if (ProjectActions.OpenExcel(this, row.Project) is { } chosen)
            Change(row, x => x.ExcelPath = chosen);
    }

    private void CopyPath(ProjectRow row)
    { System.Windows.Clipboard.SetText(row.Project.FolderPath); StatusText.Text = "已复制：" + row.Project.FolderPath; }

    private void Edit(ProjectRow? row)
    {
        if (row == null) return;
        // Single-order rows and order rows edit the order. Group rows and projects without orders
        // edit the project.
        if (row.OrderItem is { } order && !row.IsGroup) EditOrder(order);
        else EditProject(row);
    }

    private void EditProject(ProjectRow row)
    {
        if (row.Project.IsDeleted)
        {
            System.Windows.MessageBox.Show(this, "这是已删除的项目，请先右键“恢复”。", AppName);
            return;
        }
        // The editor gets a clone, so cancelling leaves the cached project unchanged.
        if (new ProjectEditWindow(row.Project.Clone(), row.ListItem.CustomerName, row.ListItem.CustomerPhone) { Owner = this }.ShowDialog() == true)
            Reload(row.Key);
    }

    private void EditOrder(OrderListItem item)
    {
        if (item.Order.IsDeleted || item.ProjectDeleted)
        {
            System.Windows.MessageBox.Show(this, "这是已删除的订单，请先右键“恢复”。", AppName);
            return;
        }
        if (OrderEditWindow.ForEdit(this, item.Order.Id)) Reload("O:" + item.Order.Id);
    }

    private void AddOrder(ProjectRow row)
    {
        if (row.Project.IsDeleted)
        {
            System.Windows.MessageBox.Show(this, "这是已删除的项目，请先恢复。", AppName);
            return;
        }
        // The project is marked expanded so the new order is visible, and is then selected through
        // its key.
        if (OrderEditWindow.ForNew(this, row.Project.Id, out var orderId))
        {
            _expanded.Add(row.Project.Id);
            _collapsed.Remove(row.Project.Id);
            Reload("O:" + orderId);
        }
    }

    private void LinkDwg(OrderListItem item)
    {
        var path = ProjectActions.PickDwg(this, item.ProjectFolder);
        // The picked file is stored in the form FileLocator.ToStoredPath produces from the project
        // folder and the file. LinkedDwg uses the same folder to turn it back.
        if (path != null) ChangeOrder(item, o => o.DwgPath = FileLocator.ToStoredPath(item.ProjectFolder, path));
    }

    /// <summary>打开用料与库存窗口</summary>
    private void OpenMaterial(OrderListItem item)
    {
        var window = new OrderMaterialWindow(item) { Owner = this };
        window.ShowDialog();
        // The detail panel is refreshed only when the window reports a change.
        if (window.Changed) ShowDetail();
    }

    private void DeleteOrder(OrderListItem item)
    {
        if (System.Windows.MessageBox.Show(this, $"删除订单 {item.Order.OrderNo ?? "未正式"}（{OrderCaption(item)}）？\n\n勾选“已删除”可以找到并恢复。小号不会被重新使用。",
                AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            App.Repository.DeleteOrder(item.Order.Id);
            // Selects the project afterwards, since the deleted order's row leaves the normal
            // list.
            Reload("P:" + item.Order.ProjectId);
        }
    }

    private void RestoreOrder(OrderListItem item)
    {
        // Restores the order, then tells the user how to see it, since it may be filtered out
        // while "已删除" is checked.
        App.Repository.RestoreOrder(item.Order.Id);
        Reload("O:" + item.Order.Id);
        StatusText.Text = "已恢复订单 " + OrderCaption(item) + "。取消勾选“已删除”即可在列表中看到。";
    }

    private void ShowStatement(ProjectRow row)
    {
        Tabs.SelectedItem = ReportTab;
        // Switches to the report tab and shows the statement for this project.
        ReportsView.ShowStatement(row.Project.Id);
    }

    private void OpenMoney(ProjectRow row)
    {
        new MoneyWindow(row.Project.Id) { Owner = this }.ShowDialog();
        // Always reloads after the money window closes, so settlement and payment figures in the
        // list are read again.
        Reload(row.Key);
    }

    private void Delete(ProjectRow row)
    {
        if (System.Windows.MessageBox.Show(this, "从软件中删除项目“" + row.Project.Name + "”（含它的订单）？\n\n只删除软件里的记录，项目目录和文件不受影响。\n以后勾选“已删除”可以找到它并恢复；重新导入时不会再自动登记。",
                AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // A soft delete, after confirmation. The folder on disk is not touched.
            App.Repository.DeleteProject(row.Project.Id);
            Reload();
        }
    }

    private void Restore(ProjectRow row)
    {
        App.Repository.RestoreProject(row.Project.Id);
        Reload(row.Key);
        StatusText.Text = "已恢复“" + row.Project.Name + "”。取消勾选“已删除”即可在列表中看到。";
    }

    private void ShowLicense()
    {
        var s = LicenseGate.Current;
        // Writable licenses show the holder, or the status text when there is no holder, in green.
        // Read-only shows a lock and red, and the title gets the read-only mark.
        LicenseButton.Content = s.CanWrite ? (string.IsNullOrEmpty(s.Holder) ? s.Text : s.Holder) : "🔒 " + s.Text;
        LicenseButton.Foreground = s.CanWrite ? new SolidColorBrush(Color.FromRgb(31, 122, 77)) : Brushes.Firebrick;
        LicenseButton.ToolTip = string.Join("\n", new[] { s.Text, s.Detail.Trim(), "点击查看授权、登录" }.Where(t => t.Length > 0));
        Title = s.CanWrite ? AppTitle : AppTitle + "（只读）";
    }

    private void License_Click(object sender, RoutedEventArgs e)
        => new LicenseWindow { Owner = this }.ShowDialog();

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Creating needs write permission.
        if (!App.RequireWrite(this)) return;
        var window = new ProjectEditWindow(null, null, null) { Owner = this };
        if (window.ShowDialog() == true)
        {
            var keepKey = "P:" + window.ProjectId;
            // 项目没有订单时立即新建一个空的，避免出现没有订单信息的项目
            var repo = App.Repository;
            // If the new project has no order yet, an empty one is added with the project's order
            // date, or today, and selected.
            if (repo.GetOrders().All(o => o.Order.ProjectId != window.ProjectId))
            {
                var first = new ProjectOrder { ProjectId = window.ProjectId, OrderDate = repo.GetProject(window.ProjectId)?.OrderDate ?? DateOnly.FromDateTime(DateTime.Today) };
                repo.InsertOrder(first, []);
                keepKey = "O:" + first.Id;
            }
            Tabs.SelectedItem = ProjectTab;
            Reload(keepKey);
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(this)) return;
        var menu = new ContextMenu { PlacementTarget = ImportButton, Placement = PlacementMode.Bottom };
        // The menu offers three ways to import: scan the root by year folders, import each
        // subfolder of a chosen folder, or import one folder as one project.
        menu.Items.Add(ProjectActions.MenuItem($"扫描项目根目录（{App.Settings.FromYear} 年起的年份目录）", () => RunImport(null, false)));
        menu.Items.Add(ProjectActions.MenuItem("选一个文件夹，把里面的每个子文件夹作为项目导入…", () => PickAndImport(children: true)));
        menu.Items.Add(ProjectActions.MenuItem("把一个文件夹作为一个项目导入…", () => PickAndImport(children: false)));
        menu.IsOpen = true;
    }

    private void PickAndImport(bool children)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = children ? "选择文件夹（里面的每个子文件夹作为一个项目）" : "选择要作为项目导入的文件夹"
        };
        // The folder dialog starts in the project root when that root exists.
        if (Directory.Exists(App.Settings.RootPath)) dialog.InitialDirectory = App.Settings.RootPath;
        if (dialog.ShowDialog(this) == true) RunImport(dialog.FolderName, children);
    }

    /// <summary>预览后确认再写入。取消时不会改动数据库。</summary>
    private void RunImport(string? folder, bool children)
    {
        var settings = App.Settings;
        FolderScanResult scan;
        try
        {
            // With no folder, the configured root is scanned from FromYear on. Otherwise the
            // chosen folder is scanned. Both skip excluded names and folders already registered.
            scan = folder == null
                ? FolderImporter.Scan(settings.RootPath, settings.FromYear, settings.ExcludePattern,
                    App.Repository.GetProjectFolders())
                : FolderImporter.ScanFolder(folder, children, settings.ExcludePattern,
                    App.Repository.GetProjectFolders());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            System.Windows.MessageBox.Show(this, ex.Message + "\n\n请在“设置”中检查项目根目录。", AppName,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var scope = folder != null
            ? folder
            : scan.Years.Count == 0 ? "（没有找到年份目录）" : string.Join("、", scan.Years.Select(y => y + "年"));
        var deletedNote = scan.PreviouslyDeleted.Count > 0
            ? $"\n另有 {scan.PreviouslyDeleted.Count} 个是之前删除的，不再登记；需要时勾选“已删除”，右键恢复。"
            : "";

        // With nothing new, a summary is shown and nothing is written.
        if (scan.NewFolders.Count == 0)
        {
            System.Windows.MessageBox.Show(this,
                $"扫描范围：{scope}\n没有需要新登记的项目（已登记 {scan.AlreadyRegistered.Count} 个）。{deletedNote}", AppName);
            return;
        }

        // Counts the new folders without an order date, for the summary.
        var noDate = scan.NewFolders.Count(c => c.OrderDate == null);
        var message = (folder == null ? $"扫描范围：{settings.RootPath}\n年份：{scope}\n\n" : "扫描范围：" + folder + "\n\n")
            + $"将新登记 {scan.NewFolders.Count} 个项目"
            + (noDate > 0 ? $"（其中 {noDate} 个目录名没有日期，可之后在编辑里补填）" : "") + "\n"
            + $"已登记跳过 {scan.AlreadyRegistered.Count} 个，排除 {scan.Excluded.Count} 个（模板、资料等目录）。{deletedNote}\n\n"
            + "只读取目录名，不会改动、移动或写入任何文件。继续吗？";
        if (System.Windows.MessageBox.Show(this, message, "导入项目", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;

        // Only new folders are registered. Previously deleted ones stay deleted.
        FolderImporter.Import(App.Repository, scan.NewFolders);
        Tabs.SelectedItem = ProjectTab;
        Reload();
        StatusText.Text = $"已登记 {scan.NewFolders.Count} 个项目。　" + StatusText.Text;
    }

    private void Customers_Click(object sender, RoutedEventArgs e)
    { new CustomerWindow(false) { Owner = this }.ShowDialog(); Reload(); }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // 优先打开 HTML 版操作手册，其次 PDF；同类取最新的。
        var file = dir.GetFiles("*操作手册*.html")
            .Concat(dir.GetFiles("*操作手册*.pdf"))
            .OrderBy(f => f.Extension.Equals(".html", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenByDescending(f => f.LastWriteTime)
            .FirstOrDefault();
        if (file == null) { System.Windows.MessageBox.Show(this, "没有找到操作手册。请把“RALTAZA_单机版V1.4_操作手册.html”放在程序所在的文件夹：\n" + dir.FullName, AppName); return; }
        Shell.Open(file.FullName);
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings(null);

    private void OpenSettings(string? tab)
    {
        // Widths are saved first because a confirmed settings dialog rebuilds the columns.
        SaveLayout();
        var window = new SettingsWindow { Owner = this };
        if (tab != null) window.SelectTab(tab);
        if (window.ShowDialog() == true)
        {
            // 重新读取列表设置，重建列和筛选。
            App.ReloadLists();
            BuildColumns();
            Reload();
        }
    }

    /// <summary>
    /// Menu item that opens settings on the named tab.
    /// </summary>
    private MenuItem SettingsItem(string tab)
        => ProjectActions.MenuItem("设置" + tab + "（增删改）…", () => OpenSettings(tab));
}
