// Stand-in for Android.Locations: one location manager whose fixes come from the person (the
// device's `gps LAT LON` command). Listeners get each fix on the UI thread, as on Android.
using System.Collections.Generic;
using Android.OS;
using AndroidStandIn;

namespace Android.Locations
{
    public enum Accuracy
    {
        Fine = 1,
        Coarse = 2
    }

    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }
    }

    public class Location : Java.Lang.Object
    {
        public Location(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string PassiveProvider = "passive";

        public List<ILocationListener> Listeners { get; } = new List<ILocationListener>();
        public Location LastFix { get; private set; }

        public string GetBestProvider(Criteria criteria, bool enabledOnly)
        {
            // Always answers gps, whatever the criteria and enabledOnly say, where Android picks
            // the provider that best matches the criteria.
            return GpsProvider;
        }

        public bool IsProviderEnabled(string provider)
        {
            return provider == GpsProvider || provider == PassiveProvider;
        }

        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            if (listener == null)
                throw new System.ArgumentException("invalid listener: null");
            // minTimeMs and minDistanceM are ignored, so SetFix passes every fix to every
            // listener. Android holds back updates that come sooner or nearer than those limits.
            if (!Listeners.Contains(listener))
                Listeners.Add(listener);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            if (listener == null)
                throw new System.ArgumentException("invalid listener: null");
            Listeners.Remove(listener);
        }

        public Location GetLastKnownLocation(string provider)
        {
            return LastFix;
        }

        // A fix from the phone's GPS.
        public void SetFix(double latitude, double longitude)
        {
            LastFix = new Location(GpsProvider) { Latitude = latitude, Longitude = longitude };
            foreach (var listener in Listeners.ToArray())
                listener.OnLocationChanged(LastFix);
        }
    }
}
