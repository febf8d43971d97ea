/*
 * Fills a form from the selected device, with labels from the logged-in account. On Save it copies
 * every field back onto that same device object before sending it with UpdateDevice, then shows a
 * saved or failed message.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    /// <summary>
    /// Edits the selected device's name, daylight saving, low battery level, maximum speed, notes
    /// and alert contacts.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevicePage : ContentPage
    {
        public DevicePage()
        {
            InitializeComponent();
            LoadPage();
        }

        private void LoadPage()
        {
            AccountObj lAccount = App.Api.CurrentLogin;
            CMDevice lDevice = App.Api.SelectedDevice;
            TapGestureRecognizer lTap = new TapGestureRecognizer();
            lTap.Tapped += Back_Tapped;
            imgBack.GestureRecognizers.Add(lTap);

            lblTitle.Text = lAccount.DeviceSettingsText;
            lblName.Text = lAccount.NameText;
            lblDST.Text = lAccount.DSTText;
            lblLowBatt.Text = lAccount.LowBattTxt;
            lblMaxSpeed.Text = lAccount.MaxSpeedTxt;
            lblNotes.Text = lAccount.NotesTxt;
            lblContact1.Text = lAccount.AlertCont1Text;
            lblContact2.Text = lAccount.AlertCont2Text;
            lblContact3.Text = lAccount.AlertCont3Text;
            txtContact1.Placeholder = txtContact2.Placeholder = txtContact3.Placeholder = lAccount.EnterContactPlaceholder;
            btnSave.Text = lAccount.SaveText;

            txtName.Text = lDevice.Name;
            chkDST.IsToggled = lDevice.DSTEnabled;
            // Numbers are written with ToString and read back with int.TryParse.
            txtLowBatt.Text = lDevice.LowBatteryLevel.ToString();
            txtMaxSpeed.Text = lDevice.MaxSpeed.ToString();
            txtNotes.Text = lDevice.Notes;
            // The contact fields stay empty when the device has no AlertContacts.
            txtContact1.Text = lDevice.AlertContacts?.Contact1;
            txtContact2.Text = lDevice.AlertContacts?.Contact2;
            txtContact3.Text = lDevice.AlertContacts?.Contact3;
        }

        private async void btnSave_Clicked(object sender, EventArgs e)
        {
            AccountObj lAccount = App.Api.CurrentLogin;
            CMDevice lDevice = App.Api.SelectedDevice;
            int lLowBatt, lMaxSpeed;
            // Text that does not parse, such as empty or decimal input, leaves 0, and that 0 is
            // then saved as the level or speed.
            int.TryParse(txtLowBatt.Text, out lLowBatt);
            int.TryParse(txtMaxSpeed.Text, out lMaxSpeed);

            // A failed save is put right by the next poll, which brings the server's values back.
            lDevice.Name = txtName.Text;
            lDevice.DSTEnabled = chkDST.IsToggled;
            lDevice.LowBatteryLevel = lLowBatt;
            lDevice.MaxSpeed = lMaxSpeed;
            lDevice.Notes = txtNotes.Text;
            if (lDevice.AlertContacts == null)
            {
                // Created on the first save so the three contacts have somewhere to go; the device
                // keeps this object afterwards.
                lDevice.AlertContacts = new AlertContacts();
            }
            lDevice.AlertContacts.Contact1 = txtContact1.Text;
            lDevice.AlertContacts.Contact2 = txtContact2.Text;
            lDevice.AlertContacts.Contact3 = txtContact3.Text;

            // The device object was already changed above, so the edits stay in memory whatever
            // this call returns.
            bool lResult = await App.Api.UpdateDevice(lDevice);
            await DisplayAlert("", lResult ? lAccount.DevSettingsSavedText : lAccount.FailedSaveDevText, lAccount.OKText);
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }
    }
}
