/*
 * Drives the remote client against an order server running in-process on loopback. It covers
 * probing, address normalization, thumbprint pinning, login and logout, repository round trips and
 * error mapping, the change feed, and folder resolution against a share. One ServerFixture is
 * shared by all tests in the class, so each test creates its own projects and signs in on its own
 * connection. The server starts on port 0, and tests read the real port, address and thumbprint
 * back from it.
 */
using System.Net;
using System.Net.Sockets;
using CydaRel.Core;
using CydaRel.Core.Remote;
using CydaRel.Stubs;
using Microsoft.Data.Sqlite;

namespace CydaRel.Tests.Remote;

/// <summary>One order-server stand-in on 127.0.0.1 and a free port, over a database in a temp folder.</summary>
public sealed class ServerFixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("cydarel-remote-").FullName;
    public OrderServer Server { get; }

    /// <summary>
    /// Port 0 lets the system choose the port; the dictionary holds the one account that can sign
    /// in.
    /// </summary>
    public ServerFixture() =>
        Server = OrderServer.Start(Path.Combine(Dir, "server.db"), new Dictionary<string, string> { ["张三"] = "对的密码" }, port: 0);

    /// <summary>
    /// Passing a thumbprint replaces the server's real one, which is how the pinning test forces a
    /// mismatch.
    /// </summary>
    public RemoteConnection Connect(string? thumbprint = null) => new(Server.BaseUrl, thumbprint ?? Server.Thumbprint);

    public RemoteConnection SignedIn()
    {
        var connection = Connect();
        // Login stores the token on the connection, as Login_Me_Export_Logout shows.
        RemoteAuth.Login(connection, "张三", "对的密码", false, "测试", "PC-1");
        return connection;
    }

    public void Dispose()
    {
        // Dispose cannot be async, so it blocks on the async dispose. Clearing the pools lets
        // SQLite release the file before the folder is deleted.
        Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}

public class RemoteClientTests(ServerFixture fx) : IClassFixture<ServerFixture>
{
    private Project NewProject(string name) => new() { Name = name, CustomerId = "", FolderPath = fx.Dir };

    [Fact]
    public void Probe_ReturnsServerThumbprintAndPing()
    {
        // Probe takes host:port without a scheme.
        var (thumbprint, ping) = RemoteProbe.Probe($"127.0.0.1:{fx.Server.Port}");
        Assert.Equal(fx.Server.Thumbprint, thumbprint);
        Assert.Equal("CaldaNixServer", ping["product"]!.GetValue<string>());
    }

    [Fact]
    public void Probe_NothingListeningOrABadAddress_IsUnavailable()
    {
        // Finds a free port and closes it again, so nothing is listening there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.Throws<RemoteUnavailableException>(() => RemoteProbe.Probe($"127.0.0.1:{port}"));
        // A non-numeric port is reported as unavailable too, not as a format error.
        Assert.Throws<RemoteUnavailableException>(() => RemoteProbe.Probe("127.0.0.1:端口"));
    }

    [Theory]
    [InlineData("server", "https://server:5280/")]
    [InlineData(" http://server:8443/api/v1 ", "https://server:8443/")]
    [InlineData("server/9000", "https://server:5280/")]
    public void Normalize_AddsHttpsAndDefaultPort_DropsPath(string input, string expected) =>
        Assert.Equal(expected, RemoteProbe.Normalize(input));

    [Fact]
    public void Connection_AcceptsOnlyThePinnedThumbprint()
    {
        using var pinned = fx.Connect();
        Assert.Equal("CaldaNixServer", RemoteAuth.Ping(pinned)["product"]!.GetValue<string>());

        // A 64-character thumbprint that differs from the server's makes the call fail as
        // unavailable, not as an auth error.
        using var other = fx.Connect(new string('A', 64));
        Assert.Throws<RemoteUnavailableException>(() => RemoteAuth.Ping(other));
    }

