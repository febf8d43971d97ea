// The device's commands as C# calls, for the text screen and for tests: launch the app as Android
// does, act as a person would (taps, typing, dialogs, the map, GPS fixes, the back key, app
// lifecycle), read the screen and what the phone recorded, and wait for things to happen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using AndroidStandIn;
using Xamarin.Forms;

namespace DeviceStandIn
{
    public sealed class Driver : IDisposable
    {
        int mErrorsSeen;

        Driver()
        {
        }

        // The folder a person's phone keeps the app's data in, so it survives restarts.
        public static string DefaultDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gpstracking", "phone");

        // Starts the app as Android does: its own data folder, the [Application] class if any, then
        // the launcher activity's OnCreate.
        public static Driver Launch(string dataDir = null)
        {
            dataDir = dataDir ?? DefaultDataDir;
            Directory.CreateDirectory(dataDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
            Phone.Start();
            var head = Assembly.Load(new AssemblyName("GPSTracking.Droid"));
            Phone.Ui.Invoke(() =>
            {
                var appType = head.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
                var app = appType == null ? new Android.App.Application() : (Android.App.Application)Activator.CreateInstance(appType);
                Phone.AppContext = app;
                app.OnCreate();
                var launcher = head.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                Phone.Activity = (Activity)Activator.CreateInstance(launcher);
                Phone.Activity.PerformCreate(null);
            });
            Phone.Ui.WaitIdle();
            return new Driver();
        }

        public void Dispose()
        {
            Phone.Stop();
            Xamarin.Forms.Application.ClearCurrent();
        }

        public Xamarin.Forms.Application App => Phone.App;
        public Activity Activity => Phone.Activity;
        public IReadOnlyList<Dialog> Dialogs => OnUi(() => Phone.Dialogs.ToList());
        public IReadOnlyList<string> OpenedUris => OnUi(() => Phone.OpenedUris.ToList());
        public IReadOnlyDictionary<int, Notification> Notifications => OnUi(() => new Dictionary<int, Notification>(Phone.Notifications.Shown));
        public IReadOnlyList<Exception> Errors => OnUi(() => Phone.Errors.ToList());

        // The page on top: the last modal page, else the main page.
        public Page TopPage => OnUi(() => App?.NavigationProxy.ModalStack.LastOrDefault() ?? App?.MainPage);

        public T OnUi<T>(Func<T> work)
        {
            return Phone.Ui.Invoke(work);
        }

        public void OnUi(Action work)
        {
            Phone.Ui.Invoke(work);
        }

        // A visible element of the top page by its x:Name, else by the text it shows, else the
        // first of that kind (an unnamed Switch). While a dialog is open the page cannot be
        // reached, as on the phone.
        public Element Find(string name)
        {
            return OnUi(() =>
            {
                NoDialog();
                return FindOrNull(name) ?? throw new DeviceException($"No visible {name} on {TopPage.GetType().Name}");
            });
        }

        static void NoDialog()
        {
            if (Phone.Dialogs.Count > 0)
                throw new DeviceException($"A {Phone.Dialogs.Last().Kind} is open: press one of its buttons first");
        }

        Element FindOrNull(string name)
        {
            var page = TopPage;
            var names = DeviceStandIn.Screen.Names(page);
            var visible = Visible(page).ToList();
            return visible.FirstOrDefault(e => names.TryGetValue(e, out var n) && n == name)
                ?? visible.FirstOrDefault(e => (e as Button)?.Text == name || (e as Label)?.Text == name)
                ?? visible.FirstOrDefault(e => !names.ContainsKey(e) && e.GetType().Name == name);
        }

        public T Find<T>(string name) where T : Element
        {
            return Find(name) as T ?? throw new DeviceException($"{name} is no {typeof(T).Name}");
        }

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return element;
            foreach (var child in element.LogicalChildren)
                foreach (var e in Visible(child))
                    yield return e;
        }

        // The maps on the top page, as the app's renderer drew them.
        public IReadOnlyList<GoogleMap> Maps => OnUi(() => Visible(TopPage).OfType<Xamarin.Forms.Maps.Map>()
            .Select(m => (DeviceStandIn.Screen.Control(m) as MapView)?.Map).Where(m => m != null).ToList());

        public string Screen()
        {
            return OnUi(() =>
            {
                var text = DeviceStandIn.Screen.Render(TopPage, mErrorsSeen);
                mErrorsSeen = Phone.Errors.Count;
                return text;
            });
        }

        // Does what a person does; an exception from the app's own code is the app's error.
        void Act(Action action)
        {
            Do(action);
            Phone.Ui.WaitIdle();
        }

