/*
 * Persists LicenseState as a JSON object encrypted with DPAPI, with fixed entropy, at a path the
 * caller chooses. Load returns an empty state for a file that is missing, unreadable or cannot be
 * decrypted. Save writes a temporary file first and then swaps it in whole.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TortaRia.LicenseClient.Core;

/// <summary>
/// HasSession depends only on a non-empty SessionToken. Both times stay null until a ticket has
/// been accepted.
/// </summary>
public sealed class LicenseState
{
    public string Username { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
    public string TicketJson { get; set; } = string.Empty;
    public DateTimeOffset? TrustedServerTime { get; set; }
    public DateTimeOffset? LocalTimeAtTrust { get; set; }
    public bool HasSession => SessionToken.Length > 0;
    public bool LegacyMigrationTried { get; set; }
}

public sealed class LicenseStateStore
{
    /// <summary>
    /// Passed to DPAPI on both protect and unprotect. Changing it makes every existing file fail to
    /// decrypt and load as an empty state.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TortaRia.License.State.v1");
    public LicenseStateStore(string path) => Path = path;
    public string Path { get; }

    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRia", "License", "state.dat");

    public LicenseState Load()
    {
        try
        {
            if (!File.Exists(Path))
                return new LicenseState();
            var bytes = NativeMethods.Unprotect(File.ReadAllBytes(Path), Entropy);
            var dictionary = Json.ParseObject(Encoding.UTF8.GetString(bytes));
            // A payload that is not a JSON object also yields a fresh state.
            if (dictionary == null)
                return new LicenseState();
            return new LicenseState
            {
                Username = dictionary.String("username"),
                SessionToken = dictionary.String("session_token"),
                TicketJson = dictionary.String("ticket"),
                TrustedServerTime = ParseTime(dictionary.String("trusted_server_time")),
                LocalTimeAtTrust = ParseTime(dictionary.String("local_time_at_trust")),
                LegacyMigrationTried = dictionary.Bool("legacy_migration_tried"),
            };
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return new LicenseState();
        }
    }

    public void Save(LicenseState state)
    {
        // Times are written in round-trip "o" format, or null when absent, and ParseTime reads
        // them back with RoundtripKind.
        var values = new Dictionary<string, object?>
        {
            ["username"] = state.Username,
            ["session_token"] = state.SessionToken,
            ["ticket"] = state.TicketJson,
            ["trusted_server_time"] = state.TrustedServerTime?.ToString("o"),
            ["local_time_at_trust"] = state.LocalTimeAtTrust?.ToString("o"),
            ["legacy_migration_tried"] = state.LegacyMigrationTried,
        };
        var text = Json.Serialize(values);
        var encoded = NativeMethods.Protect(Encoding.UTF8.GetBytes(text), Entropy);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Writing to .tmp first and then calling Replace or Move means a crash mid-write leaves
        // the previous file intact.
        var temp = Path + ".tmp";
        File.WriteAllBytes(temp, encoded);
        if (File.Exists(Path))
            File.Replace(temp, Path, null);
        else
            File.Move(temp, Path);
    }

    /// <summary>
    /// Empty or unparsable text becomes null instead of throwing.
    /// </summary>
    private static DateTimeOffset? ParseTime(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null;
}
