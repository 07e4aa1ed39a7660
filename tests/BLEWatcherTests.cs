/*
 * Drives the BLE watcher with scan-response advertisements and checks how it links them to the
 * listed devices, then how it saves and loads its list file. Each test first rewrites the shared
 * device list through TestHost.StartWith, which hands it to the program's singletons.
 */
using System.IO;
using GalaxyBookManager;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using Xunit;

public class BLEWatcherTests
{
    static string BLEListPath => Path.Combine(TestHost.LocalState, "BLEDeviceList.BLE");

    static void DeliverScanResponse(ulong address, string name, byte[] payload)
    {
        var writer = new DataWriter();
        writer.WriteBytes(payload);
        var advertisement = new BluetoothLEAdvertisement { LocalName = name };
        advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData(0x75, writer.DetachBuffer()));
        BluetoothLEAdvertisementWatcher.Deliver(new BluetoothLEAdvertisementReceivedEventArgs(address, BluetoothLEAdvertisementType.ScanResponse, advertisement));
    }

    [Fact]
    public void ScanResponseMapsItsAddressAndNameOntoTheListedDeviceAndStopSavesThem()
    {
        TestHost.StartWith(TestHost.Device("50:11:22:33:44:55", "Buds Near"));
        BLEWatcher.Instance.Start();

        // Payload bytes 6 down to 1 are the classic address XORed with the BLE address.
        byte[] classic = { 0x50, 0x11, 0x22, 0x33, 0x44, 0x55 };
        byte[] ble = { 0xC0, 0xFF, 0xEE, 0x12, 0x34, 0x56 };
        // Byte 0 and bytes 7 to 12 stay zero; for example payload[6] is 0x50 ^ 0xC0 = 0x90 and
        // payload[1] is 0x55 ^ 0x56 = 0x03.
        var payload = new byte[13];
        for (int i = 0; i < 6; i++)
        {
            payload[6 - i] = (byte)(classic[i] ^ ble[i]);
        }
        // With address ...57 the payload gives back 50:11:22:33:44:54 (0x03 ^ 0x57 = 0x54), which
        // is not listed, so only the ...56 delivery matches the listed device.
        DeliverScanResponse(0xC0FFEE123457, "Buds Near", payload);
        DeliverScanResponse(0xC0FFEE123456, "Buds Near", payload);

        var entry = BLEWatcher.Instance.GetBLEDeviceList().Find(x => x.MacAddress == "50:11:22:33:44:55");
        // The BLE address is stored as twelve uppercase hex digits with no separators.
        Assert.Equal("C0FFEE123456", entry.BLEMacAddress);
        Assert.Equal("Buds Near", entry.DeviceNameScanResponse);

        // Stop writes the list file that Load then reads back.
        BLEWatcher.Instance.Stop();
        Assert.Contains(BLEWatcher.Instance.Load(), x => x.BLEMacAddress == "C0FFEE123456" && x.DeviceNameScanResponse == "Buds Near");
    }

    [Fact]
    public void LoadDeletesAListThatDoesNotParseAndReadsItAsEmpty()
    {
        TestHost.StartWith();
        File.WriteAllText(BLEListPath, "not a device list");

        Assert.Empty(BLEWatcher.Instance.Load());
        Assert.False(File.Exists(BLEListPath));
    }
}
