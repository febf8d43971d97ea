// Stand-in for the tracking server the app talks to: the in-memory state it answers from (accounts,
// devices, fences, history, messages, cameras, ...), loaded from the seed JSON file, and the wire
// shapes the app reads. JSON keys are the property names unless a JsonPropertyName says otherwise.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TrackingServer
{
    public static class Wire
    {
        // Keys are read case-insensitively and written as declared; null values are left out;
        // "+", "&", "'" and the like are written as they are, not as \u escapes.
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    public sealed class State
    {
        // Hold this lock while reading or changing anything below.
        [JsonIgnore]
        public object Sync { get; } = new object();

        public List<Account> Accounts { get; set; } = new List<Account>();

        // Keyed by AccountID.
        public Dictionary<int, List<Device>> Devices { get; set; } = new Dictionary<int, List<Device>>();
        public Dictionary<int, List<AppUser>> OtherUsers { get; set; } = new Dictionary<int, List<AppUser>>();

        // Fences carry their own AccountID.
        public List<Fence> Fences { get; set; } = new List<Fence>();

        // Keyed by device dbID.
        public Dictionary<int, List<Command>> Commands { get; set; } = new Dictionary<int, List<Command>>();
        public Dictionary<int, List<HistoryRecord>> History { get; set; } = new Dictionary<int, List<HistoryRecord>>();
        public Dictionary<int, List<UserMessage>> Messages { get; set; } = new Dictionary<int, List<UserMessage>>();
        public Dictionary<int, Camera> Cameras { get; set; } = new Dictionary<int, Camera>();


        // Phone serial -> friendly name.
        public Dictionary<string, string> FriendlyNames { get; set; } = new Dictionary<string, string>();

        // Filled while running: session id -> AccountID, what each account's phone last reported,
        // and every command the server accepted.
        [JsonIgnore]
        public Dictionary<string, int> Sessions { get; } = new Dictionary<string, int>();
        [JsonIgnore]
        public Dictionary<int, PhoneReport> Phones { get; } = new Dictionary<int, PhoneReport>();
        [JsonIgnore]
        public List<SentCommand> SentCommands { get; } = new List<SentCommand>();

        public static State Load(string path)
        {
            return JsonSerializer.Deserialize<State>(File.ReadAllText(path), Wire.Options);
        }

        public Account Account(int accountId)
        {
            return Accounts.FirstOrDefault(a => a.AccountID == accountId);
        }

        public List<Device> DevicesOf(int accountId)
        {
            return Devices.TryGetValue(accountId, out List<Device> list) ? list : new List<Device>();
        }

        // Any account's device.
        public Device Device(int dbId)
        {
            return Devices.Values.SelectMany(d => d).FirstOrDefault(d => d.DbID == dbId);
        }

        public PhoneReport Phone(int accountId)
        {
            if (!Phones.TryGetValue(accountId, out PhoneReport phone))
            {
                phone = new PhoneReport();
                Phones[accountId] = phone;
            }
            return phone;
        }
    }

    // The AccountObj the app signs in with; the texts and any other seed keys ride in Texts.
    public sealed class Account
    {
        public int AccountID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int? Lang { get; set; }
        public int? DistanceUnits { get; set; }
        public int? DateFormat { get; set; }
        public bool AdminEnabled { get; set; }
        public bool ShowOtherAppUsers { get; set; }
        public bool CanEditFences { get; set; }
        public int AccOptions { get; set; }
        public string BLEUID { get; set; }
        public int BLEMaj { get; set; }
        public int BLEMin { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement> Texts { get; set; }
    }

    // The app's CMDevice. Texts derived from other values are computed so they always agree.
    public sealed class Device
    {
        [JsonPropertyName("dbID")]
        public int DbID { get; set; }
        public string UID { get; set; }
        public string Name { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public int Heading { get; set; }
        public int SpeedKPH { get; set; }
        public string Address { get; set; }
        public int Status { get; set; }
        public int MotionStatus { get; set; }
        public int DeviceType { get; set; }
        public int SubType { get; set; }
        public int CurrentMode { get; set; }
        public int PendingMode { get; set; }
        public int PositionSource { get; set; }
        public string StatusText { get; set; }
        public string StatusColor { get; set; }
        public string LastCommandText { get; set; }
        public string LastCommTime { get; set; }
        public string LastGPSFix { get; set; }
        public double BatteryLevel { get; set; }
        public string BatteryLevelText => BatteryLevel.ToString("0", CultureInfo.InvariantCulture) + "%";
        public int PositionAccuracy { get; set; }
        public int PositionType { get; set; }
        public int GPSAccuracy => PositionAccuracy;
        public string GPSAccuracyText => PositionAccuracy > 0 ? PositionAccuracy.ToString(CultureInfo.InvariantCulture) + "m" : "";
        public string AuxTxt { get; set; }
        public string IntervalString { get; set; }
        public string SubscriptionExpiration { get; set; }
        public string ExpirationStatus => string.IsNullOrEmpty(SubscriptionExpiration) ? "" : (IsExpired ? "Subscription expired " : "Subscription expires ") + SubscriptionExpiration;
        public string ExpirationDisplay => IsExpired ? "#d9534f" : "#5cb85c";
        public bool AdminEnabled { get; set; }
        public bool CommandsEnabled { get; set; }
        public bool HistoryEnabled { get; set; }
        public bool FencesEnabled { get; set; }
        public bool AutoArmActive { get; set; }
        public bool MotionAlarmEnabled { get; set; }
        public string CommandPassword { get; set; }
        public bool DSTEnabled { get; set; }
        public double TimeOffset { get; set; }
        public double LowBatteryLevel { get; set; }
        public int MaxSpeed { get; set; }
        public string Notes { get; set; }
        public JsonObject AlertContacts { get; set; }
        public string ContactPlaceHolder { get; set; }
        public int AppOptions { get; set; }
        public int DeviceSettings { get; set; }
        [JsonPropertyName("isCamera")]
        public bool IsCamera { get; set; }
        public string DeviceInfo { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        private bool IsExpired
        {
            get
            {
                return DateTime.TryParseExact(SubscriptionExpiration, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiry)
                    && expiry < DateTime.Today;
            }
        }
    }

    public sealed class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public sealed class Fence
    {
        public int? DBID { get; set; }
        public string Name { get; set; }
        public int? Color { get; set; }
        public bool Delete { get; set; }
        public List<string> AppliesToDevices { get; set; }
        public bool AlertOnEntry { get; set; }
        public bool AlertOnExit { get; set; }
        public List<Location> Path { get; set; }
        // Kilometres; the app's RadiusMetres key is ignored on input and not sent back.
        public double Radius { get; set; }
        public int AccountID { get; set; }
        public bool AssignAccountOnEntry { get; set; }
        public string Description { get; set; }
        public bool Show { get; set; }
        public bool OneTimeFence { get; set; }
        public int RemDevID { get; set; }
        public Location EffectiveCenter { get; set; }
        // Metres.
        public double EffectiveRadius { get; set; }

        // The centre of the path's bounding box, and the circle's radius or the farthest corner.
        public void UpdateEffectiveArea()
        {
            if (Path.Count == 0)
            {
                return;
            }
            double lat = (Path.Min(p => p.Latitude) + Path.Max(p => p.Latitude)) / 2;
            double lon = (Path.Min(p => p.Longitude) + Path.Max(p => p.Longitude)) / 2;
            EffectiveCenter = new Location { Latitude = lat, Longitude = lon };
            EffectiveRadius = Path.Count == 1 ? Radius * 1000 : Path.Max(p => Metres(lat, lon, p.Latitude, p.Longitude));
        }

        private static double Metres(double lat1, double lon1, double lat2, double lon2)
        {
            double rad = Math.PI / 180;
            double a = Math.Pow(Math.Sin((lat2 - lat1) * rad / 2), 2)
                + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin((lon2 - lon1) * rad / 2), 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(a));
        }
    }

    // One history point (the app's Data).
    public sealed class HistoryRecord
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        // "Start", "Stop" or "Position".
        [JsonPropertyName("msgtype")]
        public string MsgType { get; set; }
        // ISO date and time, e.g. "2026-12-10T08:00:00".
        [JsonPropertyName("dt")]
        public string Dt { get; set; }
        public string PositionAt { get; set; }
        public string Location { get; set; }
        public string SpeedStr { get; set; }
        public string DistanceStr { get; set; }
        public double Heading { get; set; }
        public int Accuracy { get; set; }
        public string AccuracyColor { get; set; }
        public string HeadingBase64 { get; set; }
    }

    public sealed class Command
    {
        public int CommandID { get; set; }
        public string CommandName { get; set; }
    }

    public sealed class SentCommand
    {
        public int DeviceID { get; set; }
        public int CommandID { get; set; }
    }

    public sealed class UserMessage
    {
        public int IDX { get; set; }
        public string ID { get; set; }
        public string Message { get; set; }
        public int Sent { get; set; }
        // "dd/MM/yyyy HH:mm:ss"
        public string DateAdded { get; set; }
        public int MessageType { get; set; }
        public string Recipient { get; set; }
    }

    // The app's CameraModel.
    public sealed class Camera
    {
        public int CameraRowID { get; set; }
        public int NumberofCameras => Channels.Count;
        public bool LiveStreamEnabled { get; set; }
        public bool FileSystemDownloadEnabled { get; set; }
        public int Settings { get; set; }
        [JsonPropertyName("camerainfo")]
        public List<Channel> Channels { get; set; } = new List<Channel>();
    }

    // The app's ChannelModel; Status 0 off, 1 live.
    public sealed class Channel
    {
        public int CamID { get; set; }
        public string ChannelName { get; set; }
        public int Status { get; set; }
        public string FullStream { get; set; }
    }

    // The app's AppUSerLocations.
    public sealed class AppUser
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public bool Show { get; set; }
    }

    // What an account's phone last sent with GetDeviceData / GetOtherUsers.
    public sealed class PhoneReport
    {
        public int PushSettings { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        // The connections its polls came on.
        public HashSet<string> Connections { get; } = new HashSet<string>();
    }
}
