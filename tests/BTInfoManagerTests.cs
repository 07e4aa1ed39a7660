/*
 * Exercises the device-list manager against the shared BTDeviceList.xml that TestHost writes.
 * Adding a paired device appends it to the saved file, and a half-written file leaves the list
 * already read in place. A change event handled after Stop must throw nothing; that test calls the
 * private change handler directly and catches what it posts through its own synchronization
 * context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GalaxyBookManager;
using Xunit;

public class BTInfoManagerTests
{
    [Fact]
    public void AddPairedDeviceSavesItIntoTheSharedFile()
    {
        TestHost.StartWith(TestHost.Device("40:00:00:00:00:01", "Buds Listed"));

        // The new device is written after the listed one and keeps its Connected status.
        BTInfoManager.Instance.AddPairedDevice(TestHost.Device("40:00:00:00:00:02", "Buds New", status: "Connected"));

        var saved = TestHost.SavedDevices();
        Assert.Equal(new[] { "Buds Listed", "Buds New" }, saved.Select(x => x.DeviceName));
        Assert.Equal("Connected", saved[1].Status);
    }

    [Fact]
    public void AFileThatCannotBeReadKeepsTheListAndLeavesTheFileFree()
    {
        TestHost.StartWith(TestHost.Device("40:00:00:00:00:03", "Buds Kept"));
        // The settings app is halfway through writing it.
        File.WriteAllText(TestHost.DeviceListPath, "<?xml version=\"1.0\"?><BTDeviceListProperties><BTDevice><DeviceName>Bu");
        // Start reads the truncated file again; the device added below must still be saved next to
        // the earlier one, so the list read before survived and TestHost can still open the file.
        BTInfoManager.Instance.Start();

        BTInfoManager.Instance.AddPairedDevice(TestHost.Device("40:00:00:00:00:04", "Buds Added"));

        Assert.Equal(new[] { "Buds Kept", "Buds Added" }, TestHost.SavedDevices().Select(x => x.DeviceName));
    }

    /// <summary>
    /// Runs what an async void handler posts, and keeps what it throws; without it, that would end the process.
    /// </summary>
    class RecordingContext : SynchronizationContext
    {
        public readonly List<Exception> Thrown = new List<Exception>();

        /// <summary>
        /// Runs the callback inline on whatever thread posts it, and records an exception instead
        /// of letting it escape.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            try { d(state); }
            catch (Exception ex) { Thrown.Add(ex); }
        }
    }

    [Fact]
    public void AChangeThatArrivesAfterStopEndsQuietly()
    {
        TestHost.StartWith(TestHost.Device("40:00:00:00:00:05", "Buds Stopped"));
        BTInfoManager.Instance.Stop();

        var context = new RecordingContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            // Invokes the private FileWatcher_Changed handler by name with a null sender, as a
            // late event from the file watcher would.
            typeof(BTInfoManager).GetMethod("FileWatcher_Changed", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(BTInfoManager.Instance, new object[] { null, new FileSystemEventArgs(WatcherChangeTypes.Changed, TestHost.LocalState, "BTDeviceList.xml") });
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        Assert.Empty(context.Thrown);
    }
}
