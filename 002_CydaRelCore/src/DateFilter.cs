/*
 * Builds the labels for a date-range drop-down and turns a chosen label back into an inclusive
 * range from a first day to a last day. Choices lists fixed quick labels plus the years and months
 * present in the data. Range matches the quick labels by exact text, parses year and year-month
 * labels, and returns null for anything else, so its cases must stay in step with Quick.
 */
namespace CydaRel.Core;

/// <summary>"日期范围"筛选的枚举器：一个"选项"点开以后得到一个确定的日期范围（或"不限"）。</summary>
public static class DateFilter
{
    public const string All = "全部";
    public const string Custom = "自定义…";

    /// <summary>按数据里实际出现过的年/月拼出下拉的选项（没有数据的月份不出现）。</summary>
    public static List<string> Choices(IEnumerable<DateOnly> dates)
    {
        var list = dates.ToList();
        var items = new List<string> { All };
        items.AddRange(Quick);
        // Years and months are deduplicated and listed newest first; with no dates only All, the
        // quick labels and Custom remain.
        items.AddRange(list.Select(d => d.Year).Distinct().OrderDescending().Select(y => y + "年"));
        items.AddRange(list.Select(d => new DateOnly(d.Year, d.Month, 1)).Distinct().OrderDescending()
                           .Select(d => $"{d.Year}年{d.Month}月"));
        items.Add(Custom);
        return items;
    }

    /// <summary>"全部"→null；"本月/上月/本季/今年/去年/近12个月"按 <paramref name="today"/> 算出来；
    /// "2025年"/"2025年7月"解析成那一年/月。解析不出来（含"自定义…"）也是 null —— 调用方按 null 处理。</summary>
    public static (DateOnly From, DateOnly To)? Range(string? choice, DateOnly today)
    {
        var thisMonth = new DateOnly(today.Year, today.Month, 1);
        switch (choice)
        {
            case "本月":
                return (thisMonth, thisMonth.AddMonths(1).AddDays(-1));
            case "上月":
                return (thisMonth.AddMonths(-1), thisMonth.AddDays(-1));
            case "本季":
                // The quarter starts at the first month of today's quarter: month 8 gives
                // (7/3)·3+1 = 7, so the range covers months 7 to 9.
                var q = new DateOnly(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
                return (q, q.AddMonths(3).AddDays(-1));
            case "今年":
                return (new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31));
            case "去年":
                return (new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31));
            case "近12个月":
                // Eleven months back plus the current month make twelve whole months, ending on
                // this month's last day.
                return (thisMonth.AddMonths(-11), thisMonth.AddMonths(1).AddDays(-1));
        }
        if (choice is not null && choice.Contains('年'))
        {
            // A trailing 月 is trimmed before splitting on 年, so "Y年M月" yields two parts and "Y年"
            // one. The year must be 1901–2999 and the month 1–12, otherwise null results.
            var parts = choice.TrimEnd('月').Split('年', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1 && int.TryParse(parts[0], out var y) && y is > 1900 and < 3000)
            {
                if (parts.Length == 1)
                    return (new DateOnly(y, 1, 1), new DateOnly(y, 12, 31));
                if (int.TryParse(parts[1], out var m) && m is >= 1 and <= 12)
                {
                    var first = new DateOnly(y, m, 1);
                    return (first, first.AddMonths(1).AddDays(-1));
                }
            }
        }
        return null;
    }

    /// <summary>"近12个月"这类最常用的下拉项，和数据里有没有数据无关（点了就有反馈，不会空）。</summary>
    public static readonly string[] Quick = ["本月", "上月", "本季", "今年", "去年", "近12个月"];
}
