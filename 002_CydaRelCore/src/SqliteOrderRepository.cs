/*
 * Implements the repository contract over SQLite: each public call opens its own connection
 * through the database object, and every write runs in a single transaction. Inside that
 * transaction the row changes and their AuditLog entries commit or roll back together. Optimistic
 * concurrency rests on the RowVersion column, which every UPDATE increments; CheckVersion compares
 * the caller's copy with the stored one, and CurrentVersion hands the new value back after a save.
 * A project's status is derived from its stage dates, ordered by the "Statuses" setting
 * (StageOrder), and StageSync keeps projects and their orders aligned. Stock methods manage items,
 * slabs, remnants and movements, and follow the same transaction-plus-audit pattern.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CydaRel.Core;

/// <summary>
/// SQLite 版数据访问。订单/客户/设置都从数据库读取，所有写入都带一条变更记录。
/// 查询语句只写一次，三张清单共用。
/// </summary>
public sealed class SqliteOrderRepository : IOrderRepository
{
    /// <summary>
    /// Source of connections; every public method opens a fresh connection from it and disposes it
    /// before returning, so no connection or transaction outlives a call.
    /// </summary>
    private readonly OrderDatabase _db;

    /// <summary>
    /// Shared select list for the "p" alias. ReadProject reads these columns by name, so a new
    /// column must be added here, in ReadProject and in BindProject together; the private
    /// GetProject spells the same list out literally and needs the same change.
    /// </summary>
    private const string ProjectColumns =
        "p.Id, p.ProjectNo, p.Name, p.CustomerId, p.OrderDate, p.FolderPath, p.ExcelPath, "
      + "p.Tags, p.Status, p.Settled, p.SettledAt, p.SettledNote, p.Note, p.Extra, p.Stages, "
      + "p.IsDeleted, p.CreatedAt, p.UpdatedAt, p.RowVersion, p.RelFolder";

    /// <summary>
    /// Shared select list for the "o" alias, used by QueryOrders and the private GetOrder;
    /// ReadOrder reads by name, so every column it asks for must appear here.
    /// </summary>
    private const string OrderColumns =
        "o.Id, o.OrderNo, o.ProjectId, o.SubNo, o.OrderDate, o.Material, o.Finished, o.FinishedAt, o.Note, "
      + "o.Extra, o.DwgPath, o.Progress, o.Stages, o.Parts, o.IsDeleted, o.CreatedAt, o.UpdatedAt, o.RowVersion";

    /// <summary>
    /// Prefix placed on the Note of the settlement and payment rows that ApplySettledAmount creates
    /// and owns; IsAutoSettle and GetSettledAmount find those rows by an ordinal StartsWith on this
    /// text.
    /// </summary>
    public const string AutoSettleMark = "【清账】";

    /// <summary>
    /// Settings key under which the custom statistics list is stored as JSON.
    /// </summary>
    public const string CustomStatsKey = "CustomStats";

    /// <summary>客户端连的是服务器时置为 true，用户才会看到"被别人改过"的冲突提示；本机文件库无条件保存。</summary>
    public bool CheckConflicts { get; init; }

    /// <summary>服务器的项目根目录。客户端调用时按它重算文件夹路径，
    /// 别人整文件夹搬过之后，再存任何一个项目都会把文件夹改对。</summary>
    public string? ServerProjectRoot { get; init; }

    /// <summary>
    /// Rebuilds the absolute folder from the server root whenever both are known, so the stored
    /// FolderPath follows the root rather than whatever absolute path the client sent. Example:
    /// root R and RelFolder "A\B" give Path.Combine(R, "A\B"). With no root, or a blank RelFolder,
    /// FolderPath is left as given.
    /// </summary>
    private void PinFolder(Project project)
    {
        // Both conditions are required: without a root there is nothing to combine with, and a
        // blank RelFolder would collapse the path to the root itself.
        if (ServerProjectRoot is not null && !string.IsNullOrWhiteSpace(project.RelFolder))
            project.FolderPath = Path.Combine(ServerProjectRoot, project.RelFolder);
    }

    /// <summary>
    /// Throws ConcurrencyConflictException when conflict checking is on and the caller's version
    /// differs from the stored one. It must be called inside the write transaction and before any
    /// write, so a refused save changes nothing; the thrown exception rolls the transaction back
    /// when the caller disposes it.
    /// </summary>
    private void CheckVersion(SqliteConnection connection, SqliteTransaction tx, string what, string id, long have, long current)
    {
        // Equal versions, or checking switched off (local file database), mean the save proceeds
        // silently.
        if (!CheckConflicts || have == current) return;
        // who and when stay null if the entity has no audit rows, and the message then falls back
        // to a generic wording.
        string? who = null;
        string? when = null;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            // The highest audit Id for this entity is the last recorded change, so its user and
            // time describe whoever saved after the caller loaded the row.
            command.CommandText = "SELECT UserName, At FROM AuditLog WHERE EntityId = $id ORDER BY Id DESC LIMIT 1";
            command.Parameters.AddWithValue("$id", id);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                who = reader.IsDBNull(0) ? null : reader.GetString(0);
                when = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
        }
        // Times from today read as "today HH:mm", older ones as month/day plus time. A null or
        // unparsable At yields no time, because TryParse on null simply returns false.
        var time = DateTime.TryParse(when, out var t)
            ? (t.Date == DateTime.Today ? $"今天 {t:HH:mm}" : $"{t:M月d日 HH:mm}")
            : null;
        // Four wordings, depending on whether the user and the time are known; for example, user
        // known with no time gives "已被 X 修改".
        var detail = who is null ? time is null ? "已被别人修改" : "已于" + time + "被别人修改"
                   : time is null ? "已被 " + who + " 修改" : "已被 " + who + " 于" + time + "修改";
        // The entity id travels in the exception so the caller can tell which record was refused.
        throw new ConcurrencyConflictException("这个" + what + detail + "。为了不覆盖别人的修改，这次没有保存，请重新打开后再改。", id);
    }

    /// <summary>
    /// Reads the stored RowVersion, or 0 when the row is missing or the value is not an integer.
    /// Save methods call it after their UPDATE and before Commit so the caller's object carries the
    /// new version and the next save passes CheckVersion.
    /// </summary>
    private static long CurrentVersion(SqliteConnection connection, SqliteTransaction? tx, string table, string id)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // The table name is concatenated, so callers pass only their own fixed table names.
        command.CommandText = "SELECT RowVersion FROM " + table + " WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        // SQLite INTEGER values come back as long; anything else, including no row (null), maps to
        // 0.
        return command.ExecuteScalar() is long v ? v : 0;
    }

    /// <summary>今天的日期。测试可以换掉它。</summary>
    public Func<DateOnly> Today { get; init; } = () => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Only stores the database object; nothing is opened until a method runs.
    /// </summary>
    public SqliteOrderRepository(OrderDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns every project, deleted ones included; the null filter means "no id restriction".
    /// </summary>
    public IReadOnlyList<ProjectListItem> GetProjects() => QueryProjects(null);

    /// <summary>
    /// Loads list rows for the given project ids only.
    /// </summary>
    public IReadOnlyList<ProjectListItem> GetProjectsByIds(IReadOnlyList<string> ids)
    {
        // An empty id list must return nothing here, because passing null on to QueryProjects
        // would mean "all projects".
        if (ids.Count == 0) return [];
        // The ids travel as one JSON array parameter and are unpacked by SQLite's json_each, so
        // any number of ids needs only one bound value.
        return QueryProjects(JsonSerializer.Serialize(ids));
    }

    /// <summary>
    /// Builds list rows with money totals in a single query: correlated subqueries count and sum
    /// non-deleted orders, their lines, settlements and payments for each project. Projects
    /// themselves are not filtered by IsDeleted, so the caller sees deleted ones too.
    /// </summary>
    private IReadOnlyList<ProjectListItem> QueryProjects(string? idsJson)
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        // OrderAmount sums the lines of live orders only; a soft-deleted order's lines drop out of
        // the project total while the lines stay in the table.
        command.CommandText =
            $"SELECT {ProjectColumns}, c.Name AS CustomerName, c.Phone AS CustomerPhone, "
          + "(SELECT COUNT(*) FROM ProjectOrder o WHERE o.ProjectId = p.Id AND o.IsDeleted = 0) AS OrderCount, "
          + "(SELECT COALESCE(SUM(l.Amount), 0) FROM OrderLine l JOIN ProjectOrder o ON o.Id = l.OrderId "
          + "  WHERE o.ProjectId = p.Id AND o.IsDeleted = 0) AS OrderAmount, "
          + "(SELECT COUNT(*) FROM Settlement s WHERE s.ProjectId = p.Id AND s.IsDeleted = 0) AS SettlementCount, "
          + "(SELECT COALESCE(SUM(s.Amount), 0) FROM Settlement s WHERE s.ProjectId = p.Id AND s.IsDeleted = 0) AS SettlementAmount, "
          + "(SELECT COALESCE(SUM(y.Amount), 0) FROM Payment y WHERE y.ProjectId = p.Id AND y.IsDeleted = 0) AS Paid "
          + "FROM Project p LEFT JOIN Customer c ON c.Id = p.CustomerId"
          + (idsJson is null ? "" : " WHERE p.Id IN (SELECT value FROM json_each($ids))");
        // $ids is always bound, as DBNull when no filter is used, so the same parameter setup fits
        // both forms of the SQL.
        command.Parameters.AddWithValue("$ids", idsJson is null ? DBNull.Value : idsJson);

        using var reader = command.ExecuteReader();
        var result = new List<ProjectListItem>();
        while (reader.Read())
        {
            // ProjectMoney takes order count, order amount, whether any settlement exists,
            // settlement total and amount paid, in that order.
            result.Add(new ProjectListItem
            {
                Project = ReadProject(reader),
                CustomerName = Db.Text(reader, "CustomerName"),
                CustomerPhone = Db.Text(reader, "CustomerPhone"),
                Money = new ProjectMoney(
                    (int)reader.GetInt64(reader.GetOrdinal("OrderCount")),
                    Db.Money(reader, "OrderAmount"),
                    reader.GetInt64(reader.GetOrdinal("SettlementCount")) > 0,
                    Db.Money(reader, "SettlementAmount"),
                    Db.Money(reader, "Paid")),
            });
        }
        // Sorting happens in memory because the key comes from ProjectNoService.SortKey;
        // descending ordinal order puts the largest keys first.
        return result.OrderByDescending(i => ProjectNoService.SortKey(i.Project.ProjectNo), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Reads one project, deleted or not, outside any transaction; null when the id is unknown.
    /// </summary>
    public Project? GetProject(string id)
    {
        using var connection = _db.Open();
        return GetProject(connection, null, id);
    }

    /// <summary>
    /// Transaction-aware overload so update paths can read the current row inside their own
    /// transaction, before comparing versions or computing diffs.
    /// </summary>
    private static Project? GetProject(SqliteConnection connection, SqliteTransaction? tx, string id)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            "SELECT p.Id, p.ProjectNo, p.Name, p.CustomerId, p.OrderDate, p.FolderPath, p.ExcelPath, "
          + "p.Tags, p.Status, p.Settled, p.SettledAt, p.SettledNote, p.Note, p.Extra, p.Stages, "
          + "p.IsDeleted, p.CreatedAt, p.UpdatedAt, p.RowVersion, p.RelFolder "
          + "FROM Project p WHERE p.Id = $id";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadProject(reader) : null;
    }

    /// <summary>项目文件夹 → 是否已删除（含已删除的，用来发现孤儿文件夹）。
    /// 不同文件夹大小写的路径在 Windows 上指的是同一个，所以这里不区分大小写。</summary>
    public Dictionary<string, bool> GetProjectFolders()
    {
        // Every project row is read, deleted ones included, so folders left behind by deleted
        // projects can still be recognised.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT FolderPath, IsDeleted FROM Project";
        using var reader = command.ExecuteReader();
        var folders = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            // Normalising first makes differently written paths to the same folder land on the
            // same case-insensitive key.
            var folder = PathText.Normalize(reader.GetString(0));
            var deleted = reader.GetInt64(1) != 0;
            // A folder counts as deleted only if every project using it is deleted. Example: rows
            // (F, deleted) then (F, live) give true, then true && false = false; a single live
            // user keeps the folder live.
            folders[folder] = folders.TryGetValue(folder, out var wasDeleted) ? wasDeleted && deleted : deleted;
        }
        return folders;
    }

    /// <summary>
    /// Inserts a batch of new projects in one transaction, so a duplicate number on any item
    /// rejects the whole batch. For each project it pins and normalises the folder, settles the
    /// project number, derives the status, inserts the row and writes a creation audit entry.
    /// </summary>
    public void InsertProjects(IReadOnlyList<Project> projects)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        // Today's date only feeds the year used for automatically assigned numbers.
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var project in projects)
        {
            PinFolder(project);
            project.FolderPath = PathText.Normalize(project.FolderPath);
            // A blank number becomes null so the automatic numbering branch below takes over; a
            // given number is trimmed before the uniqueness check.
            project.ProjectNo = string.IsNullOrWhiteSpace(project.ProjectNo) ? null : project.ProjectNo.Trim();
            if (project.ProjectNo is null)
            {
                // Numbering runs on the same connection and transaction as the inserts of this
                // batch.
                project.ProjectNo = ProjectNoService.Next(connection, tx, ProjectNoService.YearOf(project, today));
            }
            else
            {
                // A caller-supplied number must not belong to any other project, deleted ones
                // included.
                EnsureUniqueProjectNo(connection, tx, project.ProjectNo, project.Id);
            }

            // The stored timestamp text is parsed back with the same pattern, so the in-memory
            // object matches the database to the second.
            project.CreatedAt = project.UpdatedAt = DateTime.ParseExact(now, Db.TimeFormat, null);

            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText =
                "INSERT INTO Project (Id, ProjectNo, Name, CustomerId, OrderDate, FolderPath, ExcelPath, Tags, Status, "
              + "Settled, SettledAt, SettledNote, Note, Extra, Stages, CreatedAt, UpdatedAt, RelFolder) "
              + "VALUES ($id, $no, $name, $customer, $date, $folder, $excel, $tags, $status, $settled, $settledAt, $settledNote, $note, $extra, $stages, $now, $now, $rel)";
            // Status is always recomputed from the stage dates and the configured stage order;
            // whatever status the caller set is overwritten.
            project.Status = project.CurrentStage(StageOrder(connection, tx));
            // BindProject supplies every column parameter except $now, which is added separately
            // because the update path binds the same parameters.
            BindProject(command, project);
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
            // Creation is logged with field "(新建)" and "number name" as the new value.
            Audit(connection, tx, now, "Project", project.Id, "(新建)", null, project.ProjectNo + " " + project.Name);
        }
        // A single commit for the whole batch.
        tx.Commit();
    }

    /// <summary>
    /// Saves an edited project. Inside one transaction it checks the version, resolves the number,
    /// pins the folder, reconciles stages with the project's orders, writes the row, audits each
    /// changed field, syncs stages, and hands back the new RowVersion.
    /// </summary>
    public void UpdateProject(Project project)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        // Deleted projects are still found here, so they can be edited; only an unknown id fails.
        var old = GetProject(connection, tx, project.Id) ?? throw new InvalidOperationException("项目不存在。");
        // Runs before any write so a refused save leaves the database untouched.
        CheckVersion(connection, tx, "项目", project.Id, project.RowVersion, old.RowVersion);

        // A blank number keeps the stored one; only if both are empty is a new number generated.
        // Example: blank input with old "N" keeps "N"; blank input with old null draws the next
        // number for the project's year.
        project.ProjectNo = string.IsNullOrWhiteSpace(project.ProjectNo)
            ? old.ProjectNo ?? ProjectNoService.Next(connection, tx, ProjectNoService.YearOf(project, DateOnly.FromDateTime(DateTime.Today)))
            : project.ProjectNo.Trim();
        // 序号没变就不再去查重（把从前串了的旧号也放行）；一旦真改了号，
        // 就要确认这个号没被别的项目占用。
        if (project.ProjectNo != old.ProjectNo)
            EnsureUniqueProjectNo(connection, tx, project.ProjectNo, project.Id);
        // Pinning happens before normalising so the rebuilt server path is normalised as well.
        PinFolder(project);
        project.FolderPath = PathText.Normalize(project.FolderPath);
        // One timestamp text is shared by the row update, every audit entry and any pushed order
        // update.
        var now = Db.Now();

        // 单号工序在项目上改，同步到它唯一的一张单号上
        var liveOrderIds = new List<string>();
        // Collects the project's live orders; their count decides whether project-level stage
        // edits are allowed.
        using (var find = connection.CreateCommand())
        {
            find.Transaction = tx;
            find.CommandText = "SELECT Id FROM ProjectOrder WHERE ProjectId = $p AND IsDeleted = 0";
            find.Parameters.AddWithValue("$p", project.Id);
            using var reader = find.ExecuteReader();
            while (reader.Read()) liveOrderIds.Add(reader.GetString(0));
        }
        // With exactly one live order, the project's stage edits are copied onto that order. With
        // none, they stay on the project alone.
        if (liveOrderIds.Count == 1)
            PushStagesToOrder(connection, tx, now, liveOrderIds[0], old.Stages, project.Stages);
        else if (liveOrderIds.Count > 1)
            // 多张订单时，阶段只能在订单上改。把项目上的改动退回去，免得下一次又覆盖订单
            project.Stages = new Dictionary<string, string>(old.Stages, StringComparer.Ordinal);

        // RowVersion + 1 in the UPDATE is what makes any other client's copy stale.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            // RelFolder 只在调用方没有提供时沿用旧值。
            command.CommandText =
                "UPDATE Project SET RowVersion = RowVersion + 1, ProjectNo = $no, Name = $name, CustomerId = $customer, OrderDate = $date, FolderPath = $folder, ExcelPath = $excel, "
              + "Tags = $tags, Status = $status, Settled = $settled, SettledAt = $settledAt, SettledNote = $settledNote, Note = $note, Extra = $extra, Stages = $stages, "
              + "RelFolder = COALESCE($rel, RelFolder), UpdatedAt = $now WHERE Id = $id";
            // 状态由阶段算出来，不让界面上的显示再赘述
            project.Status = project.CurrentStage(StageOrder(connection, tx));
            // BindProject binds $rel as null when RelFolder is unset, and the COALESCE above then
            // keeps the stored value.
            BindProject(command, project);
            command.Parameters.AddWithValue("$now", now);
            // Runs after the stage handling above, so a multi-order project is written back with
            // its old stages.
            command.ExecuteNonQuery();
        }

        // Diff already drops pairs that are equal after treating null and empty text as the same,
        // so only real changes reach the log.
        foreach (var (field, before, after) in Diff(old, project))
            Audit(connection, tx, now, "Project", project.Id, field, before, after);
        // StageSync runs only when the project has live orders; a project with none keeps the
        // stages written above unchanged.
        if (liveOrderIds.Count > 0)
            StageSync.Sync(connection, tx, project.Id, StageOrder(connection, tx), true);

        // Read back inside the transaction so the caller's object holds the incremented version
        // and can be saved again without a conflict.
        project.RowVersion = CurrentVersion(connection, tx, "Project", project.Id);
        tx.Commit();
        // The caller's object gets the same timestamp that was stored.
        project.UpdatedAt = DateTime.ParseExact(now, Db.TimeFormat, null);
    }

    /// <summary>项目编号不能跟任何别的项目撞车 —— 不管那个项目是不是已经删除了。
    /// 编号代表一项业务单，删掉不会让它作废，它的照片、链接都还认得这个编号。</summary>
    private static void EnsureUniqueProjectNo(SqliteConnection connection, SqliteTransaction tx, string projectNo, string selfId)
    {
        // Used by both insert and update; selfId excludes the project's own row so re-saving its
        // unchanged number passes.
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // There is no IsDeleted filter: numbers of deleted projects stay reserved.
        command.CommandText = "SELECT COUNT(*) FROM Project WHERE ProjectNo = $no AND Id <> $id";
        command.Parameters.AddWithValue("$no", projectNo);
        command.Parameters.AddWithValue("$id", selfId);
        // COUNT(*) always yields a long, so the cast cannot fail.
        if ((long)command.ExecuteScalar()! > 0)
            throw new InvalidOperationException($"项目序号 {projectNo} 已经被别的项目用了（含已删除的项目），请换一个。");
    }

    /// <summary>
    /// 项目上改动的阶段同步到它唯一的一张订单：先读出订单现有的阶段，只改动过的那几项，再整张写回去。
    /// 每一项改动都记一条审计。
    /// </summary>
    private static void PushStagesToOrder(SqliteConnection connection, SqliteTransaction tx, string now, string orderId,
        IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after)
    {
        // Keys whose values differ between the old and new project stages, including keys removed
        // on the project (new value null) and keys newly added (old value null).
        var changed = before.Keys.Union(after.Keys)
            .Where(k => before.GetValueOrDefault(k) != after.GetValueOrDefault(k)).ToList();
        // With nothing changed, the order is neither rewritten nor given a new version.
        if (changed.Count == 0) return;
        string? current;
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Stages FROM ProjectOrder WHERE Id = $id";
            read.Parameters.AddWithValue("$id", orderId);
            // The order's current stage JSON; it may be null when the order has no stages.
            current = read.ExecuteScalar() as string;
        }
        // Only the changed keys are applied, so a stage that exists only on the order, or one the
        // project did not touch, keeps its order-side value.
        var stages = ExtraJson.Parse(current);
        foreach (var k in changed)
        {
            var oldValue = stages.GetValueOrDefault(k);
            // A stage cleared on the project is removed from the order as well.
            if (after.TryGetValue(k, out var v)) stages[k] = v; else stages.Remove(k);
            // An audit entry is written only when the order's value really changes. Example: if
            // the order already held the new date, nothing is logged for that stage.
            if (oldValue != stages.GetValueOrDefault(k)) Audit(connection, tx, now, "Order", orderId, "阶段:" + k, oldValue, stages.GetValueOrDefault(k));
        }
        // 阶段没了，它的人员和说明也没处放了。留着等于藏了一条看不见的信息。
        DropStageInfo(connection, tx, orderId, changed.Where(k => !stages.ContainsKey(k)));
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // Bumping the order's RowVersion means anyone holding that order open gets a conflict on
        // their next save instead of overwriting the pushed stages.
        command.CommandText = "UPDATE ProjectOrder SET RowVersion = RowVersion + 1, Stages = $s, UpdatedAt = $now WHERE Id = $id";
        // ExtraJson.Format output goes through Db.Value, so a null result is stored as SQL NULL.
        command.Parameters.AddWithValue("$s", Db.Value(ExtraJson.Format(stages)));
        command.Parameters.AddWithValue("$now", now);
        command.Parameters.AddWithValue("$id", orderId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Soft delete: the row stays, IsDeleted is set, and the version and audit log are updated.
    /// </summary>
    public void DeleteProject(string id) => SetDeleted("Project", id, true);

    /// <summary>
    /// Clears IsDeleted through the same path as deletion.
    /// </summary>
    public void RestoreProject(string id) => SetDeleted("Project", id, false);

    /// <summary>
    /// Shared soft-delete and restore for any table with IsDeleted, RowVersion and UpdatedAt
    /// columns. It bumps the version without a version check and logs "(删除)" or "(恢复)" under the
    /// table name as the entity.
    /// </summary>
    private void SetDeleted(string table, string id, bool deleted)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            // 表名来自调用方内部常量，绝不会来自用户输入
            command.CommandText = $"UPDATE {table} SET RowVersion = RowVersion + 1, IsDeleted = $d, UpdatedAt = $now WHERE Id = $id";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$d", deleted ? 1 : 0);
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }
        // The audit Entity here is the table name, so an order's delete entry is filed under
        // "ProjectOrder" while its other entries use "Order".
        Audit(connection, tx, now, table, id, deleted ? "(删除)" : "(恢复)", null, null);
        tx.Commit();
    }

    // ---- 客户 ----

    public IReadOnlyList<CustomerListItem> GetCustomers()
    {
        // Lists live customers, each with the count of its live projects.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT c.Id, c.Name, c.Phone, c.Address, c.Note, c.RowVersion, "
          + "(SELECT COUNT(*) FROM Project p WHERE p.CustomerId = c.Id AND p.IsDeleted = 0) AS ProjectCount "
          + "FROM Customer c WHERE c.IsDeleted = 0";
        using var reader = command.ExecuteReader();
        var result = new List<CustomerListItem>();
        while (reader.Read())
        {
            result.Add(new CustomerListItem
            {
                Customer = ReadCustomer(reader),
                ProjectCount = (int)reader.GetInt64(reader.GetOrdinal("ProjectCount")),
            });
        }
        // Culture-aware ordering so names sort the way users read them; this is done in memory
        // rather than in SQL.
        return result.OrderBy(i => i.Customer.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Inserts a new customer or updates an existing one, depending on whether its Id is already
    /// stored (deleted rows included). The name must be non-empty and unique among live customers,
    /// and updates are version-checked.
    /// </summary>
    public void SaveCustomer(Customer customer)
    {
        // The name is trimmed before the empty check and the duplicate lookup, so "  " is rejected
        // and " A" clashes with "A".
        customer.Name = customer.Name.Trim();
        if (customer.Name.Length == 0) throw new ArgumentException("客户名称不能为空。");
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();

        // 客户名在导入时作为匹配依据，必须唯一
        var duplicate = FindCustomer(connection, tx, customer.Name);
        // Finding the customer's own row is not a duplicate; only another live customer with the
        // same name is.
        if (duplicate is not null && duplicate.Id != customer.Id)
            throw new InvalidOperationException("已经有名为“" + customer.Name + "”的客户。");

        var now = Db.Now();
        // Looked up by Id without an IsDeleted filter, so a deleted customer's Id leads to an
        // UPDATE rather than an INSERT.
        var old = GetCustomer(connection, tx, customer.Id);
        // Only existing rows can conflict; a new customer has nothing to compare against.
        if (old is not null) CheckVersion(connection, tx, "客户", customer.Id, customer.RowVersion, old.RowVersion);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = old is null
                ? "INSERT INTO Customer (Id, Name, Phone, Address, Note, CreatedAt, UpdatedAt) VALUES ($id, $name, $phone, $address, $note, $now, $now)"
                : "UPDATE Customer SET RowVersion = RowVersion + 1, Name = $name, Phone = $phone, Address = $address, Note = $note, UpdatedAt = $now WHERE Id = $id";
            command.Parameters.AddWithValue("$id", customer.Id);
            command.Parameters.AddWithValue("$name", customer.Name);
            // Optional text fields are trimmed, and null is stored as SQL NULL.
            command.Parameters.AddWithValue("$phone", Db.Value(customer.Phone?.Trim()));
            command.Parameters.AddWithValue("$address", Db.Value(customer.Address?.Trim()));
            command.Parameters.AddWithValue("$note", Db.Value(customer.Note?.Trim()));
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }

        if (old is null)
        {
            Audit(connection, tx, now, "Customer", customer.Id, "(新建)", null, customer.Name);
        }
        else
        {
            // The four audited fields are compared after mapping empty text to null, so clearing a
            // field from "" to null is not logged.
            foreach (var (field, before, after) in new[]
            {
                ("Name", old.Name, customer.Name),
                ("Phone", old.Phone, customer.Phone),
                ("Address", old.Address, customer.Address),
                ("Note", old.Note, customer.Note),
            }.Where(x => Empty(x.Item2) != Empty(x.Item3)))
                Audit(connection, tx, now, "Customer", customer.Id, field, before, after);
        }
        // Returns the incremented version to the caller's object for its next save.
        customer.RowVersion = CurrentVersion(connection, tx, "Customer", customer.Id);
        tx.Commit();
    }

    /// <summary>
    /// Refuses with false, rather than an exception, while any live project still refers to the
    /// customer; projects already deleted do not block.
    /// </summary>
    public bool DeleteCustomer(string id)
    {
        using (var connection = _db.Open())
        {
            using var countCommand = connection.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(*) FROM Project WHERE CustomerId = $id AND IsDeleted = 0";
            countCommand.Parameters.AddWithValue("$id", id);
            // COUNT(*) returns a long, so the unboxing cast holds.
            if ((long)countCommand.ExecuteScalar()! > 0) return false;
        }

        // The soft delete runs on its own connection and transaction, separate from the count
        // above.
        SetDeleted("Customer", id, true);
        return true;
    }

    /// <summary>
    /// Finds a live customer by exact name or creates one. An existing customer's phone is only
    /// ever replaced by a new non-blank value; a blank phone never clears a stored one.
    /// </summary>
    public Customer GetOrCreateCustomer(string name, string? phone)
    {
        name = name.Trim();
        // Whitespace-only phones become null, which keeps them from overwriting a stored phone
        // further down.
        phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        // Validated after trimming, so a name of spaces is rejected.
        if (name.Length == 0) throw new ArgumentException("客户名称不能为空。", nameof(name));

        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        var customer = FindCustomer(connection, tx, name);
        if (customer is null)
        {
            // A new Customer object supplies its own Id.
            customer = new Customer { Name = name, Phone = phone };
            using var insert = connection.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = "INSERT INTO Customer (Id, Name, Phone, CreatedAt, UpdatedAt) VALUES ($id, $name, $phone, $now, $now)";
            insert.Parameters.AddWithValue("$id", customer.Id);
            insert.Parameters.AddWithValue("$name", name);
            insert.Parameters.AddWithValue("$phone", Db.Value(phone));
            insert.Parameters.AddWithValue("$now", now);
            insert.ExecuteNonQuery();
            Audit(connection, tx, now, "Customer", customer.Id, "(新建)", null, name);
        }
        else if (phone is not null && phone != customer.Phone)
        {
            using var update = connection.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE Customer SET RowVersion = RowVersion + 1, Phone = $phone, UpdatedAt = $now WHERE Id = $id";
            update.Parameters.AddWithValue("$id", customer.Id);
            update.Parameters.AddWithValue("$phone", phone);
            update.Parameters.AddWithValue("$now", now);
            update.ExecuteNonQuery();
            // The audit keeps the stored phone as the before value, before the object is updated
            // on the next line.
            Audit(connection, tx, now, "Customer", customer.Id, nameof(Customer.Phone), customer.Phone, phone);
            // The returned object mirrors the row just written; its RowVersion is the value read
            // before the increment.
            customer.Phone = phone;
        }
        tx.Commit();
        return customer;
    }

    /// <summary>
    /// Exact-name lookup among live customers; LIMIT 1 returns a single match even if several rows
    /// share the name.
    /// </summary>
    private static Customer? FindCustomer(SqliteConnection connection, SqliteTransaction? tx, string name)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // Column order starts with Id, Name because ReadCustomer reads those two by ordinal.
        command.CommandText = "SELECT Id, Name, Phone, Address, Note, RowVersion FROM Customer WHERE Name = $name AND IsDeleted = 0 LIMIT 1";
        command.Parameters.AddWithValue("$name", name);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadCustomer(reader) : null;
    }

    /// <summary>
    /// Id lookup that includes deleted customers; SaveCustomer uses it to choose between INSERT and
    /// UPDATE.
    /// </summary>
    private static Customer? GetCustomer(SqliteConnection connection, SqliteTransaction? tx, string id)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT Id, Name, Phone, Address, Note, RowVersion FROM Customer WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadCustomer(reader) : null;
    }

    // ---- 列表项设置 ----

    public IReadOnlyList<string> GetList(string key, IReadOnlyList<string> defaults)
    {
        // Returns a stored string list, or a fresh copy of the defaults when the key is missing,
        // its JSON is corrupt, or the JSON is the literal null.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
        command.Parameters.AddWithValue("$key", key);
        if (command.ExecuteScalar() is string json)
        {
            try
            {
                // The defaults are copied so a caller changing the returned list cannot alter the
                // shared defaults.
                return JsonSerializer.Deserialize<List<string>>(json) ?? [.. defaults];
            }
            catch (JsonException)
            {
                // 历史数据已损坏就回退到默认值
            }
        }
        // Reached for both a missing key and corrupt JSON.
        return [.. defaults];
    }

    /// <summary>
    /// Stores a list setting after cleaning it, and audits the JSON before and after when it
    /// changed.
    /// </summary>
    public void SaveList(string key, IReadOnlyList<string> values)
    {
        // Trims, drops empty entries, and removes exact duplicates while keeping first-seen order.
        // Example: [" A", "A", "", "B"] becomes ["A", "B"].
        var cleaned = values.Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        string? before;
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
            read.Parameters.AddWithValue("$key", key);
            // Previous JSON, read inside the same transaction for the audit comparison.
            before = read.ExecuteScalar() as string;
        }
        // Relaxed escaping stores non-ASCII text unescaped, which also keeps the before/after
        // comparison on readable text.
        var json = JsonSerializer.Serialize(cleaned, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            // Upsert keyed on Key: creates the setting on first save and replaces it afterwards.
            command.CommandText = "INSERT INTO Settings (Key, Value) VALUES ($key, $value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", json);
            command.ExecuteNonQuery();
        }
        // The comparison is on the raw JSON text, so reordering the list counts as a change and is
        // logged.
        if (before != json) Audit(connection, tx, Db.Now(), "Settings", key, key, before, json);
        tx.Commit();
    }

    /// <summary>
    /// Renames a list value wherever it is stored, all in one transaction. Depending on the key, it
    /// rewrites project tags, status and stage keys, project extra-field keys, order stage keys
    /// with their people and notes, or person names; every rewritten row gets its version bumped
    /// and an audit entry.
    /// </summary>
    public void RenameListValue(string key, string oldValue, string newValue)
    {
        // Renaming to the same value is a no-op.
        if (oldValue == newValue) return;
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();

        // 项目上的值：标签、状态、阶段日期、扩展列。
        var projectChanges = new List<(string Id, string Column, string? Old, string? New)>();
        // All projects are scanned, deleted ones included, so restoring a project later does not
        // bring back the old name.
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Id, Tags, Status, Extra, Stages FROM Project";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                switch (key)
                {
                    // The pattern guard only enters this case when the old tag is present. The
                    // before value is the re-joined tag list, so it may differ in format from the
                    // raw column text.
                    case "Tags" when TagText.Split(Db.Text(reader, "Tags")) is var tags && tags.Contains(oldValue):
                        projectChanges.Add((id, "Tags", TagText.Join(tags), TagText.Join(tags.Select(t => t == oldValue ? newValue : t))));
                        break;
                    // A stage is both the project's status and a key in its stage dates; both are
                    // renamed, and the stage keeps its date.
                    case "Statuses":
                        if (Db.Text(reader, "Status") == oldValue)
                            projectChanges.Add((id, "Status", oldValue, newValue));
                        var stagesJson = Db.Text(reader, "Stages");
                        var stages = ExtraJson.Parse(stagesJson);
                        // If the new name already existed as a stage key, its date is overwritten
                        // by the old key's date. Example: {old: d1, new: d2} becomes {new: d1}.
                        if (stages.Remove(oldValue, out var date)) { stages[newValue] = date; projectChanges.Add((id, "Stages", stagesJson, ExtraJson.Format(stages))); }
                        break;
                    // Renames an extra-field key in each project; other keys are untouched.
                    case "ProjectFields":
                        var extra = Db.Text(reader, "Extra");
                        var extras = ExtraJson.Parse(extra);
                        // As with stages, an existing value under the new key is replaced by the
                        // moved value.
                        if (extras.Remove(oldValue, out var value)) { extras[newValue] = value; projectChanges.Add((id, "Extra", extra, ExtraJson.Format(extras))); }
                        break;
                }
            }
        }
        // One timestamp for every row and audit entry changed by this rename.
        var now = Db.Now();
        // People are renamed in stage assignments and account mappings rather than on projects.
        if (key == "People") RenamePerson(connection, tx, now, oldValue, newValue);
        if (key == "Statuses")
        {
            // People and notes attached to the stage are moved before the order stage keys, and
            // all of it happens inside the same transaction.
            RenameStageInfo(connection, tx, oldValue, newValue);
            // 订单上的阶段名也得跟着改。
            var moved = new List<(string Id, string Old, string New)>();
            using (var read = connection.CreateCommand())
            {
                read.Transaction = tx;
                // Orders without stage JSON are skipped in SQL; deleted orders are still included.
                read.CommandText = "SELECT Id, Stages FROM ProjectOrder WHERE Stages IS NOT NULL";
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    var stagesJson = reader.GetString(1);
                    var stages = ExtraJson.Parse(stagesJson);
                    // Orders without the old stage are left untouched and get no version bump.
                    if (!stages.Remove(oldValue, out var date)) continue;
                    stages[newValue] = date;
                    // The ?? "" keeps the bound value non-null; the map always still holds the
                    // renamed key at this point.
                    moved.Add((reader.GetString(0), stagesJson, ExtraJson.Format(stages) ?? ""));
                }
            }
            // Updates run after the reader is closed; changes are gathered first so the table is
            // not written while it is being iterated.
            foreach (var (id, before, after) in moved)
            {
                using var update = connection.CreateCommand();
                update.Transaction = tx;
                update.CommandText = "UPDATE ProjectOrder SET RowVersion = RowVersion + 1, Stages = $v, UpdatedAt = $now WHERE Id = $id";
                update.Parameters.AddWithValue("$v", after);
                update.Parameters.AddWithValue("$now", now);
                update.Parameters.AddWithValue("$id", id);
                update.ExecuteNonQuery();
                Audit(connection, tx, now, "Order", id, "Stages", before, after);
            }
        }
        // Project updates are applied only after the scan finished, for the same reason.
        foreach (var (id, column, before, after) in projectChanges)
        {
            using var update = connection.CreateCommand();
            update.Transaction = tx;
            // The column name comes only from the fixed literals in the switch above, never from
            // input.
            update.CommandText = "UPDATE Project SET RowVersion = RowVersion + 1, " + column + " = $v, UpdatedAt = $now WHERE Id = $id";
            // A null after value is stored as SQL NULL via Db.Value.
            update.Parameters.AddWithValue("$v", Db.Value(after));
            update.Parameters.AddWithValue("$now", now);
            update.Parameters.AddWithValue("$id", id);
            update.ExecuteNonQuery();
            Audit(connection, tx, now, "Project", id, column, before, after);
        }
        // Everything in this method commits together or not at all.
        tx.Commit();
    }

    // ---- 审计 ----

    public IReadOnlyList<AuditEntry> GetAudit(string entityId)
    {
        // Full history for one entity id in insertion order, whatever entity type logged it.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT At, Entity, EntityId, Field, OldValue, NewValue, UserName, Machine FROM AuditLog WHERE EntityId = $id ORDER BY Id";
        command.Parameters.AddWithValue("$id", entityId);
        using var reader = command.ExecuteReader();
        var result = new List<AuditEntry>();
        while (reader.Read())
        {
            result.Add(new AuditEntry
            {
                At = Db.Time(reader, "At"),
                Entity = reader.GetString(1),
                EntityId = reader.GetString(2),
                Field = reader.GetString(3),
                OldValue = Db.Text(reader, "OldValue"),
                NewValue = Db.Text(reader, "NewValue"),
                UserName = Db.Text(reader, "UserName"),
                Machine = Db.Text(reader, "Machine"),
            });
        }
        return result;
    }

    // ---------- 读取 ----------

    private static Project ReadProject(SqliteDataReader reader)
    {
        // Reads by column name, so it works both for the wide list query and for the narrow
        // single-project query.
        return new Project
        {
            Id = reader.GetString(reader.GetOrdinal("Id")),
            ProjectNo = Db.Text(reader, "ProjectNo"),
            Name = reader.GetString(reader.GetOrdinal("Name")),
            CustomerId = Db.Text(reader, "CustomerId"),
            OrderDate = Db.Date(reader, "OrderDate"),
            FolderPath = reader.GetString(reader.GetOrdinal("FolderPath")),
            RelFolder = Db.Text(reader, "RelFolder"),
            ExcelPath = Db.Text(reader, "ExcelPath"),
            Tags = Db.Text(reader, "Tags"),
            Status = Db.Text(reader, "Status"),
            Settled = reader.GetInt64(reader.GetOrdinal("Settled")) != 0,
            SettledAt = Db.Date(reader, "SettledAt"),
            SettledNote = Db.Text(reader, "SettledNote"),
            Note = Db.Text(reader, "Note"),
            Extra = ExtraJson.Parse(Db.Text(reader, "Extra")),
            Stages = ExtraJson.Parse(Db.Text(reader, "Stages")),
            IsDeleted = reader.GetInt64(reader.GetOrdinal("IsDeleted")) != 0,
            CreatedAt = Db.Time(reader, "CreatedAt"),
            UpdatedAt = Db.Time(reader, "UpdatedAt"),
            RowVersion = Db.Version(reader),
        };
    }

    /// <summary>工序的先后顺序取自设置里的"状态"列表；没有设置或已损坏时用默认列表。</summary>
    private static IReadOnlyList<string> StageOrder(SqliteConnection connection, SqliteTransaction? tx)
    {
        // Reads the "Statuses" list, the same key RenameListValue handles, inside the caller's
        // transaction.
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
        command.Parameters.AddWithValue("$key", "Statuses");
        if (command.ExecuteScalar() is string json)
        {
            // A stored JSON null yields a copy of the defaults, while a missing or corrupt setting
            // returns the shared default list itself; a stored empty list is returned as empty.
            try { return JsonSerializer.Deserialize<List<string>>(json) ?? [.. ListSettings.DefaultStatuses]; }
            catch (JsonException) { }
        }
        return ListSettings.DefaultStatuses;
    }

    /// <summary>
    /// Id and Name are read by ordinal 0 and 1, so every query feeding this method must start its
    /// select list with Id, Name.
    /// </summary>
    private static Customer ReadCustomer(SqliteDataReader reader)
    {
        return new Customer
        {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            Phone = Db.Text(reader, "Phone"),
            Address = Db.Text(reader, "Address"),
            Note = Db.Text(reader, "Note"),
            RowVersion = Db.Version(reader),
        };
    }

    /// <summary>
    /// Binds every project parameter used by both INSERT and UPDATE; $now is added by the caller.
    /// </summary>
    private static void BindProject(SqliteCommand command, Project p)
    {
        command.Parameters.AddWithValue("$id", p.Id);
        command.Parameters.AddWithValue("$no", Db.Value(p.ProjectNo));
        command.Parameters.AddWithValue("$name", p.Name);
        command.Parameters.AddWithValue("$customer", Db.Value(p.CustomerId));
        command.Parameters.AddWithValue("$date", Db.Value(p.OrderDate));
        command.Parameters.AddWithValue("$folder", p.FolderPath);
        // Null RelFolder binds NULL, which the UPDATE's COALESCE turns into "keep the stored
        // value".
        command.Parameters.AddWithValue("$rel", Db.Value(p.RelFolder));
        command.Parameters.AddWithValue("$excel", Db.Value(p.ExcelPath));
        command.Parameters.AddWithValue("$tags", Db.Value(p.Tags));
        command.Parameters.AddWithValue("$status", Db.Value(p.Status));
        // Booleans are stored as 1/0.
        command.Parameters.AddWithValue("$settled", p.Settled ? 1 : 0);
        command.Parameters.AddWithValue("$settledAt", Db.Value(p.SettledAt));
        command.Parameters.AddWithValue("$settledNote", Db.Value(p.SettledNote));
        command.Parameters.AddWithValue("$note", Db.Value(p.Note));
        // Extra and Stages are serialised to JSON; an empty result goes in as NULL through
        // Db.Value.
        command.Parameters.AddWithValue("$extra", Db.Value(ExtraJson.Format(p.Extra)));
        command.Parameters.AddWithValue("$stages", Db.Value(ExtraJson.Format(p.Stages)));
    }

    /// <summary>逐字段对比，得到值得记录的修改。</summary>
    private static IEnumerable<(string Field, string? Before, string? After)> Diff(Project a, Project b)
    {
        (string, string?, string?)[] basic =
        [
            (nameof(Project.ProjectNo), a.ProjectNo, b.ProjectNo),
            (nameof(Project.Name), a.Name, b.Name),
            (nameof(Project.CustomerId), a.CustomerId, b.CustomerId),
            (nameof(Project.OrderDate), Db.Format(a.OrderDate), Db.Format(b.OrderDate)),
            (nameof(Project.FolderPath), a.FolderPath, b.FolderPath),
            (nameof(Project.ExcelPath), a.ExcelPath, b.ExcelPath),
            (nameof(Project.Tags), a.Tags, b.Tags),
            (nameof(Project.Status), a.Status, b.Status),
            (nameof(Project.Settled), a.Settled ? "1" : "0", b.Settled ? "1" : "0"),
            (nameof(Project.SettledAt), Db.Format(a.SettledAt), Db.Format(b.SettledAt)),
            (nameof(Project.SettledNote), a.SettledNote, b.SettledNote),
            (nameof(Project.Note), a.Note, b.Note),
        ];
        // Extra fields are compared over the union of keys, so added, removed and changed fields
        // all appear, each labelled with its key.
        var extra = a.Extra.Keys.Union(b.Extra.Keys).Select(k => ("字段:" + k, a.ExtraValue(k), b.ExtraValue(k)));
        // Stage keys are handled the same way, labelled with the stage name.
        var stages = a.Stages.Keys.Union(b.Stages.Keys).Select(k => ("阶段:" + k, a.Stages.GetValueOrDefault(k), b.Stages.GetValueOrDefault(k)));
        // Pairs whose values are equal after mapping "" to null are dropped. Example: null vs ""
        // is skipped, "x" vs "y" is logged.
        return basic.Concat(extra).Concat(stages).Where(x => Empty(x.Item2) != Empty(x.Item3));
    }


    /// <summary>
    /// Maps null and empty text both to null, so comparisons treat them as equal.
    /// </summary>
    private static string? Empty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// Writes one AuditLog row on the caller's transaction, so the entry rolls back with the change
    /// it describes.
    /// </summary>
    private static void Audit(SqliteConnection connection, SqliteTransaction? tx, string now, string entity, string entityId, string field, string? before, string? after)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "INSERT INTO AuditLog (At, Entity, EntityId, Field, OldValue, NewValue, UserId, UserName, Machine) VALUES ($at, $e, $id, $f, $o, $n, $uid, $uname, $machine)";
        // The acting user comes from ambient context; with none set, the user and machine columns
        // are stored as NULL.
        var actor = AuditContext.Current;
        command.Parameters.AddWithValue("$uid", Db.Value(actor?.UserId));
        command.Parameters.AddWithValue("$uname", Db.Value(actor?.UserName));
        command.Parameters.AddWithValue("$machine", Db.Value(actor?.Machine));
        command.Parameters.AddWithValue("$at", now);
        command.Parameters.AddWithValue("$e", entity);
        command.Parameters.AddWithValue("$id", entityId);
        command.Parameters.AddWithValue("$f", field);
        command.Parameters.AddWithValue("$o", Db.Value(before));
        command.Parameters.AddWithValue("$n", Db.Value(after));
        command.ExecuteNonQuery();
    }

    // ---- 库存 ----

    public IReadOnlyList<StockItem> GetStockItems()
    {
        // Includes deleted items; ordered by the saved position and then creation time.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Kind, Name, Spec, Unit, MinQty, Note, IsDeleted FROM StockItem ORDER BY Seq, CreatedAt";
        using var reader = command.ExecuteReader();
        var result = new List<StockItem>();
        while (reader.Read())
        {
            result.Add(new StockItem
            {
                Id = reader.GetString(0),
                Kind = reader.GetString(1),
                Name = reader.GetString(2),
                Spec = Db.Text(reader, "Spec"),
                Unit = reader.GetString(4),
                MinQty = Db.MoneyOrNull(reader, "MinQty", 4),
                Note = Db.Text(reader, "Note"),
                IsDeleted = reader.GetInt64(7) != 0,
            });
        }
        return result;
    }

    /// <summary>
    /// Treats the given list as the full set of stock items. Named items are upserted with their
    /// list position as Seq (which revives deleted ones); every live item missing from the list is
    /// soft-deleted and audited.
    /// </summary>
    public void SaveStockItems(IReadOnlyList<StockItem> items)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        // Ids of the currently live items; whatever is left in this set after the loop gets
        // deleted.
        var current = new HashSet<string>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Id FROM StockItem WHERE IsDeleted = 0";
            using var reader = read.ExecuteReader();
            while (reader.Read()) current.Add(reader.GetString(0));
        }
        var seq = 0;
        foreach (var item in items)
        {
            // A blank name skips the item without removing its id from the set, so a live item
            // submitted with a blank name ends up deleted.
            if (string.IsNullOrWhiteSpace(item.Name)) continue;
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            // The ON CONFLICT branch also sets IsDeleted = 0, so resubmitting a deleted item's id
            // brings it back.
            command.CommandText = "INSERT INTO StockItem (Id, Kind, Name, Spec, Unit, MinQty, Note, Seq, CreatedAt, UpdatedAt) "
                + "VALUES ($id, $k, $n, $s, $u, $m, $note, $seq, $now, $now) "
                + "ON CONFLICT(Id) DO UPDATE SET RowVersion = RowVersion + 1, Kind = $k, Name = $n, Spec = $s, Unit = $u, "
                + "MinQty = $m, Note = $note, Seq = $seq, UpdatedAt = $now, IsDeleted = 0";
            command.Parameters.AddWithValue("$id", item.Id);
            command.Parameters.AddWithValue("$k", item.Kind);
            command.Parameters.AddWithValue("$n", item.Name.Trim());
            command.Parameters.AddWithValue("$s", Db.Value(item.Spec?.Trim()));
            // Slab items always use square metres; any other item defaults to "个" when its unit is
            // blank.
            command.Parameters.AddWithValue("$u", item.IsSlab ? "㎡" : string.IsNullOrWhiteSpace(item.Unit) ? "个" : item.Unit.Trim());
            command.Parameters.AddWithValue("$m", Db.Value(item.MinQty));
            command.Parameters.AddWithValue("$note", Db.Value(item.Note?.Trim()));
            // Seq increases only for saved items, so positions stay consecutive even when blanks
            // are skipped.
            command.Parameters.AddWithValue("$seq", seq++);
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
            // Marks this id as kept.
            current.Remove(item.Id);
        }
        foreach (var id in current)
        {
            // Soft delete with a version bump; the audit entry records field "删除" with new value
            // "1".
            Execute(connection, tx, "UPDATE StockItem SET RowVersion = RowVersion + 1, IsDeleted = 1, UpdatedAt = $now WHERE Id = $id", ("$now", now), ("$id", id));
            Audit(connection, tx, now, "StockItem", id, "删除", null, "1");
        }
        tx.Commit();
    }

    /// <summary>
    /// ReadSlabs reads several of these columns by ordinal (0, 1, 2, 4, 5, 9 and 18), so their
    /// order must not change; RowVersion is appended after them.
    /// </summary>
    private const string SlabColumns = "Id, SlabNo, ItemId, BlockNo, Length, Height, Thickness, UnitCost, Cost, Status, ParentId, StockInId, ReservedOrderId, UsedOrderId, UsedAt, Location, Note, CreatedAt, IsDeleted";

    /// <summary>
    /// Live slabs only.
    /// </summary>
    public IReadOnlyList<Slab> GetSlabs()
    {
        using var connection = _db.Open();
        return ReadSlabs(connection, null, "IsDeleted = 0");
    }

    /// <summary>
    /// The where fragment is interpolated into the SQL; callers pass fixed text and bind every
    /// value through the parameters.
    /// </summary>
    private static List<Slab> ReadSlabs(SqliteConnection connection, SqliteTransaction? tx, string where, params (string, object?)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = $"SELECT {SlabColumns}, RowVersion FROM Slab WHERE {where} ORDER BY CreatedAt, SlabNo";
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var result = new List<Slab>();
        while (reader.Read())
        {
            result.Add(new Slab
            {
                Id = reader.GetString(0),
                SlabNo = reader.GetString(1),
                ItemId = reader.GetString(2),
                BlockNo = Db.Text(reader, "BlockNo"),
                Length = (decimal)reader.GetDouble(4),
                Height = (decimal)reader.GetDouble(5),
                Thickness = Db.MoneyOrNull(reader, "Thickness", 2),
                UnitCost = Db.MoneyOrNull(reader, "UnitCost", 4),
                Cost = Db.Money(reader, "Cost"),
                Status = reader.GetString(9),
                ParentId = Db.Text(reader, "ParentId"),
                StockInId = Db.Text(reader, "StockInId"),
                ReservedOrderId = Db.Text(reader, "ReservedOrderId"),
                UsedOrderId = Db.Text(reader, "UsedOrderId"),
                UsedAt = Db.Date(reader, "UsedAt"),
                Location = Db.Text(reader, "Location"),
                Note = Db.Text(reader, "Note"),
                CreatedAt = Db.Time(reader, "CreatedAt"),
                IsDeleted = reader.GetInt64(18) != 0,
                RowVersion = Db.Version(reader),
            });
        }
        return result;
    }

    /// <summary>
    /// Includes deleted stock-ins; a missing date falls back to today's date.
    /// </summary>
    public IReadOnlyList<StockIn> GetStockIns()
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, InDate, Supplier, OrderId, Note, IsDeleted FROM StockIn ORDER BY InDate, CreatedAt";
        using var reader = command.ExecuteReader();
        var result = new List<StockIn>();
        while (reader.Read())
        {
            result.Add(new StockIn
            {
                Id = reader.GetString(0),
                Date = Db.Date(reader, "InDate") ?? DateOnly.FromDateTime(DateTime.Today),
                Supplier = Db.Text(reader, "Supplier"),
                OrderId = Db.Text(reader, "OrderId"),
                Note = Db.Text(reader, "Note"),
                IsDeleted = reader.GetInt64(5) != 0,
            });
        }
        return result;
    }

    /// <summary>
    /// Live movements only, in date and then creation order.
    /// </summary>
    public IReadOnlyList<StockMove> GetStockMoves()
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, ItemId, MoveDate, Kind, Qty, UnitCost, StockInId, OrderId, Note, CreatedAt FROM StockMove WHERE IsDeleted = 0 ORDER BY MoveDate, CreatedAt";
        using var reader = command.ExecuteReader();
        var result = new List<StockMove>();
        while (reader.Read())
        {
            result.Add(new StockMove
            {
                Id = reader.GetString(0),
                ItemId = reader.GetString(1),
                Date = Db.Date(reader, "MoveDate") ?? DateOnly.FromDateTime(DateTime.Today),
                Kind = reader.GetString(3),
                Qty = Math.Round((decimal)reader.GetDouble(4), 4, MidpointRounding.AwayFromZero),
                UnitCost = Db.MoneyOrNull(reader, "UnitCost", 4),
                StockInId = Db.Text(reader, "StockInId"),
                OrderId = Db.Text(reader, "OrderId"),
                Note = Db.Text(reader, "Note"),
                CreatedAt = Db.Time(reader, "CreatedAt"),
            });
        }
        return result;
    }

    /// <summary>
    /// Records one stock-in in one transaction: the header row, its slabs (in stock, numbered if
    /// needed) and its material movements (kind "入库", dated to the stock-in). The batch gets one
    /// summary audit entry with the counts.
    /// </summary>
    public void InsertStockIn(StockIn stockIn, IReadOnlyList<Slab> slabs, IReadOnlyList<StockMove> moves)
    {
        // An empty stock-in is refused before anything is opened.
        if (slabs.Count == 0 && moves.Count == 0) throw new InvalidOperationException("入库单里没有大板也没有辅料。");

        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        Execute(connection, tx, "INSERT INTO StockIn (Id, InDate, Supplier, OrderId, Note, CreatedAt, UpdatedAt) VALUES ($id, $d, $s, $o, $n, $now, $now)",
            ("$id", stockIn.Id), ("$d", Db.Value(stockIn.Date)), ("$s", Db.Value(stockIn.Supplier?.Trim())), ("$o", Db.Value(stockIn.OrderId)), ("$n", Db.Value(stockIn.Note?.Trim())), ("$now", now));

        // Numbering continues from the highest existing number for the stock-in's year.
        var seq = NextSlabSeq(connection, tx, stockIn.Date.Year);
        foreach (var slab in slabs)
        {
            slab.StockInId = stockIn.Id;
            // Every slab from a stock-in starts in stock, whatever status it carried.
            slab.Status = "在库";
            // A slab without its own reservation is reserved for the stock-in's order, if the
            // stock-in has one.
            slab.ReservedOrderId ??= stockIn.OrderId;
            // Only slabs without a number consume sequence values. Example: with sequence 12, the
            // number ends in "0012" and the next slab gets 13.
            if (string.IsNullOrWhiteSpace(slab.SlabNo)) slab.SlabNo = SlabNo(stockIn.Date.Year, seq++);
            InsertSlab(connection, tx, slab, now);
        }
        foreach (var move in moves)
        {
            move.StockInId = stockIn.Id;
            // Kind and date are forced, so every movement of a stock-in matches its header.
            move.Kind = "入库";
            move.Date = stockIn.Date;
            // As with slabs, the stock-in's order is only a default.
            move.OrderId ??= stockIn.OrderId;
            InsertMove(connection, tx, move, now);
        }
        Audit(connection, tx, now, "StockIn", stockIn.Id, "入库", null, $"大板 {slabs.Count} 片，辅料 {moves.Count} 项");
        tx.Commit();
    }

    /// <summary>
    /// Soft-deletes a stock-in with its slabs and movements, but only while every live slab is
    /// still in stock and has no live remnants.
    /// </summary>
    public void DeleteStockIn(string id)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        // 只能删当天入库误录的：已经有大板用出去、报损，或者登记了余料，再删就牵扯太多了
        // 让用户先撤销那些操作
        var slabs = ReadSlabs(connection, tx, "IsDeleted = 0 AND StockInId = $id", ("$id", id));
        // All checks run before any write, so a refusal leaves nothing half deleted.
        if (slabs.Any(s => s.Status != "在库") || slabs.Any(s => HasRemnants(connection, tx, s.Id)))
            throw new InvalidOperationException("这张入库单有大板已经出库、报损或登记了余料，不能删除。请先撤销。");

        var now = Db.Now();
        Execute(connection, tx, "UPDATE StockIn SET RowVersion = RowVersion + 1, IsDeleted = 1, UpdatedAt = $now WHERE Id = $id", ("$now", now), ("$id", id));
        // Marks every slab of this stock-in deleted, including slabs already deleted earlier.
        Execute(connection, tx, "UPDATE Slab SET RowVersion = RowVersion + 1, IsDeleted = 1, UpdatedAt = $now WHERE StockInId = $id", ("$now", now), ("$id", id));
        // Movement rows get only the flag; this statement does not touch a version or timestamp.
        Execute(connection, tx, "UPDATE StockMove SET IsDeleted = 1 WHERE StockInId = $id", ("$id", id));
        Audit(connection, tx, now, "StockIn", id, "删除", null, "1");
        tx.Commit();
    }

    /// <summary>
    /// Edits a slab's descriptive fields (number, item, size, cost, reservation, location, note)
    /// after validating the size and checking the version; status and usage fields are left alone.
    /// </summary>
    public void UpdateSlab(Slab slab)
    {
        if (slab.Length <= 0 || slab.Height <= 0) throw new InvalidOperationException("长、高要大于 0。");
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        // Read without an IsDeleted filter, so a deleted slab can still be edited; an unknown id
        // throws.
        var old = ReadSlabs(connection, tx, "Id = $id", ("$id", slab.Id)).FirstOrDefault() ?? throw new InvalidOperationException("这片大板已不存在。");
        // Conflict check before the UPDATE, inside the transaction.
        CheckVersion(connection, tx, "大板", slab.Id, slab.RowVersion, old.RowVersion);
        var now = Db.Now();
        Execute(connection, tx, "UPDATE Slab SET RowVersion = RowVersion + 1, SlabNo = $no, ItemId = $item, BlockNo = $b, Length = $l, Height = $h, Thickness = $t, "
            + "UnitCost = $u, Cost = $c, ReservedOrderId = $r, Location = $loc, Note = $n, UpdatedAt = $now WHERE Id = $id",
            ("$no", slab.SlabNo.Trim()), ("$item", slab.ItemId), ("$b", Db.Value(slab.BlockNo?.Trim())), ("$l", (double)slab.Length), ("$h", (double)slab.Height),
            ("$t", Db.Value(slab.Thickness)), ("$u", Db.Value(slab.UnitCost)), ("$c", (double)slab.Cost), ("$r", Db.Value(slab.ReservedOrderId)),
            ("$loc", Db.Value(slab.Location?.Trim())), ("$n", Db.Value(slab.Note?.Trim())), ("$now", now), ("$id", slab.Id));
        // Only number, size, cost and location are audited; size compares as "L×H" text and cost
        // uses invariant formatting.
        foreach (var (field, before, after) in new[]
        {
            ("编号", old.SlabNo, slab.SlabNo.Trim()),
            ("尺寸", $"{old.Length}×{old.Height}", $"{slab.Length}×{slab.Height}"),
            ("成本", old.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture), slab.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("库位", old.Location ?? "", slab.Location?.Trim() ?? ""),
        })
            if (before != after) Audit(connection, tx, now, "Slab", slab.Id, field, before, after);
        // New version returned to the caller's object.
        slab.RowVersion = CurrentVersion(connection, tx, "Slab", slab.Id);
        tx.Commit();
    }

    /// <summary>
    /// Marks in-stock slabs as used by an order on a date and clears any reservation.
    /// </summary>
    public void UseSlabs(IReadOnlyList<string> ids, string orderId, DateOnly date)
        => ChangeSlabs(ids, s => s.Status == "在库" ? null : $"{s.SlabNo} 不是在库状态（{s.Status}）",
            "Status = '已用', UsedOrderId = $order, UsedAt = $date, ReservedOrderId = NULL", "出库",
            ("$order", orderId), ("$date", Db.Value(date)));

    /// <summary>
    /// Sets or clears the reservation of in-stock slabs; a null order id clears it, and the audit
    /// action changes with it.
    /// </summary>
    public void ReserveSlabs(IReadOnlyList<string> ids, string? orderId)
        => ChangeSlabs(ids, s => s.Status == "在库" ? null : $"{s.SlabNo} 不是在库状态（{s.Status}），不能预留",
            "ReservedOrderId = $order", orderId is null ? "取消预留" : "预留", ("$order", Db.Value(orderId)));

    /// <summary>
    /// Puts slabs back in stock and clears their usage, refusing any slab that has live remnants.
    /// </summary>
    public void ReturnSlabs(IReadOnlyList<string> ids)
    {
        // 撤销出库也一样：余料就挂在这片大板下面，它一放回去库里就对不上了
        using (var connection = _db.Open())
        {
            // The remnant check runs on its own connection before ChangeSlabs opens its
            // transaction.
            foreach (var id in ids)
                if (HasRemnants(connection, null, id)) throw new InvalidOperationException("有大板已经登记了余料，不能撤销出库。请先删除它的余料。");
        }
        // The check is inverted compared with the other actions: only slabs already in stock are
        // refused, so used and scrapped slabs can both be returned.
        ChangeSlabs(ids, s => s.Status == "在库" ? $"{s.SlabNo} 已经是在库状态" : null, "Status = '在库', UsedOrderId = NULL, UsedAt = NULL", "撤销");
    }

    /// <summary>
    /// Marks in-stock slabs as scrapped on a date; a null note keeps the existing note through
    /// COALESCE.
    /// </summary>
    public void ScrapSlabs(IReadOnlyList<string> ids, DateOnly date, string? note)
        => ChangeSlabs(ids, s => s.Status == "在库" ? null : $"{s.SlabNo} 不是在库状态（{s.Status}）",
            "Status = '报损', UsedOrderId = NULL, UsedAt = $date, Note = COALESCE($note, Note)", "报损",
            ("$date", Db.Value(date)), ("$note", Db.Value(note?.Trim())));

    /// <summary>
    /// Shared status change for a batch of slabs. Each id is read live inside the transaction,
    /// checked by the caller's rule, updated with the given SET fragment and audited. The first
    /// refusal throws before commit, so either every slab changes or none does.
    /// </summary>
    private void ChangeSlabs(IReadOnlyList<string> ids, Func<Slab, string?> check, string set, string action, params (string, object?)[] parameters)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        foreach (var id in ids)
        {
            // A deleted or unknown id aborts the whole batch.
            var slab = ReadSlabs(connection, tx, "Id = $id AND IsDeleted = 0", ("$id", id)).FirstOrDefault() ?? throw new InvalidOperationException("有大板已不存在，请刷新。");
            var problem = check(slab);
            if (problem is not null) throw new InvalidOperationException(problem);
            // The caller's parameters are spread first, then $now and $id, matching the
            // placeholders in the SET fragment and the WHERE clause.
            Execute(connection, tx, "UPDATE Slab SET RowVersion = RowVersion + 1, " + set + ", UpdatedAt = $now WHERE Id = $id", [.. parameters, ("$now", now), ("$id", id)]);
            // The audit records the previous status as the old value and the action name as the
            // new value.
            Audit(connection, tx, now, "Slab", id, action, slab.Status, action);
        }
        tx.Commit();
    }

    /// <summary>余料只填长、高（含补偿），单价按来源大板自动带。</summary>
    public IReadOnlyList<Slab> AddRemnants(string parentId, IReadOnlyList<Slab> remnants)
    {
        // Registers offcuts of a used slab as new in-stock slabs that inherit its item, block,
        // thickness and unit cost.
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var parent = ReadSlabs(connection, tx, "Id = $id AND IsDeleted = 0", ("$id", parentId)).FirstOrDefault() ?? throw new InvalidOperationException("来源大板已不存在。");
        // Only a slab already used by an order can have offcuts.
        if (parent.Status != "已用") throw new InvalidOperationException(parent.SlabNo + " 还没有出库。先把它出库到订单，再登记切剩的余料。");
        var remnantArea = remnants.Sum(r => r.Area);
        // Every remnant needs positive sides, and their total area must be below the parent's.
        // Example: parent Area 6 with remnants of area 2 and 3 (total 5) passes; a total of 6 is
        // refused.
        if (remnants.Any(r => r.Length <= 0 || r.Height <= 0) || remnantArea >= parent.Area)
            throw new InvalidOperationException("余料的长、高要大于 0，总面积要小于来源大板。");

        var existing = 0;
        using (var count = connection.CreateCommand())
        {
            count.Transaction = tx;
            // Counts every child, deleted ones included, so the numbering below never reuses an
            // earlier suffix.
            count.CommandText = "SELECT COUNT(*) FROM Slab WHERE ParentId = $id";
            count.Parameters.AddWithValue("$id", parentId);
            existing = Convert.ToInt32(count.ExecuteScalar());
        }
        var now = Db.Now();
        // Unit cost is the parent's own, or cost divided by area, or 0 for a zero-area parent.
        // Example: cost 600 over area 6 gives 100, and a 1.5-area remnant then costs 150.00.
        var unitCost = parent.UnitCost ?? (parent.Area > 0 ? parent.Cost / parent.Area : 0m);
        foreach (var remnant in remnants)
        {
            remnant.ParentId = parent.Id;
            remnant.ItemId = parent.ItemId;
            remnant.BlockNo ??= parent.BlockNo;
            remnant.Thickness ??= parent.Thickness;
            remnant.Status = "在库";
            // Unit cost is kept to 4 decimals and cost to 2, both rounding halves away from zero.
            remnant.UnitCost = Math.Round(unitCost, 4, MidpointRounding.AwayFromZero);
            remnant.Cost = Math.Round(remnant.Area * unitCost, 2, MidpointRounding.AwayFromZero);
            // Unnumbered remnants take the parent number plus a running suffix. Example: with two
            // earlier children, the next one is "parent-3".
            if (string.IsNullOrWhiteSpace(remnant.SlabNo)) remnant.SlabNo = $"{parent.SlabNo}-{++existing}";
            InsertSlab(connection, tx, remnant, now);
        }
        // One audit entry on the parent lists the numbers of the new remnants.
        Audit(connection, tx, now, "Slab", parent.Id, "登记余料", null, string.Join("、", remnants.Select(r => r.SlabNo)));
        tx.Commit();
        // Returns the same objects, now filled with numbers, costs and parent data.
        return remnants;
    }

    /// <summary>
    /// Soft-deletes in-stock slabs that have no live remnants. Ids already missing or deleted are
    /// skipped silently, while any other refusal aborts the whole batch.
    /// </summary>
    public void DeleteSlabs(IReadOnlyList<string> ids)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        foreach (var id in ids)
        {
            var slab = ReadSlabs(connection, tx, "Id = $id AND IsDeleted = 0", ("$id", id)).FirstOrDefault();
            if (slab is null) continue;
            if (slab.Status != "在库" || HasRemnants(connection, tx, id))
                throw new InvalidOperationException(slab.SlabNo + " 已经出库、报损或登记了余料，不能删除。");
            Execute(connection, tx, "UPDATE Slab SET RowVersion = RowVersion + 1, IsDeleted = 1, UpdatedAt = $now WHERE Id = $id", ("$now", now), ("$id", id));
            Audit(connection, tx, now, "Slab", id, "删除", slab.SlabNo, null);
        }
        tx.Commit();
    }

    /// <summary>
    /// Records material movements, skipping zero quantities, with one audit entry per movement
    /// holding its kind and quantity.
    /// </summary>
    public void InsertStockMoves(IReadOnlyList<StockMove> moves)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        foreach (var move in moves.Where(m => m.Qty != 0))
        {
            InsertMove(connection, tx, move, now);
            Audit(connection, tx, now, "StockMove", move.Id, move.Kind, null, move.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        tx.Commit();
    }

    /// <summary>
    /// Soft-deletes one movement and audits it; the UPDATE simply affects no row when the id is
    /// unknown.
    /// </summary>
    public void DeleteStockMove(string id)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var now = Db.Now();
        Execute(connection, tx, "UPDATE StockMove SET IsDeleted = 1 WHERE Id = $id", ("$id", id));
        Audit(connection, tx, now, "StockMove", id, "删除", null, "1");
        tx.Commit();
    }

    /// <summary>
    /// Shared insert for stock-ins and remnants; it rejects non-positive sides and stamps CreatedAt
    /// from the same timestamp text stored in the row.
    /// </summary>
    private static void InsertSlab(SqliteConnection connection, SqliteTransaction? tx, Slab slab, string now)
    {
        if (slab.Length <= 0 || slab.Height <= 0) throw new InvalidOperationException("大板 " + slab.SlabNo + " 的长、高要大于 0。");
        slab.CreatedAt = DateTime.ParseExact(now, Db.TimeFormat, null);
        Execute(connection, tx,
            "INSERT INTO Slab (Id, SlabNo, ItemId, BlockNo, Length, Height, Thickness, UnitCost, Cost, Status, ParentId, StockInId, ReservedOrderId, UsedOrderId, UsedAt, Location, Note, CreatedAt, IsDeleted, UpdatedAt) "
            + "VALUES ($id, $no, $item, $b, $l, $h, $t, $u, $c, $st, $p, $in, $r, $used, $at, $loc, $n, $now, 0, $now)",
            ("$id", slab.Id), ("$no", slab.SlabNo.Trim()), ("$item", slab.ItemId), ("$b", Db.Value(slab.BlockNo?.Trim())),
            ("$l", (double)slab.Length), ("$h", (double)slab.Height), ("$t", Db.Value(slab.Thickness)), ("$u", Db.Value(slab.UnitCost)), ("$c", (double)slab.Cost),
            ("$st", slab.Status), ("$p", Db.Value(slab.ParentId)), ("$in", Db.Value(slab.StockInId)), ("$r", Db.Value(slab.ReservedOrderId)),
            ("$used", Db.Value(slab.UsedOrderId)), ("$at", Db.Value(slab.UsedAt)), ("$loc", Db.Value(slab.Location?.Trim())), ("$n", Db.Value(slab.Note?.Trim())), ("$now", now));
    }

    /// <summary>
    /// Inserts a movement and sets its CreatedAt to the stored timestamp; the quantity is stored as
    /// REAL.
    /// </summary>
    private static void InsertMove(SqliteConnection connection, SqliteTransaction? tx, StockMove move, string now)
    {
        move.CreatedAt = DateTime.ParseExact(now, Db.TimeFormat, null);
        Execute(connection, tx,
            "INSERT INTO StockMove (Id, ItemId, MoveDate, Kind, Qty, UnitCost, StockInId, OrderId, Note, CreatedAt) "
            + "VALUES ($id, $item, $d, $k, $q, $u, $in, $o, $n, $now)",
            ("$id", move.Id), ("$item", move.ItemId), ("$d", Db.Value(move.Date)), ("$k", move.Kind), ("$q", (double)move.Qty), ("$u", Db.Value(move.UnitCost)),
            ("$in", Db.Value(move.StockInId)), ("$o", Db.Value(move.OrderId)), ("$n", Db.Value(move.Note?.Trim())), ("$now", now));
    }

    /// <summary>
    /// Only live child slabs count as remnants, so deleting a remnant unblocks its parent.
    /// </summary>
    private static bool HasRemnants(SqliteConnection connection, SqliteTransaction? tx, string slabId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM Slab WHERE ParentId = $id AND IsDeleted = 0)";
        command.Parameters.AddWithValue("$id", slabId);
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    /// <summary>大板编号：D + 年份后两位 + 四位流水号，如 D260001。</summary>
    public static string SlabNo(int year, int seq) => $"D{year % 100:00}{seq:0000}";

    /// <summary>
    /// Returns one more than the highest sequence among numbers of the form D + two-digit year +
    /// four characters, deleted slabs included. Example: D260007 gives AsSpan(3) = "0007", so the
    /// next value is 8; remnant numbers with a "-n" suffix are longer than the pattern and do not
    /// match.
    /// </summary>
    private static int NextSlabSeq(SqliteConnection connection, SqliteTransaction? tx, int year)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT SlabNo FROM Slab WHERE SlabNo LIKE $p";
        command.Parameters.AddWithValue("$p", $"D{year % 100:00}____");
        using var reader = command.ExecuteReader();
        var last = 0;
        while (reader.Read())
            if (int.TryParse(reader.GetString(0).AsSpan(3), out var n) && n > last) last = n;
        return last + 1;
    }

    /// <summary>
    /// Runs one parameterised non-query on the caller's connection and transaction.
    /// </summary>
    private static void Execute(SqliteConnection connection, SqliteTransaction? tx, string sql, params (string, object?)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    // ---------- 订单 ----------

    public IReadOnlyList<OrderListItem> GetOrders() => QueryOrders(null);

    /// <summary>
    /// Same short-circuit as for projects: an empty id list must not fall through to "all orders".
    /// </summary>
    public IReadOnlyList<OrderListItem> GetOrdersByIds(IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) return [];
        return QueryOrders(JsonSerializer.Serialize(ids));
    }

    /// <summary>
    /// Builds order list rows in two passes. First it collects distinct material line names per
    /// order, in line order. Then it reads every order (deleted ones and those of deleted projects
    /// included) with project, customer and line-total data, fills in stage people and notes, and
    /// sorts the result in memory.
    /// </summary>
    private IReadOnlyList<OrderListItem> QueryOrders(string? idsJson)
    {
        using var connection = _db.Open();

        // 先把每张订单下的材料名称拿出来，拼成一句"材料摘要"
        var materials = new Dictionary<string, List<string>>();
        using (var command = connection.CreateCommand())
        {
            // Only lines of the material kind feed the summary; the same optional id filter
            // narrows this pass.
            command.CommandText = "SELECT OrderId, ItemName FROM OrderLine WHERE Kind = $kind"
                + (idsJson is null ? "" : " AND OrderId IN (SELECT value FROM json_each($ids))")
                + " ORDER BY OrderId, Seq";
            command.Parameters.AddWithValue("$kind", "材料");
            command.Parameters.AddWithValue("$ids", idsJson is null ? DBNull.Value : idsJson);
            using var materialReader = command.ExecuteReader();
            while (materialReader.Read())
            {
                if (!materials.TryGetValue(materialReader.GetString(0), out var list))
                    materials[materialReader.GetString(0)] = list = [];
                // Duplicate names within one order are listed once, in first-seen line order.
                if (!list.Contains(materialReader.GetString(1))) list.Add(materialReader.GetString(1));
            }
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"SELECT {OrderColumns}, p.Name AS ProjectName, p.ProjectNo, p.FolderPath, p.RelFolder AS ProjectRelFolder, p.IsDeleted AS ProjectDeleted, "
          + "p.CustomerId, c.Name AS CustomerName, "
          + "(SELECT COALESCE(SUM(l.Amount), 0) FROM OrderLine l WHERE l.OrderId = o.Id) AS Amount "
          + "FROM ProjectOrder o JOIN Project p ON p.Id = o.ProjectId "
          + "LEFT JOIN Customer c ON c.Id = p.CustomerId"
          + (idsJson is null ? "" : " WHERE o.Id IN (SELECT value FROM json_each($ids))");
        cmd.Parameters.AddWithValue("$ids", idsJson is null ? DBNull.Value : idsJson);

        using var reader = cmd.ExecuteReader();
        var result = new List<OrderListItem>();
        while (reader.Read())
        {
            var order = ReadOrder(reader);
            result.Add(new OrderListItem
            {
                Order = order,
                ProjectName = reader.GetString(reader.GetOrdinal("ProjectName")),
                ProjectNo = Db.Text(reader, "ProjectNo"),
                ProjectFolder = reader.GetString(reader.GetOrdinal("FolderPath")),
                ProjectRelFolder = Db.Text(reader, "ProjectRelFolder"),
                ProjectDeleted = reader.GetInt64(reader.GetOrdinal("ProjectDeleted")) != 0,
                CustomerId = Db.Text(reader, "CustomerId"),
                CustomerName = Db.Text(reader, "CustomerName"),
                Amount = Db.Money(reader, "Amount"),
                MaterialSummary = materials.TryGetValue(order.Id, out var mats) ? string.Join("、", mats) : "",
            });
        }
        // One call loads people and notes for all listed orders, instead of one query per order.
        LoadStageInfo(connection, null, result.ToDictionary(i => i.Order.Id, i => i.Order));
        // Descending ordinal order on the key from ProjectNoService.OrderSortKey.
        return result.OrderByDescending(i => ProjectNoService.OrderSortKey(i.Order.OrderNo), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the order with its lines, or null for an unknown id; deleted orders are returned as
    /// well.
    /// </summary>
    public (ProjectOrder Order, IReadOnlyList<OrderLine> Lines)? GetOrder(string id)
    {
        using var connection = _db.Open();
        var order = GetOrder(connection, null, id);
        return order is null ? null : (order, GetLines(connection, null, id));
    }

    /// <summary>
    /// Transaction-aware single-order read, including deleted orders, with stage people and notes
    /// filtered to this order.
    /// </summary>
    private static ProjectOrder? GetOrder(SqliteConnection connection, SqliteTransaction? tx, string id)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = $"SELECT {OrderColumns} FROM ProjectOrder o WHERE o.Id = $id";
        command.Parameters.AddWithValue("$id", id);
        ProjectOrder? order;
        using (var reader = command.ExecuteReader())
            order = reader.Read() ? ReadOrder(reader) : null;
        if (order is not null) LoadStageInfo(connection, tx, new Dictionary<string, ProjectOrder> { [order.Id] = order }, order.Id);
        return order;
    }

    /// <summary>
    /// Lines come back in their stored Seq order, which WriteLines assigns from 1 upwards.
    /// </summary>
    private static List<OrderLine> GetLines(SqliteConnection connection, SqliteTransaction? tx, string orderId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT Id, Kind, ItemName, Qty, Unit, UnitPrice, Amount, AmountManual, Note FROM OrderLine WHERE OrderId = $id ORDER BY Seq";
        command.Parameters.AddWithValue("$id", orderId);
        using var reader = command.ExecuteReader();
        var lines = new List<OrderLine>();
        while (reader.Read())
        {
            lines.Add(new OrderLine
            {
                Id = reader.GetString(0),
                Kind = reader.GetString(1),
                ItemName = reader.GetString(2),
                Qty = Db.MoneyOrNull(reader, "Qty", 4),
                Unit = Db.Text(reader, "Unit"),
                UnitPrice = Db.MoneyOrNull(reader, "UnitPrice", 4),
                Amount = Db.Money(reader, "Amount"),
                AmountManual = reader.GetInt64(7) != 0,
                Note = Db.Text(reader, "Note"),
            });
        }
        return lines;
    }

    /// <summary>
    /// Creates an order with its lines in one transaction. It resolves the order number and
    /// sub-number, writes stage people and notes, audits creation and lines, and syncs stages to
    /// the project before committing.
    /// </summary>
    public void InsertOrder(ProjectOrder order, IReadOnlyList<OrderLine> lines)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();

        // 第一张单继承项目的阶段设置
        if (order.Stages.Count == 0)
        {
            // The very first order of a project (deleted ones count too) copies the project's
            // stages, and only when the caller gave it none.
            using var checkCommand = connection.CreateCommand();
            checkCommand.Transaction = tx;
            checkCommand.CommandText = "SELECT COUNT(*) FROM ProjectOrder WHERE ProjectId = $p";
            checkCommand.Parameters.AddWithValue("$p", order.ProjectId);
            if ((long)checkCommand.ExecuteScalar()! == 0)
            {
                var project = GetProject(connection, tx, order.ProjectId);
                if (project is not null) order.Stages = new Dictionary<string, string>(project.Stages, StringComparer.Ordinal);
            }
        }

        // Blank numbers become null, so drafts and automatic numbering are told apart by null.
        order.OrderNo = string.IsNullOrWhiteSpace(order.OrderNo) ? null : order.OrderNo.Trim();
        // Drafts never carry a number; a non-draft without one gets the next number for Today(); a
        // given number must be unique across all orders.
        if (order.IsDraft) order.OrderNo = null;
        else if (order.OrderNo is null) order.OrderNo = ProjectNoService.NextOrderNo(connection, tx, Today());
        else EnsureUniqueOrderNo(connection, tx, order.OrderNo, order.Id);
        // 小号未填时自动取下一个，否则按调用方给的值保存
        if (order.SubNo > 0) EnsureUniqueSubNo(connection, tx, order.ProjectId, order.SubNo, order.Id);
        else
            using (var max = connection.CreateCommand())
            {
                // The next sub-number follows the highest one in the project, deleted orders
                // included. Example: sub-numbers 1, 2 and a deleted 3 give 4.
                max.Transaction = tx; max.CommandText = "SELECT COALESCE(MAX(SubNo), 0) FROM ProjectOrder WHERE ProjectId = $p";
                max.Parameters.AddWithValue("$p", order.ProjectId);
                order.SubNo = (int)(long)max.ExecuteScalar()! + 1;
            }

        var now = Db.Now();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText =
                "INSERT INTO ProjectOrder (Id, OrderNo, ProjectId, SubNo, OrderDate, Material, Finished, FinishedAt, Note, Extra, DwgPath, "
              + "Progress, Stages, Parts, CreatedAt, UpdatedAt) VALUES ($id, $no, $project, $sub, $date, $material, $finished, $finishedAt, $note, $extra, $dwg, $progress, $stages, $parts, $now, $now)";
            // BindOrder serialises Extra and Stages and builds Parts from the part list.
            BindOrder(command, order);
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }
        // Lines are written after the order row, under the same order id.
        WriteLines(connection, tx, order.Id, lines);
        // Passing no old order makes every stage person and note count as newly added in the
        // audit.
        WriteStageInfo(connection, tx, now, order, null);
        // Drafts are labelled "未正式" in the creation entry.
        Audit(connection, tx, now, "Order", order.Id, "(新建)", null, (order.OrderNo ?? "未正式") + " " + order.SubNoText);
        Audit(connection, tx, now, "Order", order.Id, "明细", null, DescribeLines(lines));
        // Runs after the order and its stages are stored, so the sync sees the new order.
        StageSync.Sync(connection, tx, order.ProjectId, StageOrder(connection, tx), true);
        tx.Commit();
        // The caller's object takes the stored timestamps only after a successful commit.
        order.CreatedAt = order.UpdatedAt = DateTime.ParseExact(now, Db.TimeFormat, null);
    }

    /// <summary>
    /// Saves an edited order and its lines. Inside one transaction it checks the version, keeps the
    /// project, resolves the sub-number and order number, rewrites the lines and stage info, audits
    /// every changed field, syncs stages and returns the new version.
    /// </summary>
    public void UpdateOrder(ProjectOrder order, IReadOnlyList<OrderLine> lines)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        // Deleted orders can still be updated; only an unknown id throws.
        var old = GetOrder(connection, tx, order.Id) ?? throw new InvalidOperationException("订单不存在。");
        CheckVersion(connection, tx, "订单", order.Id, order.RowVersion, old.RowVersion);
        // The old lines are described before WriteLines deletes them, for the audit comparison.
        var oldLines = DescribeLines(GetLines(connection, tx, order.Id));

        // A sub-number of 0 keeps the stored one; a changed one must be free among the project's
        // live orders.
        order.SubNo = order.SubNo > 0 ? order.SubNo : old.SubNo;
        if (order.SubNo != old.SubNo) EnsureUniqueSubNo(connection, tx, old.ProjectId, order.SubNo, order.Id);
        // 订单编号没填就沿用原来的：编辑已有订单时不能因为没填编号就被改成草稿
        var no = string.IsNullOrWhiteSpace(order.OrderNo) ? null : order.OrderNo.Trim();
        // The project is always taken from the stored row, so an edit cannot move an order to
        // another project.
        order.ProjectId = old.ProjectId;
        // Draft means no number; otherwise the given number, then the stored one, then a fresh
        // one. Example: a non-draft edit with a blank number on a former draft gets a newly
        // generated number.
        order.OrderNo = order.IsDraft ? null : no ?? old.OrderNo ?? ProjectNoService.NextOrderNo(connection, tx, Today());
        // Uniqueness is checked only when the number actually changed.
        if (order.OrderNo is not null && order.OrderNo != old.OrderNo) EnsureUniqueOrderNo(connection, tx, order.OrderNo, order.Id);
        // IsDraft is recomputed from the final number, keeping flag and column consistent.
        order.IsDraft = order.OrderNo is null;
        var now = Db.Now();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText =
                "UPDATE ProjectOrder SET RowVersion = RowVersion + 1, OrderNo = $no, SubNo = $sub, OrderDate = $date, Material = $material, Finished = $finished, FinishedAt = $finishedAt, Note = $note, Extra = $extra, "
              + "DwgPath = $dwg, Progress = $progress, Stages = $stages, Parts = $parts, UpdatedAt = $now WHERE Id = $id";
            BindOrder(command, order);
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }
        WriteLines(connection, tx, order.Id, lines);
        // Given the old order, WriteStageInfo audits only the people and notes that changed.
        WriteStageInfo(connection, tx, now, order, old);

        // 逐字段记下改动
        foreach (var (field, before, after) in new[]
        {
            (nameof(ProjectOrder.OrderNo), old.OrderNo, order.OrderNo),
            (nameof(ProjectOrder.SubNo), old.SubNoText, order.SubNoText),
            (nameof(ProjectOrder.DwgPath), old.DwgPath, order.DwgPath),
            (nameof(ProjectOrder.OrderDate), Db.Format(old.OrderDate), Db.Format(order.OrderDate)),
            (nameof(ProjectOrder.Material), old.Material, order.Material),
            (nameof(ProjectOrder.Finished), old.Finished ? "1" : "0", order.Finished ? "1" : "0"),
            (nameof(ProjectOrder.FinishedAt), Db.Format(old.FinishedAt), Db.Format(order.FinishedAt)),
            (nameof(ProjectOrder.Note), old.Note, order.Note),
            (nameof(ProjectOrder.Progress), old.Progress, order.Progress),
            (nameof(ProjectOrder.Parts), old.Parts, order.Parts),
            ("明细", oldLines, DescribeLines(lines)),
        }.Concat(old.Extra.Keys.Union(order.Extra.Keys).Select(k => ("列:" + k, old.ExtraValue(k), order.ExtraValue(k))))
         .Concat(old.Stages.Keys.Union(order.Stages.Keys).Select(k => ("阶段:" + k, old.Stages.GetValueOrDefault(k), order.Stages.GetValueOrDefault(k)))).Where(x => Empty(x.Item2) != Empty(x.Item3)))
            Audit(connection, tx, now, "Order", order.Id, field, before, after);

        // The project's stages and status are resynchronised from the updated order.
        StageSync.Sync(connection, tx, order.ProjectId, StageOrder(connection, tx), true);
        // New version read inside the transaction and handed back to the caller.
        order.RowVersion = CurrentVersion(connection, tx, "ProjectOrder", order.Id);
        tx.Commit();
    }

    /// <summary>订单编号不能跟任何别的订单撞车 —— 不管那个订单是不是在回收站里。
    /// 一个软删除的订单在列表里看不见，但编号一旦用过就不再发给别的订单。</summary>
    private static void EnsureUniqueOrderNo(SqliteConnection connection, SqliteTransaction? tx, string orderNo, string selfId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // No IsDeleted filter, so numbers of deleted orders stay taken; selfId lets an order keep
        // its own number.
        command.CommandText = "SELECT COUNT(*) FROM ProjectOrder WHERE OrderNo = $no AND Id <> $id";
        command.Parameters.AddWithValue("$no", orderNo);
        command.Parameters.AddWithValue("$id", selfId);
        if ((long)command.ExecuteScalar()! > 0)
            throw new InvalidOperationException($"订单编号 {orderNo} 已经被别的订单用了（含已删除的订单），请换一个。");
    }

    /// <summary>
    /// Unlike order numbers, sub-numbers only need to be unique among live orders of the same
    /// project.
    /// </summary>
    private static void EnsureUniqueSubNo(SqliteConnection connection, SqliteTransaction? tx, string projectId, int subNo, string selfId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT COUNT(*) FROM ProjectOrder WHERE ProjectId = $p AND SubNo = $s AND Id <> $id AND IsDeleted = 0";
        command.Parameters.AddWithValue("$p", projectId);
        command.Parameters.AddWithValue("$s", subNo);
        command.Parameters.AddWithValue("$id", selfId);
        if ((long)command.ExecuteScalar()! > 0) throw new InvalidOperationException($"这个项目里已经有 {subNo}# 订单了，请换一个小号。");
    }

    /// <summary>
    /// The soft delete and the project resync run as two separate transactions.
    /// </summary>
    public void DeleteOrder(string id) { SetDeleted("ProjectOrder", id, true); SyncOrderProject(id); }

    /// <summary>
    /// Restoring a deleted order also triggers a resync of its project.
    /// </summary>
    public void RestoreOrder(string id) { SetDeleted("ProjectOrder", id, false); SyncOrderProject(id); }

    /// <summary>项目状态由活订单决定；删掉或恢复一张单会改变哪些活订单，项目也要跟着动。</summary>
    private void SyncOrderProject(string orderId)
    {
        // Runs after the delete or restore has committed, so the sync sees the new IsDeleted
        // value.
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        // GetOrder does not filter deleted orders, so the project id is still found right after a
        // delete.
        var order = GetOrder(connection, tx, orderId);
        if (order is not null) StageSync.Sync(connection, tx, order.ProjectId, StageOrder(connection, tx), true);
        tx.Commit();
    }

    /// <summary>
    /// Replaces all lines of an order: it deletes them, then inserts the named ones with Seq from
    /// 1. Lines with a blank name are dropped, and a blank kind is stored as "其他".
    /// </summary>
    private static void WriteLines(SqliteConnection connection, SqliteTransaction? tx, string orderId, IReadOnlyList<OrderLine> lines)
    {
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "DELETE FROM OrderLine WHERE OrderId = $id";
            delete.Parameters.AddWithValue("$id", orderId);
            delete.ExecuteNonQuery();
        }
        var seq = 0;
        foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l.ItemName)))
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText =
                "INSERT INTO OrderLine (Id, OrderId, Seq, Kind, ItemName, Qty, Unit, UnitPrice, Amount, AmountManual, Note) "
              + "VALUES ($id, $order, $seq, $kind, $name, $qty, $unit, $price, $amount, $manual, $note)";
            command.Parameters.AddWithValue("$id", line.Id);
            command.Parameters.AddWithValue("$order", orderId);
            // Pre-increment makes the first stored line Seq 1.
            command.Parameters.AddWithValue("$seq", ++seq);
            command.Parameters.AddWithValue("$kind", string.IsNullOrWhiteSpace(line.Kind) ? "其他" : line.Kind);
            command.Parameters.AddWithValue("$name", line.ItemName.Trim());
            command.Parameters.AddWithValue("$qty", Db.Value(line.Qty));
            command.Parameters.AddWithValue("$unit", Db.Value(line.Unit?.Trim()));
            command.Parameters.AddWithValue("$price", Db.Value(line.UnitPrice));
            // Amount is stored as REAL; the read side converts it back to decimal.
            command.Parameters.AddWithValue("$amount", (double)line.Amount);
            command.Parameters.AddWithValue("$manual", line.AmountManual ? 1 : 0);
            command.Parameters.AddWithValue("$note", Db.Value(line.Note?.Trim()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Joins the named lines' descriptions; with none it returns null, so an order with no lines
    /// compares as empty in the audit.
    /// </summary>
    private static string? DescribeLines(IEnumerable<OrderLine> lines)
    {
        var text = string.Join("；", lines.Where(l => !string.IsNullOrWhiteSpace(l.ItemName)).Select(l => l.Describe()));
        return text.Length == 0 ? null : text;
    }

    // ---------- 单价记录 ----------

    public IReadOnlyList<PriceRecord> GetPriceHistory()
    {
        // Every line of live orders becomes a price record carrying the project's customer and the
        // order date; orders of deleted projects are not excluded.
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            "SELECT l.ItemName, l.Kind, l.Unit, l.UnitPrice, p.CustomerId, o.OrderDate "
          + "FROM OrderLine l JOIN ProjectOrder o ON o.Id = l.OrderId JOIN Project p ON p.Id = o.ProjectId "
          + "WHERE o.IsDeleted = 0";
        using var reader = cmd.ExecuteReader();
        var result = new List<PriceRecord>();
        while (reader.Read())
            result.Add(new PriceRecord(reader.GetString(0), reader.GetString(1), Db.Text(reader, "Unit"),
                Db.MoneyOrNull(reader, "UnitPrice", 4), Db.Text(reader, "CustomerId"), Db.Date(reader, "OrderDate")));
        return result;
    }

    /// <summary>
    /// Column definitions are stored with enum values written as names and non-ASCII text
    /// unescaped.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ColumnJson = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public const string OrderColumnsKey = "OrderColumns";

    /// <summary>
    /// Stored column definitions, falling back to the defaults when the setting is missing, corrupt
    /// or null; a stored empty list is returned as empty.
    /// </summary>
    public IReadOnlyList<OrderColumnDef> GetOrderColumns()
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
        command.Parameters.AddWithValue("$key", OrderColumnsKey);
        if (command.ExecuteScalar() is string json)
        {
            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<OrderColumnDef>>(json, ColumnJson);
                if (parsed is not null) return parsed;
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }
        return OrderColumnDef.Defaults();
    }

    public void SaveOrderColumns(IReadOnlyList<OrderColumnDef> columns)
    {
        // Drops unnamed columns and keeps the first definition for each trimmed name; options are
        // trimmed, emptied ones removed, and exact duplicates dropped.
        var cleaned = columns
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name.Trim())
            .Select(g => g.First())
            .Select(c => new OrderColumnDef
            {
                Name = c.Name.Trim(),
                Type = c.Type,
                Options = c.Options.Select(o => o.Trim()).Where(o => o.Length > 0).Distinct().ToList(),
            })
            .ToList();
        // SaveSetting audits the change when the JSON differs.
        SaveSetting(OrderColumnsKey, System.Text.Json.JsonSerializer.Serialize(cleaned, ColumnJson));
    }

    /// <summary>
    /// Moves an extra-field key on every order, deleted ones included, with a version bump and
    /// audit entry per changed order; the column definitions setting itself is not changed here.
    /// </summary>
    public void RenameOrderColumn(string oldName, string newName)
    {
        if (oldName == newName) return;
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        var changed = new List<(string Id, string Old, string New)>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Id, Extra FROM ProjectOrder";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                var old = Db.Text(reader, "Extra");
                var extra = ExtraJson.Parse(old);
                // Orders without the old key are left untouched.
                if (!extra.Remove(oldName, out var value)) continue;
                // An existing value under the new name is replaced by the moved one.
                extra[newName] = value;
                changed.Add((reader.GetString(0), old, ExtraJson.Format(extra)));
            }
        }
        var now = Db.Now();
        // Updates run after the reader has been closed.
        foreach (var (id, old, after) in changed)
        {
            using var update = connection.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE ProjectOrder SET RowVersion = RowVersion + 1, Extra = $v, UpdatedAt = $now WHERE Id = $id";
            update.Parameters.AddWithValue("$v", Db.Value(after));
            update.Parameters.AddWithValue("$now", now);
            update.Parameters.AddWithValue("$id", id);
            update.ExecuteNonQuery();
            Audit(connection, tx, now, "Order", id, "Extra", old, after);
        }
        tx.Commit();
    }

    // ---------- 收款 / 结算 ----------

    /// <summary>项目上的"结算金额"：真值在那条自动记的结算记录上。没记过返回 null。</summary>
    public decimal? GetSettledAmount(string projectId)
        => GetSettlements(projectId).FirstOrDefault(s => s.Note?.StartsWith(AutoSettleMark, StringComparison.Ordinal) == true)?.Amount;

    /// <summary>改项目上的"结算金额"。金额为空就把自动记的结算和补记的回款一起去掉 ——
    /// 应收不记，就是不结算，回款别的入口还各记各的。</summary>
    public void ApplySettledAmount(string projectId, DateOnly date, decimal? amount)
    {
        // Each save and delete below runs in its own transaction, so the steps of this method do
        // not commit together.
        var autoSettlement = GetSettlements(projectId).FirstOrDefault(s => IsAutoSettle(s.Note));
        var payments = GetPayments(projectId);
        var autoPayment = payments.FirstOrDefault(p => IsAutoSettle(p.Note));
        // A null amount removes both the auto settlement and the auto payment, leaving manually
        // entered records alone.
        if (amount is not { } target)
        {
            if (autoSettlement is not null) DeleteSettlement(autoSettlement.Id);
            // 补记的整张回款金额对不上结算金额了，留着就是多算的应收
            if (autoPayment is not null) DeletePayment(autoPayment.Id);
            return;
        }

        // The existing auto settlement is reused so there is never more than one; a new one starts
        // at version 0 and is inserted.
        var settlement = autoSettlement ?? new Settlement { ProjectId = projectId };
        settlement.Date = date;
        settlement.Amount = target;
        settlement.Note = AutoSettleMark + "清账时填写的结算金额";
        SaveSettlement(settlement);
        // Only manually entered payments count as paid. Example: a target of 1000 with 600 paid
        // gives an auto payment of 400; with 1200 paid, the difference is -200 and any auto
        // payment is removed.
        var paid = payments.Where(p => !IsAutoSettle(p.Note)).Sum(p => p.Amount);
        var diff = target - paid;
        if (diff > 0)
        {
            // The existing auto payment is reused and its amount adjusted.
            var payment = autoPayment ?? new Payment { ProjectId = projectId, Account = "清账" };
            payment.Date = date;
            payment.Amount = diff;
            payment.Note = AutoSettleMark + "补记：清账金额减去已登记的回款";
            SavePayment(payment);
        }
        else if (autoPayment is not null)
            DeletePayment(autoPayment.Id);
    }

    /// <summary>
    /// Live settlements of one project by date, then creation time.
    /// </summary>
    public IReadOnlyList<Settlement> GetSettlements(string projectId)
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, ProjectId, OrderId, Date, Amount, Note, RowVersion FROM Settlement WHERE ProjectId = $p AND IsDeleted = 0 ORDER BY Date, CreatedAt";
        command.Parameters.AddWithValue("$p", projectId);
        using var reader = command.ExecuteReader();
        var items = new List<Settlement>();
        while (reader.Read())
            items.Add(new Settlement
            {
                Id = reader.GetString(0),
                ProjectId = reader.GetString(1),
                OrderId = Db.Text(reader, "OrderId"),
                Date = Db.Date(reader, "Date")!.Value,
                Amount = Db.Money(reader, "Amount"),
                Note = Db.Text(reader, "Note"),
                RowVersion = Db.Version(reader),
            });
        return items;
    }

    /// <summary>
    /// Writes back the version returned after the save, so the object can be saved again.
    /// </summary>
    public void SaveSettlement(Settlement s)
        => s.RowVersion = SaveMoney("Settlement", s.Id, s.ProjectId, s.OrderId, s.Date, s.Amount, null, s.Note, s.RowVersion);

    public void DeleteSettlement(string id) => SetDeleted("Settlement", id, true);

    /// <summary>
    /// A null project id returns live payments of all projects.
    /// </summary>
    public IReadOnlyList<Payment> GetPayments(string? projectId)
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, ProjectId, OrderId, Date, Amount, Account, Note, RowVersion FROM Payment WHERE IsDeleted = 0" +
            (projectId is null ? "" : " AND ProjectId = $p") + " ORDER BY Date, CreatedAt";
        if (projectId is not null) command.Parameters.AddWithValue("$p", projectId);
        using var reader = command.ExecuteReader();
        var items = new List<Payment>();
        while (reader.Read())
            items.Add(new Payment
            {
                Id = reader.GetString(0),
                ProjectId = reader.GetString(1),
                OrderId = Db.Text(reader, "OrderId"),
                Date = Db.Date(reader, "Date")!.Value,
                Amount = Db.Money(reader, "Amount"),
                Account = Db.Text(reader, "Account"),
                Note = Db.Text(reader, "Note"),
                RowVersion = Db.Version(reader),
            });
        return items;
    }

    /// <summary>
    /// Same pattern as SaveSettlement, with the account included.
    /// </summary>
    public void SavePayment(Payment p)
        => p.RowVersion = SaveMoney("Payment", p.Id, p.ProjectId, p.OrderId, p.Date, p.Amount, p.Account, p.Note, p.RowVersion);

    public void DeletePayment(string id) => SetDeleted("Payment", id, true);

    /// <summary>
    /// Shared insert-or-update for settlements and payments. An existing row (deleted ones
    /// included) means update with a version check; no row means insert. Each real change gets two
    /// audit entries, one on the record and one on its project, and the new version is returned.
    /// </summary>
    private long SaveMoney(string table, string id, string projectId, string? orderId, DateOnly date, decimal amount, string? account, string? note, long rowVersion = 0)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();

        string? before = null;
        long current = 0;
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            // Only the payment table has an Account column, so it is selected only there.
            read.CommandText = $"SELECT Date, Amount, OrderId, Note, RowVersion{(table == "Payment" ? ", Account" : "")} FROM {table} WHERE Id = $id";
            read.Parameters.AddWithValue("$id", id);
            using var reader = read.ExecuteReader();
            if (reader.Read())
            {
                // The stored values are flattened into the same one-line text that Line builds for
                // the new values, so the two can be compared directly.
                before = Line(Db.Text(reader, "Date"), Db.Money(reader, "Amount"), Db.Text(reader, "OrderId"), table == "Payment" ? Db.Text(reader, "Account") : null, Db.Text(reader, "Note"));
                current = Db.Version(reader);
            }
        }
        // Version checking applies only to existing rows.
        if (before is not null) CheckVersion(connection, tx, table == "Payment" ? "回款记录" : "结算记录", id, rowVersion, current);

        var now = Db.Now();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            var isPayment = table == "Payment";
            command.CommandText = before is null
                ? $"INSERT INTO {table} (Id, ProjectId, OrderId, Date, Amount, Note{(isPayment ? ", Account" : "")}, CreatedAt, UpdatedAt) " +
                  $"VALUES ($id, $p, $o, $d, $a, $n{(isPayment ? ", $acc" : "")}, $now, $now)"
                : $"UPDATE {table} SET RowVersion = RowVersion + 1, OrderId = $o, Date = $d, Amount = $a, Note = $n{(isPayment ? ", Account = $acc" : "")}, " +
                  $"UpdatedAt = $now WHERE Id = $id";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$p", projectId);
            command.Parameters.AddWithValue("$o", Db.Value(orderId));
            // Dates are stored as yyyy-MM-dd text.
            command.Parameters.AddWithValue("$d", date.ToString(Db.DateFormat));
            command.Parameters.AddWithValue("$a", (double)amount);
            command.Parameters.AddWithValue("$n", Db.Value(note?.Trim()));
            // $acc is bound for both tables; the settlement SQL never references it.
            command.Parameters.AddWithValue("$acc", Db.Value(account?.Trim()));
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }

        // The new values are formatted the same way as the stored ones.
        var after = Line(date.ToString(Db.DateFormat), amount, orderId, account, note);
        // An unchanged save writes no audit entries.
        if (before != after)
        {
            Audit(connection, tx, now, table, id, before is null ? "(新建)" : "(修改)", before, after);
            // The project-level entry puts money changes into the project's own history, which
            // GetAudit reads by project id.
            Audit(connection, tx, now, "Project", projectId, table == "Payment" ? "回款" : "结算", before, after);
        }
        var result = CurrentVersion(connection, tx, table, id);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Upserts one setting and logs the before and after text when they differ, all in one
    /// transaction.
    /// </summary>
    private void SaveSetting(string key, string value)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        string? before;
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
            read.Parameters.AddWithValue("$key", key);
            before = read.ExecuteScalar() as string;
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "INSERT INTO Settings (Key, Value) VALUES ($key, $value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.ExecuteNonQuery();
        }
        if (before != value) Audit(connection, tx, Db.Now(), "Settings", key, key, before, value);
        tx.Commit();
    }

    /// <summary>
    /// Matches the auto-settle mark at the start of a note; null notes return false.
    /// </summary>
    internal static bool IsAutoSettle(string? note) => note?.StartsWith(AutoSettleMark, StringComparison.Ordinal) == true;

    /// <summary>
    /// Builds a one-line money description: date, then the amount with up to two decimals (1200.50
    /// prints as "1200.5", 1200.00 as "1200"), then " 订单:" and the order id, the account, and the
    /// trimmed note, each only when present.
    /// </summary>
    internal static string Line(string date, decimal amount, string? orderId, string? account, string? note)
        => $"{date} {amount:0.##}{(orderId is null ? "" : " 订单:" + orderId)}{(account is null ? "" : " " + account)}{(string.IsNullOrWhiteSpace(note) ? "" : " " + note.Trim())}";

    // ---------- 读取 ----------

    private static ProjectOrder ReadOrder(SqliteDataReader reader)
    {
        // Fields are read by name, so the method serves both the wide list query and the
        // single-order query.
        return new ProjectOrder
        {
            Id = reader.GetString(reader.GetOrdinal("Id")),
            OrderNo = Db.Text(reader, "OrderNo"),
            ProjectId = reader.GetString(reader.GetOrdinal("ProjectId")),
            SubNo = (int)reader.GetInt64(reader.GetOrdinal("SubNo")),
            OrderDate = Db.Date(reader, "OrderDate"),
            Material = Db.Text(reader, "Material"),
            Finished = reader.GetInt64(reader.GetOrdinal("Finished")) != 0,
            FinishedAt = Db.Date(reader, "FinishedAt"),
            Note = Db.Text(reader, "Note"),
            Extra = ExtraJson.Parse(Db.Text(reader, "Extra")),
            DwgPath = Db.Text(reader, "DwgPath"),
            Progress = Db.Text(reader, "Progress"),
            Stages = ExtraJson.Parse(Db.Text(reader, "Stages")),
            Parts = Db.Text(reader, "Parts"),
            IsDraft = Db.Text(reader, "OrderNo") is null,
            IsDeleted = reader.GetInt64(reader.GetOrdinal("IsDeleted")) != 0,
            CreatedAt = Db.Time(reader, "CreatedAt"),
            UpdatedAt = Db.Time(reader, "UpdatedAt"),
            RowVersion = Db.Version(reader),
        };
    }

    /// <summary>
    /// Binds every order parameter shared by INSERT and UPDATE; the UPDATE simply leaves $project
    /// unused.
    /// </summary>
    private static void BindOrder(SqliteCommand command, ProjectOrder o)
    {
        command.Parameters.AddWithValue("$id", o.Id);
        command.Parameters.AddWithValue("$no", Db.Value(o.OrderNo));
        command.Parameters.AddWithValue("$project", o.ProjectId);
        command.Parameters.AddWithValue("$sub", o.SubNo);
        command.Parameters.AddWithValue("$date", Db.Value(o.OrderDate));
        command.Parameters.AddWithValue("$material", Db.Value(o.Material?.Trim()));
        command.Parameters.AddWithValue("$finished", o.Finished ? 1 : 0);
        command.Parameters.AddWithValue("$finishedAt", Db.Value(o.FinishedAt));
        command.Parameters.AddWithValue("$note", Db.Value(o.Note?.Trim()));
        command.Parameters.AddWithValue("$extra", Db.Value(ExtraJson.Format(o.Extra)));
        command.Parameters.AddWithValue("$dwg", Db.Value(o.DwgPath?.Trim()));
        command.Parameters.AddWithValue("$progress", Db.Value(o.Progress?.Trim()));
        command.Parameters.AddWithValue("$stages", Db.Value(ExtraJson.Format(o.Stages)));
        // Parts is stored from the part list via TagText.JoinParts, not from the raw Parts text.
        command.Parameters.AddWithValue("$parts", Db.Value(TagText.JoinParts(o.PartList)));
    }

    /// <summary>按订单编号一次取出全部明细行。</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<OrderLine>> GetAllOrderLines()
    {
        // Every line in the table grouped by order id, in Seq order, including lines of deleted
        // orders.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT OrderId, Id, Kind, ItemName, Qty, Unit, UnitPrice, Amount, AmountManual, Note FROM OrderLine ORDER BY OrderId, Seq";
        var result = new Dictionary<string, List<OrderLine>>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetString(0);
            if (!result.TryGetValue(id, out var list)) result[id] = list = [];
            list.Add(new OrderLine
            {
                Id = reader.GetString(1),
                Kind = reader.GetString(2),
                ItemName = reader.GetString(3),
                Qty = Db.MoneyOrNull(reader, "Qty", 4),
                Unit = Db.Text(reader, "Unit"),
                UnitPrice = Db.MoneyOrNull(reader, "UnitPrice", 4),
                Amount = Db.Money(reader, "Amount"),
                AmountManual = reader.GetInt64(8) != 0,
                Note = Db.Text(reader, "Note"),
            });
        }
        // The lists are exposed as read-only views keyed by order id.
        return result.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<OrderLine>)kv.Value);
    }

    /// <summary>取出全部未删除的结算记录，按日期排序。</summary>
    public IReadOnlyList<Settlement> GetAllSettlements()
    {
        // Live settlements of all projects by date.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, ProjectId, OrderId, Date, Amount, Note, RowVersion FROM Settlement WHERE IsDeleted = 0 ORDER BY Date";
        using var reader = command.ExecuteReader();
        var items = new List<Settlement>();
        while (reader.Read())
            items.Add(new Settlement
            {
                Id = reader.GetString(0),
                ProjectId = reader.GetString(1),
                OrderId = Db.Text(reader, "OrderId"),
                Date = Db.Date(reader, "Date")!.Value,
                Amount = Db.Money(reader, "Amount"),
                Note = Db.Text(reader, "Note"),
                RowVersion = Db.Version(reader),
            });
        return items;
    }

    // ---------- 板件清单存档 ----------

    public IReadOnlyList<PieceArchive> GetPieceArchives(string orderId)
    {
        // Live piece-list archives of one order, newest first; headers and rows are stored as JSON
        // text.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, OrderId, ImportedAt, Title, DrawingPath, Headers, Rows FROM PieceArchive WHERE OrderId = $o AND IsDeleted = 0 ORDER BY ImportedAt DESC";
        command.Parameters.AddWithValue("$o", orderId);
        using var reader = command.ExecuteReader();
        var result = new List<PieceArchive>();
        while (reader.Read())
        {
            result.Add(new PieceArchive
            {
                Id = reader.GetString(0),
                OrderId = reader.GetString(1),
                ImportedAt = Db.Time(reader, "ImportedAt"),
                Title = Db.Text(reader, "Title") ?? "",
                DrawingPath = Db.Text(reader, "DrawingPath") ?? "",
                Headers = JsonSerializer.Deserialize<List<string>>(reader.GetString(5)) ?? [],
                Rows = JsonSerializer.Deserialize<List<List<string>>>(reader.GetString(6)) ?? [],
            });
        }
        return result;
    }

    /// <summary>
    /// Stores a new archive as its own row (it never updates an existing one) and logs it on the
    /// order.
    /// </summary>
    public void SavePieceArchive(PieceArchive archive)
    {
        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        // Relaxed escaping keeps non-ASCII header and cell text unescaped in the stored JSON.
        var options = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "INSERT INTO PieceArchive (Id, OrderId, ImportedAt, Title, DrawingPath, Headers, Rows) VALUES ($id, $o, $at, $t, $d, $h, $r)";
            command.Parameters.AddWithValue("$id", archive.Id);
            command.Parameters.AddWithValue("$o", archive.OrderId);
            // ImportedAt is stored in the same text format the other timestamps use.
            command.Parameters.AddWithValue("$at", archive.ImportedAt.ToString(Db.TimeFormat));
            command.Parameters.AddWithValue("$t", Db.Value(archive.Title));
            command.Parameters.AddWithValue("$d", Db.Value(archive.DrawingPath));
            command.Parameters.AddWithValue("$h", JsonSerializer.Serialize(archive.Headers, options));
            command.Parameters.AddWithValue("$r", JsonSerializer.Serialize(archive.Rows, options));
            command.ExecuteNonQuery();
        }
        // The audit entry goes under the order id, so it appears in the order's history.
        Audit(connection, tx, Db.Now(), "Order", archive.OrderId, "板件清单", null, $"存档 {archive.PieceCount} 块、{archive.Rows.Count} 行（{archive.DrawingPath}）");
        tx.Commit();
    }

    /// <summary>
    /// Soft delete through the shared path; the audit entity is "PieceArchive".
    /// </summary>
    public void DeletePieceArchive(string id) => SetDeleted("PieceArchive", id, true);

    // ---------- 单价表 ----------

    public IReadOnlyList<PriceItem> GetPriceItems()
    {
        // The price table in saved order.
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Kind, Name, Unit, Price, Note FROM PriceItem ORDER BY Seq";
        using var reader = command.ExecuteReader();
        var result = new List<PriceItem>();
        while (reader.Read())
        {
            result.Add(new PriceItem
            {
                Id = reader.GetString(0),
                Kind = reader.GetString(1),
                Name = reader.GetString(2),
                Unit = Db.Text(reader, "Unit"),
                Price = Db.MoneyOrNull(reader, "Price", 4),
                Note = Db.Text(reader, "Note"),
            });
        }
        return result;
    }

    /// <summary>
    /// Replaces the whole price table with the named items, in list order. Kind, name, price and
    /// unit are audited as one text before and after; note changes are not audited.
    /// </summary>
    public void SavePriceItems(IReadOnlyList<PriceItem> items)
    {
        var cleaned = items.Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList();
        // Each item is described as "Kind:Name price/unit" and items are joined with "；". Example:
        // kind K, name N, price 12.50, unit U give "K:N 12.5/U".
        string Describe(IEnumerable<PriceItem> list) => string.Join("；",
            list.Select(i => $"{i.Kind}:{i.Name.Trim()} {i.Price:0.##}/{i.Unit}"));

        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();
        string before;
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT Kind, Name, Unit, Price FROM PriceItem ORDER BY Seq";
            using var reader = read.ExecuteReader();
            var old = new List<PriceItem>();
            while (reader.Read())
            {
                old.Add(new PriceItem { Kind = reader.GetString(0), Name = reader.GetString(1), Unit = Db.Text(reader, "Unit"), Price = Db.MoneyOrNull(reader, "Price", 4) });
            }
            before = Describe(old);
        }
        // A hard delete, followed by a full reinsert in the new order.
        using (var del = connection.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM PriceItem";
            del.ExecuteNonQuery();
        }
        var seq = 0;
        foreach (var item in cleaned)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "INSERT INTO PriceItem (Id, Seq, Kind, Name, Unit, Price, Note) VALUES ($id, $seq, $kind, $name, $unit, $price, $note)";
            command.Parameters.AddWithValue("$id", item.Id);
            // Seq starts at 1 and follows the cleaned list.
            command.Parameters.AddWithValue("$seq", ++seq);
            // A blank kind is stored as "加工".
            command.Parameters.AddWithValue("$kind", string.IsNullOrWhiteSpace(item.Kind) ? "加工" : item.Kind.Trim());
            command.Parameters.AddWithValue("$name", item.Name.Trim());
            command.Parameters.AddWithValue("$unit", Db.Value(item.Unit?.Trim()));
            command.Parameters.AddWithValue("$price", Db.Value(item.Price));
            command.Parameters.AddWithValue("$note", Db.Value(item.Note?.Trim()));
            command.ExecuteNonQuery();
        }
        var after = Describe(cleaned);
        if (before != after) Audit(connection, tx, Db.Now(), "Settings", "PriceItem", "单价表", before, after);
        tx.Commit();
    }

    // ---------- 环节默认人员 ----------

    private static readonly System.Text.Json.JsonSerializerOptions RuleJson = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Per-stage people rules, with an empty map when the setting is missing, corrupt or null.
    /// </summary>
    public IReadOnlyDictionary<string, StagePeopleRule> GetStageRules()
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
        command.Parameters.AddWithValue("$key", "StagePeopleRules");
        if (command.ExecuteScalar() is string json)
        {
            try
            {
                var rules = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, StagePeopleRule>>(json, RuleJson);
                // Rebuilt with an ordinal comparer, because the deserialised dictionary does not
                // carry the one used elsewhere.
                if (rules is not null) return new Dictionary<string, StagePeopleRule>(rules, StringComparer.Ordinal);
            }
            catch (System.Text.Json.JsonException) { }
        }
        return new Dictionary<string, StagePeopleRule>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Saves the rules with trimmed stage names (blank ones dropped) and trimmed, de-duplicated
    /// default people.
    /// </summary>
    public void SaveStageRules(IReadOnlyDictionary<string, StagePeopleRule> rules)
    {
        var cleaned = rules
            .Where(kv => kv.Key.Trim().Length > 0)
            .ToDictionary(kv => kv.Key.Trim(), kv => new StagePeopleRule
            {
                Record = kv.Value.Record,
                Defaults = kv.Value.Defaults.Select(p => p.Trim()).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).ToList(),
            }, StringComparer.Ordinal);
        SaveSetting("StagePeopleRules", System.Text.Json.JsonSerializer.Serialize(cleaned, RuleJson));
    }

    /// <summary>一次捞出每张单每个环节的"谁做的"和"说明"，填进刚读出来的订单。</summary>
    private static void LoadStageInfo(SqliteConnection connection, SqliteTransaction? tx, IReadOnlyDictionary<string, ProjectOrder> orders, string? onlyOrderId = null)
    {
        // People rows are attached only to orders in the map and only for stages the order still
        // has dates for; Seq keeps the stored order of people within a stage.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "SELECT OrderId, Stage, Person FROM OrderStagePerson"
                + (onlyOrderId is null ? "" : " WHERE OrderId = $id") + " ORDER BY OrderId, Stage, Seq";
            if (onlyOrderId is not null) command.Parameters.AddWithValue("$id", onlyOrderId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (orders.TryGetValue(reader.GetString(0), out var o) && o.Stages.ContainsKey(reader.GetString(1)))
                    (o.StagePeople.TryGetValue(reader.GetString(1), out var list) ? list : o.StagePeople[reader.GetString(1)] = []).Add(reader.GetString(2));
        }
        // Notes follow the same filter, one note per stage.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "SELECT OrderId, Stage, Note FROM OrderStageNote" + (onlyOrderId is null ? "" : " WHERE OrderId = $id");
            if (onlyOrderId is not null) command.Parameters.AddWithValue("$id", onlyOrderId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (orders.TryGetValue(reader.GetString(0), out var o) && o.Stages.ContainsKey(reader.GetString(1)))
                    o.StageNotes[reader.GetString(1)] = reader.GetString(2);
        }
    }

    /// <summary>把人员和说明写回去，只动真的有记录的环节。</summary>
    private static void WriteStageInfo(SqliteConnection connection, SqliteTransaction? tx, string now, ProjectOrder order, ProjectOrder? old)
    {
        // Clears both people and notes for the order, then rewrites them from the object, so the
        // object is the complete truth for its stage info.
        foreach (var table in new[] { "OrderStagePerson", "OrderStageNote" })
        {
            using var clear = connection.CreateCommand();
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM " + table + " WHERE OrderId = $id";
            clear.Parameters.AddWithValue("$id", order.Id);
            clear.ExecuteNonQuery();
        }
        // 阶段时间清空了，人员和说明就没有落脚处了
        foreach (var stage in order.StagePeople.Keys.ToList()) if (!order.Stages.ContainsKey(stage)) order.StagePeople.Remove(stage);
        // Keys are copied with ToList so entries can be removed while iterating; stages without a
        // date lose their people and notes.
        foreach (var stage in order.StageNotes.Keys.ToList()) if (!order.Stages.ContainsKey(stage)) order.StageNotes.Remove(stage);
        // People are trimmed and de-duplicated per stage, with Seq restarting at 0 for each stage.
        foreach (var (stage, people) in order.StagePeople)
        {
            var seq = 0;
            foreach (var person in people.Select(p => p.Trim()).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal))
            {
                using var command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = "INSERT INTO OrderStagePerson (OrderId, Stage, Person, Seq) VALUES ($id, $stage, $person, $seq)";
                command.Parameters.AddWithValue("$id", order.Id);
                command.Parameters.AddWithValue("$stage", stage);
                command.Parameters.AddWithValue("$person", person);
                command.Parameters.AddWithValue("$seq", seq++);
                command.ExecuteNonQuery();
            }
        }
        // Blank notes are not stored.
        foreach (var (stage, note) in order.StageNotes.Where(kv => kv.Value.Trim().Length > 0))
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "INSERT INTO OrderStageNote (OrderId, Stage, Note) VALUES ($id, $stage, $note)";
            command.Parameters.AddWithValue("$id", order.Id);
            command.Parameters.AddWithValue("$stage", stage);
            command.Parameters.AddWithValue("$note", note.Trim());
            command.ExecuteNonQuery();
        }
        // With no previous order, an empty one stands in for the comparison, so every entry is
        // logged as added.
        var before = old ?? new ProjectOrder();
        foreach (var stage in before.StagePeople.Keys.Union(order.StagePeople.Keys))
        {
            // People are compared as joined text, so only changes in who or in what order are
            // logged.
            var a = TagText.JoinParts(before.PeopleOf(stage));
            var b = TagText.JoinParts(order.PeopleOf(stage));
            if (a != b) Audit(connection, tx, now, "Order", order.Id, "人员:" + stage, a, b);
        }
        // One entry per stage whose note text changed.
        foreach (var stage in before.StageNotes.Keys.Union(order.StageNotes.Keys))
            if (before.NoteOf(stage) != order.NoteOf(stage)) Audit(connection, tx, now, "Order", order.Id, "说明:" + stage, before.NoteOf(stage), order.NoteOf(stage));
    }

    /// <summary>
    /// Removes people and notes for the given stages of one order; PushStagesToOrder calls it for
    /// stages that no longer exist on the order.
    /// </summary>
    private static void DropStageInfo(SqliteConnection connection, SqliteTransaction? tx, string orderId, IEnumerable<string> stages)
    {
        foreach (var stage in stages)
            foreach (var table in new[] { "OrderStagePerson", "OrderStageNote" })
            {
                using var command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = "DELETE FROM " + table + " WHERE OrderId = $id AND Stage = $stage";
                command.Parameters.AddWithValue("$id", orderId);
                command.Parameters.AddWithValue("$stage", stage);
                command.ExecuteNonQuery();
            }
    }

    /// <summary>改名要一起跟过来，不然那次的分工和说明就落在旧名字下，再也读不着。</summary>
    private static void RenameStageInfo(SqliteConnection connection, SqliteTransaction? tx, string oldStage, string newStage)
    {
        // Renames a stage in both tables. UPDATE OR IGNORE skips rows whose new key already
        // exists; the DELETE then removes those leftovers under the old name.
        foreach (var table in new[] { "OrderStagePerson", "OrderStageNote" })
        {
            // 同一张单若新旧名字都有记录，UPDATE OR IGNORE 会跳过撞主键的那几行，
            // 剩下的旧名字记录随后删掉。
            using (var moved = connection.CreateCommand())
            {
                moved.Transaction = tx;
                // Example: an order with person P under both the old and the new stage keeps only
                // the new-stage row.
                moved.CommandText = "UPDATE OR IGNORE " + table + " SET Stage = $new WHERE Stage = $old";
                moved.Parameters.AddWithValue("$new", newStage);
                moved.Parameters.AddWithValue("$old", oldStage);
                moved.ExecuteNonQuery();
            }
            using var clear = connection.CreateCommand();
            clear.Transaction = tx;
            // Runs after the move, so only the rows that collided remain to delete.
            clear.CommandText = "DELETE FROM " + table + " WHERE Stage = $old";
            clear.Parameters.AddWithValue("$old", oldStage);
            clear.ExecuteNonQuery();
        }
    }

    /// <summary>人员改名：订单环节上的分工和账号映射里的人名一起改，
    /// 每张受影响的订单记一条审计。</summary>
    private static void RenamePerson(SqliteConnection connection, SqliteTransaction? tx, string now, string oldName, string newName)
    {
        // Affected order/stage pairs are collected before the rename so the audit can list each
        // one.
        var changes = new List<(string Id, string Stage)>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT OrderId, Stage FROM OrderStagePerson WHERE Person = $old";
            read.Parameters.AddWithValue("$old", oldName);
            using var reader = read.ExecuteReader();
            while (reader.Read()) changes.Add((reader.GetString(0), reader.GetString(1)));
        }
        using (var move = connection.CreateCommand())
        {
            move.Transaction = tx;
            // Collisions are skipped when the new name is already assigned to the same order and
            // stage.
            move.CommandText = "UPDATE OR IGNORE OrderStagePerson SET Person = $new WHERE Person = $old";
            move.Parameters.AddWithValue("$new", newName);
            move.Parameters.AddWithValue("$old", oldName);
            move.ExecuteNonQuery();
        }
        using (var drop = connection.CreateCommand())
        {
            drop.Transaction = tx;
            // Removes the collided rows still carrying the old name.
            drop.CommandText = "DELETE FROM OrderStagePerson WHERE Person = $old";
            drop.Parameters.AddWithValue("$old", oldName);
            drop.ExecuteNonQuery();
        }
        using (var account = connection.CreateCommand())
        {
            account.Transaction = tx;
            // Both statements in this text run in one ExecuteNonQuery, applying the same
            // move-then-clean pattern to the account mapping.
            account.CommandText = "UPDATE OR IGNORE PersonAccount SET Person = $new WHERE Person = $old;\nDELETE FROM PersonAccount WHERE Person = $old;";
            account.Parameters.AddWithValue("$new", newName);
            account.Parameters.AddWithValue("$old", oldName);
            account.ExecuteNonQuery();
        }
        // One entry per order and stage, so an order that had the person in two stages gets two
        // entries.
        foreach (var (id, stage) in changes)
        {
            Audit(connection, tx, now, "Order", id, "人员:" + stage, oldName, newName);
        }
    }

    // ---------- 自定义统计 ----------

    private static readonly System.Text.Json.JsonSerializerOptions StatJson = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Stored custom statistics, or an empty list when the setting is missing, corrupt or null.
    /// </summary>
    public IReadOnlyList<CustomStat> GetCustomStats()
    {
        using var connection = _db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
        command.Parameters.AddWithValue("$key", CustomStatsKey);
        if (command.ExecuteScalar() is string json)
        {
            try { return System.Text.Json.JsonSerializer.Deserialize<List<CustomStat>>(json, StatJson) ?? []; }
            catch (System.Text.Json.JsonException) { }
        }
        return [];
    }

    public void SaveCustomStats(IReadOnlyList<CustomStat> stats)
    {
        // Drops unnamed entries and, unlike the column definitions, keeps the last entry for each
        // trimmed name; metrics are de-duplicated.
        var cleaned = stats
            .Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .GroupBy(s => s.Name.Trim()).Select(g => g.Last())
            .Select(s => new CustomStat { Name = s.Name.Trim(), GroupBy = s.GroupBy, Metrics = s.Metrics.Distinct().ToList() })
            .ToList();
        // Stored through SaveSetting, which audits the change.
        SaveSetting(CustomStatsKey, System.Text.Json.JsonSerializer.Serialize(cleaned, StatJson));
    }
}
