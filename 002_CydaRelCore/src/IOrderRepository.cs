/*
 * Declares the stateful read and write surface the user interface works against. It is grouped
 * into projects and customers, configurable lists and audit, slab stock, orders with their columns
 * and archives, prices and settlements, and staffing rules. Reads hand back read-only lists,
 * dictionaries or a nullable tuple, so data changes only through the matching Save, Insert, Update
 * or Delete call. Several Save methods overwrite a whole collection, so the caller must pass every
 * entry it wants kept. Every member goes through this one interface, which lets
 * SharePathRepository proxy all of it and rewrite project folders on both results and arguments.
 */
namespace CydaRel.Core;

/// <summary>UI 侧数据访问口径（有状态读写仓库）。当前唯一实现为 <see cref="SqliteOrderRepository"/>（SQLite 库 + 审计 + 目录规则 + 往来记录自动发生额 + 临时备份，建库期入口收口 OrderDatabase.*）；是否开库由调用方把关。</summary>
public interface IOrderRepository
{
    /// <summary>加载今日一次性的数据库快照：含行号/排序、占用标记（含逾期）、人数/在制件数及异常明细与“从 Excel 导入时标黄”的红色/黄色标记。</summary>
    IReadOnlyList<ProjectListItem> GetProjects();

    /// <summary>只读批量取项目列表项（用于多选迁移让操作者逐个核对）；保持传入顺序，找不到的 id 跳过。</summary>
    IReadOnlyList<ProjectListItem> GetProjectsByIds(IReadOnlyList<string> ids);

    /// <summary>
    /// Fetches one project by id. Unlike GetOrder's nullable tuple, the return type is
    /// non-nullable, so the signature gives callers no null signal for an unknown id. Through
    /// SharePathRepository, the returned Project has FolderPath replaced by what
    /// ProjectPaths.Resolve gives for the current share.
    /// </summary>
    Project GetProject(string id);

    /// <summary>根目录下各一级子目录名 → 是否非空（添加时判重用）。</summary>
    Dictionary<string, bool> GetProjectFolders();

    /// <summary>
    /// Takes a batch of projects in one call. Through SharePathRepository the list is walked as a
    /// sequence after the insert, so each passed Project object also ends up with its FolderPath
    /// resolved against the share.
    /// </summary>
    void InsertProjects(IReadOnlyList<Project> projects);
    /// <summary>
    /// The implementation receives the Project exactly as the caller built it. Only after the write
    /// does SharePathRepository resolve FolderPath on that same object. The caller then sees the
    /// resolved path, while what was handed to storage is unaffected by that mapping.
    /// </summary>
    void UpdateProject(Project project);
    /// <summary>
    /// DeleteProject and RestoreProject take only an id and return nothing, so the share-path proxy
    /// has no object to rewrite for either call.
    /// </summary>
    void DeleteProject(string id);
    void RestoreProject(string id);

    // ——客户（联系方式独立管理）——
    /// <summary>全部客户。</summary>
    IReadOnlyList<CustomerListItem> GetCustomers();
    /// <summary>新增/修改客户；UpdateTime 由库层写入。</summary>
    void SaveCustomer(Customer customer);
    /// <summary>删除客户；仍被项目引用时返回 false（不删），由界面提示先改项目。</summary>
    bool DeleteCustomer(string id);
    /// <summary>快速录入：按姓名查已存在的客户，没有则就地新建并返回（手机号可空）。</summary>
    Customer GetOrCreateCustomer(string name, string phone);

    // ——可配置清单（元数据库）——
    /// <summary>取清单值；库里没记录才用 defaults 兜底（显式保存过的空列表照原样返回）。</summary>
    IReadOnlyList<string> GetList(string key, IReadOnlyList<string> defaults);
    /// <summary>
    /// Pairs with GetList: values stored here, even an empty list, are what GetList returns from
    /// then on. GetList's defaults apply only to a key never saved.
    /// </summary>
    void SaveList(string key, IReadOnlyList<string> values);
    /// <summary>重命名清单里的一个值（项目历史数据同步替换）。</summary>
    void RenameListValue(string key, string oldValue, string newValue);

    /// <summary>实体的改动历史（按时间倒序）。</summary>
    IReadOnlyList<AuditEntry> GetAudit(string entityId);

