/*
 * Runs every licensing action against the server and keeps the saved LicenseState in step with the
 * answers. Each locked operation posts through the LicenseApi, then either stores a new session
 * (Login) or passes the returned ticket to Accept. Accept checks the ticket's signature, machine
 * code and times, then saves it with a pair of trusted server and local times. When a heartbeat
 * fails for network reasons, CheckOffline reuses the saved ticket and projects server time forward
 * from that pair. Server error codes go through FromError, which maps them to result kinds and may
 * clear the ticket or the session.
 */
namespace TortaRia.LicenseClient.Core;

public sealed class LicenseService
{
    /// <summary>
    /// Slack allowed before a local clock reading counts as moved back. If trust was recorded at
    /// 12:00:00 local, a reading of 11:58:30 passes and 11:57:59 fails.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(2);

    private readonly LicenseApi _api;
    private readonly LicenseStateStore _store;
    private readonly TicketVerifier _verifier;
    /// <summary>
    /// Source for every time stamp and comparison. Injecting a fixed clock lets the offline
    /// arithmetic be driven with known times.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Serializes the methods that take it, so their reads and writes of State and the store do not
    /// interleave.
    /// </summary>
    private readonly object _gate = new();

    public LicenseService(LicenseApi api, LicenseStateStore store, TicketVerifier verifier, string machineCode, Func<DateTimeOffset>? utcNow = null)
    {
        _api = api;
        _store = store;
        _verifier = verifier;
        MachineCode = machineCode;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // State is read once here. After that the in-memory copy is used, and every change is
        // written back through _store.Save.
        State = store.Load();
    }

    public string MachineCode { get; }
    public LicenseState State { get; private set; }
    public string ServerUrl => _api.ServerUrl;

    /// <summary>
    /// Without a session this fails at once. Otherwise a heartbeat returns a fresh ticket for
    /// Accept. A network failure falls back to the cached ticket; any other server error goes
    /// through FromError, which may clear stored data.
    /// </summary>
    public LicenseResult Check(TimeSpan? timeout = null)
    {
        lock (_gate)
        {
            if (!State.HasSession)
                return LicenseResult.Fail("login-required", "请登录 OBTARIX 工具箱账号。");
            try
            {
                var payload = _api.Post("heartbeat", new() { ["machine_code"] = MachineCode }, State.SessionToken, timeout);
                return Accept(payload.Object("ticket"));
            }
            catch (LicenseException exception) when (exception.IsNetwork)
            {
                return CheckOffline(exception.Message);
            }
            catch (LicenseException exception)
            {
                return FromError(exception);
            }
        }
    }

    public LicenseResult CheckWithLegacyMigration(Func<(string Username, string Password)?> legacyCredentials, TimeSpan? timeout = null)
    {
        lock (_gate)
        {
            if (!State.HasSession && !State.LegacyMigrationTried)
            {
                var credentials = legacyCredentials();
                // The flag is saved before the server is contacted, so rejected credentials or a
                // crash mid-attempt do not cause a retry on every start.
                State.LegacyMigrationTried = true;
                _store.Save(State);
                if (credentials is { Username.Length: > 0, Password.Length: > 0 })
                {
                    try
                    {
                        // A login that demands a password change stops here. Otherwise control
                        // falls through to Check, which now runs with the new session.
                        if (Login(credentials.Value.Username, credentials.Value.Password, timeout))
                            return LicenseResult.Fail("password-change-required", LicenseException.MessageFor("password_change_required"));
                    }
                    catch (LicenseException exception) when (exception.IsNetwork)
                    {
                        // A network failure says nothing about the credentials, so the flag is
                        // reset and the migration runs again on the next call.
                        State.LegacyMigrationTried = false;
                        _store.Save(State);
                        return LicenseResult.Fail("network", exception.Message);
                    }
                    catch (LicenseException)
                    {
                    }
                }
            }
            // Any other login error was swallowed above. With no session, Check then reports
            // login-required.
            return Check(timeout);
        }
    }

    /// <summary>
    /// Replaces the whole State with a fresh session and drops any cached ticket, so offline checks
    /// fail until an online Check stores a new one. Exceptions from the post propagate and leave
    /// State untouched. Returns the server's password-change flag.
    /// </summary>
    public bool Login(string username, string password, TimeSpan? timeout = null)
    {
        lock (_gate)
        {
            var payload = _api.Post("login", new()
            {
                ["username"] = username.Trim(),
                ["password"] = password,
                ["machine_code"] = MachineCode,
            }, timeout: timeout);
            // The server's username is preferred, and the trimmed input is only the fallback.
            // LegacyMigrationTried is set so the legacy login is never replayed over this session.
            State = new LicenseState
            {
                Username = payload.String("username", username.Trim()),
                SessionToken = payload.String("session_token"),
                LegacyMigrationTried = true,
            };
            _store.Save(State);
            return payload.Bool("password_change_required");
        }
    }

