/*
 * Merges incoming drawing-tool lines into an order's line list in place. Lines are matched to
 * earlier drawing-tool lines by kind and name, new ones are inserted in a contiguous block, and
 * leftover old ones are removed, while all other lines stay where they are.
 */
namespace CydaRel.Core;

/// <summary>把 QDD 的明细合入主清单：同名同类只刷数量·单位；
/// 带来的明细里没有的 QDD 行删掉；Excel 行整组留着。</summary>
public static class QddLineMerge
{
    public const string QddNote = "来自QDD";

    public sealed record Result(IReadOnlyList<LineItem> Added, int Updated, int Removed);

    /// <summary>按备注识别（QDD 带来的行全部标 来自QDD），而不是按类别码。</summary>
    public static bool IsFromQdd(LineItem line) => string.Equals(line.Note?.Trim(), QddNote, StringComparison.Ordinal);

    /// <summary><paramref name="insertAt"/> 只在清单里一行 QDD 都没有时生效。</summary>
    public static Result Merge(IList<LineItem> lines, IReadOnlyList<OrderLine> incoming, int insertAt)
    {
        // 先攥住旧的 QDD 行。
        var old = lines.Where(IsFromQdd).ToList();
        int updated = 0;
        var added = new List<LineItem>();
        var matched = new HashSet<LineItem>();
        // New lines go right after the last existing drawing-tool line. Otherwise they go at
        // insertAt clamped to the list, so insertAt 9 on a 5-line list becomes 5.
        int at = old.Count > 0 ? lines.IndexOf(old[^1]) + 1 : Math.Clamp(insertAt, 0, lines.Count);

        foreach (var l in incoming)
        {
            // 先到先得——两行同名同类各占一行。
            var hit = old.FirstOrDefault(p => !matched.Contains(p) && p.Kind == l.Kind && p.ItemName == l.ItemName);
            if (hit is not null)
            {
                matched.Add(hit);
                // && binds tighter than ||, so a unit change counts only when the incoming unit is
                // non-null. A null unit never overwrites the existing one.
                if (hit.Qty != l.Qty || hit.Unit != l.Unit && l.Unit is not null)
                {
                    hit.Qty = l.Qty; hit.Unit = l.Unit ?? hit.Unit;
                    updated++;
                }
            }
            else
            {
                var fresh = LineItem.From(l);
                lines.Insert(Math.Min(at, lines.Count), fresh);
                // The position is recomputed from the inserted line's actual index, so consecutive
                // new lines stay in incoming order.
                at = lines.IndexOf(fresh) + 1;
                added.Add(fresh);
            }
        }
        int removed = 0;
        // Old drawing-tool lines that no incoming line claimed are removed only after all
        // insertions. Lines with any other note are never touched.
        foreach (var p in old.Where(p => !matched.Contains(p)))
        { lines.Remove(p); removed++; }
        return new Result(added, updated, removed);
    }
}
