/*
 * The settings dialog. It loads the five lists into ListEditors, each status's people rule, the
 * order tracking columns, the price table, the folder, template, backup and display settings and
 * which table columns and filter items are shown. Save stores the lists and applies their renames,
 * the rules (following renamed statuses and people), the columns with their renames, the price
 * table and the settings file, then returns true so the caller reloads; a changed data folder
 * restarts the program instead. Backup now and save a copy act at once, without Save.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;
using Microsoft.Data.Sqlite;

namespace CydaRel;

/// <summary>设置：标签、状态、项目字段、部位、人员（含各状态默认人员）、跟踪列、单价表、目录与备份、显示列。</summary>
public partial class SettingsWindow : Window
{
    private readonly ObservableCollection<StageRuleEdit> _rules = new();
    private readonly ObservableCollection<OrderColumnEdit> _columns;
    private readonly ObservableCollection<PriceItem> _prices;
    /// <summary>How many of the status renames the rule rows already follow.</summary>
    private int _followed;

    public SettingsWindow()
    {
        InitializeComponent();
        TagsEditor.Load(App.Tags, ListSettings.DefaultTags, "项目上可以打的标签。改名会把已有项目上的这个标签一并改掉。");
        StatusesEditor.Load(App.Statuses, ListSettings.DefaultStatuses, "订单的各道工序（状态），按先后排列。改名会把已有项目和订单上的记录一并改掉。");
        FieldsEditor.Load(App.Fields, ListSettings.DefaultFields, "项目上的自定义字段。改名会把已有项目上这一项的内容一并改过去。");
        PartsEditor.Load(App.Parts, ListSettings.DefaultParts, "订单上可选的部位。");
        PeopleEditor.Load(App.People, ListSettings.DefaultPeople, "负责各道工序的人员。改名会把已有订单上的记录一并改掉。");

        foreach (var stage in App.Statuses)
        {
            var rule = StagePeopleRule.Of(App.StageRules, stage);
            _rules.Add(new StageRuleEdit { Stage = stage, Record = rule.Record, Defaults = TagText.JoinParts(rule.Defaults) ?? "" });
        }
        RuleGrid.ItemsSource = _rules;

        TypeColumn.ItemsSource = OrderColumnEdit.TypeNames;
        _columns = new(App.OrderColumns.Select(c => OrderColumnEdit.From(c)));
        ColumnGrid.ItemsSource = _columns;

        KindColumn.ItemsSource = OrderLine.Kinds;
        _prices = new(App.Repository.GetPriceItems());
        PriceGrid.ItemsSource = _prices;

        var s = App.Settings;
        RootBox.Text = s.RootPath;
        FromYearBox.Text = s.FromYear.ToString();
        ExcludeBox.Text = s.ExcludePattern ?? "";
        DataDirBox.Text = Path.GetDirectoryName(Path.GetFullPath(s.DbPath));
        BackupDirBox.Text = s.BackupDir ?? "";
        AutoBackupBox.IsChecked = s.AutoBackup;
        KeepDaysBox.Text = s.BackupKeepDays.ToString();
        PageSizeBox.Text = s.PageSize.ToString();
        RowHeightBox.Text = s.RowHeight.ToString();
        ExcelTemplateBox.Text = s.NewProjectExcelTemplate ?? "";
        DwgTemplateBox.Text = s.NewProjectDwgTemplate ?? "";
        BackupText.Text = App.BackupStatus;
        // 显示列：不勾的列、筛选项记进 HiddenColumns / HiddenFilters
        foreach (var (panel, names, hidden) in new[] { (ShownColumnsPanel, Layout.ColumnNames(), s.HiddenColumns), (ShownFiltersPanel, Layout.FilterNames(), s.HiddenFilters) })
            foreach (var name in names.Distinct())
                panel.Children.Add(new CheckBox { Content = name, IsChecked = !hidden.Contains(name), Margin = new Thickness(0, 0, 12, 4) });
    }

    /// <summary>打开时切到这一页（页名即标签页标题，如“人员”“项目字段”）。</summary>
    public void SelectTab(string name)
    {
        if (Tabs.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Header == name) is { } tab)
            Tabs.SelectedItem = tab;
    }

    // Selection changes of the lists and grids inside bubble up here too; only the tabs' own count,
    // and only once the window is shown (the first tab is selected while it is being built).
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource == Tabs && IsLoaded) SyncRules();
    }

    /// <summary>
    /// Rebuilds the rule rows in the order of the status list as it is now edited: a renamed
    /// status keeps its rule, a new one starts with the default rule, a removed one is dropped.
    /// </summary>
    private void SyncRules()
    {
        RuleGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var byStage = _rules.ToDictionary(r => r.Stage);
        foreach (var (old, name) in StatusesEditor.Renames.Skip(_followed))
            if (byStage.Remove(old, out var rule)) { rule.Stage = name; byStage[name] = rule; }
        _followed = StatusesEditor.Renames.Count;
        var rows = StatusesEditor.Items.Select(s => byStage.GetValueOrDefault(s) ?? new StageRuleEdit { Stage = s }).ToList();
        _rules.Clear();
        foreach (var r in rows) _rules.Add(r);
    }

    /// <summary>A name after the renames made here, in their order: A→B then B→C gives C.</summary>
    private static string Follow(string name, IEnumerable<(string Old, string New)> renames)
        => renames.Aggregate(name, (n, r) => n == r.Old ? r.New : n);

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string name } || FindName(name) is not TextBox box) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择文件夹" };
        if (Directory.Exists(box.Text)) dialog.InitialDirectory = box.Text;
        if (dialog.ShowDialog(this) == true) box.Text = dialog.FolderName;
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string name } || FindName(name) is not TextBox box) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择模板文件" };
        if (File.Exists(box.Text)) dialog.FileName = box.Text;
        if (dialog.ShowDialog(this) == true) box.Text = dialog.FileName;
    }

    private static List<string> Unticked(Panel panel)
        => [.. panel.Children.OfType<CheckBox>().Where(b => b.IsChecked != true).Select(b => (string)b.Content)];

    private void ResetColumns_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "恢复成默认的跟踪列？（已有订单上填的内容不会删除）", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        ColumnGrid.CancelEdit();
        _columns.Clear();
        // Without their old names the defaults are not taken as renames of the current columns.
        foreach (var c in OrderColumnDef.Defaults()) _columns.Add(OrderColumnEdit.From(c, keepName: false));
    }

    private void PastePrices_Click(object sender, RoutedEventArgs e)
    {
        if (!Clipboard.ContainsText())
        {
            MessageBox.Show(this, "剪贴板里没有文字。请先在 Excel 里选中几行复制（Ctrl+C）。", Title);
            return;
        }
        PriceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Rows without a header row are placed from the current column on, as in the grid's order.
        var start = Math.Max(PriceGrid.CurrentCell.Column?.DisplayIndex ?? 0, 0);
        var items = TablePaste.ToPriceItems(Clipboard.GetText(), start);
        if (items.Count == 0)
        {
            MessageBox.Show(this, "没有认出单价行。\n\n请复制带“名称”的几列；不带表头时，先在表格里点到对应的列再粘贴。", Title);
            return;
        }
        foreach (var item in items) _prices.Add(item);
    }

    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        // Uses the saved backup folder and days kept, not the ones edited but not yet saved.
        var ok = App.RunBackup();
        BackupText.Text = App.BackupStatus;
        if (!ok) MessageBox.Show(this, App.BackupStatus, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void CopyTo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "另存一份数据库", Filter = "数据库 (*.db)|*.db", FileName = $"order_{DateTime.Now:yyyyMMdd_HHmm}.db"
        };
        if (dialog.ShowDialog(this) != true) return;
        var target = dialog.FileName;
        // Only an older copy of an order database may be overwritten.
        if (File.Exists(target) && !Backup.LooksLikeOrderDatabase(target))
        {
            MessageBox.Show(this, $"“{target}”不是订单数据库，不能覆盖。请换一个文件名。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            Backup.CopyTo(App.Database, target);
            BackupText.Text = "已另存：" + target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            MessageBox.Show(this, "另存失败：" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        RuleGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ColumnGrid.CommitEdit(DataGridEditingUnit.Row, true);
        PriceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!int.TryParse(FromYearBox.Text.Trim(), out var fromYear)
            || !int.TryParse(KeepDaysBox.Text.Trim(), out var keepDays) || keepDays < 1
            || !int.TryParse(PageSizeBox.Text.Trim(), out var pageSize) || pageSize < 0
            || !int.TryParse(RowHeightBox.Text.Trim(), out var rowHeight))
        {
            MessageBox.Show(this, "年份、保留天数、每页行数、行高都要填整数（保留天数至少 1）。", Title);
            return;
        }
        if (DataDirBox.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "请填写数据文件夹。", Title);
            return;
        }
        var s = App.Settings;
        var dbPath = Path.Combine(DataDirBox.Text.Trim(), Path.GetFileName(s.DbPath));
        var moved = !string.Equals(Path.GetFullPath(dbPath), Path.GetFullPath(s.DbPath), StringComparison.OrdinalIgnoreCase);
        if (moved && MessageBox.Show(this,
                $"数据库将改用：\n{dbPath}\n\n那里没有数据库时会新建一个空的；要带上现有数据，请先用“另存一份…”存到那里。\n保存后程序会重新启动，继续吗？",
                Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        if (!App.RequireWrite(this)) return;

        var repo = App.Repository;
        foreach (var (key, editor) in new[] { ("Tags", TagsEditor), ("Statuses", StatusesEditor), ("ProjectFields", FieldsEditor), ("Parts", PartsEditor), ("People", PeopleEditor) })
        {
            repo.SaveList(key, editor.Items);
            foreach (var (old, name) in editor.Renames) repo.RenameListValue(key, old, name);
        }
        SyncRules();
        repo.SaveStageRules(_rules.ToDictionary(r => r.Stage, r => new StagePeopleRule
        {
            Record = r.Record,
            Defaults = TagText.SplitParts(r.Defaults).Select(p => Follow(p, PeopleEditor.Renames)).ToList(),
        }));
        // Values on orders move under a renamed column's new name; a new or reset column has no old name.
        foreach (var c in _columns.Where(c => c.OrigName != null && c.Name.Trim().Length > 0 && c.OrigName != c.Name.Trim()))
            repo.RenameOrderColumn(c.OrigName!, c.Name.Trim());
        repo.SaveOrderColumns(_columns.Select(c => c.ToDef()).ToList());
        repo.SavePriceItems(_prices.ToList());

        s.RootPath = RootBox.Text.Trim();
        s.FromYear = fromYear;
        s.ExcludePattern = ExcludeBox.Text.Trim();
        s.DbPath = dbPath;
        s.BackupDir = BackupDirBox.Text.Trim();
        s.AutoBackup = AutoBackupBox.IsChecked == true;
        s.BackupKeepDays = keepDays;
        s.PageSize = pageSize;
        s.RowHeight = rowHeight;
        s.NewProjectExcelTemplate = ExcelTemplateBox.Text.Trim();
        s.NewProjectDwgTemplate = DwgTemplateBox.Text.Trim();
        s.HiddenColumns = Unticked(ShownColumnsPanel);
        s.HiddenFilters = Unticked(ShownFiltersPanel);
        App.SaveSettings();
        // The open database stays in use until the program starts again on the new one.
        if (moved)
        {
            App.Restart();
            return;
        }
        DialogResult = true;
    }
}
