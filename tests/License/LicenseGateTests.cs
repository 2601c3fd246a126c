using CydaRel;
using TortaRia.LicenseClient.Core;

namespace CydaRel.Tests.License;

public class LicenseGateTests
{
    [Theory]
    [InlineData("login-required", true, false)]
    [InlineData("password-change-required", true, false)]
    [InlineData("expired", false, true)]
    [InlineData("disabled", false, true)]
    [InlineData("machine-taken", false, true)]
    [InlineData("network", false, false)]
    [InlineData("clock", false, false)]
    [InlineData("error", false, false)]
    public void From_FailedResult_IsReadOnly(string kind, bool needsLogin, bool notEntitled)
    {
        var status = LicenseGate.From(LicenseResult.Fail(kind, "msg"));
        Assert.False(status.CanWrite);
        Assert.StartsWith("只读：", status.Text);
        Assert.Equal("msg", status.Detail);
        Assert.Equal(needsLogin, status.NeedsLogin);
        Assert.Equal(notEntitled, status.NotEntitled);
    }

    [Fact]
    public void From_OkResult_IsWritable()
    {
        var ticket = Ticket.FromJson(Json.ParseObject("""{"claims": {"username": "alice", "company_name": "Acme", "access_type": "permanent"}, "signature": "c2ln"}""")!)!;
        var status = LicenseGate.From(LicenseResult.Ok(ticket, true));
        Assert.True(status.CanWrite);
        Assert.Equal("Acme", status.Holder);
        Assert.Contains("离线", status.Text);
    }
}
