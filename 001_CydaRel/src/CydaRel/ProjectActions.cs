/*
 * File actions shared by the pages. Each action first runs CheckFolder, which warns and returns
 * false when the project folder is missing. Finding files is left to Core.FileLocator, opening
 * them to Shell.Open, and choosing among several to PickWindow. The class also builds DWG menus,
 * whose linked drawing is listed first, and formats money.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Core = CydaRel.Core;

namespace CydaRel;

/// <summary>项目级的文件操作（打开 Excel / DWG / PDF、挑关联文件）和一些显示工具，各个页面共用。</summary>
internal static class ProjectActions
{
    private const string Title = "HS 订单管理系统";

    public static bool FolderExists(string folder) => Directory.Exists(folder);

    public static void OpenFolder(Window owner, string folder)
    {
        if (CheckFolder(owner, folder)) Shell.Open(folder);
    }

    public static string? OpenExcel(Window owner, Core.Project project)
    {
        if (!CheckFolder(owner, project.FolderPath)) return null;

        // A file that already resolves is opened directly, and null is returned because no new
        // choice was made.
        var path = Core.FileLocator.ResolveExcel(project.FolderPath, project.ExcelPath);
        if (path != null)
        {
            Shell.Open(path);
            return null;
        }

        var files = Core.FileLocator.ExcelFiles(project.FolderPath);
        if (files.Count == 0) { MessageBox.Show(owner, "项目目录第一层没有 Excel 文件。", Title); return null; }
        path = PickWindow.Pick(owner, "选择这个项目要打开的 Excel（会记住选择，可在编辑里修改）", files);
        if (path != null) Shell.Open(path);
        // Non-null only when the user just picked a file, so the caller can tell a fresh choice
        // apart from an open or a cancel.
        return path;
    }

    public static void OpenLatestDwg(Window owner, string folder)
    {
        if (!CheckFolder(owner, folder)) return;
        var file = Core.FileLocator.ProjectDwg(folder);
        if (file == null) { MessageBox.Show(owner, "项目目录（含子文件夹）里没有 DWG 文件。", Title); return; }
        Shell.Open(file.FullName);
    }

    /// <summary>从项目里挑一个 DWG（含子文件夹、显示相对路径），用作订单的关联文件。</summary>
    public static string? PickDwg(Window owner, string folder)
    {
        if (!CheckFolder(owner, folder)) return null;
        var files = Core.FileLocator.AllDwgFiles(folder);
        if (files.Count == 0) { MessageBox.Show(owner, "项目目录（含子文件夹）里没有 DWG 文件。", Title); return null; }
        return PickWindow.Pick(owner, "选择这个订单对应的 DWG（包括子文件夹）", files, f => Relative(folder, f));
    }

    /// <summary>
    /// Labels a file by its path below the project folder, plus its last-write time.
    /// </summary>
    private static string Relative(string folder, FileInfo file) => $"{Path.GetRelativePath(folder, file.FullName)}　（{file.LastWriteTime:yyyy-MM-dd HH:mm}）";

    public static void OpenPdf(Window owner, string folder)
    {
        if (!CheckFolder(owner, folder)) return;
        var files = Core.FileLocator.PdfFiles(folder);
        if (files.Count == 0) { MessageBox.Show(owner, "项目目录（含 PDF 子目录）没有 PDF 文件。", Title); return; }
        // Opens only the first entry FileLocator returns.
        Shell.Open(files[0].FullName);
    }

    /// <summary>项目里所有 DWG 的菜单项（含子文件夹）；linked 给订单的关联文件时，那一项排第一并加标记。</summary>
    public static IEnumerable<Control> DwgMenuItems(string folder, string? linked = null)
    {
        // A missing folder yields an empty list rather than a locator call.
        var files = !Directory.Exists(folder) ? (IReadOnlyList<FileInfo>)[] : Core.FileLocator.AllDwgFiles(folder);
        // The sort key is false for the linked file, and false orders before true. The sort is
        // stable, so the other files keep their order. The match ignores case.
        if (linked != null) files = files.OrderBy(f => !string.Equals(f.FullName, Path.GetFullPath(linked), StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var file in files)
        {
            var path = file.FullName;
            var isLinked = linked != null && string.Equals(path, Path.GetFullPath(linked), StringComparison.OrdinalIgnoreCase);
            var item = new MenuItem { Header = (isLinked ? "★ 关联：" : "") + Relative(folder, file) };
            if (isLinked) item.FontWeight = FontWeights.Bold;
            item.Click += (_, _) => Shell.Open(path);
            yield return item;
        }
        // The method is an iterator, so this placeholder is only reached during enumeration. It is
        // disabled, and its text tells a missing folder apart from a folder with no drawings.
        if (files.Count == 0) yield return new MenuItem { Header = Directory.Exists(folder) ? "（没有 DWG 文件）" : "（目录不存在）", IsEnabled = false };
    }

    /// <summary>按钮点一下弹出这些菜单项。</summary>
    public static void ShowDwgMenu(Button button, string folder, string? linked = null)
    {
        // Anchors the menu to the button and opens it right away, without attaching it as the
        // button's context menu.
        var menu = new ContextMenu { PlacementTarget = button };
        foreach (var item in DwgMenuItems(folder, linked)) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    public static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // Wraps the action so callers can build menu entries without writing event handlers.
        item.Click += (_, _) => action();
        return item;
    }

    private static bool CheckFolder(Window owner, string folder)
    {
        // Shows the folder path and says how to reassign it in the project's edit dialog.
        if (Directory.Exists(folder)) return true;
        MessageBox.Show(owner, "项目目录不存在：\n" + folder + "\n\n可以在项目的“编辑”里重新指定目录。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>钱：带千分位，0 显示成空白。</summary>
    public static string Money(decimal value) => value == 0 ? "" : value.ToString("#,0.##");
}
