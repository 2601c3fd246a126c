/*
 * Application start-up and the static state that other windows read. With --upgrade-db it only
 * upgrades the given database and exits. Otherwise OnStartup picks the data folder and loads and
 * saves settings. It then asks before upgrading an old database, opens it, loads the lists,
 * migrates the column layout and makes the day's backup. After that it applies the cached licence,
 * shows the main window, and checks the licence online at once and every 30 minutes. RequireWrite,
 * OnWindowLoaded and OnUnhandledException keep the UI in step with a read-only licence.
 */
using System.Data;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using Core = CydaRel.Core;

namespace CydaRel;

public partial class App : Application
{
    private const string AppTitle = "HS 订单管理系统";

    /// <summary>"显示列"里没被勾选的列</summary>
    public static HashSet<string> HiddenColumnSet() => [..Settings.HiddenColumns];

    /// <summary>
    /// Stays at the default unless --data is given; Restart compares against the default to decide
    /// whether to pass --data on.
    /// </summary>
    public static string BaseDir { get; private set; } = Core.AppSettings.DefaultBaseDir;
    public static Core.AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Set only in OnStartup after the database opens, so it is null in upgrade-only mode or when
    /// opening fails.
    /// </summary>
    public static Core.IOrderRepository Repository { get; private set; } = null!;
    public static Core.OrderDatabase Database { get; private set; } = null!;
    public static string BackupStatus { get; private set; } = "";
    public static IReadOnlyList<string> Tags { get; private set; } = Array.Empty<string>();
    public static IReadOnlyList<string> Statuses { get; private set; } = Array.Empty<string>();
    public static IReadOnlyList<string> Parts { get; private set; } = Array.Empty<string>();
    public static IReadOnlyList<string> Fields { get; private set; } = Array.Empty<string>();
    public static IReadOnlyList<string> People { get; private set; } = Array.Empty<string>();
    public static IReadOnlyDictionary<string, Core.StagePeopleRule> StageRules { get; private set; } =
        new Dictionary<string, Core.StagePeopleRule>();
    public static IReadOnlyList<Core.OrderColumnDef> OrderColumns { get; private set; } = Array.Empty<Core.OrderColumnDef>();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked first; because the handler marks exceptions handled, later UI-thread errors show
        // a message instead of ending the process.
        DispatcherUnhandledException += OnUnhandledException;

        // 升级数据库：CydaRel.exe --upgrade-db <path>
        int upgradeArg = Array.IndexOf(e.Args, "--upgrade-db");
        if (upgradeArg >= 0)
        {
            // If the flag is the last argument, null is passed and UpgradeOnly shows the usage
            // text; Shutdown follows, so no main window or licence check runs.
            UpgradeOnly(upgradeArg + 1 < e.Args.Length ? e.Args[upgradeArg + 1] : null);
            Shutdown();
            return;
        }

        // --data <dir> 优先；没有时程序目录可写就放程序目录
        try
        {
            int dataArg = Array.IndexOf(e.Args, "--data");
            if (dataArg >= 0 && dataArg + 1 < e.Args.Length)
            {
                BaseDir = e.Args[dataArg + 1];
            }
            // The program folder is offered only when no --data was given, and only if
            // WritableExeDir finds it writable.
            Settings = Core.AppSettings.Load(BaseDir, dataArg >= 0 ? null : WritableExeDir());
            Settings.Save(BaseDir);    // 第一次运行就把设置写到目录里
            // Declining exits before OrderDatabase is constructed, so the file is left as it was.
            if (!ConfirmUpgrade(Settings.DbPath))
            {
                Shutdown();
                return;
            }
            Database = new Core.OrderDatabase(Settings.DbPath);
            ReportUpgrade(Database);
            Repository = new Core.SqliteOrderRepository(Database);
            // Must run before UpgradeLayout, which reads Fields to hide the project-field columns.
            ReloadLists();
            UpgradeLayout();
            if (Settings.AutoBackup && !Core.Backup.HasToday(BackupDir, DateOnly.FromDateTime(DateTime.Today)))
            {
                RunBackup();
            }
        }
        catch (Exception ex)
        {
            // Any start-up failure ends the app; OnExit skips the backup when Database was never
            // set.
            MessageBox.Show("无法打开数据库：\n" + ex.Message, AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // 每个窗口打开时恢复上次记下的状态
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));

