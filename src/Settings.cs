using System;

namespace GPSTracking
{
	/// <summary>
	/// Geofence record, sent to the server wrapped in PutFencesRequest.
	/// </summary>
	public class Fence
	{
		public int? DBID { get; set; } // used for adding a new fence

		public string Name { get; set; }

		public int? Color { get; set; }

		public bool Delete { get; set; }

		public System.Collections.Generic.List<string> AppliesToDevices { get; set; }

		public bool AlertOnEntry { get; set; }
		public bool AlertOnExit { get; set; }
		public System.Collections.Generic.List<Location> Path { get; set; }
		public double Radius { get; set; }
		/// <summary>
		/// Radius is held in kilometres, and this property converts to and from metres. A Radius of
		/// 0.25 reads back as 250, and setting 1500 stores a Radius of 1.5.
		/// </summary>
		public double RadiusMetres { get { return Radius * 1000; } set { Radius = value / 1000; } }
		public int AccountID { get; set; }
		public bool AssignAccountOnEntry { get; set; }
		public string Description { get; set; }
		public bool Show { get; set; }
		public bool OneTimeFence { get; set; }
		public int RemDevID { get; set; }
		public Location EffectiveCenter { get; set; }
		public double EffectiveRadius { get; set; }

		/// <summary>
		/// This is a shallow copy. AppliesToDevices and Path point at the same lists as the source,
		/// so adding or removing an entry through one fence changes the other. Delete,
		/// EffectiveCenter and EffectiveRadius are not copied and keep their defaults (false, null,
		/// 0). A null FromFence throws NullReferenceException.
		/// </summary>
		public static Fence Copy(Fence FromFence)
		{

			Fence ff = new Fence();

			ff.DBID = FromFence.DBID;
			ff.AccountID = FromFence.AccountID;
			ff.AlertOnEntry = FromFence.AlertOnEntry;
			ff.AlertOnExit = FromFence.AlertOnExit;
			ff.AppliesToDevices = FromFence.AppliesToDevices;
			ff.AssignAccountOnEntry = FromFence.AssignAccountOnEntry;
			ff.Color = FromFence.Color;
			ff.Description = FromFence.Description;
			ff.Name = FromFence.Name;
			ff.OneTimeFence = FromFence.OneTimeFence;
			ff.Path = FromFence.Path;            
			ff.Radius = FromFence.Radius;
			ff.RemDevID = FromFence.RemDevID;
			ff.Show = FromFence.Show;


			return ff;

		}


	}


	/// <summary>
	/// Fence data that is sent to the server built to save and copy Fence() objects
	/// </summary>
	public class PutFencesRequest
	{
		public int AccountID { get; set; }

		public string SessionID { get; set; }

		/// <summary>
		/// By default Newtonsoft.Json uses the property name as the JSON key, so this goes out as
		/// "settings" in lower case. Renaming the property changes the key the server receives.
		/// </summary>
		public Fence settings { get; set; }


	}


	/// <summary>
	/// These objects hold information used in GET/fencebreach and GET/extrafencealerts calls to the server
	/// </summary>
	public class AlertObj
	{
		public int DBID { get; set; }
		public MessageType AlertType { get; set; }
		public string AlertTime { get; set; }
		public string Message { get; set; }

		//This Color string is returned in the GET/fencebreach and GET/alerts calls
		public string Color { get; set; }
	}


	/// <summary>
	/// model for location/joytag updates
	/// </summary>
	public class Location
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

    /// <summary>
    /// Basic device object for use in data() 
    /// </summary>
    public class Devices
    {
        public string Name { get; set; }

        public int DBID { get; set; }

        /// <summary>
        /// This is serialized under the lower-case key "data", since the property name is used as
        /// written. A rename changes the JSON.
        /// </summary>
        public System.Collections.Generic.List<Data> data { get; set; }

        public string Account { get; set; }

        /// <summary>
        /// this is the device UID or IMEI for users that login without unlock codes
        /// </summary>
        public string UID { get; set; }

        public DateFormat Culture { get; set; }

        public DisanceUnits Units { get; set; }

        public DeviceTypes DeviceType { get; set; }
    }

