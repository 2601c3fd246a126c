/*
 * Defines the order table's column catalogue and builds a DataGrid's columns from it.
 * ProjectColumns joins the fixed base, middle and tail lists with one mark column per status and
 * one column per custom field, and BuildColumns turns each visible entry into a DataGridTextColumn
 * with its alignment, minimum width and a saved or Auto width. BuildColumns saves the current
 * widths under widthPrefix before rebuilding, and CapAutoWidths later runs at idle time to fix
 * Auto columns to measured content widths. Mark columns are recorded in a weak table so that width
 * saving skips them and width capping pins them. Three converters render a ✓-prefixed completion
 * value as a tint, a short month.day text and a tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace CydaRel;

/// <summary>
/// 订单表格的列布局和列宽：列清单、显示列的构建、完成标记列的底色与提示、
/// 自动列按内容放宽、列宽保存和命中格子。
/// </summary>
public static class Layout
{
    /// <summary>
    /// These are header names used as filter keys; YearFilter heads FilterNames and maps through
    /// FilterColumn to the order-date column.
    /// </summary>
    public const string NameColumn = "项目名称";
    public const string ExpanderPath = "Expander";
    public const string YearFilter = "日期";
    public const string StatusFilter = "状态";
    public const string TagFilter = "标签";

    /// <summary>基本列清单，在状态列之前。</summary>
    public static readonly Column[] BaseColumns =
    [
        new("序号", "No", 80, "NoSortKey"),
        new("下单日期", "Date", 90),
        new("出货日期", "FinishedText", 60, Mark: true),
        new("客户", "Customer", 100),
        new("项目名称", "Name", new DataGridLength(2, DataGridLengthUnitType.Star)),
        new("订单数", "OrderCount", 55, "Money.OrderCount", true),
        new("订单编号", "OrderNo", 100, "OrderNoSortKey"),
        new("部位", "Parts", 90),
        new("材料", "Material", new DataGridLength(2, DataGridLengthUnitType.Star)),
        new("关联DWG", "Dwg", 100),
        new("状态", "Status", 70),
    ];

    /// <summary>清账与金额列：在状态列之后、自定义字段列之前。</summary>
    public static readonly Column[] MiddleColumns =
    [
        new("清账", "SettledText", 50),
        new("备注", "Note", new DataGridLength(2, DataGridLengthUnitType.Star)),
        new("订单金额", "OrderAmount", 90, "OrderAmountValue", true),
        new("结算金额", "SettlementAmount", 90, "SettlementValue", true),
        new("已收", "Paid", 90, "PaidValue", true),
        new("余额", "Balance", 90, "BalanceValue", true),
        new("电话", "Phone", 110),
        new("标签", "Tags", 110),
    ];

    /// <summary>尾列：自定义字段列之后。</summary>
    public static readonly Column[] TailColumns =
    [
        new("小号", "SubNo", 50, "SubNoValue"),
        new("结算日期", "SettledDate", 90),
        new("目录", "Folder", new DataGridLength(3, DataGridLengthUnitType.Star)),
    ];

    /// <summary>默认隐藏的列。</summary>
    public static readonly string[] DefaultHidden = ["电话", "标签", "小号", "结算日期", "目录"];

    /// <summary>
    /// These are the check-box filter names in display order; FilterNames puts YearFilter in front
    /// of them.
    /// </summary>
    public static readonly string[] CheckFilters = ["未正式", "未出货", "已出货", "未清账", "已清账", "待处理", "已删除"];

    /// <summary>
    /// Maps a filter name to the header of the column it relates to; 待处理, 已删除 and the status and
    /// tag filters have no entry here.
    /// </summary>
    public static readonly Dictionary<string, string> FilterColumn = new()
    {
        ["未正式"] = "订单编号",
        ["未出货"] = "出货日期",
        ["已出货"] = "出货日期",
        ["未清账"] = "清账",
        ["已清账"] = "清账",
        ["日期"] = "下单日期",
    };

    /// <summary>
    /// Text in these columns is left-aligned; a header that is neither listed here nor flagged
    /// Right is centred.
    /// </summary>
    private static readonly HashSet<string> LeftColumns = ["项目名称", "项目名称", "备注", "目录", "材料", "名称", "部位"];

    /// <summary>
    /// Each header's minimum width; a header without an entry gets 36 in BuildColumns, and mark
    /// columns are set to 38 instead.
    /// </summary>
    private static readonly Dictionary<string, double> FixedMinWidths = new()
    {
        ["序号"] = 70,
        ["编号"] = 70,
        ["项目编号"] = 70,
        ["日期"] = 92,
        ["出货日期"] = 92,
        ["结算日期"] = 92,
        ["项目序号"] = 70,
        ["订单金额"] = 82,
        ["结算金额"] = 82,
        ["已收"] = 82,
        ["余额"] = 82,
        ["订单编号"] = 112,
        ["小号"] = 44,
        ["项目名称"] = 150,
        ["材料"] = 90,
        ["客户"] = 56,
        ["下单日期"] = 92,
    };

    /// <summary>设置窗口里按显示顺序列出的列名。</summary>
    public static IEnumerable<string> ColumnNames() =>
        BaseColumns.Select(c => c.Header).Concat(App.Statuses).Concat(MiddleColumns.Select(c => c.Header)).Concat(App.Fields).Concat(TailColumns.Select(c => c.Header));

    /// <summary>显示列：展开符列、基本列、状态列、清账与金额列、自定义字段列、尾列。</summary>
    public static IEnumerable<Column> ProjectColumns() =>
        new[] { new Column("", ExpanderPath, new DataGridLength(28)) }
            .Concat(BaseColumns)
            .Concat(App.Statuses.Select(s => new Column(s, "[@" + s + "]", DataGridLength.Auto, Mark: true)))
            .Concat(MiddleColumns)
            .Concat(App.Fields.Select(f => new Column(f, "[" + f + "]", DataGridLength.Auto)))
            .Concat(TailColumns);

    /// <summary>按显示顺序的勾选项名，日期在最前。</summary>
    public static IEnumerable<string> FilterNames() => new[] { YearFilter }.Concat(CheckFilters);

    /// <summary>
    /// Each call builds a new TextBlock style with vertical centring, ellipsis trimming and a
    /// 4-pixel side margin; the expander and mark styles start from it and add their own setters.
    /// </summary>
    private static Style TextStyle(TextAlignment alignment)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, alignment));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
        return style;
    }

    /// <summary>按列清单整建一个表格的全部列。</summary>
    public static void BuildColumns(DataGrid grid, IEnumerable<Column> columns, ICollection<string> hidden, string alwaysShow, string widthPrefix)
    {
        // Widths are saved before Clear so that a rebuild, for example after hiding a column,
        // reads back the user's current widths from settings rather than older ones.
        SaveWidths(grid, widthPrefix);
        grid.Columns.Clear();
        var leftStyle = TextStyle(TextAlignment.Left);
        var rightStyle = TextStyle(TextAlignment.Right);
        var centerStyle = TextStyle(TextAlignment.Center);
        // Keys are widthPrefix plus header, so grids that use different prefixes keep separate
        // widths for the same header.
        var savedWidths = App.Settings.ColumnWidths;
        foreach (var column in columns)
        {
            // The alwaysShow column is built even when it appears in hidden.
            if (column.Header != alwaysShow && hidden.Contains(column.Header))
            {
                continue;
            }

            // Sorting uses SortPath when one is given, such as NoSortKey for 序号; the Right flag
            // takes precedence over the left-aligned list.
            var built = new DataGridTextColumn { Header = column.Header, Binding = new Binding(column.Path), SortMemberPath = column.SortPath ?? column.Path, ElementStyle = column.Right ? rightStyle : LeftColumns.Contains(column.Header) ? leftStyle : centerStyle, MinWidth = FixedMinWidths.TryGetValue(column.Header, out var minWidth) ? minWidth : 36 };
            if (column.Mark)
            {
                // 完成标记列：只显示月.日，底色和提示来自单元格样式。
                built.Binding = new Binding(column.Path) { Converter = (IValueConverter)Application.Current.FindResource("MarkHide") };
                built.CellStyle = MarkCellStyle(column.Path);
                built.ElementStyle = MarkTextStyle;
                // The column starts at header width; CapAutoWidths later pins it to its rendered
                // width, because SizeToHeader is not Auto and so contributes no content
                // measurement.
                built.Width = DataGridLength.SizeToHeader;
                built.MinWidth = 38;
                // Recording the column lets SaveWidths skip it and CapAutoWidths pin it; the weak
                // table holds no reference that would keep cleared columns alive.
                MarkColumns.AddOrUpdate(built, true);
            }
            else
            {
                // A saved width is never allowed below MinWidth, so a saved 50 for 客户 becomes 56;
                // the alwaysShow column always starts as Auto and ignores any saved width.
                built.Width = column.Header != alwaysShow && savedWidths.TryGetValue(widthPrefix + column.Header, out var width)
                    ? new DataGridLength(Math.Max(width, built.MinWidth))
                    : DataGridLength.Auto;
            }

            grid.Columns.Add(built);
        }

        // 展开的列压成最窄带符号的格子。
        foreach (var column in grid.Columns.Where(c => c.SortMemberPath == ExpanderPath))
        {
            column.Width = new DataGridLength(28);
            column.MinWidth = 28;
            column.CanUserResize = false;
            column.CanUserSort = false;
            if (column is DataGridTextColumn expander)
            {
                expander.ElementStyle = ExpanderStyle;
            }
        }

        FilterUi.AddCheckColumn(grid);
        // A stored row height of 100 is applied as 80, and one of 12 as 20.
        grid.RowHeight = Math.Clamp(App.Settings.RowHeight, 20, 80);
    }

    /// <summary>展开符列的文本样式：粗体蓝色、手形光标。</summary>
    private static Style CreateExpanderStyle()
    {
        var style = TextStyle(TextAlignment.Center);
        style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 16.0));
        style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(43, 91, 158))));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, "展开 / 收起这个项目的订单"));
        return style;
    }

    /// <summary>
    /// The text is smaller and dark red, with no trimming and a 1-pixel margin, so a short date
    /// such as 12.31 shows whole in a narrow column.
    /// </summary>
    private static Style CreateMarkTextStyle()
    {
        var style = TextStyle(TextAlignment.Center);
        style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 10.5));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(139, 26, 26))));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(1, 0, 1, 0)));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.None));
        return style;
    }

    /// <summary>完成标记格的样式：完成时着底色，白色外框隔开相邻格，选中时保持底色并显示选中框。</summary>
    private static Style MarkCellStyle(string path)
    {
        // The tint binds to the same path as the cell text, so it changes whenever the mark value
        // changes.
        var background = new Binding(path) { Converter = (IValueConverter)Application.Current.FindResource("MarkBackground") };
        // 状态列（[@状态]）的提示绑 [?状态]；其余标记列用 MarkTip 转换。
        Binding tip;
        // For a status path "[@X]", path[2..] is "X]", so the tooltip binds "[?X]"; other mark
        // columns, such as FinishedText, go through the MarkTip converter.
        if (!path.StartsWith("[@", StringComparison.Ordinal))
        {
            tip = new Binding(path) { Converter = (IValueConverter)Application.Current.FindResource("MarkTip") };
        }
        else
        {
            tip = new Binding("[?" + path[2..]);
        }

        // The style is based on the application's default cell style, so that style's other
        // setters still apply.
        var style = new Style(typeof(DataGridCell), (Style)Application.Current.FindResource(typeof(DataGridCell)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, tip));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.White));
        // White borders of 3 at the top and bottom and 1 at the sides leave a visible gap between
        // neighbouring tinted cells.
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1, 3, 1, 3)));
        // Selection sets the background again so the tint stays visible, and only the border
        // colour marks the selected cell.
        var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, background));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, (Brush)Application.Current.FindResource("SelectedRowBrush")));
        style.Triggers.Add(selected);
        return style;
    }

    /// <summary>按内容放宽自动列（最宽 360 像素）；标记列固定为量出的宽度。在界面空闲时执行。</summary>
    public static void CapAutoWidths(DataGrid grid, string widthPrefix)
    {
        // The work is deferred to ApplicationIdle so that layout has produced ActualWidth values;
        // any column still at 0 is left unchanged.
        grid.Dispatcher.BeginInvoke(() =>
        {
            foreach (var column in grid.Columns)
            {
                if (column.ActualWidth <= 0)
                {
                    continue;
                }

                var width = column.ActualWidth;
                // Auto columns take the larger of their rendered width and their measured content,
                // rounded up: a column 80.2 wide with content measuring 120.4 gets 121. Other
                // columns measure as their actual width.
                var measured = Math.Ceiling(Math.Max(width, column.Width.IsAuto ? ContentWidth(grid, column) : 0));
                if (MarkColumns.TryGetValue(column, out _))
                {
                    column.Width = new DataGridLength(measured);
                }
                else if (column.Width.IsAuto)
                {
                    // The width is capped at 360, so content measuring 500 gives 360. Once the
                    // width is absolute, the column is no longer Auto, so a later call leaves it
                    // alone and SaveWidths will store it.
                    column.Width = new DataGridLength(Math.Min(360, measured));
                }
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>一列的内容之宽：表头文字宽 + 24，与各行文本宽 + 18 中的最大者。</summary>
    private static double ContentWidth(DataGrid grid, DataGridColumn column)
    {
        // Only text columns with a non-empty binding path are measured; any other column returns
        // 0, so the caller keeps its actual width.
        if (column is not DataGridTextColumn { Binding: Binding { Path.Path: { Length: > 0 } path } })
        {
            return 0;
        }

        // Both the header and the rows are measured in SemiBold at the grid's font size and DPI.
        var typeface = new Typeface(grid.FontFamily, grid.FontStyle, FontWeights.SemiBold, grid.FontStretch);
        var dpi = VisualTreeHelper.GetDpi(grid).PixelsPerDip;
        double Measure(string s) => new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, grid.FontSize, Brushes.Black, dpi).WidthIncludingTrailingWhitespace;

        // The header gets 24 pixels of padding and each cell gets 18; cells with empty text are
        // not measured.
        var width = Measure(column.Header as string ?? "") + 24;
        // Only ProjectRow items are measured; items of any other type are skipped.
        foreach (var project in grid.Items.OfType<ProjectRow>())
        {
            // A bracketed path such as "[@X]" or "[field]" has its brackets stripped and is read
            // through the row indexer as "@X" or "field"; any other path is read through
            // MainWindow.RowText.
            var t = path.StartsWith('[') && path.EndsWith(']') ? project[path[1..^1]] : MainWindow.RowText(project, path);
            if (t.Length > 0)
            {
                width = Math.Max(width, Measure(t) + 18);
            }
        }

        return width;
    }

    /// <summary>保存当前实际列宽（只存绝对宽度的列，标记列不存）。</summary>
    public static void SaveWidths(DataGrid grid, string widthPrefix)
    {
        foreach (var column in grid.Columns)
        {
            // Auto and star columns, header-less columns and mark columns are skipped; widths are
            // rounded to whole pixels, so 120.6 is stored as 121.
            if (column.Header is string header && header.Length > 0 && column.ActualWidth > 0 && column.Width.IsAbsolute && !MarkColumns.TryGetValue(column, out _))
            {
                App.Settings.ColumnWidths[widthPrefix + header] = Math.Round(column.ActualWidth);
            }
        }
    }

    /// <summary>沿可视树/逻辑树向上找到所在的单元格。</summary>
    public static DataGridCell? CellAt(DependencyObject? source)
    {
        // Visual and Visual3D nodes follow their visual parent, while other nodes, such as a Run
        // inside a TextBlock, follow their logical parent. The method returns null if no cell is
        // found above the source.
        while (source != null && source is not DataGridCell)
        {
            source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }

        return source as DataGridCell;
    }

    /// <summary>一列的定义：表头、绑定路径、宽度、排序路径、右对齐、是否完成标记列。</summary>
    public sealed record Column(string Header, string Path, DataGridLength Width, string? SortPath = null, bool Right = false, bool Mark = false);

    /// <summary>
    /// Columns are used as keys only for membership; the stored value is never read.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGridColumn, object> MarkColumns = new();
    /// <summary>
    /// Built once and shared by every mark column in every grid.
    /// </summary>
    private static readonly Style MarkTextStyle = CreateMarkTextStyle();
    private static readonly Style ExpanderStyle = CreateExpanderStyle();
}

/// <summary>完成标记（以 ✓ 开头）的格子着底色，否则透明。</summary>
public sealed class MarkBackgroundConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// The brush is frozen once and shared by every tinted cell.
    /// </summary>
    public static readonly Brush Done = Freeze(new SolidColorBrush(Color.FromRgb(246, 193, 188)));

    /// <summary>
    /// Any value that is not a string starting with ✓, including null, gives a transparent
    /// background.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value is string s && s.StartsWith('✓') ? Done : Brushes.Transparent;
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}

/// <summary>列表里的完成日：只留月和日并去掉前导零（"✓ 2026-05-08" → "5.8"），未完成时为空。</summary>
public sealed class MarkHideConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// "✓ 2026-11-30" trims to "2026-11-30", and the last two dash parts "11" and "30" join as
    /// "11.30". A bare "✓" gives an empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value is string s && s.StartsWith('✓') ? string.Join(".", s.TrimStart('✓', ' ').Split('-').TakeLast(2).Select(p => p.TrimStart('0'))) : "";
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>完成标记格的提示：已完成时显示完整完成日，否则提示单击打勾。</summary>
public sealed class MarkTipConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Only the ✓ and leading spaces are removed, so the tooltip shows the full date text as
    /// stored.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is string s && s.StartsWith('✓')
            ? "完成：" + s.TrimStart('✓', ' ') + "（单击可改日期或取消）"
            : "单击打勾（先选日期）";
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
