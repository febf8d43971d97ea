// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android.dll): Forms.Init
// with the platform services, the activity that hosts the app (modal pages, back key, lifecycle),
// ExportRendererAttribute, the renderer bases the head derives from, and the platform's part of
// showing a page: one renderer for each element on screen whose type has an exported renderer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.OS;
using AndroidStandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        static readonly object sSubscriber = new object();

        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new Platform.Android.PlatformServices();
            Device.Info = new Platform.Android.PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            // Alerts, action sheets and prompts are only recorded in Phone.Dialogs, and their
            // tasks complete only when something calls OnAnswer, unlike Forms, which shows a
            // native dialog.
            MessagingCenter.Subscribe<Page, AlertArguments>(sSubscriber, Page.AlertSignalName, (page, a) => Phone.Dialogs.Add(new Dialog
            {
                Kind = "alert",
                Title = a.Title,
                Message = a.Message,
                Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
                OnAnswer = b => a.SetResult(b != null && b == a.Accept)
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(sSubscriber, Page.ActionSheetSignalName, (page, a) => Phone.Dialogs.Add(new Dialog
            {
                Kind = "action sheet",
                Title = a.Title,
                Buttons = (a.Buttons ?? new string[0]).Concat(new[] { a.Destruction, a.Cancel }).Where(b => b != null).ToList(),
                OnAnswer = b => a.SetResult(b ?? a.Cancel)
            }));
            MessagingCenter.Subscribe<Page, PromptArguments>(sSubscriber, Page.PromptSignalName, (page, a) =>
            {
                string text = a.InitialValue ?? "";
                Phone.Dialogs.Add(new Dialog
                {
                    Kind = "prompt",
                    Title = a.Title,
                    Message = a.Message,
                    Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
                    GetField = () => text,
                    SetField = t => text = t,
                    OnAnswer = b => a.SetResult(b != null && b == a.Accept ? text : null)
                });
            });
        }
    }
}

namespace Xamarin
{
    public static class FormsMaps
    {
        // The map renderer is registered with the others by Forms.Init; there is no key to check.
        public static void Init(Android.App.Activity activity, Bundle bundle)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Phone.Ui.IsCurrent;

        /// <summary>
        /// The theme is always Light here, unlike Forms on Android, which follows the device's
        /// dark-mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            Phone.Ui.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new PhoneTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        // Android's text sizes, in scaled pixels.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Medium: return 18;
                case NamedSize.Large: return 22;
                case NamedSize.Caption: return 12;
                case NamedSize.Body: return 16;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return new HttpClient().GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            // This always throws here, unlike Forms, which returns the application's isolated
            // storage, so any caller that needs that store fails.
            throw new NotSupportedException("No isolated storage on this phone");
        }

        public void OpenUriAction(Uri uri)
        {
            Phone.OpenedUris.Add(uri.ToString());
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Phone.Ui.StartTimer(interval, callback);
        }

        public void QuitApplication()
        {
            Phone.Activity?.Finish();
        }

