/*
 * Checks that calling Start on the device watcher singleton after its first enumeration has
 * completed leaves the watcher in EnumerationCompleted rather than stopping or restarting it.
 */
using System.Reflection;
using System.Threading;
using GalaxyBookManager;
using Windows.Devices.Enumeration;
using Xunit;

public class BTDeviceWatcherTests
{
    [Fact]
    public void StartingAgainAfterTheFirstEnumerationKeepsTheWatcherRunning()
    {
        // Reads the private field named watcher by reflection, so renaming that field makes this
        // line throw.
        var watcher = (DeviceWatcher)typeof(BTDeviceWatcher).GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(BTDeviceWatcher.Instance);
        BTDeviceWatcher.Instance.Start();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => watcher.Status == DeviceWatcherStatus.EnumerationCompleted, 5000));
            BTDeviceWatcher.Instance.Start();
            Assert.Equal(DeviceWatcherStatus.EnumerationCompleted, watcher.Status);
        }
        finally
        {
            // A new pairing would reach the handler, which reads the WPF App's settings.
            BTDeviceWatcher.Instance.Stop();
        }
    }
}
