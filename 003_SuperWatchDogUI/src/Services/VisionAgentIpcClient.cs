/*
 * Talks to the vision agent over a local named pipe, with one request per connection. Each public
 * method builds a request line; SendLineAsync connects, writes the line, reads one response line
 * and disconnects; the caller then parses that line as JSON into a result object. An empty or
 * missing response becomes a failure result with code SWD_AGENT_NO_RESPONSE rather than an
 * exception. Pipe timeout, I/O, access and cancellation errors are logged and rethrown. The class
 * keeps no state between calls, and the JSON readers expect scalar fields, including numeric ones,
 * as strings.
 */
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SuperWatchDog.UI.Services;

/// <summary>视觉 Agent IPC Client。</summary>
public sealed class VisionAgentIpcClient
{
    /// <summary>
    /// Connects only on the local machine (server "."), so the agent's pipe server has to use
    /// exactly this name.
    /// </summary>
    private const string PipeName = "SuperWatchDog.VisionAgent";

    /// <summary>查询视觉运行时状态。</summary>
    public async Task<VisionAgentStatus> QueryStatusAsync(CancellationToken cancellationToken = default)
    {
        // Commands without arguments are sent as bare names ending in a newline; only
        // SelectCameraDevice sends a JSON object.
        var json = await SendLineAsync("QueryVisionStatus\n", cancellationToken);
        // Covers end of stream: SendLineAsync turns a null line into an empty string, and a
        // whitespace-only reply is treated the same way.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new VisionAgentStatus
            {
                Success = false,
                Code = "SWD_AGENT_NO_RESPONSE",
                MessageKey = "VisionAgent.Ipc.NoResponse",
                FallbackZhCN = string.Empty,
                ReasonCode = "NO_RESPONSE"
            };
        }

