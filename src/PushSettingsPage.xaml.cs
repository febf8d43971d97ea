/*
 * Shows five switches, one per notification group, reads their start state from the bit flags in
 * the stored cache model, and writes the rebuilt flags back when Save is tapped. The constructor
 * starts LoadPage without awaiting it, so the page can appear, and Save can be tapped, before the
 * cache has been read. Saving builds the flags up from NONE, copies them to App.Api.PushSettings,
 * stores the cache, shows a confirmation and then closes this modal page. Appearing raises
 * PopupLoaded. Disappearing may pop one more modal page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class PushSettingsPage : global::Xamarin.Forms.ContentPage {
        
        /// <summary>
        /// The model that LoadPage reads from storage and btnSave_Clicked writes back; it stays
        /// null until the load returns, and stays null for good if the load throws.
        /// </summary>
        private CacheModel mCache;
        
        public event System.EventHandler PopupLoaded;
        
        public PushSettingsPage() {
            this.InitializeComponent();
            global::Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this.On<global::Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            // LoadPage is async void, so the constructor returns as soon as the first await is
            // reached, and any failure inside LoadPage is caught and reported there.
            this.LoadPage();
        }
        
        private async void LoadPage()
        {
            global::Xamarin.Forms.TapGestureRecognizer lBackTapRecognizer = new global::Xamarin.Forms.TapGestureRecognizer();
            // CurrentLogin is read outside the try, but a null account first fails on the lblTitle
            // line, which is inside it.
            AccountObj lAccount = App.Api.CurrentLogin;
            
            try
            {
                lBackTapRecognizer.Tapped += Back_Tapped;
                this.imgBack.GestureRecognizers.Add(lBackTapRecognizer);
                this.lblTitle.Text = lAccount.PushSettingsText;
                this.btnSave.Text = lAccount.SaveText;                
                // Until this load completes, the switches keep the state that InitializeComponent
                // gave them.
                this.mCache = await App.Api.Storage.LoadFromStorage();
                // A switch turns on only when every bit of its flag is set; for example, with
                // PushSettings = MOTION | FENCE only chkMotion and chkFence are on.
                this.chkMotion.IsToggled = (this.mCache.PushSettings & NotificationGroupFlag.MOTION) == NotificationGroupFlag.MOTION;
                this.chkAlarm.IsToggled = (this.mCache.PushSettings & NotificationGroupFlag.ALARM) == NotificationGroupFlag.ALARM;
                this.chkBattery.IsToggled = (this.mCache.PushSettings & NotificationGroupFlag.BATTERY) == NotificationGroupFlag.BATTERY;
                this.chkFence.IsToggled = (this.mCache.PushSettings & NotificationGroupFlag.FENCE) == NotificationGroupFlag.FENCE;
                this.chkIO.IsToggled = (this.mCache.PushSettings & NotificationGroupFlag.IO) == NotificationGroupFlag.IO;
            }
            catch(Exception lEx)
            {
                // This also catches a null account or a failed load, so the page stays open with
                // default switches and no cache to save into.
                App.Api.ErrorHandler(lEx.Message + " occurred while loading push settings");
            }
        }
        
        private void Back_Tapped(object sender, System.EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }
        
        private async void btnSave_Clicked(object sender, System.EventArgs e)
        {
            var lAccount = App.Api.CurrentLogin;
            
            // Until LoadPage has read the stored settings there is no cache to save into.
            if (this.mCache == null)
                return;

            // The value is cleared first so that a switch turned off drops its bit; OR-ing into
            // the old value would keep it.
            this.mCache.PushSettings = NotificationGroupFlag.NONE;
            
            if (this.chkMotion.IsToggled)
                this.mCache.PushSettings = this.mCache.PushSettings | NotificationGroupFlag.MOTION;
            
            if (this.chkAlarm.IsToggled)
                this.mCache.PushSettings = this.mCache.PushSettings | NotificationGroupFlag.ALARM;
            
            if (this.chkBattery.IsToggled)
                this.mCache.PushSettings = this.mCache.PushSettings | NotificationGroupFlag.BATTERY;
            
            if (this.chkFence.IsToggled)
                this.mCache.PushSettings = this.mCache.PushSettings | NotificationGroupFlag.FENCE;

            if (this.chkIO.IsToggled)
                this.mCache.PushSettings = this.mCache.PushSettings | NotificationGroupFlag.IO;

            // The live setting changes before the write, so it already holds the new flags while
            // SaveToStorage is still running.
            App.Api.PushSettings = this.mCache.PushSettings;
            await App.Api.Storage.SaveToStorage(this.mCache);
            
            // The title is empty, the message is fixed text, and only the button text comes from
            // the account.
            await DisplayAlert("", "Settings Saved", lAccount.OKText);
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private void ContentPage_Disappearing(object sender, System.EventArgs e)
        {
            // A second modal page is popped only when ApiAccess.IsIOSSwipe is set and more than
            // one modal page is open.
            if (ApiAccess.IsIOSSwipe && Application.Current.MainPage.Navigation.ModalStack.Count > 1)
            {
                Application.Current.MainPage.Navigation.PopModalAsync();
            }
        }

        private void ContentPage_Appearing(object sender, System.EventArgs e)
        {
            // With no subscribers nothing is raised; subscribers receive this page as sender and
            // null as the event args.
            if(PopupLoaded != null)
                PopupLoaded(this, null);
        }
    }
}
