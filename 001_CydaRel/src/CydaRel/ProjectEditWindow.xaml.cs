/*
 * Loads a Project into the form controls, builds the stage, tag and extra-field rows from settings
 * and from every stored project, and on Save checks the input before writing anything back. A new
 * project goes through a NewProjectPlan: the folder is created and templates are copied first,
 * then the record is inserted and this run's choices are kept as settings defaults. An existing
 * project only has its folder path, manual Excel choice and other fields updated. Settlement is
 * written separately through ApplySettlement, after the project row has been inserted or updated.
 */
using CydaRel.Core;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CydaRel;

/// <summary>
/// 编辑一个项目的资料：序号、项目名称、接单日期、客户、电话、工序（每个一个日期）、标签、其他字段、备注、结算，
/// 以及项目目录（和目录里的 Excel）。新建项目时按名称和日期生成目录，可复制 Excel / DWG 模板。
///
/// 改名、改序号只改库，不动已有的目录和文件；序号不得与别的项目（含已删除的）重复。
/// </summary>
public partial class ProjectEditWindow : Window
{
    readonly Project _project;
    readonly bool _isNew;
    readonly Dictionary<string, ComboBox> _fieldBoxes = new();   // 字段名 -> 可编辑下拉
    readonly List<CheckBox> _tagBoxes = new();                   // 标签勾选
    readonly List<(string Stage, CheckBox Check, DatePicker Date)> _stageBoxes = new();  // 工序：勾选 + 日期
    IReadOnlyList<Customer> _customers = new List<Customer>();

    /// <summary>手工指定过的报价单（null = 自动找）。</summary>
    string? _excelChosen;

    /// <summary>
    /// Lets the caller read the project's Id after the dialog closes.
    /// </summary>
    public string ProjectId => _project.Id;

