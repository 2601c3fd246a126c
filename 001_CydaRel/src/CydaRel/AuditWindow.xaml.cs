/*
 * Shows the change history of one or more objects in a single list, newest first. Each id's
 * entries come from Repository.GetAudit and are labelled with that object's caption. Internal
 * field names are translated through FieldNames, and the two boolean fields are shown as 是/否.
 */
using System.Windows;
using Core = CydaRel.Core;

namespace CydaRel;

public partial class AuditWindow : Window
{
    public AuditWindow(string caption, IEnumerable<(string Id, string Caption)> ids)
    {
        InitializeComponent();
        CaptionText.Text = caption;
        // Entries from all ids are merged before sorting, so changes to different objects
        // interleave by time.
        List<Row> rows =
        [
            .. ids.SelectMany(x => App.Repository.GetAudit(x.Id).Select(a => new Row(a.At, x.Caption,
                Friendly(a.Field), Show(a.Field, a.OldValue), Show(a.Field, a.NewValue)))).OrderByDescending(r => r.At),
        ];
        Grid.ItemsSource = rows;
    }

    /// <summary>
    /// Field names not listed here are shown as stored.
    /// </summary>
    private static readonly Dictionary<string, string> FieldNames = new()
    {
        ["ProjectNo"] = "序号", ["Name"] = "项目名称", ["CustomerId"] = "客户", ["OrderDate"] = "日期",
        ["FolderPath"] = "目录", ["ExcelPath"] = "Excel", ["Tags"] = "标签", ["Status"] = "状态",
        ["Settled"] = "清账", ["SettledAt"] = "结算日期", ["SettledNote"] = "清账备注", ["Note"] = "备注",
        ["OrderNo"] = "订单编号", ["Material"] = "材料", ["Parts"] = "部位",
        ["Finished"] = "已出货", ["FinishedAt"] = "出货日期", ["DwgPath"] = "关联DWG",
        ["Extra"] = "进度列", ["Stages"] = "阶段",
    };

    /// <summary>记录里存的是内部列名，展示时翻成中文；"阶段:"、"列:"、"字段:" 开头的原样展示</summary>
    private static string Friendly(string field) =>
        field.StartsWith("阶段:") || field.StartsWith("列:") || field.StartsWith("字段:")
            ? field
            : FieldNames.GetValueOrDefault(field, field);

    /// <summary>布尔列内部存 0 / 1，展示时翻成是 / 否</summary>
    private static string Show(string field, string value) =>
        field is "Settled" or "Finished" ? value == "1" ? "是" : value == "0" ? "否" : value : value;

    /// <summary>
    /// The XAML columns bind to these property names, so renaming one empties its column without
    /// any compile error.
    /// </summary>
    private sealed record Row(DateTime At, string What, string Field, string Old, string New);
}
