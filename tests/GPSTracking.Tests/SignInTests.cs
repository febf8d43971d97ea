/*
 * xUnit tests that drive the app through a Phone harness, which starts the app and a test server.
 * Device reads the screen as text, taps, types, toggles, selects and waits, and Server gives the
 * base address. Each test makes its own Phone in a using block so it is disposed at the end.
 * Restart runs the app again, which is how the tests check that the server address and a
 * remembered login survive a restart. Phone.Sent is a static list of the addresses the app
 * requested.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GPSTracking.Tests
{
    /// <summary>
    /// The start, pointing the app at a server, and signing in.
    /// </summary>
    public class SignInTests
    {
        [Fact]
        public void Launcher_ShowsTheLoginPage()
        {
            using var phone = new Phone();
            string screen = phone.Device.Screen();
            // Screen returns text listing each control by name and type, with a button's label in
            // quotes, so substring checks confirm the page.
            Assert.Contains("txtUsername CMTextbox", screen);
            Assert.Contains("txtPassword CMTextbox", screen);
            Assert.Contains("imgLogo Image", screen);
            Assert.Contains("loginbtn CMBlack \"Login\"", screen);
        }

        [Fact]
        public void ServerPage_StoresTheAddress_AndTheAppKeepsIt()
        {
            using var phone = new Phone();
            phone.PointAtServer();
            Assert.Equal(phone.Server.BaseUrl, App.Api.ApiUrl);

            // Cancel and an address that is no URL leave it as it was.
            phone.Device.Tap("imgLogo", 8);
            phone.Device.Type("txtCustom", "http://elsewhere.example/");
            phone.Device.Tap("Cancel");
            phone.PointAtServer("not a url");
            Assert.Empty(phone.Device.Errors);

            phone.Restart();
            // Passes only if the stored address is reloaded after the restart, not just kept in
            // memory.
            Assert.True(phone.Device.WaitFor(() => App.Api.ApiUrl == phone.Server.BaseUrl));

            phone.Device.Tap("imgLogo", 8);
            phone.Device.Wait(1);
            // Checking chkAppSettings on the server page is what makes btnBle appear.
            phone.Device.Toggle("chkAppSettings");
            Assert.Contains("btnBle", phone.Device.Screen());
        }

        [Fact]
        public void SignIn_ShowsTheDeviceList_AndRefusesWhatTheServerRefuses()
        {
            using var phone = new Phone();
            phone.PointAtServer();
            phone.Device.Type("txtUsername", "demo");
            phone.Device.Type("txtPassword", "wrong");
            phone.Device.Tap("loginbtn");
            Assert.True(phone.Device.WaitForText("Invalid login details"));

            // A stored cache without the list of remembered logins still signs in.
            File.WriteAllText(Path.Combine(phone.DataDir, "CMStorage", "CMStorage.json"), "{\"ApiUrl\":\"" + phone.Server.BaseUrl + "\"}");
            phone.Device.Type("txtPassword", "demo123");
            phone.Device.Tap("loginbtn");
            // The screen dump is the failure message, so a timeout shows what was displayed.
            Assert.True(phone.Device.WaitForText("textName \"Van 1\"", 15), phone.Device.Screen());

            // The sign-in and the polls keep the password out of their addresses.
            Assert.Contains(Phone.Sent, u => u.AbsolutePath.EndsWith("/GetDeviceData"));
            Assert.DoesNotContain(Phone.Sent, u => u.Query.Contains("demo123"));
        }

        [Fact]
        public void SignIn_RememberedLoginFillsTheFields_AndAStoppedServerGivesTheNetworkMessage()
        {
            using var phone = new Phone();
            phone.PointAtServer();
            phone.Device.Type("txtUsername", "demo");
            phone.Device.Type("txtPassword", "demo123");
            phone.Device.Toggle("chkLogin");
            phone.Device.Tap("loginbtn");
            Assert.True(phone.Device.WaitForText("textName", 15));

            phone.Restart();
            // The username is cleared first, so only choosing entry 0 of lvwLogins can put "demo"
            // back.
            phone.Device.Type("txtUsername", "");
            phone.Device.Select("lvwLogins", 0);
            // The field is read through OnUi so the control is accessed on the UI thread.
            Assert.Equal("demo", phone.Device.OnUi(() => phone.Device.Find<Xamarin.Forms.Entry>("txtUsername").Text));

            // Stopping the server before the tap makes the sign-in fail at the network level, not
            // with a server refusal.
            phone.Server.DisposeAsync().AsTask().Wait();
            phone.Device.Tap("loginbtn");
            Assert.True(phone.Device.WaitForText("Unable to reach server"), phone.Device.Screen());
        }
    }
}
