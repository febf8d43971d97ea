/*
 * Builds a device list row entirely in code and returns it as a ViewCell. The row is a StackLayout
 * around a three-column, five-row Grid. Images, labels and a horizontal info strip sit in that
 * grid, and every value shown comes from a binding to the item's binding context. The ViewCell
 * passes that context down to the grid's children. A second, separate part of the class declares
 * the nested loader type.
 */
namespace GPSTracking {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using System.Runtime.CompilerServices;

    public partial class MapPage : ContentPage {
        private sealed partial class DeviceRowLoader {

            /// <summary>
            /// Each call creates a completely new tree of views, so rows never share controls. The
            /// cell is typed as object to the caller. Nothing here sets a binding source, so each
            /// path resolves against whatever item the cell is bound to.
            /// </summary>
            internal object LoadDataTemplate() {
                // A spacing of -1 makes adjacent rows overlap by one unit instead of leaving a
                // gap. This packs the fixed-height text rows tightly.
                var grid = new Grid { RowSpacing = -1D };
                // Binding IsVisible on the grid lets the item hide its whole row. BackgroundColor
                // lets the item tint its whole row.
                grid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisible"));
                grid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("BackgroundColor"));
                // Column 0 is a fixed 30 units wide for the icons. The two star columns split what
                // remains evenly. For example, after the icon column and column spacing are taken
                // out, columns 1 and 2 each get half of the leftover width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // The first four rows are fixed at 23, 19, 19 and 19 units. The last row is Auto,
                // so it grows to fit its content.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(23) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var listImage = new Image {
                    Margin = new Thickness(0D),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Aspect = Aspect.AspectFit,
                    WidthRequest = 35D,
                    HeightRequest = 35D
                };
                // Spanning rows 0 and 1 gives the list image about 41 units of height: 23 plus 19,
                // less the one-unit overlap.
                Grid.SetRow(listImage, 0);
                Grid.SetColumn(listImage, 0);
                Grid.SetRowSpan(listImage, 2);
                listImage.SetBinding(Image.SourceProperty, new Binding("ListImageSource", BindingMode.TwoWay));
                grid.Children.Add(listImage);

                var statusImage = new Image {
                    Margin = new Thickness(0D),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Aspect = Aspect.AspectFit,
                    WidthRequest = 30D,
                    HeightRequest = 30D
                };
                // The status image occupies row 2 of the icon column, directly below the list
                // image.
                Grid.SetRow(statusImage, 2);
                Grid.SetColumn(statusImage, 0);
                statusImage.SetBinding(Image.SourceProperty, new Binding("StatusImageSource", BindingMode.TwoWay));
                grid.Children.Add(statusImage);

                // Tail truncation keeps a long name inside column 1, so it cannot push into the
                // timestamp in column 2.
                var nameLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation };
                Grid.SetColumn(nameLabel, 1);
                Grid.SetRow(nameLabel, 0);
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name", BindingMode.TwoWay));
                // A dynamic resource looks up the colour by key and follows later changes to that
                // resource. A plain value would be read only once.
                nameLabel.SetDynamicResource(Label.TextColorProperty, "WhiteTextColour");
                nameLabel.FontSize = 18D;
                grid.Children.Add(nameLabel);

