/*
 * Extends the Forms map with state the platform renderer draws: fences, history waypoints, a
 * route, traffic and a start/stop-only mode. Each settable property stores its value and raises a
 * matching event. The renderer is therefore told about a new assignment, not about changes made
 * inside an existing list or array. For this reason AddFence and RemoveFence build a new list and
 * assign it. The renderer calls SelectDevice and SelectFence to turn taps into DeviceSelected and
 * FenceSelected. CMMarker does the same for a single pin, raising events when its image changes or
 * Move is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms.Maps;

namespace GPSTracking
{
    /// <summary>
    /// Signatures of the events that the map and its markers raise.
    /// </summary>
    public delegate void MapFeaturesUpdatedHandler(bool ShowTraffic, bool StartStopOnly);
    public delegate void HistoryUpdatedHandler(Data[] History);
    public delegate void RouteUpdatedHandler(List<Location> Route);
    public delegate void FenceRadiusChangedHandler(Fence Fence, double Radius);
    public delegate void EditingFenceHandler(Fence Fence, bool Editing);
    public delegate void ShapeChangedHandler(Fence Fence, bool IsCircle);
    public delegate void FenceSelectedHandler(Fence Fence);
    public delegate void MarkerUpdatedHandler(CMMarker Marker, byte[] Image);
    public delegate void MarkerPositionChangedHandler(CMMarker Marker);

    /// <summary>
    /// The app's map. The pages set what it shows; the platform renderer listens to the events
    /// and draws fences, history, routes and fence editing, and reports Center and Radius back.
    /// </summary>
    public class CMMap : Map
    {
        public event MapFeaturesUpdatedHandler MapFeaturesUpdated;
        public event HistoryUpdatedHandler HistoryUpdated;
        public event RouteUpdatedHandler RouteUpdated;
        public event FencesUpdatedHandler FencesUpdated;
        public event EventHandler MapCleared;
        public event FenceRadiusChangedHandler FenceRadiusChanged;
        public event EditingFenceHandler EditingFence;
        public event ShapeChangedHandler ShapeChanged;
        public event DeviceEventHandler DeviceSelected;
        public event FenceSelectedHandler FenceSelected;

        private List<Fence> mFences;
        private Data[] mWaypoints;
        private List<Location> mRoute;
        private bool mTrafficVisible;
        private bool mStartStopOnly;

        public CMMap()
        {
            // Removing pins takes their accuracy circles off the map too.
            ((INotifyCollectionChanged)Pins).CollectionChanged += (sender, e) =>
            {
                // Pins.Clear reports Reset, so both a full clear and one-by-one removals raise
                // MapCleared; adds and replacements do not.
                if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
                {
                    MapCleared?.Invoke(this, EventArgs.Empty);
                }
            };
        }

        /// <summary>
        /// Fence handles follow a drag as it happens when set, else only when it ends.
        /// </summary>
        public static bool RealTimeFenceRedraw { get; set; }

        /// <summary>
        /// Used by MapFences_Clicked as the fence start point while VisibleRegion is still null.
        /// </summary>
        public Position Center { get; set; }

        /// <summary>
        /// kilometres
        /// </summary>
        public double Radius { get; set; }

        public bool IsFenceMap { get; set; }

        public bool IsReplayMap { get; set; }

        public List<Fence> Fences
        {
            get { return mFences; }
            set
            {
                mFences = value;
                // Raised with the new list, which may be null.
                FencesUpdated?.Invoke(mFences);
            }
        }

        public Data[] Waypoints
        {
            get { return mWaypoints; }
            set
            {
                mWaypoints = value;
                HistoryUpdated?.Invoke(mWaypoints);
            }
        }

        public List<Location> Route
        {
            get { return mRoute; }
            set
            {
                mRoute = value;
                RouteUpdated?.Invoke(mRoute);
            }
        }

        public bool IsTrafficVisible
        {
            get { return mTrafficVisible; }
            set
            {
                mTrafficVisible = value;
                // Both flags go out together in every MapFeaturesUpdated, so a handler always gets
                // the current value of the other one too.
                MapFeaturesUpdated?.Invoke(mTrafficVisible, mStartStopOnly);
            }
        }

        public bool IsStartStopOnly
        {
            get { return mStartStopOnly; }
            set
            {
                mStartStopOnly = value;
                MapFeaturesUpdated?.Invoke(mTrafficVisible, mStartStopOnly);
            }
        }

        public void AddFence(Fence Fence)
        {
            // Builds a new list with the fence appended so the Fences setter runs and raises
            // FencesUpdated; a null list starts empty, and a fence already present is added again.
            Fences = (mFences ?? new List<Fence>()).Concat(new[] { Fence }).ToList();
        }

        public void RemoveFence(Fence Fence)
        {
            // Keeps every entry for which != is true and always reassigns Fences, so FencesUpdated
            // is raised even when nothing was removed.
            Fences = (mFences ?? new List<Fence>()).Where(x => x != Fence).ToList();
        }

        public void EditFence(Fence Fence, bool Editing)
        {
            EditingFence?.Invoke(Fence, Editing);
        }

        public void SetFenceType(Fence Fence, bool IsCircle)
        {
            ShapeChanged?.Invoke(Fence, IsCircle);
        }

        public void SetCenter(Position Center)
        {
            this.Center = Center;
            // Keeps the current zoom by reusing the visible span, falling back to 0.01 degrees
            // each way before the map has a region; a region 0.2 by 0.3 degrees stays 0.2 by 0.3
            // around the new centre.
            MoveToRegion(new MapSpan(Center, VisibleRegion?.LatitudeDegrees ?? 0.01, VisibleRegion?.LongitudeDegrees ?? 0.01));
        }

        /// <summary>
        /// Called by the renderer when a device marker's info window is tapped.
        /// </summary>
        public void SelectDevice(string Title)
        {
            // Matches by name, so of two devices with the same name the first in App.Api.Devices
            // wins; no match, or no device list, raises nothing.
            CMDevice lDevice = App.Api.Devices?.FirstOrDefault(x => x.Name == Title);
            if (lDevice != null)
            {
                DeviceSelected?.Invoke(lDevice);
            }
        }

        /// <summary>
        /// Called by the renderer when a fence is tapped.
        /// </summary>
        public void SelectFence(Fence Fence)
        {
            FenceSelected?.Invoke(Fence);
        }

        /// <summary>
        /// Distance in kilometres between two points.
        /// </summary>
        public static double GetDistance(double Lat1, double Lon1, double Lat2, double Lon2)
        {
            // Dividing by 1000 turns metres into kilometres, so 2500 from DistanceFromLocation
            // gives 2.5.
            return App.DistanceFromLocation(new Location { Latitude = Lat1, Longitude = Lon1 }, new Location { Latitude = Lat2, Longitude = Lon2 }) / 1000;
        }
    }

    /// <summary>
    /// A pin with the device's image and accuracy; the renderer draws it.
    /// </summary>
    public class CMMarker : Pin
    {
        public event MarkerUpdatedHandler MarkerUpdated;
        public event MarkerPositionChangedHandler PositionChanged;

        private byte[] mImage;

        public int dbID { get; set; }

        public byte[] Image
        {
            get { return mImage; }
            // Each assignment raises MarkerUpdated, even when the bytes are the same.
            set
            {
                mImage = value;
                MarkerUpdated?.Invoke(this, mImage);
            }
        }

        /// <summary>
        /// accuracy circle radius in metres
        /// </summary>
        public int Radius { get; set; }

        public string AccuracyColor { get; set; } = "#402B3E4F";

        public PositionTypes PositionType { get; set; }

        public bool IsUser { get; set; }

        public void Move()
        {
            // Only signals the move; callers set Position, PositionType, Address and Radius first,
            // as Device_PositionChanged does.
            PositionChanged?.Invoke(this);
        }

        public void Update()
        {
            // Raises MarkerUpdated with the unchanged image so a listener can redraw after other
            // properties change.
            MarkerUpdated?.Invoke(this, mImage);
        }
    }
}
