/*
 * Turns a shared order column definition into editable text fields and back. From shows the kind
 * by its display name and joins the choices with a full-width comma. ToDef trims the name, maps
 * the display name back to its kind, and splits the choices with TagText.Split.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfSep = System.Windows.Controls.Separator;

namespace CydaRel;

/// <summary>
/// 共有スキーマの列の編集用
/// </summary>
public sealed class OrderColumnEdit
{
    public static readonly string[] TypeNames = Enum.GetValues<OrderColumnType>()
        .Select(OrderColumnDef.TypeName).ToArray();

    /// <summary>
    /// With keepName false, OrigName stays null.
    /// </summary>
    public static OrderColumnEdit From(OrderColumnDef def, bool keepName = true) => new()
    {
        OrigName = keepName ? def.Name : null,
        Name = def.Name,
        TypeName = OrderColumnDef.TypeName(def.Type),
        OptionsText = string.Join("，", def.Options),
    };

    public OrderColumnDef ToDef() => new()
    {
        Name = Name.Trim(),
        Type = Enum.GetValues<OrderColumnType>()
            .First(t => OrderColumnDef.TypeName(t) == TypeName),
        Options = TagText.Split(OptionsText).ToList(),
    };

    /// <summary>編集前の名前（変更検知用）</summary>
    public string? OrigName { get; init; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A new row starts as single-select.
    /// </summary>
    public string TypeName { get; set; } = OrderColumnDef.TypeName(OrderColumnType.Choice);
    public string OptionsText { get; set; } = "";
}
