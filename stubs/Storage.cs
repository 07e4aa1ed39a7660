// Stand-in for the Windows Runtime's Windows.Storage and Windows.Storage.Streams where there is no Windows
// Runtime: byte buffers, their readers and writers, the stream interfaces, and the application's settings
// and local folder (kept in memory and under the user's local application data folder).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        public Buffer(uint capacity)
        {
            Bytes = new byte[capacity];
        }

        public uint Capacity => (uint)Bytes.Length;
        public uint Length { get; set; }
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
        ReadAhead = 2
    }

    public interface IInputStream : IDisposable
    {
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream : IDisposable
    {
        Task<uint> WriteAsync(IBuffer buffer);
    }

    /// <summary>
    /// Writes in big-endian order, the Windows Runtime's default byte order.
    /// </summary>
    public sealed class DataWriter : IDisposable
    {
        private readonly List<byte> bytes = new List<byte>();

        public void WriteBytes(byte[] value) => bytes.AddRange(value);
        public void WriteUInt16(ushort value) => bytes.AddRange(new[] { (byte)(value >> 8), (byte)value });
        public void WriteUInt32(uint value) => bytes.AddRange(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer((uint)bytes.Count) { Length = (uint)bytes.Count };
            bytes.CopyTo(buffer.Bytes);
            bytes.Clear();
            return buffer;
        }

        public void Dispose() { }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(buffer.ToArray());

        public void ReadBytes(byte[] value)
        {
            if (bytes.Length - position < value.Length)
            {
                throw new InvalidOperationException("The buffer holds fewer bytes than asked for.");
            }
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this global::Windows.Storage.Streams.IBuffer source)
        {
            var result = new byte[source.Length];
            // Casts the buffer to this file's Buffer, so any other IBuffer implementation throws
            // InvalidCastException here, whereas the Windows Runtime's ToArray reads any IBuffer.
            Array.Copy(((global::Windows.Storage.Streams.Buffer)source).Bytes, result, result.Length);
            return result;
        }
    }
}

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
        /// <summary>
        /// The Windows Runtime keeps LocalFolder under the package's own folder in local
        /// application data, but here it is a LocalState folder directly under local application
        /// data.
        /// </summary>
        public StorageFolder LocalFolder { get; } = new StorageFolder(global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LocalState"));

        public event TypedEventHandler<ApplicationData, object> DataChanged;

        public void SignalDataChanged() => DataChanged?.Invoke(this, null);
    }

    public sealed class ApplicationDataContainer
    {
        /// <summary>
        /// These values live only in memory for the process, unlike Windows Runtime local settings,
        /// which persist between runs.
        /// </summary>
        public ValueSet Values { get; } = new ValueSet();
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = global::System.IO.Directory.CreateDirectory(path).FullName;
        }

        public string Path { get; }
    }
}
