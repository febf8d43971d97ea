/*
 * Draws every CMBlack button on Android as a rounded black pill with white text by replacing the
 * native button's background with a GradientDrawable once the native control exists.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using GPSTracking.Droid;

[assembly: ExportRenderer(typeof(CMBlack), typeof(CMBlackRenderer))]
namespace GPSTracking.Droid
{
    /// <summary>
    /// Registered for CMBlack buttons.
    /// </summary>
    public class CMBlackRenderer : ButtonRenderer
    {
        public CMBlackRenderer(Context context) : base(context)
        {
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            // Control is null until the native view has been created, so no styling happens in
            // that case.
            if (this.Control != null)
            {
                GradientDrawable gd = new GradientDrawable();
                Android.Graphics.Color borderColor = new Android.Graphics.Color(0, 0, 0);//Black
                Android.Graphics.Color fillColor = new Android.Graphics.Color(0, 0, 0);//Black
                Android.Graphics.Color textColor = new Android.Graphics.Color(255, 255, 255); //White
                gd.SetColor(fillColor.ToArgb());
                // The corner radius and stroke width are in pixels; a radius above half the
                // button's height gives fully rounded ends.
                gd.SetCornerRadius(70);
                gd.SetStroke(2, borderColor);
                this.Control.SetTextColor(textColor);
                // Replacing the native background drops the button's default drawable, including
                // its pressed-state look.
                this.Control.SetBackgroundDrawable(gd);
            }
        }
    }
}
