/*
 * Implements IOrderRepository as a DispatchProxy, turning every call into a positional JSON POST
 * named after the method. It then applies the reply in three steps: it records ids the server says
 * to hide, writes the server's copy of each argument back into the caller's objects and
 * deserializes the result. Non-200 replies are mapped by Failure onto the domain exceptions, which
 * RemoteAuth and RemoteChanges also use.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaRel.Core.Remote;

/// <summary>
/// 客户端的 <see cref="IOrderRepository"/>：把每一次调用变成对服务器
/// <c>api/v1/repo/&lt;方法名&gt;</c> 的一次请求。
///
/// 服务器改的是参数反序列化出来的副本，所以调用返回后要把服务器送回的参数写回调用方的对象。
/// </summary>
public class RemoteRepository : DispatchProxy
{
    /// <summary>
    /// Assigned by Create right after the proxy is generated; the proxy cannot be used before that.
    /// </summary>
    private RemoteConnection _connection = null!;

    /// <summary>服务器报回的、不应再显示的编号。</summary>
    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);

    /// <summary>建一个连到指定服务器的远程库。</summary>
    public static IOrderRepository Create(RemoteConnection connection)
    {
        // DispatchProxy generates a type that derives from RemoteRepository and implements
        // IOrderRepository, so the cast on the next line always succeeds.
        var repo = Create<IOrderRepository, RemoteRepository>();
        ((RemoteRepository)repo)._connection = connection;
        return repo;
    }

    /// <summary>服务器报回的、不应再显示的编号。</summary>
    public static IReadOnlySet<string> Hidden(IOrderRepository remote) => ((RemoteRepository)remote)._hidden;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // The proxy may pass null for a parameterless method, so it becomes an empty array.
        args ??= [];
        var parameters = method!.GetParameters();

        var payload = new JsonArray();
        for (var i = 0; i < parameters.Length; i++)
        {
            // Each argument is serialized by its declared parameter type, and the array keeps
            // parameter order because the server matches arguments by position.
            payload.Add(JsonSerializer.SerializeToNode(args[i], parameters[i].ParameterType, RemoteProtocol.Json));
        }
        // Only the method name forms the route, so overloads with the same name share one
        // endpoint.
        var (status, text) = _connection.Send(HttpMethod.Post, RemoteProtocol.RepoPath + method.Name, payload.ToJsonString(RemoteProtocol.Json));
        if (status != HttpStatusCode.OK)
        {
            throw Failure(status, text, method.Name);
        }

        // A body of the literal null throws here, while a non-JSON body makes Parse throw a
        // JsonException.
        var envelope = JsonNode.Parse(text) ?? throw new InvalidOperationException("服务器返回了空内容：" + method.Name);
        if (envelope["hidden"] is JsonArray hidden)
        {
            foreach (var id in hidden)
            {
                if (id?.GetValue<string>() is { } number)
                {
                    // Access to the set is locked so concurrent calls can add ids at the same
                    // time.
                    lock (_hidden)
                    {
                        _hidden.Add(number);
                    }
                }
            }
        }
        if (envelope["args"] is JsonArray fromServer)
        {
            // The loop stops at the shorter list, so if the server sends back fewer args than the
            // method has parameters, the rest are left untouched.
            for (var i = 0; i < parameters.Length && i < fromServer.Count; i++)
            {
                WriteBack(args[i], fromServer[i], parameters[i].ParameterType);
            }
        }
        // Void methods return null, and so does a reply with no result field.
        return method.ReturnType == typeof(void)
            ? null
            : envelope["result"] is { } result
                ? JsonSerializer.Deserialize(result, method.ReturnType, RemoteProtocol.Json)
                : null;
    }

    /// <summary>HTTP 错误码对应回领域里的错误类型；业务错误的消息原样回到界面。</summary>
    public static Exception Failure(HttpStatusCode status, string text, string what)
    {
        string? message = null, code = null;
        try
        {
            var node = JsonNode.Parse(text);
            message = node?["message"]?.GetValue<string>();
            code = node?["code"]?.GetValue<string>();
        }
        catch (JsonException) { }

        // Mapping: 401 always, or 403 with must_change_password, gives RemoteAuthException. Other
        // 403s give RemotePermissionException, 422 gives InvalidOperationException, and 409 gives
        // ConcurrencyConflictException. Anything else gives a generic error naming the call.
        return status switch
        {
            HttpStatusCode.Unauthorized => new RemoteAuthException(message ?? "登录已失效，请重新登录。", code),
            HttpStatusCode.Forbidden when code == "must_change_password" => new RemoteAuthException(message ?? "请先修改密码。", code),
            HttpStatusCode.Forbidden => new RemotePermissionException(message ?? "没有权限做这个操作。"),
            HttpStatusCode.UnprocessableEntity => new InvalidOperationException(message ?? "操作没有完成。"),
            HttpStatusCode.Conflict => new ConcurrencyConflictException(
                message ?? "这条记录已被别人修改，请重新打开后再改。",
                EntityIdOf(text) ?? ""),
            _ => new InvalidOperationException(message ?? $"服务器出错（{(int)status}）：{what}")
        };
    }

    private static string? EntityIdOf(string text)
    {
        try
        {
            return JsonNode.Parse(text)?["entityId"]?.GetValue<string>();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>把服务器端改过的内容写回调用方手里的对象。</summary>
    public static void WriteBack(object? target, JsonNode? source, Type declared)
    {
        // Strings and value types cannot be changed in place, so nothing is written back for them
        // or for null.
        if (target is null || source is null || target is string || target.GetType().IsValueType)
        {
            return;
        }
        if (target is System.Collections.IList list && source is JsonArray array)
        {
            // The element type comes from the first generic argument, such as List<Order>, or from
            // the array's element type.
            var element = declared.IsGenericType ? declared.GetGenericArguments()[0] : declared.GetElementType() ?? typeof(object);
            // Items are matched by position. For example, a list of 3 items and a server array of
            // 2 updates only the first two.
            for (var i = 0; i < list.Count && i < array.Count; i++)
            {
                WriteBack(list[i], array[i], element);
            }
            return;
        }
        if (target is System.Collections.IDictionary)
        {
            return;
        }
        // The server copy is deserialized into a fresh object of the runtime type first. Then each
        // public property that can be read and written, and is not an indexer, is copied across by
        // reference. Public fields and read-only properties are not copied back.
        var fresh = JsonSerializer.Deserialize(source, target.GetType(), RemoteProtocol.Json);
        foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
            {
                property.SetValue(target, property.GetValue(fresh));
            }
        }
    }
}
