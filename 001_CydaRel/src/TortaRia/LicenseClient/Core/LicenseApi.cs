/*
 * Posts one licence call to the server: a JSON object to ServerUrl + "/" + path, with the session
 * token as a Bearer header when there is one. The answer is a JSON object; "ok": true returns it
 * whole, otherwise its "error" and "message" become a LicenseException. No answer in time, a
 * failed connection or an address that is not set throw a LicenseException with IsNetwork.
 */
using System.Net.Http.Headers;
using System.Text;

namespace TortaRia.LicenseClient.Core;

public sealed class LicenseApi
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Each call sets its own time limit through a cancellation token.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public LicenseApi(string serverUrl) => ServerUrl = serverUrl.Trim().TrimEnd('/');

    public string ServerUrl { get; }

    public JsonObject Post(string path, Dictionary<string, object?> values, string? token = null, TimeSpan? timeout = null)
    {
        if (!Uri.TryCreate(ServerUrl + "/" + path, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new LicenseException(LicenseException.NetworkCode, "没有设置授权服务器地址。");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(Json.Serialize(values), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        int status;
        string text;
        try
        {
            using var cancel = new CancellationTokenSource(timeout ?? DefaultTimeout);
            using var response = Http.Send(request, cancel.Token);
            status = (int)response.StatusCode;
            using var reader = new StreamReader(response.Content.ReadAsStream(cancel.Token), Encoding.UTF8);
            text = reader.ReadToEnd();
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new LicenseException(LicenseException.NetworkCode, "无法连接授权服务器：" + exception.Message);
        }
        var answer = Json.ParseObject(text)
            ?? throw new LicenseException("bad_response", $"授权服务器的回答无法识别（HTTP {status}）。");
        if (!answer.Bool("ok"))
            throw new LicenseException(answer.String("error", "server_error"), answer.String("message"));
        return answer;
    }
}
