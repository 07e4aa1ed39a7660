// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth, .Rfcomm and Windows.Devices.Enumeration
// where there is no Windows Runtime. The radio is simulated: a run or a test puts devices into it with
// BluetoothDevice.Add, gives them RFCOMM services with AddService (and the bytes each service answers on
// its socket), and changes their connection state with SetConnectionStatus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1
    }

    public sealed class BluetoothDevice : IDisposable
    {
        private static readonly List<BluetoothDevice> radio = new List<BluetoothDevice>();
        private readonly List<RfcommDeviceService> services = new List<RfcommDeviceService>();

        /// <summary>
        /// A simulated device; it is in the radio's reach once it is added.
        /// </summary>
        public BluetoothDevice(ulong address, string name, bool paired = true)
        {
            BluetoothAddress = address;
            Name = name;
            HostName = new HostName("(" + string.Join(":", Enumerable.Range(0, 6).Select(i => address.ToString("X12").Substring(i * 2, 2))) + ")");
            DeviceInformation = new DeviceInformation(this, paired);
        }

        public ulong BluetoothAddress { get; }
        public string Name { get; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public DeviceInformation DeviceInformation { get; }
        internal HostName HostName { get; }

        public event TypedEventHandler<BluetoothDevice, object> ConnectionStatusChanged;

        public static void Add(BluetoothDevice device)
        {
            lock (radio)
            {
                radio.RemoveAll(x => x.BluetoothAddress == device.BluetoothAddress);
                radio.Add(device);
            }
            if (device.DeviceInformation.Pairing.IsPaired)
            {
                DeviceWatcher.RaiseAdded(device.DeviceInformation);
            }
        }

        public void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (ConnectionStatus != status)
            {
                ConnectionStatus = status;
                // Raised on a worker thread, as the Windows Runtime raises device events.
                Task.Run(() => ConnectionStatusChanged?.Invoke(this, null));
            }
        }

        public RfcommDeviceService AddService(Guid uuid, byte[] answer = null)
        {
            var service = new RfcommDeviceService(this, RfcommServiceId.FromUuid(uuid)) { Answer = answer };
            lock (services)
            {
                services.Add(service);
            }
            return service;
        }

        internal static RfcommDeviceService FindService(HostName host, string serviceName)
        {
            lock (radio)
            {
                return radio.Where(x => x.HostName.RawName == host.RawName).SelectMany(x => x.services)
                    .FirstOrDefault(x => x.ConnectionServiceName == serviceName);
            }
        }

        public static string GetDeviceSelector() => "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";

        public static Task<BluetoothDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            lock (radio)
            {
                return Task.FromResult(radio.Find(x => x.BluetoothAddress == bluetoothAddress));
            }
        }

        public Task<RfcommDeviceServicesResult> GetRfcommServicesAsync()
        {
            lock (services)
            {
                return Task.FromResult(new RfcommDeviceServicesResult(services.ToList()));
            }
        }

        /// <summary>
        /// The cache mode is ignored, and Uncached asks nothing of the device. In the Windows
        /// Runtime, Uncached queries the remote device for its services.
        /// </summary>
        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode)
        {
            lock (services)
            {
                return Task.FromResult(new RfcommDeviceServicesResult(services.Where(x => x.ServiceId.Uuid == serviceId.Uuid).ToList()));
            }
        }

        /// <summary>
        /// Disposing does nothing in this stub: the device stays in the simulated radio and keeps
        /// its connection state. In the Windows Runtime, disposing every object held for a device
        /// lets its connection drop.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public static RfcommServiceId FromUuid(Guid uuid) => new RfcommServiceId(uuid);

        public string AsString() => Uuid.ToString("B").ToUpperInvariant();
    }

    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public sealed class RfcommDeviceService : IDisposable
    {
        internal RfcommDeviceService(BluetoothDevice device, RfcommServiceId serviceId)
        {
            Device = device;
            ServiceId = serviceId;
        }

        public BluetoothDevice Device { get; }
        public RfcommServiceId ServiceId { get; }
        public HostName ConnectionHostName => Device.HostName;
        public string ConnectionServiceName => ServiceId.AsString();

        /// <summary>
        /// The simulated service: what it answers to each write on its socket, and what it was sent.
        /// </summary>
        public byte[] Answer { get; set; }
        public List<byte[]> Received { get; } = new List<byte[]>();

        internal Networking.Sockets.StreamSocket Socket;

        public void Dispose() { }
    }
}

namespace Windows.Devices.Enumeration
{
    [Flags]
    public enum DevicePairingKinds
    {
        None = 0,
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8
    }

    public enum DevicePairingResultStatus
    {
        Paired = 0,
        AlreadyPaired = 2,
        AuthenticationTimeout = 7,
        Failed = 19
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired = 0,
        AlreadyUnpaired = 1,
        Failed = 4
    }

