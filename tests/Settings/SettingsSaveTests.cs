/*
 * What the settings dialog hands to the core on save, through the repository over a database file
 * the test makes: tracking-column grid rows with a rename and typed options, price rows pasted from
 * Excel, and the save-a-copy guard that refuses a file that is no order database.
 */
using CydaRel.Core;
using CydaRel.Tests.Db;
using Microsoft.Data.Sqlite;

namespace CydaRel.Tests.Settings;

public class SettingsSaveTests
{
    [Fact]
    public void Columns_EditedRowsSaveAsTheirDefs_AndARenameMovesOrderValues()
    {
        using var t = new TempDb();
        var o = new ProjectOrder { ProjectId = t.AddProject("A").Id, Extra = { ["加工厂"] = "东厂" } };
        t.Repo.InsertOrder(o, []);

        // The grid rows as the dialog makes them: a loaded column renamed with typed options, and a new row.
        var rows = new List<OrderColumnEdit> { OrderColumnEdit.From(t.Repo.GetOrderColumns()[0]), new() { Name = "包装" } };
        rows[0].Name = " 工厂 ";
        rows[0].OptionsText = "东厂，西厂";
        foreach (var c in rows.Where(c => c.OrigName != null && c.OrigName != c.Name.Trim())) t.Repo.RenameOrderColumn(c.OrigName!, c.Name.Trim());
        t.Repo.SaveOrderColumns(rows.Select(c => c.ToDef()).ToList());

        var columns = t.Repo.GetOrderColumns();
        Assert.Equal([("工厂", OrderColumnType.Choice), ("包装", OrderColumnType.Choice)], columns.Select(c => (c.Name, c.Type)));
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
