/*
 * Turns text pasted from a spreadsheet into quote lines or price-list items. ParseRows splits the
 * text into rows and cells, honouring quoted cells. Map then matches the first row's headers
 * against a field table, or falls back to mapping by position from a chosen start column. The
 * result is one key→text dictionary per data row. ToLines and ToPriceItems build records from
 * those dictionaries, and Number reads the leading number from quantity, price and amount cells.
 */
using System.Globalization;
using System.Text;

namespace CydaRel.Core;

/// <summary>
/// 从 Excel / WPS 粘贴表格，按「原始列标题」自动对齐列。
/// 不是「第 N 列填第 N 列」——几乎没人会从第一列粘起，
/// 所以按标题找列，标题认不出来再退到偏移对齐。
/// </summary>
public static class TablePaste
{
    /// <summary>一种报价明细可以粘贴出来的列。</summary>
    public sealed record Field(string Key, params string[] Headers);

    /// <summary>报价明细可识别的列。新增一列只需要往这里加一项。</summary>
    public static readonly Field[] LineFields =
    {
        new("kind", "类型", "类别", "分类"),
        new("name", "名称", "项目", "品名", "材料", "材料名称", "加工", "加工名称", "加工项目", "规格名称"),
        new("qty", "数量", "面积", "长度", "延米", "工程量"),
        new("unit", "单位"),
        new("price", "单价", "预设单价", "价格"),
        new("amount", "金额", "小计", "合价", "总价"),
        new("note", "备注", "说明"),
    };

    /// <summary>加工项目（价格库）需要的列。没有「数量」——价格库只存单价。</summary>
    public static readonly Field[] PriceFields =
    {
        new("kind", "类型", "类别", "分类"),
        new("name", "名称", "加工名称", "项目", "品名", "材料", "材料名称"),
        new("unit", "单位"),
        new("price", "单价", "预设单价", "价格"),
        new("note", "备注", "说明"),
    };

