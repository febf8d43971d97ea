/*
 * Gives a Xamarin.Forms ListView a bindable Items property of CMDevice objects, and each new Items
 * value is copied into ItemsSource by the property's changed callback.
 */
using Xamarin.Forms;

namespace GPSTracking
{
    public class NativeListView : ListView
    {
        /// <summary>
        /// The default empty list is created once here, so every instance shares that one object.
        /// The changed callback runs only when the value changes, so the default alone never
        /// reaches ItemsSource.
        /// </summary>
        public static readonly BindableProperty ItemsProperty =
            BindableProperty.Create(nameof(Items), typeof(System.Collections.Generic.IEnumerable<CMDevice>),
                typeof(NativeListView), new System.Collections.Generic.List<CMDevice>(),
                BindingMode.TwoWay,
                propertyChanged: (bindable, oldValue, newValue) => ((NativeListView)bindable).ItemsSource = (System.Collections.Generic.IEnumerable<CMDevice>)newValue);
        public new System.Collections.Generic.IEnumerable<CMDevice> Items
        {
            get => (System.Collections.Generic.IEnumerable<CMDevice>) this.GetValue(NativeListView.ItemsProperty);
            set
            {
                // A binding writes ItemsProperty directly, so ItemsSource follows it in the
                // property's changed callback rather than here.
                this.SetValue(NativeListView.ItemsProperty, value);
            }
        }

        public void NotifyItemSelected(object item)
        {
        }

    }
}
