// Stand-in for Google Maps for Android (Android.Gms.Maps and .Model): a map that records the
// markers, circles, polygons and polylines drawn on it, its type, traffic and camera, and raises
// the events a person's taps and drags raise.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using AndroidStandIn;

namespace Android.Gms.Maps
{
    using Android.Gms.Maps.Model;

    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class MapView : Views.View
    {
        GoogleMap mMap;

        public MapView(Context context) : base(context)
        {
        }

        // The map once it is ready (for the device's screen).
        public GoogleMap Map => mMap;

        // The map is ready after the caller returns, on the UI thread.
        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            Phone.Ui.Post(() =>
            {
                if (mMap == null)
                {
                    mMap = new GoogleMap();
                    Phone.Maps.Add(mMap);
                }
                callback.OnMapReady(mMap);
            });
        }
    }

    public class GoogleMap : Java.Lang.Object
    {
        public const int MapTypeNormal = 1;
        public const int MapTypeSatellite = 2;
        public const int MapTypeHybrid = 4;

        public interface IInfoWindowAdapter
        {
            Views.View GetInfoContents(Marker marker);
            Views.View GetInfoWindow(Marker marker);
        }

        public class MarkerClickEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
            public bool Handled { get; set; }
        }

        public class InfoWindowClickEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }

        public class MarkerDragStartEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }

        public class MarkerDragEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }

        public class MarkerDragEndEventArgs : EventArgs
        {
            public Marker Marker { get; set; }
        }

        public class CircleClickEventArgs : EventArgs
        {
            public Circle Circle { get; set; }
        }

        public class PolygonClickEventArgs : EventArgs
        {
            public Polygon Polygon { get; set; }
        }

        public event EventHandler<MarkerClickEventArgs> MarkerClick;
        public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
        public event EventHandler<MarkerDragStartEventArgs> MarkerDragStart;
        public event EventHandler<MarkerDragEventArgs> MarkerDrag;
        public event EventHandler<MarkerDragEndEventArgs> MarkerDragEnd;
        public event EventHandler<CircleClickEventArgs> CircleClick;
        public event EventHandler<PolygonClickEventArgs> PolygonClick;

        // Everything drawn, in drawing order.
        public List<object> Overlays { get; } = new List<object>();
        public IEnumerable<Marker> Markers => Overlays.OfType<Marker>();
        public IEnumerable<Circle> Circles => Overlays.OfType<Circle>();
        public IEnumerable<Polygon> Polygons => Overlays.OfType<Polygon>();
        public IEnumerable<Polyline> Polylines => Overlays.OfType<Polyline>();

        public int MapType { get; set; } = MapTypeNormal;
        public bool TrafficEnabled { get; set; }
        public LatLngBounds Camera { get; set; }
        public Marker InfoWindowMarker { get; internal set; }

        // The app's adapter keeps the default window, the title and snippet the screen prints.
        public void SetInfoWindowAdapter(IInfoWindowAdapter adapter)
        {
        }

        public Marker AddMarker(MarkerOptions options)
        {
            return Add(new Marker(this, options));
        }

        public Circle AddCircle(CircleOptions options)
        {
            return Add(new Circle(this, options));
        }

        public Polygon AddPolygon(PolygonOptions options)
        {
            return Add(new Polygon(this, options));
        }

        public Polyline AddPolyline(PolylineOptions options)
        {
            return Add(new Polyline(this, options));
        }

        public void Clear()
        {
            Overlays.Clear();
            InfoWindowMarker = null;
        }

        T Add<T>(T overlay)
        {
            Overlays.Add(overlay);
            return overlay;
        }

        // A tap on a marker: unless a handler takes it, the map opens its info window.
        public void ClickMarker(Marker marker)
        {
            var args = new MarkerClickEventArgs { Marker = marker };
            MarkerClick?.Invoke(this, args);
            // Unlike Google Maps, the default here only opens the info window: the camera is not
            // moved to the marker, and a marker without a title still gets a window.
            if (!args.Handled && Overlays.Contains(marker))
                marker.ShowInfoWindow();
        }

        public void ClickInfoWindow(Marker marker)
        {
            InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs { Marker = marker });
        }

        public void DragMarker(Marker marker, LatLng to)
        {
            // Draggable is not checked, so any marker can be moved. MarkerDrag fires once for the
            // whole move, where Google Maps raises it repeatedly while the finger moves.
            MarkerDragStart?.Invoke(this, new MarkerDragStartEventArgs { Marker = marker });
            marker.Position = to;
            MarkerDrag?.Invoke(this, new MarkerDragEventArgs { Marker = marker });
            MarkerDragEnd?.Invoke(this, new MarkerDragEndEventArgs { Marker = marker });
        }

        // Only clickable shapes report a tap.
        public void ClickShape(object shape)
        {
            if (shape is Circle circle && circle.Clickable)
                CircleClick?.Invoke(this, new CircleClickEventArgs { Circle = circle });
            else if (shape is Polygon polygon && polygon.Clickable)
                PolygonClick?.Invoke(this, new PolygonClickEventArgs { Polygon = polygon });
        }
    }
}

