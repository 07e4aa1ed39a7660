/*
 * Checks the tray menu built from the shared device list: one item per listed device, checked when
 * connected, then a separator and the settings item, and what clicking items does. The settings
 * click is seen through the URIs the launcher records, and a device click through the simulated
 * device's connection status.
 */
using System;
using System.Linq;
using GalaxyBookManager;
using Windows.Devices.Bluetooth;
using Windows.System;
using Xunit;

public class TrayManagerTests
{
    [Fact]
    public void MenuListsEachDeviceWithTheConnectedOneCheckedThenTheSettingsItem()
    {
        TestHost.Simulate("10:00:00:00:00:01", "Buds One", connected: true);
        TestHost.Simulate("10:00:00:00:00:02", "Buds Two");
        // The settings app may leave a device's status out of the file.
        TestHost.StartWith(TestHost.Device("10:00:00:00:00:01", "Buds One"), TestHost.Device("10:00:00:00:00:02", "Buds Two", status: null));

        var items = TestHost.TrayMenu();
        // "-" is the separator item.
        Assert.Equal(new[] { "Buds One", "Buds Two", "-", "Go to settings" }, items.Select(x => x.Text));
        Assert.Equal(new[] { true, false }, items.Take(2).Select(x => x.Checked));

        TrayManager.Instance.EnableMenuItems(false);
        // Disabling turns off only the device items; the separator and the settings item stay
        // enabled.
        Assert.Equal(new[] { false, false, true, true }, items.Select(x => x.Enabled));
        TrayManager.Instance.EnableMenuItems(true);

        items.Last().PerformClick();
        // Clicking the settings item opens the settings app through its URI.
        Assert.Contains(new Uri("sec-uap-galaxysetting://btsync"), Launcher.Launched);
    }

    [Fact]
    public void ClickingAnUncheckedDeviceConnectsItAndAFailedDisconnectKeepsItChecked()
    {
        var service = TestHost.Simulate("10:00:00:00:00:03", "Buds Three");
        TestHost.StartWith(TestHost.Device("10:00:00:00:00:03", "Buds Three"));

        var item = TestHost.TrayMenu().First(x => x.Text == "Buds Three");
        Assert.False(item.Checked);
        item.PerformClick();
        Assert.True(item.Checked);
        // The click connected the simulated device as well as checking the item.
        Assert.Equal(BluetoothConnectionStatus.Connected, service.Device.ConnectionStatus);

        // Disconnecting goes through the Win32 Bluetooth API, which fails here: the item stays checked.
        item.PerformClick();
        Assert.True(item.Checked);
    }
}
