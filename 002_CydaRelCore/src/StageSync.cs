/*
 * Derives a project's stages from its orders' stage records. `Derive` keeps the stages that every
 * order has reached, each with its latest date. `Sync` reads the non-deleted orders inside the
 * caller's transaction, derives the stages, picks the status, and writes both back to the project
 * row.
 */
using Microsoft.Data.Sqlite;

namespace CydaRel.Core;

/// <summary>
/// 项目阶段和项目记录的阶段同步。
///
/// 记录记在各个订单上，项目列表和日历显示的状态却是一个单值——哪个阶段算"当前"。
/// 规则：某个阶段要所有订单都到了才算项目到了，当前阶段是按阶段顺序排最靠后的那个。
/// </summary>
public static class StageSync
{
    /// <summary>
    /// <paramref name="orders"/> 每个元素是一个订单的阶段记录（阶段 → 实际完成日期）。
    /// 返回的字典里是所有订单都到过了的阶段，日期取最晚的一个。
    /// </summary>
    public static Dictionary<string, string> Derive(IReadOnlyList<IReadOnlyDictionary<string, string>> orders)
    {
        Dictionary<string, string> done = new(StringComparer.Ordinal);
        if (orders.Count == 0) return done;
        // Only the first order's keys need checking, since a kept stage must appear in every
        // order. If one order has 下料 and 折弯 and another has only 下料, only 下料 is kept.
        foreach (string stage in orders[0].Keys.Where(k => orders.All(o => o.ContainsKey(k))))
            done[stage] = orders.Select(o => o[stage]).Max(StringComparer.Ordinal)!;
        return done;
    }

    /// <summary>
    /// 按所有订单的记录重新算一遍项目的阶段和状态，写回 Stages 和 Status。
    /// 项目下没有订单时不动它——阶段要靠订单记录，建项目不算进度。
    /// </summary>
    internal static void Sync(SqliteConnection connection, SqliteTransaction tx, string projectId,
        IReadOnlyList<string> stageOrder, bool bumpVersion = true)
    {
        List<IReadOnlyDictionary<string, string>> orders = new();
        using (SqliteCommand cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT Stages FROM ProjectOrder WHERE ProjectId = $p AND IsDeleted = 0 ORDER BY SubNo";
            cmd.Parameters.AddWithValue("$p", projectId);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) orders.Add(ExtraJson.Parse(reader.IsDBNull(0) ? null : reader.GetString(0)));
        }
        // A project without orders keeps its existing stages and status.
        if (orders.Count == 0) return;

        Dictionary<string, string> done = Derive(orders);
        // The status is the last done stage in `stageOrder`. If none of the done stages is listed
        // there, the first done key is used, and if nothing is done the status is null.
        string? status = stageOrder.LastOrDefault(done.ContainsKey) ?? done.Keys.FirstOrDefault();
        using SqliteCommand update = connection.CreateCommand();
        update.Transaction = tx;
        // `RowVersion` is incremented only when `bumpVersion` is true.
        update.CommandText = bumpVersion
            ? "UPDATE Project SET RowVersion = RowVersion + 1, Stages = $s, Status = $st WHERE Id = $id"
            : "UPDATE Project SET Stages = $s, Status = $st WHERE Id = $id";
        update.Parameters.AddWithValue("$s", Db.Value(ExtraJson.Format(done)));
        update.Parameters.AddWithValue("$st", Db.Value(status));
        update.Parameters.AddWithValue("$id", projectId);
        update.ExecuteNonQuery();
    }
}
