/*
 * Lists a device's camera channels and plays the chosen channel's stream in a LibVLC view.
 * LoadPage hooks up the tap handlers and subscribes to the API's StreamAvailable event. It then
 * fills the list once the cameras are fetched and starts a one-second poll that runs while mLoaded
 * is true. Picking a channel either plays it at once or asks the API to start it; the
 * StreamAvailable notice then builds a new player, or tears playback down when that stream has
 * finished. MediaPlayer_Playing reveals the video, and ContentPage_Disappearing ends the poll and
 * stops playback.
 */
using LibVLCSharp.Shared;

using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraPage : ContentPage
    {
        private int mDevice;
        /// <summary>
        /// Set true on load and false when the page disappears; the poll timer keeps running only
        /// while it is true.
        /// </summary>
        private bool mLoaded;
        /// <summary>
        /// Created on the first stream and reused by every later player on this page.
        /// </summary>
        private LibVLC mLibVLC;

        public CameraPage(int Device = 0)
        {
            InitializeComponent();

            // LoadPage is async void, so the constructor returns before the cameras are fetched,
            // and the list stays empty until that await completes.
            LoadPage();
        }

        public async void LoadPage()
        {
            TapGestureRecognizer Tap;

            try
            {
                this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

                mLoaded = true;

                Tap = new TapGestureRecognizer();
                Tap.Tapped += Back_Tapped;
                imgBack.GestureRecognizers.Add(Tap);

                Tap = new TapGestureRecognizer();
                Tap.Tapped += Menu_Tapped;
                imgMenu.GestureRecognizers.Add(Tap);

                // Removed again when the page disappears, so a closed page starts no player.
                App.Api.StreamAvailable += Api_StreamAvailable;

                // The list is filled only when the fetch reports success; on false it is left as
                // it was.
                bool Result = await App.Api.GetDeviceCameras();

                if (Result == true)
                {
                    lvwCameras.Items = App.Api.SelectedDevice.Camera.Channels;
                }

                // The callback's return value decides whether the timer repeats. After mLoaded
                // turns false, the next tick still polls once, then returns false and the timer
                // ends.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    App.Api.GetDeviceCameras();

                    if (!mLoaded)
                    {
                        Console.WriteLine("Camera poll finished");
                    }

                    return mLoaded;
                });
            }
            catch (Exception Ex)
            {
                App.Api.ErrorHandler(Ex.GetType().ToString() + " " + Ex.Message);
            }
        }

        /// <summary>
        /// Handles the API's notice for a channel. A channel not found in the selected device is
        /// ignored. With StreamFinished set, playback is cleared; otherwise the channel's
        /// FullStream is started on a new player.
        /// </summary>
        private async void Api_StreamAvailable(int Channel, bool StreamFinished = false)
        {
            Media _vlcMedia;

            ChannelModel Selected = null;
            ChannelModel Current = null;

            try
            {
                Loading.IsRunning = true;

                Selected = App.Api.SelectedDevice.Camera.Channels.Find(x => x.CamID == Channel);

                if (Selected != null)
                {
                    if (StreamFinished)
                    {
                        if (lvwCameras.SelectedItem is ChannelModel)
                        {
                            Current = lvwCameras.SelectedItem as ChannelModel;
                        }

                        // A finished notice for a channel other than the one selected in the list
                        // leaves the current video alone.
                        if (Current != null && Current.CamID == Channel)
                        {
                            if (vlcStream.MediaPlayer != null && vlcStream.MediaPlayer.State != VLCState.Stopped)
                            {
                                vlcStream.MediaPlayer.Stop();
                            }

                            lvwCameras.SelectedItem = null;
                            vlcStream.IsVisible = false;
                            lblStatus.IsVisible = false;
                        }

                        Loading.IsRunning = false;
                        return;
                    }

                    if (vlcStream.MediaPlayer != null)
                    {
                        // While a player is still opening, the notice is dropped, so no second
                        // player is started over it.
                        if (vlcStream.MediaPlayer.State == VLCState.Opening)
                        {
                            return;
                        }

                        if (vlcStream.MediaPlayer.State != VLCState.Stopped)
                        {
                            vlcStream.MediaPlayer.Stop();
                        }
                    }

                    // Each new stream gets a fresh MediaPlayer on the page's one LibVLC instance.
                    // The previous player, stopped above, is released with its Playing handler
                    // once the view holds the new one.
                    Core.Initialize();

                    if (mLibVLC == null)
                    {
                        mLibVLC = new LibVLC();
                    }

                    // FromLocation takes FullStream as a location to open rather than as a local
                    // file path.
                    _vlcMedia = new Media(mLibVLC, Selected.FullStream, FromType.FromLocation);

                    MediaPlayer PrevPlayer = vlcStream.MediaPlayer;
                    vlcStream.MediaPlayer = new MediaPlayer(mLibVLC);

                    if (PrevPlayer != null)
                    {
                        PrevPlayer.Playing -= MediaPlayer_Playing;
                        PrevPlayer.Dispose();
                    }

                    // Only the current player is hooked, so Playing reveals the view for the
                    // newest stream alone.
                    vlcStream.MediaPlayer.Playing += MediaPlayer_Playing;

                    // The player holds its own reference to the media.
                    vlcStream.MediaPlayer.Play(_vlcMedia);
                    _vlcMedia.Dispose();
                }
            }
            catch (Exception ex)
            {
                lblStatus.IsVisible = false;
                Loading.IsRunning = false;
                App.Api.ErrorHandler(ex.GetType().ToString() + " " + ex.Message);
            }
        }

        private void MediaPlayer_Playing(object sender, EventArgs e)
        {
            try
            {
                // LibVLC raises Playing on its own thread, so the control updates are moved to the
                // main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    //
                    // Video Loaded successfulyy
                    //
                    lblStatus.IsVisible = false;
                    Loading.IsRunning = false;

                    vlcStream.IsVisible = true;
                });
            }
            catch (Exception ex)
            {

            }
        }

        private void Menu_Tapped(object sender, EventArgs e)
        {
            // Shows or hides the channel menu; choosing a channel also hides it.
            grdMenu.IsVisible = !grdMenu.IsVisible;
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Stops any current video first. A channel with Status 1 is played at once through
        /// Api_StreamAvailable. Any other channel asks the API to start its stream, and on success
        /// gets Status 2 while it waits for the StreamAvailable notice.
        /// </summary>
        private async void LvwCameras_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ChannelModel Selected;

            try
            {
                grdMenu.IsVisible = false;
                Loading.IsRunning = true;

                lblStatus.IsVisible = true;
                vlcStream.IsVisible = false;

                await StopVideo();

                // With no ChannelModel selected, the video stays stopped and the status label
                // stays shown.
                if (lvwCameras.SelectedItem is ChannelModel)
                {
                    Selected = lvwCameras.SelectedItem as ChannelModel;

                    if (Selected.Status == 1)
                    {
                        Api_StreamAvailable(Selected.CamID);

                        return;
                    }

                    bool Result = await App.Api.StartCameraStream(Selected.CamID);

                    if (Result == true)
                    {
                        Selected.Status = 2;
                    }
                }
            }
            catch (Exception ex)
            {
                lblStatus.IsVisible = false;
                Loading.IsRunning = false;
                App.Api.ErrorHandler(ex.GetType().ToString() + " " + ex.Message);
            }
        }

        private async Task StopVideo()
        {
            try
            {
                // The player is stopped but not disposed; Api_StreamAvailable disposes it when it
                // swaps in the next one.
                if (vlcStream.MediaPlayer != null && vlcStream.MediaPlayer.State != VLCState.Stopped)
                {
                    vlcStream.MediaPlayer.Stop();
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            try
            {
                // The poll ends on its next tick. Removing the handler and stopping the player
                // leave nothing playing behind the closed page.
                mLoaded = false;
                App.Api.StreamAvailable -= Api_StreamAvailable;

                if (vlcStream.MediaPlayer != null && vlcStream.MediaPlayer.State != VLCState.Stopped)
                {
                    vlcStream.MediaPlayer.Stop();
                }
            }
            catch (Exception ex)
            {

            }
        }
    }
}