    /// <summary>
    /// View model for one device card, built on MvvmLight's ViewModelBase. Properties with a
    /// backing field raise PropertyChanged, most of them only when the value actually changes.
    /// Auto-properties raise nothing, so bound views do not see changes made to them after binding.
    /// </summary>
    public partial class CMDevice : GalaSoft.MvvmLight.ViewModelBase
    {       
       

        /// <summary>
        /// device index in database, for use in data()
        /// </summary>
        public int dbID { get; set; }

        public string UID { get; set; }

        /// <summary>
        /// "dd/mm/yyyy hh:mm:ss a"
        /// </summary>
        public string LastGPSFix
        {
            get { return mLastGPSFix; }
            set
            {
                // Besides its own name, this also notifies LastGPSFixTimeString, so anything bound
                // to the formatted form re-reads it when the raw value changes.
                if (mLastGPSFix != value)
                {
                    mLastGPSFix = value;                   
                    RaisePropertyChanged("LastGPSFix");
                    RaisePropertyChanged("LastGPSFixTimeString");
                }
            }
        }


		//"English", "French", "Spanish", "Portuguese", "Chinese", "TradChinese", "Italian", "German"
		public int Language { get; set; }
       
       //
       // Summary:
       //     aux text message, can be used to add user specific notes on device card		   
	   public string AuxTxt {get;set;}
		/// <summary>
		///  dd/mm/yyyy hh:mm:ss a
		/// </summary>
		private string mLastCommTime;
        public string LastCommTime {
            get { return mLastCommTime; }
            set
            {
                // This also notifies LastCommTimeString, so the formatted text is re-read together
                // with the raw value.
                if (mLastCommTime != value)
                {
                    mLastCommTime = value;
                    RaisePropertyChanged("LastCommTime");
                    RaisePropertyChanged("LastCommTimeString");
                }
            } }
		private string mAddress;
        private string mStatusText;
        private string mBatteryLevelText;
        private string mGPSAccuracyText;
        private string mLastGPSFix;
        private string mLastCommandText;

        private int mSpeedKPH;
        public int SpeedKPH {
            get{ return mSpeedKPH; }
            set
            {
                // The speed string is rebuilt only when this setter runs, so a later change to
                // App.Api.DistanceUnits keeps the old unit text until the speed is set again. This
                // setter has no equality check, so every assignment raises both notifications.
                // App.Api must be set before the first assignment, or this line throws.
                mSpeedKPH = value;

                // check the users units
                if(App.Api.DistanceUnits == "kph")
                {
                    mSpeedStr = mSpeedKPH.ToString() + "kph";
                }
                else
                {
                    // The mph figure comes from the stored kph times 0.621371192, passed through
                    // Math.Round, which rounds halves to the nearest even number. For example, 100
                    // kph gives 62.137, shown as "62mph". Any unit setting other than exactly
                    // "kph" lands in this branch.
                    mSpeedStr = ((int)Math.Round(SpeedKPH * 0.621371192)).ToString() + "mph";
                }
                RaisePropertyChanged("SpeedKPH");
                RaisePropertyChanged("SpeedStr");

            }
        }

        protected string mSpeedStr;
        public string LastCommandText
        {
            get { return mLastCommandText; }

            set
            {
                if (mLastCommandText != value)
                {
                    mLastCommandText = value;
                    RaisePropertyChanged("LastCommandText");
                }
            }
        }
        /// <summary>
        /// degrees 0-360
        /// </summary>
        private int mHeading;
        public int Heading
        {
            
            get { return mHeading; }
            set
            {
                
                // Each compass point covers 45 degrees centred on it. The boundaries sit on half
                // degrees, so an int heading never lands on one: 22 is "N", 23 is "NE", 337 is
                // "NW" and 338 is "N". Negative values and values of 360 or more also fall through
                // to "N". Like SpeedKPH, this setter notifies on every assignment, even when the
                // value is unchanged.
                mHeading = value;
                if (mHeading < 22.5)
                {
                    mHeadingStr = "N";
                }
                else if (mHeading < 67.5)
                {
                    mHeadingStr = "NE";
                }
                else if (mHeading < 112.5)
                {
                    mHeadingStr = "E";
                }
                else if (mHeading < 157.5)
                {
                    mHeadingStr = "SE";
                }
                else if (mHeading < 202.5)
                {
                    mHeadingStr = "S";
                }
                else if (mHeading < 247.5)
                {
                    mHeadingStr = "SW";
                }
                else if (mHeading < 292.5)
                {
                    mHeadingStr = "W";
                }
                else if (mHeading < 337.5)
                {
                    mHeadingStr = "NW";
                }
                else
                {
                    mHeadingStr = "N";
                }

                RaisePropertyChanged("Heading");
                RaisePropertyChanged("HeadingStr");
            }
        }
        protected string mHeadingStr;
        public string HeadingString {


            get { return mHeadingString; }

            set
            {
                if (mHeadingString != value)
                {
                    mHeadingString = value;
                    RaisePropertyChanged("HeadingString");
                }
            }
        }

