/*
 * Command line of the order-server STAND-IN (see OrderServer.cs):
 *   dotnet run --project stubs/OrderServer -- --db orders.db --user 张三:密码 [--users FILE] [--port 5280] [--root DIR]
 * --user may repeat; FILE holds one name:password a line (lines starting with # are skipped).
 * It prints the address and the certificate thumbprint the client is to pin, then runs until Ctrl+C.
 */
using CydaRel.Core.Remote;
using CydaRel.Stubs;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var lines = args.Select((a, i) => (a, i)).Where(x => x.a == "--user" && x.i + 1 < args.Length).Select(x => args[x.i + 1]).ToList();
if (Option("--users") is { } file) lines.AddRange(File.ReadAllLines(file));
var users = new Dictionary<string, string>(StringComparer.Ordinal);
foreach (var line in lines.Where(l => l.Contains(':') && !l.StartsWith('#')))
    users[line[..line.IndexOf(':')].Trim()] = line[(line.IndexOf(':') + 1)..];

await using var server = OrderServer.Start(Option("--db") ?? "orders.db", users, int.Parse(Option("--port") ?? "5280"), Option("--root"));
Console.WriteLine($"订单服务器替身已启动：{server.BaseUrl}（{users.Count} 个用户）");
Console.WriteLine($"证书指纹（SHA-256）：{RemoteProbe.Display(server.Thumbprint)}");
Console.WriteLine(server.Thumbprint);
await server.WaitForShutdownAsync();
