using System.Collections.Generic;
using GPSTracking;
using Xamarin.Forms.Maps;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GPSTracking.Tests
{
    /// <summary>
    /// The rules the live map rests on: a poll merged into the held device, and the map telling
    /// its renderer what changed.
    /// </summary>
    public class ModelRulesTests
    {
        public ModelRulesTests()
        {
            WebHelpers.DefaultUrl = "http://127.0.0.1/";
            App.Api = new ApiAccess();
        }

        private static CMDevice Device(double Lat, bool Armed, int Options, byte[] Image)
        {
            return new CMDevice { dbID = 7, Name = "Van", Lat = Lat, Lon = -0.1, MotionAlarmEnabled = Armed, AppOptions = Options, MapImage = Image };
        }

        [Fact]
        public void UpdateDevice_MergesThePollAndRaisesWhatChanged()
        {
            CMDevice held = Device(51.5, false, 1, new byte[] { 1 });
            held.History = new Data[0];
            var raised = new List<string>();
            held.PositionChanged += d => raised.Add("position");
            held.MotionAlarmChanged += d => raised.Add("alarm");
            held.IconChanged += d => raised.Add("icon");
            held.AppOptionsChanged += d => raised.Add("options");

            CMDevice polled = Device(51.6, true, 3, new byte[] { 2 });
            polled.Name = "Van renamed";
            polled.SpeedKPH = 40;
            held.UpdateDevice(polled, false);

            Assert.Equal(new[] { "position", "alarm", "icon", "options" }, raised);
            Assert.Equal(51.6, held.Lat);
            Assert.Equal("Van renamed", held.Name);
            Assert.Equal("25mph", held.SpeedStr);
            Assert.NotNull(held.History);

            raised.Clear();
            held.UpdateDevice(Device(51.6, true, 3, new byte[] { 2 }), false);
            Assert.Empty(raised);
        }

        [Fact]
        public void Map_TellsItsRendererWhatChanged()
        {
            var map = new CMMap();
            var seen = new List<string>();
            map.FencesUpdated += f => seen.Add("fences " + (f?.Count ?? -1));
            map.MapFeaturesUpdated += (traffic, startStop) => seen.Add($"features {traffic} {startStop}");
            map.MapCleared += (s, e) => seen.Add("cleared");

            var fence = new Fence { Name = "Depot", Path = new List<Location> { new Location() } };
            map.AddFence(fence);
            map.RemoveFence(fence);
            map.IsTrafficVisible = true;
            map.IsStartStopOnly = true;
            map.Pins.Add(new CMMarker { Label = "Van" });
            map.Pins.Clear();

            Assert.Equal(new[] { "fences 1", "fences 0", "features True False", "features True True", "cleared" }, seen);
            Assert.Equal(111.3, CMMap.GetDistance(51, 0, 52, 0), 1);
        }
    }
}
