namespace SuperWatchDog.UI.Services;

/// <summary>
/// Replies of the vision agent as VisionAgentIpcClient reads them; every agent field stays the
/// string the agent sent.
/// </summary>
public sealed class VisionAgentStatus
{
    public bool Success { get; init; }
    public string Code { get; init; } = string.Empty;
    public string MessageKey { get; init; } = string.Empty;
    public Dictionary<string, string> MessageArgs { get; init; } = new();
    public string FallbackZhCN { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Presence { get; init; } = string.Empty;
    public string Gesture { get; init; } = string.Empty;
    public string GestureRaw { get; init; } = string.Empty;
    public string GestureNormalized { get; init; } = string.Empty;
    public string GestureConfidence { get; init; } = string.Empty;
    public string GestureAcceptedByThreshold { get; init; } = string.Empty;
    public string GestureStable { get; init; } = string.Empty;
    public string GestureStableFrames { get; init; } = string.Empty;
    public string GestureArmed { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string ReasonCode { get; init; } = string.Empty;
    public string Confidence { get; init; } = string.Empty;
    public string TimestampUtc { get; init; } = string.Empty;
    public string CameraState { get; init; } = string.Empty;
    public string CameraName { get; init; } = string.Empty;
    public string CameraError { get; init; } = string.Empty;
    public string CameraStage { get; init; } = string.Empty;
    public string CameraHResult { get; init; } = string.Empty;
    public string CameraPixelFormat { get; init; } = string.Empty;
    public string CameraDeviceCount { get; init; } = string.Empty;
    public string CameraWidth { get; init; } = string.Empty;
    public string CameraHeight { get; init; } = string.Empty;
    public string CameraFpsNumerator { get; init; } = string.Empty;
    public string CameraFpsDenominator { get; init; } = string.Empty;
    public string CameraFrameIndex { get; init; } = string.Empty;
    public string CameraLastFrameUtc { get; init; } = string.Empty;
}

public sealed class VisionAgentCommandResult
{
    public string RequestId { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string Code { get; init; } = string.Empty;
    public string MessageKey { get; init; } = string.Empty;
    public Dictionary<string, string> MessageArgs { get; init; } = new();
    public string FallbackZhCN { get; init; } = string.Empty;
    public string ReasonCode { get; init; } = string.Empty;
    public string TechnicalDetail { get; init; } = string.Empty;
}

public sealed class VisionCameraDeviceList
{
    public bool Success { get; init; }
    public string Code { get; init; } = string.Empty;
    public string MessageKey { get; init; } = string.Empty;
    public Dictionary<string, string> MessageArgs { get; init; } = new();
    public string FallbackZhCN { get; init; } = string.Empty;
    public List<VisionCameraDevice> Devices { get; init; } = new();
}

public sealed class VisionCameraDevice
{
    public string FriendlyName { get; init; } = string.Empty;
    public string SymbolicLink { get; init; } = string.Empty;
}

/// <summary>
/// Data may be the shared memory reader's reused buffer, which its next read overwrites.
/// </summary>
public sealed class VisionPreviewFrame
{
    public bool Success { get; init; }
    public string Code { get; init; } = string.Empty;
    public string MessageKey { get; init; } = string.Empty;
    public Dictionary<string, string> MessageArgs { get; init; } = new();
    public string FallbackZhCN { get; init; } = string.Empty;
    public string ReasonCode { get; init; } = string.Empty;
    public string TechnicalDetail { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public string PixelFormat { get; init; } = string.Empty;
    public string FrameIndex { get; init; } = string.Empty;
    public string TimestampUtc { get; init; } = string.Empty;
    public byte[] Data { get; init; } = [];
}
