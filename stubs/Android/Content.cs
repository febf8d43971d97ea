// Stand-in for Android.Content, Android.Content.PM / Res and Android.Util: contexts, intents and
// the system services the head asks for. Starting a service creates the [Service] class and runs
// its OnStartCommand on the UI thread, as Android does.
using System;
using AndroidStandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string NotificationService = "notification";

        public Res.Resources Resources { get; } = new Res.Resources();

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case LocationService:
                    return Phone.Location;
                case NotificationService:
                    return Phone.Notifications;
            }
            // Any name other than location or notification gives null here, unlike Android, which
            // offers many more system services.
            return null;
        }

        public void StartService(Intent intent)
        {
            // Both start methods behave the same here; nothing requires StartForeground to be
            // called later, as Android does after StartForegroundService.
            StartForegroundService(intent);
        }

        public void StartForegroundService(Intent intent)
        {
            Phone.Ui.Post(() =>
            {
                if (!Phone.Services.TryGetValue(intent.Component, out var service))
                {
                    service = (App.Service)Activator.CreateInstance(intent.Component);
                    Phone.Services[intent.Component] = service;
                }
                service.OnStartCommand(intent, 0, ++Phone.ServiceStarts);
            });
        }
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public Intent(Context context, Java.Lang.Class type) : this(context, type.Type)
        {
        }

        public Type Component { get; }

        public ActivityFlags Flags { get; private set; }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();
    }
}

namespace Android.Util
{
    public enum DisplayMetricsDensity
    {
        Xxhigh = 480
    }

    // A 6-inch, 1080 x 2400 phone at 480 dpi.
    public class DisplayMetrics : Java.Lang.Object
    {
        public int HeightPixels => 2400;
        public DisplayMetricsDensity DensityDpi => DisplayMetricsDensity.Xxhigh;
    }
}
