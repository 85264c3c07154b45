/*
 * Tests the text codecs for trusted devices and for disguise targets: round trips with separator
 * characters inside the values, and how short, empty or incomplete records are parsed.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Views;

public sealed class DeviceAndDisguiseCodecTests
{
    [Fact]
    public void TrustedDevicesRoundTripWithEscapedSeparators()
    {
        // The name and id contain '|', ';' and '\', which must be escaped to survive the round
        // trip. The last two fields come back as the defaults passed to ParseDevices, so they are
        // not kept by serialization.
        TrustedDeviceItem[] devices = [new(@"Key|A;B\C", @"USB\VID_1;2", "ignored", "ignored"), new("Phone", "BT-1", "ignored")];

        var text = TrustedDeviceSerializer.SerializeDevices(devices);
        var parsed = TrustedDeviceSerializer.ParseDevices(text, "Pending", "usb");

        Assert.Equal(
            [new(@"Key|A;B\C", @"USB\VID_1;2", "Pending", "usb"), new TrustedDeviceItem("Phone", "BT-1", "Pending", "usb")],
            parsed);
    }

    [Fact]
    public void ADeviceEntryNeedsNameAndIdAndMayCarryItsStatus()
    {
        // "lonely" has no '|' and the empty entries between ';' hold nothing, so all of them are
        // dropped. "Key|USB-1|Connected" keeps its own status and takes its kind from the default.
        var parsed = TrustedDeviceSerializer.ParseDevices("lonely;Key|USB-1|Connected;;", "Pending", "usb");

        Assert.Equal(new TrustedDeviceItem("Key", "USB-1", "Connected", "usb"), Assert.Single(parsed));
        // Input that is only whitespace gives no devices.
        Assert.Empty(TrustedDeviceSerializer.ParseDevices(" ", "Pending", "usb"));
    }

    [Fact]
    public void DisguiseTargetsRoundTripWithEscapedSeparators()
    {
        FileDisguiseTargetState[] targets =
        [
            new("t;1", "folder", @"C:\a|b;c\d", @"C:\x", "recycle", false, "disguised", "ok; done|really"),
            new("t2", "file", @"D:\f.txt", "", "control", true, "normal", "")
        ];

        Assert.Equal(targets, FileDisguiseTargetCodec.Parse(FileDisguiseTargetCodec.Serialize(targets)));
    }

    [Fact]
    public void ShortDisguiseRecordsGetDefaultsAndIncompleteOnesAreDropped()
    {
        // In this verbatim string each "\\" is two backslashes in the text, and parsing turns them
        // into one. t1 has five fields and gets the defaults true, "normal" and "". t2 has only
        // three fields, the third record has no id, and t3 has an empty third field, so all three
        // are dropped.
        var parsed = FileDisguiseTargetCodec.Parse(@"t1|folder|C:\\a|C:\\b|recycle;t2|file|C:\\c;|file|C:\\d|C:\\d|t;t3|file||C:\\e|t;");

        Assert.Equal(new FileDisguiseTargetState("t1", "folder", @"C:\a", @"C:\b", "recycle", true, "normal", ""), Assert.Single(parsed));
    }
}