		protected string mAccuracyStr;


		private string mName;
        public string Name {

            get { return mName; }
            set
            {
                // As in the other guarded setters, assigning the value already held raises
                // nothing, which avoids needless redraws of bound views.
                if (mName != value)
                {
                    mName = value;
                    RaisePropertyChanged("Name");
                }
            }
     
        }


        /// <summary>
        /// current latitude
        /// </summary>
        public double Lat { get; set; }
        /// <summary>
        /// Lat above and Lon here are plain auto-properties and raise no change notification.
        /// Moving the device does not by itself update anything bound to its position.
        /// </summary>
        public double Lon { get; set; }

        private DeviceStatus mStatus;

        public DeviceStatus Status {
			
			get { return mStatus; }
            set
            {
                // A change here raises a notification for StatusColor, not for Status itself.
                if (mStatus != value)
                {
                    mStatus = value;
					RaisePropertyChanged("StatusColor");
                }
            }
         }
        public Motion MotionStatus { get; set; }

        public DeviceTypes DeviceType { get; set; }

        private string mStatusColor;

		public string StatusColor {

			get { 
				return mStatusColor;
			}
            set{
                // A colour change also notifies StatusImageSource, so bindings to it re-read
                // together with the colour.
                if (mStatusColor != value)
                {
                    mStatusColor = value;
                    RaisePropertyChanged("StatusColor");
					this.RaisePropertyChanged("StatusImageSource");
                }
            }
         }




        /// <summary>
        /// "Status at "+ time +" was "+ Status
        /// </summary>
        ///
        public string StatusText
        {
            get { return mStatusText; }
            set
            {
                if(mStatusText != value)
                {
                    mStatusText = value;
                    RaisePropertyChanged("StatusText");
                }
            }
        }

        public string DeviceTypeDesc { get; set; }
        public string Address
        {
            get { return mAddress; }
            set
            {
                if (mAddress != value)
                {
                    mAddress = value;
                    RaisePropertyChanged("Address");
                }
            }
        }

        /// <summary>
        /// moving device alarm triggered
        /// </summary>
        public bool ActiveMotionAlarm { get; set; }
        private double mBatteryLevel;
        public double BatteryLevel {

            get { return mBatteryLevel; }
            set
            {
                if (mBatteryLevel != value)
                {
                    // One battery level change notifies the text, both icon properties and
                    // ShowBatteryIcon, so everything derived from the level re-reads at once.
                    mBatteryLevel = value;
                    RaisePropertyChanged("BatteryLevel");                   
                    RaisePropertyChanged("BatteryLevel");                   
                    RaisePropertyChanged("BatteryLevelText");
                    RaisePropertyChanged("BatteryIcon");
					RaisePropertyChanged("BatteryIconMap");
					RaisePropertyChanged("ShowBatteryIcon");
                }
            }
        }
        public string BatteryLevelText
        {
            get { return mBatteryLevelText; }
            set
            {
                if(mBatteryLevelText != value)
                {
                    mBatteryLevelText = value;
                    RaisePropertyChanged("BatteryLevelText");
                }
            }
        }

        /// <summary>
        /// accurancy of last GPS fix in meters
        /// </summary>
        public int GPSAccuracy { get; set; }
        public string GPSAccuracyText
        {
            get { return mGPSAccuracyText; }
            set
            {
                if (mGPSAccuracyText != value)
                {
                    mGPSAccuracyText = value;
                    RaisePropertyChanged("GPSAccuracyText");
                }
            }
        }


