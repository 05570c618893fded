// Stand-in for the Android platform: views, layout inflation, adapters, RecyclerView, dialogs and
// AppCompat, as far as GarbyAndTidy calls them. Views keep their state; nothing is drawn.
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.App;
using Android.Runtime;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text) => Text = text;
        public string Text { get; }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public ColorFilter ColorFilter { get; private set; }
        public void SetColorFilter(ColorFilter colorFilter) => ColorFilter = colorFilter;
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class View : Java.Lang.Object
    {
        public class LayoutChangeEventArgs : EventArgs { }

        internal readonly List<View> Children = new();
        internal View Parent;
        internal object Tag;
        internal string Kind => GetType().Name;

        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public int MinimumHeight { get; private set; }
        public Drawable Background { get; } = new Drawable();
        public Color BackgroundColor { get; private set; }

        public event EventHandler Click;
        /// <summary>
        /// This stub never raises LayoutChange, unlike the platform, which raises it when a layout
        /// pass changes the view's bounds.
        /// </summary>
        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;
        public void SetBackgroundColor(Color color) => BackgroundColor = color;
        public T FindViewById<T>(int id) where T : View => (T)Find(this, id);

        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);

        internal void Add(View child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        internal static IEnumerable<View> Descendants(View root)
        {
            if (root is null)
                yield break;
            yield return root;
            foreach (var child in root.Children.ToList())
                foreach (var view in Descendants(child))
                    yield return view;
        }

        internal static View Find(View root, int id) => Descendants(root).FirstOrDefault(v => v.Id == id);

        internal bool Shown => Visibility == ViewStates.Visible && (Parent is null || Parent.Shown);
    }

    public class ViewGroup : View { }

    /// <summary>Builds views from the app's Resources/layout/NAME.xml.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly XNamespace _android = "http://schemas.android.com/apk/res/android";

        public static LayoutInflater FromContext(Context context) => new LayoutInflater();

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var name = AndroidHost.Resources.NameOf("Layout", resource) ?? throw new InvalidOperationException("No layout resource #0x" + resource.ToString("x"));
            var view = Build(XDocument.Load(System.IO.Path.Combine(AndroidHost.AppFolder, "Resources", "layout", name + ".xml")).Root);
            // With attachToRoot and a root, the platform returns the root, but this stub still
            // returns the inflated view.
            if (attachToRoot && root is not null)
                root.Add(view);
            return view;
        }

        private static View Build(XElement element)
        {
            var kind = element.Name.LocalName.Split('.').Last();
            // Only these tags inflate here; include, merge and any other class name throw, while
            // the platform inflates any View class it can load.
            View view = kind switch
            {
                "LinearLayout" or "RelativeLayout" or "FrameLayout" or "ScrollView" => new ViewGroup(),
                "View" => new View(),
                "TextView" => new TextView(),
                "EditText" => new EditText(),
                "Button" => new Button(),
                "ImageButton" => new ImageButton(),
                "ImageView" => new ImageView(),
                "WebView" => new Android.Webkit.WebView(),
                "Spinner" => new Spinner(),
                "ListView" => new ListView(),
                "RecyclerView" => new RecyclerView(),
                _ => throw new InvalidOperationException("Binary XML: Error inflating class " + element.Name.LocalName)
            };
            string Attr(string name) => (string)element.Attribute(_android + name);
            if (Attr("id") is { } id)
                view.Id = AndroidHost.Resources.GetIdentifier(id.Substring(id.IndexOf('/') + 1), "id", null);
            view.Visibility = Attr("visibility") switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
            view.Enabled = Attr("enabled") != "false";
            if (view is TextView text)
            {
                text.Text = Resolve(Attr("text")) ?? string.Empty;
                text.Hint = Resolve(Attr("hint"));
            }
            if (view is ImageView image && Attr("src") is { } src)
                image.SetImageResource(AndroidHost.Resources.GetIdentifier(src.Substring(src.IndexOf('/') + 1), src.Substring(1, src.IndexOf('/') - 1), null));
            foreach (var child in element.Elements())
                view.Add(Build(child));
            return view;
        }

        private static string Resolve(string value) =>
            value is not null && value.StartsWith("@string/") ? AndroidHost.Resources.GetString(AndroidHost.Resources.GetIdentifier(value.Substring(8), "string", null)) : value;
    }
}

namespace Android.Webkit
{
    public class WebView : View
    {
        /// <summary>The page's HTML, as the view would render it.</summary>
        public string Html { get; private set; }

        public void LoadData(string data, string mimeType, string encoding) =>
            Html = encoding == "base64" ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data)) : data;

        internal string PageText => Regex.Replace(System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Html ?? "", "<(script|style|head)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " ")), "\\s+", " ").Trim();
    }
}

namespace Android.Widget
{
    public class TextView : View
    {
        public enum BufferType { Normal }

        private string _text = string.Empty;

        public string Text
        {
            get => _text;
            set
            {
                _text = value ?? string.Empty;
                TextChanged?.Invoke(this, new TextChangedEventArgs(_text));
            }
        }

        public string Hint { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public void SetText(string text, BufferType type) => Text = text;
        public void SetText(int resId) => Text = AndroidHost.Resources.GetString(resId);
        public void SetText(int resId, BufferType type) => SetText(resId);
        public void SetHint(int resId) => Hint = AndroidHost.Resources.GetString(resId);
    }

    public class EditText : TextView { }

