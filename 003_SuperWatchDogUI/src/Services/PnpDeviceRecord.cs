namespace SuperWatchDog.UI.Services;

/// <summary>普通 Windows 设备实例与显示属性。</summary>
internal sealed record PnpDeviceRecord(
    string InstanceId,
    Guid? ContainerId,
    string? SystemDisplayName,
    string? FriendlyName,
    string? BusReportedDescription,
    string? DeviceDescription,
    string? Manufacturer);
