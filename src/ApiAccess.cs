/*
 * Provides the app's client for the tracking server's REST API, whose endpoints all sit under
 * api/MobileApp/ on a configurable base address. Login stores the returned account, and its
 * AccountID and SessionID go into the query string of almost every later call, so Login must
 * succeed first. StartTracking then fetches devices (and fences if asked) and starts a five-second
 * timer that keeps polling until Logout clears the account. Results come back as return values, by
 * updating shared state (Devices, Fences, ActiveCommands, the selected device's camera) or through
 * events. Failures reach subscribers through ErrorHandler and the DebugMessage event, and
 * ClearError sends an empty message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Com.OneSignal;
using Com.OneSignal.Abstractions;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using Plugin.DeviceInfo.Abstractions;
using Xamarin.Forms;

namespace GPSTracking
{
    /// <summary>
    /// Login returns Invalid when the server answers with a non-success status, Success when the
    /// account is parsed, and Network for any exception.
    /// </summary>
    public enum LoginResult { Invalid, Success, Expired, Network };
    /// <summary>
    /// DateTimeFormat turns US into a month-first pattern; GB, and a missing value, give a
    /// day-first pattern.
    /// </summary>
    public enum DateFormat { GB, US };
    /// <summary>
    /// DistanceUnits turns Miles into "mph" and any other value into "kph".
    /// </summary>
    public enum DisanceUnits { Miles, KM };
    public enum OSTypeEnum { Unknown, iOS, Android, UWP, MacOS, Web, TV, Linux, Wearable, Windows };
    /// <summary>
    /// One instance holds the session, the device lists and the event subscribers, and each request
    /// method builds its own HttpClient through PrepareRequest.
    /// </summary>
    public class ApiAccess
    {
        /// <summary>
        /// Receives error text from ErrorHandler, or an empty string from ClearError meaning the
        /// previous error no longer applies.
        /// </summary>
        public event DebugMessageHandler DebugMessage;
        /// <summary>
        /// Raised with the new list only after a GetOtherUsers call gets a success response and
        /// parses it.
        /// </summary>
        public event OtherUsersHandler OtherUsersUpdated;
        /// <summary>
        /// Raised by GetDeviceCameras with a channel's CamID when that channel's status changes
        /// between polls.
        /// </summary>
        public event StreamAvailableHandler StreamAvailable;
        /// <summary>
        /// Raised by GetFences with the new list before the Fences property is assigned, so
        /// handlers reading Fences still see the previous list.
        /// </summary>
        public event FencesUpdatedHandler FencesUpdated;

        private Uri mApiUrl;
        /// <summary>
        /// PrepareRequest reads this on every call, so a change affects only requests created after
        /// it.
        /// </summary>
        private TimeSpan mTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Null means logged out. Methods that dereference it without a check end in their generic
        /// catch when it is null, and the polling timer stops when it sees null.
        /// </summary>
        private AccountObj mLogin = null;
        /// <summary>
        /// Built lazily by AllDevices and reset by Logout so the next read rebuilds it from the new
        /// Devices collection.
        /// </summary>
        private ObservableCollection<CMDevice> mAllDevices;

        // added 24/07/2022
        private string mOneSignalID = "";

        // added 25/01/2023 for other app users
        private List<AppUSerLocations> mOtherUsers;

        public ApiAccess()
        {
            // Starts from the built-in address; setting ApiUrl later replaces it.
            mApiUrl = new Uri(WebHelpers.DefaultUrl);

            Storage = new StorageModel();

            // OneSignal init on every ApiAccess Construct just in case the app is being run for the first time (can we put it somewhere else?)
            try
            {
                // Push setup failures are swallowed so that building the API object never fails
                // because of them.
                OneSignal.Current.StartInit(App.OneSignalAppID).EndInit();
                // The callback may run later, so polls made before it arrives send an empty push
                // id.
                OneSignal.Current.IdsAvailable(IdsAvailable);
            }
            catch (Exception e)
            {
            }
        }

        // added 24/07/2023
        public double ApiTimeout
        {
            get
            {
                // Exposes the timeout in seconds, so a value of 2.5 maps to a 2.5-second TimeSpan.
                return mTimeout.TotalSeconds;
            }
            set
            {
                // Equal values are skipped; a new value applies only to clients created
                // afterwards.
                if (value != mTimeout.TotalSeconds)
                {
                    mTimeout = TimeSpan.FromSeconds(value);
                }
            }
        }

        public string ApiUrl
        {
            get
            {
                // Restores the built-in address if the field was ever nulled, so the getter never
                // returns null.
                if (mApiUrl == null)
                {
                    mApiUrl = new Uri(WebHelpers.DefaultUrl);
                }
                return mApiUrl.ToString();
            }
            set
            {
                // Null or empty values are ignored and keep the current address; any other string
                // must parse as an absolute Uri or the constructor throws.
                if (!string.IsNullOrEmpty(value))
                {
                    mApiUrl = new Uri(value);
                }
            }
        }

        // added 24/07/2022; called when ios id is available, Note: order dependancy, must be set before calls to gettracking
        private void IdsAvailable(string userID, string pushToken)
        {
            PlayerUserID = userID;
            PlayerToken = pushToken;

            // Joins the player id, push token and app id with pipes, turning each null into an
            // empty string; with id u1, no token and app id A the value is u1||A.
            mOneSignalID = (PlayerUserID == null ? "" : PlayerUserID) + "|" + (PlayerToken == null ? "" : PlayerToken) + "|" + (App.OneSignalAppID == null ? "" : App.OneSignalAppID);
        }

        public static double VersionNo { get; set; }

        // added 15/10/2022 - pass OS type to CM API
        public static OSTypeEnum OS { get; set; }

        // if needed replace the preset url with that from settings
        public static bool ForceAPIUrl { get; set; }

        // added 04/01/2023 - edit fences support
        public static bool EditFences { get; set; }

        // added 04/01/2023 - application of iOS 16 (globally) disables left swipe for showing menu
        public static bool IsIOSSwipe
        {
            get
            {
                // True only on iOS with a major version above 12, so 13.0 gives true and 12.4
                // gives false.
                if (CrossDeviceInfo.Current.Platform == Platform.iOS && CrossDeviceInfo.Current.VersionNumber.Major > 12)
                {
                    return true;
                }
                return false;
            }
        }

        // added 19/06/2022, used to set the initial position on the map
        public Coordinates MapPosition { get; set; }

        // Resource paths are different between ios and android/uwp
        // path/filename - must allow for CMLocal treated as a subfolder in ios
        private static string sResourceSource;
        /// <summary>
        /// A plain static backing field, shared by every instance.
        /// </summary>
        public static string ResourceSource
        {
            get
            {
                return sResourceSource;
            }
            set
            {
                sResourceSource = value;
            }
        }

        // serial no for other users disclaimer - may need to mask partial digits
        public static string SerialNo { get; set; }

        // 15/12/2022 flag whether or phone location marker can be shown
        public static bool LocationAllowed { get; set; }

        /// <summary>
        /// Set by GetFences on every call, including to null when the fetch fails.
        /// </summary>
        public List<Fence> Fences { get; set; }

        public List<FenceBreach> FenceAlerts { get; set; }


        // 18/03/2021 added for LibVLC
        public async Task<string> StreamUrl()
        {
            // Returns null when no device is selected, the server fails or an exception occurs.
            string lResult = null;
            HttpResponseMessage lResponse = null;
            HttpClient Client = PrepareRequest();
            try
            {
                if (SelectedDevice != null)
                {
                    // Sends an empty body, with the ids in the query string. It needs a logged-in
                    // account, because mLogin is dereferenced here.
                    lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/RequestCameraViewURL?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&AssetID={SelectedDevice.dbID}", new StringContent(""));
                }

                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    // The body is a JSON string, so it is deserialized to drop the surrounding
                    // quotes and escapes.
                    lResult = JsonConvert.DeserializeObject<string>(await lResponse.Content.ReadAsStringAsync());
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get the camera view");
            }
            return lResult;
        }

        /// <summary>
        /// Login replaces it with an empty collection, GetDevices fills it and Logout sets it to
        /// null.
        /// </summary>
        public ObservableCollection<CMDevice> Devices { get; set; }

        /// <summary>
        /// Built on the first read after Login. A sentinel entry with dbID -1 named All comes
        /// first, followed by the devices known at that moment. Devices must not be null on that
        /// first read.
        /// </summary>
        public ObservableCollection<CMDevice> AllDevices
        {
            get
            {
                if (mAllDevices == null)
                {
                    mAllDevices = new ObservableCollection<CMDevice>();
                    mAllDevices.Add(new CMDevice { dbID = -1, Name = "All" });

                    foreach (CMDevice cmDevice in Devices)
                    {
                        mAllDevices.Add(cmDevice);
                    }
                    // Devices that a later poll adds join the list too
                    Devices.CollectionChanged += (sender, e) =>
                    {
                        // Only additions are mirrored, and they are appended after the existing
                        // entries, so with two devices a third one polled later lands at index 3.
                        foreach (CMDevice cmDevice in e.NewItems)
                        {
                            mAllDevices.Add(cmDevice);
                        }
                    };
                }
                return mAllDevices;
            }
        }

        // 18/03/2021 added for getting commands
        public List<Commands> ActiveCommands { get; set; }

        /// <summary>
        /// Used by StreamUrl and cleared by Logout; the camera and command methods read the
        /// selection through App.Api instead.
        /// </summary>
        public CMDevice SelectedDevice { get; set; }

        /// <summary>
        /// Read-only view of the last list from GetOtherUsers, null until a call succeeds.
        /// </summary>
        public List<AppUSerLocations> OtherUsers
        {
            get
            {
                return mOtherUsers;
            }
        }

        public BaseModel SelectedUnitSpeed { get; set; }
        public BaseModel SelectedDateFormat { get; set; }
        public BaseModel SelectedLanguage { get; set; }

        public StorageModel Storage { get; set; }

        /// <summary>
        /// Filled by the IdsAvailable callback, as is PlayerToken below.
        /// </summary>
        public string PlayerUserID { get; set; }
        public string PlayerToken { get; set; }

        public AccountObj CurrentLogin { get { return mLogin; } }

        // added 15/03/2022 - function to advertise ble device
        public IBle BleAdvertising { get; set; }

        /// <summary>
        /// On success it keeps the account, gives Devices a fresh collection, updates the saved
        /// credential cache according to RememberMe and loads PushSettings from that cache.
        /// </summary>
        public async Task<LoginResult> Login(string Username, string Password, bool RememberMe = false)
        {
            LoginResult lResult = LoginResult.Invalid;
            HttpClient Client = PrepareRequest();
            try
            {
                // Clears any earlier error before the attempt so subscribers see only this call's
                // outcome.
                ClearError();

                // Drops the old session first, so a failed attempt leaves the object logged out
                // rather than on the previous account.
                mLogin = null;

                // The credentials go in a form body; the serial goes through QueryValue, so a null
                // serial becomes an empty value.
                HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/Login?Serial={QueryValue(SerialNo)}", new FormUrlEncodedContent(new Dictionary<string, string> { { "AccountName", Username }, { "AccountPassword", Password } }));
                // A non-success status leaves the result as Invalid and mLogin as null.
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    mLogin = JsonConvert.DeserializeObject<AccountObj>(lResultString);
                    // A fresh collection keeps the previous account's devices out of the first
                    // poll.
                    Devices = new ObservableCollection<CMDevice>();
                    lResult = LoginResult.Success;

                    CacheModel Cache = await Storage.LoadFromStorage();
                    if (RememberMe)
                    {
                        Cache.Account = mLogin;
                        if (Cache.Logins == null)
                        {
                            Cache.Logins = new List<LoginDetails>();
                        }
                        // Matches on username, so logging in again with a remembered name updates
                        // that entry's password instead of adding a duplicate.
                        LoginDetails details = Cache.Logins.Find(x => x.Username == Username);
                        if (details == null)
                        {
                            Cache.Logins.Add(new LoginDetails(Username, Password));
                        }
                        else
                        {
                            details.Username = Username;
                            details.Password = Password;
                        }
                    }
                    else
                    {
                        Cache.Account = null;
                        // Forgets any saved entry for this username; the null-conditional call
                        // copes with a cache that never held logins.
                        Cache.Logins?.RemoveAll(x => x.Username == Username);
                    }

                    // The cached push setting is sent with each later GetDevices poll.
                    PushSettings = Cache.PushSettings;

                    // store the account data messages 03/08/2022
                    App.On = mLogin.OnText;
                    App.Off = mLogin.OffText;

                    // Saved in both branches, so removing a remembered login is persisted as well.
                    await Storage.SaveToStorage(Cache);
                }
            }
            catch (HttpRequestException e)
            {
                // Both catches report Network. If storage fails after the response was parsed,
                // mLogin is already set, so the object is logged in even though Network is
                // returned.
                lResult = LoginResult.Network;
                ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
            }
            catch (Exception e)
            {
                lResult = LoginResult.Network;
                ErrorHandler($"{e.Message} occurred while attempting to log in");
            }
            return lResult;
        }

        /// <summary>
        /// Clearing mLogin also stops the polling timer from StartTracking on its next tick.
        /// </summary>
        public bool Logout()
        {
            bool lResult = false;
            try
            {
                mLogin = null;
                // Forces AllDevices to rebuild from the next account's Devices.
                mAllDevices = null;
                Devices = null;
                SelectedDevice = null;
                lResult = true;
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to log out");
            }
            return lResult;
        }

        public async Task<bool> ArmDevice(int Device, bool Arm)
        {
            bool lResult = false;
            HttpClient Client = PrepareRequest();
            try
            {
                ClearError();

                ArmRequest lArmRequest = new ArmRequest();
                lArmRequest.AccountID = mLogin.AccountID;
                lArmRequest.SessionID = mLogin.SessionID;
                lArmRequest.DBID = Device;
                lArmRequest.Arm = Arm;

                StringContent lData = new StringContent(JsonConvert.SerializeObject(lArmRequest), Encoding.UTF8, "application/json");

                lData = new StringContent("");

                // The device id and arm flag travel in the query string, and the flag prints as
                // True or False. The result is the JSON boolean the server returns.
                HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/ArmDevice?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&DBID={Device}&Arm={Arm}", lData);
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<bool>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                // The account's own failure text is preferred; the fixed English text covers the
                // case where no account is loaded.
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to arm");
            }
            return lResult;
        }

        /// <summary>
        /// Stores the parsed history on the device rather than returning it.
        /// </summary>
        public async Task<bool> History(CMDevice Device, DateTime HistoryDate)
        {
            HttpClient Client = PrepareRequest();
            try
            {
                ClearError();
                // Cleared first so the return value reflects this request and not an earlier one.
                Device.History = null;

                // The date is sent as year-month-day with dashes, and only the date part of
                // HistoryDate is used.
                HttpResponseMessage lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/GetHistory?SessionID={mLogin.SessionID}&AccountID={mLogin.AccountID.ToString()}&DevicedbId={Device.dbID.ToString()}&Date={HistoryDate.ToString("yyyy-MM-dd")}");
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    Device.History = JsonConvert.DeserializeObject<Data[]>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get device history");
            }
            // True only when this call parsed a history array.
            return Device.History != null;
        }

        public async Task<bool> GetOtherUsers()
        {
            HttpClient Client = PrepareRequest();
            try
            {
                ClearError();
                // Zero coordinates are sent when the app has no current location.
                double lLat = 0.0, lLong = 0.0;
                Coordinates lLoc = App.Instance.CurrentLocation;
				if (lLoc != null)
				{
					lLat = lLoc.Latitude;
					lLong = lLoc.Longitude;
				}
				// Invariant culture keeps a dot as the decimal separator, so 51.5 is never sent as
				// 51,5.
				HttpResponseMessage lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/GetOtherUsers?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&Serial={SerialNo}&Lat={lLat.ToString(CultureInfo.InvariantCulture)}&Lon={lLong.ToString(CultureInfo.InvariantCulture)}");
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    mOtherUsers = JsonConvert.DeserializeObject<List<AppUSerLocations>>(lResultString);

                    // The event is raised only on success, after the field is replaced.
                    if (OtherUsersUpdated != null)
                    {
                        OtherUsersUpdated(mOtherUsers);
                    }
                }
            }
            catch (HttpRequestException e)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get other users");
            }
            // The field is not reset before the request, so a failed call still returns true when
            // an earlier call succeeded.
            return mOtherUsers != null;
        }

        public async Task<bool> UpdateDevice(CMDevice Device)
        {
            bool lResult = false;
            HttpClient Client = PrepareRequest();
            try
            {
                ClearError();

                // Sends a settings object built from the device's fields instead of the device
                // itself.
                DeviceSettings lDevice = new DeviceSettings();
                lDevice.Name = Device.Name;
                lDevice.DSTEnabled = Device.DSTEnabled;
                lDevice.LowBatteryLevel = (int)Device.LowBatteryLevel;
                lDevice.MaxSpeed = Device.MaxSpeed;
                lDevice.Notes = Device.Notes;
                lDevice.AlertContacts = Device.AlertContacts;
                // The time offset and icon name are always sent as these fixed values, whatever
                // the device holds.
                lDevice.TimeOffset = 0;
                lDevice.IconName = "base-0";

                StringContent lData = new StringContent(JsonConvert.SerializeObject(lDevice), Encoding.UTF8, "application/json");

                // The server's JSON boolean becomes the result; any failure leaves false.
                HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/UpdateDevice?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&DevicedbID={Device.dbID}", lData);
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<bool>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to arm");
            }
            return lResult;
        }

        public async Task<CMResult> SendCommand(CMDevice Device, int Command)
        {
            HttpClient Client = PrepareRequest();
            // Created up front so the caller always gets a non-null result, even when the request
            // fails.
            CMResult lResult = new CMResult();
            try
            {
                ClearError();

                // The command password travels in a form body, while the device and command ids go
                // in the query string.
                FormUrlEncodedContent lData = new FormUrlEncodedContent(new Dictionary<string, string> { { "CommandPassword", Device.CommandPassword?.ToString() } });

                HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/SendCommand?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&DBID={Device.dbID}&CommandID={Command.ToString()}", lData);
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<CMResult>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                // Network failures are reported through the result's Message instead of the
                // DebugMessage event.
                if (mLogin != null)
                {
                    lResult.Message = mLogin.FailToComText;
                }
                else
                {
                    lResult.Message = "Failed to communicate with the server.  Make sure you have an internet connection and try again";
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to arm");
            }
            return lResult;
        }

        // added October 2018
        public async Task<bool> UpdateAccount()
        {
            HttpClient Client = PrepareRequest();
            bool lResult = false;
            try
            {
                ClearError();

                // Sends the whole current account object, so callers change CurrentLogin's fields
                // and then call this to save them on the server.
                StringContent lData = new StringContent(JsonConvert.SerializeObject(mLogin), Encoding.UTF8, "application/json");

                HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/UpdateAccount?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}", lData);
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<bool>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to update account");
            }
            return lResult;
        }

        // added October 2018
        public async Task<bool> UpdatePassword(string Old, string New)
        {
            HttpClient Client = PrepareRequest();
            bool lResult = false;
            try
            {
                ClearError();

                // Null passwords become empty strings before they go into the form body.
                if (Old == null)
                {
                    Old = "";
                }
                if (New == null)
                {
                    New = "";
                }

                FormUrlEncodedContent lData = new FormUrlEncodedContent(new Dictionary<string, string> { { "OldPassword", Old }, { "NewPassword", New } });

                HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/ChangePassword?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}", lData);
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<bool>(lResultString);
                }
                else if (lResponse != null)
                {
                    string lError = await lResponse.Content.ReadAsStringAsync();
                    ErrorHandler(lError);
                }
            }
            catch (HttpRequestException e)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to change password");
            }
            return lResult;
        }
        // 08/10/2018 
        public async Task<List<Location>> GetRoute(Coordinates Start, Coordinates End)
        {
            HttpClient Client = PrepareRequest();
            HttpResponseMessage lResponse = null;
            string lResultString = null;
            List<Location> lResult = null;
            try
            {
                ClearError();
                // Without both coordinates no request is made and null is returned.
                if (Start == null || End == null)
                {
                    ErrorHandler("Current location is not available at the moment");
                }
                else
                {
                    // Each point is sent as latitude,longitude in invariant culture, for example
                    // Start=51.5,-0.12.
                    lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/GetRouteV2?SessionID={mLogin.SessionID}&AccountID={mLogin.AccountID.ToString()}&Start={Start.Latitude.ToString(CultureInfo.InvariantCulture)},{Start.Longitude.ToString(CultureInfo.InvariantCulture)}&Finish={End.Latitude.ToString(CultureInfo.InvariantCulture)},{End.Longitude.ToString(CultureInfo.InvariantCulture)}");
                }
                
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<List<Location>>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get route");
            }
            return lResult;
        }

        // 08/10/2018 
        public async Task<List<UserMessagesObj>> GetUserMessages(CMDevice Device, DateTime From, DateTime To)
        {
            HttpClient Client = PrepareRequest();
            HttpResponseMessage lResponse;
            string lResultString = null;
            List<UserMessagesObj> lResult = null;
            try
            {
                ClearError();
                // Both dates are sent as eight digits, year then month then day, with no time
                // part.
                lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/GetUserMessages?SessionID={mLogin.SessionID}&AccountID={mLogin.AccountID.ToString()}&dbID={Device.dbID.ToString()}&DTFrom={From.ToString("yyyyMMdd")}&DTTo={To.ToString("yyyyMMdd")}");
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<List<UserMessagesObj>>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get user messages");
            }
            return lResult;
        }

        /// <summary>
        /// Awaits the first device fetch, and the fence fetch when asked, so the lists are filled
        /// before the timer starts. Each call starts its own timer.
        /// </summary>
        public async Task<bool> StartTracking(bool Fences)
        {
            await GetDevices();

            if (Fences)
            {
                await GetFences();
            }

            // The callback runs every five seconds. Returning false, once mLogin is null after
            // Logout, stops the timer. Returning true keeps it alive while the app is paused,
            // though no requests are made then.
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                if (mLogin == null)
                {
                    return false;
                }
                else
                {
                    if (!App.Instance.IsPaused)
                    {
                        // These calls are started without awaiting, so a tick returns at once and
                        // does not wait for the requests.
                        GetDevices();
                        // 08/03/2021 add check for other users enabled
                        if (mLogin.ShowOtherAppUsers)
                        {
                            GetOtherUsers();
                        }
                    }
                    return true;
                }
            });
            return true;
        }

        public bool IsRunning { get; set; }

        public async Task<bool> GetDeviceCommands()
        {
            HttpClient Client = PrepareRequest();
            try
            {
                if (App.Api.SelectedDevice != null)
                {
                    // Reads the selection through App.Api rather than through this instance's
                    // SelectedDevice.
                    HttpResponseMessage lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/GetCommands?AccountID={mLogin.AccountID.ToString()}&SessionID={mLogin.SessionID}&DBID={App.Api.SelectedDevice.dbID.ToString()}");
                    if (lResponse != null && lResponse.IsSuccessStatusCode)
                    {
                        string lResultString = await lResponse.Content.ReadAsStringAsync();

                        // An empty body keeps the previous command list.
                        if (!string.IsNullOrEmpty(lResultString))
                        {
                            ActiveCommands = JsonConvert.DeserializeObject<List<Commands>>(lResultString);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get device camera");
            }
            // The error is reported whenever no list exists, including when no device is selected.
            if (ActiveCommands == null)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            // A list kept from an earlier call counts as success even if this request failed.
            return ActiveCommands != null;
        }

        // added March 2018 for premium application
        public async Task<bool> GetDeviceCameras()
        {
            // Stays null, and the method reports failure, unless this request parsed a camera.
            CameraModel lCamera = null;
            HttpClient Client = PrepareRequest();
            try
            {
                if (App.Api.SelectedDevice != null)
                {
                    HttpResponseMessage lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/CheckLiveView?AccountID={mLogin.AccountID.ToString()}&SessionID={mLogin.SessionID}&AssetID={App.Api.SelectedDevice.dbID.ToString()}");
                    if (lResponse != null && lResponse.IsSuccessStatusCode)
                    {
                        string lResultString = await lResponse.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(lResultString))
                        {
                            lCamera = JsonConvert.DeserializeObject<CameraModel>(lResultString);
                            if (lCamera != null)
                            {
                                if (App.Api.SelectedDevice.Camera == null)
                                {
                                    // The first result is stored whole; later results are merged
                                    // into it channel by channel.
                                    App.Api.SelectedDevice.Camera = lCamera;
                                }
                                else
                                {
                                    // test for live status change
                                    foreach (ChannelModel Channel in lCamera.Channels)
                                    {
                                        // Channels are paired by CamID, and new channels with no
                                        // existing match are ignored.
                                        ChannelModel lChannel = App.Api.SelectedDevice.Camera.Channels.Find(x => x.CamID == Channel.CamID);
                                        if (lChannel != null)
                                        {
                                            // A change of a channel's status from anything else to
                                            // 1 raises the event with false, and a change from 1
                                            // to 0 raises it with true. Without subscribers the
                                            // channel is still updated in the else branch.
                                            if (Channel.Status == 1 && lChannel.Status != 1 && StreamAvailable != null)
                                            {
                                                lChannel.UpdateChannel(Channel);
                                                StreamAvailable(lChannel.CamID, false);
                                            }
                                            else if (Channel.Status == 0 && lChannel.Status == 1 && StreamAvailable != null)
                                            {
                                                lChannel.UpdateChannel(Channel);
                                                StreamAvailable(lChannel.CamID, true);
                                            }
                                            else
                                            {
                                                lChannel.UpdateChannel(Channel);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get device camera");
            }
            if (lCamera == null)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            return lCamera != null;
        }

        // added March 2018 for premium application
        public async Task<bool> StartCameraStream(int Channel)
        {
            HttpClient Client = PrepareRequest();
            bool lResult = false;
            try
            {
                if (App.Api.SelectedDevice != null)
                {
                    // The selection again comes through App.Api, and the channel number is passed
                    // as given.
                    HttpResponseMessage lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/StartLiveStream?SessionID={mLogin.SessionID}&AccountID={mLogin.AccountID.ToString()}&ASsetID={App.Api.SelectedDevice.dbID.ToString()}&Channel={Channel.ToString()}");
                    if (lResponse != null && lResponse.IsSuccessStatusCode)
                    {
                        string lResultString = await lResponse.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(lResultString))
                        {
                            lResult = JsonConvert.DeserializeObject<bool>(lResultString);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get device camera");
            }
            // Any false result, including having no selected device, is reported with the generic
            // failure text; success clears the error.
            if (lResult)
            {
                ClearError();
            }
            else
            {
                ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
            }
            return lResult;
        }

        // added March 2018 for premium application
        public async Task<string> GetStreamUrl(int Channel)
        {
            HttpClient Client = PrepareRequest();
            string lResult = null;
            try
            {
                if (App.Api.SelectedDevice != null)
                {
					// Posts an empty body; the string result is the JSON-decoded body.
					HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/RequestCameraViewUrl?SessionID={mLogin.SessionID}&AccountID={mLogin.AccountID.ToString()}&AssetID={App.Api.SelectedDevice.dbID.ToString()}", new StringContent(""));
					if (lResponse != null && lResponse.IsSuccessStatusCode)
                    {
                        string lResultString = await lResponse.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(lResultString))
                        {
                            lResult = JsonConvert.DeserializeObject<string>(lResultString);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to get device camera");
            }
            // A null or empty URL counts as failure and reports the generic error text.
            if (!string.IsNullOrEmpty(lResult))
            {
                ClearError();
            }
            else
            {
                ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
            }
            return lResult;
        }

        // added 27/01/2022 loaded on login
        public int PushSettings { get; set; }

        // main get tracking function
        public async Task<bool> GetDevices()
        {
            HttpClient Client = PrepareRequest();
            HttpResponseMessage lResponse = null;
            DeviceResponse lResult = null;
            try
            {
                // Without a login no request is sent, and the method falls through to the error
                // report.
                if (mLogin != null)
                {
                    // 19/06/2022 - get the current lat/long if available
                    double lLat = 0.0, lLong = 0.0;
                    Coordinates lLoc = App.Instance.CurrentLocation;
                    if (lLoc != null) {
                        lLat = lLoc.Latitude;
                        lLong = lLoc.Longitude;
                    }
                    // Sends the push id, push settings, serial and current location, defaulting to
                    // zero, in the query string, and the stored username and password in a form
                    // body.
                    lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/GetDeviceData?SessionID={mLogin.SessionID}&AccountID={mLogin.AccountID.ToString()}&PullAll=False&PushToken={QueryValue(mOneSignalID)}&PushSettings={PushSettings.ToString()}&Serial={QueryValue(SerialNo)}&Lat={lLat.ToString(CultureInfo.InvariantCulture)}&Lon={lLong.ToString(CultureInfo.InvariantCulture)}&GetCommands=false", new FormUrlEncodedContent(new Dictionary<string, string> { { "Username", mLogin.Username }, { "Password", mLogin.Password } }));
                }
                    
                // mLogin is checked again because Logout may run during the await and null both
                // the account and Devices.
                if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<DeviceResponse>(lResultString);
                    // Sorting by name affects only the order in which new devices are appended;
                    // devices already in the collection keep their places.
                    List<CMDevice> lDeviceList = lResult.Devices.OrderBy(x => x.Name).ToList();
                    // Later calls use the session id the server returns here.
                    mLogin.SessionID = lResult.SessionID;      // reset session id to bump up to the offical value

                    foreach (CMDevice Device in lDeviceList)
                    {
                        // set ListUpdateRequired flag to ensure listview redrawn
                        bool lUpdated = false;
                        // A device with an unseen dbID is appended and flagged as new, so its
                        // update is told the list needs redrawing.
                        CMDevice lExisting = Devices.FirstOrDefault(d => d.dbID == Device.dbID);
                        if (lExisting == null)
                        {
                            Devices.Add(Device);
                            lUpdated = true;
                        }
                        // Looked up again so a newly added device is found as well; for a new
                        // device this is the same object as the incoming one.
                        lExisting = Devices.FirstOrDefault(d => d.dbID == Device.dbID);
                        lExisting.UpdateDevice(Device, lUpdated);
                    }
                }
            }
            catch (Exception e)
            {
            }
            // A swallowed exception also leaves lResult null, so every failure ends here with the
            // error text; a parsed response clears the error.
            if (lResult == null)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            // 28/02/2022 premium - we always get a result for the device even when premium is false
            else
            {
                ClearError();
            }
            return Devices != null;
        }

        public async Task<byte[]> GetImage(string ImageUrl)
        {
            byte[] lImage = null;
            HttpClient Client = PrepareRequest();
            HttpResponseMessage lResponse = null;
            try
            {
                if (mLogin != null)
                {
                    // Replaces the %BASEAPI% marker with the base address, so %BASEAPI%img/1.png
                    // becomes the base followed by img/1.png.
                    lResponse = await Client.GetAsync(ImageUrl.Replace("%BASEAPI%", mApiUrl.ToString()));
                }

                // Returns null when logged out, on a non-success status or on any exception.
                if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null)
                {
                    lImage = await lResponse.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception e)
            {
                ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
            }
            return lImage;
        }

        // added 15/02/2023 for checking and loading fences
        public async Task<bool> GetFences()
        {
            HttpClient Client = PrepareRequest();
            HttpResponseMessage lResponse = null;
            List<Fence> lResult = null;
            try
            {
                if (mLogin != null)
                {
                    // Credentials go in a form body, as in GetDevices.
                    lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/GetFences?SessionID={mLogin.SessionID}&AccountID={mLogin.AccountID.ToString()}", new FormUrlEncodedContent(new Dictionary<string, string> { { "Username", mLogin.Username }, { "Password", mLogin.Password } }));
                }
                if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<List<Fence>>(lResultString);

                    // Subscribers are told only when a list was parsed, and before the property
                    // changes.
                    if (lResult != null && FencesUpdated != null)
                    {
                        FencesUpdated(lResult);
                    }
                }
            }
            catch (Exception e)
            {
            }
            // Always overwritten, so a failed fetch leaves Fences null.
            Fences = lResult;
            if (Fences == null)
            {
                if (mLogin != null)
                {
                    ErrorHandler(mLogin.FailToComText);
                }
                else
                {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }
            else
            {
                ClearError();
            }
            return Fences != null;
        }

        // added 15/02/2023
        public async Task<bool> UpdateFence(Fence Fence)
        {
            HttpClient Client = PrepareRequest();
            HttpResponseMessage lResponse = null;
            bool lResult = false;
            try
            {
                if (mLogin != null)
                {
                    PutFencesRequest lFenceRequest = new PutFencesRequest();
                    lFenceRequest.AccountID = mLogin.AccountID;
                    lFenceRequest.SessionID = mLogin.SessionID;
                    lFenceRequest.settings = Fence;

                    // The body is the fence itself serialized to JSON; the ids go in the query
                    // string.
                    string lData = JsonConvert.SerializeObject(Fence);

                    lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/UpdateFence?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}", new StringContent(lData, Encoding.Default, "application/json"));
                    if (lResponse != null && lResponse.IsSuccessStatusCode)
                    {
                        string lResultString = await lResponse.Content.ReadAsStringAsync();
                        // Returns the server's JSON boolean; false when logged out, on a
                        // non-success status or on an exception.
                        lResult = JsonConvert.DeserializeObject<bool>(lResultString);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to update the fence");
            }
            return lResult;
        }

        // 05/01/2021 added to allow individual device name
        public async Task<string> GetFriendlyName()
        {
            HttpClient Client = PrepareRequest();
            string lResult = null;
            try
            {
                // Needs only the serial, not a login; every failure returns null without an error
                // message.
                HttpResponseMessage lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/GetMyName?Serial={SerialNo}");
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<string>(lResultString);
                }
            }
            catch (Exception e)
            {
            }
            return lResult;
        }
        // sets the device friendly name
        public async Task<bool> SetFriendlyName(string FriendlyName)
        {
            bool lResult = false;
            HttpClient Client = PrepareRequest();
            try
            {
                ClearError();
                // Needs only the serial; both values are escaped, so a name with spaces or an
                // ampersand stays a single parameter.
                HttpResponseMessage lResponse = await Client.PostAsync($"{mApiUrl}api/MobileApp/UpdateMyName?Serial={QueryValue(SerialNo)}&Name={QueryValue(FriendlyName)}", new StringContent(""));
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<bool>(lResultString);
                }
            }
            catch (HttpRequestException e)
            {
                // Falls back to the fixed English text when no account is loaded.
                ErrorHandler(mLogin?.FailToComText ?? "Failed to communicate with the server.  Make sure you have an internet connection and try again");
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to set device friendly name");
            }
            return lResult;
        }

        public async Task<Location> SearchAddress(string Address)
        {
            Location lResult = null;
            HttpClient Client = PrepareRequest();
            try
            {
                // The address is escaped through QueryValue, so a null address is sent as an empty
                // value.
                HttpResponseMessage lResponse = await Client.GetAsync($"{mApiUrl}api/MobileApp/SearchAddress?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&Value={QueryValue(Address)}");
                if (lResponse != null && lResponse.IsSuccessStatusCode)
                {
                    string lResultString = await lResponse.Content.ReadAsStringAsync();
                    lResult = JsonConvert.DeserializeObject<Location>(lResultString);

                    // A result at 0,0 is treated as not found and returns null.
                    if (lResult.Latitude == 0.0 && lResult.Longitude == 0.0)
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                ErrorHandler($"{e.Message} occurred while attempting to search for the address");
            }
            return lResult;
        }

        private static string QueryValue(string Value)
        {
            // Null becomes an empty string; other values are percent-encoded, so "a b&c" becomes
            // "a%20b%26c".
            return Value == null ? "" : Uri.EscapeDataString(Value);
        }

        // one handler for every call, so its connections are reused instead of opened per call
        private static readonly HttpClientHandler sHandler = new HttpClientHandler();

        private HttpClient PrepareRequest()
        {
            // Passing false means disposing this client leaves the shared handler open for later
            // requests.
            HttpClient lResult = new HttpClient(sHandler, false);
            // Callers pass absolute URLs, which take precedence over this base address.
            lResult.BaseAddress = mApiUrl;
            lResult.Timeout = mTimeout;

            // Set the Accept header for CMD API
            lResult.DefaultRequestHeaders.Accept.Clear();
            // Asks for JSON, since every caller parses the body with JsonConvert.
            lResult.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return lResult;
        }

        public string DistanceUnits
        {
            get
            {
                if (mLogin != null)
                {
                    // Returns the speed unit label, and an empty string when no account is loaded.
                    return mLogin.DistanceUnits == DisanceUnits.Miles ? "mph" : "kph"; 
                }
                return "";
            }
        }

        public string DateTimeFormat
        {
            get
            {
                DateFormat lDate = DateFormat.GB;
                if (mLogin != null)
                {
                    // A null format on the account falls back to GB.
                    lDate = mLogin.DateFormat == null ? DateFormat.GB : (DateFormat)mLogin.DateFormat;
                }
                // Both patterns use a 24-hour clock and differ only in whether the day or the
                // month comes first.
                return lDate == DateFormat.US ? "MM/dd/yyyy HH:mm:ss" : "dd/MM/yyyy HH:mm:ss";
            }
        }

        public void ClearError()
        {
            if (DebugMessage != null)
            {
                // An empty message tells subscribers to clear any error they are showing.
                DebugMessage("");
            }
        }

        public void ErrorHandler(string Message)
        {
            // Writes to the console without a newline and then passes the message to any
            // DebugMessage subscribers.
            Console.Write(Message);
            if (DebugMessage != null)
            {
                DebugMessage(Message);
            }
        }
    }
}
