/*
 * Modal dialog that lets the user choose one file from a list. Pick builds the dialog, shows it
 * and returns the chosen file's full path. It returns null on cancel, on close, or when nothing is
 * selected. Each file is wrapped in a Choice, whose ToString supplies the text the list box shows.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace CydaRel;

/// <summary>让用户从一组文件里选一个（打开 Excel / 挑关联 DWG 用）。取消返回 null。</summary>
public partial class PickWindow
{
    private sealed record Choice(string Path, string Text)
    {
        public override string ToString() => Text;
    }

    private PickWindow(string prompt, IEnumerable<FileInfo> files, Func<FileInfo, string>? text)
    {
        InitializeComponent();
        PromptText.Text = prompt;
        // The default label is the file name plus its last-write time.
        text ??= f => $"{f.Name}　（{f.LastWriteTime:yyyy-MM-dd HH:mm}）";
        List.ItemsSource = files.Select(f => new Choice(f.FullName, text(f))).ToList();
        // Preselects the first file so Enter, through the default button, confirms at once.
        List.SelectedIndex = 0;
        Loaded += (_, _) => List.Focus();
    }

    public static string? Pick(Window owner, string prompt, IEnumerable<FileInfo> files, Func<FileInfo, string>? text = null)
    {
        var window = new PickWindow(prompt, files, text) { Owner = owner };
        return window.ShowDialog() == true && window.List.SelectedItem is Choice choice ? choice.Path : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With no selection the dialog stays open.
        if (List.SelectedItem != null) DialogResult = true;
    }

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Ok_Click(sender, e);
}
