using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using DeviceStandIn;
using TrackingServer;
using Xunit;

// One phone and one set of Forms globals: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GPSTracking.Tests
{
    /// <summary>
    /// One run of the app from its launcher on the device stand-in, against a fresh tracking
    /// server stand-in on a free loopback port.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public RunningServer Server { get; }
        public Driver Device { get; private set; }
        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "gpstracking-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>The address of each request the app has sent, from HttpClient's diagnostic events.</summary>
        public static readonly ConcurrentQueue<Uri> Sent = new ConcurrentQueue<Uri>();

        static Phone()
        {
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        if (e.Key.EndsWith(".Start") && e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) is HttpRequestMessage request)
                            Sent.Enqueue(request.RequestUri);
                    }));
            }));
        }

        public Phone()
        {
            Server = TrackingServer.Server.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult();
            Launch();
        }

        /// <summary>Closes the app and starts it again on the same phone.</summary>
        public void Restart()
        {
            Device.Dispose();
            Launch();
        }

        void Launch()
        {
            Device = Driver.Launch(DataDir);
            // The serial number shows once the sign-in page has read its cache.
            Device.WaitForText("Device Serial No: ");
        }

        /// <summary>Points the app at the server through its own hidden page.</summary>
        public Phone PointAtServer(string url = null)
        {
            Device.Tap("imgLogo", 8);
            Device.WaitForText("[ServerUrlPage]");
            Device.Type("txtCustom", url ?? Server.BaseUrl);
            Device.Tap("OK");
            Device.WaitForText("[AltLoginPage]");
            // The page stores the address after the pop, once it has read the cache.
            Device.WaitFor(() => App.Api.ApiUrl == (url ?? Server.BaseUrl), 2);
            return this;
        }

        public Phone SignIn(string user = "demo", string password = "demo123")
        {
            PointAtServer();
            Device.Type("txtUsername", user);
            Device.Type("txtPassword", password);
            Device.Tap("loginbtn");
            // The settings icon is drawn once the map page has read its cache.
            if (!Device.WaitForText("textName", 15) || !Device.WaitForText("imgSettings Image \"account\""))
                throw new Exception("No device list after sign-in:\n" + Device.Screen());
            return this;
        }

        public void Dispose()
        {
            Device.Dispose();
            Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }

        private sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> mNext;
            public Observer(Action<T> next) { mNext = next; }
            public void OnNext(T value) => mNext(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
