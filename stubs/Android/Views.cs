// Stand-in for Android.Views and Android.Widget: the views, adapters and the layout inflater the
// head uses. LayoutInflater builds views from the head's Resources/layout/*.xml (copied beside the
// program), naming ids through the head's Resource class as aapt numbered them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidStandIn;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        /// <summary>
        /// Starts at 0 here, where Android's default id is View.NO_ID (-1).
        /// </summary>
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public Color? BackgroundColor { get; private set; }

        // This view and every view inside it, in layout order.
        public virtual IEnumerable<View> Tree()
        {
            yield return this;
        }

        // Only a row's background colour is printed; padding and drawn backgrounds are not kept.
        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        /// <summary>
        /// The drawable is dropped here, unlike Android, which makes it the view's background;
        /// BackgroundColor keeps any earlier colour.
        /// </summary>
        public void SetBackground(Drawable background)
        {
        }

        /// <summary>
        /// Also ignored, unlike Android, which sets the drawable as the view's background.
        /// </summary>
        public void SetBackgroundDrawable(Drawable background)
        {
        }

        public T FindViewById<T>(int id) where T : View
        {
            return Tree().FirstOrDefault(v => v.Id == id) as T;
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> mChildren = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        /// <summary>
        /// There is no parent check here, unlike Android, which throws IllegalStateException for a
        /// child that already has a parent.
        /// </summary>
        public void AddView(View child)
        {
            mChildren.Add(child);
        }

        public override IEnumerable<View> Tree()
        {
            yield return this;
            foreach (var child in mChildren)
                foreach (var view in child.Tree())
                    yield return view;
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context mContext;

        public LayoutInflater(Context context)
        {
            mContext = context;
        }

        public View Inflate(int resource, ViewGroup root)
        {
            // An id that is not a layout throws ArgumentException here, where Android throws
            // Resources.NotFoundException.
            string name = Phone.ResourceName("Layout", resource) ?? throw new ArgumentException("Resource ID #0x" + resource.ToString("x") + " is no layout");
            var xml = XDocument.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml"));
            var view = Build(xml.Root);
            if (root == null)
                return view;
            root.AddView(view);
            return root;
        }

        View Build(XElement element)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            string text = (string)element.Attribute(android + "text");
            View view;
            switch (element.Name.LocalName)
            {
                case "TextView": view = new Widget.TextView(mContext) { Text = text }; break;
                case "EditText": view = new Widget.EditText(mContext) { Text = text }; break;
                case "Button": view = new Widget.Button(mContext) { Text = text }; break;
                case "Switch": view = new Widget.Switch(mContext) { Text = text }; break;
                case "ImageView": view = new Widget.ImageView(mContext); break;
                case "Spinner": view = new Widget.Spinner(mContext); break;
                case "ListView": view = new Widget.ListView(mContext); break;
                case "LinearLayout":
                    view = new Widget.LinearLayout(mContext) { Orientation = (string)element.Attribute(android + "orientation") == "vertical" ? Widget.Orientation.Vertical : Widget.Orientation.Horizontal };
                    break;
                // An unknown tag becomes a plain View or ViewGroup here, where Android fails to
                // inflate it; only the text, orientation, id and visibility attributes are read.
                default: view = element.HasElements ? new ViewGroup(mContext) : new View(mContext); break;
            }
            string id = (string)element.Attribute(android + "id");
            if (id != null)
                view.Id = Phone.ResourceId("Id", id.Substring(id.IndexOf('/') + 1));
            switch ((string)element.Attribute(android + "visibility"))
            {
                case "gone": view.Visibility = ViewStates.Gone; break;
                case "invisible": view.Visibility = ViewStates.Invisible; break;
            }
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Build(child));
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }
        public Color TextColor { get; private set; }

        public void SetTextColor(Color color)
        {
            TextColor = color;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context)
        {
        }

        public bool Checked { get; set; }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public int ResourceId { get; private set; }
        public Bitmap Bitmap { get; private set; }

        public void SetImageResource(int resId)
        {
            ResourceId = resId;
            Bitmap = null;
        }

        public void SetImageBitmap(Bitmap bitmap)
        {
            Bitmap = bitmap;
            ResourceId = 0;
        }
    }

    public interface IAdapter
    {
        int Count { get; }
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        // The list asks the adapter again whenever it is drawn, so there is nothing to redo here.
        public void NotifyDataSetChanged()
        {
        }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context mContext;
        readonly IList<T> mObjects;

        /// <summary>
        /// textViewResourceId is ignored here; Android inflates that layout for each row.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
        {
            mContext = context;
            mObjects = objects;
        }

        public override T this[int position] => mObjects[position];

        public override int Count => mObjects.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // convertView is never reused, unlike Android's ArrayAdapter, which recycles a view
            // that is passed in.
            return new TextView(mContext) { Text = mObjects[position]?.ToString() };
        }

        /// <summary>
        /// Ignored here; Android inflates this layout for the drop-down rows.
        /// </summary>
        public void SetDropDownViewResource(int resource)
        {
        }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context)
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }

    // Like Android, a spinner reports its selection after the layout pass, and only a change.
    public class Spinner : AdapterView
    {
        ISpinnerAdapter mAdapter;
        int mReported = -1;
        bool mDisposed;

        public Spinner(Context context) : base(context)
        {
        }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public int SelectedItemPosition { get; private set; } = -1;

        public ISpinnerAdapter Adapter
        {
            get
            {
                return mAdapter;
            }
            set
            {
                mAdapter = value;
                mReported = -1;
                SelectedItemPosition = -1;
                SetSelection(value != null && value.Count > 0 ? 0 : -1);
            }
        }

        public void SetSelection(int position)
        {
            SelectedItemPosition = mAdapter != null && position >= 0 && position < mAdapter.Count ? position : SelectedItemPosition;
            Phone.Ui.Post(() =>
            {
                if (!mDisposed && SelectedItemPosition >= 0 && SelectedItemPosition != mReported)
                {
                    mReported = SelectedItemPosition;
                    ItemSelected?.Invoke(this, new ItemSelectedEventArgs(SelectedItemPosition));
                }
            });
        }

        // Like a spinner leaving its window, a disposed one drops the selection it has not yet reported.
        protected override void Dispose(bool disposing)
        {
            mDisposed = true;
            base.Dispose(disposing);
        }
    }

    public class ListView : AdapterView
    {
        readonly List<View> mHeaders = new List<View>();

        public ListView(Context context) : base(context)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        /// <summary>
        /// Returns the adapter as it was set; Android wraps it in a HeaderViewListAdapter when
        /// header views are present.
        /// </summary>
        public IListAdapter Adapter { get; set; }

        public int HeaderViewsCount => mHeaders.Count;

        /// <summary>
        /// Header views are kept only for HeaderViewsCount, where Android draws them above the
        /// adapter's rows.
        /// </summary>
        public void AddHeaderView(View view)
        {
            mHeaders.Add(view);
        }

        // A tap on the row at this adapter position; Android counts the header rows in.
        public void PerformItemClick(int row)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(row + HeaderViewsCount));
        }
    }
}