    public enum DeviceWatcherStatus
    {
        Created = 0,
        Started = 1,
        EnumerationCompleted = 2,
        Stopping = 3,
        Stopped = 4,
        Aborted = 5
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(Bluetooth.BluetoothDevice device, bool paired)
        {
            Name = device.Name;
            Id = "Bluetooth#Bluetooth00:00:00:00:00:00-" + device.HostName.RawName.Trim('(', ')').ToLowerInvariant();
            Pairing = new DeviceInformationPairing(device, paired);
        }

        public string Id { get; }
        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }

        /// <summary>
        /// The AQS filter is ignored, so every watcher hears of every paired device. The Windows
        /// Runtime reports only the devices that the filter selects.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter) => new DeviceWatcher();
    }

    public sealed class DeviceInformationUpdate
    {
    }

    public sealed class DeviceInformationPairing
    {
        private readonly Bluetooth.BluetoothDevice device;

        internal DeviceInformationPairing(Bluetooth.BluetoothDevice device, bool paired)
        {
            this.device = device;
            IsPaired = paired;
            Custom = new DeviceInformationCustomPairing(this);
        }

        public bool IsPaired { get; internal set; }
        public DeviceInformationCustomPairing Custom { get; }

        /// <summary>
        /// The kind of pairing ceremony the simulated device asks for.
        /// </summary>
        public DevicePairingKinds RequestedKind { get; set; } = DevicePairingKinds.ConfirmOnly;

        internal void Paired()
        {
            IsPaired = true;
            DeviceWatcher.RaiseAdded(device.DeviceInformation);
        }

        public Task<DeviceUnpairingResult> UnpairAsync()
        {
            var status = IsPaired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
            IsPaired = false;
            device.SetConnectionStatus(Bluetooth.BluetoothConnectionStatus.Disconnected);
            return Task.FromResult(new DeviceUnpairingResult(status));
        }
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly DeviceInformationPairing pairing;

        internal DeviceInformationCustomPairing(DeviceInformationPairing pairing)
        {
            this.pairing = pairing;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>
        /// A request that no handler accepts is left unanswered until it times out.
        /// </summary>
        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            if (pairing.IsPaired)
            {
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired));
            }
            // A request that no handler accepts gives AuthenticationTimeout at once, with no wait.
            // A requested kind that is missing from pairingKindsSupported raises no
            // PairingRequested at all.
            var request = new DevicePairingRequestedEventArgs(pairing.RequestedKind);
            if ((pairingKindsSupported & pairing.RequestedKind) != 0)
            {
                PairingRequested?.Invoke(this, request);
            }
            if (!request.Accepted)
            {
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.AuthenticationTimeout));
            }
            pairing.Paired();
            return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.Paired));
        }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds kind)
        {
            PairingKind = kind;
        }

        public DevicePairingKinds PairingKind { get; }
        internal bool Accepted { get; private set; }

        public void Accept() => Accepted = true;
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status)
        {
            Status = status;
        }

        public DeviceUnpairingResultStatus Status { get; }
    }

    /// <summary>
    /// Raises Added, while started, for each device that is paired or that comes into reach paired. Once
    /// started, its first enumeration completes on a worker thread; it can be started again only after Stop.
    /// </summary>
    public sealed class DeviceWatcher
    {
        private static readonly List<DeviceWatcher> started = new List<DeviceWatcher>();

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        /// <summary>
        /// Updated and Removed are never raised in this stub, so a device that is unpaired or
        /// leaves reach stays known to a handler. The Windows Runtime raises Removed for such a
        /// device.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            if (Status != DeviceWatcherStatus.Created && Status != DeviceWatcherStatus.Stopped && Status != DeviceWatcherStatus.Aborted)
            {
                throw new InvalidOperationException("A watcher that is " + Status + " cannot be started");
            }
            Status = DeviceWatcherStatus.Started;
            lock (started)
            {
                started.Add(this);
            }
            // No Added is raised here for devices that were already in reach before Start. The
            // Windows Runtime raises Added for each matching device before EnumerationCompleted.
            Task.Run(() =>
            {
                if (Status == DeviceWatcherStatus.Started)
                {
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                    EnumerationCompleted?.Invoke(this, null);
                }
            });
        }

        public void Stop()
        {
            lock (started)
            {
                started.Remove(this);
            }
            Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null);
        }

        internal static void RaiseAdded(DeviceInformation device)
        {
            DeviceWatcher[] watchers;
            lock (started)
            {
                watchers = started.ToArray();
            }
            foreach (var watcher in watchers)
            {
                watcher.Added?.Invoke(watcher, device);
            }
        }
    }
}