                var statusLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation };
                Grid.SetColumn(statusLabel, 1);
                Grid.SetRow(statusLabel, 1);
                statusLabel.SetBinding(Label.TextProperty, new Binding("StatusText", BindingMode.TwoWay));
                statusLabel.SetDynamicResource(Label.TextColorProperty, "WhiteTextColour");
                statusLabel.FontSize = 15D;
                grid.Children.Add(statusLabel);

                // The address sits in row 3 and spans both text columns, so it gets the full width
                // beside the icon column.
                var addressLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation };
                Grid.SetColumn(addressLabel, 1);
                Grid.SetRow(addressLabel, 3);
                Grid.SetColumnSpan(addressLabel, 2);
                addressLabel.SetBinding(Label.TextProperty, new Binding("Address", BindingMode.TwoWay));
                addressLabel.SetDynamicResource(Label.TextColorProperty, "WhiteTextColour");
                addressLabel.FontSize = 15D;
                grid.Children.Add(addressLabel);

                // The aux text is the only child in the Auto row, so that row's height is set
                // entirely by this label.
                var auxLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation };
                Grid.SetColumn(auxLabel, 1);
                Grid.SetRow(auxLabel, 4);
                Grid.SetColumnSpan(auxLabel, 2);
                auxLabel.SetBinding(Label.TextProperty, new Binding("AuxTxt", BindingMode.TwoWay));
                auxLabel.SetDynamicResource(Label.TextColorProperty, "WhiteTextColour");
                auxLabel.FontSize = 15D;
                grid.Children.Add(auxLabel);

                // The last-command text shares row 2 with the status image and spans both text
                // columns.
                var lastCommandLabel = new Label { LineBreakMode = LineBreakMode.TailTruncation };
                Grid.SetColumn(lastCommandLabel, 1);
                Grid.SetRow(lastCommandLabel, 2);
                Grid.SetColumnSpan(lastCommandLabel, 2);
                lastCommandLabel.SetBinding(Label.TextProperty, new Binding("LastCommandText", BindingMode.TwoWay));
                lastCommandLabel.SetDynamicResource(Label.TextColorProperty, "WhiteTextColour");
                lastCommandLabel.FontSize = 15D;
                grid.Children.Add(lastCommandLabel);

                // NoWrap with End alignment keeps the time on one line, pinned to the right of row
                // 0. It uses a fixed orange colour rather than the shared resource.
                var lastCommTimeLabel = new Label { LineBreakMode = LineBreakMode.NoWrap };
                Grid.SetColumn(lastCommTimeLabel, 2);
                Grid.SetRow(lastCommTimeLabel, 0);
                lastCommTimeLabel.SetBinding(Label.TextProperty, new Binding("LastCommTimeString", BindingMode.TwoWay));
                lastCommTimeLabel.TextColor = Color.FromRgb(255, 150, 0);
                lastCommTimeLabel.FontSize = 12D;
                lastCommTimeLabel.HorizontalOptions = LayoutOptions.End;
                grid.Children.Add(lastCommTimeLabel);

                // The info strip spans columns 1 and 2 of row 1 and aligns right. The status text
                // therefore appears on the left of that row and these values on the right.
                var infoStack = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.End
                };
                Grid.SetColumn(infoStack, 1);
                Grid.SetColumnSpan(infoStack, 2);
                Grid.SetRow(infoStack, 1);

                // These labels use fixed white text instead of the dynamic colour resource.
                var accuracyLabel = new Label { TextColor = Color.White, FontSize = 15D, HorizontalOptions = LayoutOptions.End };
                accuracyLabel.SetBinding(Label.TextProperty, new Binding("GPSAccuracyText", BindingMode.TwoWay));
                infoStack.Children.Add(accuracyLabel);

                var batteryLabel = new Label { TextColor = Color.White, FontSize = 15D, HorizontalOptions = LayoutOptions.End };
                batteryLabel.SetBinding(Label.TextProperty, new Binding("BatteryLevelText", BindingMode.TwoWay));
                infoStack.Children.Add(batteryLabel);

                var batteryImage = new Image {
                    Aspect = Aspect.AspectFit,
                    WidthRequest = 28D,
                    HeightRequest = 15D
                };
                // When ShowBatteryIcon is false the icon is hidden, and the horizontal stack lays
                // out only the two text labels.
                batteryImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowBatteryIcon", BindingMode.TwoWay));
                batteryImage.SetBinding(Image.SourceProperty, new Binding("BatteryIcon", BindingMode.TwoWay));
                batteryImage.HorizontalOptions = LayoutOptions.End;
                infoStack.Children.Add(batteryImage);

                grid.Children.Add(infoStack);

                // The grid is wrapped in a StackLayout, and that stack becomes the cell's view.
                var outerStack = new StackLayout();
                outerStack.Children.Add(grid);

                var cell = new ViewCell { View = outerStack };
                return cell;
            }
        }
    }
}
