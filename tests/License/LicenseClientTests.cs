/*
 * Runs the license service against local HTTP endpoints: a server that answers with a known
 * refusal code and message, and a free port with nothing listening. FreePort stops its probe
 * listener before returning, so the port it gives back is expected to be closed. Every service
 * keeps its state file in this class's temp folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using LicenseServer;
using TortaRia.LicenseClient.Core;

namespace CydaRel.Tests.License;

public sealed class LicenseClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lic-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A service whose state file does not exist yet, so it starts without a session.</summary>
    private LicenseService Service(string url) =>
        new(new LicenseApi(url), new LicenseStateStore(Path.Combine(_dir, "state.dat")), TicketVerifier.Production(), "ABCDEF012345678");

    [Fact]
    public void Login_AgainstStandIn_IsRefusedWithServerCodeAndMessage()
    {
        var port = FreePort();
        using var server = new RefusingLicenseServer($"http://127.0.0.1:{port}/");
        var service = Service($"http://127.0.0.1:{port}");

        // The refusal arrives as a LicenseException carrying the server's own code and message.
        var error = Assert.Throws<LicenseException>(() => service.Login("alice", "secret"));

        Assert.Equal(RefusingLicenseServer.Code, error.Code);
        Assert.Equal(RefusingLicenseServer.Message, error.Message);
        // A refusal is not flagged as a network error, and no session is stored.
        Assert.False(error.IsNetwork);
        Assert.False(service.State.HasSession);
        // A refused announcements call gives an empty list, not an error.
        Assert.Empty(service.Announcements());
    }

    [Fact]
    public void Check_WithoutSession_AsksForLogin()
    {
        var service = Service($"http://127.0.0.1:{FreePort()}");

        Assert.Equal("login-required", service.Check().Kind);
        // With no saved ticket the offline check fails as a network result instead of throwing.
        Assert.Equal("network", service.CheckCached().Kind);
    }

    [Theory]
    [InlineData("http://127.0.0.1:{0}")]
    [InlineData("")]
    public void Post_WithNothingListening_ThrowsNetworkError(string url)
    {
        // An empty URL fails like a closed port: as a LicenseException with code "network", not as
        // an argument error.
        var service = Service(string.Format(url, FreePort()));

        // The explicit timeout bounds how long the failed connect can take.
        var error = Assert.Throws<LicenseException>(() => service.Login("alice", "secret", TimeSpan.FromSeconds(5)));

        Assert.True(error.IsNetwork);
        Assert.Equal("network", error.Code);
    }
}
