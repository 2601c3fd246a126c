/*
 * Loads a reporting snapshot from the repository, keeping only live records. It drops deleted
 * projects, orders that are deleted or belong to a deleted project, payments and settlements of
 * dropped projects, and deleted stock-ins. Order lines, stock items, slabs and stock moves are
 * taken unfiltered. Report holds a title, summary text and a list of DataTables.
 */
namespace CydaRel.Core;

/// <summary>报表只看当前库里的有效数据：已假删的项目和订单不算——和主列表看到的是同一口径。</summary>
public sealed class ReportData
{
    public required IReadOnlyList<ProjectListItem> Projects { get; init; }
    public required IReadOnlyList<OrderListItem> Orders { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<OrderLine>> Lines { get; init; }
    public required IReadOnlyList<Payment> Payments { get; init; }
    public required IReadOnlyList<Settlement> Settlements { get; init; }
    /// <summary>物料台账与进出库。默认值给到字段上而不该作 required——不是每处构造点都需要这些。</summary>
    public IReadOnlyList<StockItem> StockItems { get; init; } = Array.Empty<StockItem>();
    public IReadOnlyList<Slab> Slabs { get; init; } = Array.Empty<Slab>();
    public IReadOnlyList<StockMove> StockMoves { get; init; } = Array.Empty<StockMove>();
    public IReadOnlyList<StockIn> StockIns { get; init; } = Array.Empty<StockIn>();

    public static ReportData Load(IOrderRepository repo)
    {
        var projects = repo.GetProjects().Where(p => !p.Project.IsDeleted).ToList();
        // These project ids are what filter Payments and Settlements below.
        var ids = projects.Select(p => p.Project.Id).ToHashSet();
        return new ReportData
        {
            Projects = projects,
            Orders = repo.GetOrders().Where(o => !o.Order.IsDeleted && !o.ProjectDeleted).ToList(),
            Lines = repo.GetAllOrderLines(),
            Payments = repo.GetPayments(null).Where(p => ids.Contains(p.ProjectId)).ToList(),
            Settlements = repo.GetAllSettlements().Where(s => ids.Contains(s.ProjectId)).ToList(),
            StockItems = repo.GetStockItems(),
            Slabs = repo.GetSlabs(),
            StockMoves = repo.GetStockMoves(),
            StockIns = repo.GetStockIns().Where(i => !i.IsDeleted).ToList(),
        };
    }

    /// <summary>草稿单子没生效——算进销售都是噪音。</summary>
    public IEnumerable<OrderListItem> CountedOrders => Orders.Where(o => !o.Order.IsDraft);

    /// <summary>
    /// When the order has no OrderDate, its creation date is used instead.
    /// </summary>
    public static DateOnly OrderDay(OrderListItem o) => o.Order.OrderDate ?? DateOnly.FromDateTime(o.Order.CreatedAt);
}

public sealed class Report
{
    public string Title { get; init; } = "";
    /// <summary>顶部合计行（「8月合计：销售 12.3万 收款 10.1万 未收 2.2万」）。</summary>
    public string Summary { get; set; } = "";
    /// <summary>
    /// Getter-only, so callers add tables to this list rather than replacing it.
    /// </summary>
    public List<System.Data.DataTable> Tables { get; } = new();
}
