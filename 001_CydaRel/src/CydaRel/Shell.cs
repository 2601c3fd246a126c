/*
 * Opens a file or folder with the program the system associates with it, and only shows a warning
 * when the path does not exist.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace CydaRel;

/// <summary>没有 Excel 也能开（交给系统关联的程序）。</summary>
internal static class Shell
{
    public static void Open(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            System.Windows.MessageBox.Show("找不到：\n" + path, "打开", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
