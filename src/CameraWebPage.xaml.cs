using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraWebPage : ContentPage
    {
        public CameraWebPage()
        {
            // This must run before LoadPage, because it creates imgBack, webCamera and lblError,
            // which LoadPage and the message handler use.
            InitializeComponent();
            // LoadPage is async void, so the constructor returns before the stream URL arrives and
            // the web view is filled in later.
            LoadPage();
        }

        // load the Camera URL and setup the back button
        private async void LoadPage()
        {
            var backTap = new TapGestureRecognizer();

            // add the debug message to allow for error messages to be sent to screen
            App.Api.DebugMessage += Api_DebugMessage;

            // event to back button tap
            backTap.Tapped += Back_Tapped;
            imgBack.GestureRecognizers.Add(backTap);

            // get and load the camera URL
            webCamera.Source = await App.Api.StreamUrl();
        }

        // Show debug text
        void Api_DebugMessage(string Message)
        {
            lblError.Text = Message;
            // A null or empty message hides the label, so sending an empty message clears a shown
            // error.
            lblError.IsVisible = !string.IsNullOrEmpty(Message);
        }

        // page back button pressed
        void Back_Tapped(object sender, System.EventArgs e)
        {
            // return to the main page
            App.Current.MainPage.Navigation.PopModalAsync();
        }

        // iOS safety check - the ContentPage can get "disappeared" with a swipe gesture which causes some odd issues with the navigation.
        // this will check that the ContentPage has not somehow disappeared using a swipe gesture, and if so just pop the modal off the navigation stack
        void ContentPage_Disappearing(object sender, System.EventArgs e)
        {
            // A closed page no longer shows the shared API's messages.
            App.Api.DebugMessage -= Api_DebugMessage;

            // The count check means a pop is only tried when a modal is actually on the stack.
            if (ApiAccess.IsIOSSwipe && App.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                App.Current.MainPage.Navigation.PopModalAsync();
            }
        }
    }
}
