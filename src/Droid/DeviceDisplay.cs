using System;
using GPSTracking.Droid;
using Android.Content.Res;

[assembly: Xamarin.Forms.Dependency(typeof(GPSTracking.Droid.DeviceDisplay))]
namespace GPSTracking.Droid
{
    public class DeviceDisplay:IDeviceDisplay
    {
        /// <summary>
        /// Despite the name, this returns screen height in inches, using integer division, for
        /// example 2400 px / 480 dpi = 5. It returns 0 on any failure.
        /// </summary>
        public int GetDisplayDpi()
        {
            var dpi = 0;
            try
            {
                dpi = Android.App.Application.Context.Resources.DisplayMetrics.HeightPixels/ ((int)Android.App.Application.Context.Resources.DisplayMetrics.DensityDpi);
            }
            catch (Exception)
            {

            }
            return dpi;
        }
    }
}
