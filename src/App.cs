/*
 * Application root that holds process-wide state reached through the static Instance: the current
 * location, the map icon zoom, feature flags unpacked from an integer bitmask, and the location
 * provider. Setting CurrentLocation, or changing MapIconZoom, raises an event for subscribers.
 * Sleep and resume stop and restart location updates and toggle the user marker when a MapPage is
 * showing. The static Load and Save methods keep named text files in a local "Settings" folder,
 * and Load blocks on the async read.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using PCLStorage;

using GalaSoft.MvvmLight;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GPSTracking
{
	public partial class App : Application
	{

		Coordinates mLocation;
        int mAppSettings;

		public event CurrentLocationChangedHandler CurrentLocationChanged;

		public event EventHandler ZoomUpdated;

		double mZoom = 1.00;

		public App ()
		{
			InitializeComponent();

		    Api = new ApiAccess();

			App.Instance = this;

			MainPage = new AltLoginPage();
		}

		public App(int Settings, int IconZoom)
		{
			InitializeComponent();
			Api = new ApiAccess();
            App.Instance = this;

			mAppSettings = Settings;
			// IconZoom is a percentage, so 150 becomes a scale of 1.5.
			mZoom = IconZoom * 0.01;

			if(AltLoginEnabled)
			{
                MainPage = new AltLoginPage();
            }
            else
            {
                MainPage = new AltLoginPage();
            }
        }

		protected override void OnStart ()
		{
		}

		protected override void OnSleep ()
		{
			// Any exception from the provider or the page cast is caught and discarded.
			try
			{
				IsPaused = true;

				if(LocationProvider != null)
				{
					LocationProvider.StopMyLocation();
				}

				// The type check guards the cast, and other page types are left untouched.
				if(Xamarin.Forms.Application.Current.MainPage is MapPage)
				{
					((MapPage)Xamarin.Forms.Application.Current.MainPage).ShowUser = false;
				}
			}
			catch(Exception ex)
			{

			}
		}

		protected override void OnResume ()
		{
			try
			{
				IsPaused = false;

				if(LocationProvider != null)
				{
					LocationProvider.MyLocation();
				}

				if(Xamarin.Forms.Application.Current.MainPage is MapPage)
				{
					((MapPage)Xamarin.Forms.Application.Current.MainPage).ShowUser = true;
				}
			}
			catch(Exception ex)
			{

			}
		}

		public ILocation LocationProvider
		{
			set;
			get;
		}

		public bool IsPaused
		{
			set;
			get;
		}

		public static App Instance
		{
			get;
			set;
		}

		public Coordinates CurrentLocation
		{
			get { return mLocation; }
			set
			{
				// The value is stored even with no subscribers, and the null check avoids invoking
				// a null delegate.
				mLocation = value;

				if(CurrentLocationChanged != null)
				{
					CurrentLocationChanged(mLocation);
				}
			}
		}

		public bool HideDeviceInfo
		{
			get;
			set;
		}

		public bool AltLoginEnabled
		{
			get
			{
				// Bit 0 of the settings mask. For example, Settings 5 (binary 101) enables alt
				// login and fences but not user messages.
				return ((mAppSettings & 0x01) == 0x01);
			}
		}

		public bool UserMessagesEnabled
		{
			get
			{
				return ((mAppSettings & 0x02) == 0x02);
			}
		}

		public bool FencesEnabled
		{
			get
			{
				return ((mAppSettings & 0x04) == 0x04);
			}
		}

		void IdsAvailable(string userID, string pushToken)
		{
			User.Instance.PlayerUserID = userID;
			User.Instance.PlayerToken = pushToken;
		}

		public double MapIconZoom
		{
			get { return mZoom; }

			set
			{
				// The event fires only on a real change, with null event args. Assigning the same
				// value does nothing.
				if(mZoom != value)
				{
					mZoom = value;

					if(ZoomUpdated != null)
					{
						ZoomUpdated(this, null);
					}
				}
			}
		}

        public static string Load(string name)
        {
            try
            {
                // Task.Run runs the async read on the thread pool, and .Result blocks the caller
                // until it finishes. Any failure, including a missing file, yields null.
                return Task.Run<string>(() =>
                {
                    return LoadInternal(name);
                }).Result;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Callers cannot await completion of this async void method, so a Load issued right after
        /// a Save may run before the write finishes.
        /// </summary>
        public static async void Save(string name, string value)
		{
            try
            {
                IFolder rootFolder = FileSystem.Current.LocalStorage;
                IFolder folder = await rootFolder.CreateFolderAsync("Settings", CreationCollisionOption.OpenIfExists);
                IFile file = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
                await file.WriteAllTextAsync(value);
            }
            catch (Exception ex)
            {
                int n = 0;
                ++n;
            }
        }

        static async Task<string> LoadInternal(string name)
        {
            IFolder rootFolder = FileSystem.Current.LocalStorage;
            // OpenIfExists creates the folder on first use, so only a missing file can fail here.
            IFolder folder = await rootFolder.CreateFolderAsync("Settings", CreationCollisionOption.OpenIfExists);
            IFile file = await folder.GetFileAsync(name);

            if (file == null)
                return null;

            return await file.ReadAllTextAsync();
        }

        public static ApiAccess Api
        {
            set;
            get;
        }

		public static string On
		{
			set;
			get;
		}

		public static string Off
		{
			set;
			get;
		}
	}
}