        /// <summary>
        /// device is in doze mode, hasn't sent an update in 2 times the repoting interval
        /// </summary>
        public bool FlightModeEnabled { get; set; }
        public bool EcoModeEnabled { get; set; }
        public bool DSTEnabled { get; set; }

        /// <summary>
        /// per device, in hours
        /// </summary>
        public double TimeOffset { get; set; }

        /// <summary>
        /// Device Panic alarm active.
        /// </summary>
        public bool DevicePanicAlarm { get; set; }

        public int SMSCredits { get; set; }
        public int PositionCredits { get; set; }

        public SubscriptionType SubType { get; set; }
		/// <summary>
		/// This starts as "" rather than null, so the first read returns an empty string. Assigning
		/// "" before any other value raises no notification.
		/// </summary>
		private string mSubscriptionExpiration = "";
		// needs to be dd/mm/yyyy format or will be interpreted as a unix time
        public string SubscriptionExpiration {

            get { return mSubscriptionExpiration; }
            set
            {
                if (mSubscriptionExpiration != value)
                {
                    mSubscriptionExpiration = value;
                    RaisePropertyChanged("SubscriptionExpiration");
                }
            }
        }
        private double mLowBatteryLevel;
        public double LowBatteryLevel {

            get { return mLowBatteryLevel; }
            set
            {
                if (mLowBatteryLevel != value)
                {
                    mLowBatteryLevel = value;
                    RaisePropertyChanged("LowBatteryLevel");
                }
            }
        }

        private int mMaxSpeed;
        public int MaxSpeed {

            get { return mMaxSpeed; }
            set
            {
                if (mMaxSpeed != value)
                {
                    mMaxSpeed = value;
                    RaisePropertyChanged("MaxSpeed");
                }
            }
        }

        /// <summary>
        /// reg 200 in every packet, texted at onset until low battery alarm is cleared
        /// </summary>
        public bool LowBatteryTrue { get; set; }
        public bool ArmEnable { get; set; }

        /// <summary>
        /// ISO8601 time in microseconds relative to GMT with a millisecond addition at the end if the device is OFF and low batt.
        /// </summary>
        public string NextWakeTime { get; set; }
        public PacketMode CurrentMode { get; set; }
        public PacketMode PendingMode { get; set; }



        /// <summary>
        /// root. If root, they can fence-updated and get alarmcfg
        /// </summary>
        public bool AdminEnabled { get; set; }
        public bool CommandsEnabled { get; set; }
        public bool HistoryEnabled { get; set; }
        public bool DeleteHistoryEnabled { get; set; }
        public int TCPComms { get; set; }

        /// <summary>
        /// device temp in C
        /// </summary>
        public int Temp { get; set; }
        
        /// <summary>
        /// index of last received command
        /// </summary>
        public int LastCmdIDX { get; set; }

        /// <summary>
        /// must match LastCmdIDX before packet is accepted
        /// </summary>
        public int LastCmdSnt { get; set; }
        public int LastCmdDel { get; set; }
        public int LastCmdAck { get; set; }

        /// <summary>
        /// device time vs db server time if reported in target timezone without DST
        /// </summary>
        public double PacketTimeOffsetincDST { get; set; }
        private int mAltitude;

        /// <summary>
        /// device altitude in m
        /// </summary>
        public int Altitude {
            get { return mAltitude; }
            set {
                if(mAltitude != value)
                {
                    mAltitude = value;
                    RaisePropertyChanged("Altitude");
                }
            }
            }
        private bool mOnCharge;
        public bool OnCharge {
            get { return mOnCharge; }
            set
            {
                // A charging change notifies the two battery icon properties rather than OnCharge
                // itself.
                if (mOnCharge != value)
                {
                    mOnCharge = value;
                    RaisePropertyChanged("BatteryIcon");
					RaisePropertyChanged("BatteryIconMap");
				}
            } }

        /// <summary>
        /// The device or owner settings password. Format not yet determined... might be an account sessionID
        /// </summary>
        public string CommandPassword { get; set; }
        private string mHeadingString;

        private string mExpirationStatus;
        public string ExpirationStatus {
            get { return mExpirationStatus; }
            set {
                if(mExpirationStatus != value)
                {
                    mExpirationStatus = value;
                    RaisePropertyChanged("ExpirationStatus");
                }
                
            } }

