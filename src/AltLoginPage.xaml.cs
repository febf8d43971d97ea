/*
 * Login screen for the tracking app. When built, it loads the cached settings from storage and
 * applies them to the shared App.Api: timeout, server URL, map icon zoom, device serial number and
 * BLE advertising. It then fills in the remembered or saved logins. A login button calls
 * App.Api.Login, starts tracking and replaces the main page with a MapPage. A hidden gesture of
 * rapid taps on the logo opens ServerUrlPage, where the server URL can be changed and saved back
 * to the cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AltLoginPage : ContentPage
    {
        /// <summary>
        /// Set by the login button and cleared in Login's finally block, so repeated clicks during
        /// a login that is still running are ignored.
        /// </summary>
        bool lLoginawait = false;
        public AltLoginPage()
        {
            InitializeComponent();
            LoadPage();
        }

        CacheModel mCache;
        MapPage mMapPage;

        /// <summary>
        /// Returning true consumes the hardware back press, so the user cannot leave the login page
        /// that way.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// async void, so callers cannot await it and the page may show before the cache arrives.
        /// Settings changes are collected in lSave and written once at the end, except a newly
        /// generated UID, which is saved straight away.
        /// </summary>
        private async void LoadPage()
        {
            TapGestureRecognizer LTap = new TapGestureRecognizer();
            bool lSave = false;
            try
            {
                LTap.Tapped += LTap_Tapped;
                imgLogo.GestureRecognizers.Add(LTap);
                mCache = await App.Api.Storage.LoadFromStorage();
                App.Api.ApiTimeout = mCache.Timeout;
                InitializeBLE();
                // Zoom is stored as an integer percentage, and 0 means it was never stored. An app
                // zoom of 1.5 is stored as 150, and a stored 150 gives back 1.5.
                if (mCache.MapIconZoom == 0)
                {
                    mCache.MapIconZoom = (int)(App.Instance.MapIconZoom * 100);
                    lSave = true;
                }
                else
                {
                    App.Instance.MapIconZoom = mCache.MapIconZoom * 0.01;
                }
                if (mMapPage != null)
                {
                    mMapPage = null;
                }
                if (mCache.Account != null)
                {
                    chkLogin.IsToggled = true;
                    txtUsername.Text = mCache.Account.Username;
                    txtPassword.Text = mCache.Account.Password;
                }
                else
                {
                    chkLogin.IsToggled = false;
                }
                // When the URL is forced, any cached URL other than the default is overwritten and
                // persisted.
                if (ApiAccess.ForceAPIUrl)
                {
                    if (mCache.ApiUrl != WebHelpers.DefaultUrl)
                    {
                        mCache.ApiUrl = WebHelpers.DefaultUrl;
                        lSave = true;
                    }
                }
                if (!string.IsNullOrEmpty(mCache.ApiUrl))
                {
                    App.Api.ApiUrl = mCache.ApiUrl;
                }
                if (mCache.Logins == null)
                {
                    mCache.Logins = new List<LoginDetails>();
                }
                lvwLogins.ItemsSource = mCache.Logins;
                // The serial number is derived only once per process, and is reused from the cache
                // if a UID was generated on an earlier run.
                if (ApiAccess.SerialNo == null)
                {
                    if (string.IsNullOrEmpty(mCache.UID))
                    {
                        mCache.UID = GenerateUID();
                        await App.Api.Storage.SaveToStorage(mCache);
                    }
                    ApiAccess.SerialNo = mCache.UID;
                }
                lblUID.Text = "Device Serial No: " + ApiAccess.SerialNo;
                if (lSave)
                {
                    await App.Api.Storage.SaveToStorage(mCache);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does something only when the cache marks this device as a BLE tag. It uses the current
        /// login's account if there is one, otherwise the cached account. It advertises when that
        /// account has a BLEUID and stops advertising when it does not. It runs at load and again
        /// after a successful login, so the newly logged-in account's identifiers are picked up.
        /// </summary>
        private void InitializeBLE()
        {
            try
            {
                if (mCache.IsBleTag)
                {
                    IBle lBle = App.Api.BleAdvertising;
                    AccountObj lAccount = App.Api.CurrentLogin;
                    if (lAccount == null)
                    {
                        lAccount = mCache.Account;
                    }
                    if (lAccount != null && !string.IsNullOrEmpty(lAccount.BLEUID))
                    {
                        // The BLE service is fetched from DependencyService only the first time
                        // and then kept on App.Api.
                        if (lBle == null)
                        {
                            App.Api.BleAdvertising = DependencyService.Get<IBle>();
                            lBle = App.Api.BleAdvertising;
                        }
                        if (lBle != null)
                        {
                            lBle.AdvertisingMode = mCache.BleMode;
                            lBle.PowerLevel = mCache.PowerMode;
                            lBle.Start(lAccount.BLEUID, lAccount.BLEMaj, lAccount.BLEMin);
                        }
                    }
                    else
                    {
                        if (lBle != null)
                        {
                            lBle.Stop(false);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// MD5-hashes a fresh GUID's text and writes the 16 hash bytes as lowercase two-digit hex,
        /// giving a 32-character string. A byte of 0x0A becomes "0a". If hashing throws, an empty
        /// string is returned.
        /// </summary>
        private string GenerateUID()
        {
            string lToBase = "";
            try
            {
                string lUID = System.Guid.NewGuid().ToString();
                System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create();
                byte[] data = md5Hasher.ComputeHash(Encoding.ASCII.GetBytes(lUID));
                for (int x = 0; x < data.Length; x++)
                {
                    lToBase += data[x].ToString("x2");
                }
            }
            catch
            {
            }
            return lToBase;
        }

        /// <summary>
        /// Copies the chosen saved login into the text fields. If the selection is cleared or is
        /// not a LoginDetails, both fields are blanked.
        /// </summary>
        private void lvwLogins_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            LoginDetails lAccount = null;
            try
            {
                if (lvwLogins.SelectedItem is LoginDetails)
                {
                    lAccount = (LoginDetails)lvwLogins.SelectedItem;
                }
                if (lAccount == null)
                {
                    txtUsername.Text = "";
                    txtPassword.Text = "";
                }
                else
                {
                    txtUsername.Text = lAccount.Username;
                    txtPassword.Text = lAccount.Password;
                }
            }
            catch (Exception)
            {
            }
        }

        DateTime mTappedAt = DateTime.Now;
        int mCount = 0;
        /// <summary>
        /// Each tap within 500 ms of the previous one adds to the count, and a slower tap resets it
        /// to 0. The first tap leaves the count at 0, and quick taps 2 to 8 raise it to 7. So eight
        /// quick taps in a row open ServerUrlPage and reset the count.
        /// </summary>
        private void LTap_Tapped(object sender, EventArgs e)
        {
            System.Console.WriteLine(mTappedAt.Subtract(DateTime.Now).TotalMilliseconds);
            if (DateTime.Now.Subtract(mTappedAt).TotalMilliseconds > 500)
            {
                mCount = 0;
            }
            else
            {
                mCount += 1;
            }
            if (mCount > 6)
            {
                mCount = 0;
                var lPopup = new ServerUrlPage(App.Api.ApiUrl);
                lPopup.OK += ServerUrl_OK;
                Application.Current.MainPage.Navigation.PushModalAsync(lPopup);
            }
            // The gap is always measured from the last tap, not from the first tap of the run.
            mTappedAt = DateTime.Now;
        }

        /// <summary>
        /// Reloads the cache from storage before changing the URL, so the rest of what is saved is
        /// the latest stored state. This also replaces mCache.
        /// </summary>
        private async void ServerUrl_OK(object sender, EventArgs e)
        {
            string lUrl = ((ServerUrlPage)sender).ServerUrl;
            try
            {
                mCache = await App.Api.Storage.LoadFromStorage();
                App.Api.ApiUrl = lUrl;
                mCache.ApiUrl = lUrl;
                await App.Api.Storage.SaveToStorage(mCache);
            }
            catch (Exception)
            {
            }
        }

        private async void Popup_PopupClosed(object sender, EntryPopupClosedArgs e)
        {
            App.Api.ApiUrl = e.Text;
            mCache.ApiUrl = e.Text;
            await App.Api.Storage.SaveToStorage(mCache);
        }

        private async void CMBlack_Clicked(object sender, EventArgs e)
        {
            if (!lLoginawait)
            {
                lLoginawait = true;
                await Login(txtUsername.Text, txtPassword.Text, chkLogin.IsToggled);
            }
        }

        /// <summary>
        /// Shows the spinner and hides any old error while App.Api.Login runs. On success, tracking
        /// starts with the cached fences. The page moves to the map only if StartTracking returns
        /// true; otherwise it stays here with no message. On failure, a network error gets its own
        /// text and every other result reads as invalid details.
        /// </summary>
        private async System.Threading.Tasks.Task Login(string Username, string Password, bool RememberMe = false)
        {
            try
            {
                Loading.IsVisible = true;
                Loading.IsRunning = true;
                lblError.IsVisible = false;
                var lLogin = await App.Api.Login(Username, Password, RememberMe);
                switch (lLogin)
                {
                    case LoginResult.Success:
                        {
                            InitializeBLE();
                            bool lResult = await App.Api.StartTracking(mCache.Fences);
                            if (lResult)
                            {
                                mMapPage = new MapPage();
                                Application.Current.MainPage = mMapPage;
                            }
                            break;
                        }

                    default:
                        {
                            if (lLogin == LoginResult.Network)
                            {
                                lblError.Text = "Unable to reach server. Please check your network settings.";
                            }
                            else
                            {
                                lblError.Text = "Invalid login details";
                            }
                            lblError.IsVisible = true;
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // An exception's own message is shown in place of the fixed texts.
                lblError.Text = ex.Message;
                lblError.IsVisible = true;
            }
            finally
            {
                Loading.IsVisible = false;
                Loading.IsRunning = false;
                // Clearing the guard here lets the button work again whatever way the login ended.
                lLoginawait = false;
            }
        }
    }
}
