namespace SuperWatchDog.Shared.Ipc;

public sealed class IpcResponse
{
    public bool Success { get; set; }

    public string Code { get; set; } = string.Empty;

    public string MessageKey { get; set; } = string.Empty;

    public Dictionary<string, string> MessageArgs { get; set; } = new();

    public string FallbackZhCN { get; set; } = string.Empty;

    public string TechnicalDetail { get; set; } = string.Empty;

    public Dictionary<string, string> Payload { get; set; } = new();

    public Dictionary<string, string> SensitivePayload { get; set; } = new();
}
