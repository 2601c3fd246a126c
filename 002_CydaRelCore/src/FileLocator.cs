/*
 * Finds a project's quote workbooks, drawings and PDFs by extension and naming rule, and converts
 * paths between full form and the stored form kept in the database. Every lookup returns an empty
 * list, or null, when the folder is missing rather than throwing, and most lists come back newest
 * first. ToStoredPath and ResolveStoredPath are a pair: a path made relative by the first is
 * joined back onto the project folder by the second, and paths outside the folder pass through
 * both unchanged.
 */
namespace CydaRel.Core;

/// <summary>
/// 磁盘文件定位
///   报价单 Excel：文件名（不含扩展名）以 "-报价单" 结尾
///   CAD 图纸：优先项目根目录下的 dwg，其次子夹里的
///
/// 路径存储：
///   项目目录之外的文件，直接存绝对路径
///   项目目录之内的文件，存相对于项目目录的相对路径
///   这样项目挪到其他机器时，相对路径照样能找到对应文件。
/// </summary>
public static class FileLocator
{
    public const string QuoteSuffix = "-报价单";

    static readonly string[] ExcelExtensions = { ".xlsx", ".xls", ".xlsm" };

    /// <summary> 项目目录下所有报价单 excel。 </summary>
    public static IReadOnlyList<FileInfo> ExcelFiles(string folder)
        => TopFiles(folder, ExcelExtensions)
            .Where(f => !f.Name.StartsWith("~$", StringComparison.Ordinal)) // 过滤 Office 锁定文件
            .ToList();

    /// <summary> 决定到底用哪个 excel。优先用 chosenPath，否则按命名规则挑。 </summary>
    public static string? ResolveExcel(string folder, string? chosenPath = null)
    {
        // A chosen path wins only while the file still exists; a moved or deleted choice falls
        // back to the naming rule.
        if (!string.IsNullOrEmpty(chosenPath) && File.Exists(chosenPath))
            return chosenPath;

        var candidates = ExcelFiles(folder)
            .Where(f => Path.GetFileNameWithoutExtension(f.Name.AsSpan()).EndsWith(QuoteSuffix, StringComparison.Ordinal))
            .ToList();
        // Zero or several matches both give null instead of a guess, e.g. two workbooks ending in
        // "-报价单" yield null; the suffix test is ordinal, so it is case-sensitive, and it runs on
        // the name without extension.
        return candidates.Count == 1 ? candidates[0].FullName : null;
    }

    /// <summary> 项目目录下所有 dwg（不递归）。</summary>
    public static IReadOnlyList<FileInfo> DwgFiles(string folder)
        => TopFiles(folder, [".dwg"]);

    /// <summary>
    /// 项目目录下（含子夹）所有 dwg。
    /// 根目录下的排在前面，其余按子夹名、再按修改时间从新到旧。
    /// </summary>
    public static IReadOnlyList<FileInfo> AllDwgFiles(string folder)
    {
        if (!Directory.Exists(folder)) return [];

        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,               // 要查找子夹下的 dwg
            IgnoreInaccessible = true,                  // 有些隐藏的系统文件夹不允许访问
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };
        // Sorting on the bool puts false first, so drawings whose directory equals the folder's
        // full path lead; GetFullPath lets a relative folder argument still match DirectoryName,
        // which is always full.
        return new DirectoryInfo(folder)
            .EnumerateFiles("*", opts)
            .Where(f => string.Equals(f.Extension, ".dwg", StringComparison.OrdinalIgnoreCase))
            // 根目录下的图纸排在最前
            .OrderBy(f => !string.Equals(f.DirectoryName, Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)), StringComparison.OrdinalIgnoreCase))
            .ThenBy(f => f.DirectoryName, StringComparer.CurrentCultureIgnoreCase)     // 子夹名按字母顺序（1 < 2 < 3）
            .ThenByDescending(f => f.LastWriteTimeUtc)
            .ToList();
    }

    /// <summary>
    /// 定出这个项目里的图纸。
    /// 优先根目录下的；没有就取所有 dwg 里最新的。
    /// </summary>
    public static FileInfo? ProjectDwg(string folder)
        => DwgFiles(folder).FirstOrDefault() ?? AllDwgFiles(folder).MaxBy(f => f.LastWriteTimeUtc);

    /// <summary>
    /// 把 fullPath 转成要存进 DB 的形式。
    /// 文件在 projectFolder 之内：存相对路径
    /// 文件在 projectFolder 之外：存绝对路径
    /// </summary>
    public static string ToStoredPath(string projectFolder, string fullPath)
    {
        // Example with project C:\P: C:\P\图\a.dwg gives "图\a.dwg" and is stored relative;
        // C:\Q\a.dwg gives "..\Q\a.dwg", so the full path is kept; a file on D: comes back as an
        // absolute path, which is rooted, so the full path is kept too.
        var rel = Path.GetRelativePath(projectFolder, fullPath);
        // going outside means the relative path bubbles up with "..", or stays rooted (another drive)
        return rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel) ? fullPath : rel;
    }

    /// <summary>把 DB 中存的形式解析成真实路径。</summary>
    public static string? ResolveStoredPath(string projectFolder, string? stored)
    {
        // A blank stored value means no file is recorded.
        if (string.IsNullOrWhiteSpace(stored)) return null;
        // Rooted values were stored as absolute paths and are returned as is.
        return Path.IsPathRooted(stored) ? stored : Path.Combine(projectFolder, stored);
    }

    /// <summary> 项目目录下的 pdf：根目录 + PDF 子夹。 </summary>
    public static IReadOnlyList<FileInfo> PdfFiles(string folder)
    {
        var found = TopFiles(folder, [".pdf"]).ToList();
        // Only a direct child folder named PDF, in any letter case, is searched, and only its top
        // level.
        if (Directory.Exists(folder))
            foreach (var sub in Directory.EnumerateDirectories(folder))
                if (string.Equals(Path.GetFileName(sub), "PDF", StringComparison.OrdinalIgnoreCase))
                    found.AddRange(TopFiles(sub, [".pdf"]));
        // Root and PDF-folder files are merged and re-sorted so the newest comes first overall.
        return found.OrderByDescending(f => f.LastWriteTimeUtc).ToList();
    }

    /// <summary>
    /// Extensions are compared case-insensitively with the leading dot and nothing is recursed; the
    /// newest-first order is what makes ProjectDwg pick the latest drawing in the root.
    /// </summary>
    static IReadOnlyList<FileInfo> TopFiles(string folder, params string[] extensions)
    {
        if (!Directory.Exists(folder)) return [];
        return new DirectoryInfo(folder)
            .EnumerateFiles()
            .Where(f => extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();
    }
}
