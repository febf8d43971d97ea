// Stand-in for Android.App: activities, the application context, services with foreground
// notifications, notification channels, pending intents, AlertDialog and the manifest attributes.
// Dialogs the app shows and notifications it posts are recorded in AndroidStandIn.Phone.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using AndroidStandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
    }

    public class Application : Context
    {
        public static Context Context => Phone.AppContext;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        public Views.LayoutInflater LayoutInflater => new Views.LayoutInflater(this);

        public bool IsFinishing { get; private set; }

        // What Android does to start the activity.
        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void Finish()
        {
            // Only the flag is set here; no OnPause, OnStop or OnDestroy follows, unlike Android,
            // where finishing an activity runs those callbacks.
            IsFinishing = true;
        }

        // The person grants every permission asked for; the answer arrives after the caller returns.
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // Every permission comes back Granted without asking anyone, unlike Android, where the
            // user may deny it.
            var granted = permissions.Select(p => Content.PM.Permission.Granted).ToArray();
            Phone.Ui.Post(() => OnRequestPermissionsResult(requestCode, permissions, granted));
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults)
        {
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : Context
    {
        int mForegroundId = -1;

        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public void StartForeground(int id, Notification notification)
        {
            mForegroundId = id;
            Phone.Notifications.Shown[id] = notification;
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification)
                Phone.Notifications.Shown.Remove(mForegroundId);
            mForegroundId = -1;
        }
    }

    public enum NotificationImportance
    {
        Default = 3,
        High = 4
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            // The name and importance are dropped and only the id is kept, unlike Android, which
            // stores both on the channel.
            Id = id;
        }

        public string Id { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        // The notifications on the status bar, by id.
        public SortedDictionary<int, Notification> Shown { get; } = new SortedDictionary<int, Notification>();

        // Channels only group notifications in the phone's settings, which this phone has none of.
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string ContentText { get; private set; }

        public class Builder
        {
            readonly Notification mNotification = new Notification();

            public Builder(Context context)
            {
            }

            public Builder(Context context, string channelId)
            {
            }

            public Builder SetContentText(string text)
            {
                mNotification.ContentText = text;
                return this;
            }

            // The status bar here shows only the text: no icon, no tap, nothing to swipe away.
            public Builder SetSmallIcon(int icon)
            {
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                return this;
            }

            public Notification Build()
            {
                // Each Build hands back the same Notification object, so a later setter also
                // changes a notification already built, unlike Android, which builds a new one
                // each time.
                return mNotification;
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The context, intent and flags are ignored, and the result launches nothing, unlike
            // Android, where sending it starts the activity.
            return new PendingIntent();
        }
    }

    public class AlertDialog : Java.Lang.Object
    {
        string mTitle;
        Views.View mView;
        bool mCancelable = true;
        readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> mButtons = new List<(string, int, EventHandler<DialogClickEventArgs>)>();

        public class Builder
        {
            readonly AlertDialog mDialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                mDialog.mTitle = title;
                return this;
            }

            public Builder SetView(Views.View view)
            {
                mDialog.mView = view;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                mDialog.mCancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                mDialog.mButtons.Add((text, -1, handler));
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                mDialog.mButtons.Add((text, -2, handler));
                return this;
            }

            public AlertDialog Show()
            {
                var views = mDialog.mView == null ? new List<Views.View>() : mDialog.mView.Tree().ToList();
                var edit = views.OfType<Widget.EditText>().FirstOrDefault();
                var toggle = views.OfType<Widget.Switch>().FirstOrDefault();
                Phone.Dialogs.Add(new Dialog
                {
                    Kind = "dialog",
                    Title = mDialog.mTitle,
                    Message = string.Join("\n", views.OfType<Widget.TextView>().Where(v => !(v is Widget.EditText) && !(v is Widget.Button)).Select(v => v.Text)),
                    Buttons = mDialog.mButtons.Select(b => b.Text).ToList(),
                    Cancelable = mDialog.mCancelable,
                    GetField = edit == null ? (Func<string>)null : () => edit.Text,
                    SetField = edit == null ? (Action<string>)null : t => edit.Text = t,
                    SwitchText = toggle?.Text,
                    GetSwitch = toggle == null ? (Func<bool>)null : () => toggle.Checked,
                    SetSwitch = toggle == null ? (Action<bool>)null : v => toggle.Checked = v,
                    OnAnswer = answer =>
                    {
                        var button = mDialog.mButtons.FirstOrDefault(b => b.Text == answer);
                        button.Handler?.Invoke(mDialog, new DialogClickEventArgs(button.Which));
                    }
                });
                return mDialog;
            }
        }
    }
}
