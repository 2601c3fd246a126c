/*
 * The database file itself: a new file's schema, the upgrade of an older file the test builds
 * (backup, added columns, renumbered orders), and daily backups with their pruning.
 */
using CydaRel.Core;
using Microsoft.Data.Sqlite;

namespace CydaRel.Tests.Db;

public class DatabaseTests
{
    [Fact]
    public void NewFile_GetsTheCurrentSchema_AndReopeningChangesNothing()
    {
        // TempDb supplies a folder (Dir), a database file (File) opened as Db, and a repository
        // over it (Repo).
        using var t = new TempDb();
        // A missing file and a zero-byte file both read as version 0 instead of failing.
        Assert.Equal(0, OrderDatabase.ReadVersion(Path.Combine(t.Dir, "missing.db")));
        File.WriteAllBytes(Path.Combine(t.Dir, "empty.db"), []);
        Assert.Equal(0, OrderDatabase.ReadVersion(Path.Combine(t.Dir, "empty.db")));
        // A freshly created file is already at LatestVersion, so no upgrade backup is made.
        Assert.Equal(OrderDatabase.LatestVersion, OrderDatabase.ReadVersion(t.File));
        Assert.Null(t.Db.UpgradeBackupPath);
        Assert.True(Backup.LooksLikeOrderDatabase(t.File));
        t.AddProject("A");
        // Reopening an up-to-date file that holds data makes no backup and writes no notes, and no
        // .bak file appears beside it.
        var again = new OrderDatabase(t.File);
        Assert.Null(again.UpgradeBackupPath);
        Assert.Empty(again.UpgradeNotes);
        Assert.Single(new SqliteOrderRepository(again).GetProjects());
        Assert.Empty(Directory.GetFiles(t.Dir, "*.bak"));

        // A data folder that does not exist yet gets made with the new file in it.
        var moved = Path.Combine(t.Dir, "新文件夹", "order.db");
        new SqliteOrderRepository(new OrderDatabase(moved)).GetProjects();
        Assert.Equal(OrderDatabase.LatestVersion, OrderDatabase.ReadVersion(moved));
    }

    [Fact]
    public void NotADatabase_ReadsAsVersion0_OpeningItFails_AndLeavesItAlone()
    {
        using var t = new TempDb();
        var notes = Path.Combine(t.Dir, "notes.txt");
        File.WriteAllText(notes, "这不是数据库，只是一段笔记。");
        // A text file also reads as version 0, so ReadVersion alone does not tell it apart from an
        // empty or missing file. Opening it throws, with the SQLite error code checked here.
        Assert.Equal(0, OrderDatabase.ReadVersion(notes));
        Assert.Equal(26, Assert.Throws<SqliteException>(() => new OrderDatabase(notes)).SqliteErrorCode);
        // The text is unchanged after the failed open, so nothing was written into the file.
        Assert.Equal("这不是数据库，只是一段笔记。", File.ReadAllText(notes));
    }