        void Do(Action action)
        {
            try
            {
                OnUi(action);
            }
            catch (Exception e) when (!(e is DeviceException))
            {
                OnUi(() => Phone.Errors.Add(e));
                Console.Error.WriteLine("app error: " + e);
            }
        }

        // A button click or a tap gesture; several quick taps come under 500 ms apart, and stop
        // landing on the element once it is gone (when a tap opened another page).
        public void Tap(string name, int count = 1)
        {
            Element first = null;
            for (int i = 0; i < count; i++)
            {
                Do(() =>
                {
                    var element = first == null ? Find(name) : FindOrNull(name);
                    if (first != null && element != first)
                        return;
                    first = element;
                    if (element is Button button)
                    {
                        if (!button.IsEnabled)
                            throw new DeviceException($"{name} is disabled");
                        button.SendClicked();
                        return;
                    }
                    if (element is ImageButton imageButton)
                    {
                        imageButton.SendClicked();
                        return;
                    }
                    for (var e = element; e != null; e = e.Parent)
                    {
                        var taps = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                        if (taps?.Count > 0)
                        {
                            taps.ForEach(t => t.SendTapped((View)e));
                            return;
                        }
                    }
                    throw new DeviceException($"{name} does not respond to taps");
                });
                Thread.Sleep(50);
            }
            Phone.Ui.WaitIdle();
        }

        // Types into an open dialog's field, else into the named text field.
        public void Type(string name, string text)
        {
            Act(() =>
            {
                var dialog = Phone.Dialogs.LastOrDefault();
                if (dialog?.SetField != null)
                    dialog.SetField(text);
                else if (Find(name) is InputView input && input.IsEnabled)
                    input.Text = text;
                else
                    throw new DeviceException($"{name} takes no text");
            });
        }

        // Flips an open dialog's switch, else the named switch or check box.
        public void Toggle(string name)
        {
            Act(() =>
            {
                var dialog = Phone.Dialogs.LastOrDefault();
                if (dialog?.SetSwitch != null)
                    dialog.SetSwitch(!dialog.GetSwitch());
                else if (Find(name) is Switch toggle)
                    toggle.IsToggled = !toggle.IsToggled;
                else if (Find(name) is CheckBox check)
                    check.IsChecked = !check.IsChecked;
                else
                    throw new DeviceException($"{name} is no switch");
            });
        }

        // Chooses a picker item by index or text; a native spinner is chosen through.
        public void Pick(string name, string item)
        {
            Act(() =>
            {
                var picker = Find<Picker>(name);
                var spinner = DeviceStandIn.Screen.Control(picker) as Android.Widget.Spinner;
                var items = spinner?.Adapter == null ? picker.Items.ToList()
                    : Enumerable.Range(0, spinner.Adapter.Count).Select(i => ((Android.Widget.TextView)spinner.Adapter.GetView(i, null, spinner)).Text).ToList();
                int index = items.IndexOf(item);
                if (index < 0 && (!int.TryParse(item, out index) || index >= items.Count))
                    throw new DeviceException($"{name} has no item {item}");
                if (spinner != null)
                    spinner.SetSelection(index);
                else
                    picker.SelectedIndex = index;
            });
        }

        // As the date dialog does: the picker takes focus, gets the date, loses focus.
        public void Date(string name, DateTime date)
        {
            Act(() =>
            {
                var picker = Find<DatePicker>(name);
                picker.SetValue(VisualElement.IsFocusedPropertyKey, true);
                picker.Date = date;
                picker.SetValue(VisualElement.IsFocusedPropertyKey, false);
            });
        }

        // Taps a list row; where the app draws the list natively, through the native list.
        public void Select(string name, int index)
        {
            Act(() =>
            {
                var list = Find<ListView>(name);
                if (DeviceStandIn.Screen.Control(list) is Android.Widget.ListView native && native.Adapter != null)
                {
                    if (index < 0 || index >= native.Adapter.Count)
                        throw new DeviceException($"{name} has no row {index}");
                    native.PerformItemClick(index);
                    return;
                }
                var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                if (index < 0 || index >= cells.Count)
                    throw new DeviceException($"{name} has no row {index}");
                list.NotifyRowTapped(index, cells[index]);
            });
        }

        // Answers the open alert, action sheet, prompt or dialog.
        public void Press(string button)
        {
            Act(() =>
            {
                var dialog = Phone.Dialogs.LastOrDefault() ?? throw new DeviceException("No dialog is open");
                if (!dialog.Buttons.Contains(button))
                    throw new DeviceException($"The {dialog.Kind} has no button \"{button}\"");
                dialog.Press(button);
            });
        }

