/*
 * Controls which tracked device the map page shows. It can show a single device, or a combined
 * entry that plots every device at once. It also handles logout and the follow-mode toggle. A
 * choice in cmbDevices either fits the map around all devices here or hands one device to
 * SelectDevice. Both paths detach the position, alarm and icon handlers from earlier devices
 * before attaching them again, and App.Api.SelectedDevice records which single device holds them.
 * Failures are caught and passed to App.Api.ErrorHandler with a note on the step that failed.
 */
using System;
using Xamarin.Forms;

namespace GPSTracking
{
	public partial class MapPage : ContentPage
	{
		/// <summary>
		/// Cleanup runs only when App.Api.Logout() returns true. The selection handlers are
		/// detached before the lists are cleared, so clearing them does not run the selection code.
		/// Then the main page is replaced with a login page.
		/// </summary>
		private async void LSettings_LoggedOut(object sender, System.EventArgs e)
		{
			try
			{
				if (App.Api.Logout())
				{
					lvwDevices.ItemSelected -= lvwDevices_ItemSelected;
					lvwDevices.Items = null;
					cmbDevices.SelectedIndexChanged -= cmbDevices_SelectedIndexChanged;
					cmbDevices.ItemsSource = null;
					if (App.Instance.AltLoginEnabled)
					{
						Xamarin.Forms.Application.Current.MainPage = new AltLoginPage();
					}
					else
					{
						Xamarin.Forms.Application.Current.MainPage = new AltLoginPage();
					}
				}
			}
			catch (System.Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred during logout");
			}
		}

		/// <summary>
		/// Lets code with no event source take the same logout path as the settings event.
		/// </summary>
		private void LogOut()
		{
			LSettings_LoggedOut(this, System.EventArgs.Empty);
		}

