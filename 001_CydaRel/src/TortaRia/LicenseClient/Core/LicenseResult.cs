/*
 * The outcome of a licence check. Ok carries the verified ticket and whether it was judged offline
 * from the saved copy; Fail carries a kind (login-required, password-change-required, expired,
 * disabled, machine-taken, network, clock, error) and the message to show.
 */
namespace TortaRia.LicenseClient.Core;

public sealed class LicenseResult
{
    private LicenseResult(string kind, string message, Ticket? ticket, bool offline)
    {
        Kind = kind;
        Message = message;
        Ticket = ticket;
        Offline = offline;
    }

    public string Kind { get; }
    public string Message { get; }
    public Ticket? Ticket { get; }
    public bool Offline { get; }

    public static LicenseResult Ok(Ticket ticket, bool offline) => new("ok", "", ticket, offline);

    public static LicenseResult Fail(string kind, string message) => new(kind, message, null, false);
}
