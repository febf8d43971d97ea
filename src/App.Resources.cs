/*
 * Holds App-wide helpers and resources: a flag-to-image-string picker, spherical-Earth geometry
 * for moving a point and measuring distance, a linear midpoint, a fixed list of timeout choices,
 * and the colour, style and data-template resources that InitializeComponent registers.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace GPSTracking
{
	public partial class App : Application
	{
		public static string EnabledBase64(bool IsEnabled)
		{
			// Returns one of two fixed Base64 strings chosen only by the flag; nothing else
			// affects the result.
			if (IsEnabled == true)
			{
				return "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAABmJLR0QA/wD/AP+gvaeTAAAACXBIWXMAAAsTAAALEwEAmpwYAAAAB3RJTUUH4QMCEgAqOHxuFAAAAopJREFUWMPtlk9Ik2Ecxz9P+oa1dFub0xSZVqBDWCsIAi+tUxHRIYSOSjgToUNQt0ADJRKbhv0RhKBDBytMo4sRJUULLCaWWR0aoaaUy79vJQt+HfYeLOZ01qzDvseX530+3+f3fvk+L6SUUkr/WCppO+dhoQw/GoVE6OMmdWt3rHwsnCBIK8J1hBak6lzV4VhL05Ni4AB+SvHgAtYBGWD/bi8VkYdKqdnknr6Sa1xE6EUIINxFnJecARE5JCK235ev++vwnVRQApiBabCOWUM9+3pagQmlVDh5BhbDNwOzoI1pel12XYu7xD0ODCS24RYseKlgB56Exh5EeIRwG/F1+BpEZL+IZCUG34WHGkKcQTiNOI46alYEH0B4gtCNlLWV3TC+e248VFrMp8cJ4KaQ3YAV9Az9oGura27yxWRgybE7gG/AF3COOJ8N1g5eAd4ppT7EMxA7A7lYyAc2AE5gGwxvH252VbtOLglfiBm6t8sNO3YPvKSeXPxoQKZhAhhWw81FlUVZoUjI+Qv8x+pDt2QV287bboWLw0dwABsNyCgQBjQgx4ADzACT4JvyNbYfa38MPF1p4cS9C0yXTW/0Ar2YbMAERAwjaYtmNx+Fe0Y8PcHaYAfQr5SaWGne4/aA3qTvSZ9In2cK+AqsBzI12GSOvmmELudjzisD/j4R+PJFFGLafM/s1UY1nXkjaBKByEzU0BSYxk2fevf2NgBhpdRQov21bBOG74SfW19bTzELzBkmFqKj18Y0vdHW2OAucX8G+pN6x+SdzbtAt1E0fQhdSPnV8pbVNd0qZfFb7tMVhXvaPN1G0xWs6R+Rt8lbb8+0mzurOx8YoRtirSUiBX968pRS+m/0EwHGBiCWvDOZAAAAAElFTkSuQmCC";
			}
			else
			{
				return "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAZdEVYdFNvZnR3YXJlAEFkb2JlIEltYWdlUmVhZHlxyWU8AAABVklEQVQ4T2NgoBb49u2bAhA3AHEBEAtgMxckDsTzgXg/FCeA1QE5Dh9fPv9/cfYEMAby76MbAuQHfHjx7P2Zvqb/Dw/tAak5D1cDMhWkcaEaLxgfaywGKVgPNRxka/+z86f+r3HQ+r/R1/I/yCCgmAHclegGgAyB2gLy0v1rK+b/X2YsA8Ygg0CuQfEizAsg02GuACkGeQvkGpgY1NACrOEONCQBpAHdEJhmkCtALsUbadgMARlwsCQFNdBwmULAgP2EbO9/fecmIS/g9P98UOiCAg7mZ1BYgMIEFO8gMaQYQEQfNJ6xaobGdQAowYACEGQIKB18eP4UNZGBogZmK8wmkM2gqEVKSPNB6kCu2BblDk9k4DCBORHNmZA0jgRAeQSWGkF6QAEOloaZjORHDM0wc0CuAnkNFD63Nq6AJGeQSUAM4oBwA96oAkoC1YByLSgjgdMGAMawzuFtEcQtAAAAAElFTkSuQmCC";
			}
		}

		/// <summary>
		/// Static, so one value is shared by the whole app; it stays null until something assigns
		/// it.
		/// </summary>
		public static string OneSignalAppID { get; set; }

		/// <summary>
		/// Translates a location based on heading and distance.
		/// </summary>
		/// <returns>Resulting Location.</returns>
		/// <param name="Start">Starting Location.</param>
		/// <param name="Heading">Heading in Degrees.</param>
		/// <param name="Metres">Distance in Metres.</param>
		public static Location TranslateLocation(Location Start, double Heading, double Metres)
		{
			double R = 6378100; //Earth’s radius in metres
			double RadianConstant = 0.017453292519943295; //Constant to get from degrees to radians.
			// A heading of 0 is north and 90 is east, because the cosine of the bearing drives the
			// latitude change and its sine drives the longitude change.
			double Bearing = Heading * RadianConstant;
			Location Result = new Location();
			double OriginalLat = Start.Latitude * RadianConstant;
			double OriginalLong = Start.Longitude * RadianConstant;
			// Metres / R is the angular distance in radians. With Metres = 0, Lat2 is the start
			// latitude and the Atan2 term is 0, so the start point comes back unchanged.
			double Lat2 = Math.Asin(Math.Sin(OriginalLat) * Math.Cos(Metres / R) + Math.Cos(OriginalLat) * Math.Sin(Metres / R) * Math.Cos(Bearing));
			double Lon2 = OriginalLong + Math.Atan2(Math.Sin(Bearing) * Math.Sin(Metres / R) * Math.Cos(OriginalLat), Math.Cos(Metres / R) - Math.Sin(OriginalLat) * Math.Sin(Lat2));
			// 57.29577951308232 is the number of degrees per radian, which turns the result back
			// into degrees.
			Result.Latitude = Lat2 * 57.29577951308232;
			Result.Longitude = Lon2 * 57.29577951308232;
			return Result;
		}

		/// <summary>
		/// Returns the distance between two locations.
		/// </summary>
		/// <returns>Distance in Metres.</returns>
		/// <param name="Start">Start.</param>
		/// <param name="End">End.</param>
		public static double DistanceFromLocation(Location Start, Location End)
		{
			double R = 6378100; //Earth’s radius in metres
			double RadianConstant = 0.017453292519943295; //Constant to get from degrees to radians.
			double Distance = 0;
			double Lat1 = Start.Latitude * RadianConstant;
			double Long1 = Start.Longitude * RadianConstant;
			double Lat2 = End.Latitude * RadianConstant;
			double Long2 = End.Longitude * RadianConstant;
			double deltaLat = Lat2 - Lat1;
			double deltaLong = Long2 - Long1;

			// Haversine term on the same sphere as TranslateLocation. For points one degree of
			// latitude apart on the equator, the result is R × π/180, about 111,319 m.
			Distance = Math.Pow(Math.Sin(deltaLat / 2), 2) + Math.Cos(Lat1) * Math.Cos(Lat2) * Math.Pow(Math.Sin(deltaLong / 2), 2);
			// Atan2 keeps the central angle accurate both when the points are very close and when
			// they are nearly opposite.
			Distance = R * 2 * Math.Atan2(Math.Sqrt(Distance), Math.Sqrt(1 - Distance));
			return Distance;
		}

		/// <summary>
		/// Returns the midpoint of two locations.
		/// </summary>
		/// <returns>Midpoint Location.</returns>
		/// <param name="Start">Start.</param>
		/// <param name="End">End.</param>
		public static Location Parametric(Location Start, Location End)
		{
			Location NewPoint = new Location();
			// Averages latitude and longitude directly in degrees rather than along a great
			// circle. For example, (10, 20) and (20, 40) give (15, 30).
			NewPoint.Latitude = Start.Latitude + 0.5 * (End.Latitude - Start.Latitude);
			NewPoint.Longitude = Start.Longitude + 0.5 * (End.Longitude - Start.Longitude);
			return NewPoint;
		}

		public static List<FloatModel> AvailableTimeouts
		{
			get
			{
				// Builds a new list on every get, so callers may change it without affecting later
				// reads. ID is the timeout in seconds.
				List<FloatModel> Result = new List<FloatModel>();
				Result.Add(new FloatModel { ID = 1, Name = "1 second" });
				Result.Add(new FloatModel { ID = 2, Name = "2 seconds" });
				Result.Add(new FloatModel { ID = 5, Name = "5 seconds" });
				Result.Add(new FloatModel { ID = 7.5, Name = "7.5 seconds" });
				Result.Add(new FloatModel { ID = 10, Name = "10 seconds" });
				Result.Add(new FloatModel { ID = 15, Name = "15 seconds" });
				Result.Add(new FloatModel { ID = 20, Name = "20 seconds" });
				Result.Add(new FloatModel { ID = 25, Name = "25 seconds" });
				return Result;
			}
		}

		/// <summary>
		/// Colours are added before the styles that read them via Resources[...], so this order
		/// must be kept.
		/// </summary>
		private void InitializeComponent()
		{
			Resources.Add("SystemColorControlAccentBrush", Color.FromRgb(43, 62, 79));
			Resources.Add("AccentColour", Color.FromRgb(43, 62, 79));
			Resources.Add("WhiteTextColour", Color.White);
			Resources.Add("DarkTextColour", Color.FromRgb(4, 6, 8));
			Resources.Add("LowBatteryColour", Color.FromRgb(208, 34, 59));
			Resources.Add("WhiteBackgroundColour", Color.White);
			Resources.Add("BlackBackgroundColour", Color.FromRgb(4, 6, 8));
			Resources.Add("LightBorderColour", Color.FromRgb(221, 221, 221));
			Resources.Add("PlaceholderColour", Color.FromRgb(150, 150, 150));
			Resources.Add("PlaceholderColour2", Color.FromRgb(150, 150, 150));
			Resources.Add("NormalFontSize", 15.0);
			Resources.Add("ButtonFontSize", 15.0);

			Style navigationPageStyle = new Style(typeof(NavigationPage));
			navigationPageStyle.Setters.Add(new Setter { Property = NavigationPage.BarBackgroundColorProperty, Value = Resources["AccentColour"] });
			navigationPageStyle.Setters.Add(new Setter { Property = NavigationPage.BarTextColorProperty, Value = Resources["WhiteTextColour"] });
			Resources.Add(navigationPageStyle);

			Style logoImageStyle = new Style(typeof(Image));
			logoImageStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
			logoImageStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Start });
			logoImageStyle.Setters.Add(new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("logo.png") });
			logoImageStyle.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.7 });
			Resources.Add("logoImage", logoImageStyle);

			Style entryStyle = new Style(typeof(Entry));
			entryStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Resources["WhiteBackgroundColour"] });
			Resources.Add("MyEntryWhiteBackgroundStyle2", entryStyle);

			ChoiceLoader choiceLoader = new ChoiceLoader { root = this };
			DataTemplate choiceTemplate = new DataTemplate(choiceLoader.LoadDataTemplate);
			choiceLoader.parentValues = new object[] { choiceTemplate, this };
			Resources.Add("choiceTemplate", choiceTemplate);

			TextLoader textLoader = new TextLoader { root = this };
			DataTemplate textTemplate = new DataTemplate(textLoader.LoadDataTemplate);
			textLoader.parentValues = new object[] { textTemplate, this };
			Resources.Add("textTemplate", textTemplate);

			SwitchLoader switchLoader = new SwitchLoader { root = this };
			DataTemplate switchTemplate = new DataTemplate(switchLoader.LoadDataTemplate);
			switchLoader.parentValues = new object[] { switchTemplate, this };
			Resources.Add("switchTemplate", switchTemplate);

			HeadingLoader headingLoader = new HeadingLoader { root = this };
			DataTemplate headingTemplate = new DataTemplate(headingLoader.LoadDataTemplate);
			headingLoader.parentValues = new object[] { headingTemplate, this };
			Resources.Add("headingTemplate", headingTemplate);
		}

		private sealed partial class ChoiceLoader
		{
			/// <summary>
			/// Holds the DataTemplate built from this loader and the App. It is filled only after
			/// the template exists, because the template needs the loader's method first.
			/// </summary>
			internal object[] parentValues;
			internal App root;
		}
	}
}
