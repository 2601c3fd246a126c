/*
 * A fresh order database file in its own temp folder with a repository over it, and short ways to
 * add a project or an order; the folder is deleted after.
 */
using CydaRel.Core;
using Microsoft.Data.Sqlite;

namespace CydaRel.Tests.Db;

/// <summary>A fresh order database in its own temp folder, with a repository over it; the folder is deleted after.</summary>
public sealed class TempDb : IDisposable
{
    public static readonly DateOnly Today = new(2026, 11, 4);
    public string Dir { get; } = Directory.CreateTempSubdirectory("cydarel-db-").FullName;
    public string File => Path.Combine(Dir, "order.db");
    public OrderDatabase Db { get; }
    public SqliteOrderRepository Repo { get; }

    public TempDb()
    {
        Db = new OrderDatabase(File);
        Repo = new SqliteOrderRepository(Db) { Today = () => Today };
    }

    public Project AddProject(string name, string? no = null, DateOnly? date = null, string? customerId = null)
    {
        var p = new Project { Name = name, ProjectNo = no!, OrderDate = date, CustomerId = customerId!, FolderPath = Path.Combine(Dir, name) };
        Repo.InsertProjects([p]);
        return p;
    }

    public ProjectOrder AddOrder(Project p, params OrderLine[] lines)
    {
        var o = new ProjectOrder { ProjectId = p.Id, OrderDate = Today };
        Repo.InsertOrder(o, lines);
        return o;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}
