// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth.Advertisement where there is no Windows
// Runtime. A run or a test hands an advertisement to the simulated radio with
// BluetoothLEAdvertisementWatcher.Deliver; each started watcher whose filter it passes raises Received.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Aborted = 4
    }

    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected = 0,
        ConnectableDirected = 1,
        ScannableUndirected = 2,
        NonConnectableUndirected = 3,
        ScanResponse = 4
    }

    public static class BluetoothLEAdvertisementDataTypes
    {
        public static byte ManufacturerSpecificData => 0xFF;
    }

    public sealed class BluetoothLEManufacturerData
    {
        public BluetoothLEManufacturerData()
        {
        }

        public BluetoothLEManufacturerData(ushort companyId, IBuffer data)
        {
            CompanyId = companyId;
            Data = data;
        }

        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; } = new Buffer(0);

        /// <summary>
        /// The section as it is sent: the company ID in little-endian order, then the payload.
        /// </summary>
        internal byte[] Section => new[] { (byte)CompanyId, (byte)(CompanyId >> 8) }.Concat(Data.ToArray()).ToArray();
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = "";
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementBytePattern
    {
        public byte DataType { get; set; }
        public short Offset { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
        public IList<BluetoothLEAdvertisementBytePattern> BytePatterns { get; } = new List<BluetoothLEAdvertisementBytePattern>();

        /// <summary>
        /// Every company named in the filter must be in the advertisement, and every byte pattern must stand
        /// at its offset of a manufacturer-specific section (the only section kind simulated here).
        /// </summary>
        internal bool Passes(BluetoothLEAdvertisement advertisement)
        {
            // A byte pattern's DataType is never read, so each pattern is tried only against
            // manufacturer-specific sections; the Windows Runtime matches a pattern only against
            // sections of the data type it names.
            return Advertisement.ManufacturerData.All(wanted => advertisement.ManufacturerData.Any(x => x.CompanyId == wanted.CompanyId))
                && BytePatterns.All(pattern => advertisement.ManufacturerData.Any(x => Holds(x.Section, pattern.Offset, pattern.Data.ToArray())));
        }

        private static bool Holds(byte[] section, int offset, byte[] pattern)
        {
            return section.Length >= offset + pattern.Length && section.Skip(offset).Take(pattern.Length).SequenceEqual(pattern);
        }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress, BluetoothLEAdvertisementType advertisementType, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = bluetoothAddress;
            AdvertisementType = advertisementType;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisementType AdvertisementType { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private static readonly List<BluetoothLEAdvertisementWatcher> started = new List<BluetoothLEAdvertisementWatcher>();

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new BluetoothLEAdvertisementFilter();
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        /// <summary>
        /// This stub raises Received on the thread that calls Deliver, whatever the ScanningMode.
        /// The Windows Runtime raises it on a worker thread.
        /// </summary>
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            lock (started)
            {
                started.Add(this);
            }
        }

        public void Stop()
        {
            lock (started)
            {
                started.Remove(this);
            }
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        }

        public static void Deliver(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            BluetoothLEAdvertisementWatcher[] watchers;
            lock (started)
            {
                watchers = started.Where(x => x.AdvertisementFilter.Passes(args.Advertisement)).ToArray();
            }
            foreach (var watcher in watchers)
            {
                watcher.Received?.Invoke(watcher, args);
            }
        }
    }
}
