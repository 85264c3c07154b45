namespace SuperWatchDog.UI.Services;

internal interface IPnpDeviceEnumerator
{
    IEnumerable<PnpDeviceRecord> EnumeratePresentDevices();
}