        // Nothing is drawn, so every view measures as the same box.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(100, 40));
        }
    }

    class PhoneTicker : Ticker
    {
        Timer mTimer;

        protected override void EnableTimer()
        {
            mTimer = new Timer(_ => Phone.Ui.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            mTimer?.Dispose();
            mTimer = null;
        }
    }

    class PhoneInfo : DeviceInfo
    {
        /// <summary>
        /// The screen size is fixed here: 1080 x 2400 pixels at a scaling factor of 3 gives 360 x
        /// 800, unlike Forms, which reads the real display.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 2400);
        public override Size ScaledScreenSize => new Size(360, 800);
        public override double ScalingFactor => 3;
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        static ModalNavigation sNavigation;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            Phone.App = application;
            sNavigation = new ModalNavigation(application);
            application.NavigationProxy.Inner = sNavigation;
            Page old = null;
            application.PropertyChanging += (s, e) => old = e.PropertyName == nameof(Application.MainPage) ? application.MainPage : old;
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    sNavigation.SetMainPage(old);
            };
            Phone.Ui.Post(() =>
            {
                sNavigation.SetMainPage(null);
                application.SendStart();
            });
        }

        // The top page may take the back key; otherwise a modal page closes, or the activity ends.
        public override void OnBackPressed()
        {
            if (sNavigation == null || !sNavigation.SendBackButtonPressed())
                base.OnBackPressed();
        }
    }

    class ModalNavigation : INavigation
    {
        readonly Application mApplication;
        readonly List<Page> mModals = new List<Page>();

        public ModalNavigation(Application application)
        {
            mApplication = application;
        }

        public IReadOnlyList<Page> ModalStack => mModals.ToList();

        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        Page Top => mModals.Count > 0 ? mModals[mModals.Count - 1] : mApplication.MainPage;

        // A new main page replaces everything on screen.
        public void SetMainPage(Page old)
        {
            (mModals.Count > 0 ? mModals[mModals.Count - 1] : old)?.SendDisappearing();
            mModals.Clear();
            mApplication.MainPage?.SendAppearing();
        }

        public bool SendBackButtonPressed()
        {
            if (Top?.SendBackButtonPressed() == true)
                return true;
            if (mModals.Count == 0)
                return false;
            mApplication.NavigationProxy.PopModalAsync();
            return true;
        }

        public Task PushModalAsync(Page page)
        {
            return PushModalAsync(page, true);
        }

        public Task PushModalAsync(Page page, bool animated)
        {
            Top?.SendDisappearing();
            mModals.Add(page);
            page.SendAppearing();
            // The animated flag is ignored and the returned task is already complete, so the new
            // page is on the stack and has appeared before the caller resumes.
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            return PopModalAsync(true);
        }

        public Task<Page> PopModalAsync(bool animated)
        {
            if (mModals.Count == 0)
                throw new InvalidOperationException("No modal page is open to close");
            var page = mModals[mModals.Count - 1];
            page.SendDisappearing();
            mModals.RemoveAt(mModals.Count - 1);
            Top?.SendAppearing();
            return Task.FromResult(page);
        }

        // Pages open only as modals here; the app uses no other navigation.
        static InvalidOperationException NotModal()
        {
            return new InvalidOperationException("Only modal pages are kept on this phone");
        }

        public void InsertPageBefore(Page page, Page before) => throw NotModal();
        public Task<Page> PopAsync() => throw NotModal();
        public Task<Page> PopAsync(bool animated) => throw NotModal();
        public Task PopToRootAsync() => throw NotModal();
        public Task PopToRootAsync(bool animated) => throw NotModal();
        public Task PushAsync(Page page) => throw NotModal();
        public Task PushAsync(Page page, bool animated) => throw NotModal();
        public void RemovePage(Page page) => throw NotModal();
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    // Every element on the pages shown is on the platform (a page shows its alerts only then), and
    // each whose type has an exported renderer keeps one renderer.
    static class Renderers
    {
        public static void Sync()
        {
            var app = Phone.App;
            if (app == null)
                return;
            var live = new List<Element>();
            foreach (var page in new[] { app.MainPage }.Concat(app.NavigationProxy.ModalStack))
                if (page != null)
                    Collect(page, live);
            var liveSet = new HashSet<Element>(live);
            foreach (var gone in Phone.Renderers.Keys.Where(e => !liveSet.Contains(e)).ToList())
            {
                var renderer = Phone.Renderers[gone];
                Phone.Renderers.Remove(gone);
                (renderer as IDisposable)?.Dispose();
            }
            foreach (var element in live.OfType<VisualElement>())
            {
                element.IsPlatformEnabled = true;
                if (Phone.Renderers.ContainsKey(element))
                    continue;
                var type = Registrar.Registered.GetHandlerType(element.GetType());
                if (type == null || !typeof(IVisualElementRenderer).IsAssignableFrom(type))
                    continue;
                var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, Forms.Context);
                Phone.Renderers[element] = renderer;
                try
                {
                    renderer.SetElement(element);
                }
                catch (Exception e)
                {
                    Phone.Errors.Add(e);
                    Console.Error.WriteLine("app error: " + e);
                }
            }
        }

        static void Collect(Element element, List<Element> into)
        {
            into.Add(element);
            foreach (var child in element.LogicalChildren)
                Collect(child, into);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.ViewGroup, IVisualElementRenderer
        where TView : Xamarin.Forms.View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= ElementPropertyChanged;
            Element = (TView)element;
            if (Element != null)
                Element.PropertyChanged += ElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
        }

        void ElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnElementPropertyChanged(sender, e);
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.PropertyChanged -= ElementPropertyChanged;
            if (disposing)
                Control?.Dispose();
            base.Dispose(disposing);
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            // Only the native button is created; the element's text and other properties are never
            // copied to it or kept in step, unlike Forms' ButtonRenderer. EntryRenderer below does
            // the same for FormsEditText.
            if (e.NewElement != null && Control == null)
                SetNativeControl(new global::Android.Widget.Button(Context));
        }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
                SetNativeControl(new FormsEditText(Context));
        }
    }

    // Like Forms' own, the native list has a header row (for ListView.Header) above the items.
    public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.ListView>
    {
        public ListViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new global::Android.Widget.ListView(Context));
                Control.AddHeaderView(new global::Android.Views.View(Context));
            }
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color(Part(self.R), Part(self.G), Part(self.B), Part(self.A));
        }

        static int Part(double value)
        {
            return (int)(255 * Math.Max(0, value));
        }
    }

    public class FileImageSourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            string file = ((FileImageSource)imagesource).File;
            return File.Exists(file) ? Decode(await File.ReadAllBytesAsync(file, cancelationToken)) : null;
        }

        internal static Bitmap Decode(byte[] bytes)
        {
            return BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
        }
    }

    public class ImageLoaderSourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            using (var client = new HttpClient())
                return FileImageSourceHandler.Decode(await client.GetByteArrayAsync(((UriImageSource)imagesource).Uri, cancelationToken));
        }
    }

    public class StreamImagesourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            using (var stream = await ((StreamImageSource)imagesource).Stream(cancelationToken))
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                return FileImageSourceHandler.Decode(memory.ToArray());
            }
        }
    }
}
