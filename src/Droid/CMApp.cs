using Android.App;

namespace Common.Droid
{
    /// <summary>
    /// The head's globals: the running activity (set in MainActivity.OnCreate) and the app icon,
    /// used as the notification icon.
    /// </summary>
    public static class CMApp
    {
        public static Activity MainActivity;
        public static int AppIcon = Resource.Mipmap.icon;
    }

    /// <summary>
    /// The generated resource ids of GPSTracking.Droid under the name the adapter uses.
    /// </summary>
    public class Resource : GPSTracking.Droid.Resource
    {
    }
}
