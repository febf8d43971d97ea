/*
 * Shows a modal page where the user picks or types a server URL and turns a stored app-settings
 * flag on or off. The constructor that takes a URL fills the text field and the picker list, then
 * starts loading the cached settings without waiting for them. Choosing a picker entry copies it
 * into the text field, and ServerUrl reads and writes that field. OK raises the OK event before
 * closing the modal, so subscribers can still read ServerUrl. The toggle saves the flag to storage
 * and shows or hides the BLE button.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServerUrlPage : ContentPage
    {
        /// <summary>
        /// Filled in LoadPage; the toggle handler changes and saves this same object.
        /// </summary>
        private CacheModel mCache;
        public event EventHandler OK;

        public ServerUrlPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only this constructor fills the picker and loads the cached settings; the parameterless
        /// one just builds the controls.
        /// </summary>
        public ServerUrlPage(string CustomUrl)
        {
            InitializeComponent();

            txtCustom.Text = CustomUrl;
            string[] items = { "https://api.fleetpoint.example/", "https://p1.fleetpoint.example/api/", "https://p2.fleetpoint.example/api/", "https://p3.fleetpoint.example/api/", "https://p4.fleetpoint.example/api/", "https://p5.fleetpoint.example/api/", WebHelpers.DefaultUrl };
            cmbServers.ItemsSource = items;

            LoadPage();
        }

        private async void LoadPage()
        {
            try
            {
                Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this.On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

                // LoadPage is started from the constructor without being awaited, so the switch
                // and BLE button keep their XAML values until this load returns.
                mCache = await App.Api.Storage.LoadFromStorage();

                chkAppSettings.IsToggled = mCache.AppSettings;
                btnBle.IsVisible = mCache.AppSettings;
            }
            catch (Exception ex)
            {
            }
        }

        private void CmbServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtCustom.Text = cmbServers.SelectedItem.ToString();
        }

        private void Ble_Clicked(object sender, EventArgs e)
        {
            BleAdvertPage lPage = new BleAdvertPage();
            Application.Current.MainPage.Navigation.PushModalAsync(lPage);
        }

        private void OK_Clicked(object sender, EventArgs e)
        {
            // Raised while the page is still on screen, so handlers can read ServerUrl before the
            // pop.
            if (OK != null) OK(this, new EventArgs());

            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private void CMBlack_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        public string ServerUrl
        {
            get { return txtCustom.Text; }
            set { txtCustom.Text = value; }
        }
        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
        }

        private async void chkAppSettings_Toggled(object sender, ToggledEventArgs e)
        {
            try
            {
                mCache.AppSettings = chkAppSettings.IsToggled;
                // Keeps the BLE button visible only while the flag is on, matching what LoadPage
                // sets on load.
                btnBle.IsVisible = chkAppSettings.IsToggled;

                await App.Api.Storage.SaveToStorage(mCache);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
