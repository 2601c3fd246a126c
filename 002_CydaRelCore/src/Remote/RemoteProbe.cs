/*
 * Contacts a server before any fingerprint is trusted. It accepts whatever certificate is
 * presented, records its SHA-256 hash and confirms through the ping document that the server
 * identifies itself as this product. Normalize builds the HTTPS base URL used for that request,
 * and Display formats the fingerprint in groups for a person to compare. Every transport, timeout
 * or format failure comes out as RemoteUnavailableException.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaRel.Core.Remote;

/// <summary>
/// 在信任建立之前用的：这时指纹还不在手里，先去拿服务器报上来的那一个。
/// 连不上或者对面不是本系统的服务器都会抛错误。
/// </summary>
public static class RemoteProbe
{
    /// <returns>服务器证书的指纹和它返回的确认身份的文档。</returns>
    public static (string Thumbprint, JsonNode Ping) Probe(string baseUrl, TimeSpan? timeout = null)
    {
        string? seen = null;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                // Any certificate is accepted as long as it yields a hash; that hash becomes the
                // returned thumbprint, uppercase hex, 64 characters for SHA-256.
                seen = cert?.GetCertHashString(HashAlgorithmName.SHA256);
                return seen is not null;
            }
        };
        using var http = new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(10)
        };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{Normalize(baseUrl)}api/v1/ping");
            using var response = http.Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            var text = reader.ReadToEnd();
            // All four checks must pass: a 200 status, a captured certificate hash, a JSON body
            // and a product field equal to CaldaNixServer.
            if (response.StatusCode != HttpStatusCode.OK || seen is null
                || JsonNode.Parse(text) is not { } root
                || root["product"]?.GetValue<string>() != "CaldaNixServer")
            {
                throw new RemoteUnavailableException("这个地址不是 HS 订单管理系统服务器。");
            }
            return (seen, root);
        }
        catch (UriFormatException ex)
        {
            throw new RemoteUnavailableException("服务器地址的格式不对。请检查服务器地址和端口。", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new RemoteUnavailableException("连不上这个地址。请检查服务器地址和端口，以及服务器电脑是否开机。", ex);
        }
        catch (TaskCanceledException ex)
        {
            throw new RemoteUnavailableException("连接超时。请检查服务器地址和端口。", ex);
        }
        catch (JsonException ex)
        {
            throw new RemoteUnavailableException("这个地址不是 HS 订单管理系统服务器。", ex);
        }
    }

    /// <summary>补上协议和端口，并去掉末尾可能有的路径。</summary>
    public static string Normalize(string input)
    {
        var trimmed = input.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "https://" + trimmed;
        }
        var builder = new UriBuilder(trimmed);
        // The port test looks only at the authority text between :// and the first slash, so a
        // number in the path does not count as a port.
        var hasPort = System.Text.RegularExpressions.Regex.IsMatch(
            trimmed[(trimmed.IndexOf("://", StringComparison.Ordinal) + 3)..].Split('/')[0],
            @":\d+$");
        if (!hasPort)
        {
            // Without an explicit port the URL gets 5280, not the HTTPS default of 443.
            builder.Port = 5280;
        }
        builder.Scheme = Uri.UriSchemeHttps;
        builder.Path = "/";
        return builder.Uri.ToString();
    }

    /// <summary>把十六进制指纹切成 4 个一组，好读上去对一对。</summary>
    public static string Display(string thumbprint) =>
        string.Join(' ', Enumerable.Range(0, thumbprint.Length / 4).Select(i => thumbprint.Substring(i * 4, 4)));
}
