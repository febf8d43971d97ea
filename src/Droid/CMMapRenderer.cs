/*
 * Draws a CMMap on a native Google Map and lets the user view and edit geofences on it.
 * OnElementChanged hooks the element's events and asks for the native map; OnMapReady then wires
 * click and drag handlers and draws any fences already present. LoadFences draws fences as
 * circles, plain markers or polygons. Each shape is later found again only by an exact comparison
 * of its centre or first point with the fence's first path point. Editing goes through
 * MMap_EditingFence, which puts drag handles in mVertices; the drag handlers update both the
 * native shape and the fence path, and MMap_ShapeChanged swaps a fence between circle and polygon.
 * History and route updates draw a polyline, fit the element's Center and Radius to it, and keep
 * accuracy circles in mAccuracies.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Graphics;
using Android.Content;
using Android.Widget;
using Android.Runtime;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Views;

using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;
using ElementChangedEventArgs = Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Maps.Map>;
using Circle = Android.Gms.Maps.Model.Circle;
using Polygon = Android.Gms.Maps.Model.Polygon;
using Polyline = Android.Gms.Maps.Model.Polyline;
using System.Windows.Input;

[assembly: ExportRenderer(typeof(CMMap), typeof(GPSTracking.Droid.CMMapRenderer))]
namespace GPSTracking.Droid
{
    /// <summary>
    /// Also serves as the native info-window adapter.
    /// </summary>
    public class CMMapRenderer : MapRenderer, GoogleMap.IInfoWindowAdapter
    {
        public CMMapRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// The Forms element being rendered, taken from e.NewElement. Fences, Waypoints,
        /// IsReplayMap and the selection calls all come from it.
        /// </summary>
        CMMap mMap;

        /// <summary>
        /// Polyline from the latest MMap_RouteUpdated call, kept so that the next update, or a null
        /// route, can remove it.
        /// </summary>
        Polyline mRoute;
        /// <summary>
        /// Native circles for fences with one path point and a positive Radius. The list is null
        /// until LoadFences first runs with a non-null list, so edit and drag handlers that read it
        /// before then end in their catch blocks.
        /// </summary>
        List<Circle> mCircleFences;
        /// <summary>
        /// Native polygons for fences with three or more path points; a polygon is matched back to
        /// its fence by its first vertex.
        /// </summary>
        List<Polygon> mPolygonFences;
        /// <summary>
        /// These are ordinary markers, not clickable shapes; NativeMap_MarkerClick finds their
        /// fence by comparing positions.
        /// </summary>
        List<Marker> mMarkerFences; // For single point geofence markers
        /// <summary>
        /// Accuracy circles keyed either by a pin's dbID or by a waypoint's index in the history.
        /// Both kinds share this list, and MMap_MapCleared removes all of them.
        /// </summary>
        List<KeyValuePair<int, Circle>> mAccuracies = new List<KeyValuePair<int, Circle>>();
        /// <summary>
        /// Set by MMap_MapFeaturesUpdated. When true, MMap_HistoryUpdated draws markers only for
        /// Start and Stop waypoints, though every waypoint still shapes the route line.
        /// </summary>
        bool mStartStopOnly = false;
        /// <summary>
        /// Checked in OnMapReady so that fences already on the element are drawn once the native
        /// map exists.
        /// </summary>
        bool mFencesLoaded = false;

        /// <summary>
        /// Fence being edited, set by MMap_EditingFence with IsEditing true and cleared when
        /// editing ends; the drag handlers act only while it is non-null.
        /// </summary>
        Fence mFence;
        /// <summary>
        /// For a circle it holds five handles in a fixed order that the drag handlers index
        /// directly: 0 is Move at the centre, and 1 to 4 are Resize at bearings 0, 90, 180 and 270.
        /// For a polygon it holds vertex and edge handles titled by path index.
        /// </summary>
        List<Marker> mVertices; // Set when fence being edited

        /// <summary>
        /// Returning null from both adapter methods keeps the Google Maps default info window,
        /// which shows the marker's title and snippet.
        /// </summary>
        public Android.Views.View GetInfoContents(Marker marker)
        {
            return null;
        }

        public Android.Views.View GetInfoWindow(Marker marker)
        {
            return null;
        }

        /// <summary>
        /// Called once the native map requested in OnElementChanged is ready. It routes the native
        /// click and drag events to this renderer and registers it as the info-window adapter.
        /// </summary>
        protected override void OnMapReady(GoogleMap map)
        {
            base.OnMapReady(map);

            NativeMap.InfoWindowClick += NativeMap_InfoWindowClick;
            NativeMap.SetInfoWindowAdapter(this);
            NativeMap.MarkerClick += NativeMap_MarkerClick;
            NativeMap.MarkerDragEnd += NativeMap_MarkerDragEnd;
            NativeMap.MarkerDragStart += NativeMap_MarkerDragStart;
            NativeMap.MarkerDrag += NativeMap_MarkerDrag;
            NativeMap.PolygonClick += NativeMap_PolygonClick;
            NativeMap.CircleClick += NativeMap_CircleClick;

            // If Fences received before map render, display them here.
            if (mMap != null && mMap.Fences != null && !mFencesLoaded)
                LoadFences(mMap.Fences);
        }

        /// <summary>
        /// On a replay map a tap only opens the marker's info window. Otherwise it looks for a
        /// single-point fence whose first point equals the marker position exactly, which is how
        /// the plain markers drawn for zero-radius fences are recognised, and shows that fence's
        /// name in an alert.
        /// </summary>
        private void NativeMap_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            if (mMap != null)
            {

                if (mMap.IsReplayMap)
                {
                    e.Marker.ShowInfoWindow();
                }
                else
                {
                    Fence f = null;
                    // A null Fences list is treated as empty, so a tap before fences arrive does
                    // nothing.
                    foreach (var fence in mMap.Fences ?? new List<Fence>())
                        if (fence.Path.Count == 1)
                        {
                            // Exact double comparison matches because LoadFences placed the marker
                            // at these very coordinates.
                            if (e.Marker.Position.Latitude == fence.Path[0].Latitude && e.Marker.Position.Longitude == fence.Path[0].Longitude)
                            {
                                f = fence;
                                break;
                            }
                        }
                    if (f != null)
                        MessageHandler("", f.Name, false);
                }
            }
        }

        /// <summary>
        /// LoadFences makes fence circles clickable. A tapped circle is tied back to its fence by
        /// an exact match of its centre with the fence's first point. The fence is then selected on
        /// the element and its name shown.
        /// </summary>
        private void NativeMap_CircleClick(object sender, GoogleMap.CircleClickEventArgs e)
        {
            Fence f = null;
            foreach (var fence in mMap.Fences)
                if (fence.Path.Count == 1)
                {
                    if (e.Circle.Center.Latitude == fence.Path[0].Latitude && e.Circle.Center.Longitude == fence.Path[0].Longitude)
                    {
                        f = fence;
                        mMap.SelectFence(fence);
                        break;
                    }
                }
            if (f != null)
                MessageHandler("", f.Name, false);
        }

        /// <summary>
        /// A tapped polygon is matched to a fence with more than one point by comparing the
        /// polygon's first vertex with the fence's first path point. If two fences share that first
        /// point, the one earlier in Fences wins because of the break.
        /// </summary>
        private void NativeMap_PolygonClick(object sender, GoogleMap.PolygonClickEventArgs e)
        {
            Fence f = null;
            foreach (var fence in mMap.Fences)
                if (fence.Path.Count > 1)
                {
                    if (e.Polygon.Points[0].Latitude == fence.Path[0].Latitude && e.Polygon.Points[0].Longitude == fence.Path[0].Longitude)
                    {
                        f = fence;
                        mMap.SelectFence(fence);
                        break;
                    }
                }
            if (f != null)
                MessageHandler("", f.Name, false);
        }

        /// <summary>
        /// Selects the device named by the marker's title, except on a replay map.
        /// </summary>
        private void NativeMap_InfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            if (!mMap.IsReplayMap)
                mMap.SelectDevice(e.Marker.Title);
        }

        /// <summary>
        /// Shows Message in an alert on the current main page with a single OK button; Title and
        /// Message are the only parameters passed to the alert. Being async void, callers carry on
        /// without waiting for the alert to close.
        /// </summary>
        private async void MessageHandler(string Title, string Message, bool IsError = false)
        {
            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Title, Message, "OK");
        }

        /// <summary>
        /// Moves this renderer's event subscriptions from the old element to the new one, then asks
        /// the native view for its GoogleMap, which leads to OnMapReady. Any exception is
        /// swallowed, so a failure leaves the map without these handlers and shows no error.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs e)
        {
            try
            {
                base.OnElementChanged(e);

                if (e.OldElement != null)
                {
                    if (mMap != null)
                    {
                        // Unsubscribing stops the replaced element from calling back into this
                        // renderer.
                        mMap.MapFeaturesUpdated -= MMap_MapFeaturesUpdated;
                        mMap.HistoryUpdated -= MMap_HistoryUpdated;
                        mMap.RouteUpdated -= MMap_RouteUpdated;
                        mMap.FencesUpdated -= MMap_FencesUpdated;
                        mMap.FenceRadiusChanged -= MMap_FenceRadiusChanged;
                        mMap.EditingFence -= MMap_EditingFence;
                        mMap.ShapeChanged -= MMap_ShapeChanged;
                        mMap.MapCleared -= MMap_MapCleared;
                    }
                }

                if (e.NewElement != null)
                {
                    // The cast relies on the element being a CMMap, which the ExportRenderer
                    // attribute at the top arranges.
                    mMap = (CMMap)e.NewElement;
                    mMap.MapFeaturesUpdated += MMap_MapFeaturesUpdated;
                    mMap.HistoryUpdated += MMap_HistoryUpdated;
                    mMap.RouteUpdated += MMap_RouteUpdated;
                    mMap.FencesUpdated += MMap_FencesUpdated;
                    mMap.MapCleared += MMap_MapCleared;
                    mMap.FenceRadiusChanged += MMap_FenceRadiusChanged;
                    mMap.EditingFence += MMap_EditingFence;
                    mMap.ShapeChanged += MMap_ShapeChanged;
                    // OnMapReady follows once the map is ready. Fences that arrive before then are
                    // drawn there, because MMap_FencesUpdated skips its work while NativeMap is
                    // null.
                    Control.GetMapAsync(this);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Switches the fence being edited between circle and polygon. To make a circle it removes
        /// the polygon sharing the fence's first point, drops every later path point and resets the
        /// radius to 100 metres. To make a polygon it removes the matching circle and appends three
        /// points, giving four corners. Both branches then re-enter edit mode so new handles
        /// appear. It relies on mFence already being set by MMap_EditingFence, and the circle is
        /// drawn from mFence rather than Fence.
        /// </summary>
        private void MMap_ShapeChanged(Fence Fence, bool IsCircle)
        {
            // Remove ciurrently displayed shape
            Circle c = null;
            CircleOptions o;
            Polygon p = null;
            PolygonOptions po = null;
            try
            {
                if (IsCircle)
                {
                    // Because polygons are found by their first vertex, which is Fence.Path[0],
                    // that point survives the switch and becomes the circle centre.
                    for (int x = 0; x < mPolygonFences.Count; x++)
                    {
                        if (mPolygonFences[x].Points[0].Latitude == Fence.Path[0].Latitude && mPolygonFences[x].Points[0].Longitude == Fence.Path[0].Longitude)
                        {
                            p = mPolygonFences[x];
                            mPolygonFences.RemoveAt(x);
                            break;
                        }
                    }

                    if (p != null)
                    {
                        p.Remove();
                        p = null;

                        // The polygon's handles are removed before the list is reused. mVertices
                        // must be non-null here, or the catch ends the whole switch.
                        foreach (Marker m in mVertices)
                            m.Remove();

                        mVertices.Clear();

                        // Counting down removes everything but index 0. Example: a 4-point path
                        // loses indices 3, 2 and 1, leaving only the first point as the centre.
                        for (int i = mFence.Path.Count - 1; i > 0; i--)
                            mFence.Path.RemoveAt(i);

                        // Radius in metres for a circle made from a polygon; when no polygon was
                        // found, the existing radius is kept.
                        mFence.RadiusMetres = 100;
                    }

                    o = new CircleOptions();
                    o.InvokeCenter(new LatLng(mFence.Path[0].Latitude, mFence.Path[0].Longitude));
                    o.InvokeRadius(mFence.RadiusMetres);
                    o.InvokeFillColor(0x66FF0000); // 40% opacity red
                    o.InvokeStrokeColor(0x66FF0000); // 40% opacity red
                    // Unlike circles from LoadFences, this circle is not made clickable.
                    o.InvokeStrokeWidth(0);

                    mCircleFences.Add(NativeMap.AddCircle(o));
                }
                else
                {
                    for (int x = 0; x < mCircleFences.Count; x++)
                    {
                        if (mCircleFences[x].Center.Latitude == Fence.Path[0].Latitude && mCircleFences[x].Center.Longitude == Fence.Path[0].Longitude)
                        {
                            c = mCircleFences[x];
                            mCircleFences.RemoveAt(x);
                            break;
                        }
                    }

                    if (c != null)
                    {
                        foreach (Marker m in mVertices)
                            m.Remove();

                        mVertices.Clear();
                        // mVertices is left null, and MMap_EditingFence at the end builds a fresh
                        // list.
                        mVertices = null;

                        c.Remove();
                        c = null;
                    }

                    po = new PolygonOptions();
                    po.InvokeFillColor(0x66FF0000); // 40% opacity red
                    po.InvokeStrokeColor(0x660000FF); // 40% opacity blue
                    po.InvokeStrokeWidth(10);

                    // App.TranslateLocation is applied three times with distance 100 and bearings
                    // 90, 180 and 270, each step starting from the previous result. The new points
                    // are appended after whatever the path already holds, so a single-point path
                    // becomes four corners.
                    Location l = Fence.Path[0];
                    l = App.TranslateLocation(l, 90, 100);
                    Fence.Path.Add(l);
                    l = App.TranslateLocation(l, 180, 100);
                    Fence.Path.Add(l);
                    l = App.TranslateLocation(l, 270, 100);
                    Fence.Path.Add(l);

                    // Add polygon to native map
                    foreach (Location point in Fence.Path)
                        po.Add(new LatLng(point.Latitude, point.Longitude));

                    mPolygonFences.Add(NativeMap.AddPolygon(po));
                }

                // Re-entering edit mode draws handles for the new shape, found by the same
                // first-point match used above.
                MMap_EditingFence(Fence, true);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Starts or ends editing of one fence. Starting records it in mFence and adds draggable
        /// handles: a Move handle and four Resize handles for a circle, or, for a polygon, one
        /// handle per vertex plus one on each edge, the closing edge included. Ending removes the
        /// handles, clears the whole native map and redraws the fences from the element. Everything
        /// else drawn on the native map is removed along with them.
        /// </summary>
        private void MMap_EditingFence(Fence Fence, bool IsEditing)
        {
            Circle c = null;
            Polygon p = null;
            int x = 0;
            try
            {
                if (IsEditing)
                {
                    mFence = Fence;

                    // If fence is circle, display drag handles, if not, also display Polygon Edit Points
                    if (Fence.Path.Count == 1)
                    {
                        // The circle is located by an exact centre match; if none matches, mFence
                        // is still set but no handles are created.
                        for (x = 0; x < mCircleFences.Count; x++)
                        {
                            if (mCircleFences[x].Center.Latitude == Fence.Path[0].Latitude && mCircleFences[x].Center.Longitude == Fence.Path[0].Longitude)
                            {
                                c = mCircleFences[x];
                                break;
                            }
                        }

                        if (c != null)
                        {
                            // A new list replaces the previous one without removing its markers,
                            // which is why NativeMap_MarkerDragEnd removes the old handles before
                            // calling back in.
                            mVertices = new List<Marker>();

                            #region Center Vertex
                            MarkerOptions mo = new MarkerOptions();
                            mo.SetPosition(c.Center);
                            mo.SetIcon(DragHandle);
                            mo.SetTitle("Move");
                            mo.Anchor(.5f,.5f);
                            mo.Draggable(true);

                            // Index 0 is the Move handle; the drag handlers depend on it being at
                            // this position.
                            mVertices.Add(NativeMap.AddMarker(mo));
                            #endregion

                            Location l = new Location() { Latitude = c.Center.Latitude, Longitude = c.Center.Longitude };

                            #region Edges vertices
                            // Indices 1 to 4 are Resize handles at bearings 0, 90, 180 and 270,
                            // each Fence.RadiusMetres from the centre. The drag handlers
                            // reposition them using these same indices.
                            Location l2 = App.TranslateLocation(l, 0, Fence.RadiusMetres);
                            mo = new MarkerOptions();
                            mo.SetPosition(new LatLng(l2.Latitude, l2.Longitude));
                            mo.SetIcon(DragHandle);
                            mo.SetTitle("Resize");
                            mo.Anchor(.5f, .5f);
                            mo.Draggable(true);

                            mVertices.Add(NativeMap.AddMarker(mo));

                            l2 = App.TranslateLocation(l, 90, Fence.RadiusMetres);
                            mo = new MarkerOptions();
                            mo.SetPosition(new LatLng(l2.Latitude, l2.Longitude));
                            mo.SetIcon(DragHandle);
                            mo.SetTitle("Resize");
                            mo.Anchor(.5f, .5f);
                            mo.Draggable(true);

                            mVertices.Add(NativeMap.AddMarker(mo));

                            l2 = App.TranslateLocation(l, 180, Fence.RadiusMetres);
                            mo = new MarkerOptions();
                            mo.SetPosition(new LatLng(l2.Latitude, l2.Longitude));
                            mo.SetIcon(DragHandle);
                            mo.SetTitle("Resize");
                            mo.Anchor(.5f, .5f);
                            mo.Draggable(true);

                            mVertices.Add(NativeMap.AddMarker(mo));

                            l2 = App.TranslateLocation(l, 270, Fence.RadiusMetres);
                            mo = new MarkerOptions();
                            mo.SetPosition(new LatLng(l2.Latitude, l2.Longitude));
                            mo.SetIcon(DragHandle);
                            mo.SetTitle("Resize");
                            mo.Anchor(.5f, .5f);
                            mo.Draggable(true);

                            mVertices.Add(NativeMap.AddMarker(mo));
                            #endregion
                        }
                    }
                    else
                    {
                        // The polygon is found by its first vertex matching the fence's first
                        // point.
                        for (x = 0; x < mPolygonFences.Count; x++)
                        {
                            if (mPolygonFences[x].Points[0].Latitude == Fence.Path[0].Latitude && mPolygonFences[x].Points[0].Longitude == Fence.Path[0].Longitude)
                            {
                                p = mPolygonFences[x];
                                break;
                            }
                        }

                        if (p != null)
                        {
                            mVertices = new List<Marker>();

                            // For each index i the handles are added in this order: the edge
                            // handle between i-1 and i when i > 0, the closing-edge handle when i
                            // is last, then the vertex handle. Example with three points: Point 0,
                            // Point 0.5, Point 1, Point 1.5, Point 2.5, Point 2. Whole-number
                            // titles mark vertices and .5 titles mark edges to split.
                            for (int i = 0; i < Fence.Path.Count; i++)
                            {
                                Location l = Fence.Path[i];
                                MarkerOptions mo;

                                // add halfway marker to add a new point
                                if (i > 0)
                                {
                                    mo = new MarkerOptions();
                                    // The edge handle's position comes from App.Parametric of this
                                    // point and the previous one. Its title uses the lower index,
                                    // so Point 1.5 sits on the edge from point 1 to point 2.
                                    Location l2 = App.Parametric(l, Fence.Path[i - 1]);
                                    mo.SetPosition(new LatLng(l2.Latitude, l2.Longitude));
                                    mo.SetIcon(DragHandle);
                                    mo.SetTitle("Point " + (i - 1).ToString() + ".5");
                                    mo.Anchor(.5f, .5f);
                                    mo.Draggable(true);

                                    mVertices.Add(NativeMap.AddMarker(mo));
                                }

                                if (i == (Fence.Path.Count - 1))
                                {
                                    // final point + halfway marker to add another point
                                    mo = new MarkerOptions();
                                    // The closing edge runs from the last point back to point 0.
                                    // It is titled with the last index plus .5 so that dropping it
                                    // appends after the last point.
                                    Location l2 = App.Parametric(Fence.Path[0], l);
                                    mo.SetPosition(new LatLng(l2.Latitude, l2.Longitude));
                                    mo.SetIcon(DragHandle);
                                    mo.SetTitle("Point " + i.ToString() + ".5");
                                    mo.Anchor(.5f,.5f);
                                    mo.Draggable(true);

                                    mVertices.Add(NativeMap.AddMarker(mo));
                                }

                                mo = new MarkerOptions();
                                mo.SetPosition(new LatLng(l.Latitude, l.Longitude));
                                mo.SetIcon(DragHandle);
                                mo.SetTitle("Point " + i.ToString());
                                mo.Anchor(.5f, .5f);
                                mo.Draggable(true);

                                mVertices.Add(NativeMap.AddMarker(mo));
                            }
                        }
                    }
                }
                else
                {
                    // Handles go first; then NativeMap.Clear and LoadFences redraw every fence
                    // from mMap.Fences, picking up any edits made to paths and radii.
                    mFence = null;
                    if (mVertices != null)
                    {
                        foreach (Marker m in mVertices)
                            m.Remove();

                        mVertices.Clear();
                        mVertices = null;
                    }

                    NativeMap.Clear();
                    LoadFences(mMap.Fences);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Nothing is needed at drag start; updates happen in the drag and drag-end handlers.
        /// </summary>
        private void NativeMap_MarkerDragStart(object sender, GoogleMap.MarkerDragStartEventArgs e)
        {
        }

        /// <summary>
        /// Live update while a handle is dragged, done only when CMMap.RealTimeFenceRedraw is on
        /// and a fence is being edited. Resize sets the radius to the handle's distance from the
        /// centre, Move shifts the circle centre, and a vertex handle moves one polygon point. Edge
        /// handles are not handled here; they act on drop.
        /// </summary>
        private void NativeMap_MarkerDrag(object sender, GoogleMap.MarkerDragEventArgs e)
        {
            Circle c = null;
            Polygon p = null;
            try
            {
                if (CMMap.RealTimeFenceRedraw && mFence != null)
                {
                    // The titles set in MMap_EditingFence decide the action, so a title changed
                    // there must also be changed here and in NativeMap_MarkerDragEnd.
                    if(e.Marker.Title == "Resize")
                    {
                        if(mFence.Path.Count == 1)
                        {
                            for (int x = 0; x < mCircleFences.Count; x++)
                            {
                                if (mCircleFences[x].Center.Latitude == mFence.Path[0].Latitude && mCircleFences[x].Center.Longitude == mFence.Path[0].Longitude)
                                {
                                    c = mCircleFences[x];
                                    break;
                                }
                            }

                            if(c != null)
                            {
                                Location l = new Location() { Latitude = c.Center.Latitude, Longitude = c.Center.Longitude };
                                Location l2 = new Location() { Latitude = e.Marker.Position.Latitude, Longitude = e.Marker.Position.Longitude };
                                // The radius is the handle's distance from the centre. Example:
                                // dragging a handle 250 m out gives a 250 m circle. All four
                                // Resize handles, the dragged one included, are then put back on
                                // the new circle at their fixed bearings.
                                double distance = App.DistanceFromLocation(l, l2);
                                mFence.RadiusMetres = distance;
                                c.Radius = distance;

                                l2 = App.TranslateLocation(l, 0, mFence.RadiusMetres);
                                // mVertices[1] to [4] are the Resize handles from
                                // MMap_EditingFence. A list with fewer than five entries throws
                                // here, and the catch stops the update.
                                mVertices[1].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 90, mFence.RadiusMetres);
                                mVertices[2].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 180, mFence.RadiusMetres);
                                mVertices[3].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 270, mFence.RadiusMetres);
                                mVertices[4].Position = new LatLng(l2.Latitude, l2.Longitude);
                            }
                        }
                    }
                    else if(e.Marker.Title == "Move")
                    {
                        if (mFence.Path.Count == 1)
                        {
                            for (int x = 0; x < mCircleFences.Count; x++)
                            {
                                if (mCircleFences[x].Center.Latitude == mFence.Path[0].Latitude && mCircleFences[x].Center.Longitude == mFence.Path[0].Longitude)
                                {
                                    c = mCircleFences[x];
                                    break;
                                }
                            }

                            if (c != null)
                            {
                                // The circle centre and Path[0] change together, so the exact
                                // centre match still finds this circle on the next drag event.
                                // Path[0] is changed in place on the fence's own Location object.
                                c.Center = e.Marker.Position;
                                mFence.Path[0].Latitude = e.Marker.Position.Latitude;
                                mFence.Path[0].Longitude = e.Marker.Position.Longitude;

                                // Only the Resize handles are moved; handle 0 is the one being
                                // dragged and already sits at the new centre.
                                Location l = mFence.Path[0];
                                Location l2 = App.TranslateLocation(l, 0, mFence.RadiusMetres);
                                mVertices[1].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 90, mFence.RadiusMetres);
                                mVertices[2].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 180, mFence.RadiusMetres);
                                mVertices[3].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 270, mFence.RadiusMetres);
                                mVertices[4].Position = new LatLng(l2.Latitude, l2.Longitude);
                            }
                        }
                    }
                    else if(e.Marker.Title.StartsWith("Point "))
                    {
                        for (int x = 0; x < mPolygonFences.Count; x++)
                        {
                            // If the first vertex is being dragged, the polygon's first point and
                            // Path[0] are both updated below, so this match keeps working on later
                            // events.
                            if (mPolygonFences[x].Points[0].Latitude == mFence.Path[0].Latitude && mPolygonFences[x].Points[0].Longitude == mFence.Path[0].Longitude)
                            {
                                p = mPolygonFences[x];
                                break;
                            }
                        }

                        // "Point " is six characters, so Substring(5) keeps a leading space, which
                        // Int32.TryParse accepts. " 2" parses as 2, while an edge title such as "
                        // 1.5" fails, so edge handles fall through.
                        if (p != null)
                        {
                            // No need to realtime draw insertion of new point.
                            if(Int32.TryParse(e.Marker.Title.Substring(5), out int index))
                            {
                                // The points are read, changed at index and assigned back through
                                // p.Points so that the native polygon takes the new position. The
                                // fence path is kept in step.
                                var points = p.Points;

                                points[index].Latitude = e.Marker.Position.Latitude;
                                points[index].Longitude = e.Marker.Position.Longitude;

                                p.Points = points;

                                mFence.Path[index].Latitude = e.Marker.Position.Latitude;
                                mFence.Path[index].Longitude = e.Marker.Position.Longitude;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Final update when a handle is dropped, done whenever a fence is being edited, whatever
        /// CMMap.RealTimeFenceRedraw is. Resize and Move repeat the live logic. Vertex and edge
        /// handles rewrite the fence path, then rebuild the polygon and all its handles.
        /// </summary>
        private void NativeMap_MarkerDragEnd(object sender, GoogleMap.MarkerDragEndEventArgs e)
        {
            Circle c = null;
            Polygon p = null;
            try
            {
                if (mFence != null)
                {
                    if (e.Marker.Title == "Resize")
                    {
                        if (mFence.Path.Count == 1)
                        {
                            for (int x = 0; x < mCircleFences.Count; x++)
                            {
                                if (mCircleFences[x].Center.Latitude == mFence.Path[0].Latitude && mCircleFences[x].Center.Longitude == mFence.Path[0].Longitude)
                                {
                                    c = mCircleFences[x];
                                    break;
                                }
                            }

                            if (c != null)
                            {
                                Location l = new Location() { Latitude = c.Center.Latitude, Longitude = c.Center.Longitude };
                                Location l2 = new Location() { Latitude = e.Marker.Position.Latitude, Longitude = e.Marker.Position.Longitude };
                                double distance = App.DistanceFromLocation(l, l2);
                                mFence.RadiusMetres = distance;
                                c.Radius = distance;

                                l2 = App.TranslateLocation(l, 0, mFence.RadiusMetres);
                                mVertices[1].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 90, mFence.RadiusMetres);
                                mVertices[2].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 180, mFence.RadiusMetres);
                                mVertices[3].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 270, mFence.RadiusMetres);
                                mVertices[4].Position = new LatLng(l2.Latitude, l2.Longitude);
                            }
                        }
                    }
                    else if (e.Marker.Title == "Move")
                    {
                        if (mFence.Path.Count == 1)
                        {
                            for (int x = 0; x < mCircleFences.Count; x++)
                            {
                                if (mCircleFences[x].Center.Latitude == mFence.Path[0].Latitude && mCircleFences[x].Center.Longitude == mFence.Path[0].Longitude)
                                {
                                    c = mCircleFences[x];
                                    break;
                                }
                            }

                            if (c != null)
                            {
                                c.Center = e.Marker.Position;
                                mFence.Path[0].Latitude = e.Marker.Position.Latitude;
                                mFence.Path[0].Longitude = e.Marker.Position.Longitude;

                                Location l = mFence.Path[0];
                                Location l2 = App.TranslateLocation(l, 0, mFence.RadiusMetres);
                                mVertices[1].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 90, mFence.RadiusMetres);
                                mVertices[2].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 180, mFence.RadiusMetres);
                                mVertices[3].Position = new LatLng(l2.Latitude, l2.Longitude);

                                l2 = App.TranslateLocation(l, 270, mFence.RadiusMetres);
                                mVertices[4].Position = new LatLng(l2.Latitude, l2.Longitude);
                            }
                        }
                    }
                    else if (e.Marker.Title.StartsWith("Point "))
                    {
                        for (int x = 0; x < mPolygonFences.Count; x++)
                        {
                            if (mPolygonFences[x].Points[0].Latitude == mFence.Path[0].Latitude && mPolygonFences[x].Points[0].Longitude == mFence.Path[0].Longitude)
                            {
                                p = mPolygonFences[x];
                                break;
                            }
                        }

                        if (p != null)
                        {
                            int pos;
                            // A whole-number title moves that vertex; for example, Point 2 sets
                            // Path[2] to the drop position. Otherwise the title is an edge handle.
                            // NumberStyles.Float with the invariant culture reads " 1.5" despite
                            // the leading space, using a dot as the decimal separator whatever the
                            // device culture.
                            if (Int32.TryParse(e.Marker.Title.Substring(5), out int index))
                            {
                                mFence.Path[index].Latitude = e.Marker.Position.Latitude;
                                mFence.Path[index].Longitude = e.Marker.Position.Longitude;
                            }
                            else if (Double.TryParse(e.Marker.Title.Substring(5), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double index2))
                            {
                                // The new point goes right after the edge's lower index. Since pos
                                // is at least 1, the first point that identifies the polygon is
                                // never displaced. Example: with four points, Point 1.5 gives pos
                                // 2 and the point is inserted between points 1 and 2.
                                pos = (int)index2 + 1;

                                // Example: with four points, Point 3.5 gives pos 4, equal to
                                // Count, so the point is appended and lies on the closing edge.
                                if (pos == mFence.Path.Count)
                                    mFence.Path.Add(new Location() { Latitude = e.Marker.Position.Latitude, Longitude = e.Marker.Position.Longitude });
                                else
                                    mFence.Path.Insert(pos, new Location() { Latitude = e.Marker.Position.Latitude, Longitude = e.Marker.Position.Longitude });
                            }

                            // Handle positions depend on every vertex, so the old polygon is
                            // dropped and both the polygon and all handles are rebuilt from the
                            // updated path.
                            p.Remove();
                            mPolygonFences.Remove(p);
                            p = null;

                            PolygonOptions po = new PolygonOptions();

                            po.InvokeFillColor(0x66FF0000); // 40% opacity red
                            po.InvokeStrokeColor(0x660000FF); // 40% opacity blue
                            po.InvokeStrokeWidth(10);
                            po.InvokeStrokeJointType(1);

                            foreach (var point in mFence.Path)
                                po.Add(new LatLng(point.Latitude, point.Longitude));

                            // The new polygon is built from mFence.Path, so its first point equals
                            // Path[0] and MMap_EditingFence can find it in this list.
                            mPolygonFences.Add(NativeMap.AddPolygon(po));

                            if (mVertices != null)
                            {
                                foreach (Marker m in mVertices)
                                    m.Remove();

                                mVertices.Clear();
                                mVertices = null;
                            }

                            // The old handles were removed just above because MMap_EditingFence
                            // starts a new list without removing markers.
                            MMap_EditingFence(mFence, true);
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Sets the radius of the drawn circle whose centre equals the fence's first point.
        /// Polygons and fences with no drawn circle are left alone, and the fence object itself is
        /// not changed here.
        /// </summary>
        private void MMap_FenceRadiusChanged(Fence Fence, double Radius)
        {
            if (Fence.Path.Count == 1)
                if (mCircleFences != null)
                {
                    Circle circle = mCircleFences.Find(x => x.Center.Latitude == Fence.Path[0].Latitude && x.Center.Longitude == Fence.Path[0].Longitude);
                    if (circle != null)
                        circle.Radius = Radius;
                }
        }

        /// <summary>
        /// Removes every accuracy circle, for pins and for history waypoints alike, and empties the
        /// list.
        /// </summary>
        private void MMap_MapCleared(object sender, EventArgs e)
        {
            foreach (var c in mAccuracies)
                c.Value.Remove();

            mAccuracies.Clear();
        }

        /// <summary>
        /// Fences that arrive before the native map exists are skipped here and drawn by OnMapReady
        /// instead.
        /// </summary>
        private void MMap_FencesUpdated(List<Fence> Fences)
        {
            if (NativeMap != null)
                LoadFences(Fences);
        }

        /// <summary>
        /// A null route removes the last drawn route and leaves the camera as it is. Otherwise the
        /// route is drawn in place of the last one and mMap.Center and mMap.Radius are set to fit it.
        /// </summary>
        private void MMap_RouteUpdated(List<Location> Route)
        {
            PolylineOptions mRouteOptions = new PolylineOptions();
            // The bounds start at opposite extremes so that the first point sets them. With an
            // empty route they never change, and because Double.MinValue is the negative of
            // Double.MaxValue, the centre works out to 0, 0.
            double minLat = Double.MaxValue, minLon = Double.MaxValue, maxLat = Double.MinValue, maxLon = Double.MinValue;
            double protoRadius = 1;

            if (mMap != null)
            {
                if (Route == null)
                {
                    if (mRoute != null)
                        mRoute.Remove();

                    return;
                }

                mRouteOptions.InvokeColor(0x77B11BBD);
                // Writes the polyline width to the console before and after setting it; these
                // writes do not affect drawing.
                Console.Write(mRouteOptions.Width);
                mRouteOptions.InvokeWidth(20);
                Console.Write(mRouteOptions.Width);

                foreach (var wp in Route)
                {
                    Console.WriteLine((wp.Latitude).ToString() + "," + (wp.Longitude).ToString());

                    mRouteOptions.Add(new LatLng(wp.Latitude, wp.Longitude));
                    minLat = Math.Min(wp.Latitude, minLat);
                    maxLat = Math.Max(wp.Latitude, maxLat);
                    minLon = Math.Min(wp.Longitude, minLon);
                    maxLon = Math.Max(wp.Longitude, maxLon);
                }

                // The centre is the middle of the bounding box, not the average of the points.
                // Example: latitudes 10 to 12 and longitudes 20 to 21 give a centre of 11, 20.5.
                double centerLat = (minLat + maxLat) / 2;
                double centerLon = (minLon + maxLon) / 2;

                // The radius reaches the farthest box corner by CMMap.GetDistance and then adds
                // 20%. Example: corner distances of 3, 4, 5 and 5 give 6.
                double t1 = CMMap.GetDistance(centerLat, centerLon, minLat, minLon);
                double t2 = CMMap.GetDistance(centerLat, centerLon, minLat, maxLon);
                double t3 = CMMap.GetDistance(centerLat, centerLon, maxLat, minLon);
                double t4 = CMMap.GetDistance(centerLat, centerLon, maxLat, maxLon);

                protoRadius = Math.Max(t1, Math.Max(t2, Math.Max(t3, t4))) * 1.2;

                // The previous route is removed just before the new one is added, so only one
                // route polyline stays on the map.
                if (mRoute != null)
                    mRoute.Remove();
                mRoute = NativeMap.AddPolyline(mRouteOptions);
                // Setting Radius and Center on the element leaves camera placement to the shared
                // map code.
                mMap.Radius = protoRadius;
                mMap.Center = new Position(centerLat, centerLon);
            }
        }

        /// <summary>
        /// Redraws the map from mMap.Waypoints, and the History argument is only tested for null.
        /// It draws a polyline through every waypoint, a marker for each waypoint allowed by
        /// mStartStopOnly, and an accuracy circle for each waypoint with a positive Accuracy. It
        /// then fits the element's Center and Radius to the waypoints the same way
        /// MMap_RouteUpdated does.
        /// </summary>
        private void MMap_HistoryUpdated(Data[] History)
        {
            PolylineOptions mRouteOptions = new PolylineOptions();
            double minLat = Double.MaxValue, minLon = Double.MaxValue, maxLat = Double.MinValue, maxLon = Double.MinValue;
            double protoRadius = 1;
            int waypointIndex = 0;

            try
            {
                // NativeMap.Clear removes every native object, fence shapes and route polyline
                // included, so they are gone from the screen until drawn again.
                NativeMap.Clear();

                if (mMap != null)
                {
                    // The circles are already off the map; emptying the list keeps stale entries
                    // from being removed again or matched by key later.
                    foreach (var c in mAccuracies)
                        c.Value.Remove();

                    mAccuracies.Clear();

                    if (History != null)
                    {
                        mRouteOptions.InvokeColor(0x77B11BBD);
                        Console.Write(mRouteOptions.Width);
                        mRouteOptions.InvokeWidth(20);
                        Console.Write(mRouteOptions.Width);

                        foreach (var wp in mMap.Waypoints)
                        {
                            // With mStartStopOnly set, other waypoint types get no marker but
                            // still extend the line, the bounds and the accuracy circles.
                            if ((!mStartStopOnly) || (wp.msgtype == MessageType.Start || wp.msgtype == MessageType.Stop))
                            {
                                MarkerOptions mo = new MarkerOptions();
                                mo.SetPosition(new LatLng(wp.Lat, wp.Lon));
                                mo.SetTitle(wp.Location);
                                // The snippet joins message type, time and speed with " - "; the
                                // default info window shows it under the title.
                                mo.SetSnippet(wp.msgtype.ToString() + " - " + wp.PositionAt.ToString() + " - " + wp.SpeedStr);

                                switch (wp.msgtype)
                                {
                                    case MessageType.Start:
                                        mo.SetIcon(StartSource);
                                        mo.Anchor(.5f, .5f);
                                        break;
                                    case MessageType.Stop:
                                        mo.SetIcon(StopSource);
                                        mo.Anchor(.5f, .5f);
                                        break;
                                    case MessageType.Position:
                                        // Position markers get an arrow icon chosen by heading
                                        // sector; see HeadingSource.
                                        mo.SetIcon(HeadingSource(wp));
                                        mo.Anchor(.5f, .5f);
                                        break;
                                    default:
                                        mo.SetIcon(UpdateSource);
                                        mo.Anchor(.5f, .5f);
                                        break;
                                }

                                NativeMap.AddMarker(mo);
                            }

                            mRouteOptions.Add(new LatLng(wp.Lat, wp.Lon));
                            minLat = Math.Min(wp.Lat, minLat);
                            maxLat = Math.Max(wp.Lat, maxLat);
                            minLon = Math.Min(wp.Lon, minLon);
                            maxLon = Math.Max(wp.Lon, maxLon);

                            // The waypoint's loop index is its accuracy-circle key, so keys run 0,
                            // 1, 2 and so on in waypoint order.
                            DrawAccuracy(wp, waypointIndex);
                            waypointIndex++;
                        }

                        double centerLat = (minLat + maxLat) / 2;
                        double centerLon = (minLon + maxLon) / 2;

                        double t1 = CMMap.GetDistance(centerLat, centerLon, minLat, minLon);
                        double t2 = CMMap.GetDistance(centerLat, centerLon, minLat, maxLon);
                        double t3 = CMMap.GetDistance(centerLat, centerLon, maxLat, minLon);
                        double t4 = CMMap.GetDistance(centerLat, centerLon, maxLat, maxLon);

                        protoRadius = Math.Max(t1, Math.Max(t2, Math.Max(t3, t4))) * 1.2;

                        NativeMap.AddPolyline(mRouteOptions);
                        mMap.Radius = protoRadius;
                        mMap.Center = new Position(centerLat, centerLon);
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Traffic display changes at once, while StartStopOnly is only stored and takes effect on
        /// the next history redraw. Both are ignored while the native map is not ready.
        /// </summary>
        private void MMap_MapFeaturesUpdated(bool ShowTraffic, bool StartStopOnly)
        {
            if (NativeMap != null)
            {
                NativeMap.TrafficEnabled = ShowTraffic;
                mStartStopOnly = StartStopOnly;
            }
        }

        /// <summary>
        /// Replaces every drawn fence with shapes built from Fences. A one-point fence becomes a
        /// clickable circle when its Radius is positive, drawn with RadiusMetres; otherwise it
        /// becomes a plain marker titled with its name. A fence with three or more points becomes a
        /// clickable polygon, and fences with two points or none are not drawn. Circles and
        /// polygons also set EffectiveCenter and EffectiveRadius on their fence.
        /// </summary>
        private void LoadFences(List<Fence> Fences)
        {
            CircleOptions c;
            PolygonOptions p;
            MarkerOptions m;
            LatLngBounds bounds;

            LatLngBounds.Builder b;
            LatLng ln;

            try
            {
                // Old shapes leave the map first. A null Fences list then leaves no fences drawn
                // and keeps the emptied lists.
                if (mCircleFences != null)
                {
                    foreach (Circle circle in mCircleFences)
                        circle.Remove();

                    mCircleFences.Clear();
                }

                if (mPolygonFences != null)
                {
                    foreach (Polygon polygon in mPolygonFences)
                        polygon.Remove();

                    mPolygonFences.Clear();
                }

                if (mMarkerFences != null)
                {
                    foreach (Marker marker in mMarkerFences)
                        marker.Remove();

                    mMarkerFences.Clear();
                }

                if (Fences != null)
                {
                    // Fresh lists are created on each load, replacing the ones emptied above.
                    mCircleFences = new List<Circle>();
                    mPolygonFences = new List<Polygon>();
                    mMarkerFences = new List<Marker>();

                    foreach (Fence f in Fences)
                        if (f.Path.Count == 1)
                        {
                            if (f.Radius > 0)
                            {
                                c = new CircleOptions();
                                c.InvokeCenter(new LatLng(f.Path[0].Latitude, f.Path[0].Longitude));
                                c.InvokeRadius(f.RadiusMetres);
                                c.InvokeFillColor(0x66FF0000); // 40% opacity red
                                c.InvokeStrokeColor(0x66FF0000); // 40% opacity red
                                c.InvokeStrokeWidth(0);
                                c.Clickable(true);

                                mCircleFences.Add(NativeMap.AddCircle(c));
                                // For a circle the effective area is the fence itself: centre
                                // Path[0] and radius RadiusMetres.
                                f.EffectiveCenter = f.Path[0];
                                f.EffectiveRadius = f.RadiusMetres;
                            }
                            else
                            {
                                m = new MarkerOptions();
                                m.SetPosition(new LatLng(f.Path[0].Latitude, f.Path[0].Longitude));
                                m.SetTitle(f.Name);

                                mMarkerFences.Add(NativeMap.AddMarker(m));
                            }
                        }
                        else if (f.Path.Count > 2)
                        {
                            p = new PolygonOptions();
                            p.InvokeFillColor(0x66FF0000); // 40% opacity red
                            p.InvokeStrokeColor(0x66FF0000); // 40% opacity red
                            p.InvokeStrokeWidth(0);
                            p.Clickable(true);

                            // The bounding box of the vertices gives the polygon's effective
                            // centre and radius.
                            b = new LatLngBounds.Builder();

                            foreach (Location l in f.Path)
                            {
                                ln = new LatLng(l.Latitude, l.Longitude);
                                p.Add(ln);
                                b.Include(ln);
                            }

                            bounds = b.Build();
                            mPolygonFences.Add(NativeMap.AddPolygon(p));

                            f.EffectiveCenter = new Location() { Latitude = bounds.Center.Latitude, Longitude = bounds.Center.Longitude };
                            // The effective radius is the distance from the box centre to its
                            // south-west corner, roughly the box's half-diagonal.
                            f.EffectiveRadius = App.DistanceFromLocation(f.EffectiveCenter, new Location() { Latitude = bounds.Southwest.Latitude, Longitude = bounds.Southwest.Longitude });
                        }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The base renderer calls this for each pin, and every pin is drawn through CreateIcon.
        /// </summary>
        protected override MarkerOptions CreateMarker(Pin pin)
        {
            return CreateIcon(pin);
        }

        /// <summary>
        /// Builds the native marker for a pin, which must be a CMMarker carrying image bytes. The
        /// icon is MapIconZoom × 128 pixels high and as wide as that times the whole-number ratio
        /// of width to height. It also draws the pin's accuracy circle and subscribes to the pin's
        /// update events. On failure the error goes to App.Api.ErrorHandler and the options built
        /// so far are returned.
        /// </summary>
        private MarkerOptions CreateIcon(Pin pin)
        {
            var markerOpts = new MarkerOptions();
            int zoom = (int)(App.Instance.MapIconZoom * 128);

            try
            {
                #region MarkerOptions
                CMMarker b = (CMMarker)pin;
                markerOpts.SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude));
                markerOpts.SetTitle(pin.Label);
                markerOpts.SetSnippet(pin.Address);
                markerOpts.Anchor(.5f, .5f);

                Bitmap smallMarker;
                smallMarker = BitmapFactory.DecodeByteArray(b.Image, 0, b.Image.Length);
                // This is integer division: 200×100 gives 2, 150×100 gives 1, and a portrait
                // 100×200 gives 0, which is raised to 1. With MapIconZoom 0.5 the zoom is 64, so
                // the first is drawn at 128×64 and the portrait one at 64×64.
                int multiplier = smallMarker.Width / smallMarker.Height;
                if (multiplier == 0)
                    multiplier = 1;

                markerOpts.SetIcon(BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(smallMarker, zoom * multiplier, zoom, true)));

                // The decoded source bitmap is recycled after the icon descriptor is made.
                smallMarker.Recycle();

                DrawAccuracy(b);

                // These subscriptions keep the marker's icon, snippet and accuracy circle in step
                // with later changes to the pin.
                b.MarkerUpdated += LMarker_MarkerUpdated;
                b.PositionChanged += LMarker_PositionChanged;

                #endregion
            }
            catch (Exception e)
            {
                App.Api.ErrorHandler(e.Message + " occurred");
            }

            return markerOpts;
        }

        /// <summary>
        /// When the pin's position changes, the snippet is refreshed only if the info window is
        /// open, re-shown so the new text appears. The accuracy circle is redrawn at the pin's
        /// position.
        /// </summary>
        private void LMarker_PositionChanged(CMMarker Marker)
        {
            try
            {
                // GetMarkerForPin looks up the native marker the base renderer made for this pin.
                var updMarker = base.GetMarkerForPin(Marker);
                if (updMarker.IsInfoWindowShown)
                {
                    updMarker.Snippet = Marker.Address;
                    updMarker.ShowInfoWindow();
                }
                DrawAccuracy(Marker);
            }
            catch(Exception) {}
        }

        /// <summary>
        /// Rebuilds the icon from Marker.Image with the same sizing as CreateIcon. MapIconZoom is
        /// read again, so a changed zoom setting applies.
        /// </summary>
        private void LMarker_MarkerUpdated(CMMarker Marker, byte[] Image)
        {
            try
            {
                int zoom = (int)(App.Instance.MapIconZoom * 128);

                var updMarker = base.GetMarkerForPin(Marker);
                Bitmap smallMarker;

                smallMarker = BitmapFactory.DecodeByteArray(Marker.Image, 0, Marker.Image.Length);
                int multiplier = smallMarker.Width / smallMarker.Height;
                if (multiplier == 0)
                    multiplier = 1;

                updMarker.SetIcon(BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(smallMarker, zoom * multiplier, zoom, true)));
            }
            catch(Exception) {}
        }

        /// <summary>
        /// Replaces one pin's accuracy circle, keyed by dbID. Find on a list of pairs returns a
        /// default pair when nothing matches, and its Value is null, so a first call simply draws.
        /// RemoveAll drops every entry with the key. A Radius of zero or less leaves no circle, and
        /// a colour string that ParseColor rejects throws and is caught, also leaving none.
        /// </summary>
        private void DrawAccuracy(CMMarker Marker)
        {
            try
            {
                Circle c = mAccuracies.Find(x => x.Key == Marker.dbID).Value;

                if (c != null)
                {
                    c.Remove();
                    mAccuracies.RemoveAll(x => x.Key == Marker.dbID);
                }

                if (Marker.Radius > 0)
                {
                    CircleOptions myRadiusOptions = new CircleOptions();
                    myRadiusOptions.InvokeCenter(new LatLng(Marker.Position.Latitude, Marker.Position.Longitude));
                    myRadiusOptions.InvokeRadius(Marker.Radius);
                    int color = Android.Graphics.Color.ParseColor(Marker.AccuracyColor).ToArgb();
                    myRadiusOptions.InvokeFillColor(color);
                    myRadiusOptions.InvokeStrokeColor(color);
                    myRadiusOptions.InvokeStrokeWidth(0);


                    c = NativeMap.AddCircle(myRadiusOptions);

                    mAccuracies.Add(new KeyValuePair<int, Circle>(Marker.dbID, c));
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Adds a waypoint's accuracy circle under the given index key without checking for an
        /// existing entry; MMap_HistoryUpdated empties the list before each redraw.
        /// </summary>
        private void DrawAccuracy(Data Waypoint, int ID)
        {
            try
            {
                if (Waypoint.Accuracy > 0)
                {
                    CircleOptions myRadiusOptions = new CircleOptions();
                    myRadiusOptions.InvokeCenter(new LatLng(Waypoint.Lat, Waypoint.Lon));
                    myRadiusOptions.InvokeRadius(Waypoint.Accuracy);
                    Circle c;

                    int color = Android.Graphics.Color.ParseColor(Waypoint.AccuracyColor).ToArgb();
                    myRadiusOptions.InvokeFillColor(color);
                    myRadiusOptions.InvokeStrokeColor(color);
                    myRadiusOptions.InvokeStrokeWidth(0);

                    c = NativeMap.AddCircle(myRadiusOptions);

                    mAccuracies.Add(new KeyValuePair<int, Circle>(ID, c));
                }
            }
            catch(Exception) {}
        }

        #region Bitmap descriptors
        /// <summary>
        /// Edit-handle icon, decoded from App.BigDragHandleBase64 and scaled to 120×120 on first
        /// use, then shared by every renderer instance.
        /// </summary>
        static BitmapDescriptor sDragHandle = null;
        static BitmapDescriptor DragHandle
        {
            get
            {
                if (sDragHandle == null)
                {
                    byte[] s = Convert.FromBase64String(App.BigDragHandleBase64);
                    Bitmap b1 = BitmapFactory.DecodeByteArray(s, 0, s.Length);
                    sDragHandle = BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(b1, 120, 120, true));
                }

                return sDragHandle;
            }
        }

        /// <summary>
        /// Start, stop and update icons are likewise created on first use at 80×80 and shared by
        /// all instances.
        /// </summary>
        static BitmapDescriptor sStartSource = null;
        static BitmapDescriptor sStopSource = null;
        static BitmapDescriptor sUpdateSource = null;
        /// <summary>
        /// One slot per 22.5-degree heading sector, filled on first use by HeadingSource.
        /// </summary>
        static BitmapDescriptor[] sHeadingSources = new BitmapDescriptor[16];

        static BitmapDescriptor StartSource
        {
            get
            {
                if (sStartSource == null)
                {
                    byte[] s = Convert.FromBase64String(App.StartBase64);
                    Bitmap b1 = BitmapFactory.DecodeByteArray(s, 0, s.Length);
                    sStartSource = BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(b1, 80, 80, true));
                }

                return sStartSource;
            }
        }

        static BitmapDescriptor StopSource
        {
            get
            {
                if (sStopSource == null)
                {
                    byte[] s = Convert.FromBase64String(App.StopBase64);
                    Bitmap b1 = BitmapFactory.DecodeByteArray(s, 0, s.Length);
                    sStopSource = BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(b1, 80, 80, true));
                }

                return sStopSource;
            }
        }

        static BitmapDescriptor UpdateSource
        {
            get
            {
                if (sUpdateSource == null)
                {
                    byte[] s = Convert.FromBase64String(App.UpdateBase64);
                    Bitmap b1 = BitmapFactory.DecodeByteArray(s, 0, s.Length);
                    sUpdateSource = BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(b1, 80, 80, true));
                }

                return sUpdateSource;
            }
        }

        /// <summary>
        /// Decodes the waypoint's own HeadingBase64 image and scales it to 40×40.
        /// </summary>
        private static BitmapDescriptor BitmapFromHeading(Data Heading)
        {
            byte[] s = Convert.FromBase64String(Heading.HeadingBase64);
            Bitmap b1 = BitmapFactory.DecodeByteArray(s, 0, s.Length);
            return BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(b1, 40, 40, true));
        }

        /// <summary>
        /// Picks the cached arrow for one of 16 sectors of 22.5 degrees centred on 0, 22.5, 45 and
        /// so on, after bringing the heading into the range 0 to below 360. A sector's image is
        /// decoded from the first waypoint that falls in it. Later waypoints in that sector reuse
        /// the image, and their own HeadingBase64 is not decoded.
        /// </summary>
        private static BitmapDescriptor HeadingSource(Data Heading)
        {
            // C# % keeps the sign, so -30 stays -30 and the first loop adds 360 to give 330, which
            // is sector 15. A tiny negative value can round to exactly 360 when 360 is added, and
            // the second loop brings that back to 0.
            double heading = Heading.Heading % 360;
            while (heading < 0)
                heading += 360;

            while (heading >= 360)
                heading -= 360;

            // Sector 0 wraps around north, covering anything below 11.25 or above 348.75.
            if (heading < 11.25 || heading > 348.75)
            {
                if (sHeadingSources[0] == null)
                    sHeadingSources[0] = BitmapFromHeading(Heading);

                return sHeadingSources[0];
            }

            if (heading < 33.75)
            {
                if (sHeadingSources[1] == null)
                    sHeadingSources[1] = BitmapFromHeading(Heading);

                return sHeadingSources[1];
            }

            if (heading < 56.25)
            {
                if (sHeadingSources[2] == null)
                    sHeadingSources[2] = BitmapFromHeading(Heading);

                return sHeadingSources[2];
            }

            if (heading < 78.75)
            {
                if (sHeadingSources[3] == null)
                    sHeadingSources[3] = BitmapFromHeading(Heading);

                return sHeadingSources[3];
            }

            // Example: a heading of 100 passes the checks for sectors 0 to 3 and stops here in
            // sector 4, which runs from 78.75 up to 101.25.
            if (heading < 101.25)
            {
                if (sHeadingSources[4] == null)
                    sHeadingSources[4] = BitmapFromHeading(Heading);

                return sHeadingSources[4];
            }

            if (heading < 123.75)
            {
                if (sHeadingSources[5] == null)
                    sHeadingSources[5] = BitmapFromHeading(Heading);

                return sHeadingSources[5];
            }

            if (heading < 146.25)
            {
                if (sHeadingSources[6] == null)
                    sHeadingSources[6] = BitmapFromHeading(Heading);

                return sHeadingSources[6];
            }

            if (heading < 168.75)
            {
                if (sHeadingSources[7] == null)
                    sHeadingSources[7] = BitmapFromHeading(Heading);

                return sHeadingSources[7];
            }

            if (heading < 191.25)
            {
                if (sHeadingSources[8] == null)
                    sHeadingSources[8] = BitmapFromHeading(Heading);

                return sHeadingSources[8];
            }

            if (heading < 213.75)
            {
                if (sHeadingSources[9] == null)
                    sHeadingSources[9] = BitmapFromHeading(Heading);

                return sHeadingSources[9];
            }

            if (heading < 236.25)
            {
                if (sHeadingSources[10] == null)
                    sHeadingSources[10] = BitmapFromHeading(Heading);

                return sHeadingSources[10];
            }

            if (heading < 258.75)
            {
                if (sHeadingSources[11] == null)
                    sHeadingSources[11] = BitmapFromHeading(Heading);

                return sHeadingSources[11];
            }

            if (heading < 281.25)
            {
                if (sHeadingSources[12] == null)
                    sHeadingSources[12] = BitmapFromHeading(Heading);

                return sHeadingSources[12];
            }

            if (heading < 303.75)
            {
                if (sHeadingSources[13] == null)
                    sHeadingSources[13] = BitmapFromHeading(Heading);

                return sHeadingSources[13];
            }

            if (heading < 326.25)
            {
                if (sHeadingSources[14] == null)
                    sHeadingSources[14] = BitmapFromHeading(Heading);

                return sHeadingSources[14];
            }

            // What remains, 326.25 up to and including 348.75, is sector 15.
            if (sHeadingSources[15] == null)
                sHeadingSources[15] = BitmapFromHeading(Heading);

            return sHeadingSources[15];
        }
        #endregion
    }
}