    /// <summary>
    /// 拆成行 → 单元格两级表。照 RFC 4180 解析：
    /// 引号里的 Tab / 换行是内容的一部分；「""」是引号本身。
    /// </summary>
    public static List<List<string>> ParseRows(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        // When quoted is set, tabs, newlines and carriage returns are kept as cell content until a
        // closing quote.
        var quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // A doubled quote inside quotes yields one literal quote. The index skips the
                // second quote so it does not close the cell.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
                continue;
            }
            switch (c)
            {
                case '\r':
                    continue;        // \r\n 在 \n 那里处理；老 Mac 的孤零零 \r 也直接丢掉
                // A quote opens quoting only at the very start of a cell; a quote in mid-cell is
                // kept as a literal character.
                case '"' when cell.Length == 0:
                    quoted = true;
                    continue;
                case '\t':
                    row.Add(cell.ToString()); cell.Clear();
                    continue;
                // A newline ends both the cell and the row, so a row keeps its trailing empty
                // cells.
                case '\n':
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row); row = new List<string>();
                    continue;
            }
            cell.Append(c);
        }
        // This flushes a final row that has no trailing newline. After a trailing newline both
        // cell and row are empty, so no extra row appears.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        // Every cell is trimmed, including quoted ones, and rows whose cells are all empty are
        // dropped.
        return rows.Select(r => r.Select(x => x.Trim()).ToList()).Where(r => r.Any(x => x.Length > 0)).ToList();
    }

    /// <summary>
    /// 把表格按表头对齐到字段。第一行认得 ≥2 个表头，就按表头对齐（没写的字段跳过）；
    /// 否则整块粘贴从 <paramref name="startColumn"/> 这一列开始、按位置对齐。
    /// </summary>
    public static List<Dictionary<string, string>> Map(string text, IReadOnlyList<Field> fields, int startColumn = 0)
    {
        // Empty or blank-only text gives an empty list.
        var rows = ParseRows(text);
        if (rows.Count == 0) return new();

        // Each header cell is cleaned and must equal one of a field's aliases exactly. When
        // aliases overlap, the earliest field in the table wins.
        var headerKeys = rows[0].Select(h => fields.FirstOrDefault(f => f.Headers.Contains(Clean(h)))?.Key).ToList();
        int[] columns;                                  // 每一格 → 字段下标（-1 跳过）
        // Header mode needs at least two recognised headers, and one of them must be the name
        // column. Otherwise the first row is treated as data.
        if (headerKeys.Count(k => k != null) >= 2 && headerKeys.Contains("name"))
        {
            // Header cells that are not recognised map to -1, so their column is ignored in every
            // row.
            columns = headerKeys.Select(k => k == null ? -1 : Array.FindIndex(fields.ToArray(), f => f.Key == k)).ToArray();
            rows.RemoveAt(0);                            // 表头是标题，不是数据
        }
        else
        {
            // In positional mode, column i maps to field startColumn + i. With LineFields and
            // startColumn 1, the first pasted column becomes "name" and the second becomes "qty".
            // Columns beyond the field table map to -1.
            var width = rows.Max(r => r.Count);
            columns = Enumerable.Range(0, width).Select(i => startColumn + i < fields.Count ? startColumn + i : -1).ToArray();
        }

        var result = new List<Dictionary<string, string>>();
        foreach (var r in rows)
        {
            var d = new Dictionary<string, string>();
            // Cells past the mapped width and empty cells are skipped. If two columns map to the
            // same key, the first non-empty one is kept.
            for (int i = 0; i < r.Count && i < columns.Length; i++)
                if (columns[i] >= 0 && r[i].Length > 0 && !d.ContainsKey(fields[columns[i]].Key))
                    d[fields[columns[i]].Key] = r[i];
            // Rows where nothing was mapped are dropped. So are total rows whose name is "合计",
            // "小计" or "总计".
            if (d.Count > 0 && d.GetValueOrDefault("name") is not ("合计" or "小计" or "总计"))
                result.Add(d);
        }
        return result;
    }

    /// <summary>表头去掉空白、全角括号及其后的说明，便于认表头：「面积（㎡）」→「面积」。</summary>
    private static string Clean(string header) =>
        header.Replace(" ", "").Replace("　", "").Replace("（", "(").Split('(')[0];

    /// <summary>
    /// 量 / 单价认的是「开头那一段数字」，后面带单位也行：「8.5㎡」「12.50/米」「¥2,300」都能读。
    /// 认不出来返回 null，不瞎填。
    /// </summary>
    public static decimal? Number(string? text)
    {
        // Null, empty or whitespace-only text returns null rather than 0.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Thousands separators and yuan signs are removed first, so "¥2,300" becomes "2300".
        var s = text.Trim().Replace(",", "").Replace("，", "").Replace("¥", "").Replace("￥", "");
        int end = 0;
        while (end < s.Length && (char.IsDigit(s[end]) || s[end] is '+' or '-' or '.')) end++;
        // Only the leading run of digits, signs and dots is parsed, so "8.5㎡" reads as 8.5. Text
        // that does not start with a number, such as "约8", or a run like "1-2", fails TryParse and
        // returns null. The invariant culture makes '.' the decimal point.
        return decimal.TryParse(s[..end], NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>报价明细：认不出类型的行按这个名单判——已知加工名按「加工」（加工是预设项，认得出），其余面积类单位按「材料」。</summary>
    public static List<OrderLine> ToLines(string text, int startColumn, Func<string, string?> knownKind)
    {
        var lines = new List<OrderLine>();
        foreach (var d in Map(text, LineFields, startColumn))
        {
            var name = d.GetValueOrDefault("name") ?? "";
            // A row without a name is skipped even if it has other cells.
            if (string.IsNullOrWhiteSpace(name)) continue;
            var unit = d.GetValueOrDefault("unit");
            // A kind written in the table is used only if it appears in OrderLine.Kinds. Otherwise
            // the knownKind callback decides, and if that returns null, an exact area unit from
            // this short list gives "材料" and anything else gives "加工".
            var kind = d.GetValueOrDefault("kind") is { } k && OrderLine.Kinds.Contains(k)
                ? k
                : knownKind(name) ?? (unit is "㎡" or "m2" or "平方" or "平米" ? "材料" : "加工");
            var qty = Number(d.GetValueOrDefault("qty"));
            var price = Number(d.GetValueOrDefault("price"));
            var calc = OrderLine.Calc(qty, price);
            // A table amount overrides calc after rounding to 2 places. AmountManual is set only
            // when such an amount is present and differs from calc.
            var amount = Number(d.GetValueOrDefault("amount"));
            lines.Add(new OrderLine
            {
                Kind = kind, ItemName = name, Qty = qty, Unit = unit, UnitPrice = price,
                // 表里没写金额：用数量×单价算。算不出来（缺数量或单价）才是 0
                Amount = amount is { } a ? Math.Round(a, 2, MidpointRounding.AwayFromZero) : calc,
                AmountManual = amount is { } am && Math.Round(am, 2, MidpointRounding.AwayFromZero) != calc,
                Note = d.GetValueOrDefault("note"),
            });
        }
        // Lines keep the order of the pasted rows, minus the rows that were skipped.
        return lines;
    }

    /// <summary>加工项目（价格库）。</summary>
    public static List<PriceItem> ToPriceItems(string text, int startColumn) =>
        Map(text, PriceFields, startColumn)
            .Where(i => !string.IsNullOrWhiteSpace(i.GetValueOrDefault("name")))
            .Select(i => new PriceItem
            {
                Kind = i.GetValueOrDefault("kind") is { } k && OrderLine.Kinds.Contains(k) ? k : "加工",
                Name = i["name"],
                Unit = i.GetValueOrDefault("unit"),
                Price = Number(i.GetValueOrDefault("price")),
                Note = i.GetValueOrDefault("note"),
            }).ToList();
}
