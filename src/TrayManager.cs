/*
 * Runs a notification-area icon that tracks the Bluetooth radio, the paired devices and the
 * Windows light or dark theme, and lets the user connect or disconnect devices from its menu.
 * CreateTray builds the icon and starts the Bluetooth services, and UpdateMenuItems fills the menu
 * with one checkable item per device, keyed by MAC address. The checked state of those items is
 * the only record of what is connected, so UpdateTrayIcon reads it back to pick the icon. A
 * connect from the menu animates the icon, then shows a balloon or toast. The battery toast first
 * renders a PNG with GeneratePNG and then points BuildToastXml at that file, so these two calls
 * must run in that order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Xml.Dom;
using Microsoft.WindowsAPICodePack.ApplicationServices;
using Microsoft.Win32;
using Windows.Storage;
using Windows.System;
using Windows.UI.Notifications;
namespace GalaxyBookManager
{
    /// <summary>
    /// Holds one shared tray icon and its menu, plus the theme state that every icon and image
    /// choice reads.
    /// </summary>
    class TrayManager
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance.
        /// </summary>
        private static TrayManager _instance;
        /// <summary>
        /// Created with the object, so the menu methods can run before CreateTray; it is the
        /// classic menu that the icon shows and that the connect logic inspects.
        /// </summary>
        private System.Windows.Forms.ContextMenu _trayMenu = new System.Windows.Forms.ContextMenu();
        /// <summary>
        /// Stays null until CreateTray runs; RemoveTray sets it back to null.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _trayIcon;
        /// <summary>
        /// Creates the manager on first access and returns that same object on each later access.
        /// </summary>
        public static TrayManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new TrayManager();
                }

                return _instance;
            }
        }

        #region 테마 제어
        /// <summary>
        /// The two theme states; icon and image file names take an _l or _d suffix from them.
        /// </summary>
        private enum WindowsTheme
        {
            Light,
            Dark
        };

        /// <summary>
        /// The cached theme. The constructor, both change handlers and GeneratePNG update it, and
        /// UpdateTrayIcon, Timer_Tick and GetBatteryImage read it.
        /// </summary>
        WindowsTheme currentTheme;
        /// <summary>
        /// registry 경로
        /// </summary>
        const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        /// <summary>
        /// 라이트 인지 다크인지 확인하는 registry key
        /// </summary>
        const string RegistryValueName = "SystemUsesLightTheme";
        /// <summary>
        /// 배틀리 PNG 파일 이름
        /// </summary>
        const string BatteryPNGFileName = @"/BudsBattery.png";

        /// <summary>
        /// The thread-pool wait for the registry change event; RegChangedCallback replaces it on
        /// each change.
        /// </summary>
        RegisteredWaitHandle waitHandle;
        /// <summary>
        /// Signaled by the OS when a value under the theme key is written.
        /// </summary>
        ManualResetEvent wait;
        /// <summary>
        /// Stays open for the object's lifetime, so GetWindowsTheme and WatchThemeRegistry reuse
        /// one handle.
        /// </summary>
        Microsoft.Win32.RegistryKey themeRegKey;

        /// <summary>
        /// Opens the current user's theme key, reads the starting theme, and subscribes to
        /// preference changes, so the icon can follow later theme switches.
        /// </summary>
        public TrayManager()
        {
            // Uses the 64-bit registry view, so a 32-bit process reads the same key a 64-bit one
            // would.
            RegistryKey currentUserX64View = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Registry64);
            // Opened read-only; the value is only ever read.
            themeRegKey = currentUserX64View.OpenSubKey(RegistryKeyPath, false);
            if (themeRegKey == null)
            {
                // When the key is absent it is created, so themeRegKey is not null when
                // GetWindowsTheme reads it.
                themeRegKey = currentUserX64View.CreateSubKey(RegistryKeyPath);
            }

            currentTheme = GetWindowsTheme();
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

            LogManager.Instance.Write(this, "currentTheme = " + currentTheme, ".ctor");
        }

        /// <summary>
        /// Reacts to Windows preference broadcasts; the theme switch arrives in the General
        /// category.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            LogManager.Instance.Write(this, "Category = " + e.Category, nameof(SystemEvents_UserPreferenceChanged));

            // Other categories are logged but ignored.
            if(e.Category == UserPreferenceCategory.General)
            {
                // Compares the registry value with the cache, so a General event with no theme
                // change does not rebuild the icon.
                if(currentTheme != GetWindowsTheme())
                {
                    currentTheme = GetWindowsTheme();

                    LogManager.Instance.Write(this, "currentTheme = " + currentTheme, nameof(SystemEvents_UserPreferenceChanged));

                    UpdateTrayIcon();
                }
            }
        }

        /// <summary>
        /// Maps the registry value to a theme: a missing value gives Dark, 0 gives Dark and any
        /// positive number gives Light.
        /// </summary>
        private WindowsTheme GetWindowsTheme()
        {
            var registryValueObject = themeRegKey.GetValue(RegistryValueName);
            if (registryValueObject == null)
            {
                return WindowsTheme.Dark;
            }

            // The value is a DWORD, which the registry API returns boxed as an int.
            var registryValue = (int)registryValueObject;

            return registryValue > 0 ? WindowsTheme.Light : WindowsTheme.Dark;
        }

        /// <summary>
        /// Arms a single registry notification on the theme key and hands the wait to the thread
        /// pool; each change needs a fresh call.
        /// </summary>
        private void WatchThemeRegistry()
        {
            try
            {
                LogManager.Instance.Write(this, null, nameof(WatchThemeRegistry));

                wait = new ManualResetEvent(false);
                // Watches only this key, not its subkeys, for value writes. Asynchronous mode
                // makes the call return at once and signal the event later.
                NativeAPI.RegNotifyChangeKeyValue(themeRegKey.Handle, false, 0x00000004 /*REG_NOTIFY_CHANGE_LAST_SET*/, wait.SafeWaitHandle, true);
                // Timeout.Infinite waits without limit. executeOnlyOnce is true, so the callback
                // runs a single time and must re-arm the watch itself.
                waitHandle = ThreadPool.RegisterWaitForSingleObject(wait, RegChangedCallback, "ThemeChanged", Timeout.Infinite, true);
            }
            catch (Exception ex)
            {
                // Failures are only logged; then no watch is armed.
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(WatchThemeRegistry));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread after the theme key changes: it tears down the finished
        /// wait, re-arms, then refreshes the theme and icon.
        /// </summary>
        private void RegChangedCallback(object state, bool timedOut)
        {
            try
            {
                LogManager.Instance.Write(this, null, nameof(RegChangedCallback));

                // Unregisters with the event as the completion handle, then closes the event. The
                // next watch gets its own event.
                waitHandle.Unregister(wait);
                waitHandle = null;
                wait.Close();
                wait.Dispose();
                wait = null;
                // Re-arms before reading the value, so a write that lands after this point still
                // raises another callback.
                WatchThemeRegistry();
                currentTheme = GetWindowsTheme();

                LogManager.Instance.Write(this, "currentTheme = " + currentTheme, nameof(RegChangedCallback));

                UpdateTrayIcon();

            }
            catch(Exception ex)
            {
                // Re-arms even after an error, so one failed refresh does not end theme tracking.
                WatchThemeRegistry();
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(RegChangedCallback));
            }
        }
        #endregion 테마 제어
        /// <summary>
        /// Builds the tray icon and starts the Bluetooth services. Being async void, it returns to
        /// the caller at the first await, and errors after that are logged here.
        /// </summary>
        public async void CreateTray()
        {
            try
            {
                LogManager.Instance.Write(this, null, nameof(CreateTray));

                // The starting icon is the radio-on, not-connected image for the current theme;
                // UpdateTrayIcon replaces it once the state is known.
                _trayIcon = new System.Windows.Forms.NotifyIcon()
                {
                    ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
                    Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri(currentTheme == WindowsTheme.Light ? "/Assets/bt_sync_on_l.ico" : "/Assets/bt_sync_on_d.ico", UriKind.Relative)).Stream),
                    Text = "Quavilor Settings",
                    ContextMenu = _trayMenu,
                    Visible = App.EasyConnection,
                };
                _trayIcon.MouseDown += _trayIcon_MouseDown;
                _trayIcon.DoubleClick += _trayIcon_DoubleClick;

                // The info manager starts before the radio watch and the state query, the order
                // these steps take here.
                BTInfoManager.Instance.Start();

                //블루투스 On/Off 체크타이머 시작
                BTManager.Instance.WatchBluetoothState();

                // Awaited so the connection state is known before the menu is enabled and the icon
                // recomputed.
                await BTManager.Instance.UpdateConnectState(true);
                //블루투스 메뉴 활성화
                EnableMenuItems(BTManager.Instance.GetBTRadioState());
                // Runs after the menu is enabled; the two watchers below start only when their App
                // flags are set.
                await BTInfoManager.Instance.RunAction();
                if (App.EasyConnection)
                {
                    BLEWatcher.Instance.Start();
                }
                if (App.BTDeviceWatcher)
                {
                    BTDeviceWatcher.Instance.Start();
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the icon as built so far.
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(CreateTray));
            }
        }

        /// <summary>
        /// 트레이 아이콘 업데이트 (BT 연결상태에 따라)
        /// On/Off, Connected/Not Connected
        /// </summary>
        public void UpdateTrayIcon()
        {
            // Picks one of six icons from radio state, theme and connection count: off, on with
            // nothing connected, or on with at least one connected.
            try
            {
                string filename = "/Assets/bt_sync_on_d.ico";
                if (BTManager.Instance.GetBTRadioState())
                {
                    // The connection count is the number of checked menu items, so the icon
                    // follows the menu's check marks; only zero versus nonzero matters.
                    int connect_Count = 0;
                    if (_trayMenu != null)
                    {
                        // Separator and settings items are never checked, so only device items can
                        // add to the count.
                        var items = _trayMenu.MenuItems.GetEnumerator();
                        while (items.MoveNext())
                        {
                            if ((items.Current as System.Windows.Forms.MenuItem).Checked)
                            {
                                connect_Count++;
                            }
                        }
                    }

                    if (currentTheme == WindowsTheme.Light)
                    {
                        filename = connect_Count == 0 ? "/Assets/bt_sync_on_l.ico" : "/Assets/bt_sync_connected_l.ico";
                    }
                    else
                    {
                        filename = connect_Count == 0 ? "/Assets/bt_sync_on_d.ico" : "/Assets/bt_sync_connected_d.ico";
                    }
                }
                else
                {
                    if (currentTheme == WindowsTheme.Light)
                    {
                        filename = "/Assets/bt_sync_off_l.ico";
                    }
                    else
                    {
                        filename = "/Assets/bt_sync_off_d.ico";
                    }
                }
                // The old icon is disposed only after the new one is assigned, so the tray never
                // holds a disposed icon.
                var previousIcon = _trayIcon.Icon;
                _trayIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri(filename, UriKind.Relative)).Stream);
                previousIcon?.Dispose();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(UpdateTrayIcon));
            }
        }

        /// <summary>
        /// 메인 UI에서만 사용
        /// </summary>
        public void ShowTrayIcon()
        {
            // Only logs here; the change itself happens later on the UI thread.
            LogManager.Instance.Write(this, null, nameof(ShowTrayIcon));

            // BeginInvoke queues the change on the WPF dispatcher and returns before the icon is
            // shown.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() =>
            {
                _trayIcon.Visible = true;
            }));
        }

        /// <summary>
        /// 메인 UI에서만 사용
        /// </summary>
        public void HideTrayIcon()
        {
            // Same queued pattern as ShowTrayIcon: the method returns before the icon is hidden.
            LogManager.Instance.Write(this, null, nameof(HideTrayIcon));

            System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() =>
            {
                _trayIcon.Visible = false;
            }));
        }

        /// <summary>
        /// 블루투스 연결상태 및 연결목록 업데이트
        /// </summary>
        public void UpdateMenuItems()
        {
            // Rebuilds the whole menu from the device list; any checks set by the other overload
            // are replaced by each device's Status.
            LogManager.Instance.Write(this, null, nameof(UpdateMenuItems));

            try
            {
                if (_trayMenu != null)
                {
                    var list = BTInfoManager.Instance.GetBTDevices();

                    // Clearing first keeps a device from appearing twice when this runs again.
                    _trayMenu.MenuItems.Clear();

                    foreach (var btData in list)
                    {
                        // Each device item carries its MAC address in Tag; the other overload,
                        // EnableMenuItems and OnSelectBT find devices through that tag.
                        _trayMenu.MenuItems.Add(new System.Windows.Forms.MenuItem(
                                                    btData.DeviceName,
                                                    new EventHandler(OnSelectBT))
                        {
                            Tag = btData.MacAddress,
                            Checked = btData.Status == "Connected"

                        });
                    }

                    // The separator appears only when at least one device item exists, so an empty
                    // list shows just the settings item.
                    if (list.Count > 0)
                    {
                        _trayMenu.MenuItems.Add("-");
                    }

                    // The settings item has no Tag, so EnableMenuItems never disables it and MAC
                    // lookups skip it. DefaultItem draws it in bold.
                    _trayMenu.MenuItems.Add(new System.Windows.Forms.MenuItem(Properties.Resources.W10_SETTINGS_BTINFOSYNC_GOTOSETTINGS,
                                                                              new EventHandler
                                                                              (
                                                                                  OnBTInfoSync
                                                                              ))
                    { DefaultItem = true });
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(UpdateMenuItems));
            }
        }

        /// <summary>
        /// 블루투스 트레이의 arrow up 클릭 시 context menu (아래로) 펼치기
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _trayIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Shows the context menu on a left click as well as the usual right click.
            LogManager.Instance.Write(this, null, nameof(_trayIcon_MouseDown));

            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // NotifyIcon exposes no public way to open its menu, so its non-public
                // ShowContextMenu method is found and called through reflection.
                MethodInfo mi = typeof(System.Windows.Forms.NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(_trayIcon, null);
            }
        }

        /// <summary>
        /// 블루투스 트레이의 타이틀 클릭 시 설정 - Bluetooth 페이지로 이동
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void _trayIcon_DoubleClick(object sender, EventArgs e)
        {
            // Opens an app page through a custom URI scheme with the WinRT Launcher; the await
            // only waits for the launch request.
            LogManager.Instance.Write(this, null, nameof(_trayIcon_DoubleClick));

            // launch the UWP Start Settings app
            await Launcher.LaunchUriAsync(new Uri("sec-uap-galaxysetting://bt"));
        }

        /// <summary>
        /// 블루투스 연결상태 업데이트
        /// </summary>
        /// <param name="MAC"></param>
        /// <param name="bConnected"></param>
        public void UpdateMenuItems(string MAC, bool bConnected)
        {
            // Changes one device's check mark in place, without rebuilding the menu or refreshing
            // the tray icon.
            LogManager.Instance.Write(this, "MAC = " + MAC + ", bConnected = " + bConnected, nameof(UpdateMenuItems));

            try
            {
                if (_trayMenu != null)
                {
                    var items = _trayMenu.MenuItems.GetEnumerator();
                    while (items.MoveNext())
                    {
                        var menu = items.Current as System.Windows.Forms.MenuItem;
                        // Items without a Tag, the separator and settings entries, are skipped.
                        // The match is an exact, case-sensitive compare, and every item with that
                        // MAC is updated.
                        if (menu.Tag != null && (menu.Tag as string).Equals(MAC))
                        {
                            menu.Checked = bConnected;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(UpdateMenuItems));
            }
        }

        /// <summary>
        /// Turn ON/OFF BT에 의한 Context menu Enable 제어
        /// </summary>
        /// <param name="bEnable"></param>
        public void EnableMenuItems(bool bEnable)
        {
            // Disables the device items when the radio is off and enables them when it is on; the
            // settings item stays usable either way.
            LogManager.Instance.Write(this, "bEnable = " + bEnable, nameof(EnableMenuItems));

            try
            {
                if (_trayMenu != null)
                {
                    var items = _trayMenu.MenuItems.GetEnumerator();
                    while (items.MoveNext())
                    {
                        var menu = items.Current as System.Windows.Forms.MenuItem;
                        if (menu.Tag != null)
                        {
                            menu.Enabled = bEnable;
                        }
                    }
                }
                // The radio state also picks the on or off icon family, so the icon is refreshed
                // even when the menu is empty.
                UpdateTrayIcon();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(EnableMenuItems));
            }
        }

        //블루투스 설정 창 띄우기
        private async void OnBTInfoSync(Object sender, EventArgs e)
        {
            // Runs when the settings menu item is chosen; it opens a different URI from the one
            // used on double-click.
            try
            {
                LogManager.Instance.Write(this, null, nameof(OnBTInfoSync));

                // launch the UWP Start Settings app
                await Launcher.LaunchUriAsync(new Uri("sec-uap-galaxysetting://btsync"));
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(OnBTInfoSync));
            }
        }

        /// <summary>
        /// 트레이 메뉴 연결
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnSelectBT(Object sender, EventArgs e)
        {
            // Toggles one device: a checked item is disconnected and an unchecked one is
            // connected.
            try
            {
                LogManager.Instance.Write(this, null, nameof(OnSelectBT));

                var menu = sender as System.Windows.Forms.MenuItem;
                // Returns early when the sender is not a MenuItem.
                if (menu == null)
                {
                    LogManager.Instance.Write(this, "menu == null", nameof(OnSelectBT));
                    return;
                }

                string MAC = menu.Tag as string;
                // Converts the MAC string in the item's Tag to the numeric address that
                // BTManager's connect and disconnect calls take.
                var ulAddress = BTManager.Instance.GetMACAddress(MAC);

                LogManager.Instance.Write(this, "Name = " + menu.Text + ", MAC = " + MAC + ", ulAddress = " + ulAddress, nameof(OnSelectBT));

                if (menu.Checked == true) //비활성화
                {
                    bool result = await BTManager.Instance.Disconnect(ulAddress);

                    // A successful disconnect clears the check and a failed one leaves it set; the
                    // icon then follows the new check state.
                    menu.Checked = !result;
                    UpdateTrayIcon();

                    //success message
                    ShowBaloon(menu.Text, false, result, MAC);
                }
                else //연결
                {
                    // Animates the tray icon while the connect is awaited; the returned BTBattery
                    // carries both the outcome and the battery data.
                    var result = await ConnectWithAnimation(ulAddress);

                    menu.Checked = result.bResult;

                    // The battery toast needs a DeviceCode to find its picture, so a connection
                    // without one, and any failed connect, falls back to the text message.
                    if (result.bResult == true && !string.IsNullOrWhiteSpace(result.DeviceCode))
                    {
                        //battery status
                        ShowBatteryToast(result);
                    }
                    else
                    {
                        //success message
                        ShowBaloon(menu.Text, true, result.bResult, MAC);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(OnSelectBT));
            }
        }

        /// <summary>
        /// Shows a one-line connect or disconnect result, as a toast when the app runs as UWP and
        /// as a tray balloon otherwise.
        /// </summary>
        public void ShowBaloon(string name, bool bConnect, bool result, string MAC)
        {
            try
            {
                LogManager.Instance.Write(this, "name = " + name + ", bConnect = " + bConnect + ", result = " + result + ", MAC = " + MAC, nameof(ShowBaloon));

                // Both branches below overwrite this starting text: bConnect picks the connect or
                // disconnect pair, and result picks success or failure within it.
                string message = Properties.Resources.W10_SETTING_BTINFOSYNC_CONNECTED;
                if (bConnect) //연결
                {
                    message = result == true ? Properties.Resources.W10_SETTING_BTINFOSYNC_CONNECTED : Properties.Resources.W10_SETTING_BTINFOSYNC_FAILED_TO_CONNECT;
                }
                else //비활성화
                {
                    message = result == true ? Properties.Resources.SS_DISCONNECTED : Properties.Resources.W10_SETTING_BTINFOSYNC_DISCONNECTION_FAILED;
                }

                if (App.IsRunningAsUwp)
                {
                    ToastData toastData = new ToastData
                    {
                        Duration = DurationOption.Short,
                        LaunchType = ActivationTypeOption.Background,
                        TitleText = message,
                    };

                    XmlDocument toastXml = new XmlDocument();
                    toastXml.LoadXml(toastData.GetToastXmlString());

                    try
                    {
                        //기존 Group 노티 제거
                        ToastNotificationManager.History.RemoveGroup(MAC);
                        Thread.Sleep(500);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Instance.Write("RemoveGroup ex = " + ex.Message, nameof(ShowBaloon));
                    }

                    // Grouping by MAC lets the next call for the same device remove this toast.
                    ToastNotification toast = new ToastNotification(toastXml)
                    {
                        Group = MAC
                    };

                    ToastNotificationManager.CreateToastNotifier().Show(toast);
                }
                else
                {
                    _trayIcon.BalloonTipTitle = name; //타이틀
                    _trayIcon.BalloonTipText = message; //메시지
                    _trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.None;
                    // The 1000 is the balloon timeout in milliseconds; the balloon title is the
                    // device name.
                    _trayIcon.ShowBalloonTip(1000);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(ShowBaloon));
            }
        }

        /// <summary>
        /// Shows a toast with a rendered battery picture for a device that just connected. It does
        /// nothing while the monitor is off or when the NativeAPI check returns true.
        /// </summary>
        public void ShowBatteryToast(BTBattery result)
        {
            try
            {
                //화면이 꺼져있으면 스킵
                if (!PowerManager.IsMonitorOn)
                {
                    LogManager.Instance.Write(this, "Monitor is off", nameof(ShowBatteryToast));
                    return;
                }

                //Galaxy Buds UWP가 활성화중이면 스킵
                if (NativeAPI.IsGalaxyBudsUWPActive())
                {
                    LogManager.Instance.Write(this, "IsGalaxyBudsUWPActive = true", nameof(ShowBatteryToast));
                    return;
                }

                // Only the UWP path removes earlier grouped toasts, pausing 300 ms; the desktop
                // path leaves them in place.
                if (App.IsRunningAsUwp)
                {
                    try
                    {
                        //기존 Group 노티 제거
                        ToastNotificationManager.History.RemoveGroup(result.MacAddress);
                        Thread.Sleep(300);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Instance.Write("RemoveGroup ex = " + ex.Message, nameof(ShowBatteryToast));
                    }
                }

                //device name get
                var bleList = BLEWatcher.Instance.GetBLEDeviceList();
                var bleInfo = bleList.Find(x => x.MacAddress == result.MacAddress);
                // The scan-response name is preferred, and the advertised name is used when it is
                // empty; a device missing from the BLE list keeps the result's name. The name is
                // both the toast title and the key for the picture fallback.
                var name = bleInfo == null ? result.DeviceName : string.IsNullOrEmpty(bleInfo.DeviceNameScanResponse) ? bleInfo.DeviceName : bleInfo.DeviceNameScanResponse;

                LogManager.Instance.Write(this, "name = " + name + ", result = " + result.bResult, nameof(ShowBatteryToast));

                // Writes the PNG that BuildToastXml polls for; it must finish first, and any
                // rendering error here is only logged.
                GeneratePNG(result, name);

                // Construct the toast content
                XmlDocument toastXml = new XmlDocument();
                toastXml.LoadXml(BuildToastXml(name));

                // And create the toast notification
                //Group 추가
                var toast = new ToastNotification(toastXml)
                {
                    Group = result.MacAddress
                };

                //Activated
                toast.Activated += Toast_Activated;

                //Dismissed
                toast.Dismissed += Toast_Dismissed;

                //Failed
                toast.Failed += Toast_Failed;

                // Without UWP package identity a notifier must be created with an explicit
                // application ID, so the desktop path passes its own ID string.
                if (App.IsRunningAsUwp)
                {
                    ToastNotificationManager.CreateToastNotifier().Show(toast);
                }
                else
                {
                    ToastNotificationManager.CreateToastNotifier("galaxymanager").Show(toast);
                }

                LogManager.Instance.Write(this, "Done", nameof(ShowBatteryToast));
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("ex = " + ex.Message, nameof(ShowBatteryToast));
            }
        }

        /// <summary>
        /// Logs why the toast closed, for example timeout or user cancel.
        /// </summary>
        private void Toast_Dismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            LogManager.Instance.Write(this, "args.Reason = " + args.Reason, nameof(Toast_Dismissed));
        }

        /// <summary>
        /// Logs the error code when Windows could not show the toast.
        /// </summary>
        private void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            LogManager.Instance.Write(this, "args.ErrorCode = " + args.ErrorCode, nameof(Toast_Failed));
        }

        /// <summary>
        /// Logs the tag and arguments of a clicked toast; nothing else happens on activation.
        /// </summary>
        private void Toast_Activated(ToastNotification sender, object args)
        {
            ToastActivatedEventArgs eventArgs = args as ToastActivatedEventArgs;

            LogManager.Instance.Write(this, "Tag = " + sender.Tag + ", args = " + eventArgs.Arguments, nameof(Toast_Activated));
        }

        /// <summary>
        /// 배터리 잔량 PNG 파일 생성
        /// </summary>
        /// <param name="result"></param>
        private void GeneratePNG(BTBattery result, string name)
        {
            try
            {
                LogManager.Instance.Write(this, null, nameof(GeneratePNG));

                // Assets are loaded from an Image folder beside the executing assembly; the
                // battery icon paths below are joined to this root.
                string appPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "/Image/";

                LogManager.Instance.Write(this, "appPath = " + appPath, nameof(GeneratePNG));

                // The picture is first looked up as DeviceCode plus "_Battery.png"; an empty code
                // gives just "_Battery.png".
                string imagePath = appPath +
                                   (string.IsNullOrEmpty(result.DeviceCode) ? "" : result.DeviceCode) + "_Battery.png";

                //There is no resource for the device.
                if (!File.Exists(imagePath))
                {
                    // A UWP app next tries the same file name in its local data folder.
                    if (App.IsRunningAsUwp)
                    {
                        imagePath = ApplicationData.Current.LocalFolder.Path + "/" +
                                    (string.IsNullOrEmpty(result.DeviceCode) ? "" : result.DeviceCode) + "_Battery.png";
                    }

                    if (!File.Exists(imagePath))
                    {
                        // When neither file exists, the device name picks a bundled picture; the
                        // substrings are checked in this order, the first match wins, and no match
                        // gives the generic image.
                        if (name.Contains("Buds+"))
                        {
                            imagePath = appPath + @"BudsPlus_Battery.png";
                        }
                        else if (name.Contains("Buds Live"))
                        {
                            imagePath = appPath + @"BudsLive_Battery.png";
                        }
                        else if (name.Contains("Buds Pro"))
                        {
                            imagePath = appPath + @"BudsPro_Battery.png";
                        }
                        else if (name.Contains("Buds FE"))
                        {
                            imagePath = appPath + @"BudsFE_IMG_Battery.png";
                        }
                        else if (name.Contains("Buds2"))
                        {
                            imagePath = appPath + @"Buds2_Battery.png";
                        }
                        else
                        {
                            imagePath = appPath + @"Buds_Battery.png";
                        }

                        //In the case of a device not registered with Galaxy In, an attempt is made to acquire the device resource again.
                        if (!string.IsNullOrEmpty(result.DeviceCode) &&
                            result.DeviceCode != "0100")
                        {
                            BLEWatcher.Instance.GetPairedDeviceResource(result.DeviceCode);
                        }
                    }
                }

                LogManager.Instance.Write(this, "imagePath = " + imagePath, nameof(GeneratePNG));

                //image
                var image = new BitmapImage(new Uri(imagePath));

                // Three columns (left, right, case) are drawn when Earbuds is empty and Case is
                // set; every other mix draws two columns.
                int displayCount = string.IsNullOrEmpty(result.Earbuds) && !string.IsNullOrEmpty(result.Case) ? 3 : 2;

                //박스 사이즈
                int width = 332;
                int height = 164;

                ////이미지 사이즈
                int imgWidth = 300;
                int imgHeight = 76;

                ////배터리 이미지 사이즈
                int batWidth = 20;
                int batHeight = 29;

                ////이미지 그릴 위치
                Rect imageRect = new Rect(15, 6, imgWidth, imgHeight);
                Rect leftRect = new Rect(87 - batWidth / 2, 96, batWidth, batHeight);
                Rect rightRect = new Rect(248 - batWidth / 2, 96, batWidth, batHeight);

                Rect leftBatRect = new Rect(48 - batWidth / 2, 96, batWidth, batHeight);
                Rect centerBatRect = new Rect(129 - batWidth / 2, 96, batWidth, batHeight);
                Rect rightBatRect = new Rect(250 - batWidth / 2, 96, batWidth, batHeight);

                DrawingVisual drawingVisual = new DrawingVisual();

                // Text runs right to left when the current culture does.
                FlowDirection flowDirection = CultureInfo.CurrentCulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                CultureInfo culture = CultureInfo.CurrentCulture;

                Typeface typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Thin, FontStretches.Normal);
                // The theme is re-read here because the text color and GetBatteryImage's gray icon
                // both depend on it; black text for Light, white for Dark.
                currentTheme = GetWindowsTheme();
                SolidColorBrush fontBrush = new SolidColorBrush(currentTheme == WindowsTheme.Light ? Color.FromArgb(255, 0, 0, 0) : Color.FromArgb(255, 255, 255, 255));
                // Text is measured at the DPI reported for the new visual, while the bitmap below
                // renders at 96 DPI.
                var pixelsPerDip = VisualTreeHelper.GetDpi(drawingVisual).PixelsPerDip;

                LogManager.Instance.Write(this, "currentTheme = " + currentTheme, nameof(GeneratePNG));
                LogManager.Instance.Write(this, "pixelsPerDip = " + pixelsPerDip, nameof(GeneratePNG));

                //L
                FormattedText formattedTextLeft = new FormattedText(Properties.Resources.W10_SETTING_BTINFOSYNC_LEFT, culture, flowDirection, typeface, 12, fontBrush, pixelsPerDip);
                //R
                FormattedText formattedTextRight = new FormattedText(Properties.Resources.W10_SETTING_BTINFOSYNC_RIGHT, culture, flowDirection, typeface, 12, fontBrush, pixelsPerDip);
                //EB
                FormattedText formattedTextEarbuds = new FormattedText(Properties.Resources.W10_SETTING_BTINFOSYNC_EARBUDS, culture, flowDirection, typeface, 12, fontBrush, pixelsPerDip);
                //CS
                FormattedText formattedTextCase = new FormattedText(Properties.Resources.W10_SETTING_BTINFOSYNC_CASE, culture, flowDirection, typeface, 12, fontBrush, pixelsPerDip);

                // The left column shows Earbuds when present, otherwise Left. The right column
                // shows Case only in two-column mode with Case set, otherwise Right. Example:
                // Earbuds "70", Case "80" gives 70 and 80; Earbuds empty, Case "80" gives Left and
                // Right, and the case goes in the third column.
                string leftLevel = string.IsNullOrEmpty(result.Earbuds) ? result.Left : result.Earbuds;
                string rightLevel = string.IsNullOrEmpty(result.Case) || displayCount == 3 ? result.Right : result.Case;

                //Left Percent
                FormattedText formattedTextLeftPercent = new FormattedText(leftLevel + (int.TryParse(leftLevel, out _) ? "%" : ""), culture, flowDirection, typeface, 14, fontBrush, pixelsPerDip);
                //Right Percent
                FormattedText formattedTextRightPercent = new FormattedText(rightLevel + (int.TryParse(rightLevel, out _) ? "%" : ""), culture, flowDirection, typeface, 14, fontBrush, pixelsPerDip);
                //Case Percent
                FormattedText formattedTextCasePercent = new FormattedText(result.Case + (int.TryParse(result.Case, out _) ? "%" : ""), culture, flowDirection, typeface, 14, fontBrush, pixelsPerDip);

                ////배터리 이미지
                BitmapImage batteryImage_Left = new BitmapImage(new Uri(appPath + GetBatteryImage(leftLevel)));
                BitmapImage batteryImage_Right = new BitmapImage(new Uri(appPath + GetBatteryImage(rightLevel)));
                BitmapImage batteryImage_Case = new BitmapImage(new Uri(appPath + GetBatteryImage(result.Case)));

                LogManager.Instance.Write(this, "DrawingContext Start - displayCount = " + displayCount, nameof(GeneratePNG));

                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawImage(image, imageRect);

                    // In three-column mode, left, right and case use the narrow 48/129/250 layout.
                    if (displayCount == 3)
                    {
                        drawingContext.DrawImage(batteryImage_Left, leftBatRect);
                        drawingContext.DrawImage(batteryImage_Right, centerBatRect);
                        drawingContext.DrawImage(batteryImage_Case, rightBatRect);

                        // The fill overlay is drawn only on the two background icons, which
                        // GetBatteryImage returns only for a parsed level from 10 to 99, so the
                        // int.Parse here gets a number. The fill grows from the bottom: at 50 its
                        // height is 4+21*50/100 = 14, from y=111 to the icon's bottom at 125.
                        if (batteryImage_Left.UriSource.AbsolutePath.Contains("batter_Green_BG.png") ||
                            batteryImage_Left.UriSource.AbsolutePath.Contains("batter_Red_BG.png"))
                        {
                            drawingContext.DrawRectangle(GetBatteryBrush(batteryImage_Left.UriSource.AbsolutePath, leftLevel), null, new Rect(leftBatRect.Left, leftBatRect.Bottom - 4 - (21 * int.Parse(leftLevel) / 100), leftBatRect.Width, 4 + (21 * int.Parse(leftLevel) / 100)));
                        }

                        if (batteryImage_Right.UriSource.AbsolutePath.Contains("batter_Green_BG.png") ||
                            batteryImage_Right.UriSource.AbsolutePath.Contains("batter_Red_BG.png"))
                        {
                            drawingContext.DrawRectangle(GetBatteryBrush(batteryImage_Right.UriSource.AbsolutePath, rightLevel), null, new Rect(centerBatRect.Left, centerBatRect.Bottom - 4 - (21 * int.Parse(rightLevel) / 100), centerBatRect.Width, 4 + (21 * int.Parse(rightLevel) / 100)));
                        }

                        if (batteryImage_Case.UriSource.AbsolutePath.Contains("batter_Green_BG.png") ||
                            batteryImage_Case.UriSource.AbsolutePath.Contains("batter_Red_BG.png"))
                        {
                            drawingContext.DrawRectangle(GetBatteryBrush(batteryImage_Case.UriSource.AbsolutePath, result.Case), null, new Rect(rightBatRect.Left, rightBatRect.Bottom - 4 - (21 * int.Parse(result.Case) / 100), rightBatRect.Width, 4 + (21 * int.Parse(result.Case) / 100)));
                        }

                        // Labels go at y=127 and percentages at y=144, each centered by
                        // subtracting half its measured width.
                        drawingContext.DrawText(formattedTextLeft, new Point(48 - formattedTextLeft.Width / 2, 127));
                        drawingContext.DrawText(formattedTextRight, new Point(129 - formattedTextRight.Width / 2, 127));
                        drawingContext.DrawText(formattedTextCase, new Point(250 - formattedTextCase.Width / 2, 127));

                        drawingContext.DrawText(formattedTextLeftPercent, new Point(48 - formattedTextLeftPercent.Width / 2, 144));
                        drawingContext.DrawText(formattedTextRightPercent, new Point(129 - formattedTextRightPercent.Width / 2, 144));
                        drawingContext.DrawText(formattedTextCasePercent, new Point(250 - formattedTextCasePercent.Width / 2, 144));
                    }
                    else
                    {
                        // Two-column mode uses the wider 87/248 centers.
                        drawingContext.DrawImage(batteryImage_Left, leftRect);
                        drawingContext.DrawImage(batteryImage_Right, rightRect);

                        if (batteryImage_Left.UriSource.AbsolutePath.Contains("batter_Green_BG.png") ||
                            batteryImage_Left.UriSource.AbsolutePath.Contains("batter_Red_BG.png"))
                        {
                            drawingContext.DrawRectangle(GetBatteryBrush(batteryImage_Left.UriSource.AbsolutePath, leftLevel), null, new Rect(leftRect.Left, leftRect.Bottom - 4 - (21 * int.Parse(leftLevel) / 100), leftRect.Width, 4 + (21 * int.Parse(leftLevel) / 100)));
                        }

                        if (batteryImage_Right.UriSource.AbsolutePath.Contains("batter_Green_BG.png") ||
                            batteryImage_Right.UriSource.AbsolutePath.Contains("batter_Red_BG.png"))
                        {
                            drawingContext.DrawRectangle(GetBatteryBrush(batteryImage_Right.UriSource.AbsolutePath, rightLevel), null, new Rect(rightRect.Left, rightRect.Bottom - 4 - (21 * int.Parse(rightLevel) / 100), rightRect.Width, 4 + (21 * int.Parse(rightLevel) / 100)));
                        }

                        //L or R
                        var displayTextLeft = string.IsNullOrEmpty(result.Earbuds) ? formattedTextLeft : formattedTextEarbuds;
                        var displayTextRight = string.IsNullOrEmpty(result.Case) ? formattedTextRight : formattedTextCase;

                        drawingContext.DrawText(displayTextLeft, new Point(87 - displayTextLeft.Width / 2, 127));
                        drawingContext.DrawText(displayTextRight, new Point(248 - displayTextRight.Width / 2, 127));

                        drawingContext.DrawText(formattedTextLeftPercent, new Point(87 - formattedTextLeftPercent.Width / 2, 144));
                        drawingContext.DrawText(formattedTextRightPercent, new Point(248 - formattedTextRightPercent.Width / 2, 144));
                    }
                    drawingContext.Close();
                }

                // Renders at 96 DPI into a premultiplied 32-bit bitmap, so one drawing unit is one
                // pixel and the 332 by 164 canvas matches the layout.
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(drawingVisual);

                var pngImage = new PngBitmapEncoder();
                pngImage.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                // BatteryPNGFileName starts with a slash, so it joins the folder path directly;
                // BuildToastXml builds the same path and must keep matching it.
                string path = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + BatteryPNGFileName;

                // A UWP app writes to its local data folder instead of the install folder.
                if (App.IsRunningAsUwp)
                {
                    path = ApplicationData.Current.LocalFolder.Path + BatteryPNGFileName;
                }

                LogManager.Instance.Write(this, "BudsBattery path = " + path, nameof(GeneratePNG));

                // File.Create overwrites the previous picture, so only the latest device's image
                // is on disk.
                using (FileStream fs = File.Create(path))
                {
                    pngImage.Save(fs);
                    fs.Flush();
                    fs.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(GeneratePNG));
            }
        }

        /// <summary>
        /// 배터리 잔량에 따른 PNG 파일 리턴
        /// </summary>
        /// <param name="percent"></param>
        /// <returns></returns>
        private string GetBatteryImage(string percent)
        {
            string filename = "Battery/batter_Green_100.png";

            if (string.IsNullOrEmpty(percent))
                return filename;

            if (!int.TryParse(percent, out int batteryPercent))
            {
                filename = currentTheme == WindowsTheme.Light ? "Battery/batter_Gray_Light.png" : "Battery/batter_Gray_Dark.png";
            }
            else
            {
                if (batteryPercent == 100)
                {
                    filename = "Battery/batter_Green_100.png";
                }
                else if (batteryPercent >= 30)
                {
                    filename = "Battery/batter_Green_BG.png";
                }
                else if (batteryPercent >= 10)
                {
                    filename = "Battery/batter_Red_BG.png";
                }
                else
                {
                    filename = "Battery/batter_Red_!.png";
                }
            }

            return filename;
        }

        /// <summary>
        /// 배터리 잔량 표기용 브러쉬
        /// </summary>
        /// <param name="image"></param>
        /// <param name="percent"></param>
        /// <returns></returns>
        private ImageBrush GetBatteryBrush(string image, string percent)
        {
            string path = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "/Image/";
            if (image.Contains("batter_Green_BG.png"))
            {
                path += "Battery/batter_Green_100.png";
            }
            else if (image.Contains("batter_Red_BG.png"))
            {
                path += "Battery/batter_Red.png";
            }

            var brush = new ImageBrush(new CroppedBitmap(new BitmapImage(new Uri(path)),
                          new Int32Rect(0, 80 - (67 * int.Parse(percent) / 100), 66, 13 + (67 * int.Parse(percent) / 100))));

            return brush;
        }

        /// <summary>
        /// 배터리 잔량 Toast 생성
        /// </summary>
        /// <param name="title"></param>
        /// <param name="body"></param>
        public string BuildToastXml(string title, string body = "")
        {
            string path = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + BatteryPNGFileName;
            if (App.IsRunningAsUwp)
            {
                path = ApplicationData.Current.LocalFolder.Path + BatteryPNGFileName;
            }

            ToastData toastData = new ToastData
            {
                Duration = DurationOption.Short,
                LaunchType = ActivationTypeOption.Background,
                TitleText = title,
            };

            if (!string.IsNullOrEmpty(body))
            {
                toastData.BodyStrings.Add(body);
            }

            ////이미지에 저장되는 시간때문에 이미지가 생성될때까지 0.1초 간격 10번 체크
            ////미 생성될 경우 배터리 이미지는 누락되고 토스트는 뜬다
            for (int i = 0; i < 10; ++i)
            {
                if (File.Exists(path))
                {
                    break;
                }

                LogManager.Instance.Write(this, "Wait PNG File Writing...", nameof(BuildToastXml));

                Thread.Sleep(100);
            }

            // The image source is set even when the file never appeared; the toast is still built.
            ToastImage image = new ToastImage()
            {
                Placement = ToastImage.PlacementOption.Inline,
                Source = path
            };

            LogManager.Instance.Write(this, "image.Source = " + image.Source, nameof(BuildToastXml));

            toastData.Images.Add(image);

            return toastData.GetToastXmlString();
        }

        #region 애니메이션
        /// <summary>
        /// Swaps between two loading frames on each tick: odd counts show frame 2 and even counts
        /// show frame 1, a change every 500 ms.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            LogManager.Instance.Write(this, null, nameof(Timer_Tick));

            count++;
            // The old icon is disposed after the swap, the same order UpdateTrayIcon uses.
            var previousIcon = _trayIcon.Icon;

            if (count % 2 == 1)
            {
                _trayIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri(currentTheme == WindowsTheme.Light ? "/Assets/bt_sync_loading_2_l.ico" : "/Assets/bt_sync_loading_2_d.ico", UriKind.Relative)).Stream);
            }
            else
            {
                _trayIcon.Icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri(currentTheme == WindowsTheme.Light ? "/Assets/bt_sync_loading_1_l.ico" : "/Assets/bt_sync_loading_1_d.ico", UriKind.Relative)).Stream);
            }
            previousIcon?.Dispose();
        }

        /// <summary>
        /// Tick counter shared by Timer_Tick and ConnectWithAnimation; reset to 0 after a
        /// successful connect.
        /// </summary>
        int count = 0;
        /// <summary>
        /// Connects to one device while animating the tray icon. It returns the connect result, or
        /// a BTBattery built with false when the connect throws.
        /// </summary>
        public async Task<BTBattery> ConnectWithAnimation(ulong ulAddress)
        {
            BTBattery result = new BTBattery(false);

            // A Windows Forms timer raises Tick on the thread that runs the message loop, so the
            // icon swaps stay off thread-pool threads.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            try
            {
                timer.Interval = 500;
                timer.Tick += Timer_Tick;
                timer.Start();

                // The timer keeps ticking only while this await is pending.
                result = await BTManager.Instance.Connect(ulAddress, false);

                timer.Stop();
                timer.Dispose();
                timer = null;
                // Resetting the counter makes the next animation start on frame 2 again.
                count = 0;

                // Restores the static icon for the new connection state, since the last animation
                // frame is still showing.
                UpdateTrayIcon();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(ConnectWithAnimation));
                // On failure the timer is stopped so ticking does not go on; the counter and icon
                // are left as they were.
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }

            return result;
        }
        #endregion 애니메이션
        /// <summary>
        /// Stops the Bluetooth services and tears down the tray icon; any error is logged and the
        /// rest of the teardown is skipped.
        /// </summary>
        public void RemoveTray()
        {
            try
            {
                LogManager.Instance.Write(this, null, nameof(RemoveTray));

                BTInfoManager.Instance.Stop();
                BLEWatcher.Instance.Stop();
                BTDeviceWatcher.Instance.Stop();
                if (_trayIcon != null)
                {
                    _trayMenu.Dispose();
                    // Hiding before disposing takes the icon out of the notification area right
                    // away.
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    // Cleared so a second RemoveTray call skips the disposal.
                    _trayIcon = null;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(this, "ex = " + ex.Message, nameof(RemoveTray));
            }
        }
    }
}
