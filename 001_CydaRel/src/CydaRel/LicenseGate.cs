/*
 * The app's one licence state. Current starts read-only; Apply replaces it, makes Database hand
 * out read-only connections while writing is not allowed, and raises Changed so the main window
 * updates its button and title. EvaluateLocal judges the saved ticket without the
 * network; CheckOnline asks the server, logging in first with the legacy credentials when there is
 * no session yet. Both go through one LicenseService, whose server address comes from the
 * CYDAREL_LICENSE_SERVER environment variable; without it every online call fails as a network
 * error and the app stays read-only.
 */
using TortaRia.LicenseClient.Core;

namespace CydaRel;

public static class LicenseGate
{
    /// <summary>授权服务器地址的设置（环境变量），如 http://127.0.0.1:5080</summary>
    public const string ServerSetting = "CYDAREL_LICENSE_SERVER";

    private static readonly Lazy<LicenseService> LazyService = new(() => new LicenseService(
        new LicenseApi(Environment.GetEnvironmentVariable(ServerSetting) ?? ""),
        new LicenseStateStore(LicenseStateStore.DefaultPath),
        TicketVerifier.Production(),
        MachineIdentity.Current()));

    public static LicenseService Service => LazyService.Value;

    public static LicenseStatus Current { get; private set; } = new(false, "只读：尚未验证授权", "", false, false, null);

    public static event Action? Changed;

    /// <summary>App 开库后交进来；授权只读时它只给只读连接（写入报 SQLITE_READONLY，App 转成授权提示）</summary>
    public static CydaRel.Core.OrderDatabase? Database { get; set; }

    public static void Apply(LicenseStatus status)
    {
        Current = status;
        if (Database != null) Database.ReadOnly = !status.CanWrite;
        Changed?.Invoke();
    }

    public static LicenseStatus EvaluateLocal() => From(Service.CheckCached());

    public static LicenseStatus CheckOnline() => From(Service.CheckWithLegacyMigration(MachineIdentity.LegacyCredentials));

    /// <summary>只有校验通过的票据可写；其余按种类给只读文字，需要登录/没有授权的会弹授权窗</summary>
    public static LicenseStatus From(LicenseResult result)
    {
        if (result.Ticket is { } ticket)
        {
            string expiry = ticket.Permanent ? "永久" : ticket.AccountExpiresAt?.LocalDateTime.ToString("yyyy-MM-dd") ?? "未知";
            return new LicenseStatus(true, result.Offline ? "已授权（离线）" : "已授权",
                $"账号：{ticket.Username}　版本：{ticket.Edition}　到期：{expiry}", false, false, ticket.SidebarLabel);
        }
        string text = result.Kind switch
        {
            "login-required" => "只读：未登录",
            "password-change-required" => "只读：需要修改密码",
            "expired" => "只读：授权已到期",
            "disabled" => "只读：账号已停用",
            "machine-taken" => "只读：账号已绑定其他电脑",
            "network" => "只读：无法联网验证授权",
            "clock" => "只读：电脑时间不对",
            _ => "只读：授权验证出错",
        };
        return new LicenseStatus(false, text, result.Message,
            result.Kind is "login-required" or "password-change-required",
            result.Kind is "expired" or "disabled" or "machine-taken", null);
    }
}
