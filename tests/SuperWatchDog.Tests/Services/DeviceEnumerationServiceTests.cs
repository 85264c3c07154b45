/*
 * Checks how DeviceEnumerationService turns raw PnpDeviceRecord entries into TrustedDeviceItem
 * rows for the USB and Bluetooth lists and how it refreshes their online status. FakeEnumerator
 * hands the service a fixed set of present devices, and the static Build methods are fed records
 * directly, so no real device query runs. Labels supplies every category text, and the expected
 * rows use those same strings.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Services;

public sealed class DeviceEnumerationServiceTests
{
    private static readonly DeviceCategoryLabels Labels = new(
        "Storage", "Input", "Media", "Network", "Security", "Other", "USB device",
        "Audio", "BT input", "BT other", "Bluetooth device");

    /// <summary>
    /// One container id shared by three records, so that they can be recognised as one keyboard.
    /// </summary>
    private static readonly Guid Keyboard = Guid.NewGuid();

    /// <summary>
    /// Seven present devices: a keyboard seen through three records, a flash drive, a root hub with
    /// no container, and two Bluetooth devices; the readable name sits in a different record field
    /// from one entry to the next.
    /// </summary>
    private readonly DeviceEnumerationService _service = new(new FakeEnumerator(
        new(@"USB\VID_1111&PID_2222\SERIAL", Keyboard, null, "Contoso Keyboard", null, null, null),
        new(@"USB\VID_1111&PID_2222&MI_00\7&1", Keyboard, null, null, null, "USB Input Device", null),
        new(@"USB\VID_3333&PID_4444\DISK", Guid.NewGuid(), "Fabrikam Flash Drive", null, null, null, null),
        new(@"USB\ROOT_HUB30\4&1", null, null, null, null, "USB Root Hub (USB 3.0)", null),
        new(@"HID\VID_1111&PID_2222\8&1", Keyboard, null, "HID Keyboard Device", null, null, null),
        new(@"BTHENUM\DEV_001122AABBCC\7&2&0&BLUETOOTHDEVICE_001122AABBCC", null, null, "Contoso Buds", null, null, null),
        new(@"BTHLEDEVICE\{00001812-0000-1000-8000-00805F9B34FB}_DEV_665544332211\8&3&0&1", null, null, null, null, "Bluetooth Device", null)));

    [Fact]
    public void UsbListShowsOneNamedRowPerPhysicalDeviceWithoutHubsOrOtherBuses()
    {
        // The three keyboard records collapse into one row named Contoso Keyboard and keyed by the
        // USB\VID_1111&PID_2222\SERIAL id, while the root hub, the HID record and the Bluetooth
        // records are left out.
        var devices = _service.EnumerateUsbDevices("Connected", Labels);

        Assert.Equal(
            [
                new TrustedDeviceItem("Contoso Keyboard", @"USB\VID_1111&PID_2222\SERIAL", "Connected", "Input"),
                new TrustedDeviceItem("Fabrikam Flash Drive", @"USB\VID_3333&PID_4444\DISK", "Connected", "Storage")
            ],
            devices);
    }

    [Fact]
    public void BuiltInDevicesInTheComputersOwnContainerKeepARowEach()
    {
        // Unlike the keyboard's container above, records in this container are not merged, so both
        // built-in devices keep a row each.
        var computer = new Guid("00000000-0000-0000-ffff-ffffffffffff");

        var devices = DeviceEnumerationService.BuildUsbDevices(
            [
                new(@"USB\VID_5555&PID_0001\1", computer, "Integrated Camera", null, null, null, null),
                new(@"USB\VID_5555&PID_0002\2", computer, "Fingerprint Reader", null, null, null, null)
            ],
            "Connected",
            Labels);

        Assert.Equal(["Integrated Camera", "Fingerprint Reader"], devices.Select(device => device.Name));
    }

    [Fact]
    public void RefreshMarksOnlyPresentDevicesOnlineLowEnergyIncluded()
    {
        List<TrustedDeviceItem> usb =
        [
            new("Contoso Keyboard", @"USB\VID_1111&PID_2222\SERIAL", "Offline", "Input"),
            new("Unplugged Drive", @"USB\VID_9999&PID_9999\GONE", "Online", "Storage")
        ];
        List<TrustedDeviceItem> bluetooth =
        [
            new("Contoso Buds", @"BTHPORT\00:11:22:AA:BB:CC", "Offline", "Audio"),
            new("Contoso Pen", @"BTHPORT\66:55:44:33:22:11", "Offline", "BT other"),
            new("Old Mouse", @"BTHPORT\AA:BB:CC:DD:EE:FF", "Online", "BT input")
        ];

        // Status is rewritten both ways: Contoso Keyboard, present through the enumerator, goes
        // from Offline to Online and the unplugged drive from Online to Offline; for Bluetooth,
        // the BTHENUM and the low-energy BTHLEDEVICE records make Buds and Pen Online, while the
        // absent Old Mouse turns Offline.
        _service.RefreshOnlineStatus(usb, bluetooth, "Online", "Offline");

        Assert.Equal(["Online", "Offline"], usb.Select(device => device.Status));
        Assert.Equal(["Online", "Online", "Offline"], bluetooth.Select(device => device.Status));
    }

    /// <summary>
    /// EnumerateBluetoothDevices also reads the paired names from the registry, which exists only
    /// on Windows, so the merge it hands over is checked directly.
    /// </summary>
    [Fact]
    public void BluetoothListPrefersPairedNamesAndShowsAbsentPairedDevicesOffline()
    {
        PnpDeviceRecord[] records =
        [
            new(@"BTHENUM\DEV_001122AABBCC\7&2&0&BLUETOOTHDEVICE_001122AABBCC", null, null, "Contoso Buds", null, null, null),
            new(@"BTHLEDEVICE\{00001812-0000-1000-8000-00805F9B34FB}_DEV_665544332211\8&3&0&1", null, null, null, null, "Bluetooth Device", "Contoso")
        ];
        var pairedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["665544332211"] = "Contoso Pen",
            ["AABBCCDDEEFF"] = "Old Mouse"
        };

        // DEV_001122AABBCC becomes the id BTHPORT\00:11:22:AA:BB:CC; the low-energy record's
        // generic "Bluetooth Device" name gives way to the paired name Contoso Pen, and Old Mouse,
        // paired but not present, is added with the offline status.
        var devices = DeviceEnumerationService.BuildBluetoothDevices(records, pairedNames, "Paired", "Offline", Labels);

        Assert.Equal(
            [
                new TrustedDeviceItem("Contoso Buds", @"BTHPORT\00:11:22:AA:BB:CC", "Paired", "Audio"),
                new TrustedDeviceItem("Old Mouse", @"BTHPORT\AA:BB:CC:DD:EE:FF", "Offline", "BT input"),
                new TrustedDeviceItem("Contoso Pen", @"BTHPORT\66:55:44:33:22:11", "Paired", "BT other")
            ],
            devices);
    }

    /// <summary>
    /// Returns the same fixed records on every call.
    /// </summary>
    private sealed class FakeEnumerator(params PnpDeviceRecord[] records) : IPnpDeviceEnumerator
    {
        public IEnumerable<PnpDeviceRecord> EnumeratePresentDevices() => records;
    }
}