    /// <summary>
    /// Optional fields are sent only when they are not blank, and the admin code is upper-cased.
    /// Registration neither logs in nor touches State.
    /// </summary>
    public void Register(string username, string password, string adminCode, string displayName = "", string companyName = "")
    {
        var values = new Dictionary<string, object?>
        {
            ["username"] = username.Trim(),
            ["password"] = password,
            ["machine_code"] = MachineCode,
        };
        if (adminCode.Trim().Length > 0)
            values["admin_code"] = adminCode.Trim().ToUpperInvariant();
        if (displayName.Trim().Length > 0)
            values["display_name"] = displayName.Trim();
        if (companyName.Trim().Length > 0)
            values["company_name"] = companyName.Trim();
        _api.Post("register", values);
    }

    /// <summary>
    /// After the update a full Check runs, so the returned result carries a ticket fetched after
    /// the change.
    /// </summary>
    public LicenseResult UpdateProfile(string displayName, string companyName, string adminCode = "")
    {
        lock (_gate)
        {
            RequireSession();
            var values = new Dictionary<string, object?>
            {
                ["display_name"] = displayName.Trim(),
                ["company_name"] = companyName.Trim(),
            };
            if (adminCode.Trim().Length > 0)
                values["admin_code"] = adminCode.Trim().ToUpperInvariant();
            _api.Post("profile/update", values, State.SessionToken);
            return Check();
        }
    }

    public LicenseResult Recharge(string code)
    {
        lock (_gate)
        {
            RequireSession();
            var payload = _api.Post("recharge", new()
            {
                ["code"] = code.Trim().ToUpperInvariant(),
                ["machine_code"] = MachineCode,
            }, State.SessionToken).Object("ticket");
            // A ticket in the response is accepted directly, which saves a heartbeat. An empty
            // ticket object falls back to Check.
            return payload.Keys.Any() ? Accept(payload) : Check();
        }
    }

    /// <summary>
    /// If the change post throws, the session is unchanged. On success, Login with the new password
    /// replaces State, so the cached ticket is gone until the next online check.
    /// </summary>
    public void ChangePassword(string oldPassword, string newPassword)
    {
        lock (_gate)
        {
            RequireSession();
            _api.Post("password/change", new() { ["old_password"] = oldPassword, ["new_password"] = newPassword }, State.SessionToken);
            Login(State.Username, newPassword);
        }
    }

    /// <summary>
    /// The unbind post authenticates with credentials, not the session, so any account can be
    /// named. The local session is cleared only when it belongs to that account, compared
    /// case-insensitively.
    /// </summary>
    public void Unbind(string username, string password)
    {
        _api.Post("unbind", new() { ["username"] = username.Trim(), ["password"] = password });
        lock (_gate)
        {
            if (string.Equals(State.Username, username.Trim(), StringComparison.OrdinalIgnoreCase))
                ClearSession();
        }
    }

    /// <summary>
    /// The server logout is best effort. Every LicenseException is ignored, and the local session
    /// is always cleared.
    /// </summary>
    public void Logout()
    {
        lock (_gate)
        {
            if (State.HasSession)
            {
                try { _api.Post("logout", new() { ["machine_code"] = MachineCode }, State.SessionToken); }
                catch (LicenseException) { }
            }
            ClearSession();
        }
    }

    /// <summary>
    /// Unlike Logout, a network failure propagates here and local state is left untouched. Other
    /// server errors are ignored.
    /// </summary>
    public void UnbindThisMachine()
    {
        lock (_gate)
        {
            if (State.HasSession)
            {
                try { _api.Post("logout", new() { ["machine_code"] = MachineCode }, State.SessionToken); }
                catch (LicenseException exception) when (exception.IsNetwork) { throw; }
                catch (LicenseException) { }
            }
            // The username is discarded as well, unlike in ClearSession. LegacyMigrationTried
            // stays true.
            State = new LicenseState { LegacyMigrationTried = true };
            _store.Save(State);
        }
    }

