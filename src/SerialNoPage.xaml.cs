/*
 * Shows the device serial number and lets the user edit its friendly name on the server, closing
 * this modal page on a successful save or on cancel.
 */
using System;
using Xamarin.Forms;

namespace GPSTracking
{
	public partial class SerialNoPage : ContentPage
	{
		public SerialNoPage()
		{
			InitializeComponent();
			// LoadPage is not awaited, so the constructor returns before the name is fetched and
			// txtName stays empty until it arrives.
			LoadPage();
		}

		async void LoadPage()
		{
			lblSerial.Text = ApiAccess.SerialNo;
			txtName.Text = await App.Api.GetFriendlyName();
		}

		async void Update_Clicked(object sender, EventArgs e)
		{
			bool res = await App.Api.SetFriendlyName(txtName.Text);
			if (res)
			{
				await App.Current.MainPage.Navigation.PopModalAsync();
			}
			else
			{
				lblError.Text = "Unable to reach server. Please check your network settings.";
			}
		}

		async void Cancel_Clicked(object sender, EventArgs e)
		{
			await App.Current.MainPage.Navigation.PopModalAsync();
		}
	}
}
