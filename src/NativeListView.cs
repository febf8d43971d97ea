using Xamarin.Forms;

namespace GPSTracking
{
    public class NativeListView : ListView
    {
        /// <summary>
        /// The default empty list is one instance shared by every NativeListView.
        /// </summary>
        public static readonly BindableProperty ItemsProperty =
            BindableProperty.Create(nameof(Items), typeof(System.Collections.Generic.IEnumerable<CMDevice>),
                typeof(NativeListView), new System.Collections.Generic.List<CMDevice>(),
                BindingMode.TwoWay);
        public new System.Collections.Generic.IEnumerable<CMDevice> Items
        {
            get => (System.Collections.Generic.IEnumerable<CMDevice>) this.GetValue(NativeListView.ItemsProperty);
            set
            {
                this.SetValue(NativeListView.ItemsProperty, value);
                // ItemsSource is updated only through this setter; a binding writes ItemsProperty
                // directly and skips it, so the displayed items don't follow bound changes.
                ItemsSource = value;
            }
        }

        public void NotifyItemSelected(object item)
        {
        }

    }
}
