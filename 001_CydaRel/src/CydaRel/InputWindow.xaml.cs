/*
 * Asks for one line of text in a modal dialog and returns it trimmed, or null on cancel.
 */
using System.Windows;

namespace CydaRel;

/// <summary>一个标题 + 一个框 + “确定/取消”来要一行文字。</summary>
public partial class InputWindow
{
    private InputWindow() => InitializeComponent();

    /// <summary>返回输入的文字（去掉首尾空白）；取消返回 null。</summary>
    public static string? Ask(Window owner, string title, string prompt, string value = "")
    {
        var window = new InputWindow { Owner = owner, Title = title };
        window.PromptText.Text = prompt;
        window.ValueBox.Text = value;
        // Focus and select-all after loading, so typing replaces the initial value.
        window.Loaded += (_, _) =>
        {
            window.ValueBox.Focus();
            window.ValueBox.SelectAll();
        };
        // Only cancel gives null; confirming an empty box returns an empty string.
        return window.ShowDialog() == true ? window.ValueBox.Text.Trim() : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