        private string mExpirationDisplay;
        public string ExpirationDisplay
        {
            get { return mExpirationDisplay; }
            set
            {
                if (mExpirationDisplay != value)
                {
                    // This also notifies BackgroundColor, so bindings to it re-read whenever the
                    // expiration display changes.
                    mExpirationDisplay = value;
                    RaisePropertyChanged("ExpirationDisplay");
                    RaisePropertyChanged("BackgroundColor");
                }
            }
        }

        private AlertContacts mAlertContacts;
        public AlertContacts AlertContacts {
            get { return mAlertContacts; }
            set {
                // This is a reference comparison. Changing fields on the current AlertContacts
                // instance raises nothing, so assign a new instance to make bound views refresh.
                if(mAlertContacts != value)
                {
                    mAlertContacts = value;
                    RaisePropertyChanged("AlertContacts");
                } } }

        public bool FencesEnabled { get; set; }
        /// <summary>
        /// Device specific notes for Adult Care/or panic alarms
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        ///  if false, don't allow user to rearm an asleep device
        /// </summary>
        public bool AutoArmActive { get; set; }

        /// <summary>
        /// source of primary position from cache
        /// </summary>
        public DeviceTypes PositionSource { get; set; }
        public string DeviceDescription { get; set; }
        public int DeviceModel { get; set; }

		/// <summary>
		/// 1 = simpleview
		/// </summary>
		public int SimpleView { get; set; }

        public System.Collections.Generic.List<Commands> AvailableCommands { get; set; }
        private string mIntervalString;
        public bool mUseServerForMapIcon;

        public int AlertsView { get; set; }

        public int AlertsCount { get; set; }

        public string ContactPlaceHolder { get; set; }

        public string IntervalString
        {
            get { return mIntervalString; }

            set
            {
                if (mIntervalString != value)
                {
                    mIntervalString = value;
                    RaisePropertyChanged("IntervalString");
                }
            }
        }
    }

    public class Commands
    {
        public int CommandID { get; set; }
        public string CommandName { get; set; }
    }

    /// <summary>
    /// Model for TRStats
    /// Used for each individual record, not a collection
    /// </summary>
    public class HistoryPosition
    {

       

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string LogTime { get; set; }
        public int SpeedKPH { get; set; }
        public int Heading { get; set; }

        /// <summary>
        /// if (this contains "S", "Speeding")
        ///     use red
        /// else if (this.contains("Help"))
        ///     use red
        /// else
        ///     use blue
        /// </summary>
        public MessageType UpdateType { get; set; }
        public int BatteryLevel { get; set; }
        public int Altitude { get; set; }
        public bool GPSValid { get; set; }
        public int GPSAccuracy { get; set; }
        public int Temp { get; set; }
        public PositionTypes PosType { get; set; }
        public int Accuracy { get; set; }

        //Address will be set if the IMG gets the address, otherwise, TRacker API will look it up.
        public string Address { get; set; }
        public string Icon { get; set; }
    }




    /// <summary>
    /// response from AddNewCommand
    /// </summary>
    public class CMResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class DeviceResponse
    {
        public int AccountID { get; set; }

        /// <summary>
        /// login session id, can be used to verify token is valid
        /// </summary>
        public string SessionID { get; set; }
        public System.Collections.Generic.List<CMDevice> Devices { get; set; }

    }

    /// <summary>
    /// login object
    /// </summary>
    public class AccountObj
    {
        public int AccountID { get; set; }

        /// <summary>
        /// login session id, can be used to verify token is valid
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// 0-7 = Language{English, French, Spanish, Portuguese, Chinese, Traditional Chinese, Italian, German};
        /// </summary>
        public Language? Lang { get; set; }

        /// <summary>
        /// mi, km
        /// </summary>
        public DisanceUnits? DistanceUnits { get; set; }

