/*
 * Loads a Xamarin.Forms ImageSource into an Android Bitmap by choosing the platform handler that
 * matches its kind.
 */
using Android.Content;
using Android.Graphics;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace GPSTracking.Droid
{
    public static class Extensions
    {
        public static async Task<Bitmap> ToBitmap(this ImageSource source, Context context)
        {
            if (source is FileImageSource)
            {
                // Each load runs with a token that is never cancelled.
                return  await new FileImageSourceHandler().LoadImageAsync(source, context, new CancellationToken()); 
            }
            else if (source is UriImageSource)
            {
                return await new ImageLoaderSourceHandler().LoadImageAsync(source, context, new CancellationToken());
            }
            else if (source is StreamImageSource)
            {
                return await new StreamImagesourceHandler().LoadImageAsync(source, context, new CancellationToken());
            }
            // An image source of any other kind, including null, gives a null bitmap rather than
            // an exception.
            return null;
        }
    }
}
