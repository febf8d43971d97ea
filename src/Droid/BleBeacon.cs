/*
 * Android beacon advertising is split in two: BleBeacon, registered as the Xamarin.Forms IBle
 * dependency, is the front end that callers use, and BleBeaconService is a foreground service that
 * owns the AltBeacon transmitter. BleBeacon starts the service by intent. Until the service sets
 * itself as ServiceInstance in OnStartCommand, BleBeacon records Start, Stop, mode and power
 * requests as numeric codes in PendingCommands. The service then marks the front end Started and
 * calls FlushCommands, which replays the codes in order using the last stored values. Once the
 * service is attached, calls go straight through to it.
 */
using System;
using System.Collections.Generic;
using AltBeaconOrg.BoundBeacon;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.OS;
using Android.Runtime;
using Common.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(GPSTracking.Droid.BleBeacon))]
namespace GPSTracking.Droid
{
    /// <summary>
    /// Front end for BleBeaconService. Start, Stop, mode and power calls made before the service
    /// has attached itself are queued in PendingCommands.
    /// </summary>
    public class BleBeacon : IBle
    {
        private BeaconTransmitter mTransmitter;
        /// <summary>
        /// These hold the latest arguments of Start and of the mode and power setters, so
        /// FlushCommands can replay queued codes. Only the latest values survive: two queued mode
        /// writes both apply the second value.
        /// </summary>
        string mUID;
        int mMajor;
        int mMinor;
        int mMode;
        int mPower;
        AdvertCallback mAdvertCallback;
        /// <summary>
        /// Starts as NotRunning, the enum's zero value, so the first Start call launches the
        /// service.
        /// </summary>
        ServiceStatusEnum mServiceStatus;
        public BleBeacon()
        {
            PendingCommands = new List<int>();
        }

        public ServiceStatusEnum ServiceStatus
        {
            get
            {
                return mServiceStatus;
            }
            set
            {
                mServiceStatus = value;
            }
        }

        /// <summary>
        /// Does nothing once a service instance has attached. On API 26 and above the service must
        /// be started with StartForegroundService, which is why OnStartCommand calls
        /// StartForeground. A failure sets the status to NotRunning, so a later Start tries again.
        /// </summary>
        public void StartService()
        {
            try
            {
                if (ServiceInstance == null)
                {
                    mServiceStatus = ServiceStatusEnum.Starting;
                    var intent = new Android.Content.Intent(CMApp.MainActivity, typeof(BleBeaconService));
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    {
                        CMApp.MainActivity.StartForegroundService(intent);
                    }
                    else
                    {
                        CMApp.MainActivity.StartService(intent);
                    }
                }
            }
            catch (Exception) { mServiceStatus = ServiceStatusEnum.NotRunning; }
        }

