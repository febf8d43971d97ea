using GalaSoft.MvvmLight.Helpers;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MapPage : ContentPage
	{
		private CacheModel mCache;
    
		private List<CMMarker> mOtherUsers;
		private byte[] mOtherUser;
    
		/// <summary>
		/// Both views share the same grid row; only DeviceGrid starts visible, MapGrid hidden.
		/// </summary>
		public MapPage()
		{
			// Must run first, or the named controls from the XAML stay null.
			InitializeComponent();
			
			// Stops lower portion On ios of tappable region from being hidden behind bottom bar
			On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);			
			
			LoadPage();
		}
		protected override bool OnBackButtonPressed()
		{
			App.Api.MapPosition = new Coordinates { Latitude = MainMap.Center.Latitude, Longitude = MainMap.Center.Longitude };

			if (lvwDevices.SelectedItem == null)
			{
				LogOut();
			}
			else
			{
				lvwDevices.SelectedItem = null;

				MapGrid.IsVisible = false;
				DeviceGrid.IsVisible = true;
			}

			return true;
		}

		private async void LoadPage()
		{
			try
			{
				// Catch debug messages
				App.Api.DebugMessage += Api_DebugMessage;

				if (App.Api.CurrentLogin.ShowOtherAppUsers)
				{
					mOtherUsers = new List<CMMarker>();

					App.Api.OtherUsersUpdated += Api_OtherUsersUpdated;
				}

				// Catch zoom updates
				App.Instance.ZoomUpdated += Instance_ZoomUpdated;

				// Main info is in data
				BindingContext = App.Api.SelectedDevice;

				lvwDevices.Items = App.Api.Devices;
				lvwDevices.ItemSelected += lvwDevices_ItemSelected;

				cmbDevices.ItemsSource = App.Api.AllDevices;
				cmbDevices.SelectedIndexChanged += cmbDevices_SelectedIndexChanged;

				// Get map info
				mCache = await App.Api.Storage.LoadFromStorage();

				TapGestureRecognizer lTap = new TapGestureRecognizer();
				lTap.Tapped += Back_Tapped;
				imgBack.GestureRecognizers.Add(lTap);
				imgBack.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.BackBase64)));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += AccountSettings_Tapped;
				imgSettings.GestureRecognizers.Add(lTap);
				imgSettings.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.AccountBase64)));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += AllDevices_Tapped;
				imgAllDevices.GestureRecognizers.Add(lTap);
				imgAllDevices.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.AllBase64)));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += DeviceSettings_Tapped;
				imgDevice.GestureRecognizers.Add(lTap);
				imgDevice.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.SettingsBase64)));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += History_Tapped;
				imgHistory.GestureRecognizers.Add(lTap);
				imgHistory.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.HistoryBase64)));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Commands_Tapped;
				imgCommands.GestureRecognizers.Add(lTap);
				imgCommands.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.CommandsBase64)));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Arm_Tapped;
				imgArm.GestureRecognizers.Add(lTap);

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Follow_Tapped;
				imgFollow.GestureRecognizers.Add(lTap);
				imgFollow.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.FollowBase64(mCache.Follow))));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += MapType_Tapped;
				imgMapType.GestureRecognizers.Add(lTap);
				imgMapType.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mCache.Satellite))));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Traffic_Tapped;
				imgTraffic.GestureRecognizers.Add(lTap);
				imgTraffic.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.TrafficBase64(mCache.Traffic))));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Route_Tapped;
				imgRoute.GestureRecognizers.Add(lTap);
				imgRoute.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.RouteBase64(mCache.Route))));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += StreetView_Tapped;
				imgStreet.GestureRecognizers.Add(lTap);

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Fences_Tapped;
				imgFence.GestureRecognizers.Add(lTap);
				imgFence.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.FenceBase64(mCache.Fences))));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Camera_Tapped;
				imgCamera.GestureRecognizers.Add(lTap);

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Messages_Tapped;
				imgMessages.GestureRecognizers.Add(lTap);
				imgMessages.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.AlertsBase64)));

				imgInterval.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.IntervalBase64)));
				imgHeading.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.HeadingBase64)));
				imgAccuracy.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.AccuracyBase64)));
				imgSpeed.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.SpeedBase64)));

				lTap = new TapGestureRecognizer();
				lTap.Tapped += Help_Tapped;
				imgHelp.GestureRecognizers.Add(lTap);
    
				txtSearch.Placeholder = App.Api.CurrentLogin.SearchText;
    
				lTap = new TapGestureRecognizer();
				lTap.Tapped += ClearFilter_Tapped;
				imgClearFilter.GestureRecognizers.Add(lTap);

				// Configure the map
				if (mCache.Satellite == true)
					MainMap.MapType = MapType.Hybrid;
				else
					MainMap.MapType = MapType.Street;

				MainMap.IsTrafficVisible = mCache.Traffic;

				// Only show fences if selected
				if (mCache.Fences == true)
					MainMap.Fences = App.Api.Fences;
				else
					MainMap.Fences = null;

				// Catch any updated fences
				App.Api.FencesUpdated += Api_FencesUpdated;

				// Show or hide the messages image
				if (App.Instance.UserMessagesEnabled == true)
				{
					MapGrid.ColumnDefinitions[4].Width = 85;

					imgMessages.IsVisible = true;
				}

				// Catch device selection ("Focus")
				MainMap.DeviceSelected += MainMap_DeviceSelected;

				// Catch text changes
				txtSearch.TextChanged += txtSearch_TextChanged;

				// Latest permission allows us to specifically turn the users location on and off on the map
				if (ApiAccess.LocationAllowed == true)
				{
					MainMap.IsShowingUser = true;
  
					App.Instance.LocationProvider = DependencyService.Get<ILocation>();

					Coordinates lLocation = await App.Instance.LocationProvider.MyLocation();

					if (lLocation.ValidCoordinates)
						App.Instance.CurrentLocation = lLocation;
					else
						App.Instance.CurrentLocation = new Coordinates { Latitude = 0, Longitude = 0 };

					// Move to coordinates
					MainMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(lLocation.Latitude, lLocation.Longitude), Distance.FromMiles(1)));
  
					App.Instance.CurrentLocationChanged += CurrentLocationChanged;
				}
			}
			catch (Exception Ex)
			{
				App.Api.ErrorHandler(Ex.Message + " occurred while loading map page");
			}
		}

		public bool ShowUser
		{
			get { return MainMap.IsShowingUser; }

			set { MainMap.IsShowingUser = value && ApiAccess.LocationAllowed; }
		}

		private void Api_FencesUpdated(List<Fence> Fences)
		{
			// Only show fences if selected
			if (mCache.Fences == true)
				MainMap.Fences = Fences;
		}
		private void Api_OtherUsersUpdated(List<AppUSerLocations> Users)
		{
			Xamarin.Forms.Maps.Position lPoint;
			CMMarker lMarker;

			try
			{
				if (Users != null)
				{
					// Find and update new user location
					foreach (AppUSerLocations User in Users)
					{
						if (User.Show == true)
						{
							lPoint = new Xamarin.Forms.Maps.Position(User.Lat, User.Lon);

							lMarker = mOtherUsers.Find(X => X.dbID == User.ID);

							if (lMarker == null)
							{
								if (mOtherUser == null)
								{
									var lAssembly = System.Reflection.Assembly.GetExecutingAssembly();

									using (var lStream = lAssembly.GetManifestResourceStream(ApiAccess.ResourceSource + "otheruser.png"))
									{
										if (lStream != null)
										{
											mOtherUser = new byte[lStream.Length];

											lStream.Position = 0;
											lStream.Read(mOtherUser, 0, (int)lStream.Length);
										}
									}
								}

								lMarker = new CMMarker
								{
									Type = PinType.Place,
									Position = lPoint,
									Label = User.Name,
									Id = User.ID,
									dbID = User.ID,
									Image = mOtherUser,
									IsUser = true
								};

								mOtherUsers.Add(lMarker);

								MainMap.Pins.Add(lMarker);
							}
							else
							{
								lMarker.Position = lPoint;
							}
						}
					}

					// Remove Other Users Not Within the Collection
					for (int i = mOtherUsers.Count - 1; i >= 0; i--)
					{
						var lMarkeri = mOtherUsers[i];

						AppUSerLocations User = Users.Find(x => x.ID == lMarkeri.dbID);

						if (User == null || User.Show == false)
						{
							MainMap.Pins.Remove(lMarkeri);

							mOtherUsers.RemoveAt(i);
						}
					}
				}
			}
			catch (Exception Ex)
			{
				App.Api.ErrorHandler(Ex.Message + " occurred while loading map page");
			}
		}
		private void Instance_ZoomUpdated(object sender, EventArgs e)
		{
			try
			{
				// Update zoom level
				foreach (CMMarker lPin in MainMap.Pins)
				{
					lPin.Update();
				}
			}
			catch (Exception)
			{
			}
		}
		private void MainMap_DeviceSelected(CMDevice Device)
		{
			// Through the picker, as a list row does: SelectDevice sets the picker, whose change
			// would select the device a second time
			cmbDevices.SelectedItem = Device;
		}
		private void Api_DebugMessage(string Message)
		{
			lblBanner.Text = Message;

			lblBanner.IsVisible = !string.IsNullOrEmpty(Message);
		}

		private void CurrentLocationChanged(Coordinates Location)
		{
			try
			{
				if (mCache.Follow == FollowEnum.FollowMe && MainMap.VisibleRegion != null)
				{
					MainMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(Location.Latitude, Location.Longitude), MainMap.VisibleRegion.Radius));
				}
			}
			catch (Exception Ex)
			{
				App.Api.ErrorHandler(Ex.Message + " occurred during location change");
			}
		}
		private void AccountSettings_Tapped(object sender, EventArgs e)
		{
			try
			{
				SettingsPage lSettings = new SettingsPage();

				lSettings.LoggedOut += LSettings_LoggedOut;

				Application.Current.MainPage.Navigation.PushModalAsync(lSettings);
			}
			catch (Exception)
			{
			}
		}
		private void AllDevices_Tapped(object sender, EventArgs e)
		{
			try
			{
				if (cmbDevices.SelectedIndex == 0)
					cmbDevices.SelectedIndex = -1;

				cmbDevices.SelectedIndex = 0;
			}
			catch (Exception)
			{
			}
		}
		private void DeviceSettings_Tapped(object sender, EventArgs e)
		{
			try
			{
				DevicePage lDevice = new DevicePage();

				Application.Current.MainPage.Navigation.PushModalAsync(lDevice);
			}
			catch (Exception)
			{
			}
		}
		private void History_Tapped(object sender, EventArgs e)
		{
			try
			{
				Application.Current.MainPage.Navigation.PushModalAsync(new HistoryPage());
			}
			catch (Exception)
			{
			}
		}
		private async void Arm_Tapped(object sender, EventArgs e)
		{
			CMDevice lDevice = App.Api.SelectedDevice;
			AccountObj lLogin = App.Api.CurrentLogin;
			bool lResult = false;

			try
			{
				if (lDevice != null && lLogin != null)
				{
					// Only allow arming when device is allowed to
					if (lDevice.AutoArmActive == true)
					{
						await Application.Current.MainPage.DisplayAlert("", lLogin.AutoArmNoChangeText, lLogin.OKText);

						return;
					}
					
					// Confirm arming
					if (lDevice.MotionAlarmEnabled)
					{
						lResult = await Application.Current.MainPage.DisplayAlert("", lLogin.ConfirmDisarm, lLogin.Yes, lLogin.No);
					}
					else
					{
						lResult = await Application.Current.MainPage.DisplayAlert("", lLogin.ConfirmArm, lLogin.Yes, lLogin.No);
					}
						
					if (lResult == true)
					{
						bool lArmed = await App.Api.ArmDevice(lDevice.dbID, !lDevice.MotionAlarmEnabled);
								
						// Update success
						if (lArmed == true)
						{
							lDevice.MotionAlarmEnabled = !lDevice.MotionAlarmEnabled;

							SetAutoArmIcon(lDevice.MotionAlarmEnabled);
						}
					}
				}
			}
			catch (Exception Ex)
			{
				App.Api.ErrorHandler(Ex.Message + " occurred while arming");
			}
		}
		private async void MapType_Tapped(object sender, EventArgs e)
		{
			try
			{
				// Change map type
				if (mCache.Satellite == false)
					MainMap.MapType = MapType.Hybrid;
				else
					MainMap.MapType = MapType.Street;

				mCache.Satellite = !mCache.Satellite;

				// Update icon
				imgMapType.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mCache.Satellite))));

				// Update saved settings
				await App.Api.Storage.SaveToStorage(mCache);
			}
			catch (Exception Ex)
			{
				App.Api.ErrorHandler(Ex.Message + " occurred while attempting to change map type");
			}
		}
		private async void Traffic_Tapped(object sender, EventArgs e)
		{
			try
			{
				mCache.Traffic = !mCache.Traffic;

				// Update icon
				MainMap.IsTrafficVisible = mCache.Traffic;

				imgTraffic.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.TrafficBase64(mCache.Traffic))));

				// Update saved settings
				await App.Api.Storage.SaveToStorage(mCache);
			}
			catch (Exception Ex)
			{
				App.Api.ErrorHandler(Ex.Message + " occurred while attempting to change traffic mode");
			}
		}
		private void Route_Tapped(object sender, EventArgs e)
		{
			SetRoute(!mCache.Route);
		}
		private async void Fences_Tapped(object sender, EventArgs e)
		{
			try
			{
				mCache.Fences = !mCache.Fences;

				if (mCache.Fences == true)
				{
					// Load fences
					if (await App.Api.GetFences())
						MainMap.Fences = App.Api.Fences;
				}
				else
				{
					MainMap.Fences = null;
				}

				// Update icon
				imgFence.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.FenceBase64(mCache.Fences))));

				// Update saved settings
				await App.Api.Storage.SaveToStorage(mCache);
			}
			catch (Exception Ex)
			{
				App.Api.ErrorHandler(Ex.Message + " occurred while attempting to change fence mode");
			}
		}
	}
}
