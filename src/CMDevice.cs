using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GPSTracking
{
    public delegate void DeviceEventHandler(CMDevice Device);

    /// <summary>
    /// The members of the device model that the pages, the list renderer and the map read beside
    /// the server's fields in Settings.cs.
    /// </summary>
    public partial class CMDevice
    {
        public event DeviceEventHandler PositionChanged;
        public event DeviceEventHandler MotionAlarmChanged;
        public event DeviceEventHandler IconChanged;
        public event DeviceEventHandler AppOptionsChanged;

        /// <summary>
        /// bit 0x01 arm, 0x02 route, 0x04 street view, 0x08 traffic, 0x10 messages, 0x20 map type
        /// </summary>
        public int AppOptions { get; set; }

        /// <summary>
        /// bit 131072 lets a user who is not an admin open the device settings
        /// </summary>
        public int DeviceSettings { get; set; }

        public bool isCamera { get; set; }

        public string DeviceInfo { get; set; }

        public bool MotionAlarmEnabled { get; set; }

        private int mPositionAccuracy;
        /// <summary>
        /// accuracy of the position in metres
        /// </summary>
        public int PositionAccuracy
        {
            get { return mPositionAccuracy; }
            set
            {
                if (mPositionAccuracy != value)
                {
                    mPositionAccuracy = value;
                    mAccuracyStr = value.ToString() + "m";
                    RaisePropertyChanged("PositionAccuracy");
                    RaisePropertyChanged("AccuracyStr");
                }
            }
        }

        public PositionTypes PositionType { get; set; }

        public byte[] MapImage { get; set; }

        public byte[] ListImage { get; set; }

        public Data[] History { get; set; }

        public CameraModel Camera { get; set; }

        public string SpeedStr { get { return mSpeedStr; } }

        public string HeadingStr { get { return mHeadingStr; } }

        public string AccuracyStr { get { return mAccuracyStr; } }

        public string LatLonText { get { return Lat.ToString("0.00000") + ", " + Lon.ToString("0.00000"); } }

        public string LastCommTimeString { get { return FormatTime(LastCommTime); } }

        public string LastGPSFixTimeString { get { return FormatTime(LastGPSFix); } }

        public string StatusImageSource { get { return "circle" + StatusColor; } }

        public string BackgroundColor { get { return ExpirationDisplay ?? "#000000"; } }

        public bool ShowBatteryIcon { get { return BatteryLevel > 0 || OnCharge; } }

        public string BatteryIcon { get { return BatteryImage(false); } }

        public string BatteryIconMap { get { return BatteryImage(true); } }

        private string BatteryImage(bool ForMap)
        {
            if (OnCharge)
            {
                return "charging.png";
            }
            if (BatteryLevel <= 10)
            {
                return "lowbattery.png";
            }
            string lName = BatteryLevel > 75 ? "fullbattery" : BatteryLevel > 50 ? "threequartersbattery" : BatteryLevel > 25 ? "halfbattery" : "quarterbattery";
            return lName + (ForMap ? "2.png" : ".png");
        }

        /// <summary>
        /// Shows a server time ("dd/MM/yyyy hh:mm:ss tt" or 24 hour) in the account's date format;
        /// text that is not such a time is shown as it came.
        /// </summary>
        private static string FormatTime(string Time)
        {
            DateTime lTime;
            if (DateTime.TryParseExact(Time, new[] { "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out lTime))
            {
                return lTime.ToString(App.Api.DateTimeFormat, CultureInfo.InvariantCulture);
            }
            return Time;
        }

        /// <summary>
        /// Takes the values of a freshly polled copy of this device. History and Camera are held by
        /// the app and stay. The events tell the map what moved or changed.
        /// </summary>
        public void UpdateDevice(CMDevice Device, bool ListUpdated)
        {
            bool lMoved = Lat != Device.Lat || Lon != Device.Lon;
            bool lAlarm = MotionAlarmEnabled != Device.MotionAlarmEnabled;
            bool lIcon = !(MapImage ?? new byte[0]).SequenceEqual(Device.MapImage ?? new byte[0]);
            bool lOptions = AppOptions != Device.AppOptions;

            if (Device != this)
            {
                foreach (PropertyInfo lProperty in typeof(CMDevice).GetProperties())
                {
                    if (lProperty.CanWrite && lProperty.Name != "History" && lProperty.Name != "Camera")
                    {
                        lProperty.SetValue(this, lProperty.GetValue(Device));
                    }
                }
            }

            if (ListUpdated)
            {
                RaisePropertyChanged("");
            }
            if (lMoved)
            {
                RaisePropertyChanged("LatLonText");
                PositionChanged?.Invoke(this);
            }
            if (lAlarm)
            {
                MotionAlarmChanged?.Invoke(this);
            }
            if (lIcon)
            {
                IconChanged?.Invoke(this);
            }
            if (lOptions)
            {
                AppOptionsChanged?.Invoke(this);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
