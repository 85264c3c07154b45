using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.UI.Services;

internal static class UserFacingErrorFormatter
{
    /// <summary>
    /// The reply's own message comes first, then its fallback text; a reply with neither still
    /// tells the user its code.
    /// </summary>
    public static string Format(I18nService i18n, IpcResponse response)
    {
        var message = i18n.MessageFromResponse(response.MessageKey, response.MessageArgs, response.FallbackZhCN);
        if (!string.IsNullOrWhiteSpace(message) && !string.Equals(message, response.MessageKey, StringComparison.Ordinal))
        {
            return message;
        }

        return i18n.Format("Error.Generic", new Dictionary<string, string> { ["code"] = response.Code });
    }
}