        /// <summary>
        /// Only StopForeground is called on the service; clearing ServiceInstance means later Start
        /// calls go back to queuing and, because the status is Stopped, to launching the service
        /// again.
        /// </summary>
        public void StopService()
        {
            try
            {
                if (ServiceInstance != null)
                {
                    ServiceInstance.StopForeground(true);
                    mServiceStatus = ServiceStatusEnum.Stopped;
                    ServiceInstance = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Replays queued commands once the service reports that it has started.
        /// </summary>
        public void ServiceInstance_ServiceStarted(object sender, EventArgs e)
        {
            FlushCommands();
        }

        /// <param name="UID">XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX</param>
        /// <param name="Major">0-65535</param>
        /// <param name="Minor">0-65535</param>
        public void Start(string UID, int Major, int Minor)
        {
            try
            {
                // The identifiers are stored before anything else so that a queued code 0 replays
                // this call's values.
                mUID = UID;
                mMajor = Major;
                mMinor = Minor;
                // Only NotRunning and Stopped launch the service; during Starting the call just
                // queues, so repeated Start calls while the service boots send no extra intents.
                if (mServiceStatus == ServiceStatusEnum.NotRunning || mServiceStatus == ServiceStatusEnum.Stopped)
                {
                    StartService();
                }
                // Starting a service is asynchronous, so right after launching it ServiceInstance
                // is still null and code 0 is queued. Calling Start twice before the service
                // attaches queues 0,0, and both replays use the latest UID, Major and Minor.
                if (ServiceInstance == null)
                {
                    PendingCommands.Add(0);
                    //we can't start yet because the service has not fully started up yet. Queue up the command for when it's ready.
                }
                else
                {
                    ServiceInstance.Start(UID, Major, Minor);
                    // Anything queued earlier runs after this Start, so an older queued code 1
                    // would stop the advertising that just began.
                    FlushCommands();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reports false while no service is attached, even if a Start is queued.
        /// </summary>
        public bool IsAdvertising
        {
            get
            {
                try
                {
                    if (ServiceInstance != null)
                        return ServiceInstance.IsAdvertising;
                }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// FullStop also detaches the service through StopService, but only when a service is
        /// attached. Before that, the request is queued as code 1 and the FullStop flag is not
        /// kept.
        /// </summary>
        public void Stop(bool FullStop=false)
        {
            try
            {
                if (ServiceInstance == null)
                {
                    PendingCommands.Add(1);
                    //we can't stop yet because the service has not fully started up yet. Queue up the command for when it's ready.
                }
                else
                {
                    ServiceInstance.Stop();
                    FlushCommands();
                    if(FullStop)
                        StopService();
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Codes: 0 Start, 1 Stop, 2 AdvertisingMode, 3 PowerLevel. Their values come from the m
        /// fields when they are replayed, not when they are queued.
        /// </summary>
        public List<int> PendingCommands { get; }

        /// <summary>
        /// Until the service attaches, reads return 0 and writes are queued like Start and Stop.
        /// </summary>
        public int AdvertisingMode
        {
            get
            {
                if (this.ServiceInstance == null)
                {
                    return 0; // 0=low,1=balanced,2=low latency
                }
                else
                {
                    return this.ServiceInstance.AdvertisingMode; // 0=low,1=balanced,2=low latency
                }
            }
            // A direct write reaches the service, which also updates a live transmitter; a queued
            // write is applied by FlushCommands.
            set
            {
                if (this.ServiceInstance != null)
                {
                    ServiceInstance.AdvertisingMode = value;
                }
                else
                {
                    mMode = value;
                    PendingCommands.Add(2);
                }
            }
        }
        public int PowerLevel
        {
            get
            {
                if (this.ServiceInstance == null)
                {
                    return 0; //0=low,1=balanced,2=low latency,3=High, 4=highest, 5=interleaved.  Forgive the mixing here.
                }
                else
                {
                    return this.ServiceInstance.PowerLevel; //0=low,1=balanced,2=low latency,3=High, 4=highest, 5=interleaved.  Forgive the mixing here.
                }
            }
            // Works like AdvertisingMode: the value is stored in mPower and queued as code 3 until
            // a service is attached.
            set
            {
                if (this.ServiceInstance != null)
                {
                    ServiceInstance.PowerLevel = value;
                }
                else
                {
                    mPower = value;
                    PendingCommands.Add(3);
                }
            }
        }
        /// <summary>
        /// Replays the codes in queue order, then empties the list. If ServiceInstance is still
        /// null, the first call throws into the catch before Clear, and the queue stays intact for
        /// a later flush. It is called both from OnStartCommand and from the ServiceStarted
        /// handler.
        /// </summary>
        public void FlushCommands()
        {
            try
            {
                foreach (var Cmd in PendingCommands)
                {
                    switch (Cmd)
                    {
                        case 0:
                            ServiceInstance.Start(mUID, mMajor, mMinor);
                            break;
                        case 1:
                            ServiceInstance.Stop();
                            break;
                        case 2:
                            ServiceInstance.AdvertisingMode = mMode;
                            break;
                        case 3:
                            ServiceInstance.PowerLevel = mPower;
                            break;
                    }

                }
                PendingCommands.Clear();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Set by BleBeaconService.OnStartCommand and cleared by StopService; while it is null,
        /// Start, Stop and the setters queue their work.
        /// </summary>
        public BleBeaconService ServiceInstance { get; set; }

    }

        /// <summary>
        /// Foreground service that holds the transmitter. It also implements IBle, and BleBeacon
        /// forwards its calls to it once attached.
        /// </summary>
        [Service]
    public class BleBeaconService : Service, IBle
    {
        /// <summary>
        /// The identity being advertised: Advertise compares against it to avoid restarting the
        /// same beacon, and Stop clears it.
        /// </summary>
        BeaconTransmitter mTransmitter;
        string mUID;
        int mMajor;
        int mMinor;
        public event EventHandler ServiceStarted;

        public BleBeaconService()
        {

        }
        
        /// <summary>
        /// Defaults used until a setter runs: low-latency mode and high transmit power, cast to the
        /// ints the transmitter takes.
        /// </summary>
        int mMode = (int)AdvertiseMode.LowLatency;
        int mPower = (int)AdvertiseTx.PowerHigh;
        /// <param name="UID">XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX</param>
        /// <param name="Major">0-65535</param>
        /// <param name="Minor">0-65535</param>
        public void Start(string UID, int Major, int Minor)
        {
            try
            {
                // A false result from Advertise is not reported to the caller.
                if (Advertise(UID, Major, Minor))
                {
                    mUID = UID;
                    mMajor = Major;
                    mMinor = Minor;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true without touching the radio when the same UID, Major and Minor are already
        /// being advertised; a different identity stops the current advertisement first. Each
        /// successful call builds a new BeaconTransmitter with the stored mode and power. Any
        /// exception makes it return false, for example a UID with fewer than 20 characters left
        /// after its dashes are removed, because Substring then throws.
        /// </summary>
        private bool Advertise(string UID, int Major, int Minor)
        {
            bool lResult = false;
            try
            {
                if (IsAdvertising)
                {
                    if (mUID == UID && mMajor == Major && mMinor == Minor)
                        return true;
                    else
                        Stop();
                }

                var dataFields = new List<Java.Lang.Long>() { new Java.Lang.Long(0) };
                var powerLevel = -71;  //https://github.com/altbeacon/android-beacon-library/issues/595 Samsungs are weird

                Beacon beacon;
                System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("-");
                var ID = rgx.Replace(UID, "");
                var Id1 = ID.Substring(0, 20);
                var Id2 = ID.Substring(20);
                // Major and Minor are passed as decimal strings for the two 2-byte identifier
                // fields of the layout below.
                beacon = new Beacon.Builder()
                    .SetId1(UID)
                    .SetId2(Major.ToString()) //should be from 1-65536;
                    .SetId3(Minor.ToString()) //Maximum allowed is 65,535; Minimum is 0;
                    .SetTxPower(powerLevel)
                    .SetDataFields(dataFields)
                    .SetManufacturer(76)
                   .Build();
                // The layout puts the 0215 type code at bytes 2-3, a 16-byte identifier at 4-19,
                // two 2-byte identifiers at 20-21 and 22-23 and the power byte at 24. This is the
                // iBeacon frame, and manufacturer 76 above is the company ID that format uses.
                var beaconParser = new BeaconParser()
                   .SetBeaconLayout("m:2-3=0215,i:4-19,i:20-21,i:22-23,p:24-24");
                mTransmitter = new AltBeaconOrg.BoundBeacon.BeaconTransmitter(CMApp.MainActivity, beaconParser);
                // Mode and power are set before StartAdvertising, so the new advertisement uses
                // the latest values from the properties.
                mTransmitter.AdvertiseMode = AdvertisingMode;
                mTransmitter.AdvertiseTxPowerLevel = PowerLevel;
                mTransmitter.StartAdvertising(beacon);
                mUID = UID;
                mMajor = Major;
                mMinor = Minor;
                lResult = true;
            }
            catch (Exception) { }
            return lResult;
        }

        /// <summary>
        /// Clears the stored identity only while advertising, so the next Start with the same
        /// values advertises again instead of returning early. FullStop has no effect here.
        /// </summary>
        public void Stop(bool FullStop=false)
        {
            try
            {
                if (IsAdvertising)
                {
                    mUID = null;
                    mMajor = 0;
                    mMinor = 0;
                    mTransmitter.StopAdvertising();
                    } 
            }
            catch (Exception) { }
        }

        /// <summary>
        /// True only while a transmitter exists and reports that it has started.
        /// </summary>
        public bool IsAdvertising
        {
            get
            {
                return mTransmitter != null && mTransmitter.IsStarted;
            }
        }

        public int AdvertisingMode
        {
            get
            {
                return mMode; // 0=low,1=balanced,2=low latency
            }
            // The value is always stored; it reaches the radio now only if advertising, otherwise
            // it is used by the next Advertise.
            set
            {
                mMode = value;

                if (IsAdvertising)
                {
                    mTransmitter.AdvertiseMode = mMode;
                }
            }
        }
        public int PowerLevel
        {
            get
            {
                return mPower;  //0=low,1=balanced,2=low latency,3=High, 4=highest, 5=interleaved.  Forgive the mixing here.
            }
            set
            {
                mPower = value;

                if (IsAdvertising)
                {
                    mTransmitter.AdvertiseTxPowerLevel = mPower;
                }
            }
        }

        /// <summary>
        /// Returning null means the service can be started but not bound.
        /// </summary>
        public override Android.OS.IBinder OnBind(Android.Content.Intent intent)
        {
            return null;
        }

        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Android.Content.Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            try
            {
                //If its Oreo and above making a sticky notification is mandatory.
                Notification notification;
                // Tapping the notification reopens the main activity's own class; SingleTop reuses
                // an existing top instance instead of creating a new one.
                Android.Content.Intent notificationIntent = new Android.Content.Intent(CMApp.MainActivity, Java.Lang.Class.FromType(CMApp.MainActivity.GetType()));
                string channelId = "";
                // Channels exist only from API 26. On later start commands, calling
                // CreateNotificationChannel again with the same id does not create a duplicate.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    NotificationChannel chan1 = new NotificationChannel("GPSTracking", "GPS Tracking Service", NotificationImportance.High);
                    NotificationManager manager = Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService) as NotificationManager;
                    manager.CreateNotificationChannel(chan1);
                    channelId = chan1.Id;
                }

                notificationIntent.SetFlags(Android.Content.ActivityFlags.SingleTop);
                var pendingIntent = PendingIntent.GetActivity(CMApp.MainActivity, 101, notificationIntent, PendingIntentFlags.UpdateCurrent);
                // The channel id constructor exists only from API 26.
                notification = (Build.VERSION.SdkInt >= BuildVersionCodes.O ? new Notification.Builder(this, channelId) : new Notification.Builder(this))
                    .SetContentText("Tagging is now running")
                    .SetSmallIcon(CMApp.AppIcon)
                    .SetContentIntent(pendingIntent)
                    .SetOngoing(true)
                    .Build();
                // The same notification id is used on every start command, so a repeat replaces
                // the notification instead of adding one.
                StartForeground(42, notification);
                (App.Api.BleAdvertising as BleBeacon).ServiceInstance = this;
                // Marks the front end Started and replays its queued commands, now that
                // ServiceInstance has been set on the line above.
                if (App.Api.BleAdvertising is BleBeacon)
                {
                    (App.Api.BleAdvertising as BleBeacon).ServiceStatus = ServiceStatusEnum.Started;
                    (App.Api.BleAdvertising as BleBeacon).FlushCommands();
                }
            }
            catch (Exception) { }
            // Sticky asks Android to recreate the service after it is killed, which calls
            // OnStartCommand again with a null intent.
            return StartCommandResult.Sticky;
        }
    }

    /// <summary>
    /// NotRunning is the default, Starting is set when the intent is sent, Started is set by
    /// OnStartCommand and Stopped by StopService. NotRunning and Stopped both let Start launch the
    /// service again.
    /// </summary>
    public enum ServiceStatusEnum
    {
        NotRunning,
        Starting,
        Started,
        Stopped
    }

    /// <summary>
    /// Records whether starting an advertisement succeeded; on failure only the base is called and
    /// IsRunning is left as it was.
    /// </summary>
    public class AdvertCallback : AdvertiseCallback
    {
        public bool IsRunning { get; set; }
        public override void OnStartSuccess(AdvertiseSettings settingsInEffect)
        {
            IsRunning = true; //Regular advertasing mode causes issue with iOS
            base.OnStartSuccess(settingsInEffect);
        }
        public override void OnStartFailure([GeneratedEnum] AdvertiseFailure errorCode)
        {
            base.OnStartFailure(errorCode);
        }
    }
}
