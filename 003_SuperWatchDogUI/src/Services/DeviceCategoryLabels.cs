/*
 * Holds display label strings for USB and Bluetooth device categories, plus one fallback name per
 * bus.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SuperWatchDog.UI.Services;

/// <summary>
/// As a positional record, instances compare equal when all eleven strings match.
/// </summary>
internal sealed record DeviceCategoryLabels(
    string UsbStorage,
    string UsbInput,
    string UsbMedia,
    string UsbNetwork,
    string UsbSecurity,
    string UsbOther,
    string UsbFallbackName,
    string BluetoothAudio,
    string BluetoothInput,
    string BluetoothOther,
    string BluetoothFallbackName);