    [Fact]
    public void Login_Me_Export_Logout()
    {
        using var connection = fx.Connect();
        var refused = Assert.Throws<RemoteAuthException>(() => RemoteAuth.Login(connection, "张三", "错的", false, null, null));
        Assert.Equal("bad_login", refused.Code);
        // A refused login leaves the connection without a token.
        Assert.Null(connection.Token);

        var login = RemoteAuth.Login(connection, "张三", "对的密码", true, "测试", "PC-1");
        Assert.Equal(login.Token, connection.Token);
        Assert.True(login.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal("张三", RemoteAuth.Me(connection)!["loginName"]!.GetValue<string>());
        RemoteAuth.LogExport(connection, "导出订单列表");

        RemoteAuth.Logout(connection);
        Assert.Null(connection.Token);
        // Putting the old token back after logout is refused, so the server no longer accepts it.
        connection.Token = login.Token;
        Assert.Throws<RemoteAuthException>(() => RemoteAuth.Me(connection));
    }

    [Fact]
    public void Repository_RoundTripsProjects_WritesBackVersions_RefusesStaleSaves()
    {
        using var connection = fx.SignedIn();
        var repo = RemoteRepository.Create(connection);
        var project = NewProject("厨房台面");
        repo.InsertProjects([project]);
        // The number the server assigned comes back into the caller's object.
        Assert.False(string.IsNullOrEmpty(project.ProjectNo));
        // This copy keeps the row version it had when read.
        var stale = repo.GetProject(project.Id);
        Assert.Equal(("厨房台面", project.ProjectNo), (stale.Name, stale.ProjectNo));

        project.Name = "厨房台面（改）";
        repo.UpdateProject(project);
        // UpdateProject writes the new row version back into the caller's object.
        Assert.True(project.RowVersion > stale.RowVersion);
        Assert.Equal("厨房台面（改）", repo.GetProjects().Single(i => i.Project.Id == project.Id).Project.Name);

        stale.Note = "旧副本";
        // The copy's older version is refused as a conflict naming the project, and the message
        // includes the login name.
        var conflict = Assert.Throws<ConcurrencyConflictException>(() => repo.UpdateProject(stale));
        Assert.Equal(project.Id, conflict.EntityId);
        Assert.Contains("张三", conflict.Message);
    }

    [Fact]
    public void Repository_MapsRefusalsOntoDomainErrors()
    {
        using var connection = fx.SignedIn();
        // Server refusals arrive as InvalidOperationException with the server's text.
        var missing = Assert.Throws<InvalidOperationException>(() => RemoteRepository.Create(connection).UpdateProject(NewProject("没有这个")));
        Assert.Equal("项目不存在。", missing.Message);
        var blank = Assert.Throws<InvalidOperationException>(() => RemoteRepository.Create(connection).SaveCustomer(new Customer { Name = " " }));
        Assert.Equal("客户名称不能为空。", blank.Message);

        using var anonymous = fx.Connect();
        // Without a login even reads fail with an auth error.
        Assert.Throws<RemoteAuthException>(() => RemoteRepository.Create(anonymous).GetProjects());
    }

    [Fact]
    public void Changes_SinceASequence_NameTheWrite()
    {
        using var connection = fx.SignedIn();
        // Since(0) is used here only to read the current sequence number.
        var before = RemoteChanges.Since(connection, 0).Seq;
        var project = NewProject("卫生间");
        RemoteRepository.Create(connection).InsertProjects([project]);

        var changes = RemoteChanges.Since(connection, before);
        Assert.False(changes.Reset);
        Assert.True(changes.Seq > before);
        // Changes are grouped by entity name, each group listing Ids.
        Assert.Contains(project.Id, changes.Changes.Single(g => g.Entity == "Project").Ids);
    }

    [Theory]
    [InlineData(@"\\nas\共享")]
    [InlineData("")]
    public void SharePathRepository_ResolvesFoldersAgainstTheShare(string share)
    {
        var dir = Directory.CreateTempSubdirectory("cydarel-share-").FullName;
        try
        {
            var local = new SqliteOrderRepository(new OrderDatabase(Path.Combine(dir, "local.db")));
            var repo = SharePathRepository.Create(local, () => share);
            var relative = new Project { Name = "甲", CustomerId = "", FolderPath = dir, RelFolder = "客户A" };
            var absolute = new Project { Name = "乙", CustomerId = "", FolderPath = dir };
            repo.InsertProjects([relative, absolute]);
            repo.InsertOrder(new ProjectOrder { ProjectId = relative.Id }, []);

            // Worked: with share \\nas\共享 and RelFolder 客户A, the folder becomes the share joined
            // with 客户A. With an empty share the stored folder is kept, and a project without
            // RelFolder always keeps its own path.
            var resolved = share == "" ? dir : Path.Combine(share, "客户A");
            Assert.Equal(resolved, relative.FolderPath);
            Assert.Equal(resolved, repo.GetProject(relative.Id).FolderPath);
            Assert.Equal(dir, repo.GetProjects().Single(i => i.Project.Id == absolute.Id).Project.FolderPath);
            // Orders carry the same resolved project folder.
            Assert.Equal(resolved, repo.GetOrders().Single().ProjectFolder);
            // The inner repository's own exception comes through, not a reflection wrapper.
            Assert.Throws<InvalidOperationException>(() => repo.UpdateProject(new Project { Name = "丙", FolderPath = dir }));
        }
        finally
        {
            // Pools are cleared so SQLite lets go of the file before the folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