		public async void Follow_Tapped(object sender, System.EventArgs e)
		{
			// Read before the switch. FollowOff moves the map only when a device is selected;
			// otherwise the mode changes and the map stays put.
			CMDevice device = App.Api.SelectedDevice;
			try
			{
				// Toggle map follow mode
				// Cycles between Follow Off, Follow On & Follow Me
				switch (mCache.Follow)
				{
					case FollowEnum.FollowOff:
						mCache.Follow = FollowEnum.FollowOn;
						if (device != null)
						{
							Xamarin.Forms.Maps.Position position = new Xamarin.Forms.Maps.Position(device.Lat, device.Lon);
							MainMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(position, Xamarin.Forms.Maps.Distance.FromMiles(1)));
						}
						break;
					case FollowEnum.FollowOn:
						// Without location permission the cycle skips FollowMe and drops straight
						// back to FollowOff.
						if (ApiAccess.LocationAllowed)
						{
							mCache.Follow = FollowEnum.FollowMe;
							// When the visible region spans exactly 90 degrees of latitude, the
							// map centers on the user with a 1-mile radius. Otherwise the current
							// visible radius is kept and only the center moves.
							if (MainMap.VisibleRegion.LatitudeDegrees == 90)
							{
								MainMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(App.Instance.CurrentLocation.Latitude, App.Instance.CurrentLocation.Longitude), Xamarin.Forms.Maps.Distance.FromMiles(1)));
							}
							else
							{
								MainMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(App.Instance.CurrentLocation.Latitude, App.Instance.CurrentLocation.Longitude), MainMap.VisibleRegion.Radius));
							}
						}
						else
						{
							mCache.Follow = FollowEnum.FollowOff;
						}
						break;
					case FollowEnum.FollowMe:
						mCache.Follow = FollowEnum.FollowOff;
						break;
				}
				// The icon is rebuilt from the base64 image App.FollowBase64 returns for the new
				// mode, and then the whole cache is written to storage.
				imgFollow.Source = Xamarin.Forms.ImageSource.FromStream(() =>
				{
					return new System.IO.MemoryStream(System.Convert.FromBase64String(App.FollowBase64(mCache.Follow)));
				});
				await App.Api.Storage.SaveToStorage(mCache);
			}
			catch (System.Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred while attempting to change follow mode");
			}
		}

		/// <summary>
		/// Reapplies the app options whenever the shown device raises AppOptionsChanged. Exceptions
		/// are reported instead of reaching the event source.
		/// </summary>
		private async void Device_AppOptionsChanged(CMDevice Device)
		{
			try
			{
				SetAppOptions(Device);
			}
			catch (System.Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred while updating map icon");
			}
		}

		private async void SelectDevice(CMDevice Device)
		{
			try
			{
				// Remove deprecated events
				CMDevice tDevice = null;
				// The previously selected device is unsubscribed first, so it stops pushing
				// updates into the map once another device is shown.
				tDevice = App.Api.SelectedDevice;
				if (tDevice != null)
				{
					tDevice.PositionChanged -= Device_PositionChanged;
					tDevice.MotionAlarmChanged -= Device_MotionAlarmChanged;
					tDevice.IconChanged -= Device_IconChanged;
					tDevice.AppOptionsChanged -= Device_AppOptionsChanged;
				}
				// The "all devices" entry gave every device the update handlers, so they are
				// removed from each one as well.
				foreach (CMDevice VisibleDevice in cmbDevices.ItemsSource)
				{
					VisibleDevice.PositionChanged -= Device_PositionChanged;
					VisibleDevice.MotionAlarmChanged -= Device_MotionAlarmChanged;
					VisibleDevice.IconChanged -= Device_IconChanged;
				}

				// Display function icons
				imgDevice.IsVisible = true;
				imgHistory.IsVisible = true;
				imgCommands.IsVisible = true;
				MapDevStatusIcons.IsVisible = true;
				// The route icon depends only on location permission here. The other icons are
				// reset to visible and then narrowed per device below.
				if (ApiAccess.LocationAllowed)
				{
					imgRoute.IsVisible = true;
				}
				else
				{
					imgRoute.IsVisible = false;
				}
				imgStreet.IsVisible = true;
				// Pins from the previous selection are removed before the new pin is added. When
				// route mode is on, SetRoute(false) also runs at this point.
				ClearMap();
				if (mCache.Route)
				{
					SetRoute(false);
				}
				// With a null device, only the icon reset and map clearing above take effect.
				if (Device != null)
				{
					// Update app-specific options
					SetAppOptions(Device);

					imgCamera.IsVisible = Device.isCamera;
					// Show device functions if allowed
					if ((Device.DeviceSettings & 131072) == 0 && !Device.AdminEnabled)
					{
						// The icon stays only if bit 131072 of DeviceSettings is set or
						// AdminEnabled is true. For example, DeviceSettings 131073 keeps it, while
						// 1 hides it unless admin is enabled.
						imgDevice.IsVisible = false;
					}
					imgHistory.IsVisible = Device.HistoryEnabled;
					imgCommands.IsVisible = Device.CommandsEnabled;
					imgFence.IsVisible = Device.FencesEnabled;
					SetAutoArmIcon(Device.MotionAlarmEnabled);

					// Set accuracy icon
					lblAccuracy.IsVisible = Device.PositionAccuracy > 0;

					// Assign selected device in the dropdown
					cmbDevices.SelectedItem = Device;

					// Inform Device when updates are available
					Device.PositionChanged += Device_PositionChanged;
					Device.MotionAlarmChanged += Device_MotionAlarmChanged;
					Device.IconChanged += Device_IconChanged;
					Device.AppOptionsChanged += Device_AppOptionsChanged;

					// Get location coordinates & set pin
					Xamarin.Forms.Maps.Position position = new Xamarin.Forms.Maps.Position(Device.Lat, Device.Lon);
					// The pin carries both the UID and the dbID of the device, plus its accuracy
					// as Radius and its PositionType.
					CMMarker pin = new CMMarker()
					{
						Type = Xamarin.Forms.Maps.PinType.Place,
						Position = position,
						Label = Device.Name,
						Address = Device.Address,
						Id = Device.UID,
						dbID = Device.dbID,
						Image = Device.MapImage,
						Radius = Device.PositionAccuracy,
						PositionType = Device.PositionType
					};
					MainMap.Pins.Add(pin);

					// Move to selected device unless following my location
					if (mCache.Follow != FollowEnum.FollowMe)
					{
						MainMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(position, Xamarin.Forms.Maps.Distance.FromMiles(1)));
					}
					// SelectedDevice is set after the handlers are attached, and it is the device
					// the next selection unsubscribes from.
					App.Api.SelectedDevice = Device;
					MapGrid.BindingContext = Device;
					DeviceGrid.IsVisible = false;
					MapGrid.IsVisible = true;

					// A single device gives the map one grid row, while the combined view spans
					// six.
					Grid.SetRowSpan(MainMap, 1);

					// Show device info pop up
					if (!String.IsNullOrEmpty(Device.DeviceInfo) && !App.Instance.HideDeviceInfo)
					{
						// The popup appears only when DeviceInfo has text and
						// App.Instance.HideDeviceInfo is false. Popup_MessageClosed handles its
						// closing.
						MessagePopup DeviceInfoPopup = new MessagePopup("Device Info", Device.DeviceInfo);
						DeviceInfoPopup.MessageClosed += Popup_MessageClosed;
						DeviceInfoPopup.Show();
					}

					// Display map fences
					if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
					{
						// Fences go onto the map only on iOS, and only when fences are switched on
						// in the cache.
						if (mCache.Fences)
						{
							MainMap.Fences = App.Api.Fences;
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred while selecting device");
			}
		}

		private async void cmbDevices_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			CMDevice tDevice = null;
			double minLat = double.MaxValue;
			double minLon = double.MaxValue;
			double maxLat = double.MinValue;
			double maxLon = double.MinValue;
			Xamarin.Forms.Maps.Position position;
			try
			{
				// Get selected device
				if (cmbDevices.SelectedItem is CMDevice) tDevice = (CMDevice)cmbDevices.SelectedItem;
				if (tDevice != null)
				{
					// A dbID of -1 marks the combined entry. Any other device goes to SelectDevice
					// at the bottom.
					if (tDevice.dbID == -1)
					{
						tDevice = App.Api.SelectedDevice;
						if (tDevice != null)
						{
							tDevice.PositionChanged -= Device_PositionChanged;
							tDevice.MotionAlarmChanged -= Device_MotionAlarmChanged;
							tDevice.IconChanged -= Device_IconChanged;
							tDevice.AppOptionsChanged -= Device_AppOptionsChanged;
						}

						// Every device-specific icon is hidden, since no single device is selected
						// in this view.
						imgArm.IsVisible = false;
						imgDevice.IsVisible = false;
						imgHistory.IsVisible = false;
						imgCommands.IsVisible = false;
						imgMessages.IsVisible = false;
						MapDevStatusIcons.IsVisible = false;
						imgRoute.IsVisible = false;
						imgStreet.IsVisible = false;
						imgCamera.IsVisible = false;
						ClearMap();
						// Every device gets the update handlers here. Each is removed first, so
						// choosing this entry again doesn't subscribe the same handler twice;
						// SelectDevice removes them all when a single device is chosen.
						foreach (CMDevice VisibleDevice in cmbDevices.ItemsSource)
						{
							// Only items with a positive dbID get pins, handlers and a share in
							// the bounds, so the -1 entry itself is skipped.
							if (VisibleDevice.dbID > 0)
							{
								VisibleDevice.PositionChanged -= Device_PositionChanged;
								VisibleDevice.MotionAlarmChanged -= Device_MotionAlarmChanged;
								VisibleDevice.IconChanged -= Device_IconChanged;
								VisibleDevice.PositionChanged += Device_PositionChanged;
								VisibleDevice.MotionAlarmChanged += Device_MotionAlarmChanged;
								VisibleDevice.IconChanged += Device_IconChanged;
								position = new Xamarin.Forms.Maps.Position(VisibleDevice.Lat, VisibleDevice.Lon);
								CMMarker pin = new CMMarker()
								{
									Type = Xamarin.Forms.Maps.PinType.Place,
									Position = position,
									Label = VisibleDevice.Name,
									Address = VisibleDevice.Address,
									Id = VisibleDevice.UID,
									dbID = VisibleDevice.dbID,
									Image = VisibleDevice.MapImage,
									Radius = VisibleDevice.PositionAccuracy,
									PositionType = VisibleDevice.PositionType
								};
								MainMap.Pins.Add(pin);
								// Get maximum/minimum lat/lon
								minLat = Math.Min(position.Latitude, minLat);
								maxLat = Math.Max(position.Latitude, maxLat);
								minLon = Math.Min(position.Longitude, minLon);
								maxLon = Math.Max(position.Longitude, maxLon);
							}
						}
						// The map spans six grid rows here; SelectDevice sets it back to one.
						Grid.SetRowSpan(MainMap, 6);
						// Get center
						double centerLat = (minLat + maxLat) / 2;
						// For pins at (10, 20) and (12, 24), the center is (11, 22). If no item
						// has a positive dbID, the bounds keep their start values and the center
						// works out to (0, 0).
						double centerLon = (minLon + maxLon) / 2;
						// Get distance of each pair of corners
						double dist1 = CMMap.GetDistance(centerLat, centerLon, minLat, minLon);
						double dist2 = CMMap.GetDistance(centerLat, centerLon, minLat, maxLon);
						double dist3 = CMMap.GetDistance(centerLat, centerLon, maxLat, minLon);
						double dist4 = CMMap.GetDistance(centerLat, centerLon, maxLat, maxLon);
						// Largest corner distance plus a margin
						double radius = Math.Max(dist1, Math.Max(dist2, Math.Max(dist3, dist4))) * 1.2;
						// Update UI
						DeviceGrid.IsVisible = false;
						MapGrid.IsVisible = true;
						// Center and Radius are stored on the map as well as used for the move.
						// Distance.FromKilometers receives the radius, so GetDistance's result is
						// taken as kilometers.
						MainMap.Radius = radius;
						MainMap.Center = new Xamarin.Forms.Maps.Position(centerLat, centerLon);
						MainMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(centerLat, centerLon), Xamarin.Forms.Maps.Distance.FromKilometers(radius)));
					}
					else
					{
						// A real device goes through SelectDevice, which also removes the handlers
						// this view added to every device.
						SelectDevice(tDevice);
					}
				}
			}
			catch (System.Exception ex)
			{
				App.Api.ErrorHandler(ex.Message + " occurred while selecting device");
			}
		}
	}
}
