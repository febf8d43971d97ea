/*
 * Drives the signed-in app through three jobs opened from a selected device's map page: a day's
 * history, a command sent behind a password, and live camera channels. Each test signs in a fresh
 * Phone and selects a row of lvwDevices through Select. It then taps through the driver and checks
 * the screen text, the drawn maps or the server's state. Server state is only read or changed
 * under State.Sync. Later steps in each test rely on where the earlier steps left the page, so
 * their order matters.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LibVLCSharp.Forms.Shared;
using Xamarin.Forms;
using Xunit;

namespace GPSTracking.Tests
{
    /// <summary>
    /// History, commands and live camera, opened from the map page of a selected device.
    /// </summary>
    public class DeviceJobsTests
    {
        // Selects a device once the map page has loaded its cache (a tap before that is lost).
        static DeviceStandIn.Driver Select(Phone phone, int row)
        {
            // The all-devices image appearing is the sign that the cache is loaded, and the screen
            // dump is the failure message if it never appears.
            Assert.True(phone.Device.WaitForText("imgAllDevices Image \"all\""), phone.Device.Screen());
            phone.Device.Select("lvwDevices", row);
            return phone.Device;
        }

        [Fact]
        public async Task History_DrawsAndFitsTheDay_ListsIt_FiltersStartStop_AndSaysWhenEmpty()
        {
            using var phone = new Phone().SignIn();
            // Row 3 is the device with history on the chosen day; the camera test uses the same
            // row for its channels.
            var d = Select(phone, 3);
            d.Tap("imgHistory");
            d.Date("dtpHistory", new DateTime(2026, 12, 11));
            // The history is fetched after the date changes, so this waits for the three markers
            // instead of asserting at once.
            Assert.True(d.WaitFor(() => d.Maps[0].Markers.Count() == 3), d.Screen());
            var map = d.OnUi(() => d.Maps[0]);
            Assert.Equal(new[] { "start", "heading", "stop" }, d.OnUi(() => map.Markers.Select(m => m.Icon.Title).ToArray()));
            // Two circles are drawn alongside the three markers.
            Assert.Equal(2, d.OnUi(() => map.Circles.Count()));
            // The centre comes from fitting the day's points, not from one marker, so it is
            // compared to four decimal places.
            Assert.Equal(51.5043, map.Camera.Center.Latitude, 4);
            Assert.Equal(-0.1, map.Camera.Center.Longitude, 4);

            d.Tap("imgReport");
            Assert.Contains("Label \"11/12/2026 13:07:00\" | Label \"London Bridge, London\" | Label \"24kph\" | Label \"1.0 km\"", d.Screen());
            // The switch filters start/stop points: the 13:07 row leaves the list and the map
            // drops from three markers to two.
            d.Toggle("Switch");
            Assert.True(d.WaitFor(() => !d.Screen().Contains("13:07:00")), d.Screen());
            Assert.Equal(2, d.OnUi(() => map.Markers.Count()));

            // A day without history raises the empty message as an alert, which the next step
            // dismisses.
            d.Date("dtpHistory", new DateTime(2026, 12, 12));
            Assert.True(d.WaitForText("No history found for selected date"), d.Screen());

            // A day the server can't be asked for leaves no other day's list.
            d.Press("OK");
            d.Date("dtpHistory", new DateTime(2026, 12, 11));
            Assert.True(d.WaitForText("13:25:00"), d.Screen());
            // Once the server is disposed, the next day's request fails, and the test requires the
            // previous day's rows to be cleared rather than left on screen.
            await phone.Server.DisposeAsync();
            d.Date("dtpHistory", new DateTime(2026, 12, 10));
            Assert.True(d.WaitFor(() => !d.Screen().Contains("13:25:00")), d.Screen());
        }

        [Fact]
        public void Commands_AskThePassword_SendTheSelectedOne_AndShowWhatTheServerSays()
        {
            using var phone = new Phone().SignIn();
            // Row 1's device opens its info dialog when selected, so OK closes it before the
            // commands icon is tapped.
            var d = Select(phone, 1);
            d.Press("OK");
            d.Tap("imgCommands");
            // A wrong password is answered with an alert, after which MapPage is still the top
            // page.
            d.Type("-", "999");
            d.Press("OK");
            Assert.True(d.WaitForText("\"Incorrect command password\""), d.Screen());
            d.Press("OK");
            Assert.IsType<MapPage>(d.TopPage);

            d.Tap("imgCommands");
            d.Type("-", "1234");
            d.Press("OK");
            Assert.True(d.WaitForText("1: Label \"Immobilise\""), d.Screen());
            // Saving with no command selected is refused with an alert.
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Please select a command\""), d.Screen());
            d.Press("OK");

            d.Select("lvwCommands", 1);
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Command sent\""), d.Screen());
            d.Press("OK");
            // Removing command 5 from device 102's list on the server makes the repeated send come
            // back with the server's unknown-command answer.
            lock (phone.Server.State.Sync)
            {
                Assert.Contains(phone.Server.State.SentCommands, c => c.DeviceID == 102 && c.CommandID == 5);
                phone.Server.State.Commands[102].RemoveAll(c => c.CommandID == 5);
            }
            d.Tap("btnSave");
            Assert.True(d.WaitForText("alert \"Failed to Send Command\": \"Unknown command\""), d.Screen());
        }

        [Fact]
        public void Camera_StartsAndPlaysAChannel_TogglesTheList_AndStopsWhenLeft()
        {
            using var phone = new Phone().SignIn();
            var d = Select(phone, 3);
            var state = phone.Server.State;
            d.Tap("imgCamera");
            // Row 1 of the channel list is the Cab channel, the one the second visit plays.
            Assert.True(d.WaitForText("1: Image picture 16x16 | Label \"Cab\""), d.Screen());
            var first = d.TopPage;
            d.Select("lvwCameras", 0);
            // Playback can take a while to start, so the wait is lengthened to 20.
            Assert.True(d.WaitForText("vlcStream VideoView player Playing", 20), d.Screen());
            // imgMenu shows and hides the channel list in turn.
            d.Tap("imgMenu");
            Assert.Contains("lvwCameras", d.Screen());
            d.Tap("imgMenu");
            Assert.DoesNotContain("lvwCameras", d.Screen());

            // Left (after the tick under way), the page polls no more and plays nothing.
            d.Tap("imgBack");
            // The left page's player is kept so that, once a later page plays, this player can be
            // shown to be the same object and untouched.
            var stopped = d.OnUi(() => first.FindByName<VideoView>("vlcStream").MediaPlayer);
            d.Wait(1.5);
            // A status change made on the server after leaving must not reach the app: the channel
            // still reads 0 seconds later. The status is then reset so the next visit starts from
            // the same data.
            lock (state.Sync) state.Cameras[101].Channels[1].Status = 1;
            d.Wait(2.5);
            Assert.Equal(0, d.OnUi(() => App.Api.SelectedDevice.Camera.Channels[1].Status));
            lock (state.Sync) state.Cameras[101].Channels[1].Status = 0;

            d.Tap("imgCamera");
            Assert.True(d.WaitForText("1: Image picture 16x16 | Label \"Cab\""), d.Screen());
            d.Select("lvwCameras", 1);
            Assert.True(d.WaitForText("vlcStream VideoView player Playing", 20), d.Screen());
            Assert.Same(stopped, d.OnUi(() => first.FindByName<VideoView>("vlcStream").MediaPlayer));
            d.Tap("imgMenu");
            // The player of the channel playing now is captured before another channel is picked.
            var cab = d.OnUi(() => d.TopPage.FindByName<VideoView>("vlcStream").MediaPlayer);
            d.Select("lvwCameras", 0);
            Assert.True(d.WaitForText("vlcStream VideoView player Playing", 20), d.Screen());
            // The player of the channel left is released.
            Assert.Equal(IntPtr.Zero, cab.NativeReference);
        }
    }
}