        // 授权：先用本地记下的结果，再联网校验一次；授权只读时数据库也只读
        LicenseGate.Database = Database;
        LicenseGate.Apply(LicenseGate.EvaluateLocal());

        // The cached licence is already applied, so the window opens in the last known state
        // before the online check finishes.
        MainWindow main = new();
        main.Show();

        // Not awaited, so the window does not wait for the network; failures in CheckOnline are
        // caught inside and become a read-only status.
        _ = VerifyLicenseAsync(main, promptWhenMissing: true);

        // 长时间开着也每 30 分钟再校验一次
        System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(30) };
        // Timer checks pass false, so they update the status without opening the licence dialog.
        timer.Tick += async (_, _) => await VerifyLicenseAsync(main, false);
        timer.Start();
    }

    /// <summary>老版本的列布局，升级时改一次：改名"日期"列、补上默认隐藏的列、清掉保存的列宽</summary>
    private static void UpgradeLayout()
    {
        // Version 3 is current; below 2 the hidden list is also migrated, and version 2 only has
        // its widths cleared.
        if (Settings.LayoutVersion >= 3)
        {
            return;
        }
        if (Settings.LayoutVersion < 2)
        {
            // Example: hidden ["日期"] from version 1 becomes ["下单日期"] plus every default-hidden
            // column and project field not already listed.
            List<string> hidden = [.. Settings.HiddenColumns.Select(h => h == "日期" ? "下单日期" : h)];
            hidden.AddRange(Layout.DefaultHidden.Concat(Fields).Where(h => !hidden.Contains(h)));
            Settings.HiddenColumns = hidden;
        }
        // Cleared for both older versions, so all grids fall back to their default widths.
        Settings.ColumnWidths.Clear();
        Settings.LayoutVersion = 3;
        SaveSettings();
    }

    private static bool ConfirmUpgrade(string dbPath)
    {
        int version = Core.OrderDatabase.ReadVersion(dbPath);
        // A version of 0 and an up-to-date database both continue without a prompt.
        if (version == 0 || version >= Core.OrderDatabase.LatestVersion)
        {
            return true;
        }
        string nl = Environment.NewLine;
        MessageBoxResult result = MessageBox.Show(
            $"检测到旧版本的数据库，需要升级后才能使用：{nl}{dbPath}{nl}{nl}" +
            $"升级前会自动在同一文件夹备份一份（文件名以 .bak 结尾）。{nl}" +
            (version < 8 ? $"这次升级会把订单编号改成新格式（年月日 + 当年流水号，例如 20261104001）。{nl}" : "") +
            $"{nl}升级后请不要再用旧版本程序打开这个数据库。{nl}{nl}点“确定”开始升级。",
            AppTitle, MessageBoxButton.OKCancel, MessageBoxImage.Information);
        return result == MessageBoxResult.OK;
    }

    private static void ReportUpgrade(Core.OrderDatabase db)
    {
        if (db.UpgradeBackupPath == null)
        {
            return;
        }
        string nl = Environment.NewLine;
        // Notes are added after a blank line, and only when there are any.
        string notes = db.UpgradeNotes.Count > 0 ? nl + nl + string.Join(nl, db.UpgradeNotes) : "";
        MessageBox.Show(
            $"数据库已从 v{db.UpgradedFrom} 升级到 v{Core.OrderDatabase.LatestVersion}。{nl}备份：{db.UpgradeBackupPath}{notes}",
            AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static void UpgradeOnly(string? dbPath)
    {
        string nl = Environment.NewLine;
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
        {
            MessageBox.Show("用法：CydaRel.exe --upgrade-db <数据库文件>" + nl + "找不到文件：" + dbPath,
                AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        int version = Core.OrderDatabase.ReadVersion(dbPath);
        // Stops at or above the latest version; ConfirmUpgrade then prompts for older ones.
        if (version >= Core.OrderDatabase.LatestVersion)
        {
            MessageBox.Show($"这个数据库已经是最新版本（v{version}），不需要升级。{nl}{dbPath}", AppTitle);
            return;
        }
        if (!ConfirmUpgrade(dbPath))
        {
            return;
        }
        try
        {
            // The database is opened only so ReportUpgrade can read the upgrade result; it is not
            // stored in Database.
            ReportUpgrade(new Core.OrderDatabase(dbPath));
        }
        catch (Exception ex)
        {
            MessageBox.Show("升级失败：" + nl + ex.Message + nl + nl +
                            "升级前的备份在同一文件夹（.bak 结尾），请把数据库文件和备份一起发给我们。",
                AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>启动时和每 30 分钟一次联网校验；需要登录或没有授权时弹授权窗</summary>
    private static async Task VerifyLicenseAsync(Window owner, bool promptWhenMissing)
    {
        LicenseStatus status;
        try
        {
            // CheckOnline runs on the thread pool; the await resumes on the UI thread, so Apply
            // and the dialog run there.
            status = await Task.Run(LicenseGate.CheckOnline);
        }
        catch (Exception ex)
        {
            // Any error becomes a read-only status carrying the exception message.
            status = new LicenseStatus(false, "只读：授权验证出错", ex.Message, false, false, null);
        }
        LicenseGate.Apply(status);

        if (promptWhenMissing && (status.NeedsLogin || status.NotEntitled))
        {
            // No dialog is shown for a window that has since closed or been hidden.
            if (owner.IsVisible)
            {
                new LicenseWindow { Owner = owner }.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Windows that get a read-only title and a disabled default button when writing is not
    /// allowed.
    /// </summary>
    private static readonly HashSet<Type> EditorWindows =
    [
        typeof(ProjectEditWindow), typeof(OrderEditWindow), typeof(MoneyEditWindow), typeof(CustomerEditWindow),
        typeof(DateMarkWindow), typeof(StockInWindow), typeof(StockItemWindow), typeof(SlabEditWindow), typeof(RemnantWindow), typeof(StockOutWindow), typeof(StocktakeWindow),
    ];

    /// <summary>
    /// 每个窗口恢复上次记下的状态。
    /// 只读授权下能打开编辑窗，但标题注明只读，默认按钮禁用。
    /// </summary>
    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window window)
        {
            WindowMemory.Restore(window);
        }
        // With status "只读：授权验证出错" the title gains "（只读：授权验证出错）", because the prefix is removed
        // before it is wrapped again.
        if (sender is Window w && EditorWindows.Contains(w.GetType()) && !LicenseGate.Current.CanWrite)
        {
            w.Title += "（只读：" + LicenseGate.Current.Text.Replace("只读：", "") + "）";
            // Only the default button is disabled; other buttons, such as cancel, keep working.
            foreach (System.Windows.Controls.Button button in FindButtons(w).Where(b => b.IsDefault))
            {
                button.IsEnabled = false;
            }
        }
    }

    // 所有只读 DataGrid：按比例或可拖动的定宽列改成按内容自动宽，原来的定宽作为下限；
    // 主窗口里名为 Grid 的主表不动
    private void DataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // The audit window's grid is also named Grid, but it is not in MainWindow, so it still
        // gets auto widths.
        if (sender is not System.Windows.Controls.DataGrid grid || !grid.IsReadOnly ||
            (grid.Name == "Grid" && Window.GetWindow(grid) is CydaRel.MainWindow))
        {
            return;
        }
        foreach (var column in grid.Columns.Where(c => c.Width.IsStar ||
                                                       (c.Width.IsAbsolute && c.CanUserResize)))
        {
            // Star columns have no fixed width, so they get a 40 floor; a resizable 130-wide
            // column becomes Auto with a MinWidth of at least 130.
            double floor = column.Width.IsAbsolute ? column.Width.Value : 40;
            column.Width = System.Windows.Controls.DataGridLength.Auto;
            column.MinWidth = Math.Max(column.MinWidth, floor);
        }
    }

    private static IEnumerable<System.Windows.Controls.Button> FindButtons(DependencyObject parent)
    {
        // Depth-first walk of the logical tree that yields buttons at any depth, including buttons
        // nested inside other controls.
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is System.Windows.Controls.Button button)
            {
                yield return button;
            }
            foreach (System.Windows.Controls.Button nested in FindButtons(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>需要写入时调用：没有授权就弹窗，返回是否可以继续</summary>
    public static bool RequireWrite(Window? owner)
    {
        if (LicenseGate.Current.CanWrite)
        {
            return true;
        }
        string text = LicenseGate.Current.Text + "\n\n现在只能查看和导出，不能新增或修改。是否打开授权窗口？";
        // A null owner falls back to the main window, as in the unhandled-exception path.
        if (MessageBox.Show(owner ?? Current.MainWindow, text, AppTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            new LicenseWindow { Owner = owner ?? Current.MainWindow }.ShowDialog();
        }
        // Reads the licence again after the dialog, so the caller goes on only if it now allows
        // writing; answering No returns the read-only result.
        return LicenseGate.Current.CanWrite;
    }

    public static void SaveSettings() => Settings.Save(BaseDir);

    /// <summary>程序目录能写就返回程序目录，否则返回 null</summary>
    private static string? WritableExeDir()
    {
        string? dir = Path.GetDirectoryName(Environment.ProcessPath);
        if (string.IsNullOrEmpty(dir))
        {
            return null;
        }
        try
        {
            // Checks writability by creating the data subfolder and writing and deleting an empty
            // file; IO and access errors mean not writable, and other exceptions propagate.
            string probe = Path.Combine(dir, "data");
            Directory.CreateDirectory(probe);
            string file = Path.Combine(probe, ".write-test");
            File.WriteAllText(file, "");
            File.Delete(file);
            return dir;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>重新启动程序</summary>
    public static void Restart()
    {
        string? exe = Environment.ProcessPath;
        if (exe != null)
        {
            // 用 --data 指定过数据目录时，重启也带上同一条数据路径
            System.Diagnostics.ProcessStartInfo start = new(exe) { UseShellExecute = false };
            // Passes --data only when it differs from the default, so the restarted process uses
            // the same data folder.
            if (BaseDir != Core.AppSettings.DefaultBaseDir)
            {
                start.ArgumentList.Add("--data");
                start.ArgumentList.Add(BaseDir);
            }
            System.Diagnostics.Process.Start(start);
        }
        // The new process is started before this one shuts down, and OnExit still runs its backup.
        Current.Shutdown();
    }

    /// <summary>备份放哪：设置里单独填的文件夹优先；没有时用默认位置</summary>
    public static string BackupDir =>
        !string.IsNullOrWhiteSpace(Settings.BackupDir) ? Settings.BackupDir : Core.Backup.DefaultDir(Settings);

    public static bool RunBackup()
    {
        try
        {
            // Only IO, access and SQLite errors are turned into a status text and false; any other
            // exception propagates.
            string path = Core.Backup.Run(Database, BackupDir, DateOnly.FromDateTime(DateTime.Today), Settings.BackupKeepDays);
            BackupStatus = $"已备份：{DateTime.Now:HH:mm}　{path}";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            BackupStatus = "备份失败：" + ex.Message;
            return false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs on every exit while AutoBackup is on, even if a backup was already made today; it
        // is skipped when the database never opened.
        if (Database != null && Settings.AutoBackup)
        {
            RunBackup();
        }
        base.OnExit(e);
    }

    public static void ReloadLists()
    {
        // Replaces every cached list from the repository, so it works only after start-up has set
        // Repository.
        Tags = Repository.GetList("Tags", Core.ListSettings.DefaultTags);
        Statuses = Repository.GetList("Statuses", Core.ListSettings.DefaultStatuses);
        Fields = Repository.GetList("ProjectFields", Core.ListSettings.DefaultFields);
        Parts = Repository.GetList("Parts", Core.ListSettings.DefaultParts);
        People = Repository.GetList("People", Core.ListSettings.DefaultPeople);
        StageRules = Repository.GetStageRules();
        OrderColumns = Repository.GetOrderColumns();
    }

    private static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        // SQLite code 8 leads to the licence prompt only when the licence is also read-only; any
        // other error is shown as plain text while the app keeps running.
        if (e.Exception is SqliteException { SqliteErrorCode: 8 } && !LicenseGate.Current.CanWrite)
        {
            // 数据库只读（SQLITE_READONLY）且授权只读：提示去授权
            RequireWrite(null);
            return;
        }
        MessageBox.Show(e.Exception.Message, "出错了", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
