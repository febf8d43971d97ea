using Android.Content.Res;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    public partial class App : Application
    {
        /// <summary>
        /// Builds the row template for a list: caption on the left, two-way bound entry filling the
        /// rest. Each row binds to an item exposing Label, Value and Placeholder.
        /// </summary>
        private DataTemplate CreateLabeledEntryCellTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid { Margin = new Thickness(10, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Zero-width middle column keeps the entry at index 2; it adds no spacing between
                // caption and field.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var label = new Label();
                Grid.SetColumn(label, 0);
                label.SetBinding(Label.TextProperty, "Label", BindingMode.OneWay);
                // The cast throws if NormalFontSize is missing from Resources or is not a double.
                label.FontSize = (double)Resources["NormalFontSize"];
                label.TextColor = Color.Black;
                label.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(label);

                var entry = new Entry();
                Grid.SetColumn(entry, 2);
                // TwoWay writes edits back to the item's Value.
                entry.SetBinding(Entry.TextProperty, "Value", BindingMode.TwoWay);
                entry.Style = (Style)Resources["MyEntryWhiteBackgroundStyle2"];
                entry.TextColor = Color.Black;
                entry.FontSize = (double)Resources["NormalFontSize"];
                entry.VerticalOptions = LayoutOptions.Center;
                entry.SetBinding(Entry.PlaceholderProperty, "Placeholder", BindingMode.OneWay);
                grid.Children.Add(entry);

                var content = new ContentView
                {
                    Padding = new Thickness(0),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = grid
                };

                return new ViewCell { View = content };
            });
        }
    }
}
