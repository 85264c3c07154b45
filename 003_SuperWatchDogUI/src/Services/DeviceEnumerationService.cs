/*
 * Builds the USB and Bluetooth device lists shown to the user and keeps each item's status up to
 * date. Present devices come from an injected enumerator. USB records are stripped of hubs,
 * grouped per physical device by container GUID and reduced to one item with the best-scored name.
 * Bluetooth records are keyed by a 12-hex-digit address and merged with names cached in the
 * registry under BTHPORT. Both lists get numbered duplicate names and are sorted by category, then
 * name. Status refreshes swap list entries in place, using either a fresh enumeration or a payload
 * of newline-separated ids.
 */
using System.IO;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace SuperWatchDog.UI.Services;

internal sealed class DeviceEnumerationService
{
    /// <summary>
    /// Matched case-insensitively by GenericNamePenalty. A name containing any fragment loses 320
    /// points, so even a 500-point source drops to 180, below the 200 cutoff in
    /// SelectBestDisplayName, and such a name is never chosen.
    /// </summary>
    private static readonly string[] GenericDeviceNameFragments =
    [
        "generic attribute",
        "device information service",
        "bluetooth peripheral device",
        "bluetooth device",
        "usb composite device",
        "usb input device",
        "unknown device"
    ];

    /// <summary>
    /// Read only by UsbPhysicalDeviceKey.
    /// </summary>
    private static readonly Guid ComputerContainerId = new("00000000-0000-0000-ffff-ffffffffffff");

    /// <summary>
    /// Source of present-device records for the three instance methods; the static Build methods
    /// take record lists directly instead.
    /// </summary>
    private readonly IPnpDeviceEnumerator _pnpDeviceEnumerator;

    public DeviceEnumerationService()
        : this(new WindowsPnpDeviceEnumerator())
    {
    }

    /// <summary>
    /// No null check is made, so a null enumerator fails only at the first enumerate call.
    /// </summary>
    internal DeviceEnumerationService(
        IPnpDeviceEnumerator pnpDeviceEnumerator)
    {
        _pnpDeviceEnumerator = pnpDeviceEnumerator;
    }

    public List<TrustedDeviceItem> EnumerateUsbDevices(
        string connectedStatus,
        DeviceCategoryLabels labels)
    {
        // Every returned item gets connectedStatus, because only present devices are listed;
        // BuildUsbDevices repeats the same prefix and hub filters on whatever it is given.
        return BuildUsbDevices(
            _pnpDeviceEnumerator.EnumeratePresentDevices()
                .Where(record => record.InstanceId.StartsWith(
                    @"USB\",
                    StringComparison.OrdinalIgnoreCase))
                .Where(record => !IsUsbInfrastructure(record))
                .ToList(),
            connectedStatus,
            labels);
    }

