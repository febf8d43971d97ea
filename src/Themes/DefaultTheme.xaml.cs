/*
 * The code-behind for a resource dictionary whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking.Themes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultTheme : ResourceDictionary
    {
        public DefaultTheme()
        {
            // Loads the resources declared in the paired XAML into this dictionary.
            InitializeComponent();
        }
    }
}
