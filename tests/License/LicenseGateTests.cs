/*
 * Maps license results to the gate's status and applies a status to a database. Every failure kind
 * gives a read-only status whose text starts with the read-only prefix and whose detail is the
 * result's message. Apply acts on the static Database property, so the test clears it in finally
 * to leave other tests untouched.
 */
using CydaRel;
using CydaRel.Tests.Db;
using Microsoft.Data.Sqlite;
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
        // Login-required and password-change-required set NeedsLogin. Expired, disabled and
        // machine-taken set NotEntitled. Network, clock and error set neither.
        var status = LicenseGate.From(LicenseResult.Fail(kind, "msg"));
        Assert.False(status.CanWrite);
        Assert.StartsWith("只读：", status.Text);
        Assert.Equal("msg", status.Detail);
        Assert.Equal(needsLogin, status.NeedsLogin);
        Assert.Equal(notEntitled, status.NotEntitled);
    }

    /// <summary>
    /// A permanent ticket parsed straight from JSON; the gate takes Holder from company_name.
    /// </summary>
    private static Ticket AcmeTicket() =>
        Ticket.FromJson(Json.ParseObject("""{"claims": {"username": "alice", "company_name": "Acme", "access_type": "permanent"}, "signature": "c2ln"}""")!)!;

    [Fact]
    public void From_OkResult_IsWritable()
    {
        var status = LicenseGate.From(LicenseResult.Ok(AcmeTicket(), true));
        Assert.True(status.CanWrite);
        Assert.Equal("Acme", status.Holder);
        // With the flag true, the status text mentions offline (离线).
        Assert.Contains("离线", status.Text);
    }

    [Fact]
    public void Apply_ReadOnlyStatus_MakesTheDatabaseReadOnly_UntilAWritableOne()
    {
        using var t = new TempDb();
        var p = t.AddProject("甲");
        LicenseGate.Database = t.Db;
        try
        {
            LicenseGate.Apply(LicenseGate.From(LicenseResult.Fail("network", "msg")));
            var refused = Assert.Throws<SqliteException>(() => t.Repo.DeleteProject(p.Id));
            // 8 is SQLite's read-only error code: the database itself refuses the write, and the
            // project stays undeleted.
            Assert.Equal(8, refused.SqliteErrorCode);
            Assert.False(t.Repo.GetProject(p.Id).IsDeleted);

            // An Ok result makes the same open database writable again.
            LicenseGate.Apply(LicenseGate.From(LicenseResult.Ok(AcmeTicket(), false)));
            t.Repo.DeleteProject(p.Id);
            Assert.True(t.Repo.GetProject(p.Id).IsDeleted);
        }
        finally
        {
            LicenseGate.Database = null;
        }
    }
}
