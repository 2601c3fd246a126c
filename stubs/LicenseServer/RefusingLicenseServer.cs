/*
 * STAND-IN, not the real licence server: a local server for runs and tests on this machine. It
 * answers every call of the protocol LicenseApi reads (login, register, heartbeat, recharge,
 * profile/update, password/change, unbind, logout, announcements, and any other path) with a
 * refusal: HTTP 403 and {"ok": false, "error": "refused", "message": ...}. It never opens a session
 * and never issues a ticket, so the app stays read-only against it.
 *
 * Start: dotnet run --project stubs/LicenseServer [-- http://127.0.0.1:5080/]
 * and point the app at it with CYDAREL_LICENSE_SERVER=http://127.0.0.1:5080
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    public const string Code = "refused";
    public const string Message = "这是本机的授权服务器替身，不受理任何授权请求。";

    private static readonly byte[] Answer = Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(new { ok = false, error = Code, message = Message }));

    private readonly HttpListener _listener = new();

    /// <summary>Starts listening at once; prefix is like "http://127.0.0.1:5080/".</summary>
    public RefusingLicenseServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            try
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(Answer);
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException) { }
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var server = new RefusingLicenseServer(prefix);
        Console.WriteLine($"授权服务器替身（全部拒绝）：{prefix}，按 Ctrl+C 结束");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
