/*
 * Holds the signed-in user's session, account texts, device list and fences in one lazily loaded
 * instance, stored as JSON under the key UserInfo through App.Load and App.Save. SetDetails
 * records a login and rebuilds the device list, UpdateDevices merges later device responses into
 * it, and UpdateFences raises FencesChanged when the raw fence text changes. The static text
 * properties read display strings from the instance's Account. A stored session 12 hours old or
 * older is cleared when the instance is first loaded.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace GPSTracking
{
    public class User
    {
        public string PlayerUserID { get; set; }
        public string PlayerToken { get; set; }

        public int PushSettings { get; set; }

        /// <summary>
        /// All four parts are needed: an account, a non-empty SessionID, a non-empty email address
        /// and a device response. Clear sets Account and DeviceResponse to null, so this is false
        /// after any clear.
        /// </summary>
        public bool IsLoggedIn
        {
            get
            {
                return this.Account != null && !string.IsNullOrEmpty(Account.SessionID) && !string.IsNullOrEmpty(this.EmailAddress) && this.DeviceResponse != null;
            }
        }

        public AccountObj Account { get; set; }
        public bool RememberPassword { get; set; }
        public string EmailAddress { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Null until a login or device update; ShouldBeLoggedOut measures the session's age from
        /// it.
        /// </summary>
        public DateTime? LastUpdateUtc { get; set; }
        public DateTime LastFenceUpdateUtc { get; set; }
        public DeviceResponse DeviceResponse { get; set; }

        /// <summary>
        /// Devices and Fences are not serialized. Devices is rebuilt from DeviceResponse when the
        /// instance loads, and Fences stays empty until UpdateFences sets it.
        /// </summary>
        [JsonIgnore]
        public CollectionWithSuspend<DeviceItem> Devices { get; private set; }

        /// <summary>
        /// The last raw fence text received, which UpdateFences compares against. As a private
        /// field it is not written by the JSON serializer, so it starts null after a load.
        /// </summary>
        string rawFenceText;
        [JsonIgnore]
        public Fence[] Fences { get; private set; }

        /// <summary>
        /// Each static text goes through Instance, so the first read can load the user from
        /// storage; these return null when no account is loaded.
        /// </summary>
        public static string SearchText { get { return Instance?.Account?.SearchText; } }
        public static string GoogleAPIKeyApp {  get { return Instance?.Account?.GoogleAPIKeyApp; } }
        public static string AccountSettingsText { get { return Instance?.Account?.AccountSettingsText; } }
        public static string ChangePasswordText { get { return Instance?.Account?.ChangePassword; } }
        public static string PushSettingsText { get { return Instance?.Account?.PushSettingsText; } }

        public static string OldPasswordText { get { return Instance?.Account?.OldPassword; } }
        public static string NewPasswordText { get { return Instance?.Account?.NewPassword; } }
        public static string ConfirmPasswordText { get { return Instance?.Account?.ConfirmPassword; } }
        public static string ChangePasswordSuccess { get { return Instance?.Account?.PasswordChangedSuccessfully; } }
        public static string ChangePasswordNotMatch { get { return Instance?.Account?.TheNewandOldMatch; } }
        public static string ChangePassword401 { get { return Instance?.Account?.FailedToChangePassword; } }
        public static string LogoutText { get { return Instance?.Account?.LogoutText; } }

        public static string SettingsText { get { return Instance?.Account?.SettingsText; } }
        public static string DeviceSettingsText { get { return Instance?.Account?.DeviceSettingsText; } }

        public static string NameText { get { return Instance?.Account?.NameText; } }
        public static string ClipBoardText { get { return Instance?.Account?.ClipBoardText; } }
        public static string DSTText { get { return Instance?.Account?.DSTText; } }
        public static string LowBattTxt { get { return Instance?.Account?.LowBattTxt; } }
        public static string MaxSpeedTxt { get { return Instance?.Account?.MaxSpeedTxt; } }
        public static string NotesTxt { get { return Instance?.Account?.NotesTxt; } }
        public static string AlertCont1Text { get { return Instance?.Account?.AlertCont1Text; } }
        public static string AlertCont2Text { get { return Instance?.Account?.AlertCont2Text; } }
        public static string AlertCont3Text { get { return Instance?.Account?.AlertCont3Text; } }

        public static string SaveText { get { return Instance?.Account?.SaveText; } }
        public static string CommandHeaderText { get { return Instance?.Account?.CommandHeaderText; } }
        public static string SendCommandText { get { return Instance?.Account?.SendCommandText; } }

        public static string ContactText { get { return Instance?.Account?.ContactText; } }
        public static string AllText { get { return Instance?.Account?.AllText; } }
        public static string StSpText { get { return Instance?.Account?.StSpText; } }
        public static string UnitSpeedText { get { return Instance?.Account?.UnitSpeedText; } }
        public static string DateFormatText { get { return Instance?.Account?.DateFormatText; } }
        public static string PasswordPlaceholder { get { return Instance?.Account?.PasswordPlaceholder; } }

        /// <summary>
        /// Unlike the others, these two fall back to built-in English text when the account has
        /// none, so connection messages show even before login.
        /// </summary>
        public static string FailToComText { get { string lResult = Instance?.Account?.FailToComText; if (string.IsNullOrEmpty(lResult)) lResult = "Failed to communicate with the server."; return lResult; } }

        public static string CommConnected { get { string lResult = Instance?.Account?.CommConnected; if (string.IsNullOrEmpty(lResult)) lResult = "Connected to the server."; return lResult; } }

        public static string AccountSettingsSavedText { get { return Instance?.Account?.AccountSettingsSavedText; } }
        public static string CommandPasswordIncorrectText { get { return Instance?.Account?.CommandPasswordIncorrectText; } }
        public static string CommandSentText { get { return Instance?.Account?.CommandSentText; } }
        public static string SelectCommandText { get { return Instance?.Account?.SelectCommandText; } }
        public static string TimeZoneNumberText { get { return Instance?.Account?.TimeZoneNumberText; } }
        public static string OKText { get { return Instance?.Account?.OKText; } }
        public static string DevSettingsSavedText { get { return Instance?.Account?.DevSettingsSavedText; } }
        public static string AutoArmNoChangeText { get { return Instance?.Account?.AutoArmNoChangeText; } }

        public static string ArmWaitText { get { return Instance?.Account?.ArmWaitText; } }
        public static string TimeOutText { get { return Instance?.Account?.TimeOutText; } }
        public static string FailedSaveDevText { get { return Instance?.Account?.FailedSaveDevText; } }
        public static string FailedSaveAccText { get { return Instance?.Account?.FailedSaveAccText; } }
        public static string TimeZoneText { get { return Instance?.Account?.TimeZoneText; } }
        public static string LangChangeText { get { return Instance?.Account?.LangChangeText; } }
        public static string DMYText { get { return Instance?.Account?.DMYText; } }
        public static string MDYText { get { return Instance?.Account?.MDYText; } }
        public static string OnText { get { return Instance?.Account?.OnText; } }
        public static string OffText { get { return Instance?.Account?.OffText; } }
        public static string ConfirmDisarm {  get { return Instance?.Account?.ConfirmDisarm; } }
        public static string ConfirmArm { get { return Instance?.Account?.ConfirmArm; } }
        public static string Yes { get { return Instance?.Account?.Yes; } }
        public static string No { get { return Instance?.Account?.No; } }

        public static string EnterContactPlaceholder { get { return Instance?.Account?.EnterContactPlaceholder; } }

        public event EventHandler FencesChanged;

        /// <summary>
        /// True when 12 hours or more have passed since LastUpdateUtc, and Math.Abs also counts a
        /// stored time in the future. For example, a last update at 08:00 UTC with the time now
        /// 20:00 UTC gives 12 hours, so the user is logged out. A null time never logs out.
        /// </summary>
        private bool ShouldBeLoggedOut
        {
            get
            {
                if (LastUpdateUtc != null)
                {
                    return Math.Abs((DateTime.UtcNow - LastUpdateUtc.Value).TotalHours) >= 12;
                }
                return false;
            }
        }

        /// <summary>
        /// Devices must exist before Clear runs, because Clear empties it. Clear(false) does not
        /// save; this matters because Load constructs Users while instance is still null, and
        /// saving would go back into Instance and load again.
        /// </summary>
        public User()
        {
            Devices = new CollectionWithSuspend<DeviceItem>();
            Fences = new Fence[0];
            EmailAddress = "";
            Password = "";
            RememberPassword = true;
            Clear(false);
        }

        /// <summary>
        /// The email address and RememberPassword survive a clear, and the password survives only
        /// when RememberPassword is set. Devices is left empty, without the show-all entry.
        /// </summary>
        public void Clear(bool save)
        {
            Account = null;
            DeviceResponse = null;
            if (!this.RememberPassword)
            {
                Password = "";
            }

            this.LastUpdateUtc = null;
            Devices.Clear();

            if (save)
            {
                this.Save();
            }
        }

        /// <summary>
        /// Saves before rebuilding the list; Devices is not serialized, so that order makes no
        /// difference to what is stored.
        /// </summary>
        public void SetDetails(string emailAddress, string password, bool rememberPassword, AccountObj account, DeviceResponse result)
        {
            this.EmailAddress = emailAddress;
            this.Password = password;
            this.Account = account;
            this.RememberPassword = rememberPassword;
            this.DeviceResponse = result;

            this.LastUpdateUtc = DateTime.UtcNow;
            this.Save();
            RefreshAllDevices();
        }

        /// <summary>
        /// Ignored unless the user is already logged in, so it cannot be used to log in.
        /// </summary>
        public void UpdateAccount(AccountObj account)
        {
            if (this.IsLoggedIn)
            {
                this.Account = account;
                this.Save();
            }
        }

        /// <summary>
        /// Merges by dbID: a matching item gets the new POCO, and a new device is added at the end,
        /// not in name order. Devices missing from the response are kept. LastUpdateUtc is set even
        /// for a null result, which extends the 12-hour window, but it is then not saved.
        /// </summary>
        public void UpdateDevices(DeviceResponse result)
        {
            this.LastUpdateUtc = DateTime.UtcNow;
            if (result != null)
            {
                bool didChange = false;
                // A non-null result whose Devices list is null throws here.
                foreach (var newDevicePoco in result.Devices)
                {
                    // The show-all entry has a null DevicePOCO, so this match skips it.
                    var device = (this.Devices.FirstOrDefault(d => d.DevicePOCO != null && d.DevicePOCO.dbID == newDevicePoco.dbID));
                    if (device != null)
                    {
                        device.DevicePOCO = newDevicePoco;
                        didChange = true;
                    }
                    else
                    {
                        this.Devices.Add(new DeviceItem(newDevicePoco));
                        didChange = true;
                    }
                }
                // Account must be non-null here. The new session id is saved only when the
                // response listed at least one device, since every listed device sets didChange.
                this.Account.SessionID = result.SessionID;
                if (didChange)
                {
                    this.Save();
                }
            }
        }

        /// <summary>
        /// Two nulls mean a forced notify: listeners are told without any change to the stored
        /// fences. Otherwise fences are replaced only when the raw text differs from the last one,
        /// so the same text arriving with a different array is ignored.
        /// </summary>
        public void UpdateFences(string rawFenceText, Fence[] fences)
        {
            if (rawFenceText == null && fences == null)
            {
                if (this.FencesChanged != null)
                {
                    OnFencesChanged();
                }
            }
            else
            {
                if (this.rawFenceText != rawFenceText)
                {
                    this.rawFenceText = rawFenceText;
                    this.Fences = fences;

                    if (FencesChanged != null)
                    {
                        OnFencesChanged();
                    }
                }
            }
        }

        protected virtual void OnFencesChanged()
        {
            FencesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The finally makes sure Resume runs even if sorting or adding throws. The first item,
        /// with a null POCO, stands for all devices, and the rest follow ordered by Name.
        /// </summary>
        private void RefreshAllDevices()
        {
            try
            {
                this.Devices.Suspend();
                this.Devices.Clear();
                this.Devices.Add(new DeviceItem(null)); //show all
                if (this.DeviceResponse != null)
                {
                    foreach (var d in this.DeviceResponse.Devices.OrderBy(d => d.Name))
                    {
                        this.Devices.Add(new DeviceItem(d));
                    }
                }

            }
            finally
            {
                this.Devices.Resume();
            }
        }

        private static User instance = null;

        /// <summary>
        /// instance is assigned before Clear(true), so that Clear's Save, which goes through
        /// Instance, finds it instead of loading again. A session that has not expired gets its
        /// device list rebuilt from the stored response.
        /// </summary>
        public static User Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = Load();
                    if (instance.ShouldBeLoggedOut)
                    {
                        instance.Clear(true);
                    }
                    else
                    {
                        instance.RefreshAllDevices();
                    }                    
                }
                return instance;
            }
        }

        /// <summary>
        /// Always saves the shared instance, not this object, so calling Save on any other User
        /// writes the shared instance's state.
        /// </summary>
        public void Save()
        {
            User.Save(User.Instance);
        }

        const string instancePersistanceName = "UserInfo";

        /// <summary>
        /// Missing, empty or unreadable JSON each give a fresh User, so a storage or parse failure
        /// never reaches Instance.
        /// </summary>
        private static User Load()
        {

            try
            {
                var userInfoJson = App.Load(instancePersistanceName);
                if (string.IsNullOrEmpty(userInfoJson))
                {
                    return new User();
                }

                return Newtonsoft.Json.JsonConvert.DeserializeObject<User>(userInfoJson);
            }
            catch (Exception) { }
            return new User();
        }

        private static void Save(User user)
        {
            string userJson = Newtonsoft.Json.JsonConvert.SerializeObject(user);
            App.Save(instancePersistanceName, userJson);
        }
    }
}
