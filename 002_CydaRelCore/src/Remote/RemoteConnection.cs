/*
 * Owns one HttpClient bound to a base URL. It accepts the server certificate only when its SHA-256
 * hash equals the stored thumbprint. Send attaches the current Token, posts optional JSON and
 * returns the raw status and body. Transport errors and timeouts become
 * RemoteUnavailableException, while HTTP errors are left for the caller to interpret.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CydaRel.Core.Remote;

/// <summary>
/// 一个到服务器的连接。
///
/// 服务器拿的是自签证书，没法走公共 CA 链校验，所以信任锚钉死在客户端本地的指纹上。
/// 证书指纹不符的连接会被拒绝。
/// </summary>
public sealed class RemoteConnection : IDisposable
{
    private readonly HttpClient _http;

    public RemoteConnection(string baseUrl, string thumbprint, TimeSpan? timeout = null)
    {
        // The trailing slash makes relative paths like api/v1/ping resolve under the base path
        // instead of replacing its last segment.
        BaseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        Thumbprint = thumbprint;
        // Chain and name errors are ignored, and the fingerprint match is the only acceptance
        // test. The comparison ignores case because the hash string is uppercase hex.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert is not null
                && string.Equals(
                    cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256),
                    thumbprint, StringComparison.OrdinalIgnoreCase),
            AutomaticDecompression = DecompressionMethods.All
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(BaseUrl),
            Timeout = timeout ?? TimeSpan.FromSeconds(60)
        };
    }

    public string BaseUrl { get; }
    public string Thumbprint { get; }
    public string? Token { get; set; }

    /// <summary>发一个请求。非 2xx 不在这里判断对错，只报 HTTP 状态和正文。</summary>
    public (HttpStatusCode Status, string Body) Send(HttpMethod method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // The token is read on every request, so Login and Logout take effect on the next call.
        if (Token is not null)
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        }
        if (json is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        try
        {
            using var response = _http.Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8);
            var text = reader.ReadToEnd();
            // Every status, including 4xx and 5xx, is returned rather than thrown.
            return (response.StatusCode, text);
        }
        catch (HttpRequestException ex)
        {
            throw new RemoteUnavailableException("连不上服务器，请检查网络，或确认服务器电脑已开机。", ex);
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient reports its own timeout as a TaskCanceledException, which is why a
            // cancellation is reported as a timeout here.
            throw new RemoteUnavailableException("服务器响应超时，请稍后再试。", ex);
        }
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
