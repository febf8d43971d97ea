/*
 * Wraps a CMDevice and raises Changed each time the property is given a device that differs by !=.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace GPSTracking
{
    public class DeviceItem
    {
        private CMDevice devicePoco;

        public event EventHandler Changed;

        //Device object contains the device details
        public CMDevice DevicePOCO
        {
            get { return devicePoco; }
            set
            {
                // Reassigning an equal device is silent, with no event.
                if (devicePoco != value)
                {
                    devicePoco = value;
                    OnChanged();
                }
            }
        }

        public DeviceItem(CMDevice devicePoco)
        {
            // Sets the field, not the property, so construction raises no Changed.
            this.devicePoco = devicePoco;
        }

        protected virtual void OnChanged()
        {
            // Changed is null when no handler is subscribed.
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
    }
}
