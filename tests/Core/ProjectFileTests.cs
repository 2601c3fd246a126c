/*
 * Settings saved and loaded again, a new project's folder and templates, the project and order
 * searches the main list runs, project folders resolved through the share proxy, and the file
 * locator, each over files and folders the test makes in a temp folder that is deleted after.
 */
using System.Text.Json;
using CydaRel.Core;
using CydaRel.Core.Remote;
using CydaRel.Tests.Db;

namespace CydaRel.Tests.Core;

public sealed class ProjectFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, which
    /// Dispose removes with everything in it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("cydarel-core-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Writes the relative path as the file's content, so a copy can be traced back to its source.
    /// It also sets the write time so tests can order files by age.
    /// </summary>
    string Touch(string relative, DateTime? written = null)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, relative);
        File.SetLastWriteTimeUtc(path, written ?? DateTime.UtcNow);
        return path;
    }

    [Fact]
    public void AppSettings_SaveThenLoad_ReadsBackTheSame()
    {
        // With no settings file yet, Load returns defaults, which each property below then
        // changes.
        var s = AppSettings.Load(dir, null);
        s.RootPath = Path.Combine(dir, "项目");
        s.HiddenColumns = ["电话", "目录"];
        s.ColumnWidths["P:客户"] = 88;
        s.LayoutVersion = 3;
        s.HiddenFilters = ["待处理"];
        s.WindowPlaces["MainWindow"] = new WindowPlace { Left = 10, Top = 20, Width = 800, Height = 600, Maximized = true };
        // Zero and null are set here to check that they survive the round trip and are not
        // replaced by defaults on load.
        s.PageSize = 0;
        s.RowHeight = 32;
        s.ShowOrderDetail = false;
        s.OrderDetailWidth = 300;
        s.SlabLossRate = 12.5m;
        s.ExcludePattern = null;
        s.FromYear = 2020;
        s.AutoBackup = false;
        s.BackupDir = Path.Combine(dir, "bak");
        s.BackupKeepDays = 7;
        s.NewProjectExcelTemplate = "t.xlsx";
        s.NewProjectOpenDwg = true;
        s.LastNewProjectStages = ["下料"];
        s.LastNewProjectTags = ["加急"];
        s.LastNewProjectFields = new() { ["业务员"] = "小李" };
        s.Save(dir);

        // Comparing the JSON of both objects checks every serialized property at once,
        // dictionaries included.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(AppSettings.Load(dir, null)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AppSettings_FirstRun_PutsDataInTheOfferedFolder(bool exeOffered)
    {
        var exe = Path.Combine(dir, "exe");
        // The second argument is the folder offered for data on first run; with none, the data
        // goes into the settings folder itself.
        var s = AppSettings.Load(dir, exeOffered ? exe : null);
        var data = exeOffered ? Path.Combine(exe, "data") : dir;
        Assert.Equal([Path.Combine(data, "order.db"), data], [s.DbPath, s.RootPath]);
        Assert.Equal(0, s.LayoutVersion);                     // App then hides the default columns
    }

    [Fact]
    public void AppSettings_BrokenFile_FallsBackToDefaults()
    {
        // An unparsable file must not throw; Load falls back to the same defaults as a first run.
        File.WriteAllText(Path.Combine(dir, AppSettings.FileName), "{ not json");
        var s = AppSettings.Load(dir, null);
        Assert.Equal(Path.Combine(dir, "order.db"), s.DbPath);
        Assert.Equal(FolderImporter.DefaultExcludePattern, s.ExcludePattern);
    }

    [Fact]
    public void ProjectCreator_MakesTheFolderAndCopiesTemplates()
    {
        Touch("报价模板.xlsx");
        Touch("图纸模板.dwg");
        var settings = new AppSettings { RootPath = dir };
        Assert.Null(ProjectCreator.ValidateName("厨房"));
        // The year folder comes from the last argument, not from the date, so an order dated
        // 2025-12-30 lands in 2026年 under 20251230-厨房.
        var plan = ProjectCreator.Plan(settings, "厨房", new(2025, 12, 30), 2026);
        // The 报价模板 and 图纸模板 files in the root are used as templates without being chosen in
        // settings.
        ProjectCreator.Execute(plan, copyExcel: true, copyDwg: true);

        Assert.Equal(Path.Combine(dir, "2026年", "20251230-厨房"), plan.FolderPath);
        // Touch wrote each template's own name as its content, so this proves the Excel target is
        // a copy of 报价模板.xlsx.
        Assert.Equal("报价模板.xlsx", File.ReadAllText(plan.ExcelTarget));
        Assert.Equal(plan.ExcelTarget, FileLocator.ResolveExcel(plan.FolderPath));      // found by its name
        Assert.Equal(plan.DwgTarget, FileLocator.ProjectDwg(plan.FolderPath)!.FullName);
        // The folder name parses back to the date and the name it was built from.
        Assert.Equal((new DateOnly(2025, 12, 30), "厨房"), FolderImporter.ParseFolderName(Path.GetFileName(plan.FolderPath)));
        Assert.Throws<IOException>(() => ProjectCreator.Execute(plan, true, false));   // never overwrites
    }

    [Fact]
    public void ProjectCreator_MissingChosenTemplate_CopiesNothing()
    {
        Touch("报价模板.xlsx");
        // The chosen template does not exist, so the plan drops Excel instead of falling back to
        // the 报价模板.xlsx in the root. No drawing template exists at all.
        var plan = ProjectCreator.Plan(new AppSettings { RootPath = dir, NewProjectExcelTemplate = Path.Combine(dir, "gone.xlsx") },
            "A", new(2025, 1, 2), 2025);
        Assert.Null(plan.ExcelTemplate);
        Assert.Null(plan.DwgTemplate);
        // Execute still makes the folder, which GetFiles below needs, but puts no file in it.
        ProjectCreator.Execute(plan, true, true);
        Assert.Empty(Directory.GetFiles(plan.FolderPath));
    }

    [Theory]
    [InlineData("")]
    [InlineData("A:B")]
    [InlineData("厨房.")]
    public void ProjectCreator_RefusesNamesThatAreNoFolderName(string name) => Assert.NotNull(ProjectCreator.ValidateName(name));

    /// <summary>
    /// Every folder path is "/p/" plus the project name, which the search test's predicate checks.
    /// Giving a customer also adds the 业务员 field, so only 张宅 carries it.
    /// </summary>
    static ProjectListItem Item(string name, bool settled = false, DateOnly? date = null, bool deleted = false,
        string? tags = null, string? status = null, string? customer = null, string? phone = null, string? note = null)
    {
        var p = new Project { Name = name, ProjectNo = "1", Settled = settled, OrderDate = date, IsDeleted = deleted,
            Tags = tags, Status = status, Note = note, FolderPath = "/p/" + name };
        if (customer != null) p.Extra["业务员"] = "小李";
        return new ProjectListItem { Project = p, CustomerName = customer, CustomerPhone = phone };
    }

    static readonly ProjectListItem[] Projects =
    [
        Item("张宅", date: new(2025, 3, 1), tags: "加急,返工", status: "下料", customer: "王总", phone: "138"),
        Item("李宅", settled: true, date: new(2025, 4, 10), note: "VIP 客户"),
        Item("王宅", deleted: true),
    ];

    /// <summary>
    /// Expected names keep list order. The default query leaves out the deleted 王宅. Text tokens
    /// also split on the full-width space, and all of them must match one project. "vip" matches
    /// the note regardless of case, and every listed tag must be present, in any order.
    /// </summary>
    public static TheoryData<ProjectQuery, string> Queries => new()
    {
        { new ProjectQuery(), "张宅,李宅" },
        { new ProjectQuery { Text = "王总　138" }, "张宅" },
        { new ProjectQuery { Text = "vip" }, "李宅" },
        { new ProjectQuery { Text = "小李 vip" }, "" },
        { new ProjectQuery { DateFrom = new(2025, 4, 1) }, "李宅" },
        { new ProjectQuery { DateTo = new(2025, 3, 31) }, "张宅" },
        { new ProjectQuery { Status = "下料" }, "张宅" },
        { new ProjectQuery { Tags = ["返工", "加急"] }, "张宅" },
        { new ProjectQuery { Tags = ["返工", "其他"] }, "" },
        { new ProjectQuery { Fields = new Dictionary<string, string> { ["业务员"] = "小李" } }, "张宅" },
        { new ProjectQuery { OnlyUnsettled = true }, "张宅" },
        { new ProjectQuery { OnlySettled = true }, "李宅" },
        { new ProjectQuery { OnlyPending = true }, "李宅" },
        { new ProjectQuery { OnlyDeleted = true }, "王宅" },
    };

    /// <summary>
    /// The third argument is a predicate on the folder path that is false only for 李宅.
    /// </summary>
    [Theory]
    [MemberData(nameof(Queries))]
    public void ProjectSearch_EverySetMemberMustMatch(ProjectQuery query, string names)
        => Assert.Equal(names, string.Join(",", ProjectSearch.Apply(Projects, query, f => f != "/p/李宅").Select(p => p.Project.Name)));

    static readonly OrderListItem[] Orders =
    [
        new() { Order = new ProjectOrder { ProjectId = "p1", OrderNo = "20250305001", StagePeople = { ["下料"] = ["甲"] } }, ProjectNo = "1" },
        new() { Order = new ProjectOrder { ProjectId = "p2", OrderNo = "20250412001" }, ProjectNo = "2" },
    ];

    /// <summary>
    /// An empty People list and an empty ProjectId count as unset and filter nothing.
    /// </summary>
    public static TheoryData<OrderQuery, string> OrderQueries => new()
    {
        { new OrderQuery { People = ["甲"] }, "p1" },
        { new OrderQuery { People = [] }, "p1,p2" },
        { new OrderQuery { ProjectId = "p2" }, "p2" },
        { new OrderQuery { ProjectId = "" }, "p1,p2" },
    };

    [Theory]
    [MemberData(nameof(OrderQueries))]
    public void OrderSearch_EmptyMembersAddNoFilter(OrderQuery query, string projects)
        => Assert.Equal(projects, string.Join(",", OrderSearch.Apply(Orders, query).Select(o => o.Order.ProjectId)));

    [Fact]
    public void SharePath_ResolvesRelativeFoldersOnTheShare()
    {
        using var t = new TempDb();
        // A keeps its old absolute path but also has a folder relative to the share root.
        t.Repo.InsertProjects([new Project { Name = "A", FolderPath = "/server/2025年/A", RelFolder = Path.Combine("2025年", "A") }]);
        var b = t.AddProject("B");
        var share = Path.Combine(dir, "share");
        // The share root comes from a delegate. A resolves to share/2025年/A, while B, added by the
        // TempDb helper, keeps its stored path.
        var repo = SharePathRepository.Create(t.Repo, () => share);
        var folders = repo.GetProjects().ToDictionary(p => p.Project.Name, p => p.Project.FolderPath);
        Assert.Equal(Path.Combine(share, "2025年", "A"), folders["A"]);
        Assert.Equal(b.FolderPath, folders["B"]);
    }

    [Fact]
    public void FileLocator_PicksTheQuoteWorkbook()
    {
        var quote = Touch(Path.Combine("p", "厨房-报价单.xlsx"));
        // The ~$ lock file must be ignored, even though its name also ends in 报价单.xlsx.
        Touch(Path.Combine("p", "~$厨房-报价单.xlsx"));
        Touch(Path.Combine("p", "清单.xlsx"));
        var folder = Path.Combine(dir, "p");
        Assert.Equal(quote, FileLocator.ResolveExcel(folder));
        // Touch only rewrites 清单.xlsx here; passing it as the chosen file makes it win over the
        // quote.
        var chosen = Touch(Path.Combine("p", "清单.xlsx"));
        Assert.Equal(chosen, FileLocator.ResolveExcel(folder, chosen));
        // A chosen file that no longer exists falls back to the automatic choice.
        Assert.Equal(quote, FileLocator.ResolveExcel(folder, Path.Combine(dir, "moved.xlsx")));
        Touch(Path.Combine("p", "卫生间-报价单.xls"));
        Assert.Null(FileLocator.ResolveExcel(folder));                   // two candidates: no guess
        // A folder that does not exist gives null rather than an exception.
        Assert.Null(FileLocator.ResolveExcel(Path.Combine(dir, "none")));
    }

    [Fact]
    public void FileLocator_PrefersRootDrawingsAndFindsPdfSubfolder()
    {
        var now = DateTime.UtcNow;
        // The subfolder drawing is newer than the root one, which shows that root drawings win
        // over recency.
        Touch(Path.Combine("p", "图", "new.dwg"), now);
        var root = Touch(Path.Combine("p", "old.DWG"), now.AddDays(-3));
        var folder = Path.Combine(dir, "p");
        Assert.Equal(root, FileLocator.ProjectDwg(folder)!.FullName);
        // Root files come before subfolder files, and the upper-case .DWG extension still counts.
        Assert.Equal(["old.DWG", "new.dwg"], FileLocator.AllDwgFiles(folder).Select(f => f.Name));
        File.Delete(root);
        Assert.Equal("new.dwg", FileLocator.ProjectDwg(folder)!.Name);

        // a.pdf in the root is a day older than b.pdf in the pdf subfolder. c.pdf under 图 is not
        // listed, and the newest file comes first.
        Touch(Path.Combine("p", "a.pdf"), now.AddDays(-1));
        Touch(Path.Combine("p", "pdf", "b.pdf"), now);
        Touch(Path.Combine("p", "图", "c.pdf"), now);
        Assert.Equal(["b.pdf", "a.pdf"], FileLocator.PdfFiles(folder).Select(f => f.Name));
    }

    [Fact]
    public void FileLocator_StoresInsidePathsRelative()
    {
        var project = Path.Combine(dir, "p");
        var inside = Path.Combine(project, "图", "a.dwg");
        var outside = Path.Combine(dir, "q", "a.dwg");
        // A path inside the project folder is stored relative to it, one outside is kept absolute,
        // and ResolveStoredPath undoes either.
        Assert.Equal(Path.Combine("图", "a.dwg"), FileLocator.ToStoredPath(project, inside));
        Assert.Equal(outside, FileLocator.ToStoredPath(project, outside));
        Assert.Equal(inside, FileLocator.ResolveStoredPath(project, FileLocator.ToStoredPath(project, inside)));
        Assert.Equal(outside, FileLocator.ResolveStoredPath(project, outside));
        // A blank stored path resolves to null.
        Assert.Null(FileLocator.ResolveStoredPath(project, " "));
    }
}
