/*
 * A licence call that failed: the server's error code and message, or the code "network" when the
 * server could not be reached or did not answer in time. MessageFor gives the stock text for a
 * code, used when the server sent no message of its own.
 */
namespace TortaRia.LicenseClient.Core;

public sealed class LicenseException : Exception
{
    public const string NetworkCode = "network";

    public LicenseException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
    public bool IsNetwork => Code == NetworkCode;
    public string DisplayMessage => string.IsNullOrWhiteSpace(Message) ? MessageFor(Code) : Message;

    public static string MessageFor(string code) => code switch
    {
        NetworkCode => "无法连接授权服务器，请检查网络。",
        "invalid_session" => "登录已失效，请重新登录。",
        "account_expired" => "账号授权已到期。",
        "account_disabled" => "账号已被停用。",
        "machine_mismatch" => "账号已绑定其他电脑，请先在原电脑上解绑。",
        "password_change_required" => "请先修改密码。",
        _ => $"授权服务器返回错误（{code}）。",
    };
}
