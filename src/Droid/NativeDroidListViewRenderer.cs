/*
 * Renders a NativeListView through Xamarin's ListViewRenderer, but with
 * NativeAndroidListViewAdapter as the native adapter. A fresh adapter is installed when the
 * element is set or its Items property changes, and the adapter it replaces is disposed so it
 * stops following the old devices. Taps are turned into the element's SelectedItem.
 */
using Android.App;
using Android.Util;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using GPSTracking;
using GPSTracking.Droid;
using Android.Content;

[assembly: ExportRenderer(typeof(NativeListView), typeof(GPSTracking.Droid.NativeDroidListViewRenderer))]
namespace GPSTracking.Droid
{
    class NativeDroidListViewRenderer : ListViewRenderer
    {
        public NativeDroidListViewRenderer(Context context) : base(context)
        {
           

        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            // The previous element's adapter, released once a new one replaces it
            var lOld = Control?.Adapter as NativeAndroidListViewAdapter;
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                Control.ItemClick -= OnItemClick;
            }

            if (e.NewElement != null)
            {
                // A new adapter is built whenever the element or its Items change. The adapter
                // captures the items at construction and takes in devices added to them later.
                Control.Adapter = new NativeAndroidListViewAdapter(Xamarin.Forms.Forms.Context as Activity, (e.NewElement as NativeListView));
                // Disposed only after the new adapter is in place, so the list never points at a
                // released adapter.
                lOld?.Dispose();
                Control.ItemClick += OnItemClick;
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == NativeListView.ItemsProperty.PropertyName)
            {
                var lOld = Control.Adapter as NativeAndroidListViewAdapter;
                Control.Adapter = new NativeAndroidListViewAdapter(Xamarin.Forms.Forms.Context as Activity, (this.Element as NativeListView));
                lOld?.Dispose();
            }
        }
        /// <summary>
        /// Treats the native position as one higher than the index in Items, so tapping position 1
        /// selects the first device. The list is copied again on each tap.
        /// </summary>
        private void OnItemClick(object sender, Android.Widget.AdapterView.ItemClickEventArgs e)
        {
            ((NativeListView)Element).SelectedItem = ((NativeListView)Element).Items.ToList()[e.Position-1];
        }
    }
}
