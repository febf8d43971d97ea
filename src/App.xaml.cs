using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GPSTracking.Common;
using GPSTracking.Models;
using GPSTracking.Services;
using GoogleApiClass;

namespace GPSTracking
{
    public partial class App : Application
    {
        public const string DataContextUpdatedMessage = "DataContextUpdated";
        const string _scriptExecuteMessage = "ExecuteScript";
        StaticContentService _staticContentService = new StaticContentService();

        public App()
        {
            InitializeComponent();

            _staticContentService.LoadRelatedContent();

            // Runs synchronously in the constructor, so start-up waits on the web login before the
            // first page can be set; content is loaded first, before sign-in.
            ReLogin();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

        public void ReLogin()
        {
            // A stored user name is the only sign of a saved login; with none, start-up proceeds
            // with no current user.
            if (!string.IsNullOrEmpty(Settings.UserName))
            {
                UserService userService = new UserService();
                User loginUser = userService.WebServiceLogin(Settings.UserName, Settings.Password);
                // A failed login leaves CurrentUser unchanged and keeps the stored credentials, so
                // the next start tries again.
                if (loginUser != null)
                {
                    SharedData.CurrentUser = loginUser;
                    SharedData.CurrentUser.Save();
                }
            }
        }

        public void LogOff()
        {
            // Clears both the in-memory user and the stored credentials, so ReLogin at the next
            // start finds no user name and skips sign-in.
            SharedData.CurrentUser = null;
            Settings.UserName = null;
            Settings.Password = null;
        }

        DataTemplate CreateSelectionCellTemplate()
        {
            return new DataTemplate(() =>
            {
                Color secondaryTextColor = Color.FromRgb(143, 143, 143);
                // Throws at cell creation if the NormalFontSize resource is missing or not a
                // double.
                double normalFontSize = (double)Resources["NormalFontSize"];

                Grid grid = new Grid
                {
                    Margin = new Thickness(10, 6)
                };
                // The name column takes the remaining width; the value and arrow columns size to
                // their content, keeping them at the right edge.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Label nameLabel = new Label
                {
                    FontSize = normalFontSize,
                    TextColor = Color.Black,
                    VerticalOptions = LayoutOptions.Center
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding("Label", BindingMode.OneWay));
                Grid.SetColumn(nameLabel, 0);
                grid.Children.Add(nameLabel);

                Label valueLabel = new Label
                {
                    FontSize = normalFontSize,
                    Margin = new Thickness(10, 0, 10, 0),
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = secondaryTextColor
                };
                // The bound item needs a Label and a SelectedItem with its own Label; with no
                // selection the value label stays empty.
                valueLabel.SetBinding(Label.TextProperty, new Binding("SelectedItem.Label", BindingMode.OneWay));
                Grid.SetColumn(valueLabel, 1);
                grid.Children.Add(valueLabel);

                Label arrowLabel = new Label
                {
                    Text = ">",
                    FontSize = 25,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 0, 0, 2),
                    TextColor = secondaryTextColor
                };
                Grid.SetColumn(arrowLabel, 2);
                grid.Children.Add(arrowLabel);

                ContentView contentView = new ContentView
                {
                    Padding = new Thickness(0),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = grid
                };

                return new ViewCell { View = contentView };
            });
        }
    }
}
