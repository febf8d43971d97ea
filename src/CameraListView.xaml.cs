using System.Collections.Generic;
using Xamarin.Forms;

namespace GPSTracking
{
    /// <summary>
    /// List control whose channel rows come from the Items property.
    /// </summary>
    public class CameraListView : ListView
    {
        public IEnumerable<ChannelModel> Items
        {
            get => (IEnumerable<ChannelModel>)GetValue(ItemsProperty);
            set
            {
                // Only a direct assignment to Items reaches this setter and copies it into
                // ItemsSource. A binding calls SetValue itself and leaves ItemsSource unchanged.
                SetValue(ItemsProperty, value);
                ItemsSource = value;
            }
        }

        /// <summary>
        /// The default list is created once and shared by every instance.
        /// </summary>
        public static readonly BindableProperty ItemsProperty =
          BindableProperty.Create(
            propertyName: "Items",
            returnType: typeof(IEnumerable<ChannelModel>),
            declaringType: typeof(CameraListView),
            defaultValue: new List<ChannelModel>(),
            defaultBindingMode: BindingMode.OneWay);

        public void NotifyItemSelected(object item)
        {
        }

        public CameraListView()
        {
        }

    }
}
