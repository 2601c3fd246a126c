/*
 * Checks how tickets are read from a JSON object of claims plus signature, how claims are written
 * as canonical JSON, and the built-in public key. Verification is tested only on cases that must
 * fail: a malformed signature, an all-zero signature of the key's length, and claims the canonical
 * writer cannot write. Empty claims or an empty signature make FromJson return null.
 */
using TortaRia.LicenseClient.Core;

namespace CydaRel.Tests.License;

public class TicketTests
{
    /// <summary>
    /// The features array mixes in a number, server_time has no offset, ticket_expires_at carries
    /// +08:00, and account_expires_at cannot be parsed.
    /// </summary>
    private const string TicketText = """
        {"claims": {"username": "alice", "display_name": "Bob", "company_name": "Acme", "edition": "pro",
          "edition_rank": 2, "features": ["orders", 5, "stock"], "machine_code": "ABCDEF012345678",
          "access_type": "permanent", "server_time": "2026-01-02T03:04:05", "ticket_expires_at": "2026-01-02T03:14:05+08:00",
          "account_expires_at": "not a time"},
         "signature": "c2lnbmF0dXJl"}
        """;

    [Fact]
    public void FromJson_ReadsClaimsAndSignature()
    {
        var ticket = Ticket.FromJson(Json.ParseObject(TicketText)!)!;

        Assert.Equal("alice", ticket.Username);
        // SidebarLabel joins company name and display name with a space.
        Assert.Equal("Acme Bob", ticket.SidebarLabel);
        Assert.Equal(2, ticket.EditionRank);
        // The non-string feature is dropped.
        Assert.Equal(["orders", "stock"], ticket.Features);
        Assert.True(ticket.Permanent);
        // A time without an offset is read at offset zero.
        Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), ticket.ServerTime);
        // Worked: 03:14:05 at +08:00 is 19:14:05 of the previous day at offset zero.
        Assert.Equal(new DateTimeOffset(2026, 1, 1, 19, 14, 5, TimeSpan.Zero), ticket.ExpiresAt);
        // An unparseable time gives null rather than an error.
        Assert.Null(ticket.AccountExpiresAt);
        Assert.Equal("c2lnbmF0dXJl", ticket.Signature);
    }

    [Theory]
    [InlineData("""{"claims": {}, "signature": "c2ln"}""")]
    [InlineData("""{"claims": {"username": "alice"}, "signature": ""}""")]
    public void FromJson_WithoutClaimsOrSignature_IsNull(string text) =>
        Assert.Null(Ticket.FromJson(Json.ParseObject(text)!));

    [Fact]
    public void CanonicalJson_SortsKeysWithoutSpacesAndEscapesOnlyWhatItMust()
    {
        var claims = Json.ParseObject("""{"b": [1, true, null], "a": "引号\"\\\n\u0001/é", "B": {"y": 1, "x": -2}}""")!;

        // Keys are sorted ordinally, so "B" comes before "a" and "b", with no spaces. Quote,
        // backslash, newline and the control character are escaped, while slash and non-ASCII text
        // stay literal.
        Assert.Equal("""{"B":{"x":-2,"y":1},"a":"引号\"\\\n\u0001/é","b":[1,true,null]}""", CanonicalJson.Serialize(claims.Raw()));
        // Non-integer numbers are refused.
        Assert.Throws<NotSupportedException>(() => CanonicalJson.Serialize(Json.ParseObject("""{"a": 1.5}""")!.Raw()));
    }

    [Fact]
    public void ProductionKey_IsA2048BitRsaKey()
    {
        var key = TicketVerifier.ParseSubjectPublicKeyInfo(ProductionKey.Pem);

        // A 256-byte modulus is 2048 bits, and exponent bytes 1,0,1 are 65537.
        Assert.Equal(256, key.Modulus!.Length);
        Assert.Equal([1, 0, 1], key.Exponent);
    }

    [Theory]
    [InlineData("not base64!")]
    [InlineData(null)]
    public void Verify_RejectsSignaturesThatDoNotMatch(string? signature)
    {
        // null: a signature of the key's full length that still does not match the claims.
        signature ??= Convert.ToBase64String(new byte[256]);
        // Built from the claims object directly, bypassing FromJson.
        var ticket = new Ticket(Json.ParseObject(TicketText)!.Object("claims"), signature);

        Assert.False(TicketVerifier.Production().Verify(ticket));
    }

    [Fact]
    public void Verify_RejectsClaimsCanonicalJsonCannotWrite()
    {
        var ticket = new Ticket(Json.ParseObject("""{"edition_rank": 1.5}""")!, Convert.ToBase64String(new byte[256]));

        // Verify returns false here instead of passing on the serializer's NotSupportedException.
        Assert.False(TicketVerifier.Production().Verify(ticket));
    }
}
