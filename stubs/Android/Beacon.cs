// Stand-in for Android.Bluetooth.LE and the AltBeacon binding (AltBeaconOrg.BoundBeacon): there is
// no radio here, so a transmitter records what it would advertise and whether it is on.
using System.Collections.Generic;
using Android.Content;
using AndroidStandIn;

namespace Android.Bluetooth.LE
{
    public enum AdvertiseMode
    {
        LowPower = 0,
        Balanced = 1,
        LowLatency = 2
    }

    public enum AdvertiseTx
    {
        PowerUltraLow = 0,
        PowerLow = 1,
        PowerMedium = 2,
        PowerHigh = 3
    }

    public enum AdvertiseFailure
    {
        DataTooLarge = 1,
        TooManyAdvertisers = 2,
        AlreadyStarted = 3,
        InternalError = 4,
        FeatureUnsupported = 5
    }

    public class AdvertiseSettings : Java.Lang.Object
    {
    }

    public abstract class AdvertiseCallback : Java.Lang.Object
    {
        public virtual void OnStartSuccess(AdvertiseSettings settingsInEffect)
        {
        }

        public virtual void OnStartFailure(AdvertiseFailure errorCode)
        {
        }
    }
}

namespace AltBeaconOrg.BoundBeacon
{
    public class Beacon : Java.Lang.Object
    {
        public string Id1 { get; private set; }
        public string Id2 { get; private set; }
        public string Id3 { get; private set; }

        public class Builder
        {
            readonly Beacon mBeacon = new Beacon();

            public Builder SetId1(string id)
            {
                mBeacon.Id1 = id;
                return this;
            }

            public Builder SetId2(string id)
            {
                mBeacon.Id2 = id;
                return this;
            }

            public Builder SetId3(string id)
            {
                mBeacon.Id3 = id;
                return this;
            }

            // The screen shows the three ids; the radio's own fields are not kept.
            public Builder SetTxPower(int power)
            {
                return this;
            }

            public Builder SetDataFields(IList<Java.Lang.Long> fields)
            {
                return this;
            }

            public Builder SetManufacturer(int manufacturer)
            {
                return this;
            }

            public Beacon Build()
            {
                return mBeacon;
            }
        }
    }

    public class BeaconParser : Java.Lang.Object
    {
        public BeaconParser SetBeaconLayout(string layout)
        {
            // The layout string is ignored, unlike the AltBeacon library, which parses it and
            // rejects a layout it cannot read.
            return this;
        }
    }

    public class BeaconTransmitter : Java.Lang.Object
    {
        public BeaconTransmitter(Context context, BeaconParser parser)
        {
            Phone.Transmitters.Add(this);
        }

        public int AdvertiseMode { get; set; }
        public int AdvertiseTxPowerLevel { get; set; }
        public Beacon Beacon { get; private set; }
        public bool IsStarted { get; private set; }

        public void StartAdvertising(Beacon beacon)
        {
            Beacon = beacon;
            // Advertising always succeeds here, and the mode and power level are never used,
            // unlike Android, where starting can fail, for example on a device without advertising
            // support.
            IsStarted = true;
        }

        public void StopAdvertising()
        {
            IsStarted = false;
        }
    }
}
