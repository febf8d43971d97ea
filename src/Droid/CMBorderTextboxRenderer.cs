/*
 * Gives every Xamarin.Forms Entry on Android, not a subclass, a rounded black 2-pixel border with
 * no fill colour, so the native background no longer shows.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using GPSTracking.Droid;

[assembly: ExportRenderer(typeof(Entry), typeof(CMBorderTextboxRenderer))]
namespace GPSTracking.Droid
{
    public class CMBorderTextboxRenderer : EntryRenderer
    {
        public CMBorderTextboxRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (this.Control != null)
            {
                GradientDrawable gd = new GradientDrawable();
                Android.Graphics.Color borderColor = new Android.Graphics.Color(0, 0, 0);
                gd.SetCornerRadius(30);
                gd.SetStroke(2, borderColor);
                // The border colour is also used for the text, so editing borderColor changes
                // both.
                this.Control.SetTextColor(borderColor);
                this.Control.SetBackgroundDrawable(gd);
            }
        }
    }
}