    /// <summary>
    /// Records sharing a physical key collapse into one item, whose id is the representative's
    /// instance id and whose name is picked from all of the group's records. For example, a
    /// composite device with three interface records in one container yields one item. GroupBy
    /// never yields an empty group, so the null filter only keeps the Cast valid.
    /// </summary>
    internal static List<TrustedDeviceItem> BuildUsbDevices(
        IReadOnlyList<PnpDeviceRecord> records,
        string connectedStatus,
        DeviceCategoryLabels labels)
    {
        return DisambiguateDuplicateNames(records
                .Where(record => record.InstanceId.StartsWith(
                    @"USB\",
                    StringComparison.OrdinalIgnoreCase))
                .Where(record => !IsUsbInfrastructure(record))
                .GroupBy(
                    UsbPhysicalDeviceKey,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => CreateUsbDevice(
                    group.ToList(),
                    connectedStatus,
                    labels))
                .Where(item => item is not null)
                .Cast<TrustedDeviceItem>())
            .OrderBy(item => item.Category, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public List<TrustedDeviceItem> EnumerateBluetoothDevices(
        string pairedStatus,
        string offlineStatus,
        DeviceCategoryLabels labels)
    {
        // Classic devices enumerate under BTHENUM and Low Energy devices under BTHLEDEVICE, so
        // both prefixes are kept.
        var pnpRecords = _pnpDeviceEnumerator.EnumeratePresentDevices()
            .Where(record => record.InstanceId.StartsWith(
                        @"BTHENUM\",
                        StringComparison.OrdinalIgnoreCase)
                    || record.InstanceId.StartsWith(
                        @"BTHLEDEVICE\",
                        StringComparison.OrdinalIgnoreCase))
            .ToList();
        IReadOnlyDictionary<string, string> cachedNames;

        // A registry read that fails with one of these three exception types leaves an empty name
        // map, so the list still builds from PnP records alone; any other exception propagates.
        try
        {
            cachedNames = EnumeratePairedBluetoothNames();
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or SecurityException or IOException)
        {
            cachedNames = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
        }

        return BuildBluetoothDevices(
            pnpRecords,
            cachedNames,
            pairedStatus,
            offlineStatus,
            labels);
    }

    internal static List<TrustedDeviceItem> BuildBluetoothDevices(
        IReadOnlyList<PnpDeviceRecord> records,
        IReadOnlyDictionary<string, string> cachedNames,
        string pairedStatus,
        string offlineStatus,
        DeviceCategoryLabels labels)
    {
        // Keys are the union of addresses from present records and cached registry names. Records
        // whose instance id yields no 12-digit address produce an empty key and are dropped here,
        // so they never become items.
        var addressKeys = records
            .Select(record => CanonicalBluetoothAddressKey(record.InstanceId))
            .Concat(cachedNames.Keys)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var devices = new List<TrustedDeviceItem>();

        foreach (var addressKey in addressKeys)
        {
            // Each key rescans every record; a key that came only from the registry matches none
            // and the item is reported offline.
            var matchingRecords = records
                .Where(record => string.Equals(
                    CanonicalBluetoothAddressKey(record.InstanceId),
                    addressKey,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When the key is absent, cachedName stays null, which IsNullOrWhiteSpace below treats
            // like a blank name, so the PnP records supply the name instead.
            cachedNames.TryGetValue(addressKey, out var cachedName);
            var name = !string.IsNullOrWhiteSpace(cachedName)
                ? cachedName
                : SelectBestDisplayName(
                    matchingRecords,
                    labels.BluetoothFallbackName);
            // The id is rebuilt from the address, not taken from a record. For example, key
            // AABBCCDDEEFF becomes BTHPORT\AA:BB:CC:DD:EE:FF, which CanonicalBluetoothAddressKey
            // turns back into the same key.
            var id = @"BTHPORT\" + FormatBluetoothAddress(addressKey);
            var status = matchingRecords.Count > 0 ? pairedStatus : offlineStatus;
            devices.Add(new TrustedDeviceItem(
                name,
                id,
                status,
                CategorizeBluetoothDevice(name, id, labels)));
        }

        return DisambiguateDuplicateNames(devices)
            .OrderBy(item => item.Category, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Replaces entries of both caller lists in place; list length and order are unchanged.
    /// </summary>
    public void RefreshOnlineStatus(
        List<TrustedDeviceItem> usbDevices,
        List<TrustedDeviceItem> bluetoothDevices,
        string onlineStatus,
        string offlineStatus)
    {
        // Only present devices count: the registry's Enum keys also keep devices that were
        // unplugged, and Low Energy devices are listed under BTHLEDEVICE, as in the lists above.
        var presentIds = _pnpDeviceEnumerator.EnumeratePresentDevices()
            .Select(record => record.InstanceId)
            .ToList();
        var currentUsbDevices = presentIds
            .Where(id => id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentBluetoothDevices = presentIds
            .Where(id => id.StartsWith(@"BTHENUM\", StringComparison.OrdinalIgnoreCase)
                || id.StartsWith(@"BTHLEDEVICE\", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ids without a recognizable address give an empty key and are left out, so an empty key
        // can never match.
        var currentBluetoothKeys = currentBluetoothDevices
            .Select(CanonicalBluetoothAddressKey)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        UpdateDeviceStatuses(
            usbDevices,
            item => currentUsbDevices.Contains(item.Id),
            onlineStatus,
            offlineStatus);
        // Items from BuildBluetoothDevices have BTHPORT\ ids, which never equal a BTHENUM or
        // BTHLEDEVICE instance id, so for them only the address-key match can succeed.
        UpdateDeviceStatuses(
            bluetoothDevices,
            item => currentBluetoothDevices.Contains(item.Id)
                || (!string.IsNullOrWhiteSpace(CanonicalBluetoothAddressKey(item.Id))
                    && currentBluetoothKeys.Contains(CanonicalBluetoothAddressKey(item.Id))),
            onlineStatus,
            offlineStatus);
    }

    /// <summary>
    /// A missing payload key reads as empty and gives an empty set, so every device in that list
    /// goes offline. Address keys are used as given, not passed through
    /// CanonicalBluetoothAddressKey, so they match only as 12 bare hex digits, compared ignoring
    /// case.
    /// </summary>
    public void RefreshOnlineStatusFromService(
        IReadOnlyDictionary<string, string> payload,
        List<TrustedDeviceItem> usbDevices,
        List<TrustedDeviceItem> bluetoothDevices,
        string onlineStatus,
        string offlineStatus)
    {
        var currentUsbDevices = SplitPayloadIds(
                PayloadValue(payload, "usbCurrentDeviceIds"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentBluetoothDevices = SplitPayloadIds(
                PayloadValue(payload, "bluetoothCurrentDeviceIds"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentBluetoothKeys = SplitPayloadIds(
                PayloadValue(payload, "bluetoothCurrentAddressKeys"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        UpdateDeviceStatuses(
            usbDevices,
            item => currentUsbDevices.Contains(item.Id),
            onlineStatus,
            offlineStatus);
        UpdateDeviceStatuses(
            bluetoothDevices,
            item => currentBluetoothDevices.Contains(item.Id)
                || (!string.IsNullOrWhiteSpace(CanonicalBluetoothAddressKey(item.Id))
                    && currentBluetoothKeys.Contains(CanonicalBluetoothAddressKey(item.Id))),
            onlineStatus,
            offlineStatus);
    }

    /// <summary>
    /// The result is 12 upper-case hex digits, or empty. For example, ...\DEV_AABBCCDDEEFF\...
    /// takes the digits after DEV_, while BTHPORT\AA:BB:CC:DD:EE:FF and a registry subkey named
    /// aabbccddeeff both fall back to the last segment.
    /// </summary>
    public static string CanonicalBluetoothAddressKey(string value)
    {
        var normalized = value.ToUpperInvariant();
        var devIndex = normalized.IndexOf("DEV_", StringComparison.Ordinal);
        if (devIndex >= 0)
        {
            // Only hex digits that follow DEV_ without a break are taken, at most 12; a shorter
            // run falls through to the last-segment rule.
            var afterDev = normalized.Skip(devIndex + 4);
            var devAddress = new string(
                afterDev.TakeWhile(char.IsAsciiHexDigit).Take(12).ToArray());
            if (devAddress.Length == 12)
            {
                return devAddress;
            }
        }

        // Only backslash and slash split segments, so colons inside an address stay in the last
        // segment and are dropped with the other non-hex characters.
        var segmentStart = normalized.LastIndexOfAny(['\\', '/']);
        var lastSegment = segmentStart >= 0
            ? normalized[(segmentStart + 1)..]
            : normalized;
        // Every hex digit anywhere in the segment counts, including letters A to F inside words,
        // so the total must be exactly 12 for a match.
        var compactAddress = new string(
            lastSegment.Where(char.IsAsciiHexDigit).ToArray());

        return compactAddress.Length == 12 ? compactAddress : string.Empty;
    }

    /// <summary>
    /// Each record offers five sources with fixed scores, and generic names are penalized.
    /// Candidates under 200 are discarded, the highest score wins, and among equal scores the
    /// shortest untrimmed value wins. For example, a SystemDisplayName of "Bluetooth Device" scores
    /// 180 and drops out, so a FriendlyName of "Keyboard K1" at 480 is returned. An empty record
    /// list, or one where every candidate is discarded, returns the fallback.
    /// </summary>
    internal static string SelectBestDisplayName(
        IReadOnlyList<PnpDeviceRecord> records,
        string fallback)
    {
        return records
            .SelectMany(record => new NameCandidate[]
            {
                new(record.SystemDisplayName, 500),
                new(record.FriendlyName, 480),
                new(record.BusReportedDescription, 460),
                new(record.DeviceDescription, 300),
                new(ManufacturerAndModel(record), 260)
            })
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Value))
            .Select(candidate => candidate with
            {
                Score = candidate.Score - GenericNamePenalty(candidate.Value)
            })
            .Where(candidate => candidate.Score >= 200)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Value.Length)
            .Select(candidate => candidate.Value.Trim())
            .FirstOrDefault() ?? fallback;
    }

    /// <summary>
    /// Names equal under current-culture, case-insensitive comparison get suffixes numbered in
    /// instance-id order, so numbering stays the same while the ids stay the same. For example, two
    /// "Headset" items with ids B and A become "Headset (1)" for A and "Headset (2)" for B. The
    /// output runs group by group, so callers sort it again.
    /// </summary>
    internal static List<TrustedDeviceItem> DisambiguateDuplicateNames(
        IEnumerable<TrustedDeviceItem> devices)
    {
        var result = new List<TrustedDeviceItem>();

        // GroupBy keeps its elements in source order, so the id sort above carries into each
        // group's numbering.
        foreach (var group in devices
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .GroupBy(
                item => item.Name,
                StringComparer.CurrentCultureIgnoreCase))
        {
            var items = group.ToList();
            if (items.Count == 1)
            {
                result.Add(items[0]);
                continue;
            }

            for (var index = 0; index < items.Count; index++)
            {
                result.Add(items[index] with
                {
                    Name = $"{items[index].Name} ({index + 1})"
                });
            }
        }

        return result;
    }

    private static TrustedDeviceItem? CreateUsbDevice(
        IReadOnlyList<PnpDeviceRecord> records,
        string status,
        DeviceCategoryLabels labels)
    {
        // Ties in score fall to the smallest instance id under ordinal, case-insensitive
        // comparison, so the chosen id does not depend on enumeration order.
        var representative = records
            .OrderByDescending(record => UsbRepresentativeScore(record.InstanceId))
            .ThenBy(record => record.InstanceId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // Reached only when the record list is empty.
        if (representative is null)
        {
            return null;
        }

        var name = SelectBestDisplayName(records, labels.UsbFallbackName);
        return new TrustedDeviceItem(
            name,
            representative.InstanceId,
            status,
            CategorizeUsbDevice(name, representative.InstanceId, labels));
    }

    private static string UsbPhysicalDeviceKey(PnpDeviceRecord record)
    {
        // An empty container GUID counts as missing, and so does the computer's own container,
        // which Windows gives every built-in device. Without this, every device lacking a
        // container, or every built-in one, would collapse into one group.
        return record.ContainerId is { } containerId
                && containerId != Guid.Empty
                && containerId != ComputerContainerId
            ? $"container:{containerId:D}"
            : "instance:" + record.InstanceId;
    }

    /// <summary>
    /// A parent device outranks its interfaces. For example, USB\VID_XXXX&amp;PID_YYYY\serial
    /// scores 100 + 80 = 180, while its &amp;MI_00 interface scores 100, and any root hub drops far
    /// below both.
    /// </summary>
    private static int UsbRepresentativeScore(string instanceId)
    {
        var score = 0;
        if (instanceId.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase))
        {
            score += 100;
        }
        if (!instanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
        {
            score += 80;
        }
        if (instanceId.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase))
        {
            score -= 500;
        }
        return score;
    }

    /// <summary>
    /// Matches over the instance id and three name fields joined by spaces, ignoring case. A device
    /// is excluded even if only one of its names contains a hub phrase.
    /// </summary>
    private static bool IsUsbInfrastructure(PnpDeviceRecord record)
    {
        var text = $"{record.InstanceId} {record.SystemDisplayName} {record.FriendlyName} {record.DeviceDescription}";
        return text.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase)
            || text.Contains("USB Root Hub", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Generic USB Hub", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The manufacturer is prefixed only when the description lacks it. For example, "Acme" with
    /// "Mouse" gives "Acme Mouse", while "Acme" with "Acme Mouse" stays "Acme Mouse". An empty
    /// result is dropped as a name candidate.
    /// </summary>
    private static string ManufacturerAndModel(PnpDeviceRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.Manufacturer)
            || string.IsNullOrWhiteSpace(record.DeviceDescription))
        {
            return string.Empty;
        }

        return record.DeviceDescription.Contains(
            record.Manufacturer,
            StringComparison.CurrentCultureIgnoreCase)
            ? record.DeviceDescription
            : $"{record.Manufacturer} {record.DeviceDescription}";
    }

    /// <summary>
    /// The penalty is the same whether one fragment or several match.
    /// </summary>
    private static int GenericNamePenalty(string value)
    {
        return GenericDeviceNameFragments.Any(fragment => value.Contains(
                fragment,
                StringComparison.OrdinalIgnoreCase))
            ? 320
            : 0;
    }

    /// <summary>
    /// Entries are replaced with copies rather than edited, and only when the status differs by
    /// ordinal comparison, so unchanged entries keep their existing instances.
    /// </summary>
    private static void UpdateDeviceStatuses(
        List<TrustedDeviceItem> devices,
        Func<TrustedDeviceItem, bool> isOnline,
        string onlineStatus,
        string offlineStatus)
    {
        for (var index = 0; index < devices.Count; ++index)
        {
            var current = devices[index];
            var desired = isOnline(current) ? onlineStatus : offlineStatus;
            if (!string.Equals(current.Status, desired, StringComparison.Ordinal))
            {
                devices[index] = current with { Status = desired };
            }
        }
    }

    /// <summary>
    /// A record, so SelectBestDisplayName can adjust Score with a with expression.
    /// </summary>
    private sealed record NameCandidate(string Value, int Score);

    private static string PayloadValue(
        IReadOnlyDictionary<string, string> payload,
        string key)
    {
        return payload.TryGetValue(key, out var value) ? value : string.Empty;
    }

    private static IEnumerable<string> SplitPayloadIds(string value)
    {
        return value.Split(
            '\n',
            StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Subkey names under this key are read as addresses. Names that give no address, or keys with
    /// no readable name, are skipped, and a later key with the same address overwrites an earlier
    /// one. Registry exceptions are not caught here but in EnumerateBluetoothDevices.
    /// </summary>
    private static Dictionary<string, string>
        EnumeratePairedBluetoothNames()
    {
        var result = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        const string path =
            @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices";
        using var devicesKey = Registry.LocalMachine.OpenSubKey(path);
        if (devicesKey is null)
        {
            return result;
        }

        foreach (var childName in devicesKey.GetSubKeyNames())
        {
            using var deviceKey = devicesKey.OpenSubKey(childName);
            if (deviceKey is null)
            {
                continue;
            }

            var addressKey = CanonicalBluetoothAddressKey(childName);
            var name = ReadBluetoothCachedName(deviceKey);
            if (string.IsNullOrWhiteSpace(addressKey)
                || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            result[addressKey] = name;
        }

        return result;
    }

    /// <summary>
    /// A non-blank string Name comes first, then a binary Name that decodes to non-empty text, then
    /// a string FriendlyName; otherwise the result is empty, which the caller skips.
    /// </summary>
    private static string ReadBluetoothCachedName(RegistryKey deviceKey)
    {
        var rawName = deviceKey.GetValue("Name");
        if (rawName is string name && !string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        if (rawName is byte[] bytes
            && DecodeBluetoothName(bytes)
                is { Length: > 0 } decoded)
        {
            return decoded;
        }

        if (deviceKey.GetValue("FriendlyName") is string friendly
            && !string.IsNullOrWhiteSpace(friendly))
        {
            return friendly;
        }

        return string.Empty;
    }

    /// <summary>
    /// Without a leading FF FE pair, strict UTF-8 is tried first, and its result is kept only if no
    /// NUL remains inside after trimming. For example, UTF-16LE bytes 41 00 42 00 are valid UTF-8
    /// for "A\0B\0", which trims to "A\0B"; since that still holds a NUL, they are decoded as
    /// UTF-16LE, giving "AB".
    /// </summary>
    internal static string DecodeBluetoothName(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        var isUnicode = bytes.Length >= 2
            && bytes[0] == 0xff
            && bytes[1] == 0xfe;
        if (!isUnicode)
        {
            try
            {
                var utf8 = new UTF8Encoding(
                        encoderShouldEmitUTF8Identifier: false,
                        throwOnInvalidBytes: true)
                    .GetString(bytes)
                    .TrimEnd('\0')
                    .Trim();
                if (!utf8.Contains('\0', StringComparison.Ordinal))
                {
                    return utf8;
                }
            }
            catch (DecoderFallbackException)
            {
                // Fall through to Windows' conventional UTF-16LE encoding.
            }
        }

        // Encoding.Unicode keeps a leading FF FE as U+FEFF in the string, which TrimStart removes.
        return Encoding.Unicode.GetString(bytes)
            .TrimStart('\uFEFF')
            .TrimEnd('\0')
            .Trim();
    }

    /// <summary>
    /// Input without exactly 12 hex digits is returned unchanged, so keys taken from a supplied
    /// name map that are not addresses pass through as they are.
    /// </summary>
    private static string FormatBluetoothAddress(string address)
    {
        var hex = new string(address.Where(char.IsAsciiHexDigit).ToArray())
            .ToUpperInvariant();
        return hex.Length != 12
            ? address
            : string.Join(":", Enumerable.Range(0, 6).Select(index =>
                hex.Substring(index * 2, 2)));
    }

    /// <summary>
    /// The categories are tried in order and the first match wins, by substring over the
    /// lower-cased name and id. For example, "USB Flash Keyboard" is labeled storage because
    /// storage is checked before input, and a fragment such as "mass" matches inside any longer
    /// word.
    /// </summary>
    private static string CategorizeUsbDevice(
        string name,
        string id,
        DeviceCategoryLabels labels)
    {
        var value = (name + " " + id).ToLowerInvariant();
        if (value.Contains("storage", StringComparison.Ordinal)
            || value.Contains("disk", StringComparison.Ordinal)
            || value.Contains("flash", StringComparison.Ordinal)
            || value.Contains("mass", StringComparison.Ordinal))
        {
            return labels.UsbStorage;
        }

        if (value.Contains("keyboard", StringComparison.Ordinal)
            || value.Contains("mouse", StringComparison.Ordinal)
            || value.Contains("hid", StringComparison.Ordinal)
            || value.Contains("receiver", StringComparison.Ordinal))
        {
            return labels.UsbInput;
        }

        if (value.Contains("camera", StringComparison.Ordinal)
            || value.Contains("webcam", StringComparison.Ordinal)
            || value.Contains("audio", StringComparison.Ordinal)
            || value.Contains("microphone", StringComparison.Ordinal))
        {
            return labels.UsbMedia;
        }

        if (value.Contains("bluetooth", StringComparison.Ordinal)
            || value.Contains("network", StringComparison.Ordinal)
            || value.Contains("ethernet", StringComparison.Ordinal)
            || value.Contains("wireless", StringComparison.Ordinal))
        {
            return labels.UsbNetwork;
        }

        if (value.Contains("token", StringComparison.Ordinal)
            || value.Contains("smart card", StringComparison.Ordinal)
            || value.Contains("security", StringComparison.Ordinal)
            || value.Contains("fido", StringComparison.Ordinal))
        {
            return labels.UsbSecurity;
        }

        return labels.UsbOther;
    }

    /// <summary>
    /// Audio is tested before input, so a name containing both "headset" and "keyboard" is labeled
    /// audio; anything unmatched gets BluetoothOther.
    /// </summary>
    private static string CategorizeBluetoothDevice(
        string name,
        string id,
        DeviceCategoryLabels labels)
    {
        var value = (name + " " + id).ToLowerInvariant();
        if (value.Contains("audio", StringComparison.Ordinal)
            || value.Contains("buds", StringComparison.Ordinal)
            || value.Contains("headset", StringComparison.Ordinal)
            || value.Contains("speaker", StringComparison.Ordinal))
        {
            return labels.BluetoothAudio;
        }

        if (value.Contains("keyboard", StringComparison.Ordinal)
            || value.Contains("mouse", StringComparison.Ordinal)
            || value.Contains("hid", StringComparison.Ordinal))
        {
            return labels.BluetoothInput;
        }

        return labels.BluetoothOther;
    }
}
