/*
 * Handles events on the main map page. The handlers open the fence, alert history, commands and
 * camera pages, toggle a route to the selected device, and filter the device list by text. They
 * also keep device pins in step with position and icon changes. The page has a device list view
 * and a map view, and Back_Tapped returns to the list while storing the map centre. A choice in
 * the device list is passed on through cmbDevices, whose selection the position handler reads to
 * decide whether to follow. mCache holds the route and follow state shared by the handlers, and
 * most handlers report exceptions through App.Api.ErrorHandler.
 */
using GPSTracking;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    public partial class MapPage : ContentPage
    {
        #region Private

        private async void MapFences_Clicked(object sender, System.EventArgs e)
        {
            try
            {
                // Fences open centred on the selected device; with no device, on the map's visible
                // centre, or on MainMap.Center before the map has a visible region.
                Coordinates C = null;

                if (App.Api.SelectedDevice == null)
                {
                    if(MainMap.VisibleRegion == null)
                    {
                        C = new Coordinates() { Latitude = MainMap.Center.Latitude, Longitude = MainMap.Center.Longitude };
                    }
                    else
                    {
                        C = new Coordinates() { Latitude = MainMap.VisibleRegion.Center.Latitude, Longitude = MainMap.VisibleRegion.Center.Longitude };
                    }
                }
                else
                {
                    C = new Coordinates() { Latitude = App.Api.SelectedDevice.Lat, Longitude = App.Api.SelectedDevice.Lon };
                }

                FencesPage FencesPage = new FencesPage(MainMap.Fences, C);
                // When the fences page reports a change, FencesUpdated reloads the map's fences
                // from App.Api.Fences.
                FencesPage.FencesUpdated += FencesUpdated;
                await Application.Current.MainPage.Navigation.PushModalAsync(FencesPage);
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while attempting to edit fences");
            }
        }

        private void FencesUpdated(object sender, EventArgs e)
        {
            // Passes the Api's fence list, not anything from the page that raised the event.
            Api_FencesUpdated(App.Api.Fences);
        }

        private async void Instructions_Clicked(object sender, EventArgs e)
        {
        }

        private async void Messages_Tapped(object sender, EventArgs e)
        {
            CMDevice D = App.Api.SelectedDevice;

            try
            {
                // With no device selected the tap does nothing.
                if (D != null)
                {
                    await Application.Current.MainPage.Navigation.PushModalAsync(new AlertHistoryPage());
                }
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while attempting to get alert history");
            }
        }

        private void Help_Tapped(object sender, EventArgs e)
        {
            CMDevice D = App.Api.SelectedDevice;

            try
            {
                // Shown only when the device has info text; closing the popup stores the
                // don't-show choice in Popup_MessageClosed.
                if (D != null && !String.IsNullOrEmpty(D.DeviceInfo))
                {
                    MessagePopup Popup = new MessagePopup("Device Info", D.DeviceInfo);
                    Popup.MessageClosed += Popup_MessageClosed;
                    Popup.Show();
                }
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while attempting to display device mode");
            }
        }

        private async void SetRoute(bool Routing)
        {
            CMDevice D = App.Api.SelectedDevice;
            List<Location> RouteList = null;

            try
            {
                // mCache.Route stores the requested state first and is reset to false when no
                // route comes back, so the icon shows off after a failed request or when no device
                // is selected.
                mCache.Route = Routing;
                if (mCache.Route)
                {
                    if (D != null)
                    {
                        // The route runs from the phone's current location to the device's last
                        // known position.
                        RouteList = await App.Api.GetRoute(App.Instance.CurrentLocation, new Coordinates() { Latitude = D.Lat, Longitude = D.Lon });
                    }

                    if (RouteList == null) { mCache.Route = false; }
                }
                // Assigning null when routing is off or failed raises RouteUpdated with null.
                MainMap.Route = RouteList;
                // The icon is rebuilt from App.RouteBase64 for the final state; the stream factory
                // runs each time the image is loaded.
                imgRoute.Source = ImageSource.FromStream(() => { return new System.IO.MemoryStream(Convert.FromBase64String(App.RouteBase64(mCache.Route))); });                
            }
            catch(Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while attempting to set route");
            }
        }

        private void StreetView_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Commas are replaced with dots so coordinates and heading formatted in a
                // comma-decimal culture still read as numbers in the query, e.g. 51,5 becomes
                // 51.5; the heading goes into cbp.
                string myMapUrl = @"http://maps.google.com/maps?q=&layer=c&cbll=" + App.Api.SelectedDevice.Lat.ToString().Replace(",", ".") + "," + App.Api.SelectedDevice.Lon.ToString().Replace(",", ".") + "&cbp=12," + App.Api.SelectedDevice.Heading.ToString().Replace(",", ".") + ",0,0,0";
                Device.OpenUri(new Uri(myMapUrl));                                
            }
            catch(Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while attempting StreetView");
            }
        }

        private void Commands_Tapped(object sender, EventArgs e)
        {
            try
            {
                CMDevice D = App.Api.SelectedDevice;

                if (D != null)
                {
                    // Devices without a command password go straight to the commands page; others
                    // first ask for the password in an EntryPopup, which Popup_PopupClosed
                    // answers.
                    if (String.IsNullOrEmpty(D.CommandPassword))
                    {
                        Application.Current.MainPage.Navigation.PushModalAsync(new CommandsPage());
                    }
                    else
                    {
                        EntryPopup Popup = new EntryPopup("Enter Command Password", "");
                        Popup.PopupClosed += Popup_PopupClosed;
                        Popup.Show();
                    }
                }
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while opening Commands");
            }
        }

        private void Camera_Tapped(object sender, EventArgs e)
        {
            try
            {
                CameraPage CPage = new CameraPage(0);
                Application.Current.MainPage.Navigation.PushModalAsync(CPage);
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while opening Camera");
            }
        }

        private async void Popup_PopupClosed(object sender, EntryPopupClosedArgs e)
        {
            AccountObj QLogin = App.Api.CurrentLogin;

            try
            {
                // Only the OK button is acted on, and the entry must equal the password exactly,
                // case included.
                if (e.Button == "OK")
                {
                    if (e.Text == App.Api.SelectedDevice.CommandPassword)
                    {
                        await Application.Current.MainPage.Navigation.PushModalAsync(new CommandsPage());
                    }
                    else
                    {
                        // The wrong-password alert takes its text from the login, so without a
                        // login nothing is shown.
                        if (QLogin != null) { await Application.Current.MainPage.DisplayAlert("", QLogin.CommandPasswordIncorrectText, QLogin.OKText); }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void ClearFilter_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Setting Text also raises txtSearch_TextChanged, which filters as well.
                txtSearch.Text = "";
                FilterDevices();
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while opening Camera");
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterDevices();
        }

        private void FilterDevices()
        {
            try
            {
                string FilterText = txtSearch.Text;

                // The clear icon shows only while there is filter text.
                imgClearFilter.IsVisible = !String.IsNullOrEmpty(FilterText);

                ObservableCollection<CMDevice> Devices;
                // With no filter the list is bound to App.Api.Devices itself, so later changes to
                // it show; a filter builds a separate snapshot that does not follow them.
                if (string.IsNullOrEmpty(FilterText))
                {
                    Devices = App.Api.Devices;
                }
                else
                {
                    Devices = new ObservableCollection<CMDevice>();
                    FilterText = FilterText.ToLower();
                    foreach (CMDevice D in App.Api.Devices)
                    {
                        // Case-insensitive substring match on name or UID, with a null value
                        // treated as empty; for example, "van" matches a device named "Van 2".
                        if ((D.Name ?? "").ToLower().Contains(FilterText) || (D.UID ?? "").ToLower().Contains(FilterText))
                        {
                            Devices.Add(D);
                        }
                    }
                }

                // Going through null makes the next assignment a change even when Devices is the
                // same collection as before.
                lvwDevices.Items = null;
                lvwDevices.Items = Devices;
            }
            catch (Exception)
            {
            }
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            if (MainMap.VisibleRegion != null)
            {
                // The visible centre is stored before the map is hidden; with no visible region,
                // the previous MapPosition stays.
                App.Api.MapPosition = new Coordinates() { Latitude = MainMap.VisibleRegion.Center.Latitude, Longitude = MainMap.VisibleRegion.Center.Longitude };
            }
            // Clearing the selection lets the same device be picked again from the list.
            lvwDevices.SelectedItem = null;
            MapGrid.IsVisible = false;
            DeviceGrid.IsVisible = true;
        }

        private void MapPin_Clicked(object sender, EventArgs e)
        {

        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
        }

        public void SetAutoArmIcon(bool Enabled)
        {
            imgArm.Source = ImageSource.FromStream(() => { return new System.IO.MemoryStream(Convert.FromBase64String(App.ArmBase64(Enabled))); });
        }

        public void SetAppOptions(CMDevice Device)
        {
            // Each bit of AppOptions shows one map button: 0x01 arm, 0x02 route, 0x04 street view,
            // 0x08 traffic, 0x10 messages, 0x20 map type; for example, 0x05 shows arm and street
            // view and hides the rest.
            imgArm.IsVisible = ((Device.AppOptions & 0x01) > 0);
            imgRoute.IsVisible = ((Device.AppOptions & 0x02) > 0);
            imgStreet.IsVisible = ((Device.AppOptions & 0x04) > 0);
            imgTraffic.IsVisible = ((Device.AppOptions & 0x08) > 0);
            imgMessages.IsVisible = ((Device.AppOptions & 0x10) > 0);
            imgMapType.IsVisible = ((Device.AppOptions & 0x20) > 0);
        }

        private void Popup_MessageClosed(object sender, MessagePopupClosedArgs e)
        {
            // Stores the popup's don't-show choice, replacing any earlier one.
            App.Instance.HideDeviceInfo = e.DontShow;
        }

        private void Device_MotionAlarmChanged(CMDevice Device)
        {
            SetAutoArmIcon(Device.MotionAlarmEnabled);
        }

        private void lvwDevices_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            CMDevice Device = null;
            try
            {
                // Anything but a device, including null, clears the selection in cmbDevices.
                if (lvwDevices.SelectedItem is CMDevice)
                {
                    Device = (CMDevice)lvwDevices.SelectedItem;
                }
                cmbDevices.SelectedItem = Device;
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred during device selection");
            }
        }

        private async void Device_IconChanged(CMDevice Device)
        {
            try
            {
                // Pins are matched by label against the device name, so the first pin with that
                // name is the one updated.
                var Pin = (CMMarker)MainMap.Pins.FirstOrDefault(x => x.Label == Device.Name);
                if (Pin != null)
                {
                    // Setting Image raises the marker's MarkerUpdated event.
                    Pin.Image = Device.MapImage;
                }
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while updating map icon");
            }
        }

        private void Device_PositionChanged(CMDevice Device)
        {
            CMDevice SelectedDevice = null;
            // The follow check needs a device selected in cmbDevices with dbID above -1; the map
            // then recentres on the pin of the device that moved.
            if (cmbDevices.SelectedItem is CMDevice)
            {
                SelectedDevice = (CMDevice)cmbDevices.SelectedItem;
            }

            try
            {
                var Pin = (CMMarker)MainMap.Pins.FirstOrDefault(x => x.Label == Device.Name);
                if (Pin != null)
                {
                    Pin.Position = new Xamarin.Forms.Maps.Position(Device.Lat, Device.Lon);
                    Pin.PositionType = Device.PositionType;
                    Pin.Address = Device.Address;
                    Pin.Radius = Device.PositionAccuracy;
                    // The accuracy label follows the last device to move and shows only when its
                    // accuracy is positive.
                    lblAccuracy.IsVisible = Device.PositionAccuracy > 0;
                    // Move is raised only after all the pin's fields are set, so listeners see the
                    // new position together with its accuracy and address.
                    Pin.Move();

                    if (mCache.Follow == FollowEnum.FollowOn)
                    {
                        if (SelectedDevice != null && SelectedDevice.dbID > -1)
                        {
                            // A visible region 90 degrees tall is replaced by a one-mile radius
                            // around the pin; any other region keeps its current radius.
                            if (MainMap.VisibleRegion.LatitudeDegrees == 90)
                            {
                                MainMap.MoveToRegion(MapSpan.FromCenterAndRadius(Pin.Position, Distance.FromMiles(1)));
                            }
                            else
                            {
                                MainMap.MoveToRegion(MapSpan.FromCenterAndRadius(Pin.Position, MainMap.VisibleRegion.Radius));
                            }
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while updating map position");
            }
        }

        private void ClearMap()
        {
            try
            {
                // When other app users are shown, only their pins (IsUser) are kept; otherwise
                // every pin is removed.
                if (App.Api.CurrentLogin.ShowOtherAppUsers)
                {
                    // Remove non Users
                    for (int i = MainMap.Pins.Count - 1; i >= 0; i--)
                    {
                        // The loop runs from the end so that removing a pin does not shift the
                        // pins still to be checked; each removal raises MapCleared through CMMap's
                        // Pins handler.
                        Pin P = MainMap.Pins[i];
                        if (P is CMMarker)
                        {
                            CMMarker M = (CMMarker)P;
                            if (!M.IsUser)
                            {
                                MainMap.Pins.Remove(P);
                            }
                        }
                    }
                }
                else
                {
                    // Clear raises a single Reset, which CMMap turns into MapCleared.
                    MainMap.Pins.Clear();
                }
            }
            catch (Exception Err)
            {
                App.Api.ErrorHandler(Err.Message + " occurred while clearing map");
            }
        }
        #endregion Private
    }
}
