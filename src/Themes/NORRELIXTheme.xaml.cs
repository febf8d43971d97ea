/*
 * The code-behind for a resource dictionary whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking.Themes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NORRELIXTheme : ResourceDictionary
    {
        public NORRELIXTheme()
        {
            // Loads the resources declared in the paired XAML into this dictionary.
            InitializeComponent();
        }
    }
}
