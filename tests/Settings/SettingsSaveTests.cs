/*
 * What the settings dialog hands to the core on save, through the repository over a database file
 * the test makes: list renames replayed in the order they were made, per-stage people rules from
 * the typed default-people text, tracking columns with a rename and typed options, price rows
 * pasted from Excel, and the save-a-copy guard that refuses a file that is no order database.
 */
using CydaRel.Core;
using CydaRel.Tests.Db;
using Microsoft.Data.Sqlite;

namespace CydaRel.Tests.Settings;

public class SettingsSaveTests
{
    [Fact]
    public void ListSave_ReplaysChainedRenamesInOrder()
    {
        using var t = new TempDb();
        var p = t.AddProject("A");
        var edit = t.Repo.GetProject(p.Id);
        edit.Tags = "加急,返工";
        t.Repo.UpdateProject(edit);

        // ListEditor records 加急→特急 and then 特急→急; the dialog saves the list, then each pair.
        t.Repo.SaveList("Tags", ["急", "返工"]);
        foreach (var (old, name) in new[] { ("加急", "特急"), ("特急", "急") }) t.Repo.RenameListValue("Tags", old, name);

        Assert.Equal(["急", "返工"], t.Repo.GetList("Tags", ListSettings.DefaultTags));
        Assert.Equal(["急", "返工"], t.Repo.GetProject(p.Id).TagList);
    }

    [Fact]
    public void StageRules_FromTypedDefaultPeople()
    {
        using var t = new TempDb();
        // The rule grid's text cell is split like parts; a status without a row keeps the default rule.
        t.Repo.SaveStageRules(new Dictionary<string, StagePeopleRule>
        {
            ["下料"] = new() { Record = true, Defaults = TagText.SplitParts("李四、王五，李四").ToList() },
            ["完工"] = new() { Record = false, Defaults = TagText.SplitParts("").ToList() },
        });

        var rules = t.Repo.GetStageRules();
        Assert.Equal(["李四", "王五"], StagePeopleRule.Of(rules, "下料").Defaults);
        Assert.False(StagePeopleRule.Of(rules, "完工").Record);
        Assert.True(StagePeopleRule.Of(rules, "加工").Record);
    }

    [Fact]
    public void Columns_RenameMovesOrderValues_AndTypedOptionsAreKept()
    {
        using var t = new TempDb();
        var o = new ProjectOrder { ProjectId = t.AddProject("A").Id, Extra = { ["加工厂"] = "东厂" } };
        t.Repo.InsertOrder(o, []);

        // A renamed row (OrigName 加工厂) is renamed first, then every row is saved as OrderColumnEdit.ToDef gives it.
        t.Repo.RenameOrderColumn("加工厂", "工厂");
        t.Repo.SaveOrderColumns(
        [
            new() { Name = "工厂", Type = OrderColumnType.Choice, Options = TagText.Split("东厂，西厂").ToList() },
            new() { Name = "包装", Type = OrderColumnType.Check },
        ]);

        var columns = t.Repo.GetOrderColumns();
        Assert.Equal(["工厂", "包装"], columns.Select(c => c.Name));
        Assert.Equal(["东厂", "西厂"], columns[0].Options);
        var extra = t.Repo.GetOrder(o.Id)!.Value.Order.Extra;
        Assert.Equal(("东厂", false), (extra["工厂"], extra.ContainsKey("加工厂")));
    }

    [Fact]
    public void PricesPasted_AreSavedAfterTheRowsAlreadyThere()
    {
        using var t = new TempDb();
        var pasted = TablePaste.ToPriceItems("名称\t单位\t单价\n磨边\t米\t12.5元\n开槽\t条\t¥30\n合计\t\t42.5\n", 0);
        t.Repo.SavePriceItems([new PriceItem { Name = "切割", Price = 8 }, .. pasted]);

        var saved = t.Repo.GetPriceItems();
        Assert.Equal(["切割", "磨边", "开槽"], saved.Select(p => p.Name));
        Assert.Equal([8m, 12.5m, 30m], saved.Select(p => p.Price ?? 0));
        Assert.Equal("米", saved[1].Unit);
        Assert.All(saved, p => Assert.Equal("加工", p.Kind));
    }

    [Fact]
    public void CopyTo_IsAllowedOnlyOverAnOrderDatabase()
    {
        using var t = new TempDb();
        var text = Path.Combine(t.Dir, "notes.db");
        File.WriteAllText(text, "not a database");
        var foreign = Path.Combine(t.Dir, "other.db");
        using (var c = new SqliteConnection($"Data Source={foreign};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE Project (Id TEXT)";
            cmd.ExecuteNonQuery();
        }
        Assert.False(Backup.LooksLikeOrderDatabase(text));
        Assert.False(Backup.LooksLikeOrderDatabase(foreign));
        Assert.False(Backup.LooksLikeOrderDatabase(Path.Combine(t.Dir, "missing.db")));

        // A copy made earlier is an order database, so saving a copy over it again is allowed.
        var copy = Path.Combine(t.Dir, "copies", "order_copy.db");
        Backup.CopyTo(t.Db, copy);
        Assert.True(Backup.LooksLikeOrderDatabase(copy));
        Backup.CopyTo(t.Db, copy);
        Assert.True(Backup.LooksLikeOrderDatabase(copy));
    }
}
