/*
 * Holds one stage's editable rule: whether it is recorded (on by default) and its default cell
 * text.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

/// <summary>工程ごとのルールの編集用</summary>
public sealed class StageRuleEdit
{
    public string Stage { get; set; } = "";
    public bool Record { get; set; } = true;
    public string Defaults { get; set; } = "";
}
