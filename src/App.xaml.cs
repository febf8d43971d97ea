/*
 * Loads static content and, when credentials are stored in Settings, logs in again through the web
 * service during construction, placing the returned user in SharedData; LogOff clears both so
 * later starts skip the login.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GPSTracking.Common;
using GPSTracking.Models;
using GPSTracking.Services;
using GoogleApiClass;

namespace GPSTracking
{
    public partial class App : Application
    {
        public const string DataContextUpdatedMessage = "DataContextUpdated";
        const string _scriptExecuteMessage = "ExecuteScript";
        StaticContentService _staticContentService = new StaticContentService();

        public App()
        {
            InitializeComponent();

            _staticContentService.LoadRelatedContent();

            ReLogin();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

        public void ReLogin()
        {
            if (!string.IsNullOrEmpty(Settings.UserName))
            {
                UserService userService = new UserService();
                User loginUser = userService.WebServiceLogin(Settings.UserName, Settings.Password);
                // A null result leaves the current user and the stored credentials unchanged.
                if (loginUser != null)
                {
                    SharedData.CurrentUser = loginUser;
                    SharedData.CurrentUser.Save();
                }
            }
        }

        /// <summary>
        /// With UserName cleared, the check in ReLogin fails, so the next ReLogin does nothing.
        /// </summary>
        public void LogOff()
        {
            SharedData.CurrentUser = null;
            Settings.UserName = null;
            Settings.Password = null;
        }
    }
}
