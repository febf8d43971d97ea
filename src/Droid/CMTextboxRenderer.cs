/*
 * Gives CMTextbox entries a rounded background and white text, and draws a white border only when
 * HasBorder is set.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;

[assembly: ExportRenderer(typeof(CMTextbox), typeof(GPSTracking.Droid.CMTextboxRenderer))]
namespace GPSTracking.Droid
{
    public class CMTextboxRenderer : Xamarin.Forms.Platform.Android.EntryRenderer
    {
        public CMTextboxRenderer(Context context) : base(context)
        {

        }
        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);
            // Styling is applied only once a native control exists. The cast below assumes the
            // element is a CMTextbox.
            if (Control != null)
            {
                var gd = new Android.Graphics.Drawables.GradientDrawable();
                var textbox = (CMTextbox)this.Element;
                Android.Graphics.Color borderColor;
                // Without a border the stroke is still 2 pixels wide but uses alpha 0, so the
                // outline is invisible while the drawable is built the same way.
                if (textbox.HasBorder)
                {
                    borderColor = new Android.Graphics.Color(255, 255, 255);
                }
                else
                {
                    borderColor = new Android.Graphics.Color(255, 255, 255, 0);
                }
                gd.SetCornerRadius(30);
                gd.SetStroke(2, borderColor);
                var textColor = new Android.Graphics.Color(255, 255, 255);
                Control.SetTextColor(textColor);
                Control.SetBackground(gd);
            }
        }
    }
}
