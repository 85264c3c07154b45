/*
 * Holds the two JSON shapes of a license file: an outer envelope with schema, algorithm, key id,
 * the Base64Url payload and its signature, and the inner payload those encoded bytes decode to.
 */
namespace SuperWatchDog.Licensing;

public sealed class LicenseEnvelope
{
    public int Schema { get; set; }

    public string Alg { get; set; } = string.Empty;

    public string KeyId { get; set; } = string.Empty;

    public string Payload { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}

public sealed class LicensePayload
{
    public int Schema { get; set; }

    public string LicenseId { get; set; } = string.Empty;

    public string Edition { get; set; } = string.Empty;

    public string MachineHash { get; set; } = string.Empty;

    public DateTimeOffset IssuedAt { get; set; }

    /// <summary>
    /// A null value means the verifier applies no expiry check.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }

    public List<string> Features { get; set; } = [];
}
