/*
 * Holds a customer, whose Id comes from NewId, a new Guid written as 32 hex digits with no dashes;
 * other models use the same NewId. Clone is a shallow copy.
 */
namespace CydaRel.Core;

/// <summary>客户。</summary>
public sealed class Customer
{
    public string Id { get; set; } = NewId();
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    public long RowVersion { get; set; }

    public static string NewId() => Guid.NewGuid().ToString("N");

    public Customer Clone() => (Customer)MemberwiseClone();
}
