/*
 * Tests the Bluetooth manager singleton against simulated devices: packing a MAC string into a
 * number, connecting with or without a battery read, and disconnecting. Each test registers
 * devices with TestHost.Simulate and writes the shared device list with TestHost.StartWith; the
 * listed sync and device-code values decide whether Connect sends the battery request. The
 * assembly attribute turns off parallel test runs, because every test class shares the same
 * singletons and files.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalaxyBookManager;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BTManagerTests
{
    [Fact]
    public void GetMACAddressPacksSixOctetsAndFailsOnFewer()
    {
        // Each octet fills one byte, first octet highest: 01:02:03:04:05:06 gives 0x010203040506.
        Assert.Equal(0x010203040506UL, BTManager.Instance.GetMACAddress("01:02:03:04:05:06"));
        // Five octets end in IndexOutOfRangeException rather than a shorter value.
        Assert.Throws<IndexOutOfRangeException>(() => BTManager.Instance.GetMACAddress("01:02:03:04:05"));
    }

    /// <summary>
    /// A battery answer frame with the case, left and right levels at indexes 6, 7 and 8.
    /// </summary>
    static byte[] Answer(byte batteryCase, byte left, byte right) => new byte[] { 0xFD, 0x07, 0x00, 0x61, 0x01, 0x00, batteryCase, left, right, 0xDD };

    /// <summary>
    /// Passing true asks Connect to read the battery as well as connect.
    /// </summary>
    static Task<BTBattery> ConnectForBattery(string mac) => BTManager.Instance.Connect(BTManager.Instance.GetMACAddress(mac), true);

    [Fact]
    public async Task ConnectAsksTheBatteryServiceAndReadsCaseLeftAndRight()
    {
        var service = TestHost.Simulate("20:00:00:00:00:01", "Buds Battery", batteryAnswer: Answer(50, 80, 70));
        TestHost.StartWith(TestHost.Device("20:00:00:00:00:01", "Buds Battery", sync: "false", deviceCode: "0101"));

        var battery = await ConnectForBattery("20:00:00:00:00:01");
        Assert.True(battery.bResult);
        // The last frame the service received is the battery request.
        Assert.Equal(new byte[] { 0xFF, 0x00, 0x14, 0x00, 0xFE }, service.Received.Last());
        // Left 80 and right 70 differ by 10, under 15, so Earbuds shows one level, 70.
        Assert.Equal(new[] { "50", "80", "70", "70" }, new[] { battery.Case, battery.Left, battery.Right, battery.Earbuds });

        // 0x65 is a part that is away, 0x7F one that has no battery to report.
        service.Answer = Answer(0x65, 0x7F, 60);
        battery = await ConnectForBattery("20:00:00:00:00:01");
        // A missing left level also leaves Earbuds null.
        Assert.Equal(new[] { " ", null, "60", null }, new[] { battery.Case, battery.Left, battery.Right, battery.Earbuds });

        // Earbuds that differ by 15 or more are not shown as one level.
        service.Answer = Answer(40, 80, 65);
        battery = await ConnectForBattery("20:00:00:00:00:01");
        // 80 - 65 = 15, so Earbuds stays null.
        Assert.Equal(new[] { "40", "80", "65", null }, new[] { battery.Case, battery.Left, battery.Right, battery.Earbuds });

        // With only the first nine bytes the connect still reports success, but every level stays
        // null.
        service.Answer = Answer(40, 80, 65).Take(9).ToArray();
        battery = await ConnectForBattery("20:00:00:00:00:01");
        Assert.True(battery.bResult);
        Assert.Equal(new string[] { null, null, null, null }, new[] { battery.Case, battery.Left, battery.Right, battery.Earbuds });

        // A device listed with neither a device code nor a sync value is asked too.
        TestHost.Simulate("20:00:00:00:00:09", "Buds Unsynced", batteryAnswer: Answer(50, 80, 70));
        // Listed with sync null and the default empty device code.
        TestHost.StartWith(TestHost.Device("20:00:00:00:00:09", "Buds Unsynced", sync: null));
        Assert.Equal("80", (await ConnectForBattery("20:00:00:00:00:09")).Left);
    }

    [Fact]
    public async Task ConnectFailsWithoutABLEEntryOrWhenPairingTimesOut()
    {
        TestHost.Simulate("20:00:00:00:00:02", "Buds Gone", batteryAnswer: Answer(50, 80, 70));
        var unpaired = TestHost.Simulate("20:00:00:00:00:03", "Buds Unpaired", paired: false, batteryAnswer: Answer(50, 80, 70));
        // A device that asks for a PIN cannot finish pairing here, and the test expects that to
        // time out.
        unpaired.Device.DeviceInformation.Pairing.RequestedKind = DevicePairingKinds.ProvidePin;
        TestHost.StartWith(TestHost.Device("20:00:00:00:00:02", "Buds Gone", sync: "false", deviceCode: "0101"));
        // StartWith rewrites the whole list, so after this call only Buds Unpaired is listed and
        // Buds Gone has no BLE entry.
        TestHost.StartWith(TestHost.Device("20:00:00:00:00:03", "Buds Unpaired", sync: "false", deviceCode: "0101"));

        Assert.False((await ConnectForBattery("20:00:00:00:00:02")).bResult);

        var battery = await ConnectForBattery("20:00:00:00:00:03");
        Assert.False(battery.bResult);
        Assert.Equal("Buds Unpaired", battery.DeviceName);
        // Pairing failed before the battery service was sent anything, and the result still
        // carries the device's name.
        Assert.Empty(unpaired.Received);
    }

    [Fact]
    public async Task ConnectWithoutDeviceCodeButSyncedSucceedsWithoutAsking()
    {
        var service = TestHost.Simulate("20:00:00:00:00:04", "Buds Synced", batteryAnswer: Answer(50, 80, 70));
        TestHost.StartWith(TestHost.Device("20:00:00:00:00:04", "Buds Synced", sync: "true"));

        var battery = await ConnectForBattery("20:00:00:00:00:04");
        Assert.True(battery.bResult);
        // Synced with an empty device code: success without sending a request, and no levels.
        Assert.Empty(service.Received);
        Assert.Null(battery.Left);

        // The socket is let go once connected, so the service answers the next connect.
        Assert.True((await ConnectForBattery("20:00:00:00:00:04")).bResult);
    }

    [Fact]
    public async Task ConnectWithoutABatteryReadLeavesNoSocketMarkedOpen()
    {
        TestHost.Simulate("20:00:00:00:00:07", "Buds Near", connected: true);
        // Added without any service, unlike the devices made by Simulate.
        BluetoothDevice.Add(new BluetoothDevice(BTManager.Instance.GetMACAddress("20:00:00:00:00:08"), "Buds Serviceless"));
        TestHost.StartWith(TestHost.Device("20:00:00:00:00:07", "Buds Near", sync: "false", deviceCode: "0101"), TestHost.Device("20:00:00:00:00:08", "Buds Serviceless", sync: "false", deviceCode: "0101"));

        // Already connected, and no battery asked for.
        Assert.True((await BTManager.Instance.Connect(BTManager.Instance.GetMACAddress("20:00:00:00:00:07"))).bResult);
        // No battery service among the device's services.
        Assert.False((await ConnectForBattery("20:00:00:00:00:08")).bResult);

        // The second argument names the device in the failure message.
        Assert.All(BLEWatcher.Instance.GetBLEDeviceList(), x => Assert.False(x.bOpenSocket, x.DeviceName));
    }

    [Fact]
    public async Task DisconnectCountsADisconnectedDeviceAsDoneAndAnUnknownOneAsFailed()
    {
        TestHost.Simulate("20:00:00:00:00:05", "Buds Idle");

        // A device that is simulated but not connected counts as disconnected.
        Assert.True(await BTManager.Instance.Disconnect(BTManager.Instance.GetMACAddress("20:00:00:00:00:05")));
        Assert.False(await BTManager.Instance.Disconnect(BTManager.Instance.GetMACAddress("20:00:00:00:00:06")));
    }
}
