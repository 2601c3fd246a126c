/*
 * Copies the order database with the SQLite online backup API into a temporary file, and only
 * after the copy finishes moves it over the target name. Run names the copy by day and then prunes
 * older daily copies. CopyTo does the same copy to a chosen path without pruning.
 * LooksLikeOrderDatabase checks a chosen file before it is overwritten.
 */
using Microsoft.Data.Sqlite;

namespace CydaRel.Core;

/// <summary>数据库备份：SQLite 备份 API（WAL 下打开时照样拿到一致的快照，和文件锁无关）。</summary>
public static class Backup
{
    public const string Prefix = "order_";

    public static string DefaultDir(AppSettings settings) =>
        Path.Combine(settings.RootPath, "_CaldaNixBackup");

    /// <summary>备份文件名带日期（order_20260621.db）："今天已自动备份过"直接看文件名。</summary>
    public static string TodayPath(string dir, DateOnly day) =>
        Path.Combine(dir, $"{Prefix}{day:yyyyMMdd}.db");

    public static bool HasToday(string dir, DateOnly day) => File.Exists(TodayPath(dir, day));

    /// <summary>备份一份（源库只读+备份调度，不改源库；同名文件直接覆盖）。顺手按 <paramref name="keep"/> 清理老文件，返回备份文件路径。</summary>
    public static string Run(OrderDatabase db, string dir, DateOnly day, int keep = 30)
    {
        Directory.CreateDirectory(dir);
        var target = TodayPath(dir, day);
        var tmp = target + ".tmp";
        // Clears a temporary file left by an interrupted run; File.Delete does nothing when the
        // file is absent.
        File.Delete(tmp);
        // Pooling is off so that disposing the destination connection releases the temporary file
        // before File.Move runs.
        using (var src = db.Open())
        using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tmp, Pooling = false }.ToString()))
        {
            dst.Open();
            src.BackupDatabase(dst);
        }
        File.Move(tmp, target, overwrite: true);
        Prune(dir, keep);
        return target;
    }

    /// <summary>备份到指定文件（另存为；覆盖已存在的）。</summary>
    public static void CopyTo(OrderDatabase db, string target)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(target));
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);
        var tmp = target + ".tmp";
        File.Delete(tmp);
        using (var src = db.Open())
        using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tmp, Pooling = false }.ToString()))
        {
            dst.Open();
            src.BackupDatabase(dst);
        }
        File.Move(tmp, target, overwrite: true);
    }

    /// <summary>"另存为"之前的防呆：文件得是我们的库（有 Project/SchemaVersion 表），
    /// 不然用户一选错文件备份就把别的东西覆盖了。只读打开，不建表，不创建文件。</summary>
    public static bool LooksLikeOrderDatabase(string path)
    {
        try
        {
            var cs = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            using var conn = new SqliteConnection(cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('SchemaVersion', 'Project')";
            // Both named tables must exist, so the count must be exactly 2; a missing or
            // non-SQLite file raises SqliteException and yields false.
            return (long)cmd.ExecuteScalar()! == 2;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>保留最新的 <paramref name="keep"/> 份备份（至少 1 份），其余删除。空目录是 no-op。</summary>
    public static void Prune(string dir, int keep)
    {
        // The date part is fixed-width yyyyMMdd, so descending name order puts the newest first. A
        // keep value below 1 still keeps one file, and the .tmp file never matches the pattern.
        var files = Directory.GetFiles(dir, $"{Prefix}????????.db")
            .OrderDescending()    // 文件名是 order_yyyyMMdd.db，字典序 = 时间序
            .ToList();
        foreach (var old in files.Skip(Math.Max(keep, 1)))
            File.Delete(old);
    }
}
