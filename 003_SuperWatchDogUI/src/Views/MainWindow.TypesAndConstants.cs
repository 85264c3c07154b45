/*
 * Holds the main window's shared palette, timing values and page list, plus a snapshot type that
 * turns a flat string dictionary of protection-policy settings into typed flags, a countdown
 * length and lists of bound USB and Bluetooth devices. FromPayload reads each key through small
 * helpers and falls back to defaults when a key is missing. Device lists arrive as one string with
 * ';' between devices and '|' between fields, where a backslash escapes the next character. They
 * are split first, unescaped afterwards, then cleared of blank and repeated ids.
 */
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SuperWatchDog.Licensing;
using WpfMedia = System.Windows.Media;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// These are static, so the colors and brushes are created once when the type initializes and
    /// are shared by every window instance.
    /// </summary>
    private static readonly WpfMedia.Color UiFactoryAccentColor = WpfMedia.Color.FromRgb(31, 183, 101);
    private static readonly WpfMedia.Brush UiFactoryTextBrush = CreateBrush(39, 61, 55);
    private static readonly WpfMedia.Brush UiFactoryMutedTextBrush = CreateBrush(91, 107, 102);
    private static readonly WpfMedia.Brush UiFactoryInputTextBrush = CreateBrush(22, 39, 34);
    private static readonly WpfMedia.Brush UiFactoryCommandAccentBrush = CreateBrush(27, 155, 91);
    private static readonly WpfMedia.Brush UiFactoryCardBorderBrush = CreateBrush(217, 228, 223);
    private static readonly WpfMedia.Brush UiFactoryInputBorderBrush = CreateBrush(207, 220, 215);
    private static readonly WpfMedia.Brush UiFactoryButtonHoverBorderBrush = CreateBrush(187, 220, 204);
    private static readonly TimeSpan ServiceHealthActiveInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ServiceHealthBackgroundInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ServiceHealthDegradedInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PendingProtectionReconcileInterval = TimeSpan.FromMilliseconds(500);

    private enum AppPage
    {
        Status,
        Vault,
        SuperHide,
        SuperShred,
        Policy,
        Presence,
        Recovery,
        Logs,
        Settings,
        About
    }

    /// <summary>
    /// Properties use private init, so instances come only from Empty or FromPayload and cannot
    /// change afterwards.
    /// </summary>
    private sealed class ProtectionPolicySnapshot
    {
        /// <summary>
        /// Shared default with both triggers and the countdown off, countdown seconds 0 and no
        /// devices.
        /// </summary>
        public static ProtectionPolicySnapshot Empty { get; } = new ProtectionPolicySnapshot();

        public bool UsbEnabled { get; private init; }

        public bool BluetoothEnabled { get; private init; }

        public bool GlobalProtectionCountdownEnabled { get; private init; }

        public int GlobalProtectionCountdownSeconds { get; private init; }

        public IReadOnlyList<BoundPolicyDevice> UsbDevices { get; private init; } = Array.Empty<BoundPolicyDevice>();

        public IReadOnlyList<BoundPolicyDevice> BluetoothDevices { get; private init; } = Array.Empty<BoundPolicyDevice>();

        /// <summary>
        /// Counts unique non-blank ids across both lists, ignoring case, so USB "AB1" and Bluetooth
        /// "ab1" count once. ParseDevices already deduplicates each list on its own, but not one
        /// list against the other.
        /// </summary>
        public int BoundDeviceCount => UsbDevices.Concat(BluetoothDevices).Select(x => x.Id).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        /// <summary>
        /// USB devices are searched before Bluetooth ones; the result is null when no device has a
        /// non-blank name.
        /// </summary>
        public string? FirstDeviceName => UsbDevices.Concat(BluetoothDevices).Select(x => x.Name).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

        /// <summary>
        /// Devices with blank names are dropped before grouping, so each id yields the first
        /// non-blank name seen for it, in USB-then-Bluetooth order.
        /// </summary>
        public IReadOnlyList<string> DeviceNames => UsbDevices.Concat(BluetoothDevices).Where(x => !string.IsNullOrWhiteSpace(x.Name)).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Select(x => x.First().Name).ToList();

        public static ProtectionPolicySnapshot FromPayload(Dictionary<string, string> payload)
        {
            return new ProtectionPolicySnapshot
            {
                UsbEnabled = Flag(payload, "triggers.usb.enabled", false),
                BluetoothEnabled = Flag(payload, "triggers.bluetooth.enabled", false),
                GlobalProtectionCountdownEnabled = Flag(payload, "execution.countdownEnabled", false),
                GlobalProtectionCountdownSeconds = NormalizeCountdown(IntValue(payload, "execution.countdownSeconds", 3, 60)),
                UsbDevices = ParseDevices(PayloadValue(payload, "triggers.usb.devices")),
                BluetoothDevices = ParseDevices(PayloadValue(payload, "triggers.bluetooth.devices"))
            };
        }

        /// <summary>
        /// Only 5, 10, 20, 30 and 60 are kept; any other value, such as 7 or 0, becomes 3.
        /// </summary>
        private static int NormalizeCountdown(int seconds)
        {
            return seconds is 5 or 10 or 20 or 30 or 60 ? seconds : 3;
        }

        private static bool Flag(Dictionary<string, string> payload, string key, bool fallback)
        {
            // A present key is true only for "true" in any case or for "1"; any other present
            // value, such as "yes", gives false rather than the fallback.
            return payload.TryGetValue(key, out var value) ? value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" : fallback;
        }

        private static string PayloadValue(Dictionary<string, string> payload, string key)
        {
            // A missing key becomes "", which ParseDevices turns into an empty device list.
            return payload.TryGetValue(key, out var value) ? value : "";
        }

        private static IReadOnlyList<BoundPolicyDevice> ParseDevices(string value)
        {
            var devices = new List<BoundPolicyDevice>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return devices;
            }

            // Example: "Key\;A|id1;Phone|id2" splits into "Key\;A|id1" and "Phone|id2", because
            // the escaped ';' is kept. Each part then splits on '|' into name and id.
            foreach (var part in SplitEscaped(value, ';'))
            {
                var fields = SplitEscaped(part, '|');
                // Parts with fewer than two fields are skipped, such as the empty part left by a
                // trailing ';'. Fields beyond the second are ignored.
                if (fields.Count >= 2)
                {
                    devices.Add(new BoundPolicyDevice(Unescape(fields[0]), Unescape(fields[1])));
                }
            }

            // The first entry for each id wins, with ids compared case-insensitively, and entries
            // with blank ids are discarded.
            return devices
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();
        }

        /// <summary>
        /// Backslashes are kept in the output so the same text can be split again on another
        /// separator before Unescape removes them.
        /// </summary>
        private static List<string> SplitEscaped(string value, char separator)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            var escaped = false;
            foreach (var character in value)
            {
                // A backslash protects only the very next character, which is appended whatever it
                // is, including another backslash or the separator.
                if (!escaped && character == '\\')
                {
                    escaped = true;
                    current.Append(character);
                    continue;
                }

                if (!escaped && character == separator)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(character);
                escaped = false;
            }

            // The last segment is always added, so input with no separator yields one part and a
            // trailing separator yields an empty last part.
            parts.Add(current.ToString());
            return parts;
        }

        private static string Unescape(string value)
        {
            var result = new StringBuilder();
            var escaped = false;
            foreach (var character in value)
            {
                // Each unescaped backslash is dropped and the next character is kept literally, so
                // two backslashes become one and a lone trailing backslash vanishes.
                if (!escaped && character == '\\')
                {
                    escaped = true;
                    continue;
                }

                result.Append(character);
                escaped = false;
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Positional order is Name then Id, matching fields[0] and fields[1] in ParseDevices.
    /// </summary>
    private sealed record BoundPolicyDevice(string Name, string Id);
}
