/*
 * Plans and creates a new project's folder under the project root: root\yyyy年\yyyyMMdd-名称,
 * which FolderImporter reads back as the same name and date. The Excel template is copied as
 * 名称-报价单.xlsx so that FileLocator.ResolveExcel finds it by its naming rule, and the DWG
 * template as 名称.dwg. A template named in the settings wins; otherwise the newest file in the
 * project root whose name holds 模板 is used.
 */
namespace CydaRel.Core;

/// <summary>新建项目要建的目录和要复制的模板（模板为 null = 没找到，不复制）。</summary>
public sealed record NewProjectPlan(
    string FolderPath, string? ExcelTemplate, string ExcelTarget, string? DwgTemplate, string DwgTarget);

public static class ProjectCreator
{
    /// <summary>Windows 文件名里不能用的字符。</summary>
    static readonly char[] BadChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>名称能不能当目录名；能就返回 null，不能就返回原因。</summary>
    public static string? ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "项目名称不能为空。";
        if (name.IndexOfAny(BadChars) >= 0 || name.Any(char.IsControl))
            return "项目名称不能包含 \\ / : * ? \" < > | 这些字符。";
        if (name.EndsWith('.')) return "项目名称不能以“.”结尾。";
        return null;
    }

    public static NewProjectPlan Plan(AppSettings settings, string name, DateOnly date, int year)
    {
        var folder = Path.Combine(settings.RootPath, $"{year}年", $"{date:yyyyMMdd}-{name}");
        var excel = Template(settings.NewProjectExcelTemplate, FileLocator.ExcelFiles(settings.RootPath));
        var dwg = Template(settings.NewProjectDwgTemplate, FileLocator.DwgFiles(settings.RootPath));
        return new NewProjectPlan(folder,
            excel, Path.Combine(folder, name + FileLocator.QuoteSuffix + (excel != null ? Path.GetExtension(excel) : ".xlsx")),
            dwg, Path.Combine(folder, name + ".dwg"));
    }

    /// <summary>建目录，再按勾选复制模板；目标文件已存在时抛 IOException。</summary>
    public static void Execute(NewProjectPlan plan, bool copyExcel, bool copyDwg)
    {
        Directory.CreateDirectory(plan.FolderPath);
        if (copyExcel && plan.ExcelTemplate != null) File.Copy(plan.ExcelTemplate, plan.ExcelTarget);
        if (copyDwg && plan.DwgTemplate != null) File.Copy(plan.DwgTemplate, plan.DwgTarget);
    }

    /// <summary>The FileLocator lists come newest first.</summary>
    static string? Template(string? chosen, IEnumerable<FileInfo> rootFiles)
        => !string.IsNullOrWhiteSpace(chosen) ? (File.Exists(chosen) ? chosen : null)
            : rootFiles.FirstOrDefault(f => f.Name.Contains("模板", StringComparison.Ordinal))?.FullName;
}
