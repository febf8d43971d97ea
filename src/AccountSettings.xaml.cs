/*
 * Builds three account setting rows (speed unit, date format and language) from the logged-in
 * account, shows them in a list, and opens a SettingsList for the tapped row. The chosen option
 * comes back through SettingChanged. That handler writes the choice into the current login and the
 * matching Api selection, updates the row and closes the list. btnSave_Clicked then asks the Api
 * to update the account and reports the result. A row's Mode is also its index in mSettings, so
 * the order in which LoadPage builds the rows must match the switch in SettingChanged.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    /// <summary>
    /// The account's unit of speed, date format and language; each row opens SettingsList.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountSettings : ContentPage
    {
        /// <summary>
        /// Raised each time the page appears, with null event args.
        /// </summary>
        public event EventHandler PopupLoaded;

        /// <summary>
        /// Rows in display order; each row's index equals its Mode, which SettingChanged uses to
        /// find the row to update.
        /// </summary>
        private List<AccountSetting> mSettings;

        public AccountSettings()
        {
            InitializeComponent();
            LoadPage();
        }

        private void LoadPage()
        {
            AccountObj lAccount = App.Api.CurrentLogin;
            TapGestureRecognizer lTap = new TapGestureRecognizer();
            lTap.Tapped += Back_Tapped;
            imgBack.GestureRecognizers.Add(lTap);

            lblTitle.Text = lAccount.AccountSettingsText;
            btnSave.Text = lAccount.SaveText;

            // Option IDs are the enum values cast to int, so SettingChanged can cast Setting.ID
            // straight back to the enum.
            List<BaseModel> lSpeeds = new List<BaseModel> { new BaseModel { ID = (int)DisanceUnits.Miles, Name = "mph" }, new BaseModel { ID = (int)DisanceUnits.KM, Name = "kph" } };
            List<BaseModel> lDates = new List<BaseModel> { new BaseModel { ID = (int)DateFormat.GB, Name = lAccount.DMYText }, new BaseModel { ID = (int)DateFormat.US, Name = lAccount.MDYText } };
            List<BaseModel> lLanguages = new List<BaseModel>();
            // One option per Language member, named by its enum name, in enum order.
            foreach (Language lLanguage in Enum.GetValues(typeof(Language)))
            {
                lLanguages.Add(new BaseModel { ID = (int)lLanguage, Name = lLanguage.ToString() });
            }

            // Find returns null when no option's ID matches the account's value, which leaves that
            // row with nothing selected.
            mSettings = new List<AccountSetting>
            {
                new AccountSetting { Mode = 0, Label = lAccount.UnitSpeedText, Options = lSpeeds, SelectedItem = lSpeeds.Find(x => x.ID == (int?)lAccount.DistanceUnits) },
                new AccountSetting { Mode = 1, Label = lAccount.DateFormatText, Options = lDates, SelectedItem = lDates.Find(x => x.ID == (int?)lAccount.DateFormat) },
                new AccountSetting { Mode = 2, Label = lAccount.LangChangeText, Options = lLanguages, SelectedItem = lLanguages.Find(x => x.ID == (int?)lAccount.Lang) }
            };
            lvwSettings.ItemsSource = mSettings;
        }

        private void lvwSettings_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (lvwSettings.SelectedItem is AccountSetting lSetting)
            {
                // Clearing the selection lets the same row be tapped again; the ItemSelected
                // raised by the clear fails the type check above and does nothing.
                lvwSettings.SelectedItem = null;

                // The list gets the row's Mode so that its SettingChanged callback says which row
                // it answers.
                SettingsList lList = new SettingsList(lSetting.Mode, lSetting.Options);
                lList.SettingChanged += SettingChanged;
                Application.Current.MainPage.Navigation.PushModalAsync(lList);
            }
        }

        private void SettingChanged(int Mode, BaseModel Setting)
        {
            AccountObj lAccount = App.Api.CurrentLogin;
            // Mode 0 is the speed unit, 1 the date format, and any other value the language,
            // matching the rows built in LoadPage.
            switch (Mode)
            {
                case 0:
                    lAccount.DistanceUnits = (DisanceUnits)Setting.ID;
                    App.Api.SelectedUnitSpeed = Setting;
                    break;
                case 1:
                    lAccount.DateFormat = (DateFormat)Setting.ID;
                    App.Api.SelectedDateFormat = Setting;
                    break;
                default:
                    lAccount.Lang = (Language)Setting.ID;
                    App.Api.SelectedLanguage = Setting;
                    break;
            }
            // Setting SelectedItem raises PropertyChanged, so the bound row shows the new choice;
            // nothing is sent to the server here, only in btnSave_Clicked.
            mSettings[Mode].SelectedItem = Setting;
            // Closes the SettingsList pushed in lvwSettings_ItemSelected.
            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private async void btnSave_Clicked(object sender, EventArgs e)
        {
            AccountObj lAccount = App.Api.CurrentLogin;
            bool lResult = await App.Api.UpdateAccount();
            // The alert is shown only after the update finishes, with the saved text on true and
            // the failure text on false.
            await DisplayAlert("", lResult ? lAccount.AccountSettingsSavedText : lAccount.FailedSaveAccText, lAccount.OKText);
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            PopupLoaded?.Invoke(this, null);
        }
    }

    /// <summary>
    /// A row of the account settings: its caption and the option chosen.
    /// </summary>
    public class AccountSetting : GalaSoft.MvvmLight.ViewModelBase
    {
        private BaseModel mSelectedItem;

        public int Mode { get; set; }
        public string Label { get; set; }
        public List<BaseModel> Options { get; set; }

        public BaseModel SelectedItem
        {
            get { return mSelectedItem; }
            // Raises PropertyChanged on every set, even when the value is unchanged, so a bound
            // row always refreshes.
            set
            {
                mSelectedItem = value;
                RaisePropertyChanged("SelectedItem");
            }
        }
    }
}
