/*
 * Keeps the shared list of paired Bluetooth devices that is stored as XML in BTDeviceList.xml.
 * Load and Save serialize it with XmlSerializer under the root element BTDeviceListProperties.
 * Start finds the file's folder through the registry, starts a file watcher on it and loads the
 * list. When the file is created or changed, the watcher handlers reload it and ask BLEWatcher and
 * BTManager to refresh. On a change, RunAction also carries out the first pending Connect or
 * Disconnect request and writes back Success or Fail. Start must run before GetBTDevices,
 * AddPairedDevice or RunAction use the list, because the list stays null until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace GalaxyBookManager
{
    // Following definition is the source of BTDeviceList.xml
    public class BTDevice
    {
        /// <summary>
        /// XmlSerializer reads and writes these public fields, one element per field named after
        /// it.
        /// </summary>
        public string DeviceName = null;
        public string MacAddress = null;
        public string Status = null;
        /// <summary>
        /// Holds "Connect" or "Disconnect" as a request read by RunAction, and "Success" or "Fail"
        /// as the result written back.
        /// </summary>
        public string Action = null;
        public string IconType = null;
        public string DeviceCode = null;
        public string ManufacturerData = null;

        public string Sync = null;
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, set when BTDeviceWatcher adds a device.
        /// </summary>
        public long PairTimeStamp = 0;
        public string Uuids = null;
        public string Record_id = null;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create items while deserializing.
        /// </summary>
        public BTDevice() { }
    }

    class BTInfoManager
    {
        /// <summary>
        /// The instance object of this class.
        /// </summary>
        private static BTInfoManager _instance;
        /// <summary>
        /// Created on first access; later reads return the same object.
        /// </summary>
        public static BTInfoManager Instance
        {
            get
            {
                if (_instance == null) { _instance = new BTInfoManager(); }
                return _instance;
            }
        }

        /// <summary>
        /// Null before Start, after Stop, or when no folder was found; RegisterFileWatcher returns
        /// early while it is set.
        /// </summary>
        FileSystemWatcher watcher;
        /// <summary>
        /// Subkey under the current user whose "Local AppData" value gives the root of the data
        /// folder.
        /// </summary>
        const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
        /// <summary>
        /// Replaced as a whole on every Load, so a reference taken earlier from GetBTDevices keeps
        /// pointing at the old list.
        /// </summary>
        private static List<BTDevice> _BTDeviceList { get; set; }

        /// <summary>
        /// Holds a folder path until RegisterFileWatcher appends the file name. When no folder
        /// exists it stays a folder path, so File.Exists is false and Load returns an empty list.
        /// </summary>
        private string DBFilePath = "";

        public BTInfoManager() { }

        public void Start()
        {
            LogManager.Instance.Write(this);
            
            // RegisterFileWatcher must run first because it sets DBFilePath, which Load reads.
            RegisterFileWatcher();
            _BTDeviceList = Load();
        }

        public void Stop()
        {
            LogManager.Instance.Write(this);

            if (null != watcher)
            {
                watcher.Dispose();
                watcher = null;
            }
        }

        /// <summary>
        /// Returns the live shared list, not a copy; it is null before Start.
        /// </summary>
        public List<BTDevice> GetBTDevices()
        {
            return _BTDeviceList;
        }

        public List<BTDevice> Load()
        {
            LogManager.Instance.Write(this);

            List<BTDevice> list = new List<BTDevice>();
            if (File.Exists(DBFilePath))
            {
                LogManager.Instance.Write(this, "DBFilePath exsit");

                // Up to 10 attempts, 100 ms apart, in case the file is busy. If every attempt
                // fails, the in-memory list is returned (an empty one on the first load), so that a
                // later save does not empty the file.
                for (int i = 0; i < 10; i++)
                {
                    StreamReader reader = null;
                    try
                    {
                        XmlRootAttribute xRoot = new XmlRootAttribute();
                        xRoot.ElementName = "BTDeviceListProperties";
                        xRoot.IsNullable = true;
                        XmlSerializer xSerializer = new XmlSerializer(typeof(List<BTDevice>), xRoot);
                        reader = new StreamReader(DBFilePath);
                        list = xSerializer.Deserialize(reader) as List<BTDevice>;
                        reader.Close();
                        reader.Dispose();
                        reader = null;

                        foreach (BTDevice item in list)
                        {
                            LogManager.Instance.Write(this, "DeviceName = " + item.DeviceName + ", Action = " + item.Action + ", ManufacturerData = " + item.ManufacturerData);
                        }
                    }
                    catch (Exception ex)
                    {
                        reader?.Dispose();
                        LogManager.Instance.Write(this, "ex = " + ex.Message);
                        if (i == 9 && _BTDeviceList != null) { list = _BTDeviceList; }
                        // Thread.Sleep blocks the calling thread, which is a file watcher thread
                        // when Load is called from the handlers.
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    break;
                }
            }
            else
            {
                LogManager.Instance.Write(this, "DBFilePath not exsit");
                list.Clear();
            }

            return list;
        }

        /// <summary>
        /// Serializes the whole list and overwrites the file. It returns true only when writing and
        /// closing succeed; any exception is logged and gives false. Save does not retry itself, so
        /// RunAction wraps it in its own retry loop.
        /// </summary>
        public bool Save(List<BTDevice> btDeviceList)
        {
            LogManager.Instance.Write(this);
            foreach (var item in btDeviceList)
            {
                LogManager.Instance.Write(this, "DeviceName = " + item.DeviceName + ", Action = " + item.Action + ", ManufacturerData = " + item.ManufacturerData);
            }

            bool bRet = false;
            try
            {
                XmlRootAttribute xRoot = new XmlRootAttribute();
                xRoot.ElementName = "BTDeviceListProperties";
                xRoot.IsNullable = true;
                XmlSerializer xSerializer = new XmlSerializer(typeof(List<BTDevice>), xRoot);
                StreamWriter writer = new StreamWriter(DBFilePath);
                xSerializer.Serialize(writer, btDeviceList);
                writer.Flush();
                writer.Close();
                writer.Dispose();
                writer = null;

                bRet = true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message);
                bRet = false;
            }
            LogManager.Instance.Write(this, "Done - result = " + bRet);

            return bRet;
        }

        /// <summary>
        /// Builds the path from the registry value, then "\Packages\...\LocalState", then
        /// "\BTDeviceList.xml"; for example "&lt;LocalAppData&gt;" becomes
        /// "&lt;LocalAppData&gt;\Packages\...\LocalState\BTDeviceList.xml".
        /// </summary>
        private void RegisterFileWatcher()
        {
            LogManager.Instance.Write(this);

            if (watcher != null)
            {
                LogManager.Instance.Write(this, "watcher is not null");
                return;
            }

            // The 64-bit registry view is read, and a missing subkey gives a null key, which the
            // ?. below handles.
            using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(SubKeyPath))
            {
                var value = key?.GetValue(@"Local AppData");
                if (value != null)
                {
                    DBFilePath = value as string;
                }
            }
            DBFilePath += @"\Packages\QUAVILORELECTRONICSCoLtd.GalaxyBook_wyx1vj98g3asy\LocalState";

            // When the package folder is missing, a fixed folder is tried; if that is missing too,
            // no watcher is created.
            if (!Directory.Exists(DBFilePath)) { DBFilePath = @"D:\_Dump_\GalaxyBook"; }
            LogManager.Instance.Write(this, "path = " + DBFilePath);

            if (!Directory.Exists(DBFilePath))
            {
                LogManager.Instance.Write(this, "path NOT exist");
                return;
            }

            watcher = new FileSystemWatcher();

            watcher.Path = DBFilePath;
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Filter = "BTDeviceList.xml";

            watcher.Created += FileWatcher_Created;
            watcher.Changed += FileWatcher_Changed;
            watcher.EnableRaisingEvents = true;

            // The file name is appended only after the watcher is set up, since watcher.Path needs
            // the folder alone.
            DBFilePath += @"\BTDeviceList.xml";
            LogManager.Instance.Write(this, "finished - Filter = " + watcher.Filter);
        }

        /// <summary>
        /// Runs on a file watcher thread; exceptions are caught and logged because an async void
        /// handler has no caller to receive them.
        /// </summary>
        private async void FileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                LogManager.Instance.Write(this, "ChangeType = " + e.ChangeType);

                // Block for 100ms
                new System.Threading.ManualResetEvent(false).WaitOne(100);

                // A created file is reloaded and refreshed, but RunAction is not run; only the
                // Changed handler runs it.
                if (e.ChangeType == WatcherChangeTypes.Created)
                {
                    _BTDeviceList = Load();
                    BLEWatcher.Instance.Update();
                    await BTManager.Instance.UpdateConnectState(true);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message);
            }
        }

        /// <summary>
        /// The handler detaches itself and turns events off while it works, so its own writes
        /// cannot start another pass in the middle of this one. For example, the Save calls inside
        /// RunAction would otherwise raise Changed again; the finally block turns events back on.
        /// </summary>
        private async void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                watcher.Changed -= FileWatcher_Changed;
                watcher.EnableRaisingEvents = false;
                LogManager.Instance.Write(this, "ChangeType = " + e.ChangeType);

                // Block for 100ms
                new System.Threading.ManualResetEvent(false).WaitOne(100);

                if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    _BTDeviceList = Load();
                    BLEWatcher.Instance.Update();
                    await BTManager.Instance.UpdateConnectState(true);
                    // Runs after the reload so that it acts on the Action values just read from
                    // the file.
                    await RunAction();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message);
            }
            finally
            {
                // Stop may have disposed the watcher meanwhile.
                if (watcher != null)
                {
                    watcher.Changed += FileWatcher_Changed;
                    watcher.EnableRaisingEvents = true;
                }
                LogManager.Instance.Write(this, "ChangeType = " + e.ChangeType + " - Done");
            }
        }

        /// <summary>
        /// Walks the list in order and handles only the first device whose Action is Connect or
        /// Disconnect, then stops. With devices A:Success, B:Connect and C:Disconnect, only B is
        /// connected in this pass, and C waits for a later file change. In UWP mode it also sets
        /// GuideShowed, so BTDeviceWatcher will not show its guide toast afterwards.
        /// </summary>
        public async Task RunAction()
        {
            LogManager.Instance.Write(this);

            try
            {
                foreach (var device in _BTDeviceList)
                {
                    if (device.Action == "Connect")
                    {
                        if (App.IsRunningAsUwp && !Windows.Storage.ApplicationData.Current.LocalSettings.Values.ContainsKey("GuideShowed"))
                        {
                            Windows.Storage.ApplicationData.Current.LocalSettings.Values["GuideShowed"] = true;
                        }

                        LogManager.Instance.Write(this, device.DeviceName + " - Try connect");
                        BTBattery battery = await TrayManager.Instance.ConnectWithAnimation(BTManager.Instance.GetMACAddress(device.MacAddress));
                        if (battery.bResult)
                        {
                            device.Action = "Success";
                        }
                        else
                        {
                            device.Action = "Fail";
                        }

                        // Don't show battery status if device code is empty.
                        if (battery.bResult && !string.IsNullOrWhiteSpace(device.DeviceCode))
                        {
                            TrayManager.Instance.ShowBatteryToast(battery);
                        }
                        // Up to ten saves, 100 ms apart. If all fail, the list in memory holds the
                        // result but the file still holds the request.
                        for (int i = 0; i < 10; i++)
                        {
                            if (true == Save(_BTDeviceList))
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(100);
                        }

                        break;
                    }
                    if (device.Action == "Disconnect")
                    {
                        if (App.IsRunningAsUwp && !Windows.Storage.ApplicationData.Current.LocalSettings.Values.ContainsKey("GuideShowed"))
                        {
                            Windows.Storage.ApplicationData.Current.LocalSettings.Values["GuideShowed"] = true;
                        }

                        LogManager.Instance.Write(this, device.DeviceName + " - Try disconnect");
                        bool result = await BTManager.Instance.Disconnect(BTManager.Instance.GetMACAddress(device.MacAddress));
                        if (result == true)
                        {
                            device.Action = "Success";
                        }
                        else
                        {
                            device.Action = "Fail";
                        }
                        for (int i = 0; i < 10; i++)
                        {
                            if (true == Save(_BTDeviceList))
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(100);
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message);
            }
        }

        /// <summary>
        /// The device is appended without a duplicate check; BTDeviceWatcher checks the address
        /// before calling this. The result of Save is not used.
        /// </summary>
        public void AddPairedDevice(BTDevice device)
        {
            _BTDeviceList.Add(device);
            Save(_BTDeviceList);
        }
    }
}
