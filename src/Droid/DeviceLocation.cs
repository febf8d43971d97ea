/*
 * Returns the device's last location known to Android's passive provider, and starts passive
 * updates that go to the main activity as the listener. MyLocation registers those updates and
 * reads a cached fix. StopMyLocation unregisters the same listener through the LocationManager
 * kept from the last MyLocation call.
 */
using System;
using System.Threading.Tasks;
using GPSTracking;
using Android.Content;
using Android.Locations;
using Android.App;

[assembly: Xamarin.Forms.Dependency(typeof(GPSTracking.Droid.DeviceLocation))]
namespace GPSTracking.Droid
{
    [BroadcastReceiver(Enabled = true)]
    public class DeviceLocation : ILocation
    {
        LocationManager mLocationManager;

        public Android.Locations.Location lLocation;

        public async Task<Coordinates> MyLocation()
        {
            ILocationListener listener = null;
            try
            {
                listener = Common.Droid.CMApp.MainActivity as ILocationListener;
                mLocationManager = Android.App.Application.Context.GetSystemService(Context.LocationService) as LocationManager;
                var acceptableLocationProviders = new Criteria { Accuracy = Accuracy.Fine };
                var bestprovider = mLocationManager.GetBestProvider(acceptableLocationProviders, true);
                if (mLocationManager.IsProviderEnabled(LocationManager.PassiveProvider))
                {
                    // Updates come at most every 10,000 ms or every 0.5 m of movement. They go to
                    // the listener, which stores them in App.Instance.CurrentLocation.
                    mLocationManager.RequestLocationUpdates(LocationManager.PassiveProvider, 10000, (float).5, listener);
                    lLocation = mLocationManager.GetLastKnownLocation(LocationManager.PassiveProvider);
                    if (lLocation != null)
                    {
                        return new Coordinates() { Latitude = lLocation.Latitude, Longitude = lLocation.Longitude };
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any failure, a disabled passive provider or a missing cached fix each give a default
            // Coordinates with no position set.
            return new Coordinates();
        }

        public bool StopMyLocation()
        {
            ILocationListener listener = null;
            try
            {
                listener = Common.Droid.CMApp.MainActivity as ILocationListener;
                if (mLocationManager != null)
                {
                    mLocationManager.RemoveUpdates(listener);
                }
            }
            catch (Exception)
            {
            }
            return true;

        }
    }
}
