/*
 * Shows an EntryPopup as a native alert dialog and reports the outcome back to the popup object. A
 * MessagePopup gets its text, a switch and a single OK button, which passes the switch state to
 * OnMessageClosed. Any other popup gets an editable text field with OK and Cancel, and each button
 * passes its name and the current text to OnPopupClosed.
 */
using System;
using Android.App;
using Android.Widget;
using GPSTracking;
using Xamarin.Forms;

[assembly: Dependency(typeof(GPSTracking.Droid.EntryPopupLoader))]
namespace GPSTracking.Droid
{
    public class EntryPopupLoader : IEntryPopupLoader
    {
        public void ShowPopup(EntryPopup popup)
        {

            var builder = new AlertDialog.Builder(Forms.Context); ;

            if (popup is MessagePopup)
            {
                var layout = new LinearLayout(Forms.Context)
                {
                    Orientation = Orientation.Vertical
                };
                var textView = new TextView(Forms.Context)
                {
                    Text = popup.Text
                };
                var dontShowSwitch = new Android.Widget.Switch(Forms.Context)
                {
                    Text = "Don't show this again"
                };
                layout.SetPadding(50, 30, 50, 30);
                layout.AddView(textView);
                layout.AddView(dontShowSwitch);
                builder.SetView(layout);
                builder.SetTitle(popup.Title);

                // The switch's state is read when OK is tapped, not when the dialog is built.
                builder.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    (popup as MessagePopup).OnMessageClosed(new MessagePopupClosedArgs() { DontShow = dontShowSwitch.Checked });
                });
            }
            else
            {
                var edit = new EditText(Forms.Context)
                {
                    Text = popup.Text
                };
                edit.SetPadding(50, 30, 50, 30);
                IntPtr JavaTextView = Android.Runtime.JNIEnv.FindClass(typeof(TextView));
                Android.Runtime.JNIEnv.DeleteGlobalRef(JavaTextView);

                // The entry dialog can't be dismissed with back or an outside tap, so it closes
                // only through OK or Cancel, and each of them reports.
                builder.SetCancelable(false);
                builder.SetView(edit);
                builder.SetTitle(popup.Title);

                builder.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    popup.OnPopupClosed(new EntryPopupClosedArgs() { Button = "OK", Text = edit.Text });
                });

                builder.SetNegativeButton("Cancel", (senderAlert, args) =>
                {
                    // Cancel still reports the edited text, and callers tell the outcomes apart by
                    // Button.
                    popup.OnPopupClosed(new EntryPopupClosedArgs() { Button = "Cancel", Text = edit.Text });
                });

            }


            builder.Show();
        }
    }
}
