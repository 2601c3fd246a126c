/*
 * STAND-IN, not the real order server: a small ASP.NET Core host that answers exactly the routes
 * the core's remote client (002_CydaRelCore/src/Remote) calls, for running and testing that client.
 * It listens on 127.0.0.1 over HTTPS with a self-signed certificate made at start (its SHA-256
 * thumbprint is what the client pins), signs users in from a fixed name/password list with random
 * tokens that expire, and serves every IOrderRepository call through SqliteOrderRepository over
 * OrderDatabase with conflict checking on. Writes are kept in memory as a change sequence for
 * api/v1/changes; the sequence starts at the start time in milliseconds, so a number from before
 * a restart cannot be joined and gets a reset.
 */
using System.Collections;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CydaRel.Core;
using CydaRel.Core.Remote;

namespace CydaRel.Stubs;

/// <summary>订单服务器替身：只有客户端调用到的接口。</summary>
public sealed class OrderServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly IOrderRepository _repo;
    private readonly IReadOnlyDictionary<string, string> _users;
    private readonly Dictionary<string, (string User, string? Machine, DateTimeOffset ExpiresAt)> _tokens = new(StringComparer.Ordinal);
    private readonly List<(long Seq, string Entity, string[] Ids)> _changes = [];
    private readonly long _firstSeq = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private long _seq;

    public string Thumbprint { get; }
    public int Port { get; }
    public string BaseUrl => $"https://127.0.0.1:{Port}/";

    /// <summary>开库并开始监听；端口 0 表示随便找一个空闲端口。</summary>
    public static OrderServer Start(string dbPath, IReadOnlyDictionary<string, string> users, int port = 5280, string? projectRoot = null)
        => new(dbPath, users, port, projectRoot);

    private OrderServer(string dbPath, IReadOnlyDictionary<string, string> users, int port, string? projectRoot)
    {
        _users = users;
        _seq = _firstSeq;
        _repo = new SqliteOrderRepository(new OrderDatabase(dbPath)) { CheckConflicts = true, ServerProjectRoot = projectRoot };
        var certificate = MakeCertificate();
        Thumbprint = certificate.GetCertHashString(HashAlgorithmName.SHA256);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        _app = builder.Build();
        Map(_app);
        _app.StartAsync().GetAwaiter().GetResult();
        Port = new Uri(_app.Urls.First()).Port;
    }

    /// <summary>自签证书，每次启动新做一张。</summary>
    private static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Re-imported from PFX so the private key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    private void Map(WebApplication app)
    {
        app.MapGet("api/v1/ping", () => Results.Json(new { product = "CaldaNixServer", version = "stub" }));

        app.MapPost("api/v1/auth/login", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var name = body?["loginName"]?.GetValue<string>();
            if (name is null || !_users.TryGetValue(name, out var password) || password != body?["password"]?.GetValue<string>())
                return Error(401, "用户名或密码不对。", "bad_login");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var expiresAt = DateTimeOffset.UtcNow.AddHours(body?["remember"]?.GetValue<bool>() == true ? 24 * 30 : 12);
            lock (_tokens) _tokens[token] = (name, body?["machine"]?.GetValue<string>(), expiresAt);
            return Results.Json(new { token, expiresAt, user = new { loginName = name } });
        });

        app.MapGet("api/v1/auth/me", (HttpRequest request) =>
            UserOf(request) is { } user ? Results.Json(new { loginName = user }) : Unauthorized());

        app.MapPost("api/v1/auth/logout", (HttpRequest request) =>
        {
            lock (_tokens) _tokens.Remove(TokenOf(request) ?? "");
            return Results.NoContent();
        });

        app.MapPost("api/v1/audit/event", async (HttpRequest request) =>
        {
            if (UserOf(request) is not { } user) return Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body);
            Console.WriteLine($"[审计] {user} {body?["kind"]} {body?["detail"]}");
            return Results.NoContent();
        });

        app.MapGet("api/v1/changes", (HttpRequest request, long since) =>
        {
            if (UserOf(request) is null) return Unauthorized();
            lock (_changes)
            {
                var reset = since < _firstSeq || since > _seq;
                var groups = reset ? [] : _changes.Where(c => c.Seq > since).GroupBy(c => c.Entity)
                    .Select(g => new RemoteChangeGroup(g.Key, g.SelectMany(c => c.Ids).Distinct().ToList())).ToList();
                return Results.Json(new RemoteChangeSet(_seq, reset, groups));
            }
        });

        app.MapPost(RemoteProtocol.RepoPath + "{method}", async (HttpRequest request, string method) =>
        {
            if (SessionOf(request) is not { } session) return Unauthorized();
            if (typeof(IOrderRepository).GetMethod(method) is not { } target) return Results.NotFound();
            var parameters = target.GetParameters();
            var payload = await JsonNode.ParseAsync(request.Body) as JsonArray ?? [];
            // Arguments arrive by position and are read by the interface's declared parameter types.
            var args = parameters.Select((p, i) => i < payload.Count ? payload[i].Deserialize(p.ParameterType, RemoteProtocol.Json) : null).ToArray();
            object? result;
            // The repository's audit rows name the signed-in user and the machine given at login.
            AuditContext.Current = new AuditContext(session.User, session.User, session.Machine);
            try
            {
                result = target.Invoke(_repo, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is ConcurrencyConflictException conflict)
            {
                return Results.Json(new { message = conflict.Message, entityId = conflict.EntityId }, statusCode: 409);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is InvalidOperationException or ArgumentException)
            {
                return Results.Json(new { message = ex.InnerException.Message }, statusCode: 422);
            }
            if (!method.StartsWith("Get", StringComparison.Ordinal) || method.StartsWith("GetOrCreate", StringComparison.Ordinal))
                Record(method, parameters, args, result);
            // The arguments go back as they stand after the call, so the client can copy new
            // RowVersions and numbers into its own objects.
            var answer = new JsonObject
            {
                ["args"] = new JsonArray(parameters.Select((p, i) => JsonSerializer.SerializeToNode(args[i], p.ParameterType, RemoteProtocol.Json)).ToArray())
            };
            if (target.ReturnType != typeof(void))
                answer["result"] = JsonSerializer.SerializeToNode(result, target.ReturnType, RemoteProtocol.Json);
            return Results.Content(answer.ToJsonString(RemoteProtocol.Json), "application/json");
        });
    }

    /// <summary>记一次写入：实体名取方法名去掉动词，编号取参数和结果里的 Id。</summary>
    private void Record(string method, ParameterInfo[] parameters, object?[] args, object? result)
    {
        var entity = Regex.Replace(method, "^(GetOrCreate|[A-Z][a-z]+)(?=[A-Z])", "").TrimEnd('s');
        var ids = parameters.Select((p, i) => IdsOf(args[i], p.Name!)).Append(IdsOf(result, "")).SelectMany(x => x).Distinct().ToArray();
        lock (_changes) _changes.Add((++_seq, entity, ids));
    }

    private static IEnumerable<string> IdsOf(object? value, string name) => value switch
    {
        string s => name == "id" || name.EndsWith("Id", StringComparison.Ordinal) ? [s] : [],
        IEnumerable<string> list => name == "ids" ? list : [],
        IDictionary => [],
        IEnumerable items => items.Cast<object?>().SelectMany(item => IdsOf(item, "")),
        not null when value.GetType().GetProperty("Id")?.GetValue(value) is string id => [id],
        _ => []
    };

    private static string? TokenOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
    }

    /// <summary>令牌对应的登录；没带、不认识或已过期都是 null。</summary>
    private (string User, string? Machine, DateTimeOffset ExpiresAt)? SessionOf(HttpRequest request)
    {
        lock (_tokens)
            return TokenOf(request) is { } token && _tokens.TryGetValue(token, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
                ? session
                : null;
    }

    private string? UserOf(HttpRequest request) => SessionOf(request)?.User;

    private static IResult Unauthorized() => Error(401, "登录已失效，请重新登录。", "unauthorized");

    private static IResult Error(int status, string message, string code) => Results.Json(new { message, code }, statusCode: status);

    /// <summary>等到进程被要求退出（Ctrl+C）。</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
