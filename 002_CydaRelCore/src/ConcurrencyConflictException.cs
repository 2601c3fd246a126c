/*
 * Error for a conflicting concurrent edit, carrying the affected entity's id.
 */
namespace CydaRel.Core;

public sealed class ConcurrencyConflictException : InvalidOperationException
{
    public string EntityId { get; }
    public ConcurrencyConflictException(string message, string entityId) : base(message) => EntityId = entityId;
}
