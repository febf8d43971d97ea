/*
 * Shows a selected device's recorded positions for one date, either on a replay map or as a
 * time-ordered list. The constructor wires the image buttons and centers the map on the device.
 * Leaving the date picker with a new date, or flipping the filter switch, calls GetHistory, which
 * fetches the points and fills both the map and the list. mSatellite and SelDate keep the map
 * style and the last loaded date between handler calls.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HistoryPage : ContentPage
	{
		/// <summary>
		/// Flipped by MapType_Tapped and also passed to App.SatelliteBase64 to pick the icon for
		/// the current style.
		/// </summary>
		private bool mSatellite;
		/// <summary>
		/// Starts as DateTime.MinValue, so the first time the picker loses focus with any real
		/// date, history is loaded.
		/// </summary>
		private DateTime SelDate;

		public HistoryPage()
		{
			InitializeComponent();
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
			LoadPage();
		}

		private void LoadPage()
		{
			var ImageTap = new TapGestureRecognizer();
			ImageTap.Tapped += Back_Tapped;
			imgBack.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.BackBase64)));
			imgBack.GestureRecognizers.Add(ImageTap);
			ImageTap = new TapGestureRecognizer();
			ImageTap.Tapped += Report_Tapped;
			imgReport.GestureRecognizers.Add(ImageTap);
			ImageTap = new TapGestureRecognizer();
			ImageTap.Tapped += Replay_Tapped;
			imgReplay.GestureRecognizers.Add(ImageTap);
			ImageTap = new TapGestureRecognizer();
			ImageTap.Tapped += MapType_Tapped;
			imgMapType.GestureRecognizers.Add(ImageTap);
			Position position;
			// With no selected device, the map opens on 0,0 with the same 150 mile radius.
			if (App.Api.SelectedDevice == null)
			{
				position = new Position(0, 0);
			}
			else
			{
				position = new Position(App.Api.SelectedDevice.Lat, App.Api.SelectedDevice.Lon);
			}
			HistoryMap.MoveToRegion(
				MapSpan.FromCenterAndRadius(position, Distance.FromMiles(150)));
			imgMapType.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mSatellite))));
			HistoryMap.IsReplayMap = true;
		}

		private void MapType_Tapped(object sender, EventArgs e)
		{
			try
			{
				// Flipped before the map and icon are updated, so both show the new style.
				mSatellite = !mSatellite;
				if (mSatellite)
				{
					HistoryMap.MapType = MapType.Satellite;
				}
				else
				{
					HistoryMap.MapType = MapType.Street;
				}
				imgMapType.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mSatellite))));
			}
			catch (Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred while attempting to change map type");
			}
		}

		private void Report_Tapped(object sender, EventArgs e)
		{
			// Report and Replay swap views: only one of map or list is visible, and only the icon
			// for the other view is shown.
			HistoryMap.IsVisible = false;
			lvwHistory.IsVisible = true;
			imgReplay.IsVisible = true;
			imgReport.IsVisible = false;
		}

		private void Replay_Tapped(object sender, EventArgs e)
		{
			HistoryMap.IsVisible = true;
			lvwHistory.IsVisible = false;
			imgReport.IsVisible = true;
			imgReplay.IsVisible = false;
		}

		private void Back_Tapped(object sender, EventArgs e)
		{
			Application.Current.MainPage.Navigation.PopModalAsync();
		}

		private void dtpHistory_DateSelected(object sender, DateChangedEventArgs e)
		{

		}

		private async void GetHistory(DateTime ForDate)
		{
			try
			{
				Loading.IsRunning = true;
				// Clear the waypoints and the list before awaiting so neither keeps the previous
				// day's route while the request runs or if it fails.
				HistoryMap.Waypoints = null;
				lvwHistory.ItemsSource = null;
				// If History returns false, the map and list stay cleared from the lines above.
				if (await App.Api.History(App.Api.SelectedDevice, ForDate))
				{
					HistoryMap.Waypoints = App.Api.SelectedDevice.History;
					// The map always gets every point. When the switch is on, the list keeps only
					// Start and Stop messages, sorted by dt.
					if (HistoryMap.IsStartStopOnly)
					{
						lvwHistory.ItemsSource = App.Api.SelectedDevice.History
						.Where(x => x.msgtype == MessageType.Start || x.msgtype == MessageType.Stop)
						.OrderBy(x => x.dt);
					}
					else
					{
						lvwHistory.ItemsSource = App.Api.SelectedDevice.History.OrderBy(x => x.dt);
					}

					//Recenter the map
					if (HistoryMap.Waypoints.Length > 0)
					{
						// Runs only when there are points, using the map's own Center and Radius,
						// with Radius read as kilometres.
						HistoryMap.MoveToRegion(
							MapSpan.FromCenterAndRadius(HistoryMap.Center, Distance.FromKilometers(HistoryMap.Radius)));
					}
					if (App.Api.SelectedDevice.History.Length == 0)
					{
						await DisplayAlert("History", "No history found for selected date", "OK");
					}
				}
			}
			catch (Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred while attempting to get history");
			}
			finally
			{
				Loading.IsRunning = false;
			}
		}

		private void ContentPage_Appearing(object sender, EventArgs e)
		{
			// Focusing the date picker puts the date choice first; history loads only when the
			// picker loses focus.
			dtpHistory.Focus();
		}

		private void dtpHistory_Unfocused(object sender, FocusEventArgs e)
		{
			// Closing the picker on the same date sends no request, because SelDate still matches.
			if (SelDate != dtpHistory.Date)
			{
				GetHistory(dtpHistory.Date);
			}
			SelDate = dtpHistory.Date;
		}

		private void Switch_Toggled(object sender, ToggledEventArgs e)
		{
			lblFilter.Text = e.Value ? "Start/Stop" : "All";
			// Set before reloading, so GetHistory filters the list with the new setting.
			HistoryMap.IsStartStopOnly = e.Value;
			GetHistory(dtpHistory.Date);
		}

		private void ContentPage_Disappearing(object sender, EventArgs e)
		{
			// Pops only when ApiAccess.IsIOSSwipe is set and a modal page is still on the stack,
			// so an empty stack is never popped.
			if (ApiAccess.IsIOSSwipe && Application.Current.MainPage.Navigation.ModalStack.Count > 0)
			{
				Application.Current.MainPage.Navigation.PopModalAsync();
			}
		}
	}
}
