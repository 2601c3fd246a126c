/*
 * What the windows show and obey about the licence: whether writing is allowed, a short text
 * (read-only texts start with "只读："), a detail line, whether the user must log in or has no
 * valid entitlement (both open the licence window at start-up), and the holder shown on the
 * licence button.
 */
namespace CydaRel;

public sealed record LicenseStatus(bool CanWrite, string Text, string Detail, bool NeedsLogin, bool NotEntitled, string? Holder);