    public class Button : TextView { }

    public class ImageView : View
    {
        /// <summary>The image resource's name, or the bitmap's size, or null.</summary>
        internal string Image { get; private set; }
        public Bitmap Bitmap { get; private set; }

        public void SetImageBitmap(Bitmap bm)
        {
            Bitmap = bm;
            Image = bm is null ? null : bm.Width + "x" + bm.Height;
        }

        public void SetImageResource(int resId)
        {
            Bitmap = null;
            // An unknown id throws here, while the platform's ImageView logs a warning and shows
            // no image.
            Image = AndroidHost.Resources.NameOf("Drawable", resId) ?? AndroidHost.Resources.NameOf("Mipmap", resId)
                ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + resId.ToString("x"));
        }
    }

    public class ImageButton : ImageView { }

    public class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position) => Position = position;
            public int Position { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position) => Position = position;
            public int Position { get; }
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        string GetText(int position);
    }

    /// <summary>Shows each item through its ToString, as the platform's simple rows do.</summary>
    public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
    {
        private readonly IList<T> _objects;

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) => _objects = objects;

        public int Count => _objects.Count;
        public T GetItem(int position) => _objects[position];
        string IListAdapter.GetText(int position) => _objects[position]?.ToString();
    }

    public class ListView : AdapterView
    {
        public IListAdapter Adapter { get; set; }
        public event EventHandler<ItemClickEventArgs> ItemClick;
        internal void PerformItemClick(int position) => ItemClick?.Invoke(this, new ItemClickEventArgs(position));
    }

    public class Spinner : AdapterView
    {
        private IListAdapter _adapter;

        public IListAdapter Adapter
        {
            get => _adapter;
            set
            {
                _adapter = value;
                // Setting an adapter selects 0 here even when it is empty and raises no
                // ItemSelected, while the platform's Spinner reports an empty adapter as -1 and
                // raises ItemSelected for the first selection after layout.
                SelectedItemPosition = 0;
            }
        }

        public int SelectedItemPosition { get; private set; }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        /// <summary>A change of selection is reported to ItemSelected.</summary>
        public void SetSelection(int position)
        {
            if (_adapter is null || position < 0 || position >= _adapter.Count || position == SelectedItemPosition)
                return;
            SelectedItemPosition = position;
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));
        }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    public class LinearLayoutManager : Java.Lang.Object
    {
        public LinearLayoutManager(Context context) { }
    }

    /// <summary>Binds every row of its adapter when the adapter is set or notified.</summary>
    public class RecyclerView : ViewGroup
    {
        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView) => ItemView = itemView;
            public View ItemView { get; }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal RecyclerView Owner;
            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public void NotifyDataSetChanged() => Owner?.Bind();
            /// <summary>
            /// These rebind every row whatever range is given, while the platform rebinds only the
            /// rows named.
            /// </summary>
            public void NotifyItemInserted(int position) => Owner?.Bind();
            public void NotifyItemRangeChanged(int positionStart, int itemCount) => Owner?.Bind();
            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Owner?.Bind();
        }

        private Adapter _adapter;

        /// <summary>
        /// The layout manager is ignored and rows bind without one, while the platform's
        /// RecyclerView shows nothing until a layout manager is set.
        /// </summary>
        public void SetLayoutManager(LinearLayoutManager layout) { }

        public void SetAdapter(Adapter adapter)
        {
            _adapter = adapter;
            // A null adapter throws here, though the platform accepts null to clear the list.
            adapter.Owner = this;
            Bind();
        }

        private void Bind()
        {
            var rows = new List<ViewHolder>();
            for (var i = 0; i < _adapter.ItemCount; i++)
                rows.Add(i < Children.Count && Children[i].Tag is ViewHolder h ? h : _adapter.OnCreateViewHolder(this, 0));
            Children.Clear();
            for (var i = 0; i < rows.Count; i++)
            {
                rows[i].ItemView.Tag = rows[i];
                Add(rows[i].ItemView);
                _adapter.OnBindViewHolder(rows[i], i);
            }
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }

    /// <summary>A dialog of an activity; the host shows the newest one and clicks its buttons.</summary>
    public class AlertDialog : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly AlertDialog _dialog;

            /// <summary>
            /// The context must be an Activity here or the cast throws, whereas the platform's
            /// builder takes any Context.
            /// </summary>
            public Builder(Context context) => _dialog = new AlertDialog { Owner = (Activity)context };

            public Builder SetTitle(string title) { _dialog.Title = title; return this; }
            public Builder SetMessage(string message) { _dialog.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.Buttons.Add((text, handler)); return this; }

            public AlertDialog Show()
            {
                _dialog.Owner.Dialogs.Add(_dialog);
                return _dialog;
            }
        }

        internal Activity Owner;
        internal readonly List<(string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons = new();
        public string Title { get; private set; }
        public string Message { get; private set; }
        public bool Cancelable { get; private set; } = true;

        public void Dismiss() => Owner.Dialogs.Remove(this);

        internal void Press(string text)
        {
            var button = Buttons.FirstOrDefault(b => b.Text == text);
            if (button.Text is null)
                throw new InvalidOperationException("The dialog has no button " + text);
            // The dialog is dismissed before the handler runs here, while the platform calls the
            // handler first and then dismisses.
            Dismiss();
            button.Handler?.Invoke(this, new DialogClickEventArgs(-1));
        }
    }
}
