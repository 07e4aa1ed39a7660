using System;
using GalaxyBookManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BTManagerTests
{
    [Fact]
    public void GetMACAddressPacksSixOctetsAndFailsOnFewer()
    {
        Assert.Equal(0x010203040506UL, BTManager.Instance.GetMACAddress("01:02:03:04:05:06"));
        Assert.Throws<IndexOutOfRangeException>(() => BTManager.Instance.GetMACAddress("01:02:03:04:05"));
    }
}
