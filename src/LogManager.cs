using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GalaxyBookManager
{
    /// <summary>
    /// Appends one line a call to the log file in the user's local application data folder: the time,
    /// the thread, the sender's class where there is one, the method and the message. Calls may come
    /// from several threads at once, and a failed write is dropped rather than thrown to the caller.
    /// </summary>
    class LogManager
    {
        private static readonly LogManager _instance = new LogManager();
        public static LogManager Instance => _instance;

        private readonly object writeLock = new object();

        public string LogFilePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalaxyBookManager", "GalaxyBookManager.log");

        public void Write(object sender, string message = null, [CallerMemberName] string method = "")
        {
            Append(sender.GetType().Name + "." + method, message);
        }

        public void Write(string message, [CallerMemberName] string method = "")
        {
            Append(method, message);
        }

        private void Append(string source, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Thread.CurrentThread.ManagedThreadId + "] " + source + " - " + message + Environment.NewLine;
                lock (writeLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch (Exception)
            {
                // Logging must never break the caller.
            }
        }
    }
}