    /// <param name="edit">要编辑的项目；null = 新建（沿用上次新建时的工序、标签、字段和选项）。</param>
    public ProjectEditWindow(Project? edit, string? customerName, string? customerPhone)
    {
        InitializeComponent();
        var isCreating = edit is null;
        var project = edit ?? new Project
        {
            Tags = TagText.Join(App.Settings.LastNewProjectTags),
            Extra = new(App.Settings.LastNewProjectFields, StringComparer.Ordinal),
            Stages = App.Settings.LastNewProjectStages.Distinct().ToDictionary(s => s, _ => DateTime.Today.ToString("yyyy-MM-dd"), StringComparer.Ordinal),
        };
        _project = project;
        _isNew = isCreating;
        EditPanel.Visibility = isCreating ? Visibility.Collapsed : Visibility.Visible;
        NewPanel.Visibility = isCreating ? Visibility.Visible : Visibility.Collapsed;
        CopyExcelBox.IsChecked = App.Settings.NewProjectCopyExcel;
        CopyDwgBox.IsChecked = App.Settings.NewProjectCopyDwg;
        OpenAfterBox.IsChecked = App.Settings.NewProjectOpenFolder;
        OpenDwgBox.IsChecked = App.Settings.NewProjectOpenDwg;
        CustomerBox.Text = customerName ?? "";
        // 序号：只有新建时可改；其他编辑入口不让改（老项目的序号可能本就与目录名
        // 不一致，避免无意改脏）。
        NoBox.Text = project.ProjectNo == "0" ? "" : project.ProjectNo;
        NoBox.IsEnabled = isCreating;
        NoText.Text = isCreating ? "（可改，应为正整数；留空自动分配）" : "（已固定）";

        // Setting these boxes after InitializeComponent raises their change handlers. This fills
        // in the plan preview (NameBox) and the Excel line (FolderBox) without an explicit call.
        NameBox.Text = project.Name;
        DateBox.SelectedDate = project.OrderDate.HasValue
            ? project.OrderDate.Value.ToDateTime(TimeOnly.MinValue) : null;
        PhoneBox.Text = customerPhone ?? "";
        NoteBox.Text = project.Note ?? "";
        FolderBox.Text = project.FolderPath;
        // 已完成的项目不能结算/反结算——past 的项目不参与财务手动操作
        SettledBox.IsChecked = project.Settled;
        SettledBox.IsEnabled = !project.IsPast;
        SettledDateBox.IsEnabled = SettledAmountBox.IsEnabled = project.Settled && !project.IsPast;
        // The settled date is filled with today even when the project is unsettled, so ticking the
        // box later already has a date.
        SettledDateBox.SelectedDate = (project.SettledAt ?? DateOnly.FromDateTime(DateTime.Today))
            .ToDateTime(TimeOnly.MinValue);
        // 已记的结算金额带出来，否则保存时空着的框会把它删掉
        SettledAmountBox.Text = App.Repository.GetSettledAmount(project.Id) is { } settled ? settled.ToString("0.##") : "";

        LoadCustomers();
        BuildStages();
        BuildTags();
        BuildFields();

        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>工序：配置里的状态 + 本项目已有的，每个一个勾和一个日期（没记录的日期默认今天）。</summary>
    void BuildStages()
    {
        foreach (var stage in App.Statuses.Concat(_project.Stages.Keys).Distinct())
        {
            var has = _project.Stages.TryGetValue(stage, out var text);
            var check = new CheckBox { Content = stage, IsChecked = has, Margin = new Thickness(0, 0, 4, 4), VerticalAlignment = VerticalAlignment.Center };
            var date = new DatePicker
            {
                Width = 120, Margin = new Thickness(0, 0, 12, 4),
                SelectedDate = has && DateTime.TryParse(text, out var d) ? d : DateTime.Today,
            };
            StagesPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { check, date } });
            _stageBoxes.Add((stage, check, date));
        }
    }

    /// <summary>标签：配置里的标签 + 本项目已有的，勾上的是本项目的。</summary>
    void BuildTags()
    {
        var current = _project.TagList;
        foreach (var tag in App.Tags.Concat(current).Distinct())
        {
            var box = new CheckBox { Content = tag, IsChecked = current.Contains(tag), Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            TagsPanel.Children.Add(box);
            _tagBoxes.Add(box);
        }
    }

    /// <summary>动态生成字段的输入行（配置里的字段 + 本项目已有的字段）。</summary>
    void BuildFields()
    {
        // Configured fields come first in their own order, then any fields only this project has.
        // For example, Fields [A,B] and Extra keys [B,C] give rows A,B,C.
        var fields = App.Fields.Concat(_project.Extra.Keys).Distinct().ToList();
        var projects = App.Repository.GetProjects().Select(p => p.Project).ToList(); // 收集历史取值

        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            FieldsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new Label { Content = field };
            Grid.SetRow(label, i);
            var box = new ComboBox { IsEditable = true, Margin = new Thickness(0, 4, 0, 4) };
            // Suggestions are every non-empty value any project has for this field, without
            // duplicates and sorted by current culture. The box stays editable, so new values can
            // still be typed.
            box.ItemsSource = projects
                .Select(p => p.ExtraValue(field)).Where(v => v.Length > 0)
                .Distinct().OrderBy(v => v, StringComparer.CurrentCulture).ToList();
            box.Text = _project.ExtraValue(field);
            box.ToolTip = "可以直接输入，也可以从以前填过的值里选";
            // Rows are counted from 0 inside FieldsGrid, which is a nested grid in its own outer
            // row.
            Grid.SetRow(box, i);
            Grid.SetColumn(box, 1);
            FieldsGrid.Children.Add(label);
            FieldsGrid.Children.Add(box);
            _fieldBoxes[field] = box;
        }
    }

    void LoadCustomers()
    {
        // 只刷新客户下拉框的数据源，保留当前输入的客户名。
        _customers = App.Repository.GetCustomers().Select(i => i.Customer).ToList();
        var current = CustomerBox.Text;
        CustomerBox.ItemsSource = _customers.Select(c => c.Name).ToList();
        // Swapping ItemsSource can clear an editable ComboBox's text, so the typed name is put
        // back afterwards.
        CustomerBox.Text = current;
    }

    /// <summary>选已有客户时默认带出电话；新客户留给操作员手填。</summary>
    void CustomerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerBox.SelectedItem is not string name) return;
        var hit = _customers.FirstOrDefault(c => c.Name == name);
        // The phone is only overwritten when the matched customer has a non-empty phone, so a
        // number typed by hand is not erased.
        if (hit?.Phone is { Length: > 0 } phone)
            PhoneBox.Text = phone;
    }

    void Customers_Click(object sender, RoutedEventArgs e)
    {
        var win = new CustomerWindow(true) { Owner = this };
        if (win.ShowDialog() == true && win.Picked is { } picked)
        {
            CustomerBox.Text = picked.Name;
            PhoneBox.Text = picked.Phone ?? "";
        }
        // Reloads even when the customer window was cancelled, so edits made there show up in the
        // dropdown.
        LoadCustomers();
    }

    // ---------- 结算 ----------

    void SettledBox_Changed(object sender, RoutedEventArgs e)
    {
        var on = SettledBox.IsChecked == true;
        SettledDateBox.IsEnabled = on;
        // The null check guards against the handler running before SettledAmountBox exists.
        if (SettledAmountBox != null) SettledAmountBox.IsEnabled = on;
        if (on && SettledDateBox.SelectedDate == null)
            SettledDateBox.SelectedDate = DateTime.Today;
    }

    // ---------- 目录 ----------

    /// <summary>目录变了就把"将要用的报价单"实时列出来，免得保存之后才发现找不到。</summary>
    void FolderBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateExcelText();

    void UpdateExcelText()
    {
        // New projects get their Excel from the plan, so this line is only kept for existing ones.
        if (_isNew || ExcelBox == null) return;
        var folder = FolderBox.Text.Trim();
        // A manual choice always wins over the automatic search, even if that file no longer
        // exists; the text then flags it as missing.
        if (!string.IsNullOrEmpty(_excelChosen))
        {
            ExcelBox.Text = "指定：" + (File.Exists(_excelChosen)
                ? Path.GetFileName(_excelChosen) : $"{_excelChosen}（文件不存在）");
            return;
        }
        // The automatic search only runs on a folder that exists; otherwise the fallback message
        // is shown.
        var auto = Directory.Exists(folder) ? FileLocator.ResolveExcel(folder) : null;
        ExcelBox.Text = auto != null
            ? $"自动：{Path.GetFileName(auto)}"
            : "自动：没找到唯一的“*-报价单.xlsx”，打开时会让你选择";
    }

    void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "选择项目目录" };
        var current = FolderBox.Text.Trim();
        // The starting folder falls back in order: the typed folder, then the configured root,
        // then empty.
        dlg.InitialDirectory = Directory.Exists(current) ? current
            : Directory.Exists(App.Settings.RootPath) ? App.Settings.RootPath : "";
        if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
    }

    void OpenFolder_Click(object sender, RoutedEventArgs e) => Shell.Open(FolderBox.Text.Trim());

    void PickExcel_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "指定这个项目的 Excel",
            Filter = "Excel 文件|*.xlsx;*.xls;*.xlsm|所有文件|*.*",
        };
        var folder = FolderBox.Text.Trim();
        if (Directory.Exists(folder)) dlg.InitialDirectory = folder;
        if (dlg.ShowDialog(this) == true)
        {
            // Held only in memory; Save writes it to ExcelPath, and only when editing an existing
            // project.
            _excelChosen = dlg.FileName;
            UpdateExcelText();
        }
    }

    void AutoExcel_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the manual choice lets Save store ExcelPath as null, which means automatic
        // lookup.
        _excelChosen = null;
        UpdateExcelText();
    }

    // ---------- 新建项目的预览和保存 ----------

    void Plan_Changed(object sender, RoutedEventArgs e) => UpdatePlan();

    /// <summary>当前输入算出来的创建方案；名称不合法时返回 null（预览区会显示原因）。</summary>
    NewProjectPlan? CurrentPlan()
    {
        var name = NameBox.Text.Trim();
        if (ProjectCreator.ValidateName(name) != null) return null;
        // With no order date picked, the plan uses today. The year passed separately is always the
        // current year.
        var date = DateBox.SelectedDate is DateTime d
            ? DateOnly.FromDateTime(d) : DateOnly.FromDateTime(DateTime.Today);
        return ProjectCreator.Plan(App.Settings, name, date, DateTime.Today.Year);
    }

    void UpdatePlan()
    {
        if (!_isNew || PlanText == null) return;
        var name = NameBox.Text.Trim();
        // 名称填了但不合法就直接写**原因**，别让人猜"为什么说没填项目名称"
        if (name.Length > 0)
        {
            // A typed but invalid name shows its reason here. An empty name falls through to the
            // generic prompt, because CurrentPlan returns null for it.
            var reason = ProjectCreator.ValidateName(name);
            if (reason != null) { PlanText.Text = reason; return; }
        }
        var plan = CurrentPlan();
        if (plan == null) { PlanText.Text = "（填写项目名称后显示）"; return; }

        var lines = new List<string> { $"目录：{plan.FolderPath}" };
        if (CopyExcelBox.IsChecked == true)
            lines.Add(plan.ExcelTemplate == null
                ? "Excel：没有找到模板（可在设置里指定），不复制"
                : $"Excel：{Path.GetFileName(plan.ExcelTarget)}");
        if (CopyDwgBox.IsChecked == true)
            lines.Add(plan.DwgTemplate == null
                ? "DWG：没有找到模板（可在设置里指定），不复制"
                : $"DWG：{Path.GetFileName(plan.DwgTarget)}");
        // This is only a warning here; Save refuses the same case.
        if (Directory.Exists(plan.FolderPath))
            lines.Add("⚠ 这个目录已经存在，请换一个名称");
        PlanText.Text = string.Join("\n", lines);
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // New names get the full ValidateName check, because they become folder names. Existing
        // projects only need a non-empty name, since renaming does not touch the folder.
        var reason = _isNew ? ProjectCreator.ValidateName(name)
            : name.Length == 0 ? "项目名称不能为空。" : null;
        if (reason != null) { MessageBox.Show(this, reason, Title); return; }

        // 项目序号：不得与别的项目（含已删除的）重复。
        var wantedNo = NoBox.Text.Trim();
        // The lookup is skipped when the box is empty or the number is unchanged, so the project
        // is never compared with itself.
        if (wantedNo.Length > 0 && wantedNo != _project.ProjectNo
            && App.Repository.GetProjects().Any(p => p.Project.Id != _project.Id
                && p.Project.ProjectNo == wantedNo))
        {
            MessageBox.Show(this, $"项目序号 {wantedNo} 已经被别的项目用了（含已删除的项目），请换一个。", Title);
            return;
        }

        if (SettledBox.IsChecked == true && SettledDateBox.SelectedDate == null)
        {
            MessageBox.Show(this, "已清账请填写结算日期。", Title);
            return;
        }
        // 可选：留空 = 取不到，不当作"0"算入汇总
        decimal? amount = null;
        if (SettledBox.IsChecked == true && !string.IsNullOrWhiteSpace(SettledAmountBox.Text))
        {
            // A null result means the text was not a number. A blank box skips parsing and leaves
            // amount null.
            amount = TablePaste.Number(SettledAmountBox.Text);
            if (amount == null)
            { MessageBox.Show(this, "结算金额请填数字。", Title); return; }
        }

        NewProjectPlan? plan = null;
        if (_isNew)
        {
            // The name already passed ValidateName above, so CurrentPlan cannot return null here.
            plan = CurrentPlan();
            if (Directory.Exists(plan.FolderPath))
            {
                MessageBox.Show(this, $"这个目录已经存在，请换一个项目名称：\n{plan.FolderPath}", Title);
                return;
            }
        }
        else
        {
            var folder = FolderBox.Text.Trim();
            if (folder.Length == 0) { MessageBox.Show(this, "项目目录不能为空。", Title); return; }
            // A missing folder is allowed, but only after the user confirms.
            if (!Directory.Exists(folder) &&
                MessageBox.Show(this, "这个目录不存在，仍然保存吗？", Title,
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            _project.FolderPath = folder;
            _project.ExcelPath = string.IsNullOrEmpty(_excelChosen) ? null : _excelChosen;
        }

        var customerName = CustomerBox.Text.Trim();
        // An empty customer name clears the link; otherwise a customer with that name is looked up
        // or created.
        _project.CustomerId = customerName.Length == 0
            ? null : App.Repository.GetOrCreateCustomer(customerName, PhoneBox.Text).Id;
        _project.Name = name;
        _project.OrderDate = DateBox.SelectedDate == null
            ? null : DateOnly.FromDateTime((DateTime)DateBox.SelectedDate);
        foreach (var (stage, check, date) in _stageBoxes)
        {
            // Ticked stages are stored as a yyyy-MM-dd string, defaulting to today. Unticked
            // stages are removed instead of being kept with an empty value.
            if (check.IsChecked == true)
                _project.Stages[stage] = (date.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            else
                _project.Stages.Remove(stage);
        }
        _project.Tags = TagText.Join(_tagBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content!));

        foreach (var (field, box) in _fieldBoxes)
        {
            var value = box.Text.Trim();
            // Blank fields are removed from Extra, so they don't show up as empty values.
            if (value.Length > 0) _project.Extra[field] = value;
            else _project.Extra.Remove(field);
        }

        // 保存时把新序号写进 _project（编辑既有项目也生效）
        _project.ProjectNo = wantedNo.Length == 0 ? _project.ProjectNo : wantedNo;
        _project.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        _project.Settled = SettledBox.IsChecked == true;
        // SettledAt is null whenever the box is unticked, whatever date is still shown in the
        // picker.
        _project.SettledAt = SettledBox.IsChecked == true && SettledDateBox.SelectedDate != null
            ? DateOnly.FromDateTime((DateTime)SettledDateBox.SelectedDate) : null;

        if (plan != null)
        {
            // The folder is created before the record is inserted. If creation fails with an IO or
            // access error, the dialog stays open and nothing is inserted.
            try { ProjectCreator.Execute(plan, CopyExcelBox.IsChecked == true, CopyDwgBox.IsChecked == true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, $"创建目录失败：\n{ex.Message}", Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _project.FolderPath = plan.FolderPath;   // 用最终确定的路径落库
            // ApplySettlement must run after the insert, because it writes against this project's
            // Id.
            App.Repository.InsertProjects(new[] { _project });
            // 新建时首次写是安全的（不会覆盖已有结算）
            ApplySettlement(amount);

            // 下次新建时沿用这次的选择（不含每个项目自己的东西：名称/目录/客户）
            App.Settings.NewProjectCopyExcel = CopyExcelBox.IsChecked == true;
            App.Settings.NewProjectCopyDwg = CopyDwgBox.IsChecked == true;
            App.Settings.NewProjectOpenFolder = OpenAfterBox.IsChecked == true;
            App.Settings.NewProjectOpenDwg = OpenDwgBox.IsChecked == true;
            // 也沿用这次的标签/工序/字段默认（都会被这次的选择覆盖）
            App.Settings.LastNewProjectStages = [.. _project.Stages.Keys];
            App.Settings.LastNewProjectTags = [.. _project.TagList];
            App.Settings.LastNewProjectFields = new Dictionary<string, string>(_project.Extra);
            App.SaveSettings();

            if (OpenAfterBox.IsChecked == true) Shell.Open(plan.FolderPath);
            if (OpenDwgBox.IsChecked == true)
            {
                // 复制成功就用目标路径；否则回退找目录里已有的 DWG
                var dwg = File.Exists(plan.DwgTarget)
                    ? plan.DwgTarget : FileLocator.ProjectDwg(plan.FolderPath)?.FullName;
                if (dwg != null) Shell.Open(dwg);
            }
        }
        else
        {
            // An InvalidOperationException from the update is shown to the user, and the dialog
            // stays open without writing the settlement.
            try { App.Repository.UpdateProject(_project); }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ApplySettlement(amount);
        }
        // DialogResult is only set here, so the caller only sees true after a complete save.
        DialogResult = true;
    }

    /// <summary>把结算写库：未清账时金额留空（不会是"假性 0"），结算日缺省为今天。</summary>
    void ApplySettlement(decimal? amount)
    {
        // Unsettled projects always pass a null amount; the date falls back to today. For example,
        // Settled false with 500 typed writes today's date and no amount.
        var at = _project.SettledAt ?? DateOnly.FromDateTime(DateTime.Today);
        App.Repository.ApplySettledAmount(_project.Id, at, _project.Settled ? amount : null);
    }
}
