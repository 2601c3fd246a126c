/*
 * Shows a modal dialog that asks for a stage's date and returns a Result, or null when it is
 * closed without choosing. Ask builds the window, shows or hides the people and note areas
 * depending on whether StageInfo is passed, and preselects the date. Save_Click and Remove_Click
 * fill _result and set DialogResult, which ends ShowDialog. BuildPeople rebuilds the people check
 * boxes, and Chosen reads back the ticked ones.
 */
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

/// <summary>改某道工序日期的小窗口：选日期、取消打勾。
/// 传入 <see cref="StageInfo"/> 时还能一并改负责人和说明（取消打勾则不管这两项）。</summary>
public partial class DateMarkWindow
{
    /// <summary>
    /// Remove true means clear the stage's date, and then Date is null, People is empty and Note is
    /// null.
    /// </summary>
    public sealed record Result(DateOnly? Date, bool Remove, IReadOnlyList<string> People, string? Note);

    /// <summary>调出来时顺便带上这个状态的人员/说明。</summary>
    public sealed record StageInfo(string Stage, IReadOnlyList<string> People, string? Note);

    private Result? _result;
    /// <summary>
    /// Whether the people panel is in use; when it is false, Save_Click returns an empty people
    /// list.
    /// </summary>
    private bool _withPeople;

    private DateMarkWindow() => InitializeComponent();

    /// <param name="caption">窗口里说明的那道工序名。</param>
    /// <param name="currentDate">现有日期（yyyy-MM-dd）；为空表示这道工序还没做。</param>
    /// <param name="removeText">去掉日期那个按钮上写什么（如“取消维板”）。</param>
    /// <param name="title">窗口标题/日期框上面的字样（如“维板日期”“贴纸日期”）。</param>
    /// <param name="info">传入时同时编辑这道工序的负责人和说明。</param>
    public static Result? Ask(Window owner, string caption, string? currentDate,
                              string removeText = "取消打勾", string? title = null, StageInfo? info = null)
    {
        var win = new DateMarkWindow { Owner = owner };
        win.CaptionText.Text = caption;
        win.RemoveButton.Content = removeText;
        if (title is not null)
        {
            win.DateLabel.Content = title;
            win.Title = title;
        }
        bool blank = string.IsNullOrWhiteSpace(currentDate);

        if (info is null)
        {
            win.PeopleLabel.Visibility = win.PeoplePanel.Visibility = Visibility.Collapsed;
            win.NoteLabel.Visibility = win.NoteBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            win.Title = info.Stage;
            var rule = StagePeopleRule.Of(App.StageRules, info.Stage);
            // People are edited when the rule asks for recording, or when the stage already has
            // people, so existing names stay visible and editable.
            win._withPeople = rule.Record || info.People.Count > 0;
            if (win._withPeople)
            {
                // An existing date or existing people keep the stored names; only a stage not yet
                // done with nobody recorded starts with the rule's default people ticked.
                win.BuildPeople(!blank || info.People.Count > 0 ? info.People : rule.Defaults);
            }
            else
            {
                win.PeopleLabel.Visibility = win.PeoplePanel.Visibility = Visibility.Collapsed;
            }
            win.NoteBox.Text = info.Note ?? "";
        }

        if (blank)
        {
            // 还没做过：不显示“去掉”按钮，主按钮改成“确定”。
            win.RemoveButton.Visibility = Visibility.Collapsed;
            win.SaveButton.Content = "确定";
            win.HintText.Text = "选好后点“确定”才会打勾；点“关闭”不打勾。所有改动都会记入修改记录。";
        }
        else
        {
            win.HintText.Text = info is null
                ? $"改日期后点“保存”；点错了可以“{removeText}”。所有改动都会记入修改记录。"
                : $"可以改日期、人员、说明后点“保存”；点错了可以“{removeText}”。所有改动都会记入修改记录。";
        }

        // TryParse fails on null or blank input, so an unmarked stage starts at today's date.
        win.DateBox.SelectedDate = System.DateTime.TryParse(currentDate, out var d) ? d : System.DateTime.Today;
        // Closing with the IsCancel button leaves DialogResult not true, so null means nothing
        // changed.
        return win.ShowDialog() == true ? win._result : null;
    }

    private void BuildPeople(IEnumerable<string> chosen)
    {
        var chosenList = chosen.ToList();
        PeoplePanel.Children.Clear();
        // Distinct keeps first-occurrence order, so the known list comes first and chosen names
        // not in it are appended after; only names in chosenList start ticked.
        foreach (var name in App.People.Concat(chosenList).Distinct())
            PeoplePanel.Children.Add(PersonBox(name, chosenList.Contains(name)));

        var other = new Button { Content = "其他…", MinWidth = 0, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 0, 4) };
        other.Click += (_, _) =>
        {
            var extra = InputWindow.Ask(this, "负责人员", "人员姓名（几个人用“、”分开）：", "");
            if (extra is { Length: > 0 })
            {
                var all = Chosen().ToList();
                // ASCII and full-width commas are turned into 、 before splitting, e.g. "A,B，C"
                // becomes "A、B、C".
                all.AddRange(TagText.SplitParts(extra.Replace(',', '、').Replace('，', '、')));
                BuildPeople(all);
            }
        };
        PeoplePanel.Children.Add(other);

        var manage = new Button
        {
            Content = "设置…", MinWidth = 0, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 4),
            ToolTip = "到“设置 → 人员”里增删改人员名单、各状态的默认人员"
        };
        manage.Click += (_, _) =>
        {
            // Ticks are captured before the settings dialog so they survive the reload; the panel
            // is only rebuilt if that dialog returns true.
            var keep = Chosen().ToList();
            var dlg = new SettingsWindow { Owner = this };
            dlg.SelectTab("人员");
            if (dlg.ShowDialog() == true)
            {
                App.ReloadLists();
                BuildPeople(keep);
            }
        };
        PeoplePanel.Children.Add(manage);
    }

    private static CheckBox PersonBox(string name, bool isChecked) => new()
    {
        Content = name, IsChecked = isChecked, Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center
    };

    private IEnumerable<string> Chosen() => PeoplePanel.Children.OfType<CheckBox>()
        .Where(c => c.IsChecked == true).Select(c => (string)c.Content!);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DateBox.SelectedDate is not { } date) { MessageBox.Show(this, "请选择日期。", Title); return; }
        var note = NoteBox.Text.Trim();
        // The note is trimmed and an empty note becomes null, e.g. "  " gives null.
        _result = new Result(DateOnly.FromDateTime(date), false,
            _withPeople ? Chosen().ToList() : Array.Empty<string>(), note.Length == 0 ? null : note);
        DialogResult = true;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // People and note are not sent back on remove, whatever the boxes show.
        _result = new Result(null, true, Array.Empty<string>(), null);
        DialogResult = true;
    }
}