        /// <summary>
        /// { PunctuationCombo.Select("DMY") { Id= "DATETYPE_DMY", ImagePath="date_dmy.png"}, PunctuationCombo.Select("MDY"){Id= "DATETYPE_MDY", ImagePath= "date_mdy.png"}};
        /// </summary>
        public DateFormat? DateFormat { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// show full admin use
        /// </summary>
        public bool AdminEnabled { get; set; }
        public bool ShowOtherAppUsers { get; set; }
        
        /// <summary>
        /// Newtonsoft.Json calls this constructor before filling in properties. AdminEnabled
        /// therefore stays true when the incoming JSON leaves it out, and is only false when that
        /// is sent explicitly.
        /// </summary>
        public AccountObj()
        {
            // set defaults
            this.AdminEnabled = true;
        }
       

        /// <summary>
        /// bit 0 = UseNewAPI
        ///       1 = api based alerts
        ///       2 = UseIngrian
        /// </summary>
        public int AccOptions { get; set; }
        public string SearchText { get; set; }
        public string GoogleAPIKeyApp { get; set; }
        public string AccountSettingsText { get; set; }
        public string LogoutText { get; set; }
        public string SettingsText { get; set; }
        public string DeviceSettingsText { get; set; }
        public string NameText { get; set; }
        public string DSTText { get; set; }
        public string LowBattTxt { get; set; }
        public string MaxSpeedTxt { get; set; }
        public string NotesTxt { get; set; }
        public string AlertCont1Text { get; set; }
        public string AlertCont2Text { get; set; }
        public string AlertCont3Text { get; set; }
        public string SaveText { get; set; }
        public string CommandHeaderText { get; set; }
        public string SendCommandText { get; set; }
        public string ContactText { get; set; }
        public string AllText { get; set; }
        public string ClipBoardText { get; set; }
        public string StSpText { get; set; }
        public string UnitSpeedText { get; set; }
        public string DateFormatText { get; set; }
        public string FailToComText { get; set; }
        public string AccountSettingsSavedText { get; set; }
        public string CommandPasswordIncorrectText { get; set; }
        public string CommandSentText { get; set; }
        public string SelectCommandText { get; set; }
        public string TimeZoneNumberText { get; set; }
        public bool CanEditFences { get; set; }
        public string OKText { get; set; }
        public string DevSettingsSavedText { get; set; }
        public string AutoArmNoChangeText { get; set; }
        public string ArmWaitText { get; set; }
        public string TimeOutText { get; set; }
        public string FailedSaveDevText { get; set; }
        public string FailedSaveAccText { get; set; }
        public string TimeZoneText { get; set; }
        public string LangChangeText { get; set; }
        public string OnText { get; set; }
        public string OffText { get; set; }
        public string DMYText { get; set; }
        public string MDYText { get; set; }
        public string ConfirmDisarm { get; set; }
        public string ConfirmArm { get; set; }
        public string Yes { get; set; }
        public string No { get; set; }
        public string EnterContactPlaceholder { get; set; }
        public string ChangePassword { get; set; }
        public string PushSettingsText { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
        public string TheNewandOldMatch { get; set; }
        public string FailedToChangePassword { get; set; }
        public string PasswordChangedSuccessfully { get; set; }
        public string PasswordPlaceholder { get; set; }
        public string CommConnected { get; set; }
        public string BLEUID { get; set; }
        public int BLEMaj { get; set; }
        public int BLEMin { get; set; }
    }

    public class DeviceSettings
    {
        public string Name { get; set; }
        public double TimeOffset { get; set; }
        public bool DSTEnabled { get; set; }
        public string IconName { get; set; }
        public int LowBatteryLevel { get; set; }
        public string Notes { get; set; }
        public AlertContacts AlertContacts { get; set; }

        /// <summary>
        /// kph, 0 for never
        /// </summary>
        public int MaxSpeed { get; set; }
    }

    /// <summary>
    /// The numbered members pair up by suffix. Contact1 goes with SettingsC1, and likewise for 2
    /// and 3. Tex1 to Tex5 go with Vis1 to Vis5.
    /// </summary>
    public class AlertContacts
    {
        public string Tex1 { get; set; }
        public string Tex2 { get; set; }
        public string Tex3 { get; set; }
        public string Tex4 { get; set; }
        public string Tex5 { get; set; }
        public bool Vis1 { get; set; }
        public bool Vis2 { get; set; }
        public bool Vis3 { get; set; }
        public bool Vis4 { get; set; }
        public bool Vis5 { get; set; }
        public string Contact1 { get; set; }
        public string Contact2 { get; set; }
        public string Contact3 { get; set; }
        public AlertContactSettings SettingsC1 { get; set; }
        public AlertContactSettings SettingsC2 { get; set; }
        public AlertContactSettings SettingsC3 { get; set; }

    }

    public class AlertContactSettings
    {
        public bool Set1 { get; set; }
        public bool Set2 { get; set; }
        public bool Set3 { get; set; }
        public bool Set4 { get; set; }
        public bool Set5 { get; set; }
    }

    /// <summary>
    /// valid session object. If we find the timeout is different then twenty minutes, we will have to get this from the server in TrackrApi
    /// </summary>
    public class Session
    {
        public string Session_ID { get; set; }
        public DateTime LastConnect { get; set; }
    }

    /// <summary>
    /// We know the DeviceID, so calling GETDEVICE/DBID/AccountID/SessionID, so no need to pass DBID, as it is the object id that we call this on
    /// We also know the server ip, so we don't have to pass that either. Same with Port. Those can be set in TRackrAPI.cs
    /// </summary>
    public class DeviceRequest
    {
        public int AccountID { get; set; }
        public string SessionID { get; set; }
    }
    /// <summary>
    /// see: GETTIMEZONE/dbID/accountID/sessionID
    /// </summary>
    public class TimeZoneObj
    {
        public double Offset { get; set; }
        /// <summary>
        /// DSTEnabled is an int here, while Device.DSTEnabled and DeviceSettings.DSTEnabled are
        /// bools. Convert it explicitly when copying between them.
        /// </summary>
        public int DSTEnabled { get; set; }
    }

    /// <summary>
    /// we assume any fence that sends alerts should show up here in the historic fence alerts
    /// </summary>
    public class FenceBreach
    {
        public int DBID { get; set; }
        public string Name { get; set; }

        public string FenceName { get; set; }

        /// <summary>
        /// null if no entry event
        /// </summary>
        public string Entry { get; set; }

        /// <summary>
        /// null if no exit event
        /// </summary>
        public string Exit { get; set; }

        public string StreetAddressEntry { get; set; }
        public string StreetAddressExit { get; set; }
    }
    public class UserMessagesObj
    {        
        public int IDX { get; set; }
        /// <summary>
        /// masked...or not
        /// </summary>
        public string ID { get; set; }

        public string Message { get; set; }
        public int Sent { get; set; }

        /// <summary>
        /// always full uk test format
        /// ex: 29/03/2018 11:25:01 
        /// </summary>
        public string DateAdded { get; set; }

        /// <summary>
        ///        *  0 = txt sent from alert zone
        ///        *  1 = txt exceeding the daily limit
        ///        *  2 = txt sent from map page, direct messaging
        ///        *  3 = txt sent from glofence page
        ///        *  4 = txt sent from trackr from fencepage
        ///        *  9 = wakeup email
        ///        * 10 = movement email
        ///        * 11 = battery email
        ///        * 12 = panic email
        ///        * 13 = offline email
        ///        * 14 = other
        ///        * 15 = password reset email.
        ///        * 16 = recharge receipt
        ///        * 17 = Arm / Disarm command
        /// </summary>
        public int MessageType { get; set; }

        public string Recipient { get; set; }

        public string Method {
            get {
                // A recipient containing "@" is always reported as Email, whatever MessageType
                // holds. Only a recipient without "@" and a MessageType of 9 gives PUSH, and
                // everything else is SMS. The value is worked out on each read and never stored. A
                // null Recipient makes this getter throw.
                if (this.Recipient.Contains("@"))
                {
                    return "Email";
                }
                else
                {
                    if (this.MessageType == 9)
                    {
                        return "PUSH";
                    }
                    else
                    {
                        return "SMS";
                    }
                }
            }
                }

        public string MethodColor {
            get {
                // This uses the same branches as Method, so each colour lines up with the label
                // shown beside it. Change both getters together, or labels and colours will
                // disagree.
                if (this.Recipient.Contains("@"))
                {
                    return "#ff9966";
                }
                else
                {
                    if (this.MessageType == 9)
                    {
                        return "#d9534f";
                    }
                    else
                    {
                        return "#00cc66";
                    }
                }

            }
        }

    }
}
