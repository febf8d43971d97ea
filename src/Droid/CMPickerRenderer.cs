/*
 * Shows a CMPicker as a rounded native Spinner and keeps both selections in step. OnElementChanged
 * unhooks the previous picker and spinner, then builds a spinner over a copy of the picker's items
 * and subscribes to picker, item-list and spinner events. A user pick moves from
 * Spinner_ItemSelected into the picker's SelectedIndex, and a change made in code moves back
 * through Picker_SelectedIndexChanged. nameChanged rebuilds the adapter when the items change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CMPicker), typeof(GPSTracking.Droid.CMPickerRenderer))]
namespace GPSTracking.Droid
{
    /// <summary>
    /// Shows a CMPicker as a native Spinner filled with the picker's item texts, and refilled when
    /// they change.
    /// </summary>
    public class CMPickerRenderer : ViewRenderer<CMPicker, Spinner>
    {
        CMPicker picker;
        Spinner spinner;
        /// <summary>
        /// True while the spinner's next ItemSelected event should be treated as the one raised by
        /// installing an adapter, rather than as a user pick.
        /// </summary>
        bool firstTime = true;

        public CMPickerRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<CMPicker> e)
        {
            base.OnElementChanged(e);
            // Unsubscribe from event handlers and cleanup any resources

            if (picker != null)
            {
                picker.SelectedIndexChanged -= Picker_SelectedIndexChanged;
                picker = null;
            }
            if (spinner != null)
            {
                spinner.ItemSelected -= Spinner_ItemSelected;
                spinner = null;
            }

            // Stops after cleanup when the element is removed, and builds no new spinner. A
            // swapped-in element gets its own spinner below.
            if (Element == null)
            {
                return;
            }

            picker = e.NewElement;
            if (picker != null)
            {
               
                picker.SelectedIndexChanged += Picker_SelectedIndexChanged;
            }

            // Runs even when picker is null, so a null element throws here.
            var items = picker.Items.ToList();
            ((System.Collections.Specialized.INotifyCollectionChanged)picker.Items).CollectionChanged += nameChanged;
            spinner = new Spinner(Context);
            firstTime = true; 

            spinner.ItemSelected += Spinner_ItemSelected;


            // The adapter holds the copy of the items taken above, so later edits to picker.Items
            // reach the spinner only through nameChanged.
            var adapter = new ArrayAdapter<string>(Context, Android.Resource.Layout.SimpleListItem1, items);
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            spinner.Adapter = adapter;
            spinner.SetPadding(30, 20, 30, 20);
            var background = new Android.Graphics.Drawables.GradientDrawable();
            background.SetColor(Element.BackgroundColor.ToAndroid());
            background.SetCornerRadius(20);
            background.SetStroke(1, Android.Graphics.Color.Argb(255, 82, 82, 82));
            spinner.SetBackground(background);
            SetNativeControl(spinner);
            // Overwrites whatever text colour the shared code gave the picker with white.
            Element.TextColor = Xamarin.Forms.Color.White;
         
        }

        /// <summary>
        /// Replaces the spinner's adapter with one over the current items and re-arms firstTime, so
        /// the selection event that follows restores the picker's index. Any exception is
        /// swallowed.
        /// </summary>
        void nameChanged(object sender, EventArgs e)
        {
            try
            {
                if (picker != null)
                {
                    if (spinner != null)
                    {
                        var items = picker.Items.ToList();
                        firstTime = true;
                        var adapter = new ArrayAdapter<string>(Context, Android.Resource.Layout.SimpleListItem1, items);
                        adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                        spinner.Adapter = adapter;
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (picker != null)
            {
                picker.SelectedIndexChanged -= Picker_SelectedIndexChanged;
                picker = null;
            }
            if (spinner != null)
            {
                spinner = null;
            }
        }


        void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                var customPicker = (CMPicker)sender;
                // Only a differing index is sent to the spinner, which ends the round trip: a user
                // pick of 3 sets the picker to 3, and here 3 already equals SelectedItemPosition.
                if (spinner != null && customPicker != null && customPicker.SelectedIndex != spinner.SelectedItemPosition)
                {
                    spinner.SetSelection(customPicker.SelectedIndex);
                }

            }
            catch (ObjectDisposedException)
            {

                // Once the native spinner is disposed, unhooks and forgets both objects so that no
                // later index change touches it.
                if (picker != null)
                {
                    picker.SelectedIndexChanged -= Picker_SelectedIndexChanged;
                    picker = null;
                }
                if (spinner != null)
                {
                    spinner = null;
                }
            }

        }

        void Spinner_ItemSelected(object sender, Android.Widget.AdapterView.ItemSelectedEventArgs e)
        {
            // The first event after an adapter is installed reports the spinner's default
            // position, so the picker's own index is pushed into the spinner instead of being
            // replaced by it.
            if (firstTime)
            {
                spinner.SetSelection(picker.SelectedIndex);
                firstTime = false;
            }
            else
            {
                picker.SelectedIndex = e.Position;
            }
        }
    }
}
