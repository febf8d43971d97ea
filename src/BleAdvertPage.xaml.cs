/*
 * Shows and edits the device's BLE advertising settings (on/off, advertising mode, power level)
 * and the API timeout, persisting each change through App.Api.Storage. LoadPage fills the pickers,
 * loads the cached settings into mCache and calls DisplayBle to push them into the controls. While
 * mLoading is true, the toggle and picker handlers ignore the change events those programmatic
 * updates raise. A 3-second timer refreshes the status icon until the page disappears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BleAdvertPage : ContentPage
	{
        /// <summary>
        /// Settings loaded from storage in LoadPage; every handler writes its change into this
        /// object and then saves the whole object.
        /// </summary>
        private CacheModel mCache;
        /// <summary>
        /// Last known advertising state, so the status image is reloaded only when the state
        /// actually changes.
        /// </summary>
        private bool mBle;

		public BleAdvertPage()
		{
			InitializeComponent();
            LoadPage();
        }

        /// <summary>
        /// Starts true so that change events raised while the page is being built do not save
        /// anything.
        /// </summary>
        private bool mLoading = true;
        /// <summary>
        /// Returned by the timer callback, so the timer stops on the first tick after this becomes
        /// false.
        /// </summary>
        private bool mIsRunning = true;
        private async void LoadPage()
        {
            TapGestureRecognizer tap = new TapGestureRecognizer();
            List<BaseModel> cmbData = new List<BaseModel>();
            try
            {
                Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

                tap.Tapped += Back_Tapped;
                imgBack.GestureRecognizers.Add(tap);
                imgBack.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(App.BackBase64)); });

                // The list order defines the stored values: the picker's SelectedIndex is written
                // to AdvertisingMode and BleMode, so picking "Balanced" stores 1.
                cmbData.Add(new BaseModel() { ID = 0, Name = "Low Power" });
                cmbData.Add(new BaseModel() { ID = 1, Name = "Balanced" });
                cmbData.Add(new BaseModel() { ID = 2, Name = "Low Latency" });

                cmbMode.ItemsSource = cmbData;

                cmbData = new List<BaseModel>();
                cmbData.Add(new BaseModel() { ID = 0, Name = "Ultra Low" });
                cmbData.Add(new BaseModel() { ID = 1, Name = "Low" });
                cmbData.Add(new BaseModel() { ID = 2, Name = "Medium" });
                cmbData.Add(new BaseModel() { ID = 3, Name = "High" });

                cmbPower.ItemsSource = cmbData;

                // The constructor returns at this await, and the rest of the setup runs once
                // storage has loaded.
                mCache = await App.Api.Storage.LoadFromStorage();

                cmbTimeout.ItemsSource = App.AvailableTimeouts;

                // FindIndex gives -1 when no entry matches the cached timeout, which leaves the
                // picker with no selection; mLoading is still true, so the handler does not save.
                cmbTimeout.SelectedIndex = App.AvailableTimeouts.FindIndex(x => x.ID == mCache.Timeout);

                DisplayBle();

                // Polls the advertiser every 3 seconds on the UI thread; returning false ends the
                // polling.
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(3), () => {
                    BleRunning = (App.Api.BleAdvertising != null && App.Api.BleAdvertising.IsAdvertising) ? true : false;
                    return mIsRunning;
                });
            } catch(Exception) {
            }
        }

        private bool BleRunning
        {
            get { return mBle; }
            // Only a real change swaps the icon, so the 3-second poll does not rebuild the image
            // each tick.
            set
            {
                if (value != mBle)
                {
                    mBle = value;
                    imgStatus.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(App.EnabledBase64(mBle))); });
                }
            }
        }
        /// <summary>
        /// Sets mLoading around the control updates so they are not written back; mLoading is
        /// cleared outside the try, so an exception still re-enables the handlers.
        /// </summary>
        private void DisplayBle()
        {
            try
            {
                //Display UI
                mLoading = true;

                BleRunning = (App.Api.BleAdvertising != null && App.Api.BleAdvertising.IsAdvertising) ? true : false;

                // Prefers the live login and falls back to the cached account; if both are null,
                // the labels keep their old text.
                AccountObj acc = App.Api.CurrentLogin;
                if (acc == null)
                {
                    acc = mCache.Account;
                }

                if (acc != null)
                {
                    lblUID.Text = acc.BLEUID;
                    lblMajor.Text = acc.BLEMaj.ToString();
                    lblMinor.Text = acc.BLEMin.ToString();
                }
                cmbMode.SelectedIndex = mCache.BleMode;
                cmbPower.SelectedIndex = mCache.PowerMode;

                // Mode and power pickers are hidden on iOS, although their values are still
                // applied when advertising starts.
                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                {
                    cmbMode.IsVisible = false;
                    cmbPower.IsVisible = false;
                }

                chkBle.IsToggled = mCache.IsBleTag;
            }
            catch (Exception) { }

            mLoading = false;
        }

        /// <summary>
        /// Starts advertising when the cached flag is on and an account with a BLE UID exists,
        /// creating the advertiser through DependencyService on first use and storing it on App.Api
        /// for the timer and other handlers. Otherwise it calls Stop, passing false when the flag
        /// is on but no UID is available and true when the flag is off.
        /// </summary>
        private void InitializeBLE()
        {
            try
            {
                IBle bleSensor = App.Api.BleAdvertising;

                if (mCache.IsBleTag)
                {
                    AccountObj acc = App.Api.CurrentLogin;
                    if (acc == null)
                    {
                        acc = mCache.Account;
                    }

                    if (acc != null && !string.IsNullOrEmpty(acc.BLEUID))
                    {
                        if (bleSensor == null)
                        {
                            App.Api.BleAdvertising = DependencyService.Get<IBle>();
                            bleSensor = App.Api.BleAdvertising;
                        }

                        if (bleSensor != null)
                        {
                            // Mode and power are set before Start, so the cached choices apply to
                            // this run.
                            bleSensor.AdvertisingMode = mCache.BleMode;
                            bleSensor.PowerLevel = mCache.PowerMode;
                            bleSensor.Start(acc.BLEUID, acc.BLEMaj, acc.BLEMin);
                        }
                    }
                    else if (bleSensor != null) { bleSensor.Stop(false); }
                }
                else
                {
                    if (bleSensor != null) { bleSensor.Stop(true); }
                }
            }
            catch (Exception) { }
        }

        public event EnabledEventHandler BleEnabled;
        /// <summary>
        /// Order matters: cache the new flag, start or stop advertising, save, refresh the display
        /// so the icon reflects the result, then notify subscribers with the new state.
        /// </summary>
        private async void ChkBle_Toggled(object sender, ToggledEventArgs e)
        {
            try
            {
                if (!mLoading)
                {
                    mCache.IsBleTag = chkBle.IsToggled;

                    InitializeBLE();

                    await App.Api.Storage.SaveToStorage(mCache);

                    DisplayBle();

                    if (BleEnabled != null) { BleEnabled.Invoke(chkBle.IsToggled); }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updates the running advertiser immediately if one exists, then persists the index as
        /// BleMode.
        /// </summary>
        private async void cmbMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (!mLoading)
                {
                    if (App.Api.BleAdvertising != null)
                    {
                        App.Api.BleAdvertising.AdvertisingMode = cmbMode.SelectedIndex;
                    }
                    mCache.BleMode = cmbMode.SelectedIndex;
                    await App.Api.Storage.SaveToStorage(mCache);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same flow as the mode picker, storing the index as PowerLevel and PowerMode.
        /// </summary>
        private async void cmbPower_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (!mLoading)
                {
                    if (App.Api.BleAdvertising != null)
                    {
                        App.Api.BleAdvertising.PowerLevel = cmbPower.SelectedIndex;
                    }
                    mCache.PowerMode = cmbPower.SelectedIndex;
                    await App.Api.Storage.SaveToStorage(mCache);
                }
            }
            catch (Exception) { }
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }
        /// <summary>
        /// Ends the status polling timer.
        /// </summary>
        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            mIsRunning = false;
        }

        /// <summary>
        /// Re-enables the change handlers when the page is shown.
        /// </summary>
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            try
            {
            }
            finally { mLoading = false; }
        }

        /// <summary>
        /// Acts only when the selection is a FloatModel; its ID is applied as the live API timeout
        /// and saved as the cached timeout.
        /// </summary>
        private async void cmbTimeout_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!mLoading && cmbTimeout.SelectedItem is FloatModel)
            {
                FloatModel timeout = (FloatModel)cmbTimeout.SelectedItem;

                App.Api.ApiTimeout = timeout.ID;

                mCache.Timeout = timeout.ID;

                await App.Api.Storage.SaveToStorage(mCache);
            }

        }

    }
}