    // ---------- 板材管理 ----------
    /// <summary>板材规格列表（含规格名称、最高可视“当前待加工”件数）。</summary>
    IReadOnlyList<StockItem> GetStockItems();
    /// <summary>覆盖式保存规格列表（只改编码/名称/最高件数两列，其余保留）。</summary>
    void SaveStockItems(IReadOnlyList<StockItem> items);
    /// <summary>全部板件明细（不含已移除），页面按需分页。</summary>
    IReadOnlyList<Slab> GetSlabs();
    /// <summary>入库单（按入库日期倒序）。</summary>
    IReadOnlyList<StockIn> GetStockIns();
    /// <summary>全部出入库流水（按发生日期倒序）。</summary>
    IReadOnlyList<StockMove> GetStockMoves();
    /// <summary>保存一张新入库单 + 它的板件 + 入库流水（同一事务）。</summary>
    void InsertStockIn(StockIn stockIn, IReadOnlyList<Slab> slabs, IReadOnlyList<StockMove> moves);
    /// <summary>删除入库单 + 其板件 + 其流水。</summary>
    void DeleteStockIn(string id);
    /// <summary>更新一块板件（撤销出库回可用、修什余料等）。</summary>
    void UpdateSlab(Slab slab);
    /// <summary>把板件标记为已出库 + 写出库流水（同一事务）。</summary>
    void UseSlabs(IReadOnlyList<string> ids, string orderId, DateOnly date);
    /// <summary>要出库的板被占用 → 切预留（不写流水、订单/板件改在 SaveOrder 里同库同事务写——板材库与订单库不同库）。</summary>
    void ReserveSlabs(IReadOnlyList<string> ids, string orderId);
    /// <summary>还板 = 解除预留（输入/扫码完成 或 删除订单（可恢复软删也解约；硬删除在 PurgeDeletedOrderAsync，同样还板））；流水由界面侧在订单库里成一笔写。</summary>
    void ReturnSlabs(IReadOnlyList<string> ids);
    /// <summary>报废板 + 写报废流水。</summary>
    void ScrapSlabs(IReadOnlyList<string> ids, DateOnly date, string note);
    /// <summary>记录剩料：把多出来的板件存成余料（流程性废料在界面侧另记流水）。</summary>
    IReadOnlyList<Slab> AddRemnants(string parentId, IReadOnlyList<Slab> remnants);
    /// <summary>直接删板件：误生成的余料/拆分出来没用的两件；有留痕（流水）时自动改走作废。</summary>
    void DeleteSlabs(IReadOnlyList<string> ids);
    /// <summary>追加出入库流水（不动板件库存）。</summary>
    void InsertStockMoves(IReadOnlyList<StockMove> moves);
    /// <summary>删单条出入库流水（误操作可从列表删一条记账，本身也留一条「已删流水」备注）。</summary>
    void DeleteStockMove(string id);

    // ---------- 订单与物料 ----------
    /// <summary>订单列表（行=一张订单，按项目聚合，含业务发生时间）。</summary>
    IReadOnlyList<OrderListItem> GetOrders();

    /// <summary>只读批量取订单列表项（项目迁移带走余料时算每条货）。</summary>
    IReadOnlyList<OrderListItem> GetOrdersByIds(IReadOnlyList<string> ids);

    /// <summary>订单 + 它的材料行项目（找不到返回 null）。</summary>
    (ProjectOrder Order, IReadOnlyList<OrderLine> Lines)? GetOrder(string id);

    /// <summary>插入订单 + 行项目（订单号/编号由界面生成好传入）。</summary>
    void InsertOrder(ProjectOrder order, IReadOnlyList<OrderLine> lines);

    /// <summary>覆盖式更新订单（整张重存行项目）。</summary>
    void UpdateOrder(ProjectOrder order, IReadOnlyList<OrderLine> lines);

    /// <summary>移入回收站（订单是真值）；其预留板先还板（ReturnSlabs 软禁时跳过）。</summary>
    void DeleteOrder(string id);

    /// <summary>从回收站恢复（双向）：IsDeleted 回写 0 + 保留软删前 DeletedAtPeriod 的快照切片。</summary>
    void RestoreOrder(string id);

    /// <summary>价格历史（只读聚合；按发生时间倒序）。</summary>
    IReadOnlyList<PriceRecord> GetPriceHistory();

