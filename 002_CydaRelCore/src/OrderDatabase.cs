/*
 * Owns the order database file. The constructor creates a new file with the whole current schema,
 * or brings an older file up to date: it first copies the file to a .bak beside it, then, in one
 * transaction, creates the tables it lacks, adds the columns its tables lack, renumbers orders
 * below version 8 into the date-plus-running-number form, and writes the new SchemaVersion. Open
 * hands out a fresh open connection for every call, read-only while ReadOnly is set; ReadVersion
 * reads a file's version without changing or creating it.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace CydaRel.Core;

/// <summary>订单数据库文件：建库、升级（升级前备份）、开连接。</summary>
public sealed class OrderDatabase
{
    /// <summary>当前库结构的版本；8 起订单编号为 年月日 + 当年流水号。</summary>
    public const int LatestVersion = 8;

    /// <summary>
    /// Columns every soft-deleted, version-checked table carries. RowVersion starts at 0, the value
    /// a newly built model object holds, so the first save after an insert passes the version check.
    /// </summary>
    private static readonly string[] Tracked =
        ["IsDeleted INTEGER NOT NULL DEFAULT 0", "CreatedAt TEXT", "UpdatedAt TEXT", "RowVersion INTEGER NOT NULL DEFAULT 0"];

    /// <summary>Every table with its columns and, where a key spans several columns, that key.</summary>
    private static readonly (string Table, string[] Columns, string? Key)[] Schema =
    [
        ("SchemaVersion", ["Version INTEGER NOT NULL"], null),
        ("Settings", ["Key TEXT NOT NULL PRIMARY KEY", "Value TEXT"], null),
        ("Customer", ["Id TEXT NOT NULL PRIMARY KEY", "Name TEXT NOT NULL", "Phone TEXT", "Address TEXT", "Note TEXT", .. Tracked], null),
        ("Project", ["Id TEXT NOT NULL PRIMARY KEY", "ProjectNo TEXT", "Name TEXT NOT NULL", "CustomerId TEXT", "OrderDate TEXT",
            "FolderPath TEXT NOT NULL", "RelFolder TEXT", "ExcelPath TEXT", "Tags TEXT", "Status TEXT", "Settled INTEGER NOT NULL",
            "SettledAt TEXT", "SettledNote TEXT", "Note TEXT", "Extra TEXT", "Stages TEXT", .. Tracked], null),
        ("ProjectOrder", ["Id TEXT NOT NULL PRIMARY KEY", "OrderNo TEXT", "ProjectId TEXT NOT NULL", "SubNo INTEGER NOT NULL",
            "OrderDate TEXT", "Material TEXT", "Finished INTEGER NOT NULL", "FinishedAt TEXT", "Note TEXT", "Extra TEXT", "DwgPath TEXT",
            "Progress TEXT", "Stages TEXT", "Parts TEXT", .. Tracked], null),
        ("OrderLine", ["Id TEXT NOT NULL PRIMARY KEY", "OrderId TEXT NOT NULL", "Seq INTEGER NOT NULL", "Kind TEXT NOT NULL",
            "ItemName TEXT NOT NULL", "Qty REAL", "Unit TEXT", "UnitPrice REAL", "Amount REAL NOT NULL",
            "AmountManual INTEGER NOT NULL", "Note TEXT"], null),
        ("OrderStagePerson", ["OrderId TEXT NOT NULL", "Stage TEXT NOT NULL", "Person TEXT NOT NULL", "Seq INTEGER NOT NULL"],
            "PRIMARY KEY (OrderId, Stage, Person)"),
        ("OrderStageNote", ["OrderId TEXT NOT NULL", "Stage TEXT NOT NULL", "Note TEXT NOT NULL"], "PRIMARY KEY (OrderId, Stage)"),
        ("PersonAccount", ["Account TEXT NOT NULL", "Person TEXT NOT NULL"], "PRIMARY KEY (Account, Person)"),
        ("Settlement", ["Id TEXT NOT NULL PRIMARY KEY", "ProjectId TEXT NOT NULL", "OrderId TEXT", "Date TEXT NOT NULL",
            "Amount REAL NOT NULL", "Note TEXT", .. Tracked], null),
        ("Payment", ["Id TEXT NOT NULL PRIMARY KEY", "ProjectId TEXT NOT NULL", "OrderId TEXT", "Date TEXT NOT NULL",
            "Amount REAL NOT NULL", "Account TEXT", "Note TEXT", .. Tracked], null),
        ("PieceArchive", ["Id TEXT NOT NULL PRIMARY KEY", "OrderId TEXT NOT NULL", "ImportedAt TEXT", "Title TEXT", "DrawingPath TEXT",
            "Headers TEXT NOT NULL", "Rows TEXT NOT NULL", .. Tracked], null),
        ("PriceItem", ["Id TEXT NOT NULL PRIMARY KEY", "Seq INTEGER NOT NULL", "Kind TEXT NOT NULL", "Name TEXT NOT NULL",
            "Unit TEXT", "Price REAL", "Note TEXT"], null),
        ("AuditLog", ["Id INTEGER PRIMARY KEY AUTOINCREMENT", "At TEXT NOT NULL", "Entity TEXT NOT NULL", "EntityId TEXT NOT NULL",
            "Field TEXT NOT NULL", "OldValue TEXT", "NewValue TEXT", "UserId TEXT", "UserName TEXT", "Machine TEXT"], null),
        ("StockItem", ["Id TEXT NOT NULL PRIMARY KEY", "Kind TEXT NOT NULL", "Name TEXT NOT NULL", "Spec TEXT",
            "Unit TEXT NOT NULL", "MinQty REAL", "Note TEXT", "Seq INTEGER NOT NULL", .. Tracked], null),
        ("StockIn", ["Id TEXT NOT NULL PRIMARY KEY", "InDate TEXT", "Supplier TEXT", "OrderId TEXT", "Note TEXT", .. Tracked], null),
        ("Slab", ["Id TEXT NOT NULL PRIMARY KEY", "SlabNo TEXT NOT NULL", "ItemId TEXT NOT NULL", "BlockNo TEXT",
            "Length REAL NOT NULL", "Height REAL NOT NULL", "Thickness REAL", "UnitCost REAL", "Cost REAL NOT NULL",
            "Status TEXT NOT NULL", "ParentId TEXT", "StockInId TEXT", "ReservedOrderId TEXT", "UsedOrderId TEXT", "UsedAt TEXT",
            "Location TEXT", "Note TEXT", .. Tracked], null),
        ("StockMove", ["Id TEXT NOT NULL PRIMARY KEY", "ItemId TEXT NOT NULL", "MoveDate TEXT", "Kind TEXT NOT NULL",
            "Qty REAL NOT NULL", "UnitCost REAL", "StockInId TEXT", "OrderId TEXT", "Note TEXT", "CreatedAt TEXT",
            "IsDeleted INTEGER NOT NULL DEFAULT 0"], null),
    ];

    /// <summary>Lookups the repository runs per project, order, entity or slab.</summary>
    private static readonly string[] Indexes =
    [
        "Project(ProjectNo)", "Project(CustomerId)", "ProjectOrder(ProjectId)", "ProjectOrder(OrderNo)", "OrderLine(OrderId)",
        "Settlement(ProjectId)", "Payment(ProjectId)", "PieceArchive(OrderId)", "AuditLog(EntityId)", "Slab(ParentId)", "Slab(StockInId)", "StockMove(StockInId)",
    ];

    private readonly string _connectionString;

    /// <summary>升级前的版本（没升级时为 0）。</summary>
    public int UpgradedFrom { get; }

    /// <summary>升级前的备份文件；没升级时为 null。</summary>
    public string? UpgradeBackupPath { get; }

    /// <summary>升级时改动的说明（如订单编号的新旧对照）。</summary>
    public IReadOnlyList<string> UpgradeNotes { get; } = [];

    /// <summary>为 true 时 Open 只给只读连接（授权只读时由 LicenseGate 设），写入报 SQLITE_READONLY。</summary>
    public bool ReadOnly { get; set; }

    /// <summary>打开数据库文件；没有就建库，版本旧就先备份再升级。</summary>
    public OrderDatabase(string path)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        var version = ReadVersion(path);
        if (version >= LatestVersion) return;
        // 新库所在的文件夹不存在时先建好（设置里改了数据文件夹）
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (version > 0)
        {
            // The copy is taken before anything is written, through the backup API so that a
            // WAL file's pages are in it as well.
            UpgradedFrom = version;
            UpgradeBackupPath = path + $".v{version}.bak";
            File.Delete(UpgradeBackupPath);
            using var src = Open();
            using var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = UpgradeBackupPath, Pooling = false }.ToString());
            dst.Open();
            src.BackupDatabase(dst);
        }
        var notes = new List<string>();
        using var connection = Open();
        Run(connection, null, "PRAGMA journal_mode = WAL");
        using var tx = connection.BeginTransaction();
        foreach (var (table, columns, key) in Schema)
        {
            Run(connection, tx, $"CREATE TABLE IF NOT EXISTS {table} ({string.Join(", ", columns.Append(key).OfType<string>())})");
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var info = connection.CreateCommand())
            {
                info.Transaction = tx;
                info.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
                using var reader = info.ExecuteReader();
                while (reader.Read()) existing.Add(reader.GetString(0));
            }
            // ALTER TABLE cannot add a NOT NULL column without a default, so such a column gets ''
            // or 0, which the readers take for existing rows; a table that exists has its keys.
            foreach (var column in columns.Where(c => !existing.Contains(c[..c.IndexOf(' ')])))
            {
                var fill = column.Contains("DEFAULT") || !column.Contains("NOT NULL") ? "" : column.Contains(" TEXT") ? " DEFAULT ''" : " DEFAULT 0";
                Run(connection, tx, $"ALTER TABLE {table} ADD COLUMN {column}{fill}");
                if (version > 0) notes.Add($"{table} 表新增列 {column[..column.IndexOf(' ')]}");
            }
        }
        foreach (var index in Indexes)
            Run(connection, tx, $"CREATE INDEX IF NOT EXISTS IX_{index.Replace("(", "_").TrimEnd(')')} ON {index}");
        if (version is > 0 and < 8) RenumberOrders(connection, tx, notes);
        Run(connection, tx, "DELETE FROM SchemaVersion");
        using (var set = connection.CreateCommand())
        {
            set.Transaction = tx;
            set.CommandText = "INSERT INTO SchemaVersion (Version) VALUES ($v)";
            set.Parameters.AddWithValue("$v", LatestVersion);
            set.ExecuteNonQuery();
        }
        tx.Commit();
        UpgradeNotes = notes;
    }

    /// <summary>开一个新连接（调用方负责释放）。</summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(ReadOnly ? _connectionString + ";Mode=ReadOnly" : _connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>读库版本，不建文件、不改库。文件不存在、为空、不是数据库或没有 SchemaVersion 表时为 0。</summary>
    public static int ReadVersion(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length == 0) return 0;
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'SchemaVersion'";
        // 不是数据库（SQLITE_NOTADB）也算 0：打开它时才报错，由调用方的出错提示接住。
        try { if ((long)command.ExecuteScalar()! == 0) return 0; }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 26) { return 0; }
        command.CommandText = "SELECT MAX(Version) FROM SchemaVersion";
        return command.ExecuteScalar() is long v ? (int)v : 0;
    }

    /// <summary>
    /// 订单编号改成 年月日 + 当年流水号（20261104001）：按订单日期（没有就用建单日期）排，每年从 001 起。
    /// 草稿（没有编号）不动；删除了的订单也编号，编号一旦用过就不再发给别的订单。
    /// </summary>
    private static void RenumberOrders(SqliteConnection connection, SqliteTransaction tx, List<string> notes)
    {
        var orders = new List<(string Id, string No, DateOnly Day, string Created)>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Id, OrderNo, OrderDate, CreatedAt FROM ProjectOrder WHERE OrderNo IS NOT NULL AND OrderNo <> ''";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                var created = reader.IsDBNull(3) ? "" : reader.GetString(3);
                var day = DayOf(reader.IsDBNull(2) ? null : reader.GetString(2)) ?? DayOf(created) ?? DateOnly.FromDateTime(DateTime.Today);
                orders.Add((reader.GetString(0), reader.GetString(1), day, created));
            }
        }
        foreach (var year in orders.OrderBy(o => o.Day).ThenBy(o => ProjectNoService.SortKey(o.No), StringComparer.Ordinal)
                     .ThenBy(o => o.Created, StringComparer.Ordinal).GroupBy(o => o.Day.Year))
        {
            var seq = 0;
            foreach (var (id, old, day, _) in year)
            {
                var no = $"{day:yyyyMMdd}{++seq:000}";
                if (no == old) continue;
                using var update = connection.CreateCommand();
                update.Transaction = tx;
                update.CommandText = "UPDATE ProjectOrder SET OrderNo = $no WHERE Id = $id";
                update.Parameters.AddWithValue("$no", no);
                update.Parameters.AddWithValue("$id", id);
                update.ExecuteNonQuery();
                notes.Add($"订单编号 {old} → {no}");
            }
        }
    }

    /// <summary>The leading yyyy-MM-dd of a stored date or timestamp; null when there is none.</summary>
    private static DateOnly? DayOf(string? text) =>
        text is { Length: >= 10 } && DateOnly.TryParseExact(text[..10], Db.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static void Run(SqliteConnection connection, SqliteTransaction? tx, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
