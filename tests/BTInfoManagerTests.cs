using System.Linq;
using GalaxyBookManager;
using Xunit;

public class BTInfoManagerTests
{
    [Fact]
    public void AddPairedDeviceSavesItIntoTheSharedFile()
    {
        TestHost.StartWith(TestHost.Device("40:00:00:00:00:01", "Buds Listed"));

        BTInfoManager.Instance.AddPairedDevice(TestHost.Device("40:00:00:00:00:02", "Buds New", status: "Connected"));

        var saved = TestHost.SavedDevices();
        Assert.Equal(new[] { "Buds Listed", "Buds New" }, saved.Select(x => x.DeviceName));
        Assert.Equal("Connected", saved[1].Status);
    }
}
