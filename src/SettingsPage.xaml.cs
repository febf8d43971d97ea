/*
 * Code-behind for a modal settings page. The constructor fills the labels from the current login
 * and starts loading the cached settings into a map-icon zoom picker and a BLE toggle. Changing
 * the picker saves the zoom to storage and applies it to App.Instance. Changing the toggle reloads
 * the cache, starts or stops BLE advertising and saves. The buttons open further modal pages;
 * mUpStack and mLoading are flags that keep the Disappearing handler and the change handlers from
 * acting while this page itself is pushing pages or setting its own controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Set to true just before a child page is pushed. It is cleared by PopupLoaded, by
        /// Appearing and at the end of Disappearing, and while it is true Disappearing never pops
        /// this page.
        /// </summary>
        bool mUpStack;
        /// <summary>
        /// Stays null until the await in LoadSettings completes; ChkBle_Toggled replaces it with a
        /// fresh load each time.
        /// </summary>
        CacheModel mCache;
        /// <summary>
        /// Starts as true so that handlers fired while LoadSettings sets SelectedIndex and
        /// IsToggled do nothing. It is cleared only when LoadSettings reaches its last step without
        /// an exception.
        /// </summary>
        bool mLoading = true;

        /// <summary>
        /// Raised by Logout_Clicked with a null sender and null args.
        /// </summary>
        public event EventHandler LoggedOut;

        public SettingsPage()
        {
            InitializeComponent();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            // LoadSettings is async void, so the constructor returns before the cache has loaded.
            LoadPage();
        }

        #region Methods

        /// <summary>
        /// Any exception here, such as a null CurrentLogin, is passed to ErrorHandler, and
        /// LoadSettings is then skipped because it is the last step in the try.
        /// </summary>
        private void LoadPage()
        {
            AccountObj nLogin;
            TapGestureRecognizer Back = new TapGestureRecognizer();
            try
            {
                nLogin = App.Api.CurrentLogin;
                Back.Tapped += Back_Tapped;

                // The lambda decodes the base64 text into a new stream each time the image source
                // asks for one.
                imgBack.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(App.BackBase64)); });
                imgBack.GestureRecognizers.Add(Back);

                lblSettings.Text = nLogin.SettingsText;
                btnAccount.Text = nLogin.AccountSettingsText;
                btnPassword.Text = nLogin.ChangePassword;
                btnPush.Text = nLogin.PushSettingsText;
                btnLogout.Text = nLogin.LogoutText;

                LoadSettings();
            }
            catch (Exception Ex)
            {
                App.Api.ErrorHandler(Ex.Message + " occurred while loading settings");
            }

        }

        private async void SaveMapZoom()
        {
            try
            {
                // SelectedIndexChanged also fires when the selection is cleared, and then
                // SelectedItem is not a BaseModel. While mLoading is set the picker is only being
                // filled from the cache, or the cache isn't loaded yet, so nothing is saved.
                if (!mLoading && cmbMapIcon.SelectedItem is BaseModel)
                {
                    mCache.MapIconZoom = ((BaseModel)cmbMapIcon.SelectedItem).ID;
                    await App.Api.Storage.SaveToStorage(mCache);

                    // The picker ID is a percentage, so the app gets a factor, e.g. choosing
                    // "150%" stores 150 in the cache and sets MapIconZoom to 1.5.
                    App.Instance.MapIconZoom = mCache.MapIconZoom * 0.01;
                }
            }
            catch (Exception Ex)
            {
                App.Api.ErrorHandler(Ex.Message + " occurred while saving zoom");
            }

        }

        /// <summary>
        /// The fixed list runs from 50 to 500 and is assigned before the cache loads. The cached
        /// zoom is then matched by ID; a value not in the list, e.g. 120, leaves the picker
        /// unselected. Setting SelectedIndex raises SelectedIndexChanged, but SaveMapZoom ignores
        /// it because mLoading is still true.
        /// </summary>
        private async void LoadSettings()
        {
            List<BaseModel> mItems;
            int iIndex = -1;

            try
            {
                mItems = new List<BaseModel>();
                mItems.Add(new BaseModel { ID = 50, Name = "50%" });
                mItems.Add(new BaseModel { ID = 75, Name = "75%" });
                mItems.Add(new BaseModel { ID = 100, Name = "100%" });
                mItems.Add(new BaseModel { ID = 150, Name = "150%" });
                mItems.Add(new BaseModel { ID = 200, Name = "200%" });
                mItems.Add(new BaseModel { ID = 250, Name = "250%" });
                mItems.Add(new BaseModel { ID = 300, Name = "300%" });
                mItems.Add(new BaseModel { ID = 350, Name = "350%" });
                mItems.Add(new BaseModel { ID = 400, Name = "400%" });
                mItems.Add(new BaseModel { ID = 450, Name = "450%" });
                mItems.Add(new BaseModel { ID = 500, Name = "500%" });

                cmbMapIcon.ItemsSource = mItems;

                mCache = await App.Api.Storage.LoadFromStorage();

                iIndex = mItems.FindIndex(x => x.ID == mCache.MapIconZoom);
                if (iIndex > -1) 
                { 
                    cmbMapIcon.SelectedIndex = iIndex; 
                }

                // Setting IsToggled here raises ChkBle_Toggled, which does nothing while mLoading
                // is true, so neither storage nor advertising changes.
                btnBle.IsVisible = mCache.AppSettings;
                chkBle.IsToggled = mCache.IsBleTag;

                // The BLE section is shown only when the login has a BLEUID.
                BleGrid.IsVisible = !string.IsNullOrEmpty(App.Api.CurrentLogin.BLEUID);

                // The fences button needs both the cached Fences flag and the login's
                // CanEditFences.
                btnFences.IsVisible = mCache.Fences && App.Api.CurrentLogin.CanEditFences;
                
                mLoading = false;
            }
            catch (Exception Ex)
            {
                App.Api.ErrorHandler(Ex.Message + " while loading zoom");
            }
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            // The pop is not awaited.
            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private void Ble_Clicked(object sender, EventArgs e)
        {
            BleAdvertPage BLP = new BleAdvertPage();
            // The advert page reports its result through this handler so the toggle can show it.
            BLP.BleEnabled += LPage_BleEnabled;

            Application.Current.MainPage.Navigation.PushModalAsync(BLP);
        }

        private void LPage_BleEnabled(bool Enabled)
        {
            // mLoading is raised around the assignment so ChkBle_Toggled does not reload, save or
            // restart advertising for a change the advert page reported.
            mLoading = true;
            chkBle.IsToggled = Enabled;
            mLoading = false;
        }

        #endregion

        #region Events

        private void Settings_Clicked(object sender, EventArgs e)
        {
            AccountSettings SettingPage = new AccountSettings();

            SettingPage.PopupLoaded += PopupLoaded;

            // Set before the push because pushing a child raises this page's Disappearing, and
            // this flag stops that handler from popping the page.
            mUpStack = true;
            Application.Current.MainPage.Navigation.PushModalAsync(SettingPage);
        }

        private void Password_Clicked(object sender, EventArgs e)
        {
            ChangePassword ChgPassword = new ChangePassword();

            ChgPassword.PopupLoaded += PopupLoaded;

            mUpStack = true;
            Application.Current.MainPage.Navigation.PushModalAsync(ChgPassword);
        }

        private void PopupLoaded(object sender, EventArgs e)
        {
            // The child page reports that it has loaded, which ends the push window.
            mUpStack = false;
        }

        private void Push_Clicked(object sender, EventArgs e)
        {
            PushSettingsPage PushSettings = new PushSettingsPage();

            PushSettings.PopupLoaded += PopupLoaded;

            mUpStack = true;

            Application.Current.MainPage.Navigation.PushModalAsync(PushSettings);
        }

        private void Logout_Clicked(object sender, EventArgs e)
        {
            // The pop is not awaited, so LoggedOut is raised without waiting for the pop to
            // finish.
            Application.Current.MainPage.Navigation.PopModalAsync();

            if (LoggedOut != null)
            {
                LoggedOut(null, null);
            }
        }

        private void cmbMapIcon_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SaveMapZoom is async void and catches its own exceptions.
            SaveMapZoom();
        }

        #endregion


        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            // The page is popped only when ApiAccess.IsIOSSwipe is set, no child push is under way
            // and the modal stack holds fewer than 2 pages. For example, a count of 1 pops the
            // page, while a count of 2 leaves it alone.
            if (ApiAccess.IsIOSSwipe)
            {
                if (!mUpStack)
                {
                    if (Application.Current.MainPage.Navigation.ModalStack.Count < 2)
                    {
                        Application.Current.MainPage.Navigation.PopModalAsync();
                    }
                }
            }

            // The flag is reset so the next disappearance is judged afresh.
            mUpStack = false;
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // Clears the flag when this page shows again, e.g. after a child page is closed.
            mUpStack = false;
        }

        private async void ChkBle_Toggled(object sender, ToggledEventArgs e)
        {
            try
            {
                // Only changes made while mLoading is false act. InitializeBLE runs before the
                // save, so if the save fails advertising has already changed. All exceptions are
                // swallowed without reporting.
                if(!mLoading)
                {
                    // Read again, as the advert page may have stored a new mode since this page loaded.
                    mCache = await App.Api.Storage.LoadFromStorage();
                    mCache.IsBleTag = chkBle.IsToggled;

                    InitializeBLE();

                    await App.Api.Storage.SaveToStorage(mCache);
                }
            }
            catch { }
        }

        /// <summary>
        /// Turn device BLE advertising on or off
        /// </summary>
        private void InitializeBLE()
        {
            // Three cases. If IsBleTag is true and a login with a BLEUID is found (the current
            // login, or else the cached Account), advertising starts with the cached mode and
            // power. If IsBleTag is true but there is no such login, an existing instance gets
            // Stop(false). If IsBleTag is false, an existing instance gets Stop(true).
            AccountObj nLogin;
            IBle nBLE = null;

            try
            {
                nBLE = App.Api.BleAdvertising;
                if (mCache.IsBleTag)
                {
                    nLogin = App.Api.CurrentLogin;
                    if (nLogin == null)
                    {
                        nLogin = mCache.Account;
                    }

                    if (nLogin != null && !String.IsNullOrEmpty(nLogin.BLEUID))
                    {
                        if(nBLE == null)
                        {
                            // The resolved service is kept on App.Api so later calls reuse it. If
                            // DependencyService returns null, nothing starts.
                            App.Api.BleAdvertising = DependencyService.Get<IBle>();
                            nBLE = App.Api.BleAdvertising;
                        }
                        if (nBLE != null)
                        {
                            nBLE.AdvertisingMode = mCache.BleMode;
                            nBLE.PowerLevel = mCache.PowerMode;
                            nBLE.Start(nLogin.BLEUID, nLogin.BLEMaj, nLogin.BLEMin);
                        }
                    }
                    else
                    {
                        if (nBLE != null)
                        {
                            nBLE.Stop(false);
                        }
                    }
                }
                else
                {
                    if (nBLE != null)
                    {
                        nBLE.Stop(true);
                    }
                }
            }
            catch { }
        }

        private async void btnFences_Clicked(object sender, EventArgs e)
        {
            FencesPage FencesPage;
            Coordinates mCoords = null;

            try
            {
                // The map position is used first, then the device location, and if neither exists
                // FencesPage receives null coordinates.
                if(App.Api.MapPosition != null)
                {
                    mCoords = new Coordinates
                    {
                        Latitude = App.Api.MapPosition.Latitude,
                        Longitude = App.Api.MapPosition.Longitude
                    };
                }
                else if(App.Instance.CurrentLocation != null)
                {
                    mCoords = new Coordinates
                    {
                        Latitude = App.Instance.CurrentLocation.Latitude,
                        Longitude = App.Instance.CurrentLocation.Longitude
                    };
                }

                FencesPage = new FencesPage(App.Api.Fences, mCoords);

                // The push is awaited, so a failure here reaches the catch and is reported.
                await Application.Current.MainPage.Navigation.PushModalAsync(FencesPage);

            }
            catch(Exception Ex)
            {
                App.Api.ErrorHandler(Ex.Message + " occurred while attempting to edit fences");
            }
        }
    }
}
