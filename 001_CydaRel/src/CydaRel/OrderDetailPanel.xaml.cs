/*
 * Fills the detail panel for whatever is selected. ShowOrder and ShowProject each start with
 * Reset, which cancels any pending preview load and clears the selected order, folder, info rows
 * and grids. They then add label/value rows through AddInfo, fill the line, material and piece
 * grids, and end with ShowPreview. ShowPreview reads a DWG on a background task, and a static
 * cache shared by all panel instances reuses a drawing while the file's last write time is
 * unchanged. The selected order and project folder are kept in fields so the material dialog and
 * the preview hint can use them after the show call returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CydaRel.Core;

namespace CydaRel;

/// <summary>选中订单/项目后右下角的显示面板。</summary>
public partial class OrderDetailPanel : System.Windows.Controls.UserControl
{
    /// <summary>串行读取 DWG，避免选快了几个文件同时解析。</summary>
    private CancellationTokenSource? _previewCancel;

    /// <summary>DWG 渲染缓存，选中切换时不再重读。改过就重读，用文件时间判断。</summary>
    private static readonly Dictionary<string, (DateTime Stamp, DwgDrawing Draw)> PreviewCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by ShowOrder and cleared by Reset, so Material_Click does nothing while a project
    /// is shown or the panel is cleared.
    /// </summary>
    private OrderListItem? _order;

    public OrderDetailPanel() => InitializeComponent();

    /// <summary>
    /// ShowPreview uses this to shorten the hint path, so callers must set it after Reset and
    /// before ShowPreview.
    /// </summary>
    private string _folder = "";

    /// <summary>什么都没选中。</summary>
    public void Clear()
    {
        // Reset leaves the folder empty, and a null path shows the message without starting a
        // load.
        Reset("详情（选中一个项目或订单）");
        ShowPreview(null, "选中后在这里预览 DWG");
    }

    /// <summary>选中订单。</summary>
    public void ShowOrder(OrderListItem item, ProjectMoney? projectMoney)
    {
        // Reset must run first because it wipes _order and _folder, which are assigned just after
        // it.
        Reset($"订单 {item.Order.OrderNo ?? "未正式"} · {item.ProjectName} {item.Order.SubNoText}");
        _order = item;
        _folder = item.ProjectFolder;
        var o = item.Order;

        AddInfo("客户", item.CustomerName);
        AddInfo("项目", item.ProjectName + "（" + item.ProjectNo + "）");
        AddInfo("下单日期", o.OrderDate?.ToString("yyyy-MM-dd"));
        AddInfo("部位", o.Parts);
        AddInfo("材料", item.MaterialText);
        // A zero amount is passed as null so that AddInfo skips the row instead of showing 0.
        AddInfo("订单金额", item.Amount == 0 ? null : item.Amount.ToString("#,0.##"));
        AddInfo("状态", StagesText(o.Stages, o));
        // Only finished orders get this row, and a missing finish date falls back to the shipped
        // text.
        AddInfo("出货日期", o.Finished ? (o.FinishedAt?.ToString("yyyy-MM-dd") ?? "已出货") : null);
        AddInfo("关联 DWG", o.DwgPath);
        AddInfo("备注", o.Note);
        // The project total appears only with more than one order, because with a single order it
        // would repeat the order amount.
        if (projectMoney is { OrderCount: > 1 } many)
            AddInfo("项目合计", $"{many.OrderCount} 单，订单金额 {many.OrderAmount:#,0.##}");
        if (projectMoney is { } m) AddMoney(m);

        var pieceArchives = App.Repository.GetPieceArchives(o.Id);
        // Only the first archive is shown, and the tab header takes its piece count from that same
        // archive.
        DetailPieces.ItemsSource = pieceArchives.Count == 0 ? null : PieceTable(pieceArchives[0]).DefaultView;
        DetailPiecesTab.Header = pieceArchives.Count > 0 ? $"尺寸清单（{pieceArchives[0].PieceCount} 块）" : "尺寸清单";

        // A missing order yields an empty list, so the grids stay empty instead of throwing.
        IReadOnlyList<OrderLine> lines = App.Repository.GetOrder(o.Id)?.Lines ?? [];
        LineOrderColumn.Visibility = Visibility.Collapsed;
        DetailLines.ItemsSource = lines.Select(l => new LineRow("", l)).ToList();

        ShowMaterials(o.Id, lines, item.Amount);

        // The stored path wins only if it resolves to an existing file; otherwise the folder's
        // project DWG is used. isLinked is true only when the stored file is the one shown, and it
        // selects the hint prefix.
        var wanted = FileLocator.ResolveStoredPath(item.ProjectFolder, o.DwgPath);
        var path = wanted != null && System.IO.File.Exists(wanted) ? wanted : FileLocator.ProjectDwg(item.ProjectFolder)?.FullName;
        ShowPreview(path, path == null ? "项目目录里没有 DWG" : null, wanted != null && path == wanted);
    }

    /// <summary>选中项目（不指定订单）。</summary>
    public void ShowProject(ProjectListItem item, IReadOnlyList<OrderListItem> orders)
    {
        var p = item.Project;
        Reset($"项目 {p.ProjectNo} · {p.Name}" + (orders.Count > 0 ? $"（{orders.Count} 单）" : ""));
        _folder = p.FolderPath;
        AddInfo("客户", item.CustomerName);
        AddInfo("电话", item.CustomerPhone);
        AddInfo("日期", p.OrderDate?.ToString("yyyy-MM-dd"));
        AddInfo("状态", orders.Count > 1
            ? StagesText(p.Stages) + "（全部订单都完成的状态）"
            : StagesText(p.Stages));
        AddInfo("订单", orders.Count == 0
            ? "还没有订单"
            : string.Join("\n", orders.Select(o =>
                $"{o.Order.SubNoText}\u3000{o.Order.OrderNo ?? "未正式"}\u3000{o.Amount:#,0.##}\u3000{o.Order.CurrentStage(App.Statuses)}")));
        AddInfo("订单金额", item.Money.OrderAmount == 0 ? null : item.Money.OrderAmount.ToString("#,0.##"));
        AddMoney(item.Money);
        AddInfo("备注", p.Note);

        // 所有订单的明细摊在一起，订单列才有意义
        LineOrderColumn.Visibility = orders.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Each order's lines are loaded separately and tagged with its sub-number, which fills the
        // order column.
        DetailLines.ItemsSource = orders.SelectMany(o =>
        {
            IReadOnlyList<OrderLine> lines = App.Repository.GetOrder(o.Order.Id)?.Lines ?? [];
            return lines.Select(l => new LineRow(o.Order.SubNoText, l));
        }).ToList();
        DetailMaterialTab.Header = "用料";
        DetailCostText.Text = orders.Count > 1 ? "用料按订单查看：展开后选中某个订单" : "";
        // Materials are tracked per order, so the project view turns the button off. Reset had
        // turned it back on, and it has already emptied the material grid.
        MaterialButton.IsEnabled = false;
        DetailPiecesTab.Header = "尺寸清单";
        var path = FileLocator.ProjectDwg(p.FolderPath)?.FullName;
        ShowPreview(path, path == null ? "项目目录里没有 DWG" : null);
    }

    /// <summary>尺寸清单自动生成列时统一列样式。</summary>
    private void DetailPieces_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e) => PieceColumn(e);

    /// <summary>给计件表一列补上居中、边距和自动宽度。</summary>
    public static void PieceColumn(DataGridAutoGeneratingColumnEventArgs e)
    {
        // Public and static so other piece grids can give their generated columns the same look.
        e.Column.Width = DataGridLength.Auto;
        e.Column.MinWidth = 40;
        if (e.Column is DataGridTextColumn text)
            text.ElementStyle = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock))
            {
                Setters =
                {
                    new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center),
                    new System.Windows.Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center),
                    new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(4, 2, 4, 2))
                }
            };
    }

    private static string? StagesText(IReadOnlyDictionary<string, string> stages, ProjectOrder? order = null)
    {
        // 主状态按流转排，其后是自定义状态（如“喷漆预约”）
        var keys = App.Statuses.Concat(stages.Keys).Distinct().Where(stages.ContainsKey).ToList();
        if (keys.Count == 0) return null;
        // Values that parse as a date show as month-day, and any other value is shown as stored.
        string Date(string k) => DateOnly.TryParse(stages[k], out var d) ? d.ToString("MM-dd") : stages[k];
        // When an order is given and any stage has extra info, each stage goes on its own line
        // with the info appended. Otherwise all stages share one line.
        if (order != null && keys.Any(k => order.StageInfoText(k) != null))
            return string.Join("\n", keys.Select(k => $"{k} {Date(k)}" + (order.StageInfoText(k) is { } info ? $"\u3000{info}" : "")));
        return string.Join("、", keys.Select(k => $"{k} {Date(k)}"));
    }

    private void Reset(string title)
    {
        // Cancelling here stops a slow load for the previous selection from drawing over the new
        // one.
        _previewCancel?.Cancel();
        _order = null;
        _folder = "";
        DetailTitle.Text = title;
        InfoGrid.Children.Clear();
        InfoGrid.RowDefinitions.Clear();
        DetailLines.ItemsSource = null;
        DetailMaterials.ItemsSource = null;
        DetailCostText.Text = "";
        DetailPieces.ItemsSource = null;
        MaterialButton.IsEnabled = true;
    }

    private void AddMoney(ProjectMoney m)
    {
        if (m.HasSettlement)
            AddInfo("结算金额", m.SettlementAmount.ToString("#,0.##"));
        // Paid and balance rows are skipped only when nothing is ordered, paid or settled.
        if (m.OrderAmount == 0 && m.Paid == 0 && !m.HasSettlement) return;
        AddInfo("已收", m.Paid.ToString("#,0.##"));
        AddInfo("余额", m.Balance.ToString("#,0.##"));
    }

    private void AddInfo(string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Each call appends an auto-height row, with the gray label in column 0 and the wrapping
        // value in column 1.
        var row = InfoGrid.RowDefinitions.Count;
        InfoGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        var l = new System.Windows.Controls.TextBlock { Text = label, Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        var v = new System.Windows.Controls.TextBlock { Text = value, TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        System.Windows.Controls.Grid.SetRow(l, row);
        System.Windows.Controls.Grid.SetRow(v, row);
        System.Windows.Controls.Grid.SetColumn(v, 1);
        InfoGrid.Children.Add(l);
        InfoGrid.Children.Add(v);
    }

    /// <summary>订单用料：拿正在做的库存（含占用）按这单清单重算现在能不能备齐。</summary>
    private void ShowMaterials(string orderId, IReadOnlyList<OrderLine> lines, decimal amount)
    {
        var slabs = App.Repository.GetSlabs();
        // Recomputed from current stock and the loss rate on every call, so reservations made
        // elsewhere show up here.
        var needs = StockPlan.Build(orderId, lines, App.Repository.GetStockItems(), slabs, App.Settings.SlabLossRate);
        DetailMaterials.ItemsSource = needs.Select(n =>
            new MaterialRow(n.Name, n.NeedArea, n.ReservedArea + n.UsedArea, n.State)).ToList();

        // Costs are computed over all stock moves and looked up by order id, so an order with no
        // moves gets zero for both. With amount 1000, slab cost 600 and aux cost 100, the text shows
        // a cost of 700 and a margin of 300.
        var (slabCost, auxCost) = MaterialCost.ByOrder(slabs, App.Repository.GetStockMoves()).GetValueOrDefault(orderId);
        DetailCostText.Text = slabCost + auxCost == 0
            ? "还没有出库记录"
            : "材料成本 " + StockUi.Money(slabCost + auxCost) + "，毛利 " + StockUi.Money(amount - slabCost - auxCost);
        // Only needs tied to a stock item count as shortages.
        var shortage = needs.Count(n => n.Item != null && n.Shortage > 0);
        DetailMaterialTab.Header = needs.Count == 0 ? "用料" : shortage > 0
            ? $"用料（{shortage} 种未备齐）" : "用料 ✔";
    }

    private void Material_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Also reached by double-clicking the material grid.
        if (_order is not { } o) return;
        var w = new OrderMaterialWindow(o) { Owner = Window.GetWindow(this) };
        w.ShowDialog();
        if (w.Changed) // 改了备料就该能及时反映到订单详情
            ShowMaterials(o.Order.Id, App.Repository.GetOrder(o.Order.Id)?.Lines ?? [], o.Amount);
    }

    private void FitPreview_Click(object sender, System.Windows.RoutedEventArgs e) => Preview.Fit();

    /// <summary>计件明细转成表，重名的列头后面补序号。</summary>
    public static DataTable PieceTable(PieceArchive archive)
    {
        var view = PieceTableView.Build(archive);
        var table = new DataTable("尺寸清单");
        foreach (var h in view.Headers)
        {
            // An empty header becomes 列. A duplicate gets a number from 2 upward appended to the
            // raw header, so 长, 长, 长 becomes 长, 长2, 长3, and two empty headers become 列 and 2.
            var name = h.Length == 0 ? "列" : h;
            var n = 2;
            while (table.Columns.Contains(name)) name = h + n++;
            table.Columns.Add(name, typeof(string));
        }
        foreach (var row in view.Rows)
            table.Rows.Add(row.Take(table.Columns.Count).Cast<object>().ToArray());
        return table;
    }

    /// <summary>DWG 预览放到后台读取，切换选中时取消上一次的读取。</summary>
    private async void ShowPreview(string? path, string? message, bool isLinked = false)
    {
        // Cancels any running load first, so its result is ignored even when this call ends early.
        _previewCancel?.Cancel();
        if (path == null)
        {
            Preview.Drawing = null;
            Preview.Message = message ?? "";
            PreviewHint.Text = "滚轮缩放 · 拖动平移 · 双击复位";
            return;
        }

        // A file inside the project folder is shown by its relative path, and any other file by
        // its name alone.
        var shownPath = _folder.Length > 0 && path.StartsWith(_folder, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(_folder, path) : Path.GetFileName(path);
        PreviewHint.Text = (isLinked ? "关联：" : "项目图：") + shownPath;

        var stamp = File.GetLastWriteTimeUtc(path);
        // A cache hit also needs the same last write time, so an edited file is read again.
        if (PreviewCache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
        {
            Preview.Drawing = cached.Draw;
            return;
        }

        Preview.Drawing = null;
        Preview.Message = "正在读取 " + Path.GetFileName(path) + " …";
        // A fresh source is created for each load and stored so the next call or Reset can cancel
        // it. The local copy is what gets checked after the await, because by then the field may
        // hold a newer source.
        var cancel = _previewCancel = new CancellationTokenSource();
        try
        {
            var draw = await Task.Run(() => CadPreview.Load(path, cancel.Token), cancel.Token);
            // The load may finish after cancellation, and this check keeps a stale drawing from
            // replacing the current one.
            if (cancel.IsCancellationRequested) return;
            // Once the cache holds more than 12 entries it is emptied entirely rather than
            // trimmed.
            if (PreviewCache.Count > 12) PreviewCache.Clear();
            PreviewCache[path] = (stamp, draw);
            Preview.Drawing = draw;
            PreviewHint.Text += "\u3000·\u3000滚轮缩放 拖动平移 双击复位";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors from a cancelled load are dropped so they cannot overwrite the message of a
            // newer preview.
            if (!cancel.IsCancellationRequested)
            {
                Preview.Drawing = null;
                Preview.Message = "无法预览：" + ex.Message;
            }
        }
    }

    /// <summary>明细行，Sub 是所属订单的分单号。</summary>
    public sealed record LineRow(string Sub, OrderLine Line);
    /// <summary>用料需求</summary>
    public sealed record MaterialRow(
        string Name,
        decimal NeedArea,
        decimal Ready,
        string State);

}
