using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using GalaxyBookManager;
using Microsoft.Win32;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;

/// <summary>
/// The folder that the program's singletons share in every test: the settings app's LocalState under the
/// registry's "Local AppData", which BTInfoManager and BLEWatcher read.
/// </summary>
static class TestHost
{
    public static readonly string LocalState;
    public static readonly Guid BatteryService = new Guid("A23D00BC-217C-123B-9C00-FC44577136EE");

    static TestHost()
    {
        string root = Path.Combine(Path.GetTempPath(), "tray-tests-" + Guid.NewGuid().ToString("N"));
        LocalState = Path.Combine(root, "Packages", "QUAVILORELECTRONICSCoLtd.GalaxyBook_wyx1vj98g3asy", "LocalState");
        Directory.CreateDirectory(LocalState);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
        {
            key.SetValue("Local AppData", root);
        }
    }

    public static string DeviceListPath => Path.Combine(LocalState, "BTDeviceList.xml");

    static XmlSerializer Serializer => new XmlSerializer(typeof(List<BTDevice>), new XmlRootAttribute("BTDeviceListProperties"));

    /// <summary>
    /// Writes the shared file as the settings app does, then reads it in as the program does after the
    /// file changes: the list, the BLE list built from it, and the devices' connection state.
    /// </summary>
    public static void StartWith(params BTDevice[] devices)
    {
        using (var writer = new StreamWriter(DeviceListPath))
        {
            Serializer.Serialize(writer, new List<BTDevice>(devices));
        }
        BTInfoManager.Instance.Start();
        BLEWatcher.Instance.Update();
        try
        {
            BTManager.Instance.UpdateConnectState(true).GetAwaiter().GetResult();
        }
        catch (FileNotFoundException)
        {
            // It ends by redrawing the tray icon through WPF, which exists only on Windows.
        }
    }

    public static List<BTDevice> SavedDevices()
    {
        using (var reader = new StreamReader(DeviceListPath))
        {
            return (List<BTDevice>)Serializer.Deserialize(reader);
        }
    }

    public static BTDevice Device(string mac, string name, string status = "Paired", string sync = "true", string deviceCode = "") =>
        new BTDevice { DeviceName = name, MacAddress = mac, Status = status, Action = "Success", Sync = sync, DeviceCode = deviceCode, IconType = "1503" };

    /// <summary>
    /// Puts a simulated device into the radio, with its battery service answering the given bytes.
    /// </summary>
    public static RfcommDeviceService Simulate(string mac, string name, bool paired = true, bool connected = false, byte[] batteryAnswer = null)
    {
        var device = new BluetoothDevice(BTManager.Instance.GetMACAddress(mac), name, paired);
        if (connected)
        {
            device.SetConnectionStatus(BluetoothConnectionStatus.Connected);
        }
        BluetoothDevice.Add(device);
        return device.AddService(BatteryService, batteryAnswer);
    }

    public static List<MenuItem> TrayMenu()
    {
        var menu = (ContextMenu)typeof(TrayManager).GetField("_trayMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TrayManager.Instance);
        return menu.MenuItems.Cast<MenuItem>().ToList();
    }
}
