// Stand-in for the Xamarin.Forms.Maps package, which the package registry does not serve.
// Only the members the app calls: the map element with its pins, type and region, and the
// position / distance / span maths. The platform renderer (stubs/Android) listens for the regions
// the app asks for and sets the region it then shows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

[assembly: InternalsVisibleTo("Mono.Android")]

namespace Xamarin.Forms.Maps
{
    /// <summary>
    /// MoveToRegion records the span as AskedRegion and raises RegionAsked. VisibleRegion stays
    /// null until code granted access by InternalsVisibleTo sets it. MapSpan turns degrees into a
    /// radius with a fixed kilometres-per-degree figure, scaling longitude by the cosine of the
    /// centre latitude.
    /// </summary>
    public enum MapType { Street, Satellite, Hybrid }

    public enum PinType { Generic, Place }

    public struct Position
    {
        /// <summary>
        /// Both values are stored as given, unlike Xamarin.Forms.Maps, which clamps latitude to
        /// -90..90 and longitude to -180..180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override string ToString() => $"{Latitude:0.######},{Longitude:0.######}";
    }

    public struct Distance
    {
        const double MetersPerMile = 1609.344;
        const double MetersPerKilometer = 1000.0;

        public Distance(double meters) { Meters = meters; }

        public double Meters { get; }
        public double Kilometers => Meters / MetersPerKilometer;
        public double Miles => Meters / MetersPerMile;

        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * MetersPerKilometer);
        public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
    }

    public sealed class MapSpan
    {
        // Mean length of one degree of latitude on the earth's surface.
        const double EarthCircumferenceKm = 40075.016686;
        const double KmPerDegree = EarthCircumferenceKm / 360.0;

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        /// <summary>Half the smaller side of the span.</summary>
        public Distance Radius
        {
            get
            {
                double latKm = LatitudeDegrees * KmPerDegree;
                double lonKm = LongitudeDegrees * KmPerDegree * Math.Cos(Center.Latitude * Math.PI / 180.0);
                return new Distance(1000.0 * Math.Min(latKm, lonKm) / 2.0);
            }
        }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double latDegrees = 2 * radius.Kilometers / KmPerDegree;
            double lonDegrees = 2 * radius.Kilometers / (KmPerDegree * Math.Cos(center.Latitude * Math.PI / 180.0));
            return new MapSpan(center, latDegrees, lonDegrees);
        }
    }

    public class Pin : Element
    {
        public static readonly BindableProperty TypeProperty = BindableProperty.Create(nameof(Type), typeof(PinType), typeof(Pin), PinType.Generic);
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(Position), typeof(Pin), default(Position));
        public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin), default(string));
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin), default(string));

        public PinType Type { get => (PinType)GetValue(TypeProperty); set => SetValue(TypeProperty, value); }
        public Position Position { get => (Position)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public string Address { get => (string)GetValue(AddressProperty); set => SetValue(AddressProperty, value); }
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

        // The app's own key for the pin.
        public new object Id { get; set; }
    }

    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), default(MapType));
        public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), default(bool));
        public static readonly BindableProperty HasZoomEnabledProperty = BindableProperty.Create(nameof(HasZoomEnabled), typeof(bool), typeof(Map), true);

        public Map()
        {
            Pins = new ObservableCollection<Pin>();
        }

        public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }
        public bool IsShowingUser { get => (bool)GetValue(IsShowingUserProperty); set => SetValue(IsShowingUserProperty, value); }
        public bool HasZoomEnabled { get => (bool)GetValue(HasZoomEnabledProperty); set => SetValue(HasZoomEnabledProperty, value); }

        public IList<Pin> Pins { get; }

        /// <summary>Null until the platform map shows a region.</summary>
        public MapSpan VisibleRegion { get; internal set; }

        /// <summary>The region last asked for, where a map that opens later starts.</summary>
        internal MapSpan AskedRegion { get; private set; }

        internal event Action<MapSpan> RegionAsked;

        /// <summary>
        /// A null span is stored and passed on here, where Xamarin.Forms.Maps throws
        /// ArgumentNullException.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan)
        {
            AskedRegion = mapSpan;
            RegionAsked?.Invoke(mapSpan);
        }
    }
}