        (GoogleMap Map, Marker Marker) FindMarker(string title)
        {
            NoDialog();
            foreach (var map in Maps)
                foreach (var marker in map.Markers)
                    if (marker.Title == title && marker.Visible)
                        return (map, marker);
            throw new DeviceException($"No marker \"{title}\" on the map");
        }

        public void Marker(string title)
        {
            Act(() =>
            {
                var found = FindMarker(title);
                found.Map.ClickMarker(found.Marker);
            });
        }

        public void Info(string title)
        {
            Act(() =>
            {
                var found = FindMarker(title);
                if (!found.Marker.IsInfoWindowShown)
                    throw new DeviceException($"The info window of \"{title}\" is not open");
                found.Map.ClickInfoWindow(found.Marker);
            });
        }

        public void Drag(string title, double latitude, double longitude)
        {
            Act(() =>
            {
                var found = FindMarker(title);
                if (!found.Marker.Draggable)
                    throw new DeviceException($"\"{title}\" cannot be dragged");
                found.Map.DragMarker(found.Marker, new LatLng(latitude, longitude));
            });
        }

        // Taps the Nth circle or polygon (from 1, in drawing order, as the screen numbers them).
        public void Shape(int n)
        {
            Act(() =>
            {
                NoDialog();
                foreach (var map in Maps)
                {
                    var shapes = map.Overlays.Where(o => o is Circle || o is Polygon).ToList();
                    if (n >= 1 && n <= shapes.Count)
                    {
                        map.ClickShape(shapes[n - 1]);
                        return;
                    }
                }
                throw new DeviceException($"No shape {n} on the map");
            });
        }

        // A location fix from the phone's GPS.
        public void Gps(double latitude, double longitude)
        {
            Act(() => Phone.Location.SetFix(latitude, longitude));
        }

        // Android's back key: an open dialog takes it first.
        public void Back()
        {
            Act(() =>
            {
                var dialog = Phone.Dialogs.LastOrDefault();
                if (dialog != null)
                    dialog.Cancel();
                else
                    Phone.Activity.OnBackPressed();
            });
        }

        public void Sleep()
        {
            Act(() => App.SendSleep());
        }

        public void Resume()
        {
            Act(() => App.SendResume());
        }

        public void Wait(double seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            Phone.Ui.WaitIdle();
        }

        // Checks the condition on the UI thread until it holds or the time is up.
        public bool WaitFor(Func<bool> condition, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                if (OnUi(condition))
                    return true;
                if (DateTime.UtcNow >= until)
                    return false;
                Thread.Sleep(50);
            }
        }

        public bool WaitForText(string text, double seconds = 10)
        {
            return WaitFor(() => DeviceStandIn.Screen.Render(TopPage, int.MaxValue).Contains(text), seconds);
        }

        // One command line of the text screen (README.md's list, but for show and quit).
        public void Run(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Rest(int from) => string.Join(" ", words.Skip(from));
            double Number(string word) => double.Parse(word, CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "tap":
                    if (words.Length > 2 && int.TryParse(words[words.Length - 1], out int count))
                        Tap(string.Join(" ", words.Skip(1).Take(words.Length - 2)), count);
                    else
                        Tap(Rest(1));
                    break;
                case "type": Type(words[1], Rest(2)); break;
                case "toggle": Toggle(Rest(1)); break;
                case "pick": Pick(words[1], Rest(2)); break;
                case "date": Date(words[1], DateTime.ParseExact(words[2], "yyyy-MM-dd", CultureInfo.InvariantCulture)); break;
                case "select": Select(words[1], int.Parse(words[2])); break;
                case "press": Press(Rest(1)); break;
                case "marker": Marker(Rest(1)); break;
                case "info": Info(Rest(1)); break;
                case "drag": Drag(string.Join(" ", words.Skip(1).Take(words.Length - 3)), Number(words[words.Length - 2]), Number(words[words.Length - 1])); break;
                case "shape": Shape(int.Parse(words[1])); break;
                case "gps": Gps(Number(words[1]), Number(words[2])); break;
                case "back": Back(); break;
                case "sleep": Sleep(); break;
                case "resume": Resume(); break;
                case "wait": Wait(Number(words[1])); break;
                case "show": break;
                default: throw new DeviceException("Unknown command: " + words[0]);
            }
        }
    }

    // A command the device cannot carry out (no such element, no open dialog, ...).
    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }
    }
}
