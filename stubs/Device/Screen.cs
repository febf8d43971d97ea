// The device's text screen: what a person would see on the phone, as text. The top page (modal
// stack top, else the main page) with each visible element in tree order, its x:Name ("-" when it
// has none), its kind and what it shows; list rows (through the app's native adapter where it
// exports a list renderer); the map as the renderer drew it; then open dialogs, the last opened
// address, BLE advertising and notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using AndroidStandIn;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace DeviceStandIn
{
    static class Screen
    {
        public static string Render(Page page, int errorsSeen)
        {
            var text = new StringBuilder();
            if (Phone.Activity == null || Phone.Activity.IsFinishing)
                text.AppendLine("(the app is closed)");
            else if (page != null)
            {
                text.AppendLine($"[{page.GetType().Name}]{(page == Application.Current.MainPage ? "" : " (modal)")}");
                var names = Names(page);
                foreach (var child in page.LogicalChildren)
                    Element(child, names, text);
            }
            foreach (var dialog in Phone.Dialogs)
            {
                text.Append($"{dialog.Kind} \"{dialog.Title}\": \"{dialog.Message}\"");
                if (dialog.GetField != null)
                    text.Append($" field \"{dialog.GetField()}\"");
                if (dialog.GetSwitch != null)
                    text.Append($" switch \"{dialog.SwitchText}\" {(dialog.GetSwitch() ? "on" : "off")}");
                text.AppendLine(" " + string.Join(" ", dialog.Buttons.Select(b => $"[{b}]")));
            }
            if (Phone.OpenedUris.Count > 0)
                text.AppendLine("opened address: " + Phone.OpenedUris.Last());
            foreach (var t in Phone.Transmitters.Where(t => t.IsStarted))
                text.AppendLine($"ble advertising: uid {t.Beacon.Id1} major {t.Beacon.Id2} minor {t.Beacon.Id3} mode {t.AdvertiseMode} power {t.AdvertiseTxPowerLevel}");
            if (Phone.Transmitters.Count > 0 && !Phone.Transmitters.Any(t => t.IsStarted))
                text.AppendLine("ble advertising: off");
            foreach (var shown in Phone.Notifications.Shown)
                text.AppendLine($"notification {shown.Key}: \"{shown.Value.ContentText}\"");
            foreach (var error in Phone.Errors.Skip(errorsSeen))
                text.AppendLine($"! app error: {error.GetType().Name}: {error.Message}");
            return text.ToString();
        }

        // The names the page's XAML (XamlG fields) or code (fields) gives its elements.
        public static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            var fields = new List<FieldInfo>();
            for (var type = page.GetType(); type != null && type.Assembly != typeof(Page).Assembly; type = type.BaseType)
                fields.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            foreach (var field in fields.OrderBy(f => f.GetCustomAttributes().Any(a => a.GetType().Name == "GeneratedCodeAttribute") ? 0 : 1))
                if (field.GetValue(page) is Element element && !names.ContainsKey(element))
                    names[element] = field.Name;
            return names;
        }

        static void Element(Element element, Dictionary<Element, string> names, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            names.TryGetValue(element, out string name);
            string shows = Shows(element, out bool isLayout);
            if (!isLayout || name != null)
                text.AppendLine($"  {name ?? "-"} {element.GetType().Name}{shows}{(element is VisualElement v && !v.IsEnabled ? " (disabled)" : "")}");
            if (element is ListView list)
                Rows(list, text);
            if (element is Xamarin.Forms.Maps.Map map)
                Map(map, text);
            if (element is Picker picker)
                Items(picker, text);
            foreach (var child in element.LogicalChildren)
                Element(child, names, text);
        }

        static string Shows(Element element, out bool isLayout)
        {
            isLayout = false;
            switch (element)
            {
                case Label label:
                    return $" \"{label.FormattedText?.ToString() ?? label.Text}\"";
                case Entry entry:
                    return $" \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\"{(string.IsNullOrEmpty(entry.Text) ? $" [{entry.Placeholder}]" : "")}";
                case Editor editor:
                    return $" \"{editor.Text}\"{(string.IsNullOrEmpty(editor.Text) ? $" [{editor.Placeholder}]" : "")}";
                case SearchBar search:
                    return $" \"{search.Text}\"";
                case Button button:
                    return $" \"{button.Text}\"";
                case Image image:
                    return " " + Source(image.Source);
                case ImageButton imageButton:
                    return " " + Source(imageButton.Source);
                case Switch toggle:
                    return toggle.IsToggled ? " on" : " off";
                case CheckBox check:
                    return check.IsChecked ? " checked" : " unchecked";
                case DatePicker date:
                    return $" {date.Date:yyyy-MM-dd}";
                case TimePicker time:
                    return $" {time.Time}";
                case ActivityIndicator spinner:
                    return spinner.IsRunning ? " running" : " stopped";
                case WebView web:
                    return " " + ((web.Source as UrlWebViewSource)?.Url ?? "(page)");
                case LibVLCSharp.Forms.Shared.VideoView video:
                    return video.MediaPlayer == null ? " no player" : " player " + video.MediaPlayer.State;
                case Picker _:
                case ListView _:
                case Xamarin.Forms.Maps.Map _:
                    return "";
            }
            isLayout = element is Layout || element is ScrollView || element is ContentView;
            return "";
        }

        static string Source(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case StreamImageSource stream:
                    using (var bytes = new System.IO.MemoryStream())
                    {
                        stream.Stream(System.Threading.CancellationToken.None).Result.CopyTo(bytes);
                        return Picture(Android.Graphics.BitmapFactory.DecodeByteArray(bytes.ToArray(), 0, (int)bytes.Length));
                    }
                case null: return "(no image)";
                default: return "(image)";
            }
        }

        // A picker the app draws as a native spinner shows what the spinner holds.
        static void Items(Picker picker, StringBuilder text)
        {
            var spinner = Control(picker) as Android.Widget.Spinner;
            var items = spinner?.Adapter == null ? picker.Items.ToList()
                : Enumerable.Range(0, spinner.Adapter.Count).Select(i => ((Android.Widget.TextView)spinner.Adapter.GetView(i, null, spinner)).Text).ToList();
            int selected = spinner == null ? picker.SelectedIndex : spinner.SelectedItemPosition;
            for (int i = 0; i < items.Count; i++)
                text.AppendLine($"    {(i == selected ? "*" : " ")}{i} {items[i]}");
        }

        static void Rows(ListView list, StringBuilder text)
        {
            var native = Control(list) as Android.Widget.ListView;
            if (native?.Adapter != null)
            {
                for (int i = 0; i < native.Adapter.Count; i++)
                {
                    var row = native.Adapter.GetView(i, null, native);
                    var parts = row.Tree().Where(v => v.Visibility == Android.Views.ViewStates.Visible).Select(Part).Where(p => p != null).ToList();
                    if (row.BackgroundColor != null)
                        parts.Add("bg " + row.BackgroundColor);
                    text.AppendLine($"    {i}: {string.Join(" | ", parts)}");
                }
                return;
            }
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var parts = new List<string>();
                if (cell is TextCell textCell)
                    parts.Add($"\"{textCell.Text}\" \"{textCell.Detail}\"");
                else if (cell is ViewCell viewCell && viewCell.View != null)
                    Flatten(viewCell.View, parts);
                text.AppendLine($"   {(cell.BindingContext != null && cell.BindingContext == list.SelectedItem ? "*" : " ")}{i}: {string.Join(" | ", parts)}");
            }
        }

        static void Flatten(Element element, List<string> parts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            string shows = Shows(element, out bool isLayout);
            if (!isLayout)
                parts.Add(element.GetType().Name + shows);
            foreach (var child in element.LogicalChildren)
                Flatten(child, parts);
        }

        static string Part(Android.Views.View view)
        {
            string id = Phone.ResourceName("Id", view.Id) ?? "view";
            if (view is Android.Widget.TextView label)
                return string.IsNullOrEmpty(label.Text) ? null : $"{id} \"{label.Text}\"";
            if (view is Android.Widget.ImageView image)
            {
                if (image.ResourceId != 0)
                    return $"{id} {Phone.ResourceName("Drawable", image.ResourceId) ?? "#" + image.ResourceId}";
                return image.Bitmap == null ? null : $"{id} {Picture(image.Bitmap)}";
            }
            return null;
        }

        static void Map(Xamarin.Forms.Maps.Map element, StringBuilder text)
        {
            var map = (Control(element) as MapView)?.Map;
            if (map == null)
            {
                text.AppendLine("    (map loading)");
                return;
            }
            string type = map.MapType == GoogleMap.MapTypeSatellite ? "satellite" : map.MapType == GoogleMap.MapTypeHybrid ? "hybrid" : "street";
            var camera = map.Camera;
            text.AppendLine($"    {type}, traffic {(map.TrafficEnabled ? "on" : "off")}, camera {camera.Center} span {camera.Northeast.Latitude - camera.Southwest.Latitude:0.####}x{camera.Northeast.Longitude - camera.Southwest.Longitude:0.####}");
            int shape = 0;
            foreach (var overlay in map.Overlays)
            {
                switch (overlay)
                {
                    case Marker m:
                        text.AppendLine($"    marker \"{m.Title}\" {m.Position}{(m.Snippet != null ? $" \"{m.Snippet}\"" : "")}{(m.Icon != null ? $" icon {(m.Icon.Title != null ? $"\"{m.Icon.Title}\" " : "")}{m.Icon.Width}x{m.Icon.Height}" : "")}{(m.Draggable ? " draggable" : "")}{(m.Visible ? "" : " hidden")}{(m.IsInfoWindowShown ? " [info window open]" : "")}");
                        break;
                    case Circle c:
                        text.AppendLine($"    shape {++shape}: circle {c.Center} radius {c.Radius:0.#} m fill {Colour(c.FillColor)}{(c.Clickable ? " clickable" : "")}");
                        break;
                    case Polygon p:
                        text.AppendLine($"    shape {++shape}: polygon {string.Join(" ", p.Points)} fill {Colour(p.FillColor)}{(p.Clickable ? " clickable" : "")}");
                        break;
                    case Polyline l:
                        text.AppendLine($"    line {l.Points.Count} points {Colour(l.Color)} width {l.Width}");
                        break;
                }
            }
        }

        // A picture by the name it carries, else its size.
        static string Picture(Android.Graphics.Bitmap bitmap)
        {
            return bitmap == null ? "(no picture)" : bitmap.Title != null ? $"\"{bitmap.Title}\"" : $"picture {bitmap.Width}x{bitmap.Height}";
        }

        static string Colour(int argb)
        {
            return "#" + argb.ToString("X8");
        }

        // The native view the app's renderer made for the element, if any.
        public static object Control(Element element)
        {
            return Phone.Renderers.TryGetValue(element, out var renderer) ? renderer.GetType().GetProperty("Control")?.GetValue(renderer) : null;
        }
    }
}
