using Evralin.Runtime.Common.Licensing;
using Evralin.Runtime.Crypto;
using Updater;

namespace Evralin.Tests.Runtime;

public class SignatureTests
{
    /// <summary>
    /// One key pair per test run, registered under the id "test-a".
    /// </summary>
    private static readonly (byte[] Public, byte[] Private) Pair = SignatureKeySet.GenerateKeyPairForTests();
    private static readonly SignatureKeySet Keys = new(new Dictionary<string, byte[]> { ["test-a"] = Pair.Public });

    /// <summary>
    /// Signs the document as it reads with an empty signature, then puts the Base64 result in place
    /// of "signature":"", so the input must contain that exact text.
    /// </summary>
    private static string Sign(string json) => json.Replace("\"signature\":\"\"",
        $"\"signature\":\"{Convert.ToBase64String(SignatureKeySet.SignForTests(Pair.Private, SignatureKeySet.PayloadWithEmptySignature(json)))}\"");

    [Fact]
    public void Manifest_SignedWithTestKey_Verifies_ChangedOneDoesNot()
    {
        var signed = Sign("""{"version":"1.1.0","keyId":"test-a","signature":""}""");
        // 13 is the length of "signature":" and ^2 drops the closing "}, leaving only the Base64
        // value.
        var signature = signed[(signed.IndexOf("\"signature\":\"") + 13)..^2];

        Assert.True(Keys.VerifyManifest(signed, "test-a", signature));
        Assert.False(Keys.VerifyManifest(signed.Replace("1.1.0", "1.2.0"), "test-a", signature));
        // A valid signature under an unregistered key id is still refused.
        Assert.False(Keys.VerifyManifest(signed, "evralin-2026-a", signature));
    }

    [Fact]
    public void LicenseDocument_UnsignedOrWronglySigned_IsRefused()
    {
        var document = $$"""
            {"schemaVersion":1,"licenseKeyFingerprint":"{{LicenseFingerprint.Of("abcde-fghij-klmno-pqrst-uvwxy")}}","machineGuid":"m-1",
             "issuedAt":"2026-01-01T00:00:00Z","documentExpiresAt":"2027-01-01T00:00:00Z","validFrom":"2026-01-01T00:00:00Z",
             "validUntil":"2027-01-01T00:00:00Z","ring":"stable","customer":{"name":"Praxis"},"modules":[],"keyId":"test-a","signature":""}
            """;
        // 64 bytes of the right length that no key ever signed.
        var forged = document.Replace("\"signature\":\"\"", $"\"signature\":\"{Convert.ToBase64String(new byte[64])}\"");

        // An empty signature counts as missing, not as invalid.
        Assert.Equal("keyId oder signature fehlt",
            LicenseDocumentValidator.Check(document, "m-1", "ABCDEFGHIJKLMNOPQRSTUVWXY", Keys, null).Reason);
        Assert.Equal("Signatur ungültig (fremder Schlüssel oder verändert)",
            LicenseDocumentValidator.Check(forged, "m-1", "ABCDEFGHIJKLMNOPQRSTUVWXY", Keys, null).Reason);
    }

    /// <summary>
    /// Links expire at 13:00 UTC; the index URL is plain http on loopback, the full one https.
    /// </summary>
    private const string Offer = """
        {"manifest":"{}","rollback":false,"badVersion":null,
         "index":{"url":"http://127.0.0.1:5000/i","sha256":"0000000000000000000000000000000000000000000000000000000000000000","size":1},
         "full":{"url":"https://updates.example/f","sha256":"0000000000000000000000000000000000000000000000000000000000000000","size":2},
         "package":null,"linksExpireAt":"2026-12-10T13:00:00Z"}
        """;

    [Fact]
    public void UpdateOffer_AcceptsTheSchema()
    {
        Assert.True(UpdateOffer.TryParse(Offer, out var offer, out _));
        Assert.Equal(2, offer!.Full.Size);
        Assert.False(offer.LinksExpired(new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero)));
        Assert.True(offer.LinksExpired(new DateTimeOffset(2026, 12, 10, 14, 0, 0, TimeSpan.Zero)));
    }

    /// <summary>
    /// Each case breaks one rule: plain http to a non-loopback host, a dropped "package" key (null
    /// is allowed, absence is not), a string where a boolean belongs, a negative size.
    /// </summary>
    [Theory]
    [InlineData("\"http://127.0.0.1:5000/i\"", "\"http://10.0.0.5/i\"")]
    [InlineData("\"package\":null,", "")]
    [InlineData("\"rollback\":false", "\"rollback\":\"no\"")]
    [InlineData("\"size\":1", "\"size\":-1")]
    public void UpdateOffer_RefusesSchemaBreaks(string from, string to)
    {
        Assert.False(UpdateOffer.TryParse(Offer.Replace(from, to), out _, out var error));
        Assert.NotEmpty(error);
    }
}
