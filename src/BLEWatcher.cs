/*
 * Watches Bluetooth LE advertisements, links them to classic Bluetooth devices already known to
 * BTInfoManager, and raises a connect toast when a known device that is not connected advertises a
 * new sequence number. The constructor loads the saved BLEDevice list from an XML file and
 * reconciles it with BTInfoManager's devices. While the watchers run, the scan-response handler
 * records each device's BLE address, and the advertisement handler uses that address to fill in
 * device codes and show toasts. Stop persists the list again, so Load must run first to set the
 * file path that Save writes to.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using Windows.ApplicationModel.AppService;
using Windows.Data.Xml.Dom;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation.Collections;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Notifications;

namespace GalaxyBookManager
{
    /// <summary>
    /// Process-wide owner of two advertisement watchers and the BLEDevice list they update; callers
    /// are expected to go through Instance.
    /// </summary>
    internal class BLEWatcher
    {
        // singleton

        private static BLEWatcher _instance = null;

        public static BLEWatcher Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new BLEWatcher();

                return _instance;
            }
        }

        /// <summary>
        /// Active-scanning watcher for the main advertisement, filtered by company ID and a byte
        /// pattern; handled by AdvertisementWatcher_Received.
        /// </summary>
        private BluetoothLEAdvertisementWatcher AdvertisementWatcher;
        /// <summary>
        /// Passive (default mode) watcher filtered on two zero bytes at offset 1, used only to
        /// learn each device's BLE address and scan-response data.
        /// </summary>
        private BluetoothLEAdvertisementWatcher ScanResponseWatcher;

        /// <summary>
        /// Static, so every construction replaces its contents with whatever Load returns; the
        /// event handlers, Update and the toast code all share this one list.
        /// </summary>
        private static List<BLEDevice> _BLEDeviceList = new List<BLEDevice>();
        /// <summary>
        /// Empty until Load builds it from the registry; Save writes to whatever value it holds, so
        /// Save relies on Load having run first.
        /// </summary>
        private string BLEDBFilePath;
        /// <summary>
        /// Per-user shell folder key; Load reads its "Local AppData" value from the 64-bit registry
        /// view.
        /// </summary>
        private const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";


        /// <summary>
        /// Order matters: both watchers and their filters are set up first, then the saved list is
        /// loaded and reconciled with BTInfoManager before any watcher is started.
        /// </summary>
        public BLEWatcher()
        {
            BLEDBFilePath = "";

            AdvertisementWatcher = new BluetoothLEAdvertisementWatcher();
            // Active scanning asks devices for scan responses as well as their main
            // advertisements.
            AdvertisementWatcher.ScanningMode = BluetoothLEScanningMode.Active;
            AdvertisementWatcher.Received += AdvertisementWatcher_Received;
            AdvertisementWatcher.Stopped +=AdvertisementWatcher_Stopped;

            // Only advertisements whose manufacturer data uses company ID 0x75 pass this filter.
            BluetoothLEManufacturerData man = new BluetoothLEManufacturerData();
            man.CompanyId = 0x75;
            AdvertisementWatcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(man);

            // DataWriter writes big-endian by default, so this buffer holds the bytes 75 00 42 00
            // 21 02, which must appear at offset 0 of the manufacturer-specific section.
            var writer = new DataWriter();
            writer.WriteUInt16(0x7500);
            writer.WriteUInt32(0x42002102);

            var filter = new BluetoothLEAdvertisementBytePattern();
            filter.DataType = BluetoothLEAdvertisementDataTypes.ManufacturerSpecificData;
            filter.Offset = 0;
            filter.Data = writer.DetachBuffer();
            AdvertisementWatcher.AdvertisementFilter.BytePatterns.Add(filter);

            ScanResponseWatcher = new BluetoothLEAdvertisementWatcher();
            ScanResponseWatcher.Received += ScanResponseWatcher_Received;
            ScanResponseWatcher.Stopped += ScanResponseWatcher_Stopped;

            BluetoothLEManufacturerData man2 = new BluetoothLEManufacturerData();
            man2.CompanyId = 0x75;
            ScanResponseWatcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(man2);

            // Two zero bytes matched at offset 1 of the manufacturer-specific section.
            var writer2 = new DataWriter();
            writer2.WriteUInt16(0x0000);

            var filter2 = new BluetoothLEAdvertisementBytePattern();
            filter2.DataType = BluetoothLEAdvertisementDataTypes.ManufacturerSpecificData;
            filter2.Offset = 0x01;
            filter2.Data = writer2.DetachBuffer();
            ScanResponseWatcher.AdvertisementFilter.BytePatterns.Add(filter2);


            // Load also sets BLEDBFilePath, which Stop's Save later uses.
            _BLEDeviceList = Load();
            Update();
        }

        /// <summary>
        /// Returns the shared list itself, not a copy, so callers see later changes and can mutate
        /// it.
        /// </summary>
        public List<BLEDevice> GetBLEDeviceList()
        {
            return _BLEDeviceList;
        }

        /// <summary>
        /// Copies the connection status onto the BLEDevice with the same classic MAC address;
        /// unknown addresses are ignored.
        /// </summary>
        public void UpdateState(BTDevice device)
        {
            BLEDevice bleDevice = _BLEDeviceList.Find((BLEDevice x) => x.MacAddress == device.MacAddress);
            if (bleDevice != null)
            {
                bleDevice.Status = device.Status;
            }
        }

        /// <summary>
        /// Makes the list mirror BTInfoManager: entries whose MAC is no longer cached are removed,
        /// matching ones are refreshed and new ones are added. For example, with list {A, B} and
        /// cache {B, C}, A is dropped, B is updated and C is appended.
        /// </summary>
        public void Update()
        {
            LogManager.Instance.Write(this, null);

            try
            {
                List<BTDevice> cachedDevices = BTInfoManager.Instance.GetBTDevices();
                // Removal is collected first because removing from _BLEDeviceList while
                // enumerating it would throw.
                List<BLEDevice> removeDevices = new List<BLEDevice>();
                foreach (BLEDevice bleDevice in _BLEDeviceList)
                {
                    if (cachedDevices.Exists((x) => x.MacAddress == bleDevice.MacAddress) == false)
                    {
                        removeDevices.Add(bleDevice);
                    }
                }
                foreach (BLEDevice bleDevice in removeDevices)
                {
                    _BLEDeviceList.Remove(bleDevice);
                }
                removeDevices.Clear();
                removeDevices = null;

                foreach (BTDevice device in cachedDevices)
                {
                    BLEDevice bleDevice = _BLEDeviceList.Find((x) => x.MacAddress == device.MacAddress);
                    if (bleDevice != null)
                    {
                        bleDevice.Update(device);
                    }
                    else
                    {
                        _BLEDeviceList.Add(new BLEDevice(device));
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure part-way leaves the list partly reconciled; it is only logged.
                LogManager.Instance.Write(this, $"ex = {ex.Message}");
            }

        }

        /// <summary>
        /// Returns the deserialized device list, or an empty list if the file is missing or cannot
        /// be read.
        /// </summary>
        public List<BLEDevice> Load()
        {
            LogManager.Instance.Write(this, null);

#pragma warning disable CA1416
            // If the key or value is missing, BLEDBFilePath keeps its earlier value and the
            // package suffix is appended to that.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(SubKeyPath))
            {
                if (key?.GetValue("Local AppData") is string value)
                {
                    BLEDBFilePath = value;
                }
            }
#pragma warning restore CA1416

            BLEDBFilePath += @"\Packages\QUAVILORELECTRONICSCoLtd.GalaxyBook_wyx1vj98g3asy\LocalState/BLEDeviceList.BLE";

            var bleDeviceList = new List<BLEDevice>();
            if (File.Exists(BLEDBFilePath))
            {
                LogManager.Instance.Write(this, $"BLEDeviceList exsit");
                StreamReader sr = new StreamReader(BLEDBFilePath);
                try
                {
                    // The root element name must match the one Save uses, or deserialization
                    // fails.
                    var root = new XmlRootAttribute();
                    root.ElementName = "BLEDeviceListProperties";
                    root.IsNullable = true;
                    var serializer = new XmlSerializer(typeof(List<BLEDevice>), root);

                    bleDeviceList = serializer.Deserialize(sr) as List<BLEDevice>;

                    sr.Close();
                    sr.Dispose();
                    sr = null;

                    foreach (BLEDevice device in bleDeviceList)
                    {
                        LogManager.Instance.Write(this, "DeviceName = " + device.DeviceName);
                    }

                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write(this, $"ex = {ex.Message}");

                    // sr is still open only when the failure happened before the explicit Close in
                    // the try block.
                    if (sr != null)
                    {
                        sr.Close();
                        sr.Dispose();
                        sr = null;
                    }

                    LogManager.Instance.Write(this, "BLEDBFilePath Delete and bleDeviceList clear");
                    // An unreadable file is deleted so the next Save starts from a fresh list.
                    File.Delete(BLEDBFilePath);
                    bleDeviceList.Clear();
                }
            }
            else
            {
                LogManager.Instance.Write(this, $"BLEDBFilePath not exsit");
                bleDeviceList.Clear();
            }

            return bleDeviceList;
        }

        /// <summary>
        /// Writes the list as XML under the same root element Load expects, replacing the file; any
        /// failure is only logged.
        /// </summary>
        public void Save(List<BLEDevice> bleDeviceList)
        {
            LogManager.Instance.Write(this, null);

            try
            {

                var root = new XmlRootAttribute();
                root.ElementName = "BLEDeviceListProperties";
                root.IsNullable = true;
                var serializer = new XmlSerializer(typeof(List<BLEDevice>), root);

                StreamWriter sw = new StreamWriter(BLEDBFilePath);
                serializer.Serialize(sw, bleDeviceList);
                sw.Flush();
                sw.Close();
                sw.Dispose();
                sw = null;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, $"ex = {ex.Message}");
            }
            LogManager.Instance.Write(this, "Done");
        }

        /// <summary>
        /// Start is called only on watchers not already running, so calling it twice is harmless.
        /// </summary>
        public void Start()
        {
            LogManager.Instance.Write(this, null);
            if (AdvertisementWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                AdvertisementWatcher.Start();
            }
            if (ScanResponseWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                ScanResponseWatcher.Start();
            }

        }

        /// <summary>
        /// Stops any watcher not yet stopped and then saves the list, so data gathered while
        /// scanning persists.
        /// </summary>
        public void Stop()
        {
            LogManager.Instance.Write(this, null);
            if (AdvertisementWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Stopped)
            {
                AdvertisementWatcher.Stop();
            }
            if (ScanResponseWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Stopped)
            {
                ScanResponseWatcher.Stop();
            }
            Save(_BLEDeviceList);
        }

        private void AdvertisementWatcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            LogManager.Instance.Write(this, null);
        }

        /// <summary>
        /// Handles the main advertisement: fills in missing device codes once, then decides whether
        /// to show a connect toast. Advertisements received while the monitor is off are ignored
        /// entirely.
        /// </summary>
        private void AdvertisementWatcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            if (PowerManager.IsMonitorOn == false)
            {
                LogManager.Instance.Write(this, "Monitor is off");
                return;
            }
            if (args.Advertisement.ManufacturerData.Any())
            {
                // Only the first manufacturer data entry is inspected.
                var manufacturerData = args.Advertisement.ManufacturerData[0];
                var data = new byte[manufacturerData.Data.Length];
                using (var reader = DataReader.FromBuffer(manufacturerData.Data))
                {
                    reader.ReadBytes(data);
                }
                // Uppercase hex with no separators, two characters per byte, so hex offset 2n is
                // data byte n.
                string hex = BitConverter.ToString(data).Replace("-", "");
                if (string.IsNullOrEmpty(hex))
                {
                    return;
                }

                // Needs data[0] = 0x42, at least 14 bytes, and data[12] = 0x01 (hex chars 24 and
                // 25).
                if (hex.StartsWith("42") && hex.Length > 26 && hex.Substring(24, 2) == "01")
                {
                    // Formatted as 12 uppercase hex digits with no separators, matching how
                    // ScanResponseWatcher_Received stores BLEMacAddress.
                    string MAC = args.BluetoothAddress.ToString("X12");
                    // The sequence number is data byte 10.
                    string seqNo = hex.Substring(20, 2);

                    BLEDevice bledevice = _BLEDeviceList.Find((x) => x.BLEMacAddress == MAC);
                    // "ff" from the manufacturer-specific type byte followed by the company ID as
                    // four lowercase hex digits, e.g. "ff0075".
                    string companyId = BluetoothLEAdvertisementDataTypes.ManufacturerSpecificData.ToString("x2") + manufacturerData.CompanyId.ToString("x4");

                    // Runs only for devices whose Sync is the string "false" and whose DeviceCode
                    // is still empty; once DeviceCode is set this block is skipped.
                    if (bledevice != null && !string.IsNullOrEmpty(bledevice.Sync) && bledevice.Sync.Equals("false") && string.IsNullOrEmpty(bledevice.DeviceCode))
                    {
                        // hex[7] is the low nibble of data byte 3.
                        if (hex[7].Equals('2'))
                        {
                            BTDevice btDevice = BTInfoManager.Instance.GetBTDevices().Find((x) => x.MacAddress == bledevice.MacAddress);
                            // When data byte 5 is 0x15, DeviceCode comes from data bytes 12 and
                            // 13; otherwise DeviceCode stays empty and this block runs again on
                            // the next advertisement.
                            if (hex.Substring(10, 2).Equals("15"))
                            {
                                btDevice.IconType = hex.Substring(10, 4);
                                btDevice.ManufacturerData = companyId + hex + bledevice.ManufacturerDataScanResponse;
                                // Prefixes the byte count of everything joined above. For example,
                                // 6 chars of type and company ID, 28 chars of a 14-byte hex and 26
                                // chars of a 13-byte scan response give 60 chars, 30 bytes, "1e".
                                btDevice.ManufacturerData = (btDevice.ManufacturerData.Length / 2).ToString("x2") + btDevice.ManufacturerData;
                                btDevice.DeviceCode = hex.Substring(24, 4);
                                bledevice.DeviceCode = btDevice.DeviceCode;
                            }
                            else
                            {
                                btDevice.IconType = hex.Substring(10, 4);
                                btDevice.ManufacturerData = companyId + hex + bledevice.ManufacturerDataScanResponse;
                                btDevice.ManufacturerData = (btDevice.ManufacturerData.Length / 2).ToString("x2") + btDevice.ManufacturerData;
                            }
                        }
                        else
                        {
                            BTDevice btDevice = BTInfoManager.Instance.GetBTDevices().Find((x) => x.MacAddress == bledevice.MacAddress);
                            btDevice.ManufacturerData = companyId + hex + bledevice.ManufacturerDataScanResponse;
                            btDevice.ManufacturerData = (btDevice.ManufacturerData.Length / 2).ToString("x2") + btDevice.ManufacturerData;
                            // Devices that fail the hex[7] check all get the code "0100".
                            btDevice.DeviceCode = "0100";
                            bledevice.DeviceCode = btDevice.DeviceCode;
                        }

                        string appPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "/Image/";
                        LogManager.Instance.Write(this, $"appPath = {appPath}");

                        // The image is looked for next to the executable, then in the app's local
                        // folder when running as UWP.
                        string imagePath = appPath + bledevice.DeviceCode + "_Connect.png";
                        if (!File.Exists(imagePath))
                        {
                            if (App.IsRunningAsUwp)
                            {
                                imagePath = ApplicationData.Current.LocalFolder.Path + "/" + bledevice.DeviceCode + "_Connect.png";
                            }

                            // Missing images are requested from the service, except for the shared
                            // "0100" code.
                            if (!File.Exists(imagePath) && !string.IsNullOrEmpty(bledevice.DeviceCode) && bledevice.DeviceCode != "0100")
                            {
                                // Not awaited, because the method is async void; the saves below
                                // run before the request finishes.
                                GetPairedDeviceResource(bledevice.DeviceCode);
                            }
                        }

                        LogManager.Instance.Write(this, $"Update PC paired device ============== {bledevice.DeviceName}");
                        // Both stores are saved because the BTDevice and the BLEDevice were both
                        // changed above.
                        BTInfoManager.Instance.Save(BTInfoManager.Instance.GetBTDevices());
                        Save(_BLEDeviceList);
                    }

                    // Toasts are raised only for devices not connected, and only once per new
                    // sequence number.
                    if (bledevice != null && bledevice.Status != "Connected")
                    {
                        if (!bledevice.SequenceNumber.Equals(seqNo))
                        {
                            LogManager.Instance.Write(this, $"0x{manufacturerData.CompanyId.ToString("X")}: {MAC} {hex} {args.AdvertisementType} {args.Advertisement.LocalName}");

                            // Recorded before the early returns below, so a repeated sequence
                            // number never causes a second toast.
                            bledevice.SequenceNumber = seqNo;

                            // If the top two bits of data byte 9 are both set, no toast is shown.
                            if ((data[9] & 0xC0) == 0xC0)
                            {
                                LogManager.Instance.Write(this, "Fully Connected");
                                return;
                            }

                            if (NativeAPI.IsGalaxyBudsUWPActive())
                            {
                                LogManager.Instance.Write(this, "IsGalaxyBudsUWPActive = true");
                                return;
                            }

                            if (App.IsRunningAsUwp)
                            {
                                try
                                {
                                    // Removes earlier toasts in this device's group (its MAC
                                    // address) so only the new one stays.
                                    ToastNotificationManager.History.RemoveGroup(bledevice.MacAddress);
                                    Thread.Sleep(300);
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Instance.Write($"RemoveGroup ex = {ex.Message}");
                                }
                            }

                            LogManager.Instance.Write(this, $"Create Connect Toast - {bledevice.DeviceName}");

                            XmlDocument toastXML = new XmlDocument();
                            toastXML.LoadXml(BuildToastXml(bledevice));

                            ToastNotification toast = new ToastNotification(toastXML);
                            // Group and tag let RemoveGroup above find this toast on the next
                            // advertisement.
                            toast.Group = bledevice.MacAddress;
                            toast.Tag = bledevice.DeviceName;

                            toast.Activated += Toast_Activated;
                            toast.Dismissed += Toast_Dismissed;
                            toast.Failed += Toast_Failed;

                            LogManager.Instance.Write(this, $"Show Connect Toast - {bledevice.DeviceName}");
                            if (App.IsRunningAsUwp)
                            {
                                ToastNotificationManager.CreateToastNotifier().Show(toast);
                            }
                            else
                            {
                                // Outside UWP the notifier is created with an explicit application
                                // ID.
                                ToastNotificationManager.CreateToastNotifier("galaxymanager").Show(toast);
                            }
                        }
                    }
                    else if (bledevice != null && bledevice.Status == "Connected")
                    {
                        // Keeps the sequence number current while connected, so a later disconnect
                        // toasts only when a different number arrives.
                        bledevice.SequenceNumber = seqNo;
                    }

                }

            }
        }

        /// <summary>
        /// Links scan responses to known devices by turning the BLE address back into the classic
        /// MAC. Addresses already stored as some device's BLEMacAddress are skipped at once.
        /// </summary>
        private void ScanResponseWatcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            if (_BLEDeviceList.Find((x) => x.BLEMacAddress == args.BluetoothAddress.ToString("X12")) != null)
            {
                return;
            }

            if (args.Advertisement.ManufacturerData.Any())
            {
                var manufacturerData = args.Advertisement.ManufacturerData[0];
                var data = new byte[manufacturerData.Data.Length];
                using (var reader = DataReader.FromBuffer(manufacturerData.Data))
                {
                    reader.ReadBytes(data);
                }
                string hex = BitConverter.ToString(data).Replace("-", "");
                if (string.IsNullOrEmpty(hex))
                {
                    return;
                }

                // Only scan responses with exactly 13 bytes of manufacturer data and a local name
                // containing the checked text are used.
                if (args.AdvertisementType == BluetoothLEAdvertisementType.ScanResponse && manufacturerData.Data.Length == 13 && args.Advertisement.LocalName.Contains("Buds"))
                {
                    string BLE_MAC = args.BluetoothAddress.ToString("X12");

                    string ClassicMAC = "";
                    // Each classic MAC byte is data byte 6 - i XOR BLE MAC byte i, most
                    // significant first. For example, if data[6] = 0x12 and the first BLE byte is
                    // 0x34, the first classic byte is 0x26. Output is uppercase with colons, e.g.
                    // "26:...".
                    for (int i = 0; i < 6; i++)
                    {
                        int temp = int.Parse(hex.Substring(12 - i * 2, 2), NumberStyles.HexNumber) ^ int.Parse(BLE_MAC.Substring(i * 2, 2), NumberStyles.HexNumber);
                        ClassicMAC = ClassicMAC + temp.ToString("X2") + ((i < 5) ? ":" : "");
                    }

                    // Scan responses that decode to a MAC not in the list are dropped.
                    BLEDevice device = _BLEDeviceList.Find((x) => x.MacAddress == ClassicMAC);
                    if (device != null)
                    {
                        LogManager.Instance.Write(this, $"0x{manufacturerData.CompanyId.ToString("X")}: {BLE_MAC} {hex} {args.AdvertisementType} {(data[11] == 1 ? "Galaxy " : "")}{args.Advertisement.LocalName}");

                        device.BLEMacAddress = BLE_MAC;
                        // Byte 11 equal to 1 adds a name prefix; BuildToastXml prefers this name
                        // over DeviceName.
                        device.DeviceNameScanResponse = (data[11] == 1 ? "Galaxy " : "") + args.Advertisement.LocalName;
                        // Kept as hex so the advertisement handler can append it when building
                        // ManufacturerData.
                        device.ManufacturerDataScanResponse = hex;
                    }
                }
            }
        }

        private void ScanResponseWatcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            LogManager.Instance.Write(this, null);
        }

        /// <summary>
        /// Runs when the user clicks a toast button. Because it is async void, every exception must
        /// be caught here.
        /// </summary>
        private async void Toast_Activated(ToastNotification sender, object args)
        {
            try
            {
                ToastActivatedEventArgs e = args as ToastActivatedEventArgs;
                LogManager.Instance.Write(this, $"Tag = {sender.Tag}, args = {e.Arguments}");
                // Only the Connect button's arguments contain "Connect"; "Close" falls through
                // with no action.
                if (e.Arguments.Contains("Connect"))
                {
                    // Drops the 8-character "Connect," prefix added in BuildToastXml, leaving the
                    // MAC address.
                    string MAC = e.Arguments.Remove(0, 8);
                    LogManager.Instance.Write(this, $"{MAC} - Try connect");
                    BTBattery battery = await TrayManager.Instance.ConnectWithAnimation(BTManager.Instance.GetMACAddress(MAC));
                    LogManager.Instance.Write(this, $"result = {battery.bResult}");
                    // A battery toast needs both success and a device code; anything else shows a
                    // balloon carrying the result.
                    if (battery.bResult && !string.IsNullOrWhiteSpace(battery.DeviceCode))
                    {
                        TrayManager.Instance.ShowBatteryToast(battery);
                    }
                    else
                    {
                        TrayManager.Instance.ShowBaloon(battery.DeviceName, true, battery.bResult, battery.MacAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, $"ex = {ex.Message}");
            }
        }

        private void Toast_Dismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            LogManager.Instance.Write(this, $"args.Reason = {args.Reason}");
        }

        private void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            LogManager.Instance.Write(this, $"args.ErrorCode = {args.ErrorCode}");
        }

        /// <summary>
        /// Builds the connect toast XML: a long, background-activated toast with the device name,
        /// an image and Connect and Close buttons.
        /// </summary>
        public string BuildToastXml(BLEDevice device)
        {
            LogManager.Instance.Write(this, null);

            ToastData data = new ToastData();

            data.Duration = DurationOption.Long;
            data.LaunchType = ActivationTypeOption.Background;
            data.TitleText = string.IsNullOrEmpty(device.DeviceNameScanResponse) ? device.DeviceName : device.DeviceNameScanResponse;

            string appPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "/Image/";

            LogManager.Instance.Write(this, $"appPath = {appPath}");

            // With no DeviceCode the candidate file is just "_Connect.png".
            string imagePath = appPath + (string.IsNullOrEmpty(device.DeviceCode) ? "" : device.DeviceCode) + "_Connect.png";
            if (!File.Exists(imagePath))
            {
                if(App.IsRunningAsUwp)
                {
                    imagePath = ApplicationData.Current.LocalFolder.Path + "/" + (string.IsNullOrEmpty(device.DeviceCode) ? "" : device.DeviceCode) + "_Connect.png";
                }

                // Falls back to an image chosen from the title text. Order matters: the first
                // match wins, so a title containing both "Buds+" and "Buds2" gets the "Buds+"
                // image. These fallback paths are not checked for existence.
                if(!File.Exists(imagePath))
                {
                    if (data.TitleText.Contains("Buds+"))
                    {
                        imagePath = appPath + "BudsPlus_Connect.png";
                    }
                    else if (data.TitleText.Contains("Buds Live"))
                    {
                        imagePath = appPath + "BudsLive_Connect.png";
                    }
                    else if (data.TitleText.Contains("Buds Pro"))
                    {
                        imagePath = appPath + "BudsPro_Connect.png";
                    }
                    else if (data.TitleText.Contains("Buds FE"))
                    {
                        imagePath = appPath + "BudsFE_IMG_Connect.png";
                    }
                    else if (data.TitleText.Contains("Buds2"))
                    {
                        imagePath = appPath + "Buds2_Connect.png";
                    }
                    else
                    {
                        imagePath = appPath + "Buds_Connect.png";
                    }
                }
            }

            LogManager.Instance.Write(this, $"imagePath = {imagePath}");

            ToastImage image = new ToastImage();
            image.Placement = ToastImage.PlacementOption.Inline;
            image.Source = imagePath;

            data.Images.Add(image);

            data.Actions.Add(new ToastAction()
            {
                Content = Properties.Resources.W10_SETTING_BTINFOSYNC_CONNECT,
                ActionType = ActivationTypeOption.Background,
                ActionArgs = "Connect," + device.MacAddress
            });

            data.Actions.Add(new ToastAction()
            {
                Content = Properties.Resources.W10_SETTING_BTINFOSYNC_CLOSE,
                ActionType = ActivationTypeOption.Background,
                ActionArgs = "Close"
            });

            return data.GetToastXmlString();
        }

        /// <summary>
        /// Asks the packaged app service to fetch resources for a device code. It returns early
        /// when there is no internet connection profile, when the profile lacks full internet
        /// access, or when the connection fails to open.
        /// </summary>
        public async void GetPairedDeviceResource(string deviceCode)
        {
            try
            {
                ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
                if (connectionProfile == null)
                {
                    LogManager.Instance.Write(this, "connectionProfile = null");
                    return;
                }

                NetworkConnectivityLevel connectivityLevel = connectionProfile.GetNetworkConnectivityLevel();
                if (connectivityLevel != NetworkConnectivityLevel.InternetAccess)
                {
                    LogManager.Instance.Write(this, $"connectivityLevel = {connectivityLevel}");
                    return;
                }

                using (AppServiceConnection connection = new AppServiceConnection())
                {
                    connection.AppServiceName = "com.galaxysetting.service";
                    connection.PackageFamilyName = "QUAVILORELECTRONICSCoLtd.GalaxyBook_wyx1vj98g3asy";

                    var status = await connection.OpenAsync();
                    LogManager.Instance.Write(this, $"AppServiceConnectionStatus OpenAsync status:{status}");

                    if (status != AppServiceConnectionStatus.Success)
                    {
                        LogManager.Instance.Write(this, $"AppServiceConnectionStatus Failed");
                        return;
                    }

                    var message = new ValueSet();
                    message.Add("deviceCode", deviceCode);
                    // The response status is only logged; whether resources arrived is not checked
                    // here.
                    AppServiceResponse response = await connection.SendMessageAsync(message);
                    LogManager.Instance.Write(this, $"AppServiceConnectionStatus - SendMessageAsync status:{response.Status}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here because callers cannot await an async void method.
                LogManager.Instance.Write(this, $"ex = {ex.Message}");
            }
        }
    }
}