    [Fact]
    public void OldFile_IsBackedUp_GetsTheMissingTablesAndColumns_AndItsOrdersRenumbered()
    {
        using var t = new TempDb();
        var path = Path.Combine(t.Dir, "old.db");
        // With pooling off, disposing the connection really closes the file. Nothing then holds it
        // open when OrderDatabase backs it up and rewrites it.
        using (var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // The old file is at version 5 with old-style order numbers. o3 is deleted and has no
            // OrderDate, o2 has no CreatedAt, and o4 has no number at all.
            cmd.CommandText = """
                CREATE TABLE SchemaVersion (Version INTEGER NOT NULL); INSERT INTO SchemaVersion VALUES (5);
                CREATE TABLE Project (Id TEXT PRIMARY KEY, ProjectNo TEXT, Name TEXT NOT NULL, FolderPath TEXT NOT NULL, IsDeleted INTEGER NOT NULL DEFAULT 0);
                CREATE TABLE ProjectOrder (Id TEXT PRIMARY KEY, OrderNo TEXT, ProjectId TEXT NOT NULL, OrderDate TEXT, IsDeleted INTEGER NOT NULL DEFAULT 0, CreatedAt TEXT);
                INSERT INTO Project (Id, ProjectNo, Name, FolderPath) VALUES ('p', '12', '老项目', '/x');
                INSERT INTO ProjectOrder VALUES ('o1', '12-1', 'p', '2025-12-30', 0, '2025-12-30 08:00:00'),
                  ('o2', '12-3', 'p', '2026-01-05', 0, NULL), ('o3', '12-2', 'p', NULL, 1, '2026-01-05 10:00:00'), ('o4', NULL, 'p', '2026-01-06', 0, NULL);
                """;
            cmd.ExecuteNonQuery();
        }
        Assert.Equal(5, OrderDatabase.ReadVersion(path));

        var db = new OrderDatabase(path);
        // Opening the old file first copies it to path + ".v5.bak", which stays at version 5, and
        // then upgrades the file in place.
        Assert.Equal((5, path + ".v5.bak"), (db.UpgradedFrom, db.UpgradeBackupPath));
        Assert.Equal(5, OrderDatabase.ReadVersion(db.UpgradeBackupPath!));
        Assert.Equal(OrderDatabase.LatestVersion, OrderDatabase.ReadVersion(path));
        var repo = new SqliteOrderRepository(db) { Today = () => TempDb.Today };
        var numbers = repo.GetOrders().ToDictionary(i => i.Order.Id, i => i.Order.OrderNo);
        // New numbers are date plus a running number within the year. o1 takes its own day in
        // 2025. o3, lacking an OrderDate, is dated by its CreatedAt, so it shares 2026-01-05 with
        // o2 as 001 and 002. The deleted o3 still gets a number, while o4 without one stays null.
        Assert.Equal(("20251230001", "20260105002", "20260105001", null), (numbers["o1"], numbers["o2"], numbers["o3"], numbers["o4"]));
        // Each renumbering is written to UpgradeNotes as old → new, and added columns such as
        // RelFolder are noted as well.
        Assert.Contains("订单编号 12-1 → 20251230001", db.UpgradeNotes);
        Assert.Contains(db.UpgradeNotes, n => n.Contains("RelFolder"));

        // Every job runs on the upgraded file, and the next number follows the renumbered ones.
        var o = new ProjectOrder { ProjectId = "p" };
        repo.InsertOrder(o, [new OrderLine { ItemName = "雅士白", Amount = 1 }]);
        // The repository's day is TempDb.Today, 2026-11-04 by this number. The 2026 running number
        // continues past the 001 and 002 given during the upgrade, so the new order gets 003.
        Assert.Equal(("20261104003", 1), (o.OrderNo, o.SubNo));
        repo.SaveCustomStats([new CustomStat { Name = "s" }]);
        Assert.Equal(("老项目", "12"), repo.GetProjects().Single().Project is var p ? (p.Name, p.ProjectNo) : default);
        // Opening the already upgraded file again makes no backup.
        Assert.Null(new OrderDatabase(path).UpgradeBackupPath);
    }

    [Fact]
    public void Backup_RunsDailyCopies_PrunesOldOnes_AndChecksTargets()
    {
        using var t = new TempDb();
        t.AddProject("A");
        var dir = Path.Combine(t.Dir, "backup");
        // Four daily runs with keep 2 leave only the two newest copies, named order_ plus the
        // date.
        for (var day = 1; day <= 4; day++) Backup.Run(t.Db, dir, new DateOnly(2026, 11, day), keep: 2);
        Assert.Equal(["order_20261104.db", "order_20261103.db"], Directory.GetFiles(dir).Select(Path.GetFileName).OrderDescending());
        Assert.True(Backup.HasToday(dir, TempDb.Today));
        var copy = Backup.TodayPath(dir, TempDb.Today);
        Assert.True(Backup.LooksLikeOrderDatabase(copy));
        Assert.Single(new SqliteOrderRepository(new OrderDatabase(copy)).GetProjects());
        // Pruning with keep 0 still leaves today's copy.
        Backup.Prune(dir, 0);
        Assert.Equal([copy], Directory.GetFiles(dir, "*.db"));

        var other = Path.Combine(t.Dir, "sub", "copy.db");
        // CopyTo creates the missing sub folder and writes a copy that passes
        // LooksLikeOrderDatabase. That check turns down a text file and a missing path.
        Backup.CopyTo(t.Db, other);
        Assert.True(Backup.LooksLikeOrderDatabase(other));
        File.WriteAllText(Path.Combine(t.Dir, "note.txt"), "不是数据库");
        Assert.False(Backup.LooksLikeOrderDatabase(Path.Combine(t.Dir, "note.txt")));
        Assert.False(Backup.LooksLikeOrderDatabase(Path.Combine(t.Dir, "missing.db")));
    }
}
