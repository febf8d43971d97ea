/*
 * Builds four list-row templates in code (text entry, choice, on/off switch and section heading),
 * each producing a fresh ViewCell whose controls bind by name to properties of the row's item. The
 * font size is read from the App resources each time a cell is created rather than when the
 * template is made, so "NormalFontSize" must be present and hold a double by then. The nested
 * loader classes each hold an App in root; one call builds a new template from it and returns that
 * template's content.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    public partial class App : Application
    {
        /// <summary>
        /// Row template for a caption plus an editable text box. The row item must expose Label,
        /// Value and Placeholder; edits flow back into Value through the two-way binding.
        /// </summary>
        private DataTemplate CreateLabeledEntryCellTemplate()
        {
            return new DataTemplate(() =>
            {
                // Margin is 10 on the left and right and 6 on the top and bottom, the same as the
                // choice and switch rows so their captions line up.
                var grid = new Grid { Margin = new Thickness(10, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // This column holds no child and has zero width, so it only adds the grid's column
                // spacing between the caption and the entry.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
                // The star column gives the entry all width left after the caption's auto column.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var label = new Label();
                Grid.SetColumn(label, 0);
                label.SetBinding(Label.TextProperty, "Label", BindingMode.OneWay);
                label.FontSize = (double)Resources["NormalFontSize"];
                label.TextColor = Color.Black;
                label.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(label);

                var entry = new Entry();
                Grid.SetColumn(entry, 2);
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

        /// <summary>
        /// Row template for a setting picked from a list: caption, the current choice's text, then
        /// a "&gt;" marker. The row item must expose Label and SelectedItem, which in turn exposes
        /// Label.
        /// </summary>
        private DataTemplate CreateSelectionCellTemplate()
        {
            return new DataTemplate(() =>
            {
                Color secondaryTextColor = Color.FromRgb(143, 143, 143);
                double normalFontSize = (double)Resources["NormalFontSize"];

                Grid grid = new Grid
                {
                    Margin = new Thickness(10, 6)
                };
                // Column 0 takes the leftover width, so the value and the arrow in the two auto
                // columns sit against the right edge.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Label nameLabel = new Label
                {
                    FontSize = normalFontSize,
                    TextColor = Color.Black,
                    VerticalOptions = LayoutOptions.Center
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding("Label", BindingMode.OneWay));
                Grid.SetColumn(nameLabel, 0);
                grid.Children.Add(nameLabel);

                Label valueLabel = new Label
                {
                    FontSize = normalFontSize,
                    Margin = new Thickness(10, 0, 10, 0),
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = secondaryTextColor
                };
                // The path goes through SelectedItem, so while SelectedItem is null the binding
                // has no value and the label stays blank.
                valueLabel.SetBinding(Label.TextProperty, new Binding("SelectedItem.Label", BindingMode.OneWay));
                Grid.SetColumn(valueLabel, 1);
                grid.Children.Add(valueLabel);

                Label arrowLabel = new Label
                {
                    Text = ">",
                    FontSize = 25,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 0, 0, 2),
                    TextColor = secondaryTextColor
                };
                Grid.SetColumn(arrowLabel, 2);
                grid.Children.Add(arrowLabel);

                ContentView contentView = new ContentView
                {
                    Padding = new Thickness(0),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = grid
                };

                return new ViewCell { View = contentView };
            });
        }

        /// <summary>
        /// Row template for an on/off setting: caption on the left, two-way bound switch on the
        /// right. Each row binds to an item exposing Label and a bool Value.
        /// </summary>
        private DataTemplate CreateSwitchCellTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid { Margin = new Thickness(10, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new Label { FontSize = (double)Resources["NormalFontSize"], TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };
                label.SetBinding(Label.TextProperty, "Label", BindingMode.OneWay);
                grid.Children.Add(label);

                // The caption is given no column and so sits in column 0, the star column; the
                // switch takes only the auto width on the right.
                var toggle = new Switch { VerticalOptions = LayoutOptions.Center };
                Grid.SetColumn(toggle, 1);
                toggle.SetBinding(Switch.IsToggledProperty, "Value", BindingMode.TwoWay);
                grid.Children.Add(toggle);

                return new ViewCell { View = new ContentView { Padding = new Thickness(0), Content = grid } };
            });
        }

        /// <summary>
        /// Row template for a section heading; each row binds to an item exposing Label.
        /// </summary>
        private DataTemplate CreateHeadingCellTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label { Margin = new Thickness(10, 12, 10, 4), FontSize = (double)Resources["NormalFontSize"], FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
                // A dynamic resource, unlike the font size, is looked up again whenever
                // "AccentColour" changes, so existing headings take on the new colour.
                label.SetDynamicResource(Label.TextColorProperty, "AccentColour");
                label.SetBinding(Label.TextProperty, "Label", BindingMode.OneWay);

                return new ViewCell { View = label };
            });
        }

        private sealed partial class ChoiceLoader
        {
            internal object LoadDataTemplate()
            {
                // Works like the other loaders: a new selection template is built on each call and
                // only the cell it creates is kept.
                return root.CreateSelectionCellTemplate().CreateContent();
            }
        }

        private sealed class TextLoader
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                // Each call builds a whole new template and returns its content, so each call
                // yields a separate ViewCell with its own controls.
                return root.CreateLabeledEntryCellTemplate().CreateContent();
            }
        }

        private sealed class SwitchLoader
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                // Returns a new switch cell; its bindings take effect once the cell's binding
                // context is set to a row item.
                return root.CreateSwitchCellTemplate().CreateContent();
            }
        }

        private sealed class HeadingLoader
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                // Returns a new heading cell built from root's resources, so root must be set
                // before this is called.
                return root.CreateHeadingCellTemplate().CreateContent();
            }
        }
    }
}
