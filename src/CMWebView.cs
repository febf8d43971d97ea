/*
 * A Xamarin.Forms WebView subclass that only adds a settable UrlSource string property.
 */
using Xamarin.Forms;

namespace GPSTracking
{
    public class CMWebView : WebView
    {
        public string UrlSource { get; set; }
    }
}
