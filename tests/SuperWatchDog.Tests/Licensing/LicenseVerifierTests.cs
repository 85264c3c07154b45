/*
 * Checks how LicenseVerifier sorts a licence into Free, Corrupted or UnsupportedSchema from the
 * file and its header fields, using a verifier built with an empty key and DevKeyId, so no case
 * gets as far as the signature.
 */
using SuperWatchDog.Licensing;

namespace SuperWatchDog.Tests.Licensing;

public sealed class LicenseVerifierTests
{
    // No key: no test makes one for the licence check, and these cases never reach the signature.
    private readonly LicenseVerifier _verifier = new(string.Empty, LicenseVerifier.DevKeyId);

    [Fact]
    public void MissingFileGivesTheFreeEdition()
    {
        // A fresh GUID file name in the temp folder makes sure no such file exists.
        var status = _verifier.VerifyFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "machine");

        Assert.Equal(LicenseState.Free, status.State);
        Assert.Equal(Edition.Free, status.Edition);
        Assert.False(status.IsPro);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"schema":1,"alg":"ES256","keyId":"swd-dev-2026-01","payload":"!!!","signature":"@@@"}""")]
    public void MalformedJsonOrBase64UrlIsCorrupted(string json)
    {
        // Unparseable JSON and a payload or signature that is not base64url both end as Corrupted
        // rather than as an exception.
        Assert.Equal(LicenseState.Corrupted, _verifier.VerifyJson(json, "machine").State);
    }

    [Theory]
    [InlineData(2, "ES256", LicenseVerifier.DevKeyId)]
    [InlineData(1, "RS256", LicenseVerifier.DevKeyId)]
    [InlineData(1, "ES256", LicenseVerifier.ProdKeyId)]
    public void WrongSchemaAlgorithmOrKeyIdIsUnsupported(int schema, string alg, string keyId)
    {
        // With $$, {{...}} interpolates while single braces stay literal JSON; payload and
        // signature are well-formed base64url, so each case fails only on schema, alg or keyId,
        // the last being ProdKeyId against a verifier built for DevKeyId.
        var json = $$"""{"schema":{{schema}},"alg":"{{alg}}","keyId":"{{keyId}}","payload":"e30","signature":"AA"}""";

        Assert.Equal(LicenseState.UnsupportedSchema, _verifier.VerifyJson(json, "machine").State);
    }
}
