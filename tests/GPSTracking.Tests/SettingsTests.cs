/*
 * Drives the settings pages through to their server saves. The pages cover account units, date
 * format and language, device settings, message history, password change, push settings and BLE
 * tagging with its timeout. Two further pages are pushed straight onto the navigation stack by
 * Push. Most tests sign in, wait a second for the map page, tap through the settings, and check
 * both the alert text and the server's State under its Sync lock. Failure paths are reached by
 * disposing the server before a save, so the request fails and the page must show its own failure
 * message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

namespace GPSTracking.Tests
{
    /// <summary>
    /// The settings jobs: account, device, messages, password, push, BLE tagging, and the two
    /// pages no screen opens.
    /// </summary>
    public class SettingsTests
    {
        static void Push(Phone phone, Func<Page> page)
        {
            // The page factory is called inside the UI-thread call, so the page is built there as
            // well as pushed there.
            phone.Device.OnUi(() => Application.Current.MainPage.Navigation.PushModalAsync(page()));
        }

        [Fact]
        public async Task AccountSettings_SavesSpeedDateAndLanguage_OrSaysItFailed()
        {
            using var phone = new Phone().SignIn();
            var d = phone.Device;
            // The pause lets the map page settle before settings is opened.
            d.Wait(1);
            d.Tap("imgSettings");
            d.Tap("btnAccount");
            // Selecting a row steps its value: rows 0 and 1 are tapped twice and rows 2 and 3
            // once, and the server must end with the tuple (0, 1, 3).
            d.Select("lvwSettings", 0);
            d.Select("lvwSettings", 0);
            d.Select("lvwSettings", 1);
            d.Select("lvwSettings", 1);
            d.Select("lvwSettings", 2);
            d.Select("lvwSettings", 3);
            Assert.Contains("Label \"mph\"", d.Screen());
            Assert.Contains("Label \"MM/DD/YYYY\"", d.Screen());
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Account settings saved\""), d.Screen());
            lock (phone.Server.State.Sync)
            {
                var account = phone.Server.State.Account(1);
                Assert.Equal((0, 1, 3), (account.DistanceUnits, account.DateFormat, account.Lang));
            }

            d.Press("OK");
            // With the server disposed, the same save must answer with the failure alert.
            await phone.Server.DisposeAsync();
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Failed to save account settings\""), d.Screen());
        }

        [Fact]
        public async Task DeviceSettings_ReachTheServerAndTheNextPoll_OrSaysItFailed()
        {
            using var phone = new Phone().SignIn();
            var d = phone.Device;
            d.Wait(1);
            d.Select("lvwDevices", 3);
            d.Tap("imgDevice");
            // The filled notes field shows that the page has loaded Van 1's settings before
            // anything is edited.
            Assert.Contains("txtNotes CMBorderTextbox \"Delivery van with two cameras\"", d.Screen());
            d.Type("txtName", "Van One");
            d.Toggle("chkDST");
            d.Type("txtLowBatt", "15");
            d.Type("txtMaxSpeed", "90");
            d.Type("txtContact3", "ops@example.com");
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Device settings saved\""), d.Screen());
            lock (phone.Server.State.Sync)
            {
                var device = phone.Server.State.Device(101);
                Assert.Equal(("Van One", true, 15, 90), (device.Name, device.DSTEnabled, device.LowBatteryLevel, device.MaxSpeed));
                // Alert contacts are held in a dictionary keyed by field name, so Contact3 holds
                // the typed value.
                Assert.Equal("ops@example.com", (string)device.AlertContacts["Contact3"]);
            }
            d.Press("OK");
            // Two backs return to the device list, where the new name appears after the next poll.
            d.Tap("imgBack");
            d.Tap("imgBack");
            Assert.True(d.WaitForText("textName \"Van One\""), d.Screen());

            d.Select("lvwDevices", 3);
            d.Tap("imgDevice");
            await phone.Server.DisposeAsync();
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Failed to save device settings\""), d.Screen());
        }

        [Fact]
        public void MessageHistory_ShowsWithTheDevicesMessagesOption_AndListsTheRange()
        {
            using var phone = new Phone().SignIn();
            var d = phone.Device;
            d.Wait(1);
            // The messages icon is absent until a device with the messages option is selected.
            Assert.DoesNotContain("imgMessages", d.Screen());
            d.Select("lvwDevices", 1);
            Assert.True(d.WaitForText("dialog \"Device Info\""), d.Screen());
            d.Press("OK");
            d.Tap("imgMessages");
            // Each date change starts a reload, and the indicator stopping marks the end of that
            // load, so the next date is set only after it.
            Assert.True(d.WaitForText("Loading ActivityIndicator stopped"));
            d.Date("dtpFrom", new DateTime(2026, 12, 9));
            Assert.True(d.WaitForText("Loading ActivityIndicator stopped"));
            d.Date("dtpTo", new DateTime(2026, 12, 11));
            Assert.True(d.WaitForText("Loading ActivityIndicator stopped"));
            // Row 0 is the SMS within the range, and a message outside the range is absent.
            Assert.True(d.WaitForText("0: Label \"10/12/2026 18:30:00\" | Label \"SMS\" | Label \"Car 2 battery low (20%)\""), d.Screen());
            Assert.DoesNotContain("Car 2 armed", d.Screen());
            // The second label of the first row is read through the templated cell's grid on the
            // UI thread and must be green.
            Assert.Equal(Color.FromHex("#00cc66"), d.OnUi(() =>
                ((Grid)((ViewCell)((ITemplatedItemsView<Cell>)d.Find<ListView>("lvwMessages")).TemplatedItems[0]).View).Children.OfType<Label>().ElementAt(1).TextColor));

            // A start date later than the listed messages leaves the range empty, so lblNone
            // appears.
            d.Date("dtpFrom", new DateTime(2026, 12, 11));
            Assert.True(d.WaitForText("lblNone Label \"No messages found\""), d.Screen());
        }

        [Fact]
        public void ChangePassword_NeedsMatchingEntriesAndTheOldOne_ThenSignInTakesTheNewOne()
        {
            using var phone = new Phone().SignIn();
            var d = phone.Device;
            d.Wait(1);
            d.Tap("imgSettings");
            d.Tap("btnPassword");
            d.Type("txtOld", "demo123");
            d.Type("txtNew", "s3cret");
            // Mismatched new passwords are refused at once with no wait, since the check needs no
            // server answer.
            d.Type("txtConfirm", "s3cre");
            d.Tap("btnSave");
            Assert.Contains("\"The new passwords do not match\"", d.Screen());
            d.Press("OK");
            // txtNew keeps its value, so only the old password and the confirmation are retyped.
            d.Type("txtOld", "wrong");
            d.Type("txtConfirm", "s3cret");
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Failed to change password\""), d.Screen());
            d.Press("OK");
            d.Type("txtOld", "demo123");
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Password changed successfully\""), d.Screen());
            d.Press("OK");
            Assert.True(d.WaitForText("[SettingsPage]"));

            // Signing in with the new password after a restart shows that the server took the
            // change.
            phone.Restart();
            phone.SignIn("demo", "s3cret");
        }

        [Fact]
        public void PushSettings_MakeTheMask_SentWithThePoll_AndShownAgain()
        {
            using var phone = new Phone().SignIn();
            var d = phone.Device;
            d.Wait(1);
            d.Tap("imgSettings");
            d.Tap("btnPush");
            d.Wait(1);
            d.Toggle("chkMotion");
            d.Toggle("chkFence");
            d.Tap("btnSave");
            Assert.True(d.WaitForText("\"Settings Saved\""), d.Screen());
            d.Press("OK");
            // The saved mask reaches the server with a poll, so this waits up to 15 for the value
            // 9 that the two switches make.
            Assert.True(d.WaitFor(() => { lock (phone.Server.State.Sync) return phone.Server.State.Phone(1).PushSettings == 9; }, 15));

            d.Tap("btnPush");
            Assert.True(d.WaitForText("chkFence Switch on"), d.Screen());
            Assert.Contains("chkMotion Switch on", d.Screen());
            Assert.Contains("chkAlarm Switch off", d.Screen());

            // Save tapped before the page has read the stored settings does nothing.
            d.Tap("imgBack");
            // A new page has Save clicked right after it is pushed, before it reads the stored
            // settings; no error may follow, and the stored fence switch stays on.
            d.OnUi(() =>
            {
                var page = new PushSettingsPage();
                Application.Current.MainPage.Navigation.PushModalAsync(page);
                page.FindByName<Button>("btnSave").SendClicked();
            });
            d.Wait(1);
            Assert.Empty(d.Errors);
            Assert.Contains("chkFence Switch on", d.Screen());
        }

        [Fact]
        public void BleTagging_Advertises_StopsAndRestarts_AndKeepsModePowerAndTimeout()
        {
            using var phone = new Phone().PointAtServer();
            var d = phone.Device;
            // Eight logo taps come before the chkAppSettings toggle and Cancel, all before
            // sign-in.
            d.Tap("imgLogo", 8);
            d.Wait(1);
            d.Toggle("chkAppSettings");
            d.Tap("Cancel");
            phone.SignIn();
            // Sign-in starts advertising with mode 0 and power 0, and notification 42 reports that
            // tagging is running.
            Assert.True(d.WaitForText("ble advertising: uid e2c56db5-dffb-48d2-b060-d0f5a71096e0 major 1 minor 2 mode 0 power 0"), d.Screen());
            Assert.Equal("Tagging is now running", d.OnUi(() => d.Notifications[42].ContentText));

            d.Wait(1);
            d.Tap("imgSettings");
            Assert.True(d.WaitForText("btnBle CMBlue"), d.Screen());
            d.Tap("btnBle");
            Assert.True(d.WaitForText("*4 10 seconds"), d.Screen());
            // Picking a mode and a power changes advertising at once, to mode 1 and power 1.
            d.Pick("cmbMode", "Balanced");
            d.Pick("cmbPower", "Low");
            d.Pick("cmbTimeout", "7.5 seconds");
            Assert.Contains("mode 1 power 1", d.Screen());
            d.Tap("imgBack");
            // Turning chkBle off stops advertising and removes notification 42; turning it on
            // again resumes with the picked mode and power.
            d.Toggle("chkBle");
            Assert.True(d.WaitForText("ble advertising: off"), d.Screen());
            Assert.False(d.Notifications.ContainsKey(42));
            d.Toggle("chkBle");
            Assert.True(d.WaitForText("mode 1 power 1"), d.Screen());
            d.Wait(1);

            phone.Restart();
            // The 7.5-second timeout picked earlier is back in App.Api.ApiTimeout after the
            // restart, even before sign-in.
            Assert.Equal(7.5, App.Api.ApiTimeout);
            phone.SignIn();
            Assert.True(d.WaitForText("mode 1 power 1"), d.Screen());

            // Tagging off at sign-in: a power picked before it is turned on is the one broadcast.
            d.Wait(1);
            d.Tap("imgSettings");
            Assert.True(d.WaitForText("chkBle Switch on"), d.Screen());
            d.Toggle("chkBle");
            Assert.True(d.WaitForText("ble advertising: off"), d.Screen());
            d.Wait(1);
            phone.Restart();
            phone.SignIn();
            d.Wait(1);
            d.Tap("imgSettings");
            Assert.True(d.WaitForText("btnBle CMBlue"), d.Screen());
            d.Tap("btnBle");
            // The timeout picker shows the stored 7.5 seconds as its selected entry.
            Assert.True(d.WaitForText("*3 7.5 seconds"), d.Screen());
            // Medium is picked while tagging is off, and it is the power broadcast once tagging is
            // turned on: power 2.
            d.Pick("cmbPower", "Medium");
            d.Toggle("chkBle");
            Assert.True(d.WaitForText("mode 1 power 2"), d.Screen());
        }

        [Fact]
        public async Task SerialNoPage_ReadsAndUpdatesTheFriendlyName_OrSaysTheServerIsDown()
        {
            using var phone = new Phone().PointAtServer();
            var d = phone.Device;
            lock (phone.Server.State.Sync)
                phone.Server.State.FriendlyNames[ApiAccess.SerialNo] = "Old name";
            Push(phone, () => new SerialNoPage());
            Assert.True(d.WaitForText("txtName CMTextbox \"Old name\""), d.Screen());
            d.Type("txtName", "My phone");
            d.Tap("Update");
            // Update stores the new name on the server and returns to the login page.
            Assert.True(d.WaitForText("[AltLoginPage]"), d.Screen());
            lock (phone.Server.State.Sync)
                Assert.Equal("My phone", phone.Server.State.FriendlyNames[ApiAccess.SerialNo]);

            await phone.Server.DisposeAsync();
            Push(phone, () => new SerialNoPage());
            d.Tap("Update");
            // With the server gone, Update shows the page's own error label, and no unhandled
            // error is recorded.
            Assert.True(d.WaitForText("lblError Label \"Unable to reach server. Please check your network settings.\""), d.Screen());
            Assert.Empty(d.Errors);
        }

        [Fact]
        public void CameraWebPage_LoadsTheAddressTheServerGives()
        {
            using var phone = new Phone().SignIn();
            phone.Device.Wait(1);
            phone.Device.Select("lvwDevices", 3);
            Push(phone, () => new CameraWebPage());
            // The web view loads the server's camview address for the selected device, 101.
            Assert.True(phone.Device.WaitForText("webCamera WebView " + phone.Server.BaseUrl + "camview/101"), phone.Device.Screen());
        }
    }
}
