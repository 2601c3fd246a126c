/*
 * Wraps the server's authentication and audit endpoints as static calls on a shared
 * RemoteConnection. Login stores the returned token on the connection, so every later Send carries
 * it as a Bearer header until Logout clears it. Each call checks one exact success status. Login
 * turns any other status into a RemoteAuthException. Me and LogExport pass failures to
 * RemoteRepository.Failure.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaRel.Core.Remote;

/// <summary>
/// 登录结果：令牌、过期时间和服务器返回的用户信息。
/// </summary>
public sealed record RemoteLogin(string Token, DateTimeOffset ExpiresAt, JsonNode User);

public static class RemoteAuth
{
    /// <summary>确认目标服务器有正常响应。</summary>
    public static JsonNode Ping(RemoteConnection connection)
    {
        var (status, body) = connection.Send(HttpMethod.Get, "api/v1/ping");
        // A body that is the JSON literal null also counts as unavailable; a body that is not JSON
        // makes JsonNode.Parse throw a JsonException instead.
        if (status != HttpStatusCode.OK || JsonNode.Parse(body) is not { } root)
        {
            throw new RemoteUnavailableException($"服务器没有正常响应（{(int)status}）。");
        }
        return root;
    }

    public static RemoteLogin Login(
        RemoteConnection connection, string loginName, string password,
        bool remember, string? device, string? machine)
    {
        var payload = JsonSerializer.Serialize(new
        {
            loginName, password, remember, device, machine
        });
        var (status, body) = connection.Send(HttpMethod.Post, "api/v1/auth/login", payload);
        if (status != HttpStatusCode.OK)
        {
            // TryParse lets a non-JSON error page still produce a RemoteAuthException, using the
            // default message and a null code.
            var error = TryParse(body);
            throw new RemoteAuthException(
                error?["message"]?.GetValue<string>() ?? "登录失败。",
                error?["code"]?.GetValue<string>());
        }

        var root = JsonNode.Parse(body)!;
        var token = root["token"]!.GetValue<string>();
        // Setting the token here is what authenticates every later request on this connection.
        connection.Token = token;
        return new RemoteLogin(token, root["expiresAt"]!.GetValue<DateTimeOffset>(), root["user"]!);
    }

    /// <summary>取当前登录用户的信息。</summary>
    public static JsonNode? Me(RemoteConnection connection)
    {
        var (status, body) = connection.Send(HttpMethod.Get, "api/v1/auth/me");
        if (status != HttpStatusCode.OK)
        {
            throw RemoteRepository.Failure(status, body, "me");
        }
        return JsonNode.Parse(body);
    }

    /// <summary>往服务器审计记一条导出事件。</summary>
    public static void LogExport(RemoteConnection connection, string detail)
    {
        var payload = JsonSerializer.Serialize(new { kind = "export", detail });
        var (status, body) = connection.Send(HttpMethod.Post, "api/v1/audit/event", payload);
        // Only 204 counts as success, so a 200 with a body would still be reported through
        // Failure.
        if (status != HttpStatusCode.NoContent)
        {
            throw RemoteRepository.Failure(status, body, "export");
        }
    }

    public static void Logout(RemoteConnection connection)
    {
        // With no token there is no session to end, and no request is sent.
        if (connection.Token is null)
        {
            return;
        }
        try
        {
            // The logout response status is ignored.
            connection.Send(HttpMethod.Post, "api/v1/auth/logout");
        }
        finally
        {
            // The token is cleared even when Send throws RemoteUnavailableException, so the client
            // never keeps a session it could not end.
            connection.Token = null;
        }
    }

    private static JsonNode? TryParse(string body)
    {
        try { return JsonNode.Parse(body); }
        catch (JsonException) { return null; }
    }
}
