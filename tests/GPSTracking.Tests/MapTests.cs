/*
 * Exercises the map page's device list and live map through the driver. It covers polling of
 * device and phone positions, search and selection, map options kept over a restart, the route,
 * street view, arming, device info, other users' markers, and log out. SignedIn signs a new Phone
 * in, and Loaded waits until imgFollow has a stream image, taken as the sign that the stored map
 * options have been read. OnServer runs work on the server's State under its Sync lock and hands
 * back a result. Many checks wait up to 8, because server changes reach the app only on a later
 * poll.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using TrackingServer;
using Color = Xamarin.Forms.Color;
using Label = Xamarin.Forms.Label;
using Xunit;

namespace GPSTracking.Tests
{
    /// <summary>
    /// MapPage's device list and live map, from the launcher against the server stand-in.
    /// </summary>
    public class MapTests
    {
        private static Phone SignedIn()
        {
            return Loaded(new Phone().SignIn());
        }

        // The map page has read its stored map options (it sets imgFollow from them).
        private static Phone Loaded(Phone Phone)
        {
            // Until the options are read, imgFollow may be missing or have no source, hence the
            // as-cast and the null-conditional access.
            Assert.True(Phone.Device.WaitFor(() => (Phone.Device.TopPage.FindByName("imgFollow") as Xamarin.Forms.Image)?.Source is Xamarin.Forms.StreamImageSource));
            return Phone;
        }

        private static T OnServer<T>(Phone Phone, System.Func<State, T> Work)
        {
            lock (Phone.Server.State.Sync)
            {
                // The lock is held while Work runs, so server requests that need it wait
                // meanwhile; the route test relies on this to hold answers back.
                return Work(Phone.Server.State);
            }
        }

        private static string Text(Phone Phone) => Phone.Device.Screen();

        [Fact]
        public async Task LiveRefresh_FollowsTheServer_StopsAsleep_AndAFailedPollShowsTheBanner()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            device.Select("lvwDevices", 3);
            OnServer(phone, s =>
            {
                // The van gets a new latitude and status, and a copy is added as device 105, so
                // one poll has to carry both a changed device and a new one.
                Device van = s.Device(101);
                van.Lat = 51.51;
                van.StatusText = "Parked";
                // A JSON round trip with the wire options copies the van, so changing the copy's
                // id and name leaves the van itself unchanged.
                Device boat = JsonSerializer.Deserialize<Device>(JsonSerializer.Serialize(van, Wire.Options), Wire.Options);
                boat.DbID = 105;
                boat.Name = "Boat 5";
                s.DevicesOf(1).Add(boat);
                // The result is unused; it exists only because OnServer returns one.
                return 0;
            });
            // The moved marker appears only after the next poll, so it is awaited for up to 8.
            Assert.True(device.WaitForText("marker \"Van 1\" 51.510000,-0.124600", 8), Text(phone));
            Assert.Contains("- Label \"Parked\"", Text(phone));
            device.Pick("cmbDevices", "Boat 5");
            Assert.Contains("marker \"Boat 5\"", Text(phone));
            device.Tap("imgBack");
            // The new device appears in the list as row 4, after the four existing devices.
            Assert.Contains("4: imageMain \"device icon\" | textName \"Boat 5\" | imageStatus circle5cb85c | textStatus \"Parked\"", Text(phone));

            // While the app sleeps, a latitude of 99 set on the server for the phone stays 99 for
            // six seconds, so no poll is sent; after Resume, a poll overwrites it with the phone's
            // own position.
            device.Sleep();
            // The one-second pause lets a poll already under way finish before the marker value is
            // set.
            device.Wait(1);
            OnServer(phone, s => s.Phone(1).Lat = 99);
            device.Wait(6);
            Assert.Equal(99, OnServer(phone, s => s.Phone(1).Lat));
            device.Resume();
            Assert.True(device.WaitFor(() => OnServer(phone, s => s.Phone(1).Lat) != 99, 8));

            // The polls reuse their connections to the server instead of opening one each.
            device.Wait(5);
            Assert.InRange(OnServer(phone, s => s.Phone(1).Connections.Count), 1, 2);

            // Disposing the server makes the next poll fail, and the banner must appear within 8.
            await phone.Server.DisposeAsync();
            Assert.True(device.WaitForText("lblBanner Label \"Failed to communicate", 8), Text(phone));
        }

        [Fact]
        public void DeviceList_SearchFilters_ARowSelectsItsDevice_AndTheClearIconResets()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            // Typed in capitals, the search still finds Car 2, and Car 2 is the only row.
            device.Type("txtSearch", "CAR");
            string screen = Text(phone);
            Assert.Contains("0: imageMain \"device icon\" | textName \"Car 2\" | imageStatus circlef0ad4e | textStatus \"Stopped\" | textAddress \"Waterloo Road, London SE1\" | GPSAccuracyText \"35m\"", screen);
            Assert.DoesNotContain("1: ", screen);
            device.Select("lvwDevices", 0);
            // OK closes the info dialog that Car 2 opens when it is selected.
            device.Press("OK");
            // The device picker now shows Car 2 as its selected entry.
            Assert.Contains("*2 Car 2", Text(phone));
            device.Tap("imgBack");
            // The clear icon empties the search, so Van 1 returns to row 3 and the icon itself
            // disappears.
            device.Tap("imgClearFilter");
            Assert.Contains("3: imageMain \"device icon\" | textName \"Van 1\"", Text(phone));
            Assert.DoesNotContain("imgClearFilter", Text(phone));
        }

        [Fact]
        public void SelectDevice_FromRowPickerInfoWindowAndAll_BindsTheMapGrid()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            device.Select("lvwDevices", 0);
            string screen = Text(phone);
            Assert.Contains("*1 Bike 3", screen);
            // Selecting a device binds the grid and draws its 450 m accuracy circle, which matches
            // the 450m label.
            Assert.Contains("shape 1: circle 51.507900,-0.087700 radius 450 m", screen);
            Assert.Contains("marker \"Bike 3\" 51.507900,-0.087700 \"London Bridge, London EC4\" icon \"device icon\" 128x128", screen);
            Assert.Contains("- CMLabel \"0kph\"", screen);
            Assert.Contains("- CMLabel \"W\"", screen);
            Assert.Contains("- CMLabel \"450m\"", screen);
            Assert.Contains("- CMLabel \"12h\"", screen);
            // The expired subscription label is red, while the later expiry after the Van 1 pick
            // is green.
            Assert.Equal(Color.FromHex("#d9534f"), device.Find<Label>("Subscription expired 01/11/2026").BackgroundColor);

            device.Pick("cmbDevices", "Van 1");
            Assert.Contains("marker \"Van 1\" 51.500700,-0.124600", Text(phone));
            Assert.Equal(Color.FromHex("#5cb85c"), device.Find<Label>("Subscription expires 01/06/2099").BackgroundColor);

            // "All": every device's marker, the map fitted around them
            device.Pick("cmbDevices", "All");
            // Markers whose titles end in " phone" are users' phones, so they are left out of the
            // device check.
            var map = device.Maps.Single();
            var markers = device.OnUi(() => map.Markers.Where(m => !m.Title.EndsWith(" phone")).ToList());
            Assert.Equal(new[] { "Bike 3", "Car 2", "Trailer 4", "Van 1" }, markers.Select(m => m.Title).OrderBy(t => t));
            var camera = device.OnUi(() => map.Camera);
            // Every device marker lies within the camera's south-west to north-east bounds, so the
            // map is fitted around all of them.
            Assert.All(markers, m => Assert.InRange(m.Position.Latitude, camera.Southwest.Latitude, camera.Northeast.Latitude));
            Assert.All(markers, m => Assert.InRange(m.Position.Longitude, camera.Southwest.Longitude, camera.Northeast.Longitude));

            // Tapping Car 2's marker and then its info window selects Car 2 with a single dialog
            // and leaves one Car 2 marker, not two.
            device.Marker("Car 2");
            device.Info("Car 2");
            Assert.Single(device.Dialogs);
            screen = Text(phone);
            Assert.Contains("*2 Car 2", screen);
            Assert.Single(device.OnUi(() => map.Markers.Where(m => m.Title == "Car 2").ToList()));

            device.Press("OK");
            // After "All", another device's updates leave the single device's map alone.
            OnServer(phone, s => s.Device(104).MotionAlarmEnabled = true);
            // Device 104 being armed on the server reaches App.Api through polling, while the Car
            // 2 page still shows disarmed.
            Assert.True(device.WaitFor(() => device.OnUi(() => App.Api.Devices.Single(x => x.dbID == 104).MotionAlarmEnabled), 8));
            Assert.Contains("imgArm Image \"disarmed\"", Text(phone));
            device.Tap("imgBack");
            // Back returns to the native device list.
            Assert.Contains("lvwDevices NativeListView", Text(phone));
        }

        [Fact]
        public void MapOptions_AreKeptOverARestart_FollowCyclesOnMeOff_AndIconZoomRescales()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            device.Select("lvwDevices", 3);
            // Each tap saves the options; a person's taps come further apart than the driver's.
            foreach (string lOption in new[] { "imgMapType", "imgTraffic", "imgFollow" })
            {
                device.Tap(lOption);
                device.Wait(0.5);
            }
            // After the restart, a fresh sign-in must find the stored options: hybrid, traffic on
            // and follow on.
            phone.Restart();
            device = Loaded(phone.SignIn()).Device;
            device.Select("lvwDevices", 3);
            string screen = Text(phone);
            Assert.Contains("hybrid, traffic on", screen);
            Assert.Contains("imgFollow Image \"follow on\"", screen);

            // A GPS fix gives follow-me a position, so the next tap moves follow from on to me and
            // centres the camera there; one more tap turns it off.
            device.Gps(51.49, -0.1);
            device.Tap("imgFollow");
            Assert.Contains("imgFollow Image \"follow me\"", Text(phone));
            Assert.Contains("camera 51.490000,-0.100000", Text(phone));
            device.Tap("imgFollow");
            Assert.Contains("imgFollow Image \"follow off\"", Text(phone));

            Assert.True(device.WaitForText("marker \"Alice phone\" 51.501000,-0.141000 icon \"other user\" 128x128", 8));
            device.Tap("imgBack");
            device.Tap("imgSettings");
            Assert.True(device.WaitForText("*2 100%"));
            // Icons are 128x128 at 100%, so picking 150% gives 128 × 1.5 = 192, and both user and
            // device icons are checked at 192x192.
            device.Pick("cmbMapIcon", "150%");
            device.Tap("imgBack");
            device.Select("lvwDevices", 3);
            screen = Text(phone);
            Assert.Contains("marker \"Alice phone\" 51.501000,-0.141000 icon \"other user\" 192x192", screen);
            Assert.Contains("icon \"device icon\" 192x192", screen);
        }

        [Fact]
        public void PhoneLocation_GoesWithThePoll_AndTheRouteRunsFromItToTheDevice()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            // A phone whose numbers have a decimal comma sends its coordinates all the same.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            // The default culture is reset in finally, so threads started later in other tests do
            // not inherit decimal commas.
            try
            {
                device.Gps(51.5, -0.12);
                // The phone's position reaches the server on a poll, so this waits up to 8 for the
                // exact values.
                Assert.True(device.WaitFor(() => OnServer(phone, s => s.Phone(1).Lat == 51.5 && s.Phone(1).Lon == -0.12), 8));
                device.Select("lvwDevices", 3);
                device.Tap("imgRoute");
                Assert.True(device.WaitForText("imgRoute Image \"route on\""), Text(phone));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            // The route is a single polyline that starts at the phone's position and ends at Van
            // 1's.
            var line = device.OnUi(() => device.Maps.Single().Polylines.Single());
            Assert.Equal("51.500000,-0.120000", line.Points.First().ToString());
            Assert.Equal("51.500700,-0.124600", line.Points.Last().ToString());
            device.Tap("imgRoute");
            Assert.Contains("imgRoute Image \"route off\"", Text(phone));
            Assert.DoesNotContain(" line ", Text(phone));

            // On, off and on while the server is slow to answer: one line, gone with the next tap.
            lock (phone.Server.State.Sync)
            {
                // Holding the server's lock keeps answers back while three taps turn the route on,
                // off and on; once the lock is released, only one line may be drawn.
                device.Tap("imgRoute", 3);
            }
            Assert.True(device.WaitForText("imgRoute Image \"route on\""), Text(phone));
            // The pause lets any late answers to the held requests arrive before the final tap,
            // which must then remove the line.
            device.Wait(1);
            device.Tap("imgRoute");
            Assert.DoesNotContain(" line ", Text(phone));
        }

        [Fact]
        public void StreetView_OpensTheDevicesPosition_AndArmAsksThenArms_ButNotAnAutoArmedDevice()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            device.Select("lvwDevices", 3);
            device.Tap("imgStreet");
            // The opened URI carries Van 1's coordinates as the marker shows them.
            Assert.Equal("http://maps.google.com/maps?q=&layer=c&cbll=51.5007,-0.1246&cbp=12,90,0,0,0", device.OpenedUris.Single());

            device.Pick("cmbDevices", "Car 2");
            // Car 2 opens its info dialog when picked, so it is closed first.
            device.Press("OK");
            Assert.Contains("imgArm Image \"disarmed\"", Text(phone));
            device.Tap("imgArm");
            Assert.Contains("alert \"\": \"Arm this device?\" [Yes] [No]", Text(phone));
            device.Press("Yes");
            Assert.True(device.WaitForText("imgArm Image \"armed\""), Text(phone));
            // Answering Yes arms device 102 on the server.
            Assert.True(OnServer(phone, s => s.Device(102).MotionAlarmEnabled));

            device.Pick("cmbDevices", "Bike 3");
            device.Tap("imgArm");
            // Bike 3 uses auto-arm, so tapping arm only shows a notice, and the server's alarm and
            // the armed icon stay as they were.
            Assert.Contains("Auto-arm is active on this device", Text(phone));
            device.Press("OK");
            Assert.True(OnServer(phone, s => s.Device(103).MotionAlarmEnabled));
            Assert.Contains("imgArm Image \"armed\"", Text(phone));
        }

        [Fact]
        public void DeviceInfo_ShowsOnSelectAndFromHelp_AndDontShowIsKept()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            device.Select("lvwDevices", 1);
            Assert.Contains("dialog \"Device Info\": \"Battery replaced on 01/12/2026. Next service due March 2027.\" switch \"Don't show this again\" off [OK]", Text(phone));
            // "-" names the dialog's switch. Turning it on before OK stores the choice, so
            // selecting the same row again shows no dialog, while imgHelp still opens it.
            device.Toggle("-");
            device.Press("OK");
            device.Tap("imgBack");
            device.Select("lvwDevices", 1);
            Assert.Empty(device.Dialogs);
            device.Tap("imgHelp");
            Assert.Contains("dialog \"Device Info\"", Text(phone));
        }

        [Fact]
        public void OtherUsers_AppearMoveAndGo_WithTheServersList()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            device.Select("lvwDevices", 3);
            Assert.True(device.WaitForText("marker \"Bob phone\" 51.508000,-0.100000 icon \"other user\"", 8), Text(phone));
            OnServer(phone, s =>
            {
                // The first other user is moved and the second removed on the server, so the next
                // poll must move one marker and drop the other.
                s.OtherUsers[1][0].Lat = 51.52;
                s.OtherUsers[1].RemoveAt(1);
                return 0;
            });
            Assert.True(device.WaitForText("marker \"Alice phone\" 51.520000,-0.141000", 8), Text(phone));
            Assert.DoesNotContain("Bob phone", Text(phone));
        }

        [Fact]
        public void LogOut_FromTheSettingsPage_ShowsTheLoginPage_AndStopsTheRefresh()
        {
            using var phone = SignedIn();
            var device = phone.Device;
            device.Tap("imgSettings");
            device.Tap("btnLogout");
            Assert.Contains("[AltLoginPage]", Text(phone));
            // After logout, a latitude of 99 set on the server stays for six seconds, which shows
            // polling has stopped; CurrentLogin is cleared as well.
            device.Wait(1);
            OnServer(phone, s => s.Phone(1).Lat = 99);
            device.Wait(6);
            Assert.Equal(99, OnServer(phone, s => s.Phone(1).Lat));
            Assert.Null(App.Api.CurrentLogin);
        }
    }
}
