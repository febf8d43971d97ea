// The phone itself, which no Android API exposes: the one UI thread the app runs on (with its
// timers and async continuations), and what the app has drawn, shown, advertised and opened, so
// the device's text screen can print it and tests can read it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Gms.Maps;
using Android.Locations;
using AltBeaconOrg.BoundBeacon;

namespace AndroidStandIn
{
    public static class Phone
    {
        public static UiThread Ui { get; private set; }
        public static Android.Content.Context AppContext { get; set; }
        public static Activity Activity { get; set; }
        public static Xamarin.Forms.Application App { get; internal set; }
        public static LocationManager Location { get; private set; }
        public static NotificationManager Notifications { get; private set; }
        public static Dictionary<Type, Service> Services { get; private set; }
        internal static int ServiceStarts;
        public static List<GoogleMap> Maps { get; private set; }
        public static List<BeaconTransmitter> Transmitters { get; private set; }
        public static List<Dialog> Dialogs { get; private set; }
        public static List<string> OpenedUris { get; private set; }
        public static List<Exception> Errors { get; private set; }
        // The renderer the platform made for each element on screen.
        public static Dictionary<Xamarin.Forms.Element, object> Renderers { get; private set; }

        // A fresh phone: no app, no Forms state (subscriptions, services, renderers), a new UI
        // thread and nothing recorded.
        public static void Start()
        {
            Stop();
            Xamarin.Forms.Application.ClearCurrent();
            typeof(Xamarin.Forms.MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var dependencies = typeof(Xamarin.Forms.DependencyService);
            ((System.Collections.IList)dependencies.GetField("DependencyTypes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            ((System.Collections.IDictionary)dependencies.GetField("DependencyImplementations", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            dependencies.GetField("s_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Location = new LocationManager();
            Notifications = new NotificationManager();
            Services = new Dictionary<Type, Service>();
            Maps = new List<GoogleMap>();
            Transmitters = new List<BeaconTransmitter>();
            Dialogs = new List<Dialog>();
            OpenedUris = new List<string>();
            Errors = new List<Exception>();
            Renderers = new Dictionary<Xamarin.Forms.Element, object>();
            App = null;
            Activity = null;
            AppContext = null;
            Ui = new UiThread();
        }

        public static void Stop()
        {
            Ui?.Stop();
        }

        // Called on the UI thread after each piece of work: the platform follows the screen.
        internal static void AfterWork()
        {
            Xamarin.Forms.Platform.Android.Renderers.Sync();
        }

        public static int ResourceId(string kind, string name)
        {
            var field = ResourceClass(kind)?.GetField(name);
            if (field == null)
                throw new ArgumentException($"No resource {kind}.{name}");
            return (int)field.GetValue(null);
        }

        public static string ResourceName(string kind, int id)
        {
            return ResourceClass(kind)?.GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetValue(null) == id)?.Name;
        }

        // The app's generated Resource.<kind> class (Resource.designer.cs).
        static Type ResourceClass(string kind)
        {
            return Activity?.GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == kind && t.DeclaringType?.Name == "Resource");
        }
    }

    // An alert, action sheet, prompt or native dialog on screen, waiting for the person.
    public class Dialog
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public List<string> Buttons { get; set; }
        public bool Cancelable { get; set; } = true;
        public Func<string> GetField { get; set; }
        public Action<string> SetField { get; set; }
        public string SwitchText { get; set; }
        public Func<bool> GetSwitch { get; set; }
        public Action<bool> SetSwitch { get; set; }
        // Called with the pressed button, or null when the dialog is cancelled.
        public Action<string> OnAnswer { get; set; }

        public void Press(string button)
        {
            if (!Buttons.Contains(button))
                throw new ArgumentException($"The {Kind} has no button \"{button}\"");
            Phone.Dialogs.Remove(this);
            OnAnswer(button);
        }

        // Android's back key: a cancelable dialog goes away without an answer.
        public void Cancel()
        {
            if (!Cancelable)
                return;
            Phone.Dialogs.Remove(this);
            OnAnswer(null);
        }
    }

    public sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();
        readonly List<Timer> mTimers = new List<Timer>();
        readonly Thread mThread;
        volatile bool mBusy;
        volatile bool mStopped;
        DateTime mLastWork = DateTime.UtcNow;

        public UiThread()
        {
            mThread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            mThread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == mThread;

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var work in mQueue.GetConsumingEnumerable())
            {
                mBusy = true;
                Run(work);
                Run(Phone.AfterWork);
                mLastWork = DateTime.UtcNow;
                mBusy = false;
            }
        }

        static void Run(Action work)
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                Phone.Errors.Add(e);
                Console.Error.WriteLine("app error: " + e);
            }
        }

        public void Post(Action work)
        {
            try
            {
                mQueue.Add(work);
            }
            catch (InvalidOperationException)
            {
                // The phone is off.
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        // Runs the work on the UI thread and waits for it; its exception comes back to the caller.
        public T Invoke<T>(Func<T> work)
        {
            if (IsCurrent)
                return work();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action work)
        {
            Invoke(() =>
            {
                work();
                return 0;
            });
        }

        // Device.StartTimer: the callback runs on this thread every interval while it returns true.
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (!mStopped && callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    lock (mTimers) mTimers.Remove(timer);
            }), null, Timeout.Infinite, Timeout.Infinite);
            lock (mTimers) mTimers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        // Waits until the thread has had nothing to do for quietMs (at most maxMs in all).
        public void WaitIdle(int quietMs = 150, int maxMs = 3000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (DateTime.UtcNow < until && !mStopped)
            {
                if (mQueue.Count == 0 && !mBusy && (DateTime.UtcNow - mLastWork).TotalMilliseconds >= quietMs)
                    return;
                Thread.Sleep(20);
            }
        }

        public void Stop()
        {
            mStopped = true;
            lock (mTimers)
            {
                mTimers.ForEach(t => t.Dispose());
                mTimers.Clear();
            }
            mQueue.CompleteAdding();
            if (!IsCurrent)
                mThread.Join(5000);
        }
    }
}
