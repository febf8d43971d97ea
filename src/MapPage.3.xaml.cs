using Xamarin.Forms.Maps;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;

namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        /// <summary>
        /// Both views share the same grid row; only DeviceGrid starts visible, MapGrid hidden.
        /// </summary>
        public MapPage()
        {
            // Must run first, or the named controls from the XAML stay null.
            InitializeComponent();
        }
    }
}
