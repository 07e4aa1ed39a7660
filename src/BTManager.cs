/*
 * Tracks whether the Bluetooth radio is on by reading a registry value, and keeps the tray menu,
 * tray icon and BLE watcher in line with it. It also connects, pairs, disconnects and unpairs the
 * devices listed by BTInfoManager. WatchBluetoothState reads the value once and arms a one-shot
 * wait for a change; each time RegChangedCallback runs it re-arms that wait, then applies the new
 * state. UpdateConnectState(true) subscribes each resolvable device to connection-status events
 * and keeps it in BTDeviceList, which Connect depends on. Both the status handler and Connect may
 * open an RFCOMM socket to one service, send a fixed request and parse a ten-byte reply into
 * battery levels; the BLE entry's bOpenSocket flag and socketList keep the two from clashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.UI.Notifications;
using System.Windows.Threading;
using System.Threading;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.WindowsAPICodePack.ApplicationServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace GalaxyBookManager
{
    /// <summary>
    /// Used as a process-wide singleton through Instance, so the device list, the socket list and
    /// the registry watch are shared by every caller.
    /// </summary>
    class BTManager
    {
        /// <summary>
        /// Creates the single instance on first access and returns the same object afterwards.
        /// </summary>
        public static BTManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BTManager();
                }

                return _instance;
            }
        }

        #region >>>> Member Var.s.. <<<<
        /// <summary>
        /// Backing field for Instance; null until the first access.
        /// </summary>
        private static BTManager    _instance = null;

        /// <summary>
        /// Holds one BluetoothDevice per address, each with Bt_ConnectionStatusChanged attached.
        /// Only UpdateConnectState(true) adds to it. Connect looks devices up here, so a device not
        /// yet added makes Connect return a failed result. RegChangedCallback compares this list's
        /// count with BTInfoManager's count to decide whether to subscribe again.
        /// </summary>
        private List<BluetoothDevice> BTDeviceList = new List<BluetoothDevice>();
        /// <summary>
        /// Holds sockets that Bt_ConnectionStatusChanged is still connecting. Each is added before
        /// ConnectAsync and removed afterwards, so a non-empty list means such a connect is in
        /// progress. Connect disposes every socket here before it pairs.
        /// </summary>
        private List<StreamSocket> socketList = new List<StreamSocket>();

        /// <summary>
        /// Starts as true until the registry is read. It keeps its last value when the State value
        /// is missing or unreadable.
        /// </summary>
        private bool    BTRadioState    = true;

        /// <summary>
        /// Registration for the one-shot thread-pool wait; replaced every time the watch is
        /// re-armed.
        /// </summary>
        private RegisteredWaitHandle waitHandle;
        /// <summary>
        /// Event that the change notification signals; a new one is made for each arm because each
        /// notification fires once.
        /// </summary>
        private ManualResetEvent wait;
        /// <summary>
        /// Stays open for the life of the instance, because each notification is armed on its
        /// handle and each callback re-reads State through it.
        /// </summary>
        private RegistryKey btRadioKey;
        #endregion

        #region >>>> External Methods <<<<
        /// <summary>
        /// Returns the cached flag; does not read the registry.
        /// </summary>
        public bool GetBTRadioState()
        {
            return BTRadioState;
        }

        /// <summary>
        /// Opens the 64-bit registry view so the key is read from the same place whatever the
        /// process bitness. The watch is armed before the first read, so a change just after the
        /// read still signals. If the subkey is absent, OpenSubKey returns null: the arm fails and
        /// logs inside WatchBluetoothRegistry, the read below throws and is caught here, and
        /// BTRadioState stays true.
        /// </summary>
        public void WatchBluetoothState()
        {
            LogManager.Instance.Write(this, null, "WatchBluetoothState");
            RegistryKey localMachine;
            const string subkey = @"SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks";
            try
            {
                localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                btRadioKey = localMachine.OpenSubKey(subkey);
                WatchBluetoothRegistry();

                // A State of 1 means on and any other number means off. A missing value leaves the
                // flag as it was. A value that is not a DWORD fails the int cast, which the catch
                // logs.
                object value = btRadioKey.GetValue("State");
                if (value != null)
                {
                    int btRadioState = (int)value;
                    if (btRadioState == 1)
                    {
                        LogManager.Instance.Write(this, "BT ON - RadioState = " + btRadioState, "WatchBluetoothState");
                        BTRadioState = true;
                    }
                    else
                    {
                        LogManager.Instance.Write(this, "BT OFF - RadioState = " + btRadioState, "WatchBluetoothState");
                        BTRadioState = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, "WatchBluetoothState");
            }
        }

        /// <summary>
        /// Asks NativeAPI for a change notification on btRadioKey that signals wait, then queues a
        /// thread-pool wait with no timeout that runs RegChangedCallback once. Any failure is
        /// logged and leaves no watch armed.
        /// </summary>
        private void WatchBluetoothRegistry()
        {
            LogManager.Instance.Write(this, null, "WatchBluetoothRegistry");
            try
            {
                // Starts unsignaled, so the callback runs only after the registry signals it.
                wait = new ManualResetEvent(false);
                NativeAPI.RegNotifyChangeKeyValue(btRadioKey.Handle, false, 4, wait.SafeWaitHandle, true);
                // executeOnlyOnce is true, so each arm produces at most one callback; the callback
                // must re-arm to keep watching. The "BTChanged" state object is not read by the
                // callback.
                waitHandle = ThreadPool.RegisterWaitForSingleObject(wait, RegChangedCallback, "BTChanged", Timeout.Infinite, true);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, "WatchBluetoothRegistry");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the key changes. It is async void because the wait
        /// callback signature returns nothing, so it catches every exception itself rather than
        /// handing it to a caller.
        /// </summary>
        private async void RegChangedCallback(object state, bool timedOut)
        {
            bool rearmed = false;
            try
            {
                LogManager.Instance.Write(this, null, "RegChangedCallback");

                // Drops the spent registration and its event before a new pair is made. The
                // registration was one-shot, so the old event can no longer start a callback.
                waitHandle.Unregister(wait);
                waitHandle = null;
                wait.Close();
                wait.Dispose();
                wait = null;

                // Re-arms before the slow awaited work below, so a change made during that work
                // still triggers another callback.
                WatchBluetoothRegistry();
                rearmed = true;

                // re-read the BT status from the Registry
                object value = btRadioKey.GetValue("State");
                if (value != null)
                {
                    int btRadioState = (int)value;
                    if (btRadioState == 1)
                    {
                        LogManager.Instance.Write(this, "BT ON - RadioState = " + btRadioState, "RegChangedCallback");
                        // Refreshes only when the counts differ. For example, if BTInfoManager
                        // lists 3 devices but only 2 were subscribed while the radio was off,
                        // UpdateConnectState(true) adds the third; already-listed addresses are
                        // skipped. A device that still cannot be resolved leaves the counts
                        // unequal, so the next radio-on event tries again.
                        if(BTDeviceList.Count != BTInfoManager.Instance.GetBTDevices().Count)
                        {
                            await UpdateConnectState(true);
                        }
                        BTRadioState = true;
                        TrayManager.Instance.EnableMenuItems(BTRadioState);

                        // The BLE watcher is started only when the monitor is on and
                        // EasyConnection is set; otherwise the reason is logged.
                        if (PowerManager.IsMonitorOn)
                        {
                            if (App.EasyConnection)
                                BLEWatcher.Instance.Start();
                            else
                                LogManager.Instance.Write(this, "App.EasyConnection = false, BLEWatcher is NOT started", "RegChangedCallback");
                        }
                        else
                        {
                            LogManager.Instance.Write(this, "IsMonitorOn = false, BLEWatcher is NOT started", "RegChangedCallback");
                        }

                    }
                    else
                    {
                        LogManager.Instance.Write(this, "BT OFF - RadioState = " + btRadioState, "RegChangedCallback");
                        // Radio off: refreshes each device's status without subscribing anything
                        // new, then disables the menu items. The BLE watcher is stopped only under
                        // EasyConnection, the same flag that started it.
                        await UpdateConnectState(false);
                        BTRadioState = false;
                        TrayManager.Instance.EnableMenuItems(BTRadioState);

                        if (App.EasyConnection)
                        {
                            BLEWatcher.Instance.Stop();
                        }

                    }
                }
            }
            catch(Exception ex)
            {
                // Re-arms after a failure before the re-arm above, so the radio watch does not stop.
                if (!rearmed)
                {
                    WatchBluetoothRegistry();
                }
                LogManager.Instance.Write(this, "ex = " + ex.Message, "RegChangedCallback");
            }
        }

        /// <summary>
        /// Turns a colon-separated six-group hex address into the 48-bit number that
        /// BluetoothDevice uses, with the first group most significant. For example, a first group
        /// of "0A" adds 0x0A0000000000, and a last group of "0F" adds 0x0F. Fewer than six groups
        /// throws IndexOutOfRangeException. Groups after the sixth are ignored. A non-hex group
        /// throws FormatException.
        /// </summary>
        public ulong GetMACAddress(string MAC)
        {
            string[] macHEX = MAC.Split(':');
            byte[] macByte = new byte[]
            {
                (byte)int.Parse(macHEX[0], System.Globalization.NumberStyles.HexNumber),
                (byte)int.Parse(macHEX[1], System.Globalization.NumberStyles.HexNumber),
                (byte)int.Parse(macHEX[2], System.Globalization.NumberStyles.HexNumber),
                (byte)int.Parse(macHEX[3], System.Globalization.NumberStyles.HexNumber),
                (byte)int.Parse(macHEX[4], System.Globalization.NumberStyles.HexNumber),
                (byte)int.Parse(macHEX[5], System.Globalization.NumberStyles.HexNumber)
            };

            // Shifts of 40, 32, 24, 16, 8 and 0 bits place the six bytes in big-endian order,
            // which is the reverse of ToString("X12") used elsewhere to compare addresses.
            return macByte[5] + ((ulong)macByte[4] << 8) + ((ulong)macByte[3] << 16) + ((ulong)macByte[2] << 24) + ((ulong)macByte[1] << 32) + ((ulong)macByte[0] << 40);
        }

        /// <summary>
        /// For each configured device, resolves a live BluetoothDevice by address and copies its
        /// connection status into the BTDevice as "Connected" or "Paired", updating that device's
        /// menu item. Addresses that resolve to null are skipped and keep their old status. With
        /// init true it also subscribes new devices to status changes. The tray icon is refreshed
        /// once, after the loop.
        /// </summary>
        public async Task UpdateConnectState(bool init = false)
        {
            //Get BT devices & Check connection state
            List<BTDevice> BTDevices = BTInfoManager.Instance.GetBTDevices();
            TrayManager.Instance.UpdateMenuItems();
            foreach (var BT in BTDevices)
            {
                BluetoothDevice bt = await BluetoothDevice.FromBluetoothAddressAsync(GetMACAddress(BT.MacAddress));
                if (bt == null)
                    continue;

                if (init)
                {
                    // Matching by address means repeated init calls, such as on every radio-on
                    // event, never attach the handler twice to the same address.
                    if (!BTDeviceList.Exists(x => x.BluetoothAddress == GetMACAddress(BT.MacAddress)))
                    {
                        bt.ConnectionStatusChanged += Bt_ConnectionStatusChanged;
                        BTDeviceList.Add(bt);
                    }
                }

                // Any status other than Connected is recorded as "Paired". The menu update passes
                // a bool made by comparing with "Connected", so the exact string matters.
                BT.Status = bt.ConnectionStatus == BluetoothConnectionStatus.Connected ? "Connected" : "Paired";
                TrayManager.Instance.UpdateMenuItems(BT.MacAddress, BT.Status == "Connected");
            }

            TrayManager.Instance.UpdateTrayIcon();
        }

        /// <summary>
        /// Handles status changes from the devices in BTDeviceList. It finds the first configured
        /// device whose address matches the sender and updates only that one. On connect with
        /// EasyConnection set, it queries battery levels over RFCOMM and shows a toast, unless
        /// Connect already holds the socket. On any other status it marks the device "Paired" and
        /// clears its toasts. All exceptions are logged here because async void has no caller to
        /// receive them.
        /// </summary>
        private async void Bt_ConnectionStatusChanged(BluetoothDevice sender, object args)
        {
            LogManager.Instance.Write(this, sender.Name + " - IsPaired = " + sender.DeviceInformation.Pairing.IsPaired + ", ConnectionStatus = " + sender.ConnectionStatus, "Bt_ConnectionStatusChanged");
            try
            {
                List<BTDevice> btDevices = BTInfoManager.Instance.GetBTDevices();
                foreach (var BT in btDevices)
                {
                    // Compares numeric addresses, so the case of the stored MAC string does not
                    // matter here.
                    if (GetMACAddress(BT.MacAddress) != sender.BluetoothAddress)
                        continue;

                    if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    {
                        BT.Status = "Connected";
                        TrayManager.Instance.UpdateMenuItems(BT.MacAddress, BT.Status == "Connected");

                        // update BLE State
                        BLEWatcher.Instance.UpdateState(BT);

                        // The break leaves the loop before the shared update at its end; that
                        // update has already been done just above.
                        if (!App.EasyConnection)
                        {
                            LogManager.Instance.Write(this, "EasyConnection Disabled", "Bt_ConnectionStatusChanged");
                            break;
                        }

                        var BLEList = BLEWatcher.Instance.GetBLEDeviceList();
                        // Removes the colons from the BLE entry's address and compares it with the
                        // sender's address as 12 uppercase hex digits. For example, address
                        // 0x0A0B0C0D0E0F becomes "0A0B0C0D0E0F". The compare is case-sensitive, so
                        // lowercase BLE addresses never match.
                        var BLE = BLEList.Find(x => x.MacAddress.Replace(":", "") == sender.BluetoothAddress.ToString("X12"));
                        // Connect sets bOpenSocket to true before it pairs and while it holds the
                        // battery socket. Skipping here keeps this handler, which fires when that
                        // pairing connects, from opening a second socket to the same service. A
                        // device with no BLE entry has no Connect running, since Connect needs one.
                        if (BLE != null && BLE.bOpenSocket)
                        {
                            LogManager.Instance.Write(this, "BLE.bOpenSocket = " + BLE.bOpenSocket, "Bt_ConnectionStatusChanged");
                        }
                        else
                        {
                            LogManager.Instance.Write(this, "Try to connect~", "Bt_ConnectionStatusChanged");
                            // bResult is set to true only after the socket connects; the battery
                            // fields are filled in from the reply.
                            BTBattery battery = new BTBattery(BT, false);
                            var services = await sender.GetRfcommServicesAsync();
                            // With no services the loop below does nothing, so no socket is opened
                            // and no toast is shown.
                            if (services.Services.Count <= 0)
                            {
                                LogManager.Instance.Write(this, "services.Services.Count = " + services.Services.Count, "Bt_ConnectionStatusChanged");
                            }

                            foreach (RfcommDeviceService service in services.Services)
                            {
                                StreamSocket socket = null;
                                // Only the service whose ID contains this GUID is queried; it is
                                // the same service Connect reads battery levels from.
                                if (service.ServiceId.AsString().Contains("A23D00BC-217C-123B-9C00-FC44577136EE"))
                                {
                                    socket = new StreamSocket();
                                    try
                                    {
                                        LogManager.Instance.Write(this, "Try to connect - HostName = " + service.ConnectionHostName + ", ServiceId = " + service.ServiceId.AsString(), "Bt_ConnectionStatusChanged");
                                        // Listing the socket during ConnectAsync lets Connect
                                        // dispose it if Connect starts meanwhile. That makes the
                                        // await fail into the catch below, where Remove and
                                        // Dispose run again without harm.
                                        socketList.Add(socket);
                                        await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName);
                                        socketList.Remove(socket);

                                        battery.bResult = true;
                                        LogManager.Instance.Write(this, "Connected Service = " + service.ServiceId.AsString() + ", RemotePort = " + socket.Information.RemotePort, "Bt_ConnectionStatusChanged");
                                        var writer = new DataWriter();
                                        // The same fixed request bytes that Connect sends.
                                        writer.WriteBytes(new byte[] { 0xFF, 0x00, 0x14, 0x00, 0xFE });
                                        await socket.OutputStream.WriteAsync(writer.DetachBuffer());
                                        uint BUFFERSIZE = 1024;
                                        var buffer = new Windows.Storage.Streams.Buffer(BUFFERSIZE);
                                        // A single Partial read returns as soon as any data
                                        // arrives. Only a reply of exactly 10 bytes is parsed; any
                                        // other length skips parsing and no toast is shown.
                                        await socket.InputStream.ReadAsync(buffer, BUFFERSIZE, InputStreamOptions.Partial);
                                        if (buffer.Length == 10)
                                        {
                                            byte[] btRead = buffer.ToArray();
                                            // Bytes 6, 7 and 8 are handled in the same way for the
                                            // case, the left and the right.
                                            if (btRead[5] == 0x00) // ResMsgId.Status
                                            {
                                                // 0x7F or 0xFF leaves the field unset, 0x65 sets it
                                                // to a single space, and any other value becomes its
                                                // decimal text; for example, 0x50 becomes "80".
                                                if (btRead[6] == 0x7F || btRead[6] == 0xFF)
                                                {
                                                    LogManager.Instance.Write(this, "Case = Not Supported", "Bt_ConnectionStatusChanged");
                                                }
                                                else if (btRead[6] == 0x65)
                                                {
                                                    LogManager.Instance.Write(this, "Case = Disconnected - " + btRead[6], "Bt_ConnectionStatusChanged");
                                                    battery.Case = " ";
                                                }
                                                else
                                                {
                                                    LogManager.Instance.Write(this, "Case = " + btRead[6], "Bt_ConnectionStatusChanged");
                                                    battery.Case = btRead[6].ToString();
                                                }

                                                if (btRead[7] == 0x7F || btRead[7] == 0xFF)
                                                {
                                                    LogManager.Instance.Write(this, "Left = Not Supported", "Bt_ConnectionStatusChanged");
                                                }
                                                else if (btRead[7] == 0x65)
                                                {
                                                    LogManager.Instance.Write(this, "Left = Disconnected - " + btRead[7], "Bt_ConnectionStatusChanged");
                                                    battery.Left = " ";
                                                }
                                                else
                                                {
                                                    LogManager.Instance.Write(this, "Left = " + btRead[7], "Bt_ConnectionStatusChanged");
                                                    battery.Left = btRead[7].ToString();
                                                }

                                                if (btRead[8] == 0x7F || btRead[8] == 0xFF)
                                                {
                                                    LogManager.Instance.Write(this, "Right = Not Supported", "Bt_ConnectionStatusChanged");
                                                }
                                                else if (btRead[8] == 0x65)
                                                {
                                                    LogManager.Instance.Write(this, "Right = Disconnected - " + btRead[8], "Bt_ConnectionStatusChanged");
                                                    battery.Right = " ";
                                                }
                                                else
                                                {
                                                    LogManager.Instance.Write(this, "Right = " + btRead[8], "Bt_ConnectionStatusChanged");
                                                    battery.Right = btRead[8].ToString();
                                                }

                                                // Earbuds gets the lower of the two levels only when
                                                // both are below 0x65, the case byte is reported,
                                                // and the two differ by less than 15. For example,
                                                // 80 and 70 give "70", while 80 and 60 differ by 20
                                                // and leave Earbuds unset. Both 0x7F and 0xFF are at
                                                // or above 0x65, so they are excluded too.
                                                if (btRead[7] < 0x65 && btRead[8] < 0x65 && btRead[6] != 0x7F && btRead[6] != 0xFF
                                                    && Math.Abs(btRead[7] - btRead[8]) < 15)
                                                {
                                                    battery.Earbuds = Math.Min(btRead[7], btRead[8]).ToString();
                                                    LogManager.Instance.Write(this, "Earbuds = " + battery.Earbuds, "Bt_ConnectionStatusChanged");
                                                }

                                                // Shown for every status reply, even when some
                                                // fields were left unset.
                                                TrayManager.Instance.ShowBatteryToast(battery);
                                            }
                                        }
                                        // The socket was already taken out of socketList after
                                        // connecting. The break stops at the first service that
                                        // connects.
                                        writer?.Dispose();
                                        socket.Dispose();
                                        break;
                                    }
                                    catch (Exception ex1)
                                    {
                                        LogManager.Instance.Write(this, "ex = " + ex1.Message, "Bt_ConnectionStatusChanged");
                                        // On failure, including a dispose started by Connect, the
                                        // socket is removed and disposed, and the loop goes on to
                                        // any further matching service.
                                        if (socket != null)
                                        {
                                            socketList.Remove(socket);
                                            socket.Dispose();
                                            socket = null;
                                        }
                                    }

                                    socket = null;
                                }
                            }

                            battery = null;
                        }
                    }
                    else
                    {
                        // Every status other than Connected is treated as "Paired".
                        BT.Status = "Paired";
                        LogManager.Instance.Write(this, "Disconnected - MAC = " + BT.MacAddress, "Bt_ConnectionStatusChanged");
                        // Toasts are grouped by MAC address. The group is cleared only when
                        // App.IsRunningAsUwp is set, and a failure is logged without stopping the
                        // updates below.
                        if (App.IsRunningAsUwp)
                        {
                            try
                            {
                                ToastNotificationManager.History.RemoveGroup(BT.MacAddress);
                            }
                            catch (Exception ex)
                            {
                                LogManager.Instance.Write("RemoveGroup ex = " + ex.Message, "Bt_ConnectionStatusChanged");
                            }
                        }
                    }

                    // Common update for the disconnect path and for the connected path when
                    // EasyConnection is set.
                    TrayManager.Instance.UpdateMenuItems(BT.MacAddress, BT.Status == "Connected");

                    // update BLE State
                    BLEWatcher.Instance.UpdateState(BT);

                    break;
                }
                // Runs even when no configured device matched the sender.
                TrayManager.Instance.UpdateTrayIcon();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, "Bt_ConnectionStatusChanged");
            }
        }

        /// <summary>
        /// Pairs through custom pairing with ConfirmOnly, which CustomPairing_PairingRequested
        /// accepts without asking the user. The result is reduced to four values: Paired,
        /// AlreadyPaired, AuthenticationTimeout, or Failed for every other status. Connect branches
        /// on these four.
        /// </summary>
        public async Task<DevicePairingResultStatus> Pair(BluetoothDevice btDevice)
        {
            LogManager.Instance.Write(this, null, "Pair");
            DevicePairingResultStatus success;
            //Allows custom paring to be used
            //Need to allows to pair without user interaction
            DeviceInformationCustomPairing ci = btDevice.DeviceInformation.Pairing.Custom;
            //Allows custom pairing to use a function when the device wants to pair using just connect action (give a code that we do not need to know)
            ci.PairingRequested += CustomPairing_PairingRequested;
            DevicePairingResultStatus pairingResult = (await ci.PairAsync(DevicePairingKinds.ConfirmOnly)).Status;
            switch (pairingResult)
            {
                case DevicePairingResultStatus.Paired:
                    success = DevicePairingResultStatus.Paired;
                    break;
                case DevicePairingResultStatus.AlreadyPaired:
                    success = DevicePairingResultStatus.AlreadyPaired;
                    break;
                case DevicePairingResultStatus.AuthenticationTimeout:
                    success = DevicePairingResultStatus.AuthenticationTimeout;
                    break;
                default:
                    success = DevicePairingResultStatus.Failed;
                    break;
            }

            LogManager.Instance.Write(this, "success = " + success.ToString(), "Pair");
            //Removes event handler(Not really needed for what we need to do)
            ci.PairingRequested -= CustomPairing_PairingRequested;
            return success;
        }

        /// <summary>
        /// Accepts only ConfirmOnly requests; any other kind is left unanswered, so it does not
        /// complete here.
        /// </summary>
        private void CustomPairing_PairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            LogManager.Instance.Write(this, "PairingKind = " + args.PairingKind.ToString(), "CustomPairing_PairingRequested");
            //DevicePairingKinds contains all of the ways a device can be paired
            if (args.PairingKind == DevicePairingKinds.ConfirmOnly)
            {
                //Accepts any incoming pair request
                args.Accept();
            }
        }

        /// <summary>
        /// Connects a device from BTDeviceList and optionally reads its battery levels. It returns
        /// a failed BTBattery when the device or its BLE entry is missing, or when pairing fails.
        /// It always pairs, even when already paired. It then opens RFCOMM services when the device
        /// is not connected, was just paired, or bNeedBattery is set. bOpenSocket stays true from
        /// pairing until the end, so the status handler keeps off the battery socket.
        /// </summary>
        public async Task<BTBattery> Connect(ulong btDeviceMAC, bool bNeedBattery = false)
        {
            // Returned unchanged by the early exits below and by the outer catch if nothing else
            // was assigned.
            BTBattery btInfo = new BTBattery(false); //early return value.

            try
            {
                var bt = BTDeviceList.Find(x => x.BluetoothAddress == btDeviceMAC);
                if (bt == null)
                {
                    LogManager.Instance.Write(this, "bt == null", "Connect");
                    return btInfo;
                }

                LogManager.Instance.Write(this, bt.Name + ", MAC = " + btDeviceMAC.ToString("X12") + " - IsPaired = " + bt.DeviceInformation.Pairing.IsPaired + ", ConnectionStatus = " + bt.ConnectionStatus, "Connect");
                bool pairingState = false;
                bool isPaired = false;
                var BLEList = BLEWatcher.Instance.GetBLEDeviceList();
                // Same address match as in the status handler: colons removed, then compared with
                // 12 uppercase hex digits.
                var BLE = BLEList.Find(x => x.MacAddress.Replace(":", "") == bt.BluetoothAddress.ToString("X12"));
                if (BLE == null)
                {
                    LogManager.Instance.Write(this, "BLE == null", "Connect");
                    return btInfo;
                }

                // A non-empty socketList means the status handler is still connecting. Disposing
                // those sockets aborts them, Disconnect drops the link, and the one-second wait
                // lets that settle before pairing.
                if(socketList.Count > 0)
                {
                    LogManager.Instance.Write(this, "========== Disconnect wrong OS BT Connection ==========", "Connect");
                    foreach(var socket in socketList)
                    {
                        socket.Dispose();                    
                    }
                    socketList.Clear();
                    await Disconnect(btDeviceMAC);
                    await Task.Delay(1000);
                    LogManager.Instance.Write(this, bt.Name + ", MAC = " + btDeviceMAC.ToString("X12") + " - IsPaired = " + bt.DeviceInformation.Pairing.IsPaired + ", ConnectionStatus = " + bt.ConnectionStatus, "Connect");
                }

                isPaired = bt.DeviceInformation.Pairing.IsPaired;
                if (bt.DeviceInformation.Pairing.IsPaired)
                    LogManager.Instance.Write(this, "IsPaired = true ------------ But try to Pair", "Connect");

                BLE.bOpenSocket = true;
                var pairResult = await Pair(bt);
                if (pairResult == DevicePairingResultStatus.Paired || pairResult == DevicePairingResultStatus.AlreadyPaired)
                {
                    pairingState = true;
                }
                else if (pairResult == DevicePairingResultStatus.AuthenticationTimeout)
                {
                    BLE.bOpenSocket = false;
                    btInfo = new BTBattery(BLE, false);
                    return btInfo;
                } 
                else
                {
                    // A failed pairing is retried once after 5 seconds; a timeout is not retried,
                    // and a second failure returns a failed result.
                    await Task.Delay(5000);
                    pairResult = await Pair(bt);
                    if (pairResult == DevicePairingResultStatus.Paired || pairResult == DevicePairingResultStatus.AlreadyPaired)
                        pairingState = true;
                    else
                    {
                        BLE.bOpenSocket = false;
                        btInfo = new BTBattery(BLE, false);
                        return btInfo;
                    }

                }

                // Example: a device that was already paired and connected, with bNeedBattery
                // false, goes to the "Already Connected" branch and succeeds without a socket. A
                // device that only became paired in this call always enumerates services, even
                // when it is connected.
                if (bt.ConnectionStatus != BluetoothConnectionStatus.Connected || (!isPaired && pairingState) || bNeedBattery)
                {
                    var services = await bt.GetRfcommServicesAsync();
                    if (services == null)
                    {
                        LogManager.Instance.Write(this, "services == null", "Connect");
                        BLE.bOpenSocket = false;
                        btInfo = new BTBattery(BLE, false);
                        return btInfo;
                    }

                    if (services.Services.Count > 0)
                    {
                        // With bNeedBattery set, each service ID is appended to the configured
                        // device's Uuids with braces removed and a trailing comma.
                        var btDevice = BTInfoManager.Instance.GetBTDevices().Find(x => x.MacAddress == BLE.MacAddress);
                        foreach (RfcommDeviceService service in services.Services)
                        {
                            LogManager.Instance.Write(this, "ServiceId = " + service.ServiceId.AsString(), "Connect");
                            if (bNeedBattery)
                                btDevice.Uuids += service.ServiceId.AsString().Replace("{", "").Replace("}", "") + ",";
                        }
                    }

                    // The three auxiliary checks and the battery check are separate, so one pass
                    // can start an auxiliary connection and also query the battery service.
                    foreach (RfcommDeviceService service in services.Services)
                    {
                        if (service.ServiceId.AsString().Contains("F8620674-A1ED-41AB-A8B9-DE9AD655729D"))
                        {
                            //Service ID: A2DP/AVRCP
                            //Port: 1
                            //Host Name: [AA:BB:CC:DD:EE]
                            ConnectEtcService(bt, "F8620674-A1ED-41AB-A8B9-DE9AD655729D");
                        }
                        else if (service.ServiceId.AsString().Contains("00001101-0000-1000-8000-00805F9B34FB"))
                        {
                            //Service ID: budsSerialPortProfile(midi)
                            //Port: 1
                            //Host Name: [AA:BB:CC:DD:EE]
                            ConnectEtcService(bt, "00001101-0000-1000-8000-00805F9B34FB");
                        }
                        else if (service.ServiceId.AsString().Contains("00001101-0000-1000-8000-00805F9B34FD"))
                        {
                            //Service ID: A2DP (Assistant)
                            //Port: 1
                            //Host Name : [AA:BB:CC:DD:EE]
                            ConnectEtcService(bt, "00001101-0000-1000-8000-00805F9B34FD");
                        }

                        if (service.ServiceId.AsString().Contains("A23D00BC-217C-123B-9C00-FC44577136EE"))
                        {
                            //Service ID: budsSerialPortProfile
                            //Port: 7
                            //Host Name: [AA:BB:CC:DD:EE]
                            StreamSocket socket = new StreamSocket();
                            try
                            {
                                LogManager.Instance.Write(this, "Try to connect - HostName = " + service.ConnectionHostName + ",ServiceId = " + service.ServiceId.AsString(), "Connect");
                                BLE.bOpenSocket = true;
                                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName);
                                // Success is recorded as soon as the socket connects, before any
                                // battery read; a later exception replaces it with a failed result
                                // in the catch.
                                btInfo = new BTBattery(BLE, true);
                                LogManager.Instance.Write(this, "Connected Service = " + service.ServiceId.AsString() + ", RemotePort = " + socket.Information.RemotePort, "Connect");

                                // With no DeviceCode and Sync set to "true", the call returns
                                // success without querying the battery.
                                if (string.IsNullOrWhiteSpace(BLE.DeviceCode) && BLE.Sync == "true")
                                {
                                    BLE.bOpenSocket = false;
                                    socket.Dispose();
                                    break;
                                }

                                var writer = new DataWriter();
                                writer.WriteBytes(new byte[] { 0xFF, 0x00, 0x14, 0x00, 0xFE });
                                await socket.OutputStream.WriteAsync(writer.DetachBuffer());
                                uint BUFFERSIZE = 1024;
                                var buffer = new Windows.Storage.Streams.Buffer(BUFFERSIZE);
                                await socket.InputStream.ReadAsync(buffer, BUFFERSIZE, InputStreamOptions.Partial);
                                // Parsed with the same rules as in the status handler, but the
                                // results fill btInfo and no toast is shown.
                                if (buffer.Length == 10)
                                {
                                    byte[] btRead = buffer.ToArray();
                                    if (btRead[5] == 0x00) // ResMsgId.Status
                                    {
                                        if (btRead[6] == 0x7F || btRead[6] == 0xFF)
                                        {
                                            LogManager.Instance.Write(this, "Case = Not Supported", "Connect");
                                        }
                                        else if (btRead[6] == 0x65)
                                        {
                                            LogManager.Instance.Write(this, "Case = Disconnected - " + btRead[6], "Connect");
                                            btInfo.Case = " ";
                                        }
                                        else
                                        {
                                            LogManager.Instance.Write(this, "Case = " + btRead[6], "Connect");
                                            btInfo.Case = btRead[6].ToString();
                                        }

                                        if (btRead[7] == 0x7F || btRead[7] == 0xFF)
                                        {
                                            LogManager.Instance.Write(this, "Left = Not Supported", "Connect");
                                        }
                                        else if (btRead[7] == 0x65)
                                        {
                                            LogManager.Instance.Write(this, "Left = Disconnected - " + btRead[7], "Connect");
                                            btInfo.Left = " ";
                                        }
                                        else
                                        {
                                            LogManager.Instance.Write(this, "Left = " + btRead[7], "Connect");
                                            btInfo.Left = btRead[7].ToString();
                                        }

                                        if (btRead[8] == 0x7F || btRead[8] == 0xFF)
                                        {
                                            LogManager.Instance.Write(this, "Right = Not Supported", "Connect");
                                        }
                                        else if (btRead[8] == 0x65)
                                        {
                                            LogManager.Instance.Write(this, "Right = Disconnected - " + btRead[8], "Connect");
                                            btInfo.Right = " ";
                                        }
                                        else
                                        {
                                            LogManager.Instance.Write(this, "Right = " + btRead[8], "Connect");
                                            btInfo.Right = btRead[8].ToString();
                                        }

                                        if (btRead[7] < 0x65 && btRead[8] < 0x65 && btRead[6] != 0x7F && btRead[6] != 0xFF
                                            && Math.Abs(btRead[7] - btRead[8]) < 15)
                                        {
                                            btInfo.Earbuds = Math.Min(btRead[7], btRead[8]).ToString();
                                            LogManager.Instance.Write(this, "Earbuds = " + btInfo.Earbuds, "Connect");
                                        }
                                    }
                                }

                                BLE.bOpenSocket = false;
                                writer?.Dispose();
                                socket.Dispose();
                                break;
                            }
                            catch (Exception ex1)
                            {
                                LogManager.Instance.Write(this, "ex1 = " + ex1.Message, "Connect");
                                if (socket != null)
                                {
                                    socket.Dispose();
                                    socket = null;
                                }

                                // On failure the result becomes failed and the loop goes on, so a
                                // later matching service can still succeed.
                                BLE.bOpenSocket = false;
                                btInfo = new BTBattery(BLE, false);
                            }

                            socket = null;
                        }
                    }

                }
                else
                {
                    LogManager.Instance.Write(this, "Already Connected", "Connect");
                    // Success without opening any socket.
                    btInfo = new BTBattery(BLE, true);
                }
                // Also when no battery service was found or none was opened.
                BLE.bOpenSocket = false;
            }
            catch (Exception ex2)
            {
                // Any unexpected exception returns btInfo as it was last assigned.
                LogManager.Instance.Write(this, "ex2 = " + ex2.Message, "Connect");
            }

            LogManager.Instance.Write(this, "result = " + btInfo.bResult.ToString(), "Connect");
            return btInfo;
        }

        /// <summary>
        /// Opens the first RFCOMM service with the given ID, read uncached, and holds its socket
        /// open for up to five checks two seconds apart, about 10 seconds. It stops early when the
        /// device reports Disconnected or the status read throws. The first Sleep runs before any
        /// await, so it blocks Connect's calling thread for one second.
        /// </summary>
        private async void ConnectEtcService(BluetoothDevice bt, string serviceID)
        {
            Thread.Sleep(1000);

            //add controller service
            var budsSerialPortService = await bt.GetRfcommServicesForIdAsync(RfcommServiceId.FromUuid(Guid.Parse(serviceID)), BluetoothCacheMode.Uncached);

            if (budsSerialPortService != null && budsSerialPortService.Services.Count > 0)
            {
                RfcommDeviceService service = budsSerialPortService.Services.FirstOrDefault();
                //Service ID: budsSerialPortProfile(sync)
                //Port: 1(midi)
                //Host Name: [AA:BB:CC:DD:EE]
                StreamSocket socket = new StreamSocket();
                try
                {
                    await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName);

                    // Up to 5 × 2000 ms; the socket is kept open only for this loop.
                    for (int i = 0; i < 5; i++)
                    {
                        Thread.Sleep(2000);

                        try
                        {
                            if (service.Device.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Disconnected)
                            {
                                LogManager.Instance.Write(this, "ConnectecEtcService - NOT CONNECTED", "ConnectEtcService");
                                break;
                            }
                        }
                        catch (Exception exInner)
                        {
                            LogManager.Instance.Write(this, "ConnectecEtcService : " + exInner.Message + "->" + exInner.StackTrace, "ConnectEtcService");
                            break;
                        }

                    }

                    LogManager.Instance.Write(this, "ConnectecEtcService - FINISH", "ConnectEtcService");
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Write(this, "ex = " + ex.Message + " -> " + ex.StackTrace, "ConnectEtcService");
                }
                finally
                {
                    // Runs on success, on a loop exit and on a connect failure, so the socket and
                    // the service are always disposed.
                    if (socket != null)
                    {
                        socket.Dispose();
                        socket = null;
                    }

                    service?.Dispose();
                }

                service = null;
                socket = null;

            }
            else
            {
                LogManager.Instance.Write(this, "No budsSerialPortService", "ConnectEtcService");
            }
        }

        /// <summary>
        /// Resolves a fresh BluetoothDevice by address. When it is connected, calls the native
        /// disconnect with the address cast to long; when it is not, reports true at once. An
        /// unknown address gives null, the Name access throws, and the method returns false.
        /// </summary>
        public async Task<bool> Disconnect(ulong btDeviceMAC)
        {
            LogManager.Instance.Write(this, "MAC = " + btDeviceMAC, "Disconnect");
            bool bResult = false;
            try
            {
                var bt = await Windows.Devices.Bluetooth.BluetoothDevice.FromBluetoothAddressAsync(btDeviceMAC);
                LogManager.Instance.Write(this, "Name = " + bt.Name, "Disconnect");
                if (bt.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    bResult = NativeAPI.DisconnectBTNative((long)bt.BluetoothAddress);
                }
                else
                {
                    LogManager.Instance.Write(this, "Already Disonnected", "Disconnect");
                    bResult = true;
                }

                // Disposes the device object made by this call; the objects in BTDeviceList are
                // left alone.
                bt.Dispose();
                bt = null;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, "Disconnect");
            }
            LogManager.Instance.Write(this, "result = " + bResult, "Disconnect");
            return bResult;
        }

        /// <summary>
        /// Returns Failed unless UnpairAsync completes; an unknown address throws on the Name
        /// access and also ends as Failed.
        /// </summary>
        public async Task<DeviceUnpairingResultStatus> Unpair(ulong btDeviceMAC)
        {
            LogManager.Instance.Write(this, null, "Unpair");
            DeviceUnpairingResultStatus status = DeviceUnpairingResultStatus.Failed;
            try
            {
                var bt = await Windows.Devices.Bluetooth.BluetoothDevice.FromBluetoothAddressAsync(btDeviceMAC);
                LogManager.Instance.Write(this, "Name = " + bt.Name, "Unpair");
                DeviceUnpairingResult result = await bt.DeviceInformation.Pairing.UnpairAsync();
                status = result.Status;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, "Unpair");
            }
            LogManager.Instance.Write(this, "status = " + status.ToString(), "Unpair");
            return status;
        }

        #endregion

    }
}
