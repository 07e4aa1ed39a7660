// Stand-in for the Windows Runtime's Windows.System and Windows.ApplicationModel.AppService where there is
// no Windows Runtime. The launcher records each URI it is asked to open; no other packaged app is
// installed here, so an app service connection never opens.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation.Collections;

namespace Windows.System
{
    public static class Launcher
    {
        private static readonly List<Uri> launched = new List<Uri>();

        public static IReadOnlyList<Uri> Launched
        {
            get
            {
                lock (launched)
                {
                    return launched.ToArray();
                }
            }
        }

        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            lock (launched)
            {
                launched.Add(uri);
            }
            return Task.FromResult(true);
        }
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success = 0,
        AppNotInstalled = 1
    }

    public enum AppServiceResponseStatus
    {
        Success = 0,
        Failure = 1
    }

    public sealed class AppServiceResponse
    {
        public AppServiceResponseStatus Status { get; internal set; }
    }

    public sealed class AppServiceConnection : IDisposable
    {
        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }

        public Task<AppServiceConnectionStatus> OpenAsync() => Task.FromResult(AppServiceConnectionStatus.AppNotInstalled);

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message) =>
            throw new InvalidOperationException("The app service connection is not open.");

        public void Dispose() { }
    }
}
