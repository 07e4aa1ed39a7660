// Stand-in for the Windows Runtime's Windows.Networking, .Sockets and .Connectivity where there is no
// Windows Runtime. A StreamSocket connects to a simulated RFCOMM service (see BluetoothDevice.AddService),
// hands it what it writes and reads back its answer; connecting also connects the service's device. A service
// takes one socket at a time, until that socket is disposed.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
        }

        public string RawName { get; }

        public override string ToString() => RawName;
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocketInformation
    {
        public string RemotePort { get; internal set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        private readonly Stream stream = new Stream();

        public StreamSocketInformation Information { get; } = new StreamSocketInformation();
        public IInputStream InputStream => stream;
        public IOutputStream OutputStream => stream;

        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            var service = BluetoothDevice.FindService(remoteHostName, remoteServiceName)
                ?? throw new InvalidOperationException("No service " + remoteServiceName + " answers at " + remoteHostName);
            lock (service)
            {
                if (service.Socket != null)
                {
                    throw new InvalidOperationException("Service " + remoteServiceName + " at " + remoteHostName + " is held by another socket");
                }
                service.Socket = this;
            }
            stream.Service = service;
            Information.RemotePort = remoteServiceName;
            stream.Service.Device.SetConnectionStatus(BluetoothConnectionStatus.Connected);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            var service = stream.Service;
            if (service != null)
            {
                lock (service)
                {
                    if (service.Socket == this)
                    {
                        service.Socket = null;
                    }
                }
            }
        }

        private sealed class Stream : IInputStream, IOutputStream
        {
            private readonly List<byte> pending = new List<byte>();

            public RfcommDeviceService Service;

            public Task<uint> WriteAsync(IBuffer buffer)
            {
                var bytes = buffer.ToArray();
                lock (pending)
                {
                    Service.Received.Add(bytes);
                    pending.AddRange(Service.Answer ?? new byte[0]);
                }
                return Task.FromResult((uint)bytes.Length);
            }

            /// <summary>
            /// ReadAsync returns at once with whatever is pending, possibly nothing, whatever the
            /// options. With InputStreamOptions.None the Windows Runtime waits for count bytes, and
            /// a zero-length read there means the stream has ended.
            /// </summary>
            public Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
            {
                lock (pending)
                {
                    var length = (int)Math.Min(Math.Min(count, buffer.Capacity), (uint)pending.Count);
                    pending.CopyTo(0, ((Storage.Streams.Buffer)buffer).Bytes, 0, length);
                    pending.RemoveRange(0, length);
                    buffer.Length = (uint)length;
                }
                return Task.FromResult(buffer);
            }

            public void Dispose() { }
        }
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
        LocalAccess = 1,
        ConstrainedInternetAccess = 2,
        InternetAccess = 3
    }

    /// <summary>
    /// GetNetworkConnectivityLevel gives LocalAccess whatever the network, so a caller that waits
    /// for InternetAccess never sees it here. Windows reports InternetAccess for a profile that
    /// reaches the internet.
    /// </summary>
    public sealed class ConnectionProfile
    {
        /// <summary>
        /// An interface that is up is known to reach the local network only; no internet host is asked.
        /// </summary>
        public NetworkConnectivityLevel GetNetworkConnectivityLevel() => NetworkConnectivityLevel.LocalAccess;
    }

    public static class NetworkInformation
    {
        public static ConnectionProfile GetInternetConnectionProfile() =>
            global::System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? new ConnectionProfile() : null;
    }
}
