/*
 * A ListView subclass takes a bindable Items sequence of ChannelModel and shows it by copying each
 * new value into ItemsSource. The copy happens inside the property-changed callback, so bound and
 * direct assignments behave alike.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace GPSTracking
{
    public class CameraListView : ListView
    {
        public IEnumerable<ChannelModel> Items
        {
            get => (IEnumerable<ChannelModel>)GetValue(ItemsProperty);
            set
            {
                // A binding calls SetValue itself, so ItemsSource follows Items in the property's
                // changed callback rather than here.
                SetValue(ItemsProperty, value);
            }
        }

        /// <summary>
        /// Binding is OneWay by default, so values flow from the source into Items and never back.
        /// The default empty List is created once in this static initializer.
        /// </summary>
        public static readonly BindableProperty ItemsProperty =
          BindableProperty.Create(
            propertyName: "Items",
            returnType: typeof(IEnumerable<ChannelModel>),
            declaringType: typeof(CameraListView),
            defaultValue: new List<ChannelModel>(),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => ((CameraListView)bindable).ItemsSource = (IEnumerable<ChannelModel>)newValue);

        public void NotifyItemSelected(object item)
        {
        }

        public CameraListView()
        {
        }

    }
}
