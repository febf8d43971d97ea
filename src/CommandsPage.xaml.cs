/*
 * Shows a page listing device commands fetched through App.Api and sends the selected one to
 * App.Api.SelectedDevice, reporting each outcome in an alert. The constructor starts LoadPage
 * without awaiting it. LoadPage wires up the back image, fetches the commands and takes its title
 * and button texts from App.Api.CurrentLogin. Tapping back pops the modal stack, and the
 * Disappearing handler also pops it when the iOS swipe flag is set.
 */
using System;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommandsPage : ContentPage
    {
        public CommandsPage()
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);
            // LoadPage is async void, so the constructor returns before the commands arrive. Its
            // errors are caught inside it.
            LoadPage();
        }

        private async void LoadPage()
        {
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            AccountObj lAccount = App.Api.CurrentLogin;

            try
            {
                Loading.IsRunning = true;
                
                //lists view back button
                tapGestureRecognizer.Tapped += Back_Tapped;
                imgBack.GestureRecognizers.Add(tapGestureRecognizer);
                imgBack.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.BackBase64)));

                // The list is bound to ActiveCommands only when the fetch reports true. The title
                // and button texts are set either way.
                bool ret = await App.Api.GetDeviceCommands();
                if (ret == true)
                {
                    lvwCommands.ItemsSource = App.Api.ActiveCommands;
                }

                lblTitle.Text = lAccount.CommandHeaderText;
                btnSave.Text = lAccount.SendCommandText;
            }
            catch (Exception e)
            {
                ErrorHandler(e.Message + " occurred while attempting to load commands");
            }
            finally
            {
                Loading.IsRunning = false;
            }
        }

        private void ErrorHandler(string Message)
        {
            // The alert is not awaited, so the caller carries on at once.
            Application.Current.MainPage.DisplayAlert("Failed to Send Command",Message,App.Api.CurrentLogin.OKText);
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private async void btnSave_Clicked(object sender, EventArgs e)
        {
            CMResult ret;

            Commands cmd = null;

            try
            {
                Loading.IsRunning = true;
                Loading.IsVisible = true;

                AccountObj lAccount = App.Api.CurrentLogin;
                // Only a selected item that is a Commands instance counts. With no selection,
                // another item type, or no account, cmd stays null.
                if (lAccount != null && lvwCommands.SelectedItem is Commands)
                {
                    cmd = (Commands)lvwCommands.SelectedItem;
                }

                if (cmd == null)
                {
                    await Application.Current.MainPage.DisplayAlert("", lAccount.SelectCommandText, lAccount.OKText);
                    // Returning here still runs the finally block, which hides the spinner.
                    return;
                }

                // The command ID goes to whichever device is currently selected. The result's
                // Success chooses between the confirmation alert and the alert showing its
                // Message.
                ret = await App.Api.SendCommand(App.Api.SelectedDevice, cmd.CommandID);

                Loading.IsRunning = false;

                if (ret.Success == true)
                {
                    await Application.Current.MainPage.DisplayAlert("", lAccount.CommandSentText, lAccount.OKText);
                    return;
                }

                await Application.Current.MainPage.DisplayAlert("Failed to Send Command", ret.Message, lAccount.OKText);                
            }
            catch (Exception)
            {
            }
            finally
            {
                // This runs after every return and after any exception, so the spinner is cleared
                // on every path.
                Loading.IsRunning = false;
                Loading.IsVisible = false;
            }
        }

        void ContentPage_Disappearing(System.Object sender, System.EventArgs e)
        {
            // The popping happens only when the IsIOSSwipe flag is set. The count check keeps it
            // from popping an empty modal stack.
            if (ApiAccess.IsIOSSwipe == true && Application.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                //close modal
                Application.Current.MainPage.Navigation.PopModalAsync();
            }
        }
    }
}
