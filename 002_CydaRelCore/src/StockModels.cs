/*
 * Mutable stock records: StockItem is a category, StockIn a goods receipt, and Slab a single piece
 * of stone. A Slab points to its category through ItemId, to its receipt through StockInId and,
 * for a remnant, to the slab it was cut from through ParentId. Status and Kind are stored as the
 * string constants declared here, and every Id is filled from Customer.NewId() when the object is
 * constructed.
 */
using System.ComponentModel;

namespace CydaRel.Core;

/// <summary>
/// 库存品类：大板或辅料。
///
/// 具体的一块大板见 Slab；标明了 ParentId 的是从整块里切出来的散片（剩余料）。
/// </summary>
public sealed class StockItem
{
    public string Id { get; set; } = Customer.NewId();

    /// <summary>"大板" or "辅料"</summary>
    public string Kind { get; set; } = SlabKind;
    /// <summary>
    /// IsSlab compares Kind by exact string equality, so any value other than this one counts as
    /// not a slab.
    /// </summary>
    public const string SlabKind = "大板";
    public const string AuxKind = "辅料";

    /// <summary>品名。</summary>
    public string Name { get; set; } = "";

    /// <summary>规格 / 型号。</summary>
    public string? Spec { get; set; }

    /// <summary>默认 ㎡。</summary>
    public string Unit { get; set; } = "㎡";

    /// <summary>库存下限。</summary>
    public decimal? MinQty { get; set; }

    public string? Note { get; set; }
    public bool IsDeleted { get; set; }

    public bool IsSlab => Kind == SlabKind;
    /// <summary>
    /// Example: Name 大理石 with Spec 600x600 shows as "大理石（600x600）"; a blank Spec shows only the
    /// Name.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Spec) ? $"{Name}（{Spec}）" : Name;
}

/// <summary>进货记录。</summary>
public sealed class StockIn
{
    public string Id { get; set; } = Customer.NewId();
    /// <summary>
    /// Defaults to the local date at construction.
    /// </summary>
    public DateOnly Date { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>从哪家进的货。</summary>
    public string? Supplier { get; set; }

    /// <summary>
    /// 为某个订单备的。
    /// 可以为空。
    /// </summary>
    public string? OrderId { get; set; }

    public string? Note { get; set; }
    public bool IsDeleted { get; set; }
}

/// <summary>
/// 一块大板（整块或散片）。Length/Height 单位 mm。
/// </summary>
public sealed class Slab
{
    /// <summary>
    /// Status holds one of these literals and starts as InStock.
    /// </summary>
    public const string InStock = "在库";
    public const string Used = "已用";
    public const string Scrapped = "报损";

    public string Id { get; set; } = Customer.NewId();
    public string SlabNo { get; set; } = "";       // 业务编号
    public string ItemId { get; set; } = "";       // 品类
    public string? BlockNo { get; set; }           // 到货单块号

    /// <summary>mm。</summary>
    public decimal Length { get; set; }
    /// <summary>mm。</summary>
    public decimal Height { get; set; }
    public decimal? Thickness { get; set; }

    /// <summary>
    /// UnitCost is optional while Cost is not; both carry the Sensitive attribute tagged
    /// SensitiveKind.Cost.
    /// </summary>
    [Sensitive(new[] { SensitiveKind.Cost })]
    public decimal? UnitCost { get; set; }

    [Sensitive(new[] { SensitiveKind.Cost })]
    public decimal Cost { get; set; }

    /// <summary>null = 整块大板；有值 = 散片，来自某块大板。</summary>
    public string? ParentId { get; set; }

    /// <summary>从哪批进货进来的。可以为空。</summary>
    public string? StockInId { get; set; }

    public string? ReservedOrderId { get; set; }   // 预留给某订单（在库但有归属）
    public string? UsedOrderId { get; set; }       // 实际用在哪单上
    public DateOnly? UsedAt { get; set; }
    public string? Location { get; set; }
    public string? Note { get; set; }

    public string Status { get; set; } = InStock;
    public DateTime CreatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public long RowVersion { get; set; }

    /// <summary>
    /// Any non-null ParentId, even an empty string, marks the slab as a remnant.
    /// </summary>
    public bool IsRemnant => ParentId is not null;
    /// <summary>
    /// Computed on every read. Example: 3200 × 1600 mm is 5,120,000 mm², giving 5.12 ㎡; 1234 × 567
    /// is 699,678 mm², giving 0.699678, which rounds away from zero to 0.6997.
    /// </summary>
    public decimal Area => AreaOf(Length, Height);

    /// <summary>长×高 ÷ 1,000,000 mm² = ㎡</summary>
    public static decimal AreaOf(decimal length, decimal height)
        => Math.Round(length * height / 1_000_000m, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Every member is a string, decimal, date, bool or long, so this shallow copy can be edited
    /// without touching the original.
    /// </summary>
    public Slab Clone() => (Slab)MemberwiseClone();
}
