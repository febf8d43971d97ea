/*
 * Shows a list of settings as a modal page, where the mode picks the title and which of the
 * current login's stored values (distance units, date format or language) is preselected by ID.
 * Picking a row raises SettingChanged with the mode and the chosen item, appearing raises
 * PopupLoaded, and tapping the back image pops the modal.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class SettingsList : ContentPage
	{
		/// <summary>
		/// 0 means distance units, 1 date format and any other value language; it is also passed
		/// back with every SettingChanged.
		/// </summary>
		int mMode;

		public event SettingChangedHandler SettingChanged;
		public event EventHandler PopupLoaded;

		public SettingsList (int Mode, List<BaseModel> Settings)
		{
			InitializeComponent ();
			On<iOS> ().SetUseSafeArea (true);

			mMode = Mode;

			LoadPage (Settings);
		}

		private void LoadPage(List<BaseModel> Settings)
		{
			TapGestureRecognizer tapGest = new TapGestureRecognizer ();
			tapGest.Tapped += Back_Tapped;
			imgBack.GestureRecognizers.Add (tapGest);

			lvwSettings.ItemsSource = Settings;

			switch (mMode) 
			{
				case 0:
					lblTitle.Text = "Unit Speed";

					if (App.Api.CurrentLogin.DistanceUnits != null)
						lvwSettings.SelectedItem = Settings.Find (x => x.ID == (int)App.Api.CurrentLogin.DistanceUnits.Value);

					break;
				case 1:
					lblTitle.Text = "Date Format";

					if (App.Api.CurrentLogin.DateFormat != null) 
						lvwSettings.SelectedItem = Settings.Find (x => x.ID == (int)App.Api.CurrentLogin.DateFormat.Value);

					break;
				default:
					lblTitle.Text = "Language";

                    if (App.Api.CurrentLogin.Lang != null)
						lvwSettings.SelectedItem = Settings.Find (x => x.ID == (int)App.Api.CurrentLogin.Lang.Value);

					break;
			}
		}

		void Back_Tapped (object sender, EventArgs e)
		{
			// The pop is not awaited.
			Application.Current.MainPage.Navigation.PopModalAsync ();
		}

		void lvwSettings_ItemSelected (object sender, SelectedItemChangedEventArgs e)
		{
			// Handlers can only attach after the constructor returns, so the preselection in
			// LoadPage raises nothing, and a cleared selection fails the type check.
			if (lvwSettings.SelectedItem is BaseModel && SettingChanged != null)
				SettingChanged (mMode, (BaseModel)lvwSettings.SelectedItem);
		}

		void ContentPage_Disappearing (object sender, EventArgs e)
		{
			
		}

		void ContentPage_Appearing (object sender, EventArgs e)
		{
			if (PopupLoaded != null)
				PopupLoaded (this, null);
		}
	}
}
