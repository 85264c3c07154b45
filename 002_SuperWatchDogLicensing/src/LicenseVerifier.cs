/*
 * Checks a signed license against a pinned ECDSA public key, key id and machine hash, and also
 * builds such licenses. VerifyFile reads the file and hands the text to VerifyJson. VerifyJson
 * turns parse, encoding and crypto exceptions from VerifyJsonCore into Corrupted or
 * InvalidSignature results. The core checks the envelope, verifies the signature over the encoded
 * payload text, then parses and checks the payload in a fixed order, and the first failed check
 * sets the state. BuildEnvelopeJson signs the same text, and the feature helpers map enum values
 * to wire strings and back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SuperWatchDog.Licensing;

public sealed class LicenseVerifier
{
    public const int SupportedSchema = 1;
    public const string SupportedAlg = "ES256";
    public const string DevKeyId = "swd-dev-2026-01";
    public const string ProdKeyId = "swd-prod-2026-01";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. Using one instance for both
    /// building and verifying keeps property names in step.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly string _publicKeyPem;
    private readonly string _supportedKeyId;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// supportedKeyId is the only envelope key id accepted. timeProvider defaults to the system
    /// clock and can be replaced to control expiry checks.
    /// </summary>
    public LicenseVerifier(string publicKeyPem, string supportedKeyId, TimeProvider? timeProvider = null)
    {
        _publicKeyPem = publicKeyPem;
        _supportedKeyId = supportedKeyId;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public LicenseStatus VerifyFile(string licensePath, string machineHash)
    {
        // A missing file is not an error: it yields the Free state rather than a failure.
        if (!File.Exists(licensePath))
        {
            return LicenseStatus.Free("授权文件不存在，按免费版运行。");
        }

        try
        {
            return VerifyJson(File.ReadAllText(licensePath, Encoding.UTF8), machineHash);
        }
        catch (JsonException)
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, "授权文件格式错误。");
        }
        catch (FormatException)
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, "授权文件编码错误。");
        }
        catch (CryptographicException)
        {
            return LicenseStatus.Failure(LicenseState.InvalidSignature, "授权公钥或签名格式无效。");
        }
        catch (IOException exception)
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, $"授权文件读取失败：{exception.Message}");
        }
    }

    public LicenseStatus VerifyJson(string json, string machineHash)
    {
        try
        {
            return VerifyJsonCore(json, machineHash);
        }
        catch (JsonException)
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, "授权文件格式错误。");
        }
        catch (FormatException)
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, "授权文件编码错误。");
        }
        catch (CryptographicException)
        {
            return LicenseStatus.Failure(LicenseState.InvalidSignature, "授权公钥或签名格式无效。");
        }
    }

    private LicenseStatus VerifyJsonCore(string json, string machineHash)
    {
        var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(json, JsonOptions);
        // A JSON null literal, or a blank Payload or Signature, counts as Corrupted.
        if (envelope is null || string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature))
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, "授权文件缺少必要字段。");
        }

        // The comparisons are ordinal, so alg and key id must match exactly, case included. A
        // license signed under another key id is rejected before any crypto runs.
        if (envelope.Schema != SupportedSchema
            || !string.Equals(envelope.Alg, SupportedAlg, StringComparison.Ordinal)
            || !string.Equals(envelope.KeyId, _supportedKeyId, StringComparison.Ordinal))
        {
            return LicenseStatus.Failure(LicenseState.UnsupportedSchema, "授权文件版本或算法不支持。");
        }

        // Both parts are decoded before verification, so malformed Base64Url throws
        // FormatException, which VerifyJson reports as Corrupted.
        var payloadJson = Base64Url.DecodeString(envelope.Payload);
        var signature = Base64Url.Decode(envelope.Signature);
        using var ecdsa = ECDsa.Create();

        // The signature covers the UTF-8 bytes of the Base64Url payload text as stored, not the
        // decoded JSON, which matches what BuildEnvelopeJson signs. Re-encoding the payload would
        // break verification. A bad PEM or signature format throws CryptographicException.
        ecdsa.ImportFromPem(_publicKeyPem);
        if (!ecdsa.VerifyData(
            Encoding.UTF8.GetBytes(envelope.Payload),
            signature,
            HashAlgorithmName.SHA256))
        {
            return LicenseStatus.Failure(LicenseState.InvalidSignature, "授权签名无效。");
        }

        // The payload is parsed only after the signature passes, so unsigned content never reaches
        // these checks.
        var payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson, JsonOptions);
        if (payload is null)
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, "授权载荷格式错误。");
        }

        if (string.IsNullOrWhiteSpace(payload.LicenseId)
            || string.IsNullOrWhiteSpace(payload.Edition)
            || string.IsNullOrWhiteSpace(payload.MachineHash)
            || payload.Features is null)
        {
            return LicenseStatus.Failure(LicenseState.Corrupted, "授权载荷缺少必要字段。");
        }

        if (payload.Schema != SupportedSchema)
        {
            return LicenseStatus.Failure(LicenseState.UnsupportedSchema, "授权载荷版本不支持。");
        }

        // Edition must be exactly "Pro"; any other edition string is reported as
        // UnsupportedSchema.
        if (!string.Equals(payload.Edition, nameof(Edition.Pro), StringComparison.Ordinal))
        {
            return LicenseStatus.Failure(LicenseState.UnsupportedSchema, "当前客户端只支持 Pro 授权。");
        }

        // The machine hash must equal the caller's value character for character, case included.
        if (!string.Equals(payload.MachineHash, machineHash, StringComparison.Ordinal))
        {
            return LicenseStatus.Failure(LicenseState.MachineMismatch, "授权不属于当前电脑。");
        }

        // Expiry is inclusive: when ExpiresAt equals the current UTC time, the license already
        // counts as Expired.
        if (payload.ExpiresAt.HasValue && payload.ExpiresAt.Value <= _timeProvider.GetUtcNow())
        {
            return LicenseStatus.Failure(LicenseState.Expired, "授权已过期。");
        }

        // Reached only after every check passes. Features are reduced to known values by
        // ParseFeatures.
        return new LicenseStatus
        {
            State = LicenseState.ProActivated,
            Edition = Edition.Pro,
            Payload = payload,
            Reason = "专业版已激活。",
            Features = ParseFeatures(payload.Features)
        };
    }

    /// <summary>
    /// The signed bytes are the UTF-8 bytes of the Base64Url payload text, the same bytes
    /// VerifyJsonCore checks. keyId must equal the verifier's supportedKeyId for the output to
    /// pass.
    /// </summary>
    public static string BuildEnvelopeJson(LicensePayload payload, ECDsa privateKey, string keyId)
    {
        var payloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        var payloadEncoded = Base64Url.EncodeString(payloadJson);
        var signature = privateKey.SignData(Encoding.UTF8.GetBytes(payloadEncoded), HashAlgorithmName.SHA256);
        var envelope = new LicenseEnvelope
        {
            Schema = SupportedSchema,
            Alg = SupportedAlg,
            KeyId = keyId,
            Payload = payloadEncoded,
            Signature = Base64Url.Encode(signature)
        };

        return JsonSerializer.Serialize(envelope, JsonOptions);
    }

    /// <summary>
    /// Unknown or blank strings are dropped silently and duplicates collapse, so ["superHide",
    /// "superHide", "x"] yields one feature.
    /// </summary>
    private static IReadOnlySet<LicenseFeature> ParseFeatures(IEnumerable<string> values)
    {
        var result = new HashSet<LicenseFeature>();
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value) && TryParseFeature(value, out var feature))
            {
                result.Add(feature);
            }
        }

        return result;
    }

    /// <summary>
    /// This is the inverse of TryParseFeature for every defined member. A value outside the enum
    /// falls back to ToString.
    /// </summary>
    public static string ToWireFeature(LicenseFeature feature)
    {
        return feature switch
        {
            LicenseFeature.MultiVault => "multiVault",
            LicenseFeature.MultiTrustedDevice => "multiTrustedDevice",
            LicenseFeature.BluetoothTrigger => "bluetoothTrigger",
            LicenseFeature.PresenceDetection => "presenceDetection",
            LicenseFeature.GestureTrigger => "gestureTrigger",
            LicenseFeature.AdvancedPolicy => "advancedPolicy",
            LicenseFeature.SuperHide => "superHide",
            LicenseFeature.AdvancedLog => "advancedLog",
            LicenseFeature.ConfigExport => "configExport",
            LicenseFeature.WatchdogPro => "watchdog.pro",
            LicenseFeature.RecoveryPro => "recovery.pro",
            _ => feature.ToString()
        };
    }

    /// <summary>
    /// A C# string switch compares exactly, so "MultiVault" with a capital M is not recognized.
    /// </summary>
    private static bool TryParseFeature(string value, out LicenseFeature feature)
    {
        switch (value)
        {
            case "multiVault":
                feature = LicenseFeature.MultiVault;
                return true;
            case "multiTrustedDevice":
                feature = LicenseFeature.MultiTrustedDevice;
                return true;
            case "bluetoothTrigger":
                feature = LicenseFeature.BluetoothTrigger;
                return true;
            case "presenceDetection":
                feature = LicenseFeature.PresenceDetection;
                return true;
            case "gestureTrigger":
                feature = LicenseFeature.GestureTrigger;
                return true;
            case "advancedPolicy":
                feature = LicenseFeature.AdvancedPolicy;
                return true;
            case "superHide":
                feature = LicenseFeature.SuperHide;
                return true;
            case "advancedLog":
                feature = LicenseFeature.AdvancedLog;
                return true;
            case "configExport":
                feature = LicenseFeature.ConfigExport;
                return true;
            case "watchdog.pro":
                feature = LicenseFeature.WatchdogPro;
                return true;
            case "recovery.pro":
                feature = LicenseFeature.RecoveryPro;
                return true;
            default:
                // The out value is only a placeholder the language requires; callers must rely on
                // the false return.
                feature = LicenseFeature.MultiVault;
                return false;
        }
    }
}
