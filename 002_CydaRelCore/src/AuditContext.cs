/*
 * Names who makes the changes that the repository writes to AuditLog: the user's id and name and
 * the machine. Current flows with the calling thread and its awaited work, so a server can set it
 * per request; while it is null the audit rows carry no user.
 */
namespace CydaRel.Core;

/// <summary>审计记录里的"谁、在哪台机器上"。</summary>
public sealed record AuditContext(string? UserId, string? UserName, string? Machine)
{
    private static readonly AsyncLocal<AuditContext?> current = new();

    /// <summary>当前操作人；null = 不记人。</summary>
    public static AuditContext? Current
    {
        get => current.Value;
        set => current.Value = value;
    }
}
