/*
 * Checks that fences appear on a device's map once shown, and that the shown choice is kept over a
 * restart. It also checks that the fence editor creates, deletes and reshapes fences on the
 * server. The helpers build on one another in order. SelectVan waits and selects row 3. ShowFences
 * then turns fences on and waits for the icon to confirm it. OpenEditor goes back from the map
 * through settings into the fences page. Server fences are seeded or checked under State.Sync, and
 * the driver's map objects are read to see what the renderer drew.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace GPSTracking.Tests
{
    /// <summary>
    /// Fences on the map, and the fence editor the renderer draws and edits.
    /// </summary>
    public class FenceTests
    {
        // Van 1's map, after the map page has settled as a person sees it.
        static Phone SelectVan(Phone phone)
        {
            // The wait comes before the row tap so the tap reaches a map page that has finished
            // loading.
            phone.Device.Wait(1);
            phone.Device.Select("lvwDevices", 3);
            return phone;
        }

        static Phone ShowFences(Phone phone)
        {
            SelectVan(phone);
            // Fences start hidden, and the icon text is awaited both before and after the tap, so
            // the tap always lands on a settled state.
            Assert.True(phone.Device.WaitForText("imgFence Image \"fences off\""), phone.Device.Screen());
            phone.Device.Tap("imgFence");
            Assert.True(phone.Device.WaitForText("imgFence Image \"fences on\""), phone.Device.Screen());
            return phone;
        }

        static void OpenEditor(Phone phone)
        {
            phone.Device.Tap("imgBack");
            phone.Device.Tap("imgSettings");
            // The settings page is waited for by its fences button before that button is tapped.
            Assert.True(phone.Device.WaitForText("btnFences CMBlue"), phone.Device.Screen());
            phone.Device.Tap("btnFences");
            Assert.True(phone.Device.WaitForText("[FencesPage]"), phone.Device.Screen());
        }

        [Fact]
        public void ShowFences_DrawsCirclePolygonAndPoint_TapShowsTheName_AndTheChoiceIsKept()
        {
            using var phone = new Phone();
            lock (phone.Server.State.Sync)
            {
                // A fence whose path has a single point is seeded before sign-in and is expected
                // to be drawn as a named marker, not as a shape.
                phone.Server.State.Fences.Add(new TrackingServer.Fence { DBID = 3, AccountID = 1, Name = "Gate",
                    Path = new List<TrackingServer.Location> { new TrackingServer.Location { Latitude = 51.5, Longitude = -0.12 } } });
            }
            ShowFences(phone.SignIn());
            // The polygon appears only after loading, so it is awaited; the circle and the marker
            // are then checked in a single screen dump.
            Assert.True(phone.Device.WaitForText("polygon 51.511000,-0.176000"), phone.Device.Screen());
            string screen = phone.Device.Screen();
            Assert.Contains("circle 51.500700,-0.124600 radius 250 m fill #66FF0000 clickable", screen);
            Assert.Contains("marker \"Gate\" 51.500000,-0.120000", screen);
            // Tapping shape 2 shows that fence's name as the only dialog.
            phone.Device.Shape(2);
            Assert.Equal("Depot", phone.Device.Dialogs.Single().Message);
            phone.Device.Press("OK");

            // After the restart, imgFence is never tapped, yet the polygon is drawn, which shows
            // that the on choice was stored.
            phone.Restart();
            SelectVan(phone.SignIn());
            Assert.True(phone.Device.WaitForText("polygon 51.511000,-0.176000"), phone.Device.Screen());
        }

        [Fact]
        public void EditFences_NewFenceIsSavedWithItsDevice_DeleteAsksFirst_AndTheMainMapFollows()
        {
            using var phone = ShowFences(new Phone().SignIn());
            var d = phone.Device;
            var state = phone.Server.State;
            // Reads the fence names on the main page's map on the UI thread, to see whether edits
            // made in the editor reach that map.
            IEnumerable<string> OnMainMap() => d.OnUi(() => ((CMMap)d.App.MainPage.FindByName("MainMap")).Fences.Select(f => f.Name).ToList());
            OpenEditor(phone);
            // A fence is selected in the expanded list first; the new fence then starts as a 100 m
            // circle at the centre shown.
            d.Tap("imgExpand");
            d.Select("lvwFences", 1);
            d.Tap("imgNew");
            Assert.Contains("circle 51.507000,-0.164500 radius 100 m", d.Screen());
            d.Type("txtName", "Yard");
            d.Pick("cmbAddDevice", "Van 1");
            d.Tap("Save Fence");
            Assert.True(d.WaitForText("Fence successfully created"), d.Screen());
            d.Press("OK");
            lock (state.Sync)
            {
                var yard = state.Fences.Single(f => f.Name == "Yard");
                // The editor's 100 m is saved as 0.1, compared to six places, and the device
                // picked is saved by its id, 101.
                Assert.Equal(0.1, yard.Radius, 6);
                Assert.Equal(new[] { "101" }, yard.AppliesToDevices);
            }
            Assert.True(d.WaitFor(() => OnMainMap().Contains("Yard")));

            d.Tap("imgExpand");
            // Row 2 is the fence created above.
            d.Select("lvwFences", 2);
            d.Tap("btnDelete");
            Assert.Equal("Are you sure you want to delete fence 'Yard'", d.Dialogs.Single().Message);
            d.Press("Confirm");
            Assert.True(d.WaitForText("Fence successfully deleted"), d.Screen());
            d.Press("OK");
            lock (state.Sync)
            {
                Assert.DoesNotContain(state.Fences, f => f.Name == "Yard");
            }
            // The form moves on to the last fence left, and the main map drops the deleted one.
            Assert.True(d.WaitForText("txtName CMBorderTextbox \"Hyde Park\""), d.Screen());
            Assert.True(d.WaitFor(() => !OnMainMap().Contains("Yard")));

            // Leaving the editor goes back to the settings page it came from.
            d.Tap("imgBack");
            Assert.True(d.WaitForText("[SettingsPage]"), d.Screen());
        }

        [Fact]
        public void FenceEditing_ResizeFromAHandle_CornerFromAMidPoint_AndTheCircleSwitchInMetres()
        {
            using var phone = new Phone();
            lock (phone.Server.State.Sync)
            {
                // All fences are cleared, so the single fence saved at the end is the one created
                // in this test.
                phone.Server.State.Fences.Clear();
            }
            var d = ShowFences(phone.SignIn()).Device;
            OpenEditor(phone);
            d.Tap("imgNew");
            // The drags below are placed relative to the new circle's centre.
            var centre = d.Maps[0].Circles.Single().Center;
            // Moving the handle 0.0045 degrees north gives about 500 m, since a degree of latitude
            // is roughly 111 km: 0.0045 × 111,000 ≈ 500, hence the range 495 to 505.
            d.Drag("Resize", centre.Latitude + 0.0045, centre.Longitude);
            Assert.InRange(d.Maps[0].Circles.Single().Radius, 495, 505);

            // With the circle switch off, the fence becomes a four-corner polygon, and dragging
            // the mid-point handle "Point 0.5" adds a fifth corner.
            d.Toggle("chkCircle");
            Assert.Equal(4, d.Maps[0].Polygons.Single().Points.Count);
            d.Drag("Point 0.5", centre.Latitude + 0.001, centre.Longitude + 0.0005);
            Assert.Equal(5, d.Maps[0].Polygons.Single().Points.Count);
            // A phone in a language that writes decimals with a comma adds the corner too.
            var culture = d.OnUi(() => CultureInfo.CurrentCulture);
            d.OnUi(() => CultureInfo.CurrentCulture = new CultureInfo("de-DE"));
            d.Drag("Point 1.5", centre.Latitude + 0.0005, centre.Longitude + 0.0015);
            d.OnUi(() => CultureInfo.CurrentCulture = culture);
            Assert.Equal(6, d.Maps[0].Polygons.Single().Points.Count);
            // Switching back to a circle sets the radius to 100 m again.
            d.Toggle("chkCircle");
            Assert.Equal(100, d.Maps[0].Circles.Single().Radius, 3);

            // The switch itself sets the radius when a new fence starts while edit mode is on.
            d.Toggle("chkCircle");
            // btnEdit is tapped twice, leaving edit mode on with the circle switch off, before
            // imgNew starts a fence.
            d.Tap("btnEdit");
            d.Tap("btnEdit");
            d.Tap("imgNew");
            Assert.Equal(100, d.Maps[0].Circles.Single().Radius, 3);
            d.Type("txtName", "Yard");
            d.Tap("Save Fence");
            Assert.True(d.WaitForText("Fence successfully created"), d.Screen());
            lock (phone.Server.State.Sync)
            {
                // Only one fence exists, so Single finds the saved one; its 100 m is stored as
                // 0.1.
                Assert.Equal(0.1, phone.Server.State.Fences.Single().Radius, 6);
            }
        }
    }
}