        // Parse throws JsonException on malformed text, and this method does not catch it. Every
        // field goes through GetString, so each must be absent, null or a JSON string; a number or
        // boolean makes GetString throw.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        return new VisionAgentStatus
        {
            Success = GetBool(root, "success"),
            Code = GetString(root, "code"),
            MessageKey = GetString(root, "messageKey"),
            MessageArgs = GetStringMap(root, "messageArgs"),
            FallbackZhCN = GetString(root, "fallbackZhCN"),
            Status = GetString(root, "status"),
            Presence = GetString(root, "presence"),
            Gesture = GetString(root, "gesture"),
            GestureRaw = GetString(root, "gestureRaw"),
            GestureNormalized = GetString(root, "gestureNormalized"),
            GestureConfidence = GetString(root, "gestureConfidence"),
            GestureAcceptedByThreshold = GetString(root, "gestureAcceptedByThreshold"),
            GestureStable = GetString(root, "gestureStable"),
            GestureStableFrames = GetString(root, "gestureStableFrames"),
            GestureArmed = GetString(root, "gestureArmed"),
            Reason = GetString(root, "reason"),
            ReasonCode = GetString(root, "reasonCode"),
            Confidence = GetString(root, "confidence"),
            TimestampUtc = GetString(root, "timestampUtc"),
            CameraState = GetString(root, "cameraState"),
            CameraName = GetString(root, "cameraName"),
            CameraError = GetString(root, "cameraError"),
            CameraStage = GetString(root, "cameraStage"),
            CameraHResult = GetString(root, "cameraHResult"),
            CameraPixelFormat = GetString(root, "cameraPixelFormat"),
            CameraDeviceCount = GetString(root, "cameraDeviceCount"),
            CameraWidth = GetString(root, "cameraWidth"),
            CameraHeight = GetString(root, "cameraHeight"),
            CameraFpsNumerator = GetString(root, "cameraFpsNumerator"),
            CameraFpsDenominator = GetString(root, "cameraFpsDenominator"),
            CameraFrameIndex = GetString(root, "cameraFrameIndex"),
            CameraLastFrameUtc = GetString(root, "cameraLastFrameUtc")
        };
    }

    /// <summary>查询可用摄像头设备列表。</summary>
    public async Task<VisionCameraDeviceList> ListCameraDevicesAsync(CancellationToken cancellationToken = default)
    {
        var json = await SendLineAsync("ListCameraDevices\n", cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new VisionCameraDeviceList
            {
                Success = false,
                Code = "SWD_AGENT_NO_RESPONSE",
                MessageKey = "VisionAgent.Ipc.NoResponse",
                FallbackZhCN = string.Empty
            };
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var devices = new List<VisionCameraDevice>();
        // A missing devices property or a non-array value gives an empty list, not a failure;
        // Success still comes from the response.
        if (root.TryGetProperty("devices", out var devicesElement) && devicesElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var device in devicesElement.EnumerateArray())
            {
                devices.Add(new VisionCameraDevice
                {
                    FriendlyName = GetString(device, "friendlyName"),
                    SymbolicLink = GetString(device, "symbolicLink")
                });
            }
        }

        return new VisionCameraDeviceList
        {
            Success = GetBool(root, "success"),
            Code = GetString(root, "code"),
            MessageKey = GetString(root, "messageKey"),
            MessageArgs = GetStringMap(root, "messageArgs"),
            FallbackZhCN = GetString(root, "fallbackZhCN"),
            Devices = devices
        };
    }

    /// <summary>选择摄像头设备。</summary>
    public async Task<VisionAgentCommandResult> SelectCameraDeviceAsync(string symbolicLink, CancellationToken cancellationToken = default)
    {
        // The id is created locally and set only on the returned result; the serialized request
        // carries just command and symbolicLink.
        var requestId = "agent-" + Guid.NewGuid().ToString("N");
        // Serializing an anonymous object gives a single line such as
        // {"command":"SelectCameraDevice","symbolicLink":...}. JSON escapes newlines inside
        // strings, so the link cannot split the one-line request.
        var request = JsonSerializer.Serialize(new
        {
            command = "SelectCameraDevice",
            symbolicLink
        });
        var json = await SendLineAsync(request + "\n", cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new VisionAgentCommandResult
            {
                RequestId = requestId,
                Success = false,
                Code = "SWD_AGENT_NO_RESPONSE",
                MessageKey = "VisionAgent.Ipc.NoResponse",
                FallbackZhCN = string.Empty
            };
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        return new VisionAgentCommandResult
        {
            RequestId = requestId,
            Success = GetBool(root, "success"),
            Code = GetString(root, "code"),
            MessageKey = GetString(root, "messageKey"),
            MessageArgs = GetStringMap(root, "messageArgs"),
            FallbackZhCN = GetString(root, "fallbackZhCN"),
            ReasonCode = GetString(root, "reasonCode"),
            TechnicalDetail = GetString(root, "technicalDetail")
        };
    }

    /// <summary>启动本地预览流。</summary>
    public async Task<VisionAgentCommandResult> StartPreviewAsync(CancellationToken cancellationToken = default)
    {
        // Start and stop go through SendSimpleCommandAsync, which reads only the common result
        // fields and leaves RequestId unset.
        return await SendSimpleCommandAsync("StartVisionPreview\n", cancellationToken);
    }

    /// <summary>停止本地预览流。</summary>
    public async Task<VisionAgentCommandResult> StopPreviewAsync(CancellationToken cancellationToken = default)
    {
        return await SendSimpleCommandAsync("StopVisionPreview\n", cancellationToken);
    }

    /// <summary>通过 IPC 查询最新预览帧。</summary>
    public async Task<VisionPreviewFrame> QueryPreviewFrameAsync(CancellationToken cancellationToken = default)
    {
        var json = await SendLineAsync("QueryVisionPreviewFrame\n", cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new VisionPreviewFrame
            {
                Success = false,
                Code = "SWD_AGENT_NO_RESPONSE",
                MessageKey = "VisionAgent.Ipc.NoResponse",
                FallbackZhCN = string.Empty
            };
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Invalid base64 is swallowed: Data becomes empty while Success still reflects the
        // response, so an empty Data can come with Success = true.
        var encoded = GetString(root, "dataBase64");
        var data = Array.Empty<byte>();
        if (!string.IsNullOrWhiteSpace(encoded))
        {
            try
            {
                data = Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                data = [];
            }
        }

        // Width, Height and Stride come through GetInt, so each is 0 when absent or when its value
        // is not a numeric string.
        return new VisionPreviewFrame
        {
            Success = GetBool(root, "success"),
            Code = GetString(root, "code"),
            MessageKey = GetString(root, "messageKey"),
            MessageArgs = GetStringMap(root, "messageArgs"),
            FallbackZhCN = GetString(root, "fallbackZhCN"),
            ReasonCode = GetString(root, "reasonCode"),
            TechnicalDetail = GetString(root, "technicalDetail"),
            Width = GetInt(root, "width"),
            Height = GetInt(root, "height"),
            Stride = GetInt(root, "stride"),
            PixelFormat = GetString(root, "pixelFormat"),
            FrameIndex = GetString(root, "frameIndex"),
            TimestampUtc = GetString(root, "timestampUtc"),
            Data = data
        };
    }

    /// <summary>发送简单文本命令并解析通用结果。</summary>
    private async Task<VisionAgentCommandResult> SendSimpleCommandAsync(string requestText, CancellationToken cancellationToken)
    {
        var json = await SendLineAsync(requestText, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new VisionAgentCommandResult
            {
                Success = false,
                Code = "SWD_AGENT_NO_RESPONSE",
                MessageKey = "VisionAgent.Ipc.NoResponse",
                FallbackZhCN = string.Empty
            };
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        return new VisionAgentCommandResult
        {
            Success = GetBool(root, "success"),
            Code = GetString(root, "code"),
            MessageKey = GetString(root, "messageKey"),
            MessageArgs = GetStringMap(root, "messageArgs"),
            FallbackZhCN = GetString(root, "fallbackZhCN"),
            ReasonCode = GetString(root, "reasonCode"),
            TechnicalDetail = GetString(root, "technicalDetail")
        };
    }

    /// <summary>发送一行请求并读取一行 JSON 响应。</summary>
    private static async Task<string> SendLineAsync(string requestText, CancellationToken cancellationToken)
    {
        // The classification is used only for logging and to choose the connect timeout; the
        // request text is sent unchanged.
        var command = ClassifyCommand(requestText);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Every attempt logs Started before connecting; the endpoint field is AgentStatus for all
        // commands.
        LocalOperationLog.AppendEvent(
            "VisionAgent",
            "VisionAgent.Ipc.Started",
            "Logs.EventDetail.VisionAgentIpcStarted",
            new Dictionary<string, string> { ["command"] = command, ["endpoint"] = "AgentStatus" },
            "",
            "Info",
            null,
            null);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The timeout covers only the connection; the write and the line read after it are
            // bounded only by cancellationToken. A missing server surfaces here as
            // TimeoutException after 3 or 5 seconds.
            await pipe.ConnectAsync(ConnectTimeoutMs(command), cancellationToken);
            var bytes = Encoding.UTF8.GetBytes(requestText);
            await pipe.WriteAsync(bytes, cancellationToken);
            await pipe.FlushAsync(cancellationToken);
            // leaveOpen leaves disposal of the pipe to its own await using. ReadLineAsync stops at
            // the first newline, and any later bytes are discarded when the connection closes.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 16 * 1024, leaveOpen: true);
            var response = await reader.ReadLineAsync(cancellationToken);
            LocalOperationLog.AppendEvent(
                "VisionAgent",
                "VisionAgent.Ipc.Completed",
                "Logs.EventDetail.VisionAgentIpcCompleted",
                new Dictionary<string, string> { ["command"] = command, ["endpoint"] = "AgentStatus", ["durationMs"] = stopwatch.ElapsedMilliseconds.ToString() },
                "",
                "Info",
                null,
                null);
            // Null means the agent closed the pipe before sending a line; callers map the empty
            // string to SWD_AGENT_NO_RESPONSE.
            return response ?? string.Empty;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Only the four filtered exception types are logged as Failed, and a bare throw keeps
            // their stack, so callers receive the exception, not a NO_RESPONSE result. Any other
            // exception passes through without a Failed entry.
            LocalOperationLog.AppendEvent(
                "VisionAgent",
                "VisionAgent.Ipc.Failed",
                "Logs.EventDetail.VisionAgentIpcFailed",
                new Dictionary<string, string> { ["command"] = command, ["endpoint"] = "AgentStatus", ["exception"] = ex.GetType().Name, ["durationMs"] = stopwatch.ElapsedMilliseconds.ToString() },
                "",
                "Warning",
                null,
                ex.GetType().Name);
            throw;
        }
    }

    /// <summary>
    /// Ordered substring tests where the first match wins. For the JSON select request, the name
    /// sits in the command field, so it classifies as SelectCameraDevice.
    /// </summary>
    private static string ClassifyCommand(string requestText)
    {
        if (requestText.Contains("QueryVisionStatus", StringComparison.Ordinal)) return "QueryVisionStatus";
        if (requestText.Contains("ListCameraDevices", StringComparison.Ordinal)) return "ListCameraDevices";
        if (requestText.Contains("SelectCameraDevice", StringComparison.Ordinal)) return "SelectCameraDevice";
        if (requestText.Contains("StartVisionPreview", StringComparison.Ordinal)) return "StartVisionPreview";
        if (requestText.Contains("StopVisionPreview", StringComparison.Ordinal)) return "StopVisionPreview";
        if (requestText.Contains("QueryVisionPreviewFrame", StringComparison.Ordinal)) return "QueryVisionPreviewFrame";
        return "<unknown>";
    }

    /// <summary>
    /// Camera selection, preview start and stop, and frame fetches get 5000 ms; the two queries and
    /// unrecognised text get 3000 ms.
    /// </summary>
    private static int ConnectTimeoutMs(string command) => command switch
    {
        "SelectCameraDevice" => 5000,
        "StartVisionPreview" => 5000,
        "StopVisionPreview" => 5000,
        "QueryVisionPreviewFrame" => 5000,
        "ListCameraDevices" => 3000,
        "QueryVisionStatus" => 3000,
        _ => 3000
    };

    /// <summary>
    /// Only a JSON true literal counts; a string "true", a number or a missing property all give
    /// false.
    /// </summary>
    private static bool GetBool(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.True;
    }

    private static int GetInt(JsonElement root, string name)
    {
        // Reads the value as a string first, so {"width":"640"} gives 640, while a JSON number
        // makes GetString throw. Missing or non-numeric text gives 0.
        return int.TryParse(GetString(root, name), out var value) ? value : 0;
    }

    private static string GetString(JsonElement root, string name)
    {
        // An absent property and JSON null both give an empty string; numbers, booleans, objects
        // and arrays make GetString throw InvalidOperationException.
        return root.TryGetProperty(name, out var element) ? element.GetString() ?? string.Empty : string.Empty;
    }

    private static Dictionary<string, string> GetStringMap(JsonElement root, string name)
    {
        var values = new Dictionary<string, string>();
        // A missing or non-object property gives an empty map. Each value must be a string or
        // null, and a repeated name keeps its last value.
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return values;
        }

        foreach (var property in element.EnumerateObject())
        {
            values[property.Name] = property.Value.GetString() ?? string.Empty;
        }

        return values;
    }
}
