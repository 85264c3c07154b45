// Stand-in for the SuperWatchDog vision agent, not the real one: one pretend camera, no
// detection, and a plain grey preview frame.
using System.Text.Json;

namespace SuperWatchDog.Stubs;

public sealed partial class ServiceStandIn
{
    private const string CameraName = "Stand-in camera";
    private const string CameraLink = @"\\?\stand-in#camera#0";
    private const int FrameWidth = 64;
    private const int FrameHeight = 36;

    private string _selectedCamera = "";
    private bool _previewRunning;
    private long _frameIndex;

    /// <summary>
    /// Requests are a bare command line, or a JSON object for SelectCameraDevice; every reply
    /// value is a JSON string except success.
    /// </summary>
    private string HandleAgentLine(string line)
    {
        var command = line.Trim();
        var symbolicLink = "";
        if (command.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(command);
                command = document.RootElement.GetProperty("command").GetString() ?? "";
                symbolicLink = document.RootElement.TryGetProperty("symbolicLink", out var link) ? link.GetString() ?? "" : "";
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                command = "";
            }
        }

        Dictionary<string, object> reply;
        lock (_sync)
        {
            reply = command switch
            {
                "QueryVisionStatus" => AgentReply(true, "SWD_OK", "", new()
                {
                    ["status"] = "Running",
                    ["presence"] = "Unknown",
                    ["gesture"] = "None",
                    ["timestampUtc"] = DateTime.UtcNow.ToString("O"),
                    ["cameraState"] = _previewRunning ? "Streaming" : "Ready",
                    ["cameraName"] = _selectedCamera.Length > 0 ? CameraName : "",
                    ["cameraDeviceCount"] = "1",
                    ["cameraWidth"] = FrameWidth.ToString(),
                    ["cameraHeight"] = FrameHeight.ToString(),
                    ["cameraFrameIndex"] = _frameIndex.ToString()
                }),
                "ListCameraDevices" => AgentReply(true, "SWD_OK", "", new()
                {
                    ["devices"] = new[] { new { friendlyName = CameraName, symbolicLink = CameraLink } }
                }),
                "SelectCameraDevice" when symbolicLink == CameraLink => SelectCamera(symbolicLink),
                "SelectCameraDevice" => AgentReply(false, "SWD_CAMERA_NOT_FOUND", "VisionAgent.Camera.NotFound"),
                "StartVisionPreview" or "StopVisionPreview" => SetPreview(command == "StartVisionPreview"),
                "QueryVisionPreviewFrame" when _previewRunning => PreviewFrame(),
                "QueryVisionPreviewFrame" => AgentReply(false, "SWD_PREVIEW_NOT_RUNNING", "VisionAgent.Preview.NotRunning"),
                _ => AgentReply(false, "SWD_COMMAND_UNKNOWN", "Service.Command.Unknown", messageArgs: new() { ["command"] = command })
            };
        }

        Log(command, (bool)reply["success"], (string)reply["code"]);
        return JsonSerializer.Serialize(reply);
    }

    private Dictionary<string, object> SelectCamera(string symbolicLink)
    {
        _selectedCamera = symbolicLink;
        return AgentReply(true, "SWD_OK", "");
    }

    private Dictionary<string, object> SetPreview(bool running)
    {
        _previewRunning = running;
        return AgentReply(true, "SWD_OK", "");
    }

    private Dictionary<string, object> PreviewFrame()
    {
        _frameIndex++;
        var pixels = new byte[FrameWidth * FrameHeight * 3];
        Array.Fill(pixels, (byte)(64 + _frameIndex % 128));
        return AgentReply(true, "SWD_OK", "", new()
        {
            ["width"] = FrameWidth.ToString(),
            ["height"] = FrameHeight.ToString(),
            ["stride"] = (FrameWidth * 3).ToString(),
            ["pixelFormat"] = "RGB24",
            ["frameIndex"] = _frameIndex.ToString(),
            ["timestampUtc"] = DateTime.UtcNow.ToString("O"),
            ["dataBase64"] = Convert.ToBase64String(pixels)
        });
    }

    private static Dictionary<string, object> AgentReply(
        bool success,
        string code,
        string messageKey,
        Dictionary<string, object>? fields = null,
        Dictionary<string, string>? messageArgs = null)
    {
        var reply = new Dictionary<string, object>
        {
            ["success"] = success,
            ["code"] = code,
            ["messageKey"] = messageKey,
            ["messageArgs"] = messageArgs ?? new Dictionary<string, string>(),
            ["fallbackZhCN"] = "",
            ["reasonCode"] = success ? "" : code,
            ["technicalDetail"] = ""
        };
        foreach (var (key, value) in fields ?? new())
        {
            reply[key] = value;
        }

        return reply;
    }
}
