/*
 * Holds one camera's settings and channels as read with Newtonsoft.Json, with the channel list
 * taken from the "camerainfo" key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GPSTracking
{
    public class CameraModel
    {
        public string Name
        {
            get
            {
                // Name is computed on each read, so CameraRowID 3 gives "Camera 3".
                return "Camera " + CameraRowID.ToString();
            }
        }
        public int CameraRowID { get; set; }
        public int NumberofCameras { get; set; }

        public bool LiveStreamEnabled { get; set; }
        public bool FileSystemDownloadEnabled { get; set; }
        public int Settings { get; set; }
        [JsonProperty("camerainfo")]
        public List<ChannelModel> Channels { get; set; }
    }
}
