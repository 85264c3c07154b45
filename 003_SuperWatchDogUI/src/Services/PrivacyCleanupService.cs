/*
 * Runs the privacy cleanups that a string payload asks for and reports how each one ended.
 * ExecuteAsync checks four flags and starts one task per requested cleanup through RunAsync, which
 * turns any exception into a failed item. It then waits for all of them and returns a summary. The
 * clipboard is cleared on the WPF dispatcher thread and browser clearing goes through an injected
 * cleaner. WindowsPrivacyCleaner deletes registry values and subkeys under HKEY_CURRENT_USER and
 * removes folder entries from Explorer's Recent and Frequent lists through COM.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace SuperWatchDog.UI.Services;

internal sealed class PrivacyCleanupService : IPrivacyCleanupService
{
    private readonly IWindowsPrivacyCleaner _windowsCleaner;
    private readonly IBrowserPrivacyCleaner _browserCleaner;
    private readonly Func<Task> _clearClipboardAsync;

    /// <summary>
    /// Every argument is optional; a null one is replaced by the default implementation, so a
    /// parameterless call gives a working service.
    /// </summary>
    public PrivacyCleanupService(
        IWindowsPrivacyCleaner? windowsCleaner = null,
        IBrowserPrivacyCleaner? browserCleaner = null,
        Func<Task>? clearClipboardAsync = null)
    {
        _windowsCleaner = windowsCleaner ?? new WindowsPrivacyCleaner();
        _browserCleaner = browserCleaner ?? new BrowserPrivacyCleaner();
        _clearClipboardAsync = clearClipboardAsync ?? ClearClipboardAsync;
    }

    /// <summary>
    /// The tasks start as they are added, so the requested cleanups run concurrently, three of them
    /// on thread-pool threads. With no true flags the list stays empty, WhenAll completes at once,
    /// and the summary has RequestedCount 0 and Success true.
    /// </summary>
    public async Task<PrivacyCleanupSummary> ExecuteAsync(
        IReadOnlyDictionary<string, string> payload,
        CancellationToken cancellationToken = default)
    {
        var tasks = new List<Task<PrivacyCleanupItemResult>>();

        if (Requested(payload, "ClearClipboard", "clearClipboard"))
        {
            tasks.Add(RunAsync(
                "ClearClipboard",
                _clearClipboardAsync,
                cancellationToken));
        }

        if (Requested(payload, "ClearWindowsActivity", "clearWindowsActivity"))
        {
            tasks.Add(RunAsync(
                "ClearWindowsActivity",
                () => Task.Run(_windowsCleaner.ClearWindowsActivity, cancellationToken),
                cancellationToken));
        }

        if (Requested(payload, "ClearBrowserActivity", "clearBrowserActivity"))
        {
            tasks.Add(RunAsync(
                "ClearBrowserActivity",
                () => Task.Run(() =>
                {
                    var result = _browserCleaner.Clear();
                    if (!result.Success)
                    {
                        throw new InvalidOperationException(result.TechnicalDetail);
                    }
                }, cancellationToken),
                cancellationToken));
        }

        if (Requested(payload, "ClearRecentFolderHistory", "clearRecentFolderHistory"))
        {
            tasks.Add(RunAsync(
                "ClearRecentFolderHistory",
                () => Task.Run(_windowsCleaner.ClearRecentFolderHistory, cancellationToken),
                cancellationToken));
        }

        // WhenAll keeps list order rather than completion order, so Items follow the order of the
        // checks above.
        var results = await Task.WhenAll(tasks);
        return new PrivacyCleanupSummary(results);
    }

    /// <summary>
    /// A step can only produce a result here. It succeeds when the operation's task completes;
    /// otherwise it yields a failed item with the exception message. A token cancelled before the
    /// start, or a Task.Run refused because of it, also gives a failed item rather than a cancelled
    /// task.
    /// </summary>
    private static async Task<PrivacyCleanupItemResult> RunAsync(
        string name,
        Func<Task> operation,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await operation();
            return new PrivacyCleanupItemResult(name, true);
        }
        catch (Exception exception)
        {
            return new PrivacyCleanupItemResult(name, false, exception.Message);
        }
    }

    /// <summary>
    /// When there is no WPF Application, or the caller is already on the dispatcher's thread, the
    /// clipboard is cleared inline. Otherwise the clear is queued on the dispatcher, and an error
    /// from it surfaces when the returned task is awaited.
    /// </summary>
    private static Task ClearClipboardAsync()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Clipboard.Clear();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(Clipboard.Clear).Task;
    }

    /// <summary>
    /// Either key form is enough: for ClearClipboard, "requestClearClipboard" or
    /// "actions.clearClipboard" being true requests the step.
    /// </summary>
    private static bool Requested(
        IReadOnlyDictionary<string, string> payload,
        string requestSuffix,
        string actionSuffix)
    {
        return Flag(payload, "request" + requestSuffix)
            || Flag(payload, "actions." + actionSuffix);
    }

    /// <summary>
    /// Only "true" in any letter case, or exactly "1", counts. A missing key, "0" or " true" with
    /// spaces reads as false.
    /// </summary>
    private static bool Flag(IReadOnlyDictionary<string, string> payload, string key)
    {
        return payload.TryGetValue(key, out var value) &&
            (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1");
    }
}

/// <summary>
/// Only requested steps produce items, so RequestedCount is the number run. With three items of
/// which one failed, SucceededCount is 2 and Success is false; an empty list counts as success.
/// </summary>
internal sealed record PrivacyCleanupSummary(IReadOnlyList<PrivacyCleanupItemResult> Items)
{
    public int RequestedCount => Items.Count;
    public int SucceededCount => Items.Count(item => item.Success);
    public bool Success => Items.All(item => item.Success);
}

/// <summary>
/// A missing key is skipped, but any other registry or COM error stops the method at that step, and
/// RunAsync reports it as a failed item.
/// </summary>
internal sealed class WindowsPrivacyCleaner : IWindowsPrivacyCleaner
{
    private const string ExplorerKey =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer";

    public void ClearWindowsActivity()
    {
        ClearKeyValues($@"{ExplorerKey}\RunMRU");
        ClearKeyValues($@"{ExplorerKey}\WordWheelQuery");
        ClearKeyValues(
            @"Software\Microsoft\Windows\CurrentVersion\Search\RecentApps",
            includeSubKeys: true);
        ClearUserAssistCounts();
    }

    public void ClearRecentFolderHistory()
    {
        ClearKeyValues($@"{ExplorerKey}\TypedPaths");
        ClearKeyValues($@"{ExplorerKey}\ComDlg32\OpenSavePidlMRU", includeSubKeys: true);
        ClearKeyValues($@"{ExplorerKey}\ComDlg32\LastVisitedPidlMRU", includeSubKeys: true);
        ClearKeyValues($@"{ExplorerKey}\ComDlg32\OpenSaveMRU", includeSubKeys: true);
        ClearExplorerDestinations();
    }

    /// <summary>
    /// UserAssist is opened read-only just to list its children. Each child's Count subkey is then
    /// opened writable and loses its values, while the keys themselves stay.
    /// </summary>
    private static void ClearUserAssistCounts()
    {
        using var userAssist = Registry.CurrentUser.OpenSubKey(
            $@"{ExplorerKey}\UserAssist");
        if (userAssist is null)
        {
            return;
        }

        foreach (var guid in userAssist.GetSubKeyNames())
        {
            ClearKeyValues($@"{ExplorerKey}\UserAssist\{guid}\Count");
        }
    }

    /// <summary>
    /// Deletes every value in the key and, when includeSubKeys is true, every subkey tree beneath
    /// it; the key itself stays. The throwOnMissing flags keep an entry that disappears between
    /// listing and deleting from raising an error.
    /// </summary>
    private static void ClearKeyValues(string path, bool includeSubKeys = false)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
        if (key is null)
        {
            return;
        }

        foreach (var valueName in key.GetValueNames())
        {
            key.DeleteValue(valueName, throwOnMissingValue: false);
        }
        if (!includeSubKeys)
        {
            return;
        }
        foreach (var subKeyName in key.GetSubKeyNames())
        {
            key.DeleteSubKeyTree(subKeyName, throwOnMissingSubKey: false);
        }
    }

    /// <summary>
    /// If either COM class is unavailable, the method returns without doing anything. Both objects
    /// get the same app ID before any list is read. The finally block releases whichever object was
    /// created, even when a call throws.
    /// </summary>
    private static void ClearExplorerDestinations()
    {
        IApplicationDestinations? destinations = null;
        IApplicationDocumentLists? documentLists = null;
        try
        {
            var destinationsType = Type.GetTypeFromCLSID(
                new Guid("86C14003-4D6B-4EF3-A7B4-0506663B2E68"));
            var documentsType = Type.GetTypeFromCLSID(
                new Guid("86BEC222-30F2-47E0-9F25-60D11CD75C28"));
            if (destinationsType is null || documentsType is null)
            {
                return;
            }

            destinations = (IApplicationDestinations?)Activator.CreateInstance(destinationsType);
            documentLists = (IApplicationDocumentLists?)Activator.CreateInstance(documentsType);
            destinations!.SetAppID("Microsoft.Windows.Explorer");
            documentLists!.SetAppID("Microsoft.Windows.Explorer");

            RemoveFolderDestinations(documentLists, destinations, AppDocumentListType.Recent);
            RemoveFolderDestinations(documentLists, destinations, AppDocumentListType.Frequent);
        }
        finally
        {
            if (documentLists is not null && Marshal.IsComObject(documentLists))
            {
                Marshal.FinalReleaseComObject(documentLists);
            }
            if (destinations is not null && Marshal.IsComObject(destinations))
            {
                Marshal.FinalReleaseComObject(destinations);
            }
        }
    }

    /// <summary>
    /// Removes only entries whose Folder bit is set, so file entries stay. Each item is released
    /// after use, whether it was removed, skipped or failed.
    /// </summary>
    private static void RemoveFolderDestinations(
        IApplicationDocumentLists documentLists,
        IApplicationDestinations destinations,
        AppDocumentListType listType)
    {
        IObjectArray? items = null;
        try
        {
            var iid = typeof(IObjectArray).GUID;
            documentLists.GetList(listType, 0, ref iid, out items);
            items.GetCount(out var count);
            for (uint i = 0; i < count; i++)
            {
                IShellItem? item = null;
                try
                {
                    var itemIid = typeof(IShellItem).GUID;
                    items.GetAt(i, ref itemIid, out item);
                    item!.GetAttributes(ShellItemAttributes.Folder, out var attributes);
                    if ((attributes & ShellItemAttributes.Folder) != 0)
                    {
                        destinations.RemoveDestination(item);
                    }
                }
                catch (COMException)
                {
                    // A single stale shell item should not abort the bounded
                    // cleanup of the rest of the Recent/Frequent folder entries.
                }
                finally
                {
                    if (item is not null && Marshal.IsComObject(item))
                    {
                        Marshal.FinalReleaseComObject(item);
                    }
                }
            }
        }
        finally
        {
            if (items is not null && Marshal.IsComObject(items))
            {
                Marshal.FinalReleaseComObject(items);
            }
        }
    }

    /// <summary>
    /// These values are passed straight to GetList as the list type, so the order of the members
    /// matters.
    /// </summary>
    private enum AppDocumentListType
    {
        Recent,
        Frequent
    }

    /// <summary>
    /// Interop methods on these IUnknown interfaces are called by their declared position. Members
    /// must keep this order even when unused, such as RemoveAllDestinations or most of IShellItem.
    /// </summary>
    [ComImport]
    [Guid("12337D35-94C6-48A0-BCE7-6A9C69D4D600")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationDestinations
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);
        void RemoveDestination([MarshalAs(UnmanagedType.IUnknown)] object destination);
        void RemoveAllDestinations();
    }

    [ComImport]
    [Guid("3C594F9F-9F30-47A1-979A-C9E83D3D0A06")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationDocumentLists
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);
        void GetList(
            AppDocumentListType listType,
            uint itemsDesired,
            ref Guid interfaceId,
            [MarshalAs(UnmanagedType.Interface)] out IObjectArray items);
    }

    [ComImport]
    [Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectArray
    {
        void GetCount(out uint objectCount);
        void GetAt(
            uint index,
            ref Guid interfaceId,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(
            IntPtr bindContext,
            ref Guid bindHandlerId,
            ref Guid interfaceId,
            out IntPtr result);
        void GetParent(
            [MarshalAs(UnmanagedType.Interface)] out IShellItem parent);
        void GetDisplayName(
            uint displayNameType,
            out IntPtr name);
        void GetAttributes(
            uint attributeMask,
            out uint attributes);
        void Compare(
            [MarshalAs(UnmanagedType.Interface)] IShellItem other,
            uint hint,
            out int order);
    }

    private static class ShellItemAttributes
    {
        public const uint Folder = 0x2000_0000;
    }
}
