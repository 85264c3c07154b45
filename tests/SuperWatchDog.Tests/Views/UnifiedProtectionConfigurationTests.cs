/*
 * Tests UnifiedProtectionConfiguration's checks on a settings payload: which flag values count as
 * on, how protection actions and usable triggers are counted, and which triggers need extra
 * settings before they count.
 */
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.Tests.Views;

public sealed class UnifiedProtectionConfigurationTests
{
    [Fact]
    public void AnEmptyPayloadHasNoActionAndNoTrigger()
    {
        var empty = new Dictionary<string, string>();

        // Missing keys count as off, so an empty payload has neither an action nor a trigger.
        Assert.False(UnifiedProtectionConfiguration.HasProtectionAction(empty));
        Assert.False(UnifiedProtectionConfiguration.HasUsableTrigger(empty));
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData("TRUE", true)]
    [InlineData("1", true)]
    [InlineData("yes", false)]
    [InlineData(" true", false)]
    [InlineData("0", false)]
    public void OnlyTrueOrOneSwitchesAFlagOn(string value, bool on)
    {
        // The same value is given to a vault action and to the manual trigger. "true" and "1"
        // count as on regardless of case, but "yes", " true" with a leading space, and "0" do not.
        var payload = new Dictionary<string, string> { ["actions.lockVault"] = value, ["triggers.manual.enabled"] = value };

        Assert.Equal(on, UnifiedProtectionConfiguration.HasVaultProtectionAction(payload));
        Assert.Equal(on, UnifiedProtectionConfiguration.HasUsableTrigger(payload));
    }

    [Fact]
    public void APowerActionCountsUnlessNone()
    {
        var payload = new Dictionary<string, string> { ["actions.lockWindows"] = "true", ["actions.powerAction"] = "shutdown" };

        // lockWindows plus the power action "shutdown" count as 2 actions.
        Assert.Equal(2, UnifiedProtectionConfiguration.CountProtectionActions(payload));
        payload["actions.powerAction"] = "NONE";
        // "NONE" is matched regardless of case, so the power action stops counting and the total
        // drops to 1.
        Assert.Equal(1, UnifiedProtectionConfiguration.CountProtectionActions(payload));
        // lockWindows alone is not a vault protection action.
        Assert.False(UnifiedProtectionConfiguration.HasVaultProtectionAction(payload));
    }

    [Fact]
    public void CameraTriggersNeedACameraAndDeviceTriggersNeedADevice()
    {
        var payload = new Dictionary<string, string>
        {
            ["triggers.camera.enabled"] = "true",
            ["triggers.gesture.enabled"] = "true",
            ["triggers.usb.enabled"] = "true",
            ["triggers.usb.devices"] = "no separator",
            ["triggers.bluetooth.enabled"] = "true",
            ["triggers.bluetooth.devices"] = "Phone|BT-1"
        };
        // Only bluetooth counts here. Camera and gesture have no triggers.camera.device, and the
        // USB list "no separator" holds no valid device entry.
        Assert.Equal(1, UnifiedProtectionConfiguration.CountUsableTriggers(payload));

        payload["triggers.camera.device"] = "cam-1";
        payload["triggers.usb.devices"] = "Key|USB-1";
        // With a camera device set, camera and gesture both become usable, and the valid USB entry
        // adds USB, giving 4 with bluetooth.
        Assert.Equal(4, UnifiedProtectionConfiguration.CountUsableTriggers(payload));
    }
}
