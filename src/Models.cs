/*
 * Holds the app's enums, flag constants and plain models for history records, camera channels,
 * list options and requests. Several models build ImageSource values on demand from Base64 strings
 * supplied by App, choosing the string from their own state. ChannelModel and
 * CollectionWithSuspend raise change notifications so bound views refresh. The channel notifies
 * only when its status actually changes, and the collection notifies once on Resume for a whole
 * batch of changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using Xamarin.Forms;

namespace GPSTracking
{
    public enum FollowEnum { FollowOff, FollowOn, FollowMe }

    public enum MessageType { Position, Start, Stop }

    /// <summary>
    /// 0-7 = English, French, Spanish, Portuguese, Chinese, Traditional Chinese, Italian, German
    /// </summary>
    public enum Language { English, French, Spanish, Portuguese, Chinese, TraditionalChinese, Italian, German }

    public enum PositionTypes { GPS, GSM, WiFi }

    public enum DeviceTypes { Unknown }

    public enum DeviceStatus { Unknown }

    public enum Motion { Unknown }

    public enum SubscriptionType { Unknown }

    public enum PacketMode { Unknown }

    /// <summary>
    /// Push notification groups, combined as bits in CacheModel.PushSettings.
    /// </summary>
    public static class NotificationGroupFlag
    {
        /// <summary>
        /// Each value is a separate bit, so groups combine with | and are tested with &amp;; MOTION
        /// | FENCE is 9.
        /// </summary>
        public const int NONE = 0;
        public const int MOTION = 1;
        public const int ALARM = 2;
        public const int BATTERY = 4;
        public const int FENCE = 8;
        public const int IO = 16;
    }

    /// <summary>
    /// One history record of a device.
    /// </summary>
    public class Data
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public MessageType msgtype { get; set; }
        public DateTime dt { get; set; }
        public string PositionAt { get; set; }
        public string Location { get; set; }
        public string SpeedStr { get; set; }
        public string DistanceStr { get; set; }
        public double Heading { get; set; }
        public int Accuracy { get; set; }
        public string AccuracyColor { get; set; }

        public string HeadingBase64 { get { return App.HeadingBase64; } }

        public ImageSource IconLocationListBase
        {
            get
            {
                // Start and Stop records get their own icons; every other type, including
                // Position, uses the heading icon.
                string lImage = msgtype == MessageType.Start ? App.StartBase64 : msgtype == MessageType.Stop ? App.StopBase64 : App.HeadingBase64;
                // The string is decoded each time the stream is requested, so the source can be
                // loaded more than once.
                return ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(lImage)));
            }
        }
    }

    /// <summary>
    /// A camera channel; Status 1 is live.
    /// </summary>
    public class ChannelModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public int CamID { get; set; }
        public string ChannelName { get; set; }
        public string FullStream { get; set; }

        private int mStatus;
        public int Status
        {
            get { return mStatus; }
            set
            {
                // Notifies only on a real change, and then for StatusImage as well, because that
                // image is derived from Status.
                if (mStatus != value)
                {
                    mStatus = value;
                    RaisePropertyChanged("Status");
                    RaisePropertyChanged("StatusImage");
                }
            }
        }

        public ImageSource StatusImage
        {
            // A new image source is built on every read, passing true to App.EnabledBase64 only
            // for status 1.
            get { return ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.EnabledBase64(Status == 1)))); }
        }

        public void UpdateChannel(ChannelModel Channel)
        {
            // Copies fields from another channel into this instance so bound rows keep the same
            // object; CamID is not copied, and only the Status change raises notifications.
            ChannelName = Channel.ChannelName;
            FullStream = Channel.FullStream;
            Status = Channel.Status;
        }
    }

    public class AppUSerLocations
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public bool Show { get; set; }
    }

    public class BaseModel
    {
        public int ID { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The name, as the App's choice template shows a chosen option.
        /// </summary>
        public string Label { get { return Name; } }

        public override string ToString()
        {
            // Returns Name so lists and pickers that show items by ToString show the option name;
            // a null Name returns null.
            return Name;
        }
    }

    public class FloatModel
    {
        public double ID { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ArmRequest
    {
        public int AccountID { get; set; }
        public string SessionID { get; set; }
        public int DBID { get; set; }
        public bool Arm { get; set; }
    }

    /// <summary>
    /// A collection that holds back its change notifications between Suspend and Resume, then
    /// reports one reset.
    /// </summary>
    public class CollectionWithSuspend<T> : ObservableCollection<T>
    {
        private bool mSuspended;

        public void Suspend()
        {
            // While this flag is set, every CollectionChanged notification, including those for
            // each Add or Remove, is dropped rather than stored.
            mSuspended = true;
        }

        public void Resume()
        {
            // The flag is cleared before the Reset is raised, otherwise the override would drop it
            // too; a Resume without an earlier Suspend still raises a Reset.
            mSuspended = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Only CollectionChanged is held back; ObservableCollection still raises
            // PropertyChanged for Count and the indexer while suspended.
            if (!mSuspended)
            {
                base.OnCollectionChanged(e);
            }
        }
    }
}