namespace Android.Gms.Maps.Model
{
    public class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            // No range is enforced here, and both values can be changed later. Google Maps' LatLng
            // cannot be changed after construction; it clamps latitude to -90..90 and wraps
            // longitude into -180..180.
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public override string ToString()
        {
            return $"{Latitude:0.000000},{Longitude:0.000000}";
        }
    }

    public class LatLngBounds : Java.Lang.Object
    {
        public LatLngBounds(LatLng southwest, LatLng northeast)
        {
            // No check is made that southwest lies south of northeast, where Google Maps throws.
            // Center takes plain averages, so bounds that cross the 180th meridian get a centre on
            // the far side of the globe.
            Southwest = southwest;
            Northeast = northeast;
        }

        public LatLng Southwest { get; }
        public LatLng Northeast { get; }
        public LatLng Center => new LatLng((Southwest.Latitude + Northeast.Latitude) / 2, (Southwest.Longitude + Northeast.Longitude) / 2);

        public class Builder
        {
            readonly List<LatLng> mPoints = new List<LatLng>();

            public Builder Include(LatLng point)
            {
                mPoints.Add(point);
                return this;
            }

            public LatLngBounds Build()
            {
                if (mPoints.Count == 0)
                    throw new InvalidOperationException("no included points");
                // Plain minimum and maximum longitudes are used, so points on either side of the
                // 180th meridian give bounds spanning most of the world. Google Maps instead picks
                // the narrower span across the meridian.
                return new LatLngBounds(new LatLng(mPoints.Min(p => p.Latitude), mPoints.Min(p => p.Longitude)),
                    new LatLng(mPoints.Max(p => p.Latitude), mPoints.Max(p => p.Longitude)));
            }
        }
    }

    public class BitmapDescriptor : Java.Lang.Object
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public string Title { get; internal set; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBitmap(Graphics.Bitmap image)
        {
            return new BitmapDescriptor { Width = image.Width, Height = image.Height, Title = image.Title };
        }
    }

    public class MarkerOptions : Java.Lang.Object
    {
        public LatLng Position { get; private set; }
        public string Title { get; private set; }
        public string Snippet { get; private set; }
        public BitmapDescriptor Icon { get; private set; }
        public bool IsDraggable { get; private set; }

        public MarkerOptions SetPosition(LatLng position)
        {
            Position = position;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public MarkerOptions SetSnippet(string snippet)
        {
            Snippet = snippet;
            return this;
        }

        public MarkerOptions SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
            return this;
        }

        // Where the icon sits on its point does not change what the screen prints.
        public MarkerOptions Anchor(float u, float v)
        {
            return this;
        }

        public MarkerOptions Draggable(bool draggable)
        {
            IsDraggable = draggable;
            return this;
        }
    }

    public class Marker : Java.Lang.Object
    {
        readonly GoogleMap mMap;

        internal Marker(GoogleMap map, MarkerOptions options)
        {
            mMap = map;
            Position = options.Position ?? throw new ArgumentException("no position");
            Title = options.Title;
            Snippet = options.Snippet;
            Icon = options.Icon;
            Draggable = options.IsDraggable;
        }

        public LatLng Position { get; set; }
        public string Title { get; set; }
        public string Snippet { get; set; }
        public BitmapDescriptor Icon { get; private set; }
        public bool Draggable { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsInfoWindowShown => mMap.InfoWindowMarker == this;

        public void SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
        }

        public void ShowInfoWindow()
        {
            mMap.InfoWindowMarker = this;
        }

        public void Remove()
        {
            mMap.Overlays.Remove(this);
            if (IsInfoWindowShown)
                mMap.InfoWindowMarker = null;
        }
    }

    public class CircleOptions : Java.Lang.Object
    {
        public LatLng Center { get; private set; }
        public double Radius { get; private set; }
        public int FillColor { get; private set; }
        public bool IsClickable { get; private set; }

        public CircleOptions InvokeCenter(LatLng center)
        {
            Center = center;
            return this;
        }

        public CircleOptions InvokeRadius(double radius)
        {
            Radius = radius;
            return this;
        }

        public CircleOptions InvokeFillColor(int color)
        {
            FillColor = color;
            return this;
        }

        // Outlines are not printed, so their colour and width are not kept.
        public CircleOptions InvokeStrokeColor(int color)
        {
            return this;
        }

        public CircleOptions InvokeStrokeWidth(float width)
        {
            return this;
        }

        public CircleOptions Clickable(bool clickable)
        {
            IsClickable = clickable;
            return this;
        }
    }

    public class Circle : Java.Lang.Object
    {
        readonly GoogleMap mMap;

        internal Circle(GoogleMap map, CircleOptions options)
        {
            mMap = map;
            Center = options.Center ?? throw new ArgumentException("no center");
            Radius = options.Radius;
            FillColor = options.FillColor;
            Clickable = options.IsClickable;
        }

        public LatLng Center { get; set; }
        public double Radius { get; set; }
        public int FillColor { get; set; }
        public bool Clickable { get; set; }

        public void Remove()
        {
            mMap.Overlays.Remove(this);
        }
    }

    public class PolygonOptions : Java.Lang.Object
    {
        public List<LatLng> Points { get; } = new List<LatLng>();
        public int FillColor { get; private set; }
        public bool IsClickable { get; private set; }

        public PolygonOptions Add(LatLng point)
        {
            Points.Add(point);
            return this;
        }

        public PolygonOptions InvokeFillColor(int color)
        {
            FillColor = color;
            return this;
        }

        // Outlines are not printed, so their colour and width are not kept.
        public PolygonOptions InvokeStrokeColor(int color)
        {
            return this;
        }

        public PolygonOptions InvokeStrokeWidth(float width)
        {
            return this;
        }

        public PolygonOptions InvokeStrokeJointType(int type)
        {
            return this;
        }

        public PolygonOptions Clickable(bool clickable)
        {
            IsClickable = clickable;
            return this;
        }
    }

    public class Polygon : Java.Lang.Object
    {
        readonly GoogleMap mMap;
        List<LatLng> mPoints;

        internal Polygon(GoogleMap map, PolygonOptions options)
        {
            mMap = map;
            Points = options.Points;
            FillColor = options.FillColor;
            Clickable = options.IsClickable;
        }

        // Like the Java binding, reading gives copies; assigning a list redraws the shape.
        public IList<LatLng> Points
        {
            get
            {
                return mPoints.Select(p => new LatLng(p.Latitude, p.Longitude)).ToList();
            }
            set
            {
                mPoints = value.Select(p => new LatLng(p.Latitude, p.Longitude)).ToList();
            }
        }

        public int FillColor { get; set; }
        public bool Clickable { get; set; }

        public void Remove()
        {
            mMap.Overlays.Remove(this);
        }
    }

    public class PolylineOptions : Java.Lang.Object
    {
        public List<LatLng> Points { get; } = new List<LatLng>();
        public int Color { get; private set; } = unchecked((int)0xFF000000);
        public float Width { get; private set; } = 10;

        public PolylineOptions Add(LatLng point)
        {
            Points.Add(point);
            return this;
        }

        public PolylineOptions InvokeColor(int color)
        {
            Color = color;
            return this;
        }

        public PolylineOptions InvokeWidth(float width)
        {
            Width = width;
            return this;
        }
    }

    public class Polyline : Java.Lang.Object
    {
        readonly GoogleMap mMap;

        internal Polyline(GoogleMap map, PolylineOptions options)
        {
            mMap = map;
            Points = options.Points.ToList();
            Color = options.Color;
            Width = options.Width;
        }

        /// <summary>
        /// These have no setters here, unlike Google Maps' Polyline, whose points, colour and width
        /// can be changed after it is drawn.
        /// </summary>
        public IList<LatLng> Points { get; }
        public int Color { get; }
        public float Width { get; }

        public void Remove()
        {
            mMap.Overlays.Remove(this);
        }
    }
}
