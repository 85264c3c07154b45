/*
 * Describes one command sent over IPC, with a random request id, a string payload, the client
 * version and UI culture. It also carries an auth proof derived from a fresh per-instance nonce.
 */
namespace SuperWatchDog.Shared.Ipc;

public sealed class IpcRequest
{
    private const string AuthKey = "REPLACE_WITH_IPC_AUTH_KEY";

    public string RequestId { get; init; } = Guid.NewGuid().ToString("N");

    public string Command { get; init; } = string.Empty;

    public Dictionary<string, string> Payload { get; init; } = new();

    public string ClientVersion { get; init; } = "0.0.1";

    public string UiCulture { get; init; } = "zh-CN";

    public string ClientAuthNonce { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Recomputed on every read from the nonce, so it always matches ClientAuthNonce.
    /// </summary>
    public string ClientAuthProof => BuildClientAuthProof(ClientAuthNonce);

    private static string BuildClientAuthProof(string nonce)
    {
        // A 17-character prefix plus a 32-character nonce gives 49 characters and a 98-character
        // proof. Each character is XORed with the key, which repeats cyclically, then truncated to
        // a byte and written as two lowercase hex digits.
        var material = "SuperWatchDog.UI|" + nonce;
        var chars = new char[material.Length * 2];
        for (var i = 0; i < material.Length; i++)
        {
            var value = (byte)(material[i] ^ AuthKey[i % AuthKey.Length]);
            chars[i * 2] = GetHexChar(value >> 4);
            chars[i * 2 + 1] = GetHexChar(value & 0x0f);
        }

        return new string(chars);
    }

    private static char GetHexChar(int value)
    {
        // Maps 0–9 to '0'–'9' and 10–15 to 'a'–'f'.
        return (char)(value < 10 ? '0' + value : 'a' + value - 10);
    }
}
