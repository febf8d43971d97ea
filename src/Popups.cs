using System;
using Xamarin.Forms;

namespace GPSTracking
{
    public class EntryPopupClosedArgs : EventArgs
    {
        public string Button { get; set; }
        public string Text { get; set; }
    }

    public class MessagePopupClosedArgs : EventArgs
    {
        public bool DontShow { get; set; }
    }

    /// <summary>
    /// A native popup asking for one line of text; the platform's IEntryPopupLoader shows it.
    /// </summary>
    public class EntryPopup
    {
        public event EventHandler<EntryPopupClosedArgs> PopupClosed;

        public EntryPopup(string Title, string Text)
        {
            this.Title = Title;
            this.Text = Text;
        }

        public string Title { get; set; }
        public string Text { get; set; }

        public void Show()
        {
            DependencyService.Get<IEntryPopupLoader>().ShowPopup(this);
        }

        public void OnPopupClosed(EntryPopupClosedArgs e)
        {
            PopupClosed?.Invoke(this, e);
        }
    }

    /// <summary>
    /// A native popup showing a message with a "don't show this again" choice.
    /// </summary>
    public class MessagePopup : EntryPopup
    {
        public event EventHandler<MessagePopupClosedArgs> MessageClosed;

        public MessagePopup(string Title, string Text) : base(Title, Text)
        {
        }

        public void OnMessageClosed(MessagePopupClosedArgs e)
        {
            MessageClosed?.Invoke(this, e);
        }
    }
}
