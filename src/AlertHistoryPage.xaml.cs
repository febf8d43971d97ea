/*
 * Lists the selected device's messages between two picked dates, starting with the last seven days
 * up to today, and reloads whenever either date changes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GPSTracking
{
    /// <summary>
    /// The messages sent for the selected device over a range of days.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertHistoryPage : ContentPage
    {
        /// <summary>
        /// True while the constructor sets the starting dates, so the date events those assignments
        /// raise do not start loads before the single GetMessages call.
        /// </summary>
        private bool mLoading = true;

        public AlertHistoryPage()
        {
            InitializeComponent();

            TapGestureRecognizer lTap = new TapGestureRecognizer();
            lTap.Tapped += Back_Tapped;
            imgBack.GestureRecognizers.Add(lTap);

            lblTitle.Text = App.Api.SelectedDevice.Name;
            dtpTo.Date = DateTime.Today;
            dtpFrom.Date = DateTime.Today.AddDays(-7);
            mLoading = false;

            GetMessages();
        }

        private async void GetMessages()
        {
            try
            {
                Loading.IsRunning = true;
                List<UserMessagesObj> lMessages = await App.Api.GetUserMessages(App.Api.SelectedDevice, dtpFrom.Date, dtpTo.Date);
                lvwMessages.ItemsSource = lMessages;
                // The empty label shows only for an empty list; a null result leaves the list
                // empty and the label hidden.
                lblNone.IsVisible = lMessages != null && lMessages.Count == 0;
            }
            finally
            {
                // The spinner stops even when the request throws; the exception itself is not
                // caught here.
                Loading.IsRunning = false;
            }
        }

        private void Dates_Selected(object sender, DateChangedEventArgs e)
        {
            if (!mLoading)
            {
                GetMessages();
            }
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
        }
    }
}