    /// <summary>物料表自定义列（文本/单选/日期/勾选）。</summary>
    IReadOnlyList<OrderColumnDef> GetOrderColumns();

    /// <summary>覆盖式保存自定义列定义。</summary>
    void SaveOrderColumns(IReadOnlyList<OrderColumnDef> columns);

    /// <summary>重命名自定义列（同步改所有订单明细的 Extras 键）。</summary>
    void RenameOrderColumn(string oldName, string newName);

    /// <summary>一次全取全部未删订单的行项目（订单编号降序），用于截图分享里的多单合看视图；
    /// 返回不保证顺序，调用方自行排序。</summary>
    IReadOnlyDictionary<string, IReadOnlyList<OrderLine>> GetAllOrderLines();

    /// <summary>一次全取全部对账记录（按日期倒序）。</summary>
    IReadOnlyList<Settlement> GetAllSettlements();

    // ---------- 件存档 ----------
    /// <summary>读订单的件存档列表（默认按入档时间倒序）。</summary>
    IReadOnlyList<PieceArchive> GetPieceArchives(string orderId);

    /// <summary>新增/修改件存档（UpdateTime 由存储层写）。</summary>
    void SavePieceArchive(PieceArchive archive);

    /// <summary>删单条件存档。</summary>
    void DeletePieceArchive(string id);

    // ---------- 价格清单 ----------
    /// <summary>价格清单（按材质/品名/厚度排）。</summary>
    IReadOnlyList<PriceItem> GetPriceItems();

    /// <summary>覆盖式保存价格清单（界面传全量；UpdateTime 由库写入）。</summary>
    void SavePriceItems(IReadOnlyList<PriceItem> items);

    /// <summary>主档“已对账金额”（只读：录入只读，对账单随付款登记自动重建（ProjectSettlementService，对账小计列即权威）；工商程序属外部软件不接入）。
    /// 该项目没对账记录时返回 null（金额列空着，不当 0 算）。</summary>
    decimal? GetSettledAmount(string projectId);

    /// <summary>应收改动回灌主档的已对账金额（只由 ProjectListPage.OnArPaid 经手调一次）：
    /// 登记付款→amount=付款行累计已收(≥0)；作废/改下去到 0 或负→amount=NULL（对账空着）；未经手项目主档行保留原值。
    /// UpdatedAt/UpdatedPeriod 给主档同步刷。订单库+主档同库同事务；订单付款流水选 null 则只覆写主档 ArAmount。</summary>
    void ApplySettledAmount(string projectId, DateOnly date, decimal? amount);

    // ---------- 项目往来记录 ----------
    /// <summary>项目的往来记录（按日期倒序）。</summary>
    IReadOnlyList<Settlement> GetSettlements(string projectId);

    /// <summary>新增/修改往来记录（UpdateTime 由存储层写）。</summary>
    void SaveSettlement(Settlement settlement);

    /// <summary>删一条往来记录。</summary>
    void DeleteSettlement(string id);

    /// <summary>项目的实收流水（按日期倒序）。</summary>
    IReadOnlyList<Payment> GetPayments(string projectId);

    /// <summary>新增/修改实收流水（操作人=当前本地户主；UpdateTime 由存储层写）。
    /// 幂等：(ProjectId, PaymentMethod, PaymentNo) 非空已存在的行只改写不撞唯一软件（Update 而不是 Insert）。</summary>
    void SavePayment(Payment payment);

    /// <summary>删一条实收流水（对账单本期小计=本期收支合计）。</summary>
    void DeletePayment(string id);

    // ---------- 人数统计 ----------
    /// <summary>制版环节按几人算（默认 2 人，库里没有该行时走默认）。</summary>
    IReadOnlyDictionary<string, StagePeopleRule> GetStageRules();

    /// <summary>保存制版环节人数规则。</summary>
    void SaveStageRules(IReadOnlyDictionary<string, StagePeopleRule> rules);

    /// <summary>自定义统计（按项目 Notes 文本过滤；原型为您服务“加工费”需求）。</summary>
    IReadOnlyList<CustomStat> GetCustomStats();

    /// <summary>保存统计列表（覆盖式，顺序保存）。</summary>
    void SaveCustomStats(IReadOnlyList<CustomStat> stats);
}