    /// <summary>
    /// Each dictionary item becomes the title in brackets followed by the body; other items are
    /// skipped. A missing list or any LicenseException gives an empty result.
    /// </summary>
    public IReadOnlyList<string> Announcements()
    {
        try
        {
            var payload = _api.Post("announcements", new());
            return payload.Raw("items") is System.Collections.IEnumerable items
                ? items.OfType<IDictionary<string, object?>>().Select(item => new JsonObject(item))
                    .Select(item => $"【{item.String("title")}】{item.String("body")}").ToList()
                : new List<string>();
        }
        catch (LicenseException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Checks run in order: the ticket parses and its signature verifies, it names this machine,
    /// and ExpiresAt is strictly after ServerTime. Only then are the raw JSON, the server time and
    /// the local receipt time saved; CheckOffline projects from that pair. A rejected ticket leaves
    /// the previously saved one in place.
    /// </summary>
    private LicenseResult Accept(JsonObject ticketJson)
    {
        var ticket = Ticket.FromJson(ticketJson);
        if (ticket == null || !_verifier.Verify(ticket))
            return LicenseResult.Fail("error", "授权票据校验失败，请确认连接的是正版授权服务器。");
        if (!string.Equals(ticket.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase))
            return LicenseResult.Fail("machine-taken", LicenseException.MessageFor("machine_mismatch"));
        if (ticket.ServerTime is not { } serverTime || ticket.ExpiresAt is not { } expiresAt || expiresAt <= serverTime)
            return LicenseResult.Fail("error", "授权票据时间无效。");
        State.TicketJson = Json.Serialize(ticketJson.Raw());
        State.TrustedServerTime = serverTime;
        State.LocalTimeAtTrust = _utcNow();
        _store.Save(State);
        return LicenseResult.Ok(ticket, false);
    }

    /// <summary>
    /// Uses only the saved ticket, never the network, under the same clock and expiry rules as the
    /// offline fallback.
    /// </summary>
    public LicenseResult CheckCached()
    {
        lock (_gate)
        {
            return CheckOffline("授权已失效，请运行 HSZC 联网验证。");
        }
    }

    /// <summary>
    /// A missing ticket or time pair gives a plain network failure. Example: trusted server time
    /// 10:00, local time at trust 09:58, local now 10:03, so the estimated server time is 10:05.
    /// The ticket stays valid only while ExpiresAt is later than that.
    /// </summary>
    private LicenseResult CheckOffline(string networkMessage)
    {
        var ticket = Json.ParseObject(State.TicketJson) is { } json ? Ticket.FromJson(json) : null;
        if (ticket == null || State.TrustedServerTime is not { } trustedServerTime || State.LocalTimeAtTrust is not { } localTimeAtTrust)
            return LicenseResult.Fail("network", networkMessage);
        var now = _utcNow();
        // The rollback test runs before the signature check, so a moved-back clock is always
        // reported as such.
        if (now < localTimeAtTrust - ClockTolerance)
            return LicenseResult.Fail("clock", "检测到电脑时间被调早，请把系统时间改回正确时间并联网验证。");
        // The saved ticket is read back from disk, so its signature and machine code are checked
        // again.
        if (!_verifier.Verify(ticket) || !string.Equals(ticket.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase))
            return LicenseResult.Fail("network", networkMessage);
        // Only the local clock's progress since trust counts, not its absolute offset from server
        // time.
        var estimatedServerTime = trustedServerTime + (now - localTimeAtTrust);
        if (ticket.ExpiresAt is not { } expiresAt || estimatedServerTime >= expiresAt)
            return LicenseResult.Fail("network", networkMessage + "（离线授权已超过 10 分钟）");
        return LicenseResult.Ok(ticket, true);
    }

    /// <summary>
    /// invalid_session drops the session but keeps the username. Expired, disabled and
    /// machine_mismatch drop only the ticket, so the login survives. A required password change
    /// keeps everything. Unknown codes show DisplayMessage.
    /// </summary>
    private LicenseResult FromError(LicenseException exception)
    {
        switch (exception.Code)
        {
            case "invalid_session":
                ClearSession();
                return LicenseResult.Fail("login-required", exception.Message);
            case "account_expired":
                ClearTicket();
                return LicenseResult.Fail("expired", exception.Message);
            case "account_disabled":
                ClearTicket();
                return LicenseResult.Fail("disabled", exception.Message);
            case "machine_mismatch":
                ClearTicket();
                return LicenseResult.Fail("machine-taken", exception.Message);
            case "password_change_required":
                return LicenseResult.Fail("password-change-required", exception.Message);
            default:
                return LicenseResult.Fail("error", exception.DisplayMessage);
        }
    }

    /// <summary>
    /// Throws the same code the server uses for a dead session, so callers can handle both the same
    /// way.
    /// </summary>
    private void RequireSession()
    {
        if (!State.HasSession)
            throw new LicenseException("invalid_session", "请先登录。");
    }

    /// <summary>
    /// The ticket and its time pair are cleared together. CheckOffline needs all three, so the
    /// offline path is closed until Accept runs again.
    /// </summary>
    private void ClearTicket()
    {
        State.TicketJson = "";
        State.TrustedServerTime = null;
        State.LocalTimeAtTrust = null;
        _store.Save(State);
    }

    /// <summary>
    /// Only the username and the migration flag survive; the token, ticket and times are discarded.
    /// </summary>
    private void ClearSession()
    {
        State = new LicenseState { Username = State.Username, LegacyMigrationTried = State.LegacyMigrationTried };
        _store.Save(State);
    }
}
