/*
 * Holds the JSON settings and repository route prefix shared by client and server calls, plus the
 * exceptions that separate authentication, permission and reachability failures for the interface.
 */
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaRel.Core.Remote;

/// <summary>
/// 远程协议共用的东西。
/// </summary>
public static class RemoteProtocol
{
    /// <summary>
    /// JSON 序列化选项。放宽转义以免中文被编码；IncludeFields 让公开字段也参与序列化。
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary><see cref="IOrderRepository"/> 的方法都走 <c>POST api/v1/repo/&lt;方法名&gt;</c>。</summary>
    public const string RepoPath = "api/v1/repo/";
}

/// <summary>HTTP 401，或 403 上带着表示改密码的业务码。</summary>
public sealed class RemoteAuthException(string message, string? code) : InvalidOperationException(message)
{
    /// <summary>
    /// The server's business code, such as must_change_password, which RemoteRepository.Failure
    /// uses to tell a forced password change from a plain permission refusal.
    /// </summary>
    public string? Code { get; } = code;
}

/// <summary>HTTP 403：登录过了，但不许做这个操作。</summary>
public sealed class RemotePermissionException(string message) : InvalidOperationException(message);

/// <summary>连不上服务器、超时、或者对面不是预期的服务器。</summary>
public sealed class RemoteUnavailableException(string message, Exception? inner = null) : InvalidOperationException(message, inner);
