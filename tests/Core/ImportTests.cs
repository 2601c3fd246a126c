/*
 * Folder import over year and order folders the test makes, the drawing tool's clipboard import
 * and its merge into an order's lines, and piece lists pasted from Excel with their table view.
 */
using CydaRel.Core;
using CydaRel.Tests.Db;

namespace CydaRel.Tests.Core;

public sealed class ImportTests : IDisposable
{
    readonly TempDb db = new();
    string Root => Path.Combine(db.Dir, "root");

    public void Dispose() => db.Dispose();

    /// <summary>
    /// Every missing level is created, and the full path is returned.
    /// </summary>
    string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([Root, .. parts])).FullName;

    [Fact]
    public void FolderImport_RegistersNewOrderFoldersOnce()
    {
        Folder("2024年", "20240315-厨房");
        var a = Folder("2025年", "20250101-A");
        var b = Folder("2025年", "B");
        Folder("2025年", "20250202 C");
        Folder("2025年", "0001模板"); Folder("2025年", "_资料"); Folder("2025年", "测试");
        Folder("2025年备份", "D");
        db.Repo.InsertProjects([new Project { Name = "A", FolderPath = a }, new Project { Name = "B", FolderPath = b }]);
        // B's folder stays in GetProjectFolders after the delete, so the scan reports it as
        // previously deleted, not as new.
        db.Repo.DeleteProject(db.Repo.GetProjects().Single(p => p.Project.Name == "B").Project.Id);

        // 2024年 lies below the starting year and 2025年备份 is not a year folder, so only 2025 is
        // scanned.
        var scan = FolderImporter.Scan(Root, 2025, FolderImporter.DefaultExcludePattern, db.Repo.GetProjectFolders());
        Assert.Equal([2025], scan.Years);
        // "20250202 C" splits at the space into the date 2025-02-02 and the name C.
        Assert.Equal(["C"], scan.NewFolders.Select(c => c.Name));
        Assert.Equal(["A"], scan.AlreadyRegistered.Select(c => c.Name));
        Assert.Equal(["B"], scan.PreviouslyDeleted.Select(c => c.Name));
        // The three excluded folders are 0001模板, _资料 and 测试.
        Assert.Equal(3, scan.Excluded.Count);

        var added = FolderImporter.Import(db.Repo, scan.NewFolders);
        Assert.Equal((new DateOnly(2025, 2, 2), "C"), (added[0].OrderDate, db.Repo.GetProject(added[0].Id)!.Name));
        Assert.Empty(FolderImporter.Scan(Root, 2025, FolderImporter.DefaultExcludePattern, db.Repo.GetProjectFolders()).NewFolders);
        // With no exclusions and the start year 2000, the unregistered folders are 20240315-厨房,
        // 0001模板, _资料 and 测试. A and C are registered, B is deleted and D sits outside a year
        // folder, which gives 4.
        Assert.Equal(4, FolderImporter.Scan(Root, 2000, "", db.Repo.GetProjectFolders()).NewFolders.Count);   // no exclusions
    }

    [Fact]
    public void ScanFolder_TakesTheYearFromParentThenDate()
    {
        // The map is empty, so no folder counts as registered or deleted.
        var none = new Dictionary<string, bool>();
        Folder("2025年", "20240315-厨房");
        var dated = Folder("杂项", "20230101-书房");
        var hidden = Folder("杂项", "_资料");
        // When the children are scanned, the year of the parent 2025年 wins over the 2024 date in
        // the child's name.
        Assert.Equal(2025, FolderImporter.ScanFolder(Path.Combine(Root, "2025年"), true, null, none).NewFolders.Single().Year);
        // A single folder with no year parent takes the year of its date.
        Assert.Equal(2023, FolderImporter.ScanFolder(dated, false, null, none).NewFolders.Single().Year);
        var children = FolderImporter.ScanFolder(Path.Combine(Root, "杂项"), true, FolderImporter.DefaultExcludePattern, none);
        Assert.Equal((1, 1), (children.NewFolders.Count, children.Excluded.Count));
        var picked = FolderImporter.ScanFolder(hidden, false, FolderImporter.DefaultExcludePattern, none).NewFolders.Single();
        // With neither a year parent nor a date, the year is the current one.
        Assert.Equal(("_资料", DateTime.Today.Year), (picked.Name, picked.Year));     // a picked folder is never excluded
    }

    [Fact]
    public void FolderImport_RefusesAMissingRootOrBadPattern()
    {
        Folder("2025年");
        Assert.Throws<DirectoryNotFoundException>(() => FolderImporter.Scan(Path.Combine(Root, "x"), 2025, null, new Dictionary<string, bool>()));
        Assert.Throws<DirectoryNotFoundException>(() => FolderImporter.ScanFolder(Path.Combine(Root, "x"), true, null, new Dictionary<string, bool>()));
        // "([" is not a valid regex. ThrowsAny also accepts the parse exception, which derives
        // from ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => FolderImporter.Scan(Root, 2025, "([", new Dictionary<string, bool>()));     // MainWindow catches it
    }

    /// <summary>
    /// A leading 8-digit date must be a real date; month 13 leaves the whole name undated. A name
    /// that is only a date keeps it as the name, and the rest is trimmed.
    /// </summary>
    [Theory]
    [InlineData("20240315-厨房", "2024-03-15", "厨房")]
    [InlineData("20240315", "2024-03-15", "20240315")]
    [InlineData("20241345-厨房", null, "20241345-厨房")]
    [InlineData(" 厨房 ", null, "厨房")]
    public void ParseFolderName_SplitsALeadingDate(string name, string? date, string rest)
        => Assert.Equal((date == null ? null : DateOnly.Parse(date), rest), FolderImporter.ParseFolderName(name));

    /// <summary>
    /// qty comes both as a string and as a number, "怪" is not a known kind, and the third line has
    /// no name. In rows, 9 is a number cell and "坏行" is not an array.
    /// </summary>
    const string Qdd = """
        {"drawingPath":"C:\\图\\厨房.dwg","title":"厨房","lines":[
          {"kind":"材料","name":"台面","qty":"3.5","unit":"㎡"},{"kind":"怪","name":"开孔","qty":2,"unit":""},{"name":"","qty":"1"}],
         "headers":["编号","材料","长","宽","数量"],"rows":[["1","亚洲灰","600","300","2"],["人造石","x","1","1",9],"坏行"]}
        """;

    [Fact]
    public void QddImport_ReadsLinesAndTheWholeTable()
    {
        var qdd = QddImport.Parse(Qdd)!;
        var lines = qdd.ToOrderLines();
        // The unknown kind becomes 其他, the empty unit reads null and the nameless line is dropped.
        Assert.Equal([("材料", "台面", 3.5m, "㎡"), ("其他", "开孔", (decimal?)null, null)],
            lines.Select(l => (l.Kind, l.ItemName, l.Qty, l.Unit)));
        Assert.All(lines, l => Assert.True(QddLineMerge.IsFromQdd(LineItem.From(l))));
        var archive = qdd.ToArchive("o1");
        Assert.Equal(("o1", "厨房", 2), (archive.OrderId, archive.Title, archive.PieceCount));
        // Column 7 is the area: 0.6 m × 0.3 m × 2 = 0.36.
        Assert.Equal("0.36", PieceTableView.Build(archive).Rows[0][7]);
        Assert.Equal([["人造石", "x", "1", "1", ""], []], qdd.Rows.Skip(1));      // a number cell or a row that is no array reads empty
    }

    [Theory]
    [InlineData("")]
    [InlineData("{ not json")]
    public void QddImport_NoJsonGivesNull(string text) => Assert.Null(QddImport.Parse(text));

    [Fact]
    public void QddLineMerge_UpdatesAddsAndRemovesOnlyQddLines()
    {
        // By default L marks a line with QddNote. Giving another note or null makes it a line that
        // did not come from QDD.
        LineItem L(string name, decimal qty, string? unit, string? note = QddLineMerge.QddNote)
            => LineItem.From(new OrderLine { ItemName = name, Qty = qty, Unit = unit, Note = note });
        var lines = new List<LineItem> { L("Excel 行", 1, "米", null), L("台面", 1, "㎡"), L("侧板", 2, "㎡"), L("运费", 1, "次", "手填") };
        var incoming = new[]
        {
            new OrderLine { ItemName = "台面", Qty = 3 }, new OrderLine { ItemName = "新板", Qty = 1, Note = QddLineMerge.QddNote },
        };
        // 台面 is matched by name even though the incoming line has no note. 侧板 is missing from the
        // incoming lines, so it is removed. Excel 行 and 运费 are not QDD lines, so they are kept. 新板
        // lands after the last QDD line, even with index 0.
        var result = QddLineMerge.Merge(lines, incoming, 0);
        Assert.Equal(["Excel 行", "台面", "新板", "运费"], lines.Select(l => l.ItemName));
        Assert.Equal((3m, "㎡"), (lines[1].Qty, lines[1].Unit));          // a missing unit keeps the old one
        Assert.Equal((1, 1, 1), (result.Added.Count, result.Updated, result.Removed));

        var fresh = new List<LineItem> { L("a", 1, null, null), L("b", 1, null, null) };
        // fresh has no QDD lines, so index 9, past its two lines, puts both new lines at the end.
        QddLineMerge.Merge(fresh, incoming, 9);
        Assert.Equal(["a", "b", "台面", "新板"], fresh.Select(l => l.ItemName));
    }

    [Fact]
    public void PieceListPaste_ReadsAHeaderOrUsesStandardColumns()
    {
        // The trailing tab gives a sixth, empty header, which is named 列6. The short second row is
        // padded with empty cells.
        var withHeader = PieceListPaste.ToArchive("编号\t材料\t长\t宽\t数量\t\n1\t亚洲灰\t600\t300\t2\t备\n2\t白麻\t500\t500", "o1")!;
        Assert.Equal(["编号", "材料", "长", "宽", "数量", "列6"], withHeader.Headers);
        Assert.Equal(["2", "白麻", "500", "500", "", ""], withHeader.Rows[1]);
        Assert.Equal(3, withHeader.PieceCount);                        // a blank quantity counts one

        // This first line is read as a piece row, not a header, so the first six standard columns
        // are used.
        var bare = PieceListPaste.ToArchive("厨房\t亚洲灰\t1\t600\t300\t2", "o1")!;
        Assert.Equal(PieceTableView.Headers[..6], bare.Headers);
        Assert.Single(bare.Rows);
        // A three-column line and a blank text both give null.
        Assert.Null(PieceListPaste.ToArchive("编号\t材料\t长", "o1"));
        Assert.Null(PieceListPaste.ToArchive(" \n", "o1"));
    }

    [Fact]
    public void PieceTableView_MapsAliasesAndKeepsExtras()
    {
        var archive = new PieceArchive
        {
            Headers = ["板号", "材质", "L", "W", "块数", "粘条长", "", "颜色", "宽度"],
            Rows = [["A1", "亚洲灰", "600", "300", "2", "9", "x", "灰", ""], ["A2条", "亚洲灰", "1000", "50", "", "", "", "", "40"]],
        };
        var view = PieceTableView.Build(archive);
        // The empty header becomes 列7 and 颜色 has no alias; both are kept as extra columns after
        // the standard ones.
        Assert.Equal([.. PieceTableView.Headers, "列7", "颜色"], view.Headers);
        Assert.Equal(["", "亚洲灰", "A1", "600", "300", "2", "", "0.36", "", "x", "灰"], view.Rows[0]);
        // W and 宽度 both map to the width. For A2条, W holds 50 ahead of 40 in 宽度, so 50 is used.
        Assert.Equal("50", view.Rows[1][4]);                           // the first non-empty of the mapped columns
        // A1 counts 2 from 块数. A2条 ends with 条, so it adds nothing.
        Assert.Equal(2, archive.PieceCount);                            // rows numbered …条 are not pieces
    }
}
