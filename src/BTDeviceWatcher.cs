/*
 * Watches Windows for Bluetooth devices and registers newly found devices whose name contains the
 * text checked in Watcher_Added. A new device is one whose address is not yet in BTInfoManager's
 * list; it is added there and saved. After a one-second pause the code connects through BTManager
 * to show a battery toast. When the guide has not been shown yet, it also shows a guide toast
 * whose button opens the Bluetooth settings page. Start attaches the handlers and starts the
 * watcher, and Stop stops it and detaches them. The list from BTInfoManager.GetBTDevices is null
 * until BTInfoManager.Start has loaded it, so that must run first.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.Storage;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using GalaxyBookManager.Properties;

namespace GalaxyBookManager
{
    class BTDeviceWatcher
    {
        /// <summary>
        /// Created once in the constructor and reused by every Start and Stop on this object.
        /// </summary>
        private DeviceWatcher watcher;
        private static BTDeviceWatcher _instance;
        /// <summary>
        /// Created on first access; later reads return the same object.
        /// </summary>
        public static BTDeviceWatcher Instance
        {
            get
            {
                if (_instance == null) { _instance = new BTDeviceWatcher(); }
                return _instance;
            }
        }

        public BTDeviceWatcher()
        {
            // GetDeviceSelector returns the query string that limits the watcher to Bluetooth
            // devices.
            watcher = DeviceInformation.CreateWatcher(BluetoothDevice.GetDeviceSelector());
        }

        public void Start()
        {
            LogManager.Instance.Write(this);

            // Handlers are attached only when the watcher is not already running, so calling Start
            // again while started, or after its first enumeration, does not attach them twice.
            if (watcher.Status != DeviceWatcherStatus.Started && watcher.Status != DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Added += Watcher_Added;
                watcher.Updated += Watcher_Updated;
                watcher.Stopped += Watcher_Stopped;
                watcher.EnumerationCompleted += Watcher_EnumerationCompleted;
                watcher.Removed += Watcher_Removed;

                watcher.Start();
            }
        }

        public void Stop()
        {
            LogManager.Instance.Write(this);

            // Takes off what Start put on, so that a later Start does not attach the handlers twice.
            if (watcher.Status == DeviceWatcherStatus.Started || watcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Stop();
            }
            watcher.Added -= Watcher_Added;
            watcher.Updated -= Watcher_Updated;
            watcher.Stopped -= Watcher_Stopped;
            watcher.EnumerationCompleted -= Watcher_EnumerationCompleted;
            watcher.Removed -= Watcher_Removed;
        }

        /// <summary>
        /// Runs for each device the watcher reports, including devices already present during the
        /// first enumeration, so known devices pass through here on every Start.
        /// </summary>
        private async void Watcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            LogManager.Instance.Write(this, "Id = " + args.Id + ", Name = " + args.Name);

            // The name is lower-cased and matched anywhere, so a name with extra words before or
            // after the checked text still qualifies.
            if (args.Name.ToLower().Contains("galaxy buds"))
            {
                // The address is the part of the Id after its last '-', upper-cased; an Id ending
                // in "-aa:bb:cc:dd:ee:ff" gives "AA:BB:CC:DD:EE:FF". With no '-', LastIndexOf
                // returns -1 and the whole Id is used.
                string address = args.Id.Substring(args.Id.LastIndexOf('-') + 1).ToUpper();

                List<BTDevice> list = BTInfoManager.Instance.GetBTDevices();

                bool bFind = false;
                // Both sides are upper-cased, so case does not matter, but a stored MacAddress
                // must use the same separators as the Id suffix to match.
                foreach (var item in list)
                {
                    if (item.MacAddress.ToUpper() == address)
                    {
                        bFind = true;
                        break;
                    }
                }

                // A device whose address is already listed ends here, with nothing saved and no
                // toast.
                if (false == bFind)
                {
                    var device = new BTDevice();
                    device.DeviceName = args.Name;
                    device.MacAddress = address;
                    device.Status = "Connected";
                    device.Action = "Success";
                    device.Sync = "false";
                    device.PairTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // The first matching branch wins, so more specific name texts are tested
                    // before the shorter texts they contain; a name containing the "buds live"
                    // text gets its own icon type rather than the plain "buds" one.
                    if (args.Name.ToLower().Contains("galaxy buds live"))
                    {
                        device.IconType = "1504";
                    }
                    else if (args.Name.ToLower().Contains("galaxy home mini"))
                    {
                        device.IconType = "2802";
                    }
                    else if (args.Name.ToLower().Contains("galaxy home"))
                    {
                        device.IconType = "2801";
                    }
                    else if (args.Name.ToLower().Contains("galaxy buds"))
                    {
                        device.IconType = "1503";
                    }
                    else
                    {
                        device.IconType = "0500";
                    }
                    // Appends to the shared list and writes the XML file at once; that write can
                    // in turn raise BTInfoManager's file watcher events.
                    BTInfoManager.Instance.AddPairedDevice(device);
                    #region Show battery status

                    // In UWP mode, an EasyConnection setting stored as false ends the handler
                    // after saving, with no battery or guide toast; a missing key lets it
                    // continue.
                    if (App.IsRunningAsUwp &&
                        ApplicationData.Current.LocalSettings.Values.ContainsKey("EasyConnection") &&
                        !(bool)ApplicationData.Current.LocalSettings.Values["EasyConnection"])
                    {
                        return;
                    }

                    // Wait for 1sec
                    await System.Threading.Tasks.Task.Delay(1000);
                    // BTManager turns the address text into the numeric form that Connect takes.
                    ulong mac = BTManager.Instance.GetMACAddress(address);
                    BTBattery result = await BTManager.Instance.Connect(mac, true);
                    if (result.bResult)
                    {
                        TrayManager.Instance.ShowBatteryToast(result);
                    }
                    #endregion

                    #region Show guide toast received only once on the initial pairting
                    // Only the presence of the GuideShowed key is checked, not its value; outside
                    // UWP the key is never read or written here.
                    if (App.IsRunningAsUwp &&
                        ApplicationData.Current.LocalSettings.Values.ContainsKey("GuideShowed"))
                    {
                        LogManager.Instance.Write(this, "Guide already showed");
                        return;
                    }
                    LogManager.Instance.Write(this, "Show Guide Toast");

                    XmlDocument toastXml = new XmlDocument();
                    // The toast gets a title from the resources, no body, and one button.
                    toastXml.LoadXml(BuildToastXml(Resources.W10_SETTINGS_GALAXYBOOK_EASYPAIR_ENABLE_TOAST));

                    ToastNotification toast = new ToastNotification(toastXml);
                    // Handlers are attached before Show so that a click on the button reaches
                    // Toast_Activated.
                    toast.Activated += Toast_Activated;
                    toast.Dismissed += Toast_Dismissed;
                    toast.Failed += Toast_Failed;

                    // In UWP mode, GuideShowed and EasyConnection are written after showing, so
                    // later new devices skip the guide and do get battery toasts;
                    // SignalDataChanged raises DataChanged for handlers watching these settings.
                    // Outside UWP, the notifier is created with an explicit application ID.
                    if (App.IsRunningAsUwp)
                    {
                        ToastNotificationManager.CreateToastNotifier().Show(toast);
                        ApplicationData.Current.LocalSettings.Values["GuideShowed"] = true;
                        ApplicationData.Current.LocalSettings.Values["EasyConnection"] = true;
                        ApplicationData.Current.SignalDataChanged();
                    }
                    else
                    {
                        ToastNotificationManager.CreateToastNotifier("galaxymanager").Show(toast);
                    }
                    #endregion
                }
            }
        }

        private async void Toast_Activated(ToastNotification sender, object args)
        {
            // Arguments carries the ActionArgs text of the button that was clicked, set in
            // BuildToastXml.
            var toastArgs = args as ToastActivatedEventArgs;
            LogManager.Instance.Write(this, "args = " + toastArgs.Arguments);

            if (toastArgs.Arguments.Contains("GoToSettings"))
            {
                // The launch result is only logged; nothing else depends on it.
                bool result = await Windows.System.Launcher.LaunchUriAsync(new Uri("sec-uap-galaxysetting://bt"));
                LogManager.Instance.Write(this, "result = " + result);
            }
        }

        private void Toast_Dismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            LogManager.Instance.Write(this, "args.Reason = " + args.Reason);
        }

        private void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            LogManager.Instance.Write(this, "args.ErrorCode = " + args.ErrorCode);
        }

        /// <summary>
        /// Builds a short toast that activates in the background, adds the body only when it is not
        /// empty, and adds one button whose argument is the "GoToSettings" text that
        /// Toast_Activated looks for.
        /// </summary>
        public string BuildToastXml(string title, string body = "")
        {
            var toastData = new ToastData();
            toastData.Duration = DurationOption.Short;
            toastData.LaunchType = ActivationTypeOption.Background;
            toastData.TitleText = title;
            if (!string.IsNullOrEmpty(body))
            {
                toastData.BodyStrings.Add(body);
            }
            toastData.Actions.Add(new ToastAction()
            {
                Content = Resources.W10_SETTINGS_BTINFOSYNC_GOTOSETTINGS,
                ActionType = ActivationTypeOption.Background,
                ActionArgs = "GoToSettings"
            });

            return toastData.GetToastXmlString();
        }

        /// <summary>
        /// This and the following watcher handlers only log the event.
        /// </summary>
        private void Watcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            LogManager.Instance.Write(this);
        }

        private void Watcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            LogManager.Instance.Write(this);
        }

        private void Watcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
            LogManager.Instance.Write(this);
        }

        private void Watcher_Stopped(DeviceWatcher sender, object args)
        {
            LogManager.Instance.Write(this);
        }
    }
}
