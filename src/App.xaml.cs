/*
 * Runs the app as a single instance and keeps a BLE watcher in step with an EasyConnection option
 * and the monitor's power state. A named mutex decides in OnStartup whether this process
 * continues. A running instance reads the option from packaged local settings, or forces it on
 * when unpackaged, then creates the tray and subscribes to monitor power changes. Settings
 * changes, which are only subscribed when packaged, start or stop the watcher and show or hide the
 * tray icon. OnExit releases the mutex and removes the tray only in the instance that created the
 * mutex.
 */
using Microsoft.WindowsAPICodePack.ApplicationServices;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Windows;
using Windows.Storage;

namespace GalaxyBookManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Overwritten by the Mutex constructor; OnExit reads it so that a second instance shutting
        /// down does not release a mutex it never owned or remove the tray.
        /// </summary>
        private bool createdNew = true;
        private static Mutex _mutex = null;
        public static bool EasyConnection = false;
        public static bool BTDeviceWatcher = true;
        public static bool IsRunningAsUwp = false;

        private readonly object monitorLock = new object();

        protected override void OnStartup(StartupEventArgs e)
        {
            // Requests initial ownership of a system-wide named mutex; if another process already
            // holds that name, createdNew comes back false.
            _mutex = new Mutex(true, "GalaxyBookManager.exe", out createdNew);
            if (!createdNew)
            {
                //app is already running! Exiting the application
                this.Shutdown();
                // Returning here skips the tray, the event hooks and base.OnStartup for the
                // duplicate instance.
                return;
            }

            IsRunningAsUwp = NativeAPI.IsRunningAsUwp();

            //Logging
            LogManager.Instance.Write(this, "================= GalaxyBookManager - OnStart =============== " + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion, "OnStartup");

            if (IsRunningAsUwp)
            {
                //Registry Monitor 
                ApplicationData.Current.DataChanged += ApplicationData_DataChanged;

                //Get EasyConnection Option
                if (ApplicationData.Current.LocalSettings.Values.ContainsKey("EasyConnection"))
                {
                    // The stored value is an object, so this cast throws if the key holds anything
                    // other than a bool.
                    EasyConnection = (bool)ApplicationData.Current.LocalSettings.Values["EasyConnection"];
                }
            }
            else
            {
                // No settings store is read in this case, so the option is always on.
                EasyConnection = true;
            }

            //Tray
            TrayManager.Instance.CreateTray();

            //Power ON/OFF (Monitor)
            PowerManager.IsMonitorOnChanged += new EventHandler(PowerManager_IsMonitorOnChanged);

            base.OnStartup(e);
        }

        /// <summary>
        /// If the key is absent, the previous EasyConnection value is kept, and the tray icon and
        /// watcher are still set to match it.
        /// </summary>
        private void ApplicationData_DataChanged(ApplicationData sender, object args)
        {
            LogManager.Instance.Write(this, null, "ApplicationData_DataChanged");

            //Get EasyConnection Option
            if (ApplicationData.Current.LocalSettings.Values.ContainsKey("EasyConnection"))
            {
                EasyConnection = (bool)ApplicationData.Current.LocalSettings.Values["EasyConnection"];
            }

            if (EasyConnection)
            {
                TrayManager.Instance.ShowTrayIcon();
                BLEWatcher.Instance.Start();
            }
            else
            {
                TrayManager.Instance.HideTrayIcon();
                BLEWatcher.Instance.Stop();
            }
        }

        private void PowerManager_IsMonitorOnChanged(object sender, EventArgs e)
        {
            // Serializes overlapping power notifications so that a Start and a Stop, with the
            // sleeps between them, cannot interleave.
            lock (monitorLock)
            {
                try
                {
                    LogManager.Instance.Write(this, "Monitor is " + PowerManager.IsMonitorOn.ToString(), "PowerManager_IsMonitorOnChanged");

                    // When EasyConnection is off, monitor changes leave the watcher untouched.
                    if (App.EasyConnection)
                    {
                        if (PowerManager.IsMonitorOn)
                        {
                            // Re-checks after 300 ms so that a monitor-on report that is quickly
                            // reversed does not start the watcher.
                            Thread.Sleep(300); //fix monitor async

                            if (PowerManager.IsMonitorOn)
                            {
                                BLEWatcher.Instance.Start();
                            }
                        }
                        else
                        {
                            BLEWatcher.Instance.Stop();
                        }
                    }
                }
                catch (Exception ex)
                {
                    //sometime access denied for monitor
                    LogManager.Instance.Write(this, "ex = " + ex.Message, "PowerManager_IsMonitorOnChanged");

                    // Retries the same decision with a longer 1000 ms settle delay; a second
                    // failure is only logged and not thrown.
                    try
                    {
                        if (App.EasyConnection)
                        {
                            if (PowerManager.IsMonitorOn)
                            {
                                Thread.Sleep(1000); //fix monitor async

                                if (PowerManager.IsMonitorOn)
                                {
                                    BLEWatcher.Instance.Start();
                                }
                            }
                            else
                            {
                                BLEWatcher.Instance.Stop();
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        LogManager.Instance.Write(this, "ex2 = " + ex2.Message, "PowerManager_IsMonitorOnChanged");
                    }
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (createdNew)
            {
                // Only the instance that acquired the mutex releases it and tears down the tray.
                _mutex.ReleaseMutex();

                //Tray
                TrayManager.Instance.RemoveTray();

                LogManager.Instance.Write(this, "================= GalaxyBookManager - OnExit ===============", "OnExit");
            }

            base.OnExit(e);
        }
    }
}
