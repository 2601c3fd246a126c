/*
 * Wraps a server-issued ticket: a claims object plus its signature, with typed accessors that read
 * the claims on each access. Times without an offset are taken as UTC. Unparsable times become
 * null, and LicenseService rejects a ticket whose ServerTime or ExpiresAt is null.
 */
using System.Globalization;

namespace TortaRia.LicenseClient.Core;

public sealed class Ticket
{
    public Ticket(JsonObject claims, string signature)
    {
        Claims = claims;
        Signature = signature;
    }

    public JsonObject Claims { get; }
    public string Signature { get; }
    public string Username => Claims.String("username");
    public string DisplayName => Claims.String("display_name");
    public string CompanyName => Claims.String("company_name");
    public string AdminCode => Claims.String("admin_code");
    /// <summary>
    /// Example: company "Acme", display name "Bob" and username "alice" give "Acme Bob". A company
    /// equal to the built-in default text, or a display name equal to the username ignoring case,
    /// is left out. If both are left out, the result is empty.
    /// </summary>
    public string SidebarLabel
    {
        get
        {
            var company = CompanyName.Trim();
            var person = DisplayName.Trim();
            var parts = new List<string>();
            if (company.Length > 0 && company != "HS工具箱")
                parts.Add(company);
            if (person.Length > 0 && !string.Equals(person, Username, StringComparison.OrdinalIgnoreCase))
                parts.Add(person);
            return string.Join(" ", parts);
        }
    }
    public string Edition => Claims.String("edition");
    public int EditionRank => Claims.Int("edition_rank");
    public IReadOnlyList<string> Features => Claims.Strings("features");
    public string MachineCode => Claims.String("machine_code");
    public bool Permanent => Claims.String("access_type") == "permanent";
    public DateTimeOffset? ServerTime => Parse(Claims.String("server_time"));
    public DateTimeOffset? ExpiresAt => Parse(Claims.String("ticket_expires_at"));
    public DateTimeOffset? AccountExpiresAt => Parse(Claims.String("account_expires_at"));

    /// <summary>
    /// Returns null unless the claims are non-empty and the signature is a non-empty string. The
    /// signature itself is checked only by TicketVerifier.
    /// </summary>
    public static Ticket? FromJson(JsonObject ticket)
    {
        var claims = ticket.Object("claims");
        var signature = ticket.String("signature");
        return claims.Keys.Any() && signature.Length > 0 ? new Ticket(claims, signature) : null;
    }

    private static DateTimeOffset? Parse(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;
}
