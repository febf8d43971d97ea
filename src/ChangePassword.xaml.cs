/*
 * Runs a modal page for changing the signed-in account's password. The constructor builds the
 * view, enables the iOS safe area and wires the back image, and labels take their text from the
 * current login. Saving compares the new and confirm fields before calling the API. Success shows
 * a message and closes the modal, while failure only shows a message.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;


namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePassword : ContentPage
    {
        public ChangePassword()
        {
            InitializeComponent();
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
			// LoadPage reads the named controls, so it must run after InitializeComponent.
			LoadPage();
		}
		private void LoadPage()
		{
			TapGestureRecognizer tap = new TapGestureRecognizer();
			AccountObj lAccount = App.Api.CurrentLogin;

			tap.Tapped += Back_Tapped;
			imgBack.GestureRecognizers.Add(tap);

			lblTitle.Text = lAccount.ChangePassword;
			btnSave.Text = lAccount.ChangePassword;
		}
		private void Back_Tapped(object sender, EventArgs e)
		{
			Application.Current.MainPage.Navigation.PopModalAsync();
		}
		private async void CMBlue_Clicked(object sender, EventArgs e)
		{
			AccountObj lAccount = App.Api.CurrentLogin;

			// Only the new and confirm fields are compared here; if they differ, the API is not
			// called.
			if(txtNew.Text != txtConfirm.Text)
			{
				await Application.Current.MainPage.DisplayAlert("", lAccount.TheNewandOldMatch, lAccount.OKText);
			}
			else
			{
				//Update the password
				bool lResult = await App.Api.UpdatePassword(txtOld.Text, txtNew.Text);

				if(lResult)
				{
					await Application.Current.MainPage.DisplayAlert("", lAccount.PasswordChangedSuccessfully, lAccount.OKText);
					// Because DisplayAlert is awaited, the page closes only after the user
					// dismisses the success alert.
					await Application.Current.MainPage.Navigation.PopModalAsync();
				}
				else
				{
					await Application.Current.MainPage.DisplayAlert("", lAccount.FailedToChangePassword, lAccount.OKText);
				}
			}
		}

		private void ContentPage_Disappearing(object sender, EventArgs e)
		{
			if (ApiAccess.IsIOSSwipe)
			{
				// When the iOS swipe flag is set, another modal is popped only if more than one is
				// on the stack.
				if (Application.Current.MainPage.Navigation.ModalStack.Count > 1)
				{
					Application.Current.MainPage.Navigation.PopModalAsync();
				}
			}
		}

		private void ContentPage_Appearing(object sender, EventArgs e)
		{
			// The null check is needed because raising an event with no subscribers would throw.
			if (this.PopupLoaded != null)
			{
				this.PopupLoaded(this, null);
			}
		}

		public event EventHandler PopupLoaded;
	}


}
