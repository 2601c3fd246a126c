/*
 * Holds the reports screen: a list of fixed reports followed by saved custom statistics, a row of
 * option panels that change with the selected report, and a table area filled with DataGrids. Each
 * query reads the option controls on the UI thread and builds one text key from them. If that key
 * is in the cache, the stored Report is shown at once; if not, ReportData is loaded and the report
 * is built on a background task. A version counter drops results from runs that a newer run has
 * replaced. The whole cache and the loaded data are thrown away whenever the last-write time of the
 * database file or its WAL file changes.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CydaRel.Core;

namespace CydaRel;

public partial class ReportsPage
{
    // 左边固定是这 17 张内置报表；★ 开头的是已保存的自定义统计排在它们后面
    private static readonly string[] BuiltIn =
    [
        Overview, Debt, Flow, Summary, Statement, Performance, Staff, Ranking,
        Usage, Progress, Factory, Stock, Profit, Loss, StockFlow, Supplier, Custom,
    ];

    /// <summary>
    /// These strings are the list entries, the switch keys in Run and UpdatePanels, and the text
    /// shown as the title when there is no result; Grid_MouseDoubleClick also compares a table's
    /// TableName against Debt.
    /// </summary>
    private const string Overview = "项目总览";
    private const string Debt = "客户欠款";
    private const string Flow = "回款流水";
    private const string Summary = "经营汇总";
    private const string Statement = "项目对账单";
    private const string Performance = "业绩统计";
    private const string Usage = "材料/加工用量";
    private const string Progress = "生产进度";
    private const string Stock = "库存余额";
    private const string Profit = "订单毛利";
    private const string StockFlow = "出入库流水";
    private const string Ranking = "客户排行与同比";
    private const string Factory = "外协加工厂";
    private const string Supplier = "供应商采购";
    private const string Loss = "大板实际损耗";
    private const string Staff = "人员统计";
    private const string Custom = "自定义统计";
    private const string SavedMark = "★ ";

    /// <summary>
    /// The first BuiltIn.Length entries are always the built-in names; LoadSaved only removes and
    /// re-adds the entries after them.
    /// </summary>
    private readonly ObservableCollection<string> _reports = new(BuiltIn);
    private IReadOnlyList<CustomStat> _saved = [];
    private readonly Dictionary<string, CheckBox> _metricBoxes = [];
    /// <summary>
    /// Keyed by the joined option string built in Run; it is cleared by CheckStamp, so entries live
    /// only until the database's write time (DataStamp) changes or the user presses the query button.
    /// </summary>
    private readonly Dictionary<string, Report> _cache = new();
    /// <summary>
    /// Set while code fills GroupBox or the metric boxes, so Custom_Changed does not start a run
    /// for each programmatic change.
    /// </summary>
    private bool _loadingCustom;
    private Report? _report;
    private ReportData? _data;
    private bool _choicesLoaded;
    /// <summary>
    /// Incremented by every Run; a background result is applied only if no later Run has started in
    /// the meantime.
    /// </summary>
    private int _runVersion;
    private DateTime _dataStamp;
    /// <summary>
    /// Used as a debounce: each change stops and restarts it, so a burst of clicks causes one Run
    /// 250 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _runTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public ReportsPage()
    {
        // LoadSaved runs before the first selection so that the list already holds the saved
        // entries. The range is also set before that selection. Selecting index 0 here still fires
        // ReportList_SelectionChanged, but IsLoaded is false at that point, so it only lays out
        // the panels and does not query.
        InitializeComponent();
        ReportList.ItemsSource = _reports;
        foreach (var name in CustomStats.AllMetrics)
        {
            var box = new CheckBox
            {
                Content = name, Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = CustomStats.DefaultMetrics.Contains(name),
            };
            box.Click += Custom_Changed;
            _metricBoxes[name] = box;
            MetricsPanel.Children.Add(box);
        }
        LoadSaved();
        UnitBox.ItemsSource = new[] { "按月", "按季度", "按年" }; UnitBox.SelectedIndex = 0;
        // Index 1 is the first entry of OrderLine.Kinds, not the leading "全部" entry, so the usage
        // report starts filtered to one kind.
        KindBox.ItemsSource = new[] { "全部" }.Concat(OrderLine.Kinds).ToList(); KindBox.SelectedIndex = 1;
        SetRange("year");
        ReportList.SelectedIndex = 0;
        _runTimer.Tick += (_, _) => { _runTimer.Stop(); Run(); };
        // Statement is not run on load because it needs a project to be chosen first; every other
        // report queries as soon as the page appears.
        Loaded += (_, _) => { CheckStamp(); UpdatePanels(); if (Current != Statement) Run(); };
    }

    private Window Owner => Window.GetWindow(this)!;
    /// <summary>
    /// Any saved entry (text starting with SavedMark) maps to Custom, so panels and Run treat every
    /// saved statistic as the custom report.
    /// </summary>
    private string? Current => ReportList.SelectedItem is string s && s.StartsWith(SavedMark, StringComparison.Ordinal)
        ? Custom : ReportList.SelectedItem as string;
    private CustomStat? SelectedSaved
    {
        get
        {
            if (ReportList.SelectedItem is not string s || !s.StartsWith(SavedMark, StringComparison.Ordinal)) return null;
            // Strips the mark and looks the name up in the loaded list; the result is null if the
            // entry is built-in or the name is no longer saved.
            return _saved.FirstOrDefault(x => x.Name == s[SavedMark.Length..]);
        }
    }

    private static DateTime DataStamp()
    {
        // The write time of the file or of its WAL file, whichever is later, is the only change
        // signal, since a write in WAL mode goes to the -wal file first; if reading it throws an
        // IOException, MinValue is used.
        try
        {
            var db = App.Settings.DbPath;
            return new[] { File.GetLastWriteTimeUtc(db), File.GetLastWriteTimeUtc(db + "-wal") }.Max();
        }
        catch (IOException) { return DateTime.MinValue; }
    }

    /// <summary>数据库文件变了就丢掉已读的数据和缓存的报表。</summary>
    private void CheckStamp()
    {
        var stamp = DataStamp();
        // The first call after construction always sees a difference, because _dataStamp starts at
        // default(DateTime).
        if (stamp == _dataStamp) return;
        _dataStamp = stamp;
        _data = null;
        _choicesLoaded = false;
        _cache.Clear();
    }

    private void LoadSaved()
    {
        // Repository order is list order; saved items are appended after the built-ins, each with
        // the mark in front of its name.
        _saved = App.Repository.GetCustomStats();
        while (_reports.Count > BuiltIn.Length) _reports.RemoveAt(_reports.Count - 1);
        foreach (var s in _saved) _reports.Add(SavedMark + s.Name);
    }

    private void LoadGroups()
    {
        // Keeps the user's current choice when it is still offered; otherwise it falls back to the
        // first group choice.
        var keep = GroupBox.SelectedItem as string;
        var choices = CustomStats.GroupChoices(App.Fields, App.OrderColumns);
        _loadingCustom = true;
        GroupBox.ItemsSource = choices;
        GroupBox.SelectedItem = choices.Contains(keep ?? "") ? keep : choices[0];
        var columns = App.Fields.ToList();
        var keepColumn = ColumnBox.SelectedItem as string;
        ColumnBox.ItemsSource = columns;
        // Column fallback order: the previous choice, then "加工厂" if that field exists, then the
        // first field. With no fields at all the selection becomes null, and Run then uses "加工厂".
        ColumnBox.SelectedItem = columns.Contains(keepColumn ?? "") ? keepColumn
            : columns.Contains("加工厂") ? "加工厂" : columns.FirstOrDefault();
        _loadingCustom = false;
    }

    /// <summary>现在选着的自定义统计（要保存/要运行就用它）。</summary>
    private CustomStat CurrentSpec() => new()
    {
        Name = SelectedSaved?.Name ?? "",
        GroupBy = GroupBox.SelectedItem as string ?? "客户",
        Metrics = _metricBoxes.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList(),
    };

    private void Custom_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored before the page is loaded, while another report is shown, and during
        // programmatic filling, so only user edits to the custom options trigger a delayed run.
        if (_loadingCustom || !IsLoaded || Current != Custom) return;
        _runTimer.Stop();
        _runTimer.Start();
    }

    private void SaveCustom_Click(object sender, RoutedEventArgs e)
    {
        if (!App.RequireWrite(Owner)) return;
        var spec = CurrentSpec();
        // The suggestion is the saved name when one is selected, else "按" + group + "统计", e.g.
        // "按客户统计".
        var suggest = spec.Name.Length > 0 ? spec.Name : "按" + spec.GroupBy + "统计";
        var name = InputWindow.Ask(Owner, "保存自定义统计", "名称（保存后出现在左边列表里）：", suggest);
        if (name is null || name.Trim().Length == 0) return;
        name = name.Trim();
        // The overwrite question is asked only when the typed name belongs to a different saved
        // stat than the one selected; saving under its own name again replaces it without asking.
        if (_saved.Any(x => x.Name == name) && name != spec.Name
            && MessageBox.Show(Owner, $"已经有叫“{name}”的统计，覆盖它吗？", "保存", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        spec.Name = name;
        // Removing the same name first makes the save a replace, and the entry moves to the end of
        // the list. Saving a selected stat under a new name leaves the old entry in place too.
        App.Repository.SaveCustomStats([.. _saved.Where(x => x.Name != name), spec]);
        LoadSaved();
        // Selecting the new entry runs ReportList_SelectionChanged, which loads its group and
        // metrics back into the controls and queries.
        ReportList.SelectedItem = SavedMark + name;
    }

    private void DeleteCustom_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSaved is not { } stat || !App.RequireWrite(Owner)) return;
        if (MessageBox.Show(Owner, $"删除自定义统计“{stat.Name}”？", "删除", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        App.Repository.SaveCustomStats([.. _saved.Where(x => x.Name != stat.Name)]);
        LoadSaved();
        // Falls back to the plain custom report, which keeps the current group and metric choices.
        ReportList.SelectedItem = Custom;
    }

    /// <summary>从项目详情过来：直接看这个项目的对账单。</summary>
    public void ShowStatement(string projectId)
    {
        // This fires SelectionChanged only if another report was selected; the steps below do not
        // depend on that event. Data is checked against the database and loaded on the UI thread
        // here so the project combo can be filled, with projects made since, before the selection
        // is set.
        ReportList.SelectedItem = Statement;
        CheckStamp();
        _data ??= ReportData.Load(App.Repository);
        LoadChoices(_data);
        // If the id is not among the loaded projects the selection becomes null, and Run then
        // shows the prompt to pick a project.
        ProjectBox.SelectedItem = (ProjectBox.ItemsSource as IEnumerable<ProjectChoice>)?.FirstOrDefault(p => p.Id == projectId);
        Run();
    }

    private void ReportList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReportList.SelectedItem is null) return;
        if (SelectedSaved is { } s)
        {
            // 点开一个自定义统计：把选项（分组、指标）摆成它自己的样子
            LoadGroups();
            _loadingCustom = true;
            if (GroupBox.ItemsSource is IEnumerable<string> gs && gs.Contains(s.GroupBy)) GroupBox.SelectedItem = s.GroupBy;
            foreach (var (name, box) in _metricBoxes) box.IsChecked = s.Metrics.Contains(name);
            _loadingCustom = false;
        }
        UpdatePanels();
        // Statement is not queried on selection; instead its project and customer choices are
        // filled so the user can pick a project and press the query button.
        if (IsLoaded && Current != Statement) Run();
        else if (IsLoaded)
        {
            _data ??= ReportData.Load(App.Repository);
            LoadChoices(_data);
        }
    }

    private void UpdatePanels()
    {
        // Called only when the list has a selection, so Current is not null here.
        var name = Current!;
        // The group and column choices come from the current fields and columns, so they are
        // rebuilt each time the custom or factory report is shown.
        if (name is Custom or Factory) LoadGroups();
        // Statement, Progress and Stock take no date range, so the whole date row is hidden for
        // them.
        DatePanel.Visibility = name is Statement or Progress or Stock ? Visibility.Collapsed : Visibility.Visible;
        CustomPanel.Visibility = name == Custom ? Visibility.Visible : Visibility.Collapsed;
        DeleteCustomButton.Visibility = SelectedSaved is null ? Visibility.Collapsed : Visibility.Visible;
        ColumnPanel.Visibility = name == Factory ? Visibility.Visible : Visibility.Collapsed;
        // Debt uses only the end date, as an as-of date: the start picker is hidden and the label
        // changes.
        FromLabel.Visibility = FromBox.Visibility = name == Debt ? Visibility.Collapsed : Visibility.Visible;
        ToLabel.Content = name == Debt ? "截至" : "到";
        OverviewPanel.Visibility = name == Overview ? Visibility.Visible : Visibility.Collapsed;
        UnitPanel.Visibility = name == Summary ? Visibility.Visible : Visibility.Collapsed;
        FieldPanel.Visibility = name == Performance ? Visibility.Visible : Visibility.Collapsed;
        KindPanel.Visibility = name == Usage ? Visibility.Visible : Visibility.Collapsed;
        CustomerPanel.Visibility = name == Flow ? Visibility.Visible : Visibility.Collapsed;
        ProjectPanel.Visibility = name == Statement ? Visibility.Visible : Visibility.Collapsed;
        StaffPanel.Visibility = name == Staff ? Visibility.Visible : Visibility.Collapsed;
        // Reloaded every time Staff is shown, so people who were newly assigned in orders appear
        // without a restart.
        if (name == Staff) LoadStaffChoices();
    }

    private void LoadStaffChoices()
    {
        var keep = PersonBox.SelectedItem as string;
        var used = App.Repository.GetOrders().SelectMany(o => o.Order.StagePeople.Values.SelectMany(p => p));
        var people = new List<string> { "全部人员" };
        // Configured people come first in settings order; people found only in order stage
        // assignments follow in culture order; Distinct drops those already listed.
        people.AddRange(App.People.Concat(used.Distinct().OrderBy(p => p, StringComparer.CurrentCulture)).Distinct());
        PersonBox.ItemsSource = people;
        PersonBox.SelectedItem = people.Contains(keep ?? "") ? keep : "全部人员";
        var keepStage = StageBox.SelectedItem as string;
        // 状态的候选不另外维护：就是生产状态那一排
        var stages = new List<string> { "全部状态" };
        stages.AddRange(App.Statuses);
        StageBox.ItemsSource = stages;
        StageBox.SelectedItem = stages.Contains(keepStage ?? "") ? keepStage : "全部状态";
    }

    private void LoadChoices(ReportData data)
    {
        // Runs once per data load; CheckStamp resets the flag when the database changes, so the
        // next load rebuilds the lists.
        if (_choicesLoaded) return;
        _choicesLoaded = true;
        FieldBox.ItemsSource = App.Fields;
        if (FieldBox.SelectedIndex < 0 && App.Fields.Count > 0) FieldBox.SelectedIndex = 0;
        // Newest project numbers come first: the SortKey value is compared ordinally and in
        // descending order. The display text is name, then number and, if known, customer, inside
        // full-width brackets.
        var projects = data.Projects
            .OrderByDescending(p => ProjectNoService.SortKey(p.Project.ProjectNo), StringComparer.Ordinal)
            .Select(p => new ProjectChoice(p.Project.Id,
                $"{p.Project.Name}（{p.Project.ProjectNo}{(p.CustomerName is null ? "" : "，" + p.CustomerName)}）"))
            .ToList();
        var keepProject = (ProjectBox.SelectedItem as ProjectChoice)?.Id;
        ProjectBox.ItemsSource = projects;
        // The previous project is kept by id; if it no longer exists, nothing is selected.
        ProjectBox.SelectedItem = projects.FirstOrDefault(p => p.Id == keepProject);

        var keepCustomer = CustomerBox.SelectedItem as string;
        var customers = new List<string> { "全部" };
        // Projects without a customer are grouped under one placeholder name, so the filter can
        // select them as a group.
        customers.AddRange(data.Projects.Select(p => p.CustomerName ?? "（未填客户）").Distinct()
            .OrderBy(n => n, StringComparer.CurrentCulture));
        CustomerBox.ItemsSource = customers;
        CustomerBox.SelectedItem = customers.Contains(keepCustomer ?? "") ? keepCustomer : "全部";

        var keepAccount = AccountBox.SelectedItem as string;
        var accounts = new List<string> { "全部" };
        // Accounts keep first-seen payment order and are not sorted, unlike customers.
        accounts.AddRange(data.Payments.Select(p => p.Account ?? "（未填）").Distinct());
        AccountBox.ItemsSource = accounts;
        AccountBox.SelectedItem = accounts.Contains(keepAccount ?? "") ? keepAccount : "全部";
    }

    private sealed record ProjectChoice(string Id, string Text);

    private void Overview_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || Current != Overview) return;
        // Uses the same debounce as the custom options, so toggling several checkboxes gives one
        // run.
        _runTimer.Stop(); _runTimer.Start();
    }

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        // Each quick button carries its range key in Tag; the query runs at once rather than
        // through the timer.
        SetRange((string)((Button)sender).Tag);
        Run();
    }

    private void SetRange(string key)
    {
        var today = DateTime.Today;
        // Worked values for 15 Aug: "month" gives 1 Aug–15 Aug. "lastmonth" gives 1 Jul–31 Jul,
        // where the end is the first of this month minus one day. "quarter" computes (8−1)/3*3+1 =
        // 7 and so starts on 1 Jul. "12m" starts on 1 Sep of last year. Any unknown key means the
        // year to date.
        var (from, to) = key switch
        {
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            "lastmonth" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1), new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            "quarter" => (new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1), today),
            "lastyear" => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31)),
            "12m" => (new DateTime(today.Year, today.Month, 1).AddMonths(-11), today),
            "all" => (new DateTime(2000, 1, 1), today),
            _ => (new DateTime(today.Year, 1, 1), today),
        };
        if (key == "all")
        {
            // “所有”表示所有数据：把起点提到最早的订单/回款日，不然要么整个报表空着要么查不到早的
            var data = _data ??= ReportData.Load(App.Repository);
            var days = data.Orders.Select(ReportData.OrderDay)
                .Concat(data.Payments.Select(p => p.Date))
                .Concat(data.Projects.Select(p => p.Project.OrderDate).OfType<DateOnly>()).ToList();
            // With no orders, payments or dated projects, the start stays at 1 Jan 2000.
            if (days.Count > 0) from = days.Min().ToDateTime(TimeOnly.MinValue);
        }
        FromBox.SelectedDate = from;
        ToBox.SelectedDate = to;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        // Forcing a stamp mismatch makes the CheckStamp call in Run clear the cache and the data,
        // so the query button always rebuilds from the database.
        _dataStamp = DateTime.MinValue; // 手动刷新才重算缓存
        Run();
    }

    private async void Run()
    {
        var name = Current;
        if (name is null) return;
        // An empty picker counts as today.
        var from = DateOnly.FromDateTime(FromBox.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToBox.SelectedDate ?? DateTime.Today);
        // Debt and Overview are exempt from the order check: Debt is built from the end date
        // alone, and Overview receives the dates only inside its filter.
        if (from > to && name is not Debt and not Overview)
        {
            MessageBox.Show(Owner, "开始日期不能晚于结束日期。", "报表"); return;
        }
        // All control values are read here, before the background task, because WPF controls may
        // only be touched on the UI thread; the task works only on these captured locals.
        var customer = FilterValue(CustomerBox);
        var account = FilterValue(AccountBox);
        var kind = FilterValue(KindBox);
        var unit = UnitBox.SelectedIndex switch { 1 => PeriodUnit.Quarter, 2 => PeriodUnit.Year, _ => PeriodUnit.Month };
        var projectId = (ProjectBox.SelectedItem as ProjectChoice)?.Id;
        var withLines = WithLinesBox.IsChecked == true;
        var field = FieldBox.SelectedItem as string ?? App.Fields.FirstOrDefault();
        var fields = App.Fields.ToList();     // 保存的缓存不认前台的 ObservableCollection
        var columns = App.OrderColumns.ToList();
        var spec = CurrentSpec();
        var orderColumn = ColumnBox.SelectedItem as string ?? "加工厂";
        var lossRate = App.Settings.SlabLossRate;
        var person = PersonBox.SelectedItem is string p && p != "全部人员" ? p : null;
        var staffStage = StageBox.SelectedItem is string st && st != "全部状态" ? st : null;
        var withEmpty = NoPersonBox.IsChecked == true;
        var stageOrder = App.Statuses.ToList();
        var filter = new Reports.OverviewFilter
        {
            OnlyUnsettled = OvUnsettledBox.IsChecked == true, OnlySettled = OvSettledBox.IsChecked == true,
            OnlyWithBalance = OvBalanceBox.IsChecked == true, OnlyWithOrders = OvOrdersBox.IsChecked == true,
            OnlyInRange = OvRangeBox.IsChecked == true, From = from, To = to,
        };
        // Must come before the cache lookup, so a changed database file empties the cache and
        // forces a reload.
        CheckStamp();
        // The key joins every option of every report, so a control that a report does not use
        // still gives that report a separate cache entry.
        var key = string.Join("|", name, from, to, customer, account, kind, unit, projectId, withLines, field,
            filter.OnlyUnsettled, filter.OnlySettled, filter.OnlyWithBalance, filter.OnlyWithOrders, filter.OnlyInRange,
            string.Join(",", fields), string.Join(",", columns.Select(c => c.Name + c.Type)),
            spec.Name, spec.GroupBy, string.Join(",", spec.Metrics), orderColumn, lossRate, person, staffStage, withEmpty);
        var version = ++_runVersion;
        // A hit needs loaded data as well, because after CheckStamp has cleared _data the result
        // must be rebuilt.
        if (_data is not null && _cache.TryGetValue(key, out var cached))
        {
            // These reports show pickers filled from the data, so the choice lists are refreshed
            // even when the result comes from the cache.
            if (name is Flow or Performance or Statement) LoadChoices(_data); // 客户/字段集可能变了
            _report = cached;
            Show(cached);
            return;
        }
        var cachedData = _data;
        SummaryText.Text = "正在统计…";
        ReportData data;
        Report? report;
        try
        {
            (data, report) = await Task.Run(() =>
            {
                // Reuses data already loaded for earlier runs; only the first run after a reset
                // reads the repository.
                var d = cachedData ?? ReportData.Load(App.Repository);
                // A null result means required input is missing: Statement needs a project that
                // still exists, and Performance needs a field.
                Report? r = name switch
                {
                    Overview => Reports.ProjectOverview(d, filter, DateOnly.FromDateTime(DateTime.Today), fields),
                    Debt => Reports.CustomerDebt(d, to),
                    Flow => Reports.PaymentFlow(d, from, to, customer, account),
                    Summary => Reports.PeriodSummary(d, from, to, unit),
                    Statement when projectId is not null && d.Projects.Any(p => p.Project.Id == projectId)
                        => Reports.ProjectStatement(d, projectId, withLines),
                    Performance when field is not null => Reports.FieldPerformance(d, field, from, to),
                    Usage => Reports.ItemUsage(d, from, to, kind),
                    Progress => Reports.Progress(d, stageOrder),
                    Stock => Reports.InventoryBalance(d),
                    Profit => Reports.OrderProfit(d, from, to),
                    StockFlow => Reports.StockFlow(d, from, to),
                    Ranking => Reports.CustomerRanking(d, from, to),
                    Factory => Reports.FactoryStats(d, orderColumn, from, to),
                    Supplier => Reports.SupplierPurchase(d, from, to),
                    Loss => Reports.SlabLoss(d, from, to, lossRate),
                    Custom => CustomStats.Build(d, spec, from, to, fields),
                    Staff => Reports.StaffStats(d, from, to, person, staffStage, withEmpty, stageOrder),
                    _ => null,
                };
                return (d, r);
            });
        }
        catch (Exception ex)
        {
            // An error from a run that is no longer the latest is dropped silently so it does not
            // overwrite newer text.
            if (version == _runVersion) SummaryText.Text = "统计出错：" + ex.Message;
            return;
        }
        // The await resumes on the UI thread; a stale run stops here before it can touch _data,
        // the cache or the screen.
        if (version != _runVersion) return;
        _data = data;
        if (name is Flow or Performance or Statement) LoadChoices(data);
        _report = report;
        // Only real results are cached, so a missing project or field is checked again on the next
        // run.
        if (report is not null) _cache[key] = report;
        if (report is null)
        {
            TitleText.Text = name;
            // The Statement message asks for a project. Every other null result gets the hint to
            // add project fields, which Performance needs.
            SummaryText.Text = name == Statement ? "请先选择项目，再点“查询”。"
                : "请先在设置的“项目字段”里添加业务员、设计师等字段。";
            TablesPanel.Children.Clear(); TablesPanel.RowDefinitions.Clear();
            return;
        }
        Show(report);
    }

    internal static string? FilterValue(ComboBox box) => box.SelectedItem as string is { } s && s != "全部" ? s : null;

    private void Show(Report report)
    {
        TitleText.Text = report.Title;
        // The double-click hint is added only for the report that belongs to the current query;
        // the drill-down view from a double-click has no hint.
        SummaryText.Text = report.Summary + (report == _report && Current == Debt ? "　双击客户可看明细。" : "");
        TablesPanel.Children.Clear();
        TablesPanel.RowDefinitions.Clear();
        var tableCount = 0;
        foreach (var table in report.Tables)
        {
            // Table titles are shown only when there is more than one table; each title takes an
            // auto-height row above its grid.
            if (report.Tables.Count > 1)
            {
                TablesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var title = new TextBlock { Text = table.TableName, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) };
                Grid.SetRow(title, TablesPanel.RowDefinitions.Count - 1);
                TablesPanel.Children.Add(title);
            }
            // The first grid gets twice the star height of each later grid, and every grid gets at
            // least 80 pixels.
            TablesPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(tableCount++ == 0 ? 2 : 1, GridUnitType.Star), MinHeight = 80 });
            var grid = new DataGrid
            {
                IsReadOnly = true, AutoGenerateColumns = true, HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeight = 28, CanUserAddRows = false, CanUserSortColumns = false,
                Margin = new Thickness(0, 0, 0, 6), Tag = table,
            };
            grid.AutoGeneratingColumn += (_, e) =>
            {
                var type = e.PropertyType;
                e.Column.MinWidth = type == typeof(string) ? 90 : 80;
                e.Column.Width = DataGridLength.Auto;
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
                style.Setters.Add(new Setter(MarginProperty, new Thickness(4, 0, 6, 0)));
                // Decimal and int columns are aligned right. Decimals use "#,0.##": 12345.6 shows
                // as "12,345.6" and 1000 as "1,000".
                if (type == typeof(decimal) || type == typeof(int)) style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                if (e.Column is DataGridTextColumn bound)
                {
                    if (type == typeof(decimal)) ((System.Windows.Data.Binding)bound.Binding!).StringFormat = "#,0.##";
                    bound.ElementStyle = style;
                }
            };
            if (table.ExtendedProperties["HasTotal"] is true)
            {
                // Bolds the last row as the total line. This matches the table's own row order
                // because column sorting is turned off.
                grid.LoadingRow += (_, e) => e.Row.FontWeight = e.Row.GetIndex() == table.Rows.Count - 1 ? FontWeights.Bold : FontWeights.Normal;
            }
            // The DataTable itself stays in Tag so that double-click and FirstShown can get it
            // back.
            grid.ItemsSource = table.DefaultView;
            grid.MouseDoubleClick += Grid_MouseDoubleClick;
            Grid.SetRow(grid, TablesPanel.RowDefinitions.Count - 1);
            TablesPanel.Children.Add(grid);
        }
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid || grid.SelectedItem is not DataRowView row || _data is null) return;
        var table = (DataTable)grid.Tag;
        // A double-click on a customer row in the debt table, other than the total row, replaces
        // the view with that customer's projects as of the end date.
        if (table.TableName == Debt && row["客户"] is string customer && customer != "合计")
        {
            Show(Reports.CustomerProjects(_data, customer, DateOnly.FromDateTime(ToBox.SelectedDate ?? DateTime.Today)));
            // Cleared after Show so that export falls back to FirstShown, which takes the
            // drill-down tables now on screen.
            _report = null;
            return;
        }
        // Any table with a project-number column, under either header, opens that project's
        // statement.
        object? cell = table.Columns.Contains("序号") ? row["序号"] : table.Columns.Contains("项目序号") ? row["项目序号"] : null;
        if (cell is string no && _data.Projects.FirstOrDefault(p => p.Project.ProjectNo == no) is { } item)
            ShowStatement(item.Project.Id);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // With no current report (after a drill-down), the tables on screen are exported instead.
        var report = _report ?? FirstShown();
        if (report is null) { MessageBox.Show(Owner, "请先查询报表。", "报表"); return; }
        var dialog = new SaveFileDialog
        {
            Title = "导出 Excel", Filter = "Excel 文件|*.xlsx",
            FileName = new string(report.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(Owner) != true) return;
        // Only IOException is caught here; the message suggests the file may be open in Excel.
        try { ExcelExport.Save(report, dialog.FileName); }
        catch (IOException ex) { MessageBox.Show(Owner, "保存失败（文件是否正被 Excel 打开？）：\n" + ex.Message, "报表"); return; }
        if (MessageBox.Show(Owner, "已导出：\n" + dialog.FileName + "\n\n现在打开吗？", "报表", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            Shell.Open(dialog.FileName);
    }

    private Report? FirstShown()
    {
        // Returns null when no grid is shown, so the export asks for a query first.
        if (TablesPanel.Children.OfType<DataGrid>().FirstOrDefault()?.Tag is not DataTable) return null;
        // Title and summary come from the text blocks, so the export matches what is on screen,
        // including any appended hint.
        var report = new Report { Title = TitleText.Text, Summary = SummaryText.Text };
        report.Tables.AddRange(TablesPanel.Children.OfType<DataGrid>().Select(g => (DataTable)g.Tag));
        return report;
    }
}
