/*
 * Starts the Android app by setting up Forms and Maps, asking for location permission, configuring
 * the shared web and resource settings and loading the Forms App. It also acts as the location
 * listener that DeviceLocation registers, and copies each reported fix into
 * App.Instance.CurrentLocation. It records in ApiAccess.LocationAllowed whether permission was
 * granted.
 */
using Android;
using Android.App;
using Android.OS;
using Android.Provider;
using Android.Widget;
using Android.Net;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System.Net.Http;
using Android.Content;
using Android.Content.PM;
using Android.Locations;

namespace GPSTracking.Droid
{
    [Activity(Label = "GPSTracking", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity, ILocationListener
    {        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);
            // Stored before LoadApplication, so shared code that looks up the activity, such as
            // DeviceLocation, finds it.
            Common.Droid.CMApp.MainActivity = this;
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Xamarin.FormsMaps.Init(this, savedInstanceState);

            string[] permissions = new string[]
            {
                Manifest.Permission.AccessCoarseLocation,
                Manifest.Permission.AccessFineLocation
            };

            RequestPermissions(permissions, 42);
            WebHelpers.DefaultUrl = "https://api.fleetpoint.example/";
            // The prefix for embedded resource names. The list adapter appends noimg.png to it to
            // load its default image.
            ApiAccess.ResourceSource = "GPSTracking.";
            LoadApplication(new App());  

        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // The flag is true when at least one of the coarse or fine requests was granted. For
            // example, coarse granted and fine denied still gives true.
            if (requestCode == 42)
                ApiAccess.LocationAllowed = System.Array.IndexOf(grantResults, Permission.Granted) >= 0;
        }

        public void OnLocationChanged(Android.Locations.Location location)
        {
            App.Instance.CurrentLocation = new Coordinates { Latitude = location.Latitude, Longitude = location.Longitude };
        }

        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }

        public override void OnBackPressed()
        {
            //Do nothing
        }      

    }
}
