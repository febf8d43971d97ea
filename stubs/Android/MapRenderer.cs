// Stand-in for Xamarin.Forms.Maps' Android renderer (Xamarin.Forms.Maps.Android.MapRenderer): it
// draws the map's pins as markers through the overridable CreateMarker, keeps each marker on its
// pin's position, label and address, follows pins added and removed, sets the map type, and moves
// the camera to each region the map asks for, and sets that as the map's visible region.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms.Maps.Android
{
    public class MapRenderer : ViewRenderer<Map, MapView>, IOnMapReadyCallback
    {
        readonly Dictionary<Pin, Marker> mMarkers = new Dictionary<Pin, Marker>();

        public MapRenderer(Context context) : base(context)
        {
        }

        protected GoogleMap NativeMap { get; private set; }

        protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                ((INotifyCollectionChanged)e.OldElement.Pins).CollectionChanged -= OnPinsChanged;
                e.OldElement.RegionAsked -= MoveToRegion;
                RemovePins(mMarkers.Keys.ToList());
            }
            if (e.NewElement != null)
            {
                if (Control == null)
                    SetNativeControl(new MapView(Context));
                ((INotifyCollectionChanged)e.NewElement.Pins).CollectionChanged += OnPinsChanged;
                e.NewElement.RegionAsked += MoveToRegion;
                AddPins(e.NewElement.Pins);
            }
        }

        void IOnMapReadyCallback.OnMapReady(GoogleMap googleMap)
        {
            OnMapReady(googleMap);
        }

        // Before any MoveToRegion the map shows the whole world around 0,0.
        protected virtual void OnMapReady(GoogleMap map)
        {
            // Unlike the Xamarin.Forms renderer, no marker or info-window click handlers are
            // hooked here, so tapping a marker raises no pin event. The map's zoom, gesture and
            // user-location settings are not applied to the native map either.
            NativeMap = map;
            map.MapType = NativeType(Element.MapType);
            AddPins(Element.Pins);
            MoveToRegion(Element.AskedRegion ?? new MapSpan(new Position(0, 0), 90, 180));
        }

        protected virtual MarkerOptions CreateMarker(Pin pin)
        {
            return new MarkerOptions()
                .SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude))
                .SetTitle(pin.Label)
                .SetSnippet(pin.Address);
        }

        protected Marker GetMarkerForPin(Pin pin)
        {
            return mMarkers.TryGetValue(pin, out var marker) ? marker : null;
        }

        void AddPins(IEnumerable pins)
        {
            if (NativeMap == null)
                return;
            foreach (Pin pin in pins)
            {
                if (mMarkers.ContainsKey(pin))
                    continue;
                mMarkers[pin] = NativeMap.AddMarker(CreateMarker(pin));
                pin.PropertyChanged += OnPinPropertyChanged;
            }
        }

        void RemovePins(IList pins)
        {
            foreach (Pin pin in pins)
            {
                if (!mMarkers.TryGetValue(pin, out var marker))
                    continue;
                marker.Remove();
                mMarkers.Remove(pin);
                pin.PropertyChanged -= OnPinPropertyChanged;
            }
        }

        void OnPinsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                RemovePins(e.OldItems);
            if (e.Action == NotifyCollectionChangedAction.Reset)
                RemovePins(mMarkers.Keys.Where(p => !Element.Pins.Contains(p)).ToList());
            AddPins((IEnumerable)e.NewItems ?? Element.Pins);
        }

        void OnPinPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var pin = (Pin)sender;
            var marker = GetMarkerForPin(pin);
            if (marker == null)
                return;
            if (e.PropertyName == Pin.PositionProperty.PropertyName)
                marker.Position = new LatLng(pin.Position.Latitude, pin.Position.Longitude);
            else if (e.PropertyName == Pin.LabelProperty.PropertyName)
                marker.Title = pin.Label;
            else if (e.PropertyName == Pin.AddressProperty.PropertyName)
                marker.Snippet = pin.Address;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (NativeMap == null)
                return;
            if (e.PropertyName == Map.MapTypeProperty.PropertyName)
                NativeMap.MapType = NativeType(Element.MapType);
        }

        void MoveToRegion(MapSpan span)
        {
            if (NativeMap == null)
                return;
            var c = span.Center;
            // The camera jumps straight to these bounds with no animation, and the asked span
            // itself becomes VisibleRegion. The Xamarin.Forms renderer reads VisibleRegion back
            // from the camera once it has moved, so the region it reports can differ from the one
            // asked for.
            NativeMap.Camera = new LatLngBounds(new LatLng(c.Latitude - span.LatitudeDegrees / 2, c.Longitude - span.LongitudeDegrees / 2),
                new LatLng(c.Latitude + span.LatitudeDegrees / 2, c.Longitude + span.LongitudeDegrees / 2));
            Element.VisibleRegion = span;
        }

        static int NativeType(MapType type)
        {
            switch (type)
            {
                case MapType.Satellite: return GoogleMap.MapTypeSatellite;
                case MapType.Hybrid: return GoogleMap.MapTypeHybrid;
                default: return GoogleMap.MapTypeNormal;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                ((INotifyCollectionChanged)Element.Pins).CollectionChanged -= OnPinsChanged;
                Element.RegionAsked -= MoveToRegion;
                foreach (var pin in mMarkers.Keys)
                    pin.PropertyChanged -= OnPinPropertyChanged;
            }
            base.Dispose(disposing);
        }
    }
}
