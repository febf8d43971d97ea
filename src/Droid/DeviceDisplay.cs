using System;
using GPSTracking.Droid;
using Android.Content.Res;

[assembly: Xamarin.Forms.Dependency(typeof(GPSTracking.Droid.DeviceDisplay))]
namespace GPSTracking.Droid
{
    public class DeviceDisplay:IDeviceDisplay
    {
        /// <summary>
        /// The screen height in inches, using integer division, for example 2400 px / 480 dpi = 5.
        /// It returns 0 on any failure.
        /// </summary>
        public int GetDisplayHeightInches()
        {
            var inches = 0;
            try
            {
                inches = Android.App.Application.Context.Resources.DisplayMetrics.HeightPixels/ ((int)Android.App.Application.Context.Resources.DisplayMetrics.DensityDpi);
            }
            catch (Exception)
            {

            }
            return inches;
        }
    }
}
