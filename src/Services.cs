/*
 * Declares the callback signatures that the app's services use to report location, debug text,
 * other users, streams, fences, on/off state and setting changes. It also declares the interfaces
 * that each platform implements for beacon advertising, the device's own location, entry popups
 * and display height.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GPSTracking
{
    public delegate void CurrentLocationChangedHandler(Coordinates Location);
    public delegate void DebugMessageHandler(string Message);
    public delegate void OtherUsersHandler(List<AppUSerLocations> Users);
    /// <summary>
    /// StreamFinished defaults to false, so callers that pass only a channel signal that more of
    /// the stream is available.
    /// </summary>
    public delegate void StreamAvailableHandler(int Channel, bool StreamFinished = false);
    public delegate void FencesUpdatedHandler(List<Fence> Fences);
    public delegate void EnabledEventHandler(bool Enabled);
    public delegate void SettingChangedHandler(int Mode, BaseModel Setting);

    /// <summary>
    /// Advertises the phone as a BLE beacon; the platform supplies it.
    /// </summary>
    public interface IBle
    {
        int AdvertisingMode { get; set; }
        int PowerLevel { get; set; }
        bool IsAdvertising { get; }
        void Start(string UID, int Major, int Minor);
        /// <summary>
        /// FullStop defaults to false; callers that omit it ask for the plain stop.
        /// </summary>
        void Stop(bool FullStop = false);
    }

    /// <summary>
    /// The phone's own location; the platform supplies it.
    /// </summary>
    public interface ILocation
    {
        Task<Coordinates> MyLocation();
        bool StopMyLocation();
    }

    public interface IEntryPopupLoader
    {
        void ShowPopup(EntryPopup Popup);
    }

    public interface IDeviceDisplay
    {
        int GetDisplayHeightInches();
    }
}
