/*
 * Draws every CMBlue button on Android as a rounded pill filled with the app's blue, with a thin
 * black border and white text, by giving the native button a GradientDrawable background.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using GPSTracking.Droid;

[assembly: ExportRenderer(typeof(CMBlue), typeof(CMBlueRenderer))]
namespace GPSTracking.Droid
{
    /// <summary>
    /// Registered for CMBlue buttons.
    /// </summary>
    public class CMBlueRenderer : ButtonRenderer
    {
        public CMBlueRenderer(Context context) : base(context)
        {
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (this.Control != null)
            {
                GradientDrawable gd = new GradientDrawable();
                Android.Graphics.Color borderColor = new Android.Graphics.Color(0, 0, 0);//Black
                // The fill is the only difference from CMBlackRenderer.
                Android.Graphics.Color fillColor = new Android.Graphics.Color(43, 62, 79);//Our Blue
                Android.Graphics.Color textColor = new Android.Graphics.Color(255, 255, 255); //White
                gd.SetColor(fillColor.ToArgb());
                gd.SetCornerRadius(70);
                gd.SetStroke(2, borderColor);
                this.Control.SetTextColor(textColor);
                // SetBackground is the newer form of the SetBackgroundDrawable call that
                // CMBlackRenderer uses; both replace the whole native background.
                this.Control.SetBackground(gd);
            }
        }
        
    }



}
