/*
 * Wraps an IOrderRepository in a runtime proxy. Each call goes to the inner repository first.
 * Absolute project folders are then filled into the result and into the arguments, using the share
 * path read at that moment. Create must set both fields before any call.
 */
using System.Reflection;

namespace CydaRel.Core.Remote;

/// <summary>IOrderRepository 装饰器：每次调本地仓库后，把存储的相对文件夹解析成当前主机的绝对路径。只有“解析后的值”朝外界传；目录id回写链路（SetFolder→UpdateProject）是另一条路，仍持久化相对路径。</summary>
public class SharePathRepository : DispatchProxy
{
    private static readonly PropertyInfo ProjectFolderProperty = typeof(OrderListItem).GetProperty("ProjectFolder")!;

    private IOrderRepository _inner = null!;
    private Func<string> _sharePath = null!;

    public static IOrderRepository Create(IOrderRepository inner, Func<string> sharePath)
    {
        var repository = Create<IOrderRepository, SharePathRepository>();
        var proxy = repository as SharePathRepository;
        proxy!._inner = inner;
        proxy._sharePath = sharePath;
        return repository;
    }

    protected override object? Invoke(MethodInfo method, object?[]? args)
    {
        object? result;
        try
        {
            result = method.Invoke(_inner, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Rethrows the inner repository's own exception with its original stack, so callers
            // never see the reflection wrapper. The throw after it only satisfies the compiler.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }

        // Read on every call, so a changed share directory applies from the next result on. A
        // blank share path leaves results and arguments untouched.
        var share = _sharePath();
        if (!string.IsNullOrWhiteSpace(share))
        {
            Map(result, share);
            // 入参里也可能是 Project/ProjectListItem/OrderListItem（如 UpdateProject(p)）——
            // 函数体内部读不到属性 setter 的副作用，但调用方拿着引用能读到，必须先补齐再写库。
            foreach (var arg in args ?? Array.Empty<object?>())
            {
                Map(arg, share);
            }
        }

        return result;
    }

    private static void Map(object? value, string share)
    {
        switch (value)
        {
            case Project p:
                p.FolderPath = ProjectPaths.Resolve(p, share);
                break;
            case ProjectListItem pi:
                pi.Project.FolderPath = ProjectPaths.Resolve(pi.Project, share);
                break;
            case OrderListItem oi when !string.IsNullOrWhiteSpace(oi.ProjectRelFolder):
                // Example: share S:\Share and relative folder ProjA give S:\Share\ProjA. Items
                // with a blank relative folder keep ProjectFolder as the inner repository returned
                // it.
                ProjectFolderProperty.SetValue(oi, Path.Combine(share, oi.ProjectRelFolder));
                break;
            case System.Collections.IEnumerable seq when value is not string:
                foreach (var item in seq)
                {
                    Map(item, share);
                }
                break;
        }
    }
}
