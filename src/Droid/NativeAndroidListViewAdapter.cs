/*
 * Feeds CMDevice rows to a native Android ListView and redraws them when the devices or the list
 * change. The constructor copies the view's items and subscribes to each device's PropertyChanged.
 * When the list is observable it also subscribes to its CollectionChanged, and it decodes a
 * default bitmap from an embedded resource. Any such change calls NotifyDataSetChanged, and
 * GetView then fills a recycled or newly inflated cell from the device, falling back to the
 * default bitmap when an image can't be resolved. Dispose removes the subscriptions when the
 * renderer swaps adapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Views;
using Android.Widget;
using Common.Droid;
using System.ComponentModel;
using System.Net;
using Android.Graphics;

namespace GPSTracking.Droid
{
    public class NativeAndroidListViewAdapter : BaseAdapter<CMDevice>
    {
        /// <summary>
        /// A snapshot of the devices. Indexing, Count and GetView read this copy, which is replaced
        /// through Items when the list changes.
        /// </summary>
        private IList<CMDevice> tableItems = new List<CMDevice>();
        private readonly Activity context;
        Android.Graphics.Bitmap mDefaultImage;
        /// <summary>
        /// The observed list and the handler attached to it, kept so that Dispose can detach that
        /// same delegate.
        /// </summary>
        System.Collections.Specialized.INotifyCollectionChanged mItems;
        System.Collections.Specialized.NotifyCollectionChangedEventHandler mItemsChanged;
        

        public NativeAndroidListViewAdapter(Activity context, NativeListView view) : base()
        {
            this.context = context;
            // Null when the view has no items, and Count then reports 0.
            tableItems = view.Items?.ToList();
            if (view.Items != null)
            {
                foreach (CMDevice device in view.Items)
                {
                    // Dispose removes these subscriptions when the renderer replaces this adapter.
                    device.PropertyChanged += Device_PropertyChanged;
                }
            }
            // Devices that a later poll adds get their rows too
            if (view.Items is System.Collections.Specialized.INotifyCollectionChanged lItems)
            {
                mItems = lItems;
                // Each change recopies the whole list from the sender, then subscribes only the
                // devices that the change added.
                lItems.CollectionChanged += mItemsChanged = (sender, e) =>
                {
                    Items = (IEnumerable<CMDevice>)sender;
                    foreach (CMDevice device in e.NewItems)
                    {
                        device.PropertyChanged += Device_PropertyChanged;
                    }
                    NotifyDataSetChanged();
                };
            }
               
            var bytes = GetDefaultImage;
            // Decoded once and shared by every row that needs a fallback image.
            mDefaultImage = Android.Graphics.BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Write-only. It takes a copy, so later edits to the source reach the rows only through
        /// another set.
        /// </summary>
        public IEnumerable<CMDevice> Items { set { tableItems = value.ToList(); } }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change on any device redraws all visible rows.
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The renderer disposes the adapter it replaces, which then stops following the devices
        /// and their list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mItems != null)
                    mItems.CollectionChanged -= mItemsChanged;
                // Unsubscribes the devices of the current snapshot. The empty-list fallback covers
                // a view that had no items.
                foreach (CMDevice device in tableItems ?? new List<CMDevice>())
                    device.PropertyChanged -= Device_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        public override CMDevice this[int position]
        {
            get { return tableItems[position]; }
        }

        public override long GetItemId(int position)
        {
            // Ids are just positions, so they change when rows move.
            return position;
        }

        public override int Count
        {
            get { return tableItems?.Count ?? 0; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = tableItems[position];
            TextView textView;
            ImageView imageView;
            Android.Graphics.Bitmap androidBitmap;

            // A recycled row keeps whatever its previous device set, so every field below is
            // written each time, visibility included.
            View view = convertView ?? context.LayoutInflater.Inflate(Common.Droid.Resource.Layout.NativeAndroidListViewCell, null);
            if (item != null)
            {
                // BackgroundColor must be a colour string that Color.ParseColor accepts, such as
                // "#RRGGBB". Other strings throw here, outside any catch.
                view.SetBackgroundColor(Android.Graphics.Color.ParseColor(item.BackgroundColor));
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.textName);
                if (textView != null)
                {
                    textView.Text = item.Name;
                }
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.textCommand);
                if (textView != null)
                {
                    textView.Text = item.LastCommandText;
                }
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.textStatus);
                if (textView != null)
                {
                    textView.Text = item.StatusText;
                }
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.textAddress);
                if (textView != null)
                {
                    textView.Text = item.Address;
                }
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.textAux);
                if (textView != null)
                {
                    textView.Text = item.AuxTxt;
                    // The aux line is hidden when empty and shown again when a recycled row gets
                    // aux text.
                    if (string.IsNullOrEmpty(textView.Text))
                    { textView.Visibility = ViewStates.Gone; }
                    else
                    { textView.Visibility = ViewStates.Visible; }
                }
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.GPSAccuracyText);
                if (textView != null)
                {
                    textView.Text = item.GPSAccuracyText;
                }
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.textTime);
                if (textView != null)
                {
                    textView.Text = item.LastCommTimeString;

                }
                textView = view.FindViewById<TextView>(Common.Droid.Resource.Id.textBattery);
                if (textView != null)
                {
                    textView.Text = item.BatteryLevelText;
                }
                try
                {
                    // Maps StatusImageSource to a drawable field by reflection: '#' and '-' are
                    // removed and the rest is lowercased, so "Status-Ok" looks up the field
                    // "statusok". A missing field makes GetField return null, GetValue then
                    // throws, and the row falls back to the default bitmap.
                    var idValue = (int)typeof(Common.Droid.Resource.Drawable).GetField(item.StatusImageSource.Replace("#", "").Replace("-", "").ToLower()).GetValue(null);
                    imageView = view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageStatus);
                    if(imageView != null)
                    {
                        imageView.SetImageResource(idValue);
                    }
                   
                }
                catch (Exception)
                {
                    view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageStatus).SetImageBitmap(mDefaultImage);
                }

                try
                {
                    // A null ListImage throws on Length, and the row shows the default bitmap
                    // instead.
                    androidBitmap = Android.Graphics.BitmapFactory.DecodeByteArray(item.ListImage, 0, item.ListImage.Length);
                    view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageMain).SetImageBitmap(androidBitmap);
                }
                catch (Exception)
                {
                    view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageMain).SetImageBitmap(mDefaultImage);
                }

                try
                {
                    // A BatteryLevelText containing a lowercase "v" is treated as a voltage
                    // reading and gets the batteryvoltage drawable. Otherwise the drawable is
                    // named by BatteryIcon minus ".png", so "battery50.png" gives "battery50".
                    if (item.BatteryLevelText.Contains("v"))
                    {
                        var idValue = (int)typeof(Common.Droid.Resource.Drawable).GetField("batteryvoltage").GetValue(null);
                        view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageBattery).SetImageResource(idValue);
                    }
                    else
                    {
                        var idValue = (int)typeof(Common.Droid.Resource.Drawable).GetField(item.BatteryIcon.Replace(".png", "")).GetValue(null);
                        view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageBattery).SetImageResource(idValue);
                    }
                }
                catch (Exception)
                {
                    view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageBattery).SetImageBitmap(mDefaultImage);
                }

                // Invisible rather than Gone, so the icon's space stays reserved and the row's
                // layout doesn't shift.
                if (!item.ShowBatteryIcon)
                {
                    view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageBattery).Visibility = ViewStates.Invisible;
                }
                else
                {
                    view.FindViewById<ImageView>(Common.Droid.Resource.Id.imageBattery).Visibility = ViewStates.Visible;
                }
               
               
            }
            return view;
        }

        /// <summary>
        /// Reads the embedded noimg.png, found under the ApiAccess.ResourceSource prefix, into a
        /// byte array. A missing resource gives a null stream and an exception here, which is
        /// raised from the adapter's constructor.
        /// </summary>
        private byte[] GetDefaultImage
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceStream = assembly.GetManifestResourceStream($"{ApiAccess.ResourceSource}noimg.png");
                byte[] byteArray = null;
                using (resourceStream)
                {
                    byteArray = new byte[resourceStream.Length];
                    resourceStream.Position = 0;
                    resourceStream.Read(byteArray, 0, (int)resourceStream.Length);
                }

                return byteArray;
            }
        }

        /// <summary>
        /// Downloads the bytes synchronously and decodes them. An empty or null download gives a
        /// null bitmap, while network errors propagate.
        /// </summary>
        private Android.Graphics.Bitmap GetImageBitmapFromUrl(string url)
        {
            Android.Graphics.Bitmap imageBitmap = null;

            using (var webClient = new WebClient())
            {
                var imageBytes = webClient.DownloadData(url);
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    imageBitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                }
            }

            return imageBitmap;
        }

    }
}
