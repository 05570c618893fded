// Stand-in for the Android platform: Java and Android base types, attributes, intents, bundles,
// contexts, preferences and activities, as far as GarbyAndTidy calls them.
using System.Collections.Concurrent;
using System.Text.Json;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }

    public sealed class String : Object
    {
        private readonly string _value;
        public String(string value) => _value = value;
        public override string ToString() => _value;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(File parent, string name) => Path = System.IO.Path.Combine(parent.Path, name);
        public File(string path) => Path = path;
        public string Path { get; }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }

    /// <summary>The platform's own resources that apps name.</summary>
    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003;
            public const int SimpleSpinnerItem = 0x01090008;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Writes nothing and always returns 0, where Android's Log.v writes to the system log and
        /// returns the number of bytes written.
        /// </summary>
        public static int Verbose(string tag, string msg) => 0;
    }
}

namespace Android.Net
{
    /// <summary>A content or web address; content addresses stand for a file of the app.</summary>
    public class Uri : Java.Lang.Object
    {
        private readonly string _text;
        internal string FilePath { get; init; }
        private Uri(string text) => _text = text;
        public static Uri Parse(string text) => new Uri(text);
        internal static Uri ForFile(string authority, string path) => new Uri("content://" + authority + "/" + System.IO.Path.GetFileName(path)) { FilePath = path };
        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { O = 26, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports Tiramisu (33), whatever the machine, so code that checks for older
            /// levels never takes those paths.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    /// <summary>Typed values by key, as activities save their state and intents carry extras.</summary>
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new();

        public void PutString(string key, string value) => Values[key] = value;
        public void PutDouble(string key, double value) => Values[key] = value;
        public void PutBoolean(string key, bool value) => Values[key] = value;
        public void PutInt(string key, int value) => Values[key] = value;
        public string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public double GetDouble(string key, double defaultValue) => Values.TryGetValue(key, out var v) && v is double d ? d : defaultValue;
        public bool GetBoolean(string key, bool defaultValue) => Values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Portrait = 1 }
    public enum Permission { Granted = 0, Denied = -1 }
    [Flags] public enum PackageInfoFlags { MatchDefaultOnly = 0x10000 }

    public class ActivityInfo : Java.Lang.Object
    {
        public string PackageName { get; init; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        public ActivityInfo ActivityInfo { get; init; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The device has one camera app; it answers image captures.</summary>
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) =>
            intent.Action == Android.Provider.MediaStore.ActionImageCapture
                ? new List<ResolveInfo> { new ResolveInfo { ActivityInfo = new ActivityInfo { PackageName = "com.android.camera" } } }
                : new List<ResolveInfo>();
    }
}

namespace Android.Views
{
    public enum SoftInput { AdjustResize = 0x10, AdjustPan = 0x20 }
}

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string Icon { get; set; }
    }

    public class Service : Context { }

    public enum NotificationImportance { Default = 3, High = 4 }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The name and importance are ignored; only the id is kept.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }
        public string Id { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        private readonly List<NotificationChannel> _channels = new();
        /// <summary>
        /// Each call gives a new manager, so created channels live only in that instance. Android
        /// registers channels with the system, where they persist.
        /// </summary>
        public static NotificationManager FromContext(Context context) => new NotificationManager();
        public void CreateNotificationChannel(NotificationChannel channel) => _channels.Add(channel);
    }

    /// <summary>A screen. The host calls its lifecycle on the UI thread.</summary>
    public class Activity : Context
    {
        internal View Content;
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal readonly List<AndroidX.AppCompat.App.AlertDialog> Dialogs = new();

        public Intent Intent { get; set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        /// <summary>Keeps each EditText's text and Spinner's selection by view id.</summary>
        protected internal virtual void OnSaveInstanceState(Bundle outState)
        {
            foreach (var view in View.Descendants(Content))
            {
                if (view is EditText edit && view.Id != 0)
                    outState.PutString("android:view:" + view.Id, edit.Text);
                else if (view is Spinner spinner && view.Id != 0)
                    outState.PutInt("android:view:" + view.Id, spinner.SelectedItemPosition);
            }
        }

        protected internal virtual void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            foreach (var view in View.Descendants(Content).ToList())
            {
                if (view is EditText edit && savedInstanceState.Values.TryGetValue("android:view:" + view.Id, out var text))
                    edit.Text = (string)text;
                else if (view is Spinner spinner && savedInstanceState.Values.TryGetValue("android:view:" + view.Id, out var position))
                    spinner.SetSelection((int)position);
            }
        }

        public virtual void OnBackPressed() => Finish();

        public void SetContentView(int layoutResId) => Content = LayoutInflater.FromContext(this).Inflate(layoutResId, null, false);

        public T FindViewById<T>(int id) where T : View => (T)View.Find(Content, id);

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish() => AndroidHost.Post(() => AndroidHost.FinishActivity(this));

        public virtual void Recreate() => AndroidHost.Post(() => AndroidHost.RecreateActivity(this));

        public void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.Start(this, intent, requestCode);

        public void RunOnUiThread(Action action) => AndroidHost.Post(action);
    }
}

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }
    [Flags] public enum ActivityFlags { GrantReadUriPermission = 1, GrantWriteUriPermission = 2 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;
        public int Which { get; }
    }

    /// <summary>An app's view of the platform: its resources, preferences, files and other screens.</summary>
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";

        public string PackageName => AndroidHost.PackageName;
        public Android.Content.Res.Resources Resources => AndroidHost.Resources;
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public PackageManager PackageManager { get; } = new PackageManager();

        public string GetString(int resId) => AndroidHost.Resources.GetString(resId);

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

        /// <summary>
        /// The type is ignored, so every call gives the same files folder under the data folder.
        /// Android gives a subfolder named for a non-null type.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var folder = System.IO.Path.Combine(AndroidHost.DataFolder, "files");
            Directory.CreateDirectory(folder);
            return new Java.IO.File(folder);
        }

        /// <summary>
        /// Does nothing; no permission is recorded or checked.
        /// </summary>
        public void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags) { }

        /// <summary>
        /// Only the location service exists, as a new LocationManager on each call. Every other
        /// name gives null.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) =>
            name == LocationService ? new Android.Locations.LocationManager() : null;

        public void StartActivity(Intent intent) => AndroidHost.Start(this as Android.App.Activity, intent, -1);
    }

    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.FilePath);

        /// <summary>
        /// The MIME type comes from the file's extension alone. Anything other than png, gif or
        /// jpeg gives null.
        /// </summary>
        public string GetType(Android.Net.Uri uri) => System.IO.Path.GetExtension(uri.FilePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => null
        };
    }

    /// <summary>An explicit screen to start, or an action for another app, with its extras.</summary>
    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        private Bundle _extras;

        public Intent() { }
        public Intent(string action) => Action = action;
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) => Component = type;

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        internal Type Component { get; }
        internal Intent Target { get; private set; }
        public Bundle Extras => _extras;

        /// <summary>
        /// The title is ignored, and the target is kept in Target rather than in an extra as on
        /// Android.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser) { Target = target };

        /// <summary>
        /// Sets only the type. Android's setType also clears any data URI set before, which this
        /// stub keeps.
        /// </summary>
        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        private Intent Put(string name, object value)
        {
            (_extras ??= new Bundle()).Values[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, double value) => Put(name, value);
        public Intent PutExtra(string name, Android.Net.Uri value) => Put(name, value);
        public string GetStringExtra(string name) => _extras?.GetString(name, null);
        public double GetDoubleExtra(string name, double defaultValue) => _extras is null ? defaultValue : _extras.GetDouble(name, defaultValue);
        internal object GetExtra(string name) => _extras is not null && _extras.Values.TryGetValue(name, out var v) ? v : null;
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        bool Commit();
        void Apply();
    }

    public interface ISharedPreferences
    {
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    /// <summary>Preferences kept as a JSON file in the app's data folder.</summary>
    internal class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private static readonly ConcurrentDictionary<string, SharedPreferences> _open = new();
        private readonly string _file;
        private readonly Dictionary<string, bool> _values;

        private SharedPreferences(string file)
        {
            _file = file;
            _values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(file)) : new();
        }

        internal static SharedPreferences Open(string name)
        {
            var file = System.IO.Path.Combine(AndroidHost.DataFolder, "shared_prefs", name + ".json");
            return _open.GetOrAdd(file, f => new SharedPreferences(f));
        }

        internal static void CloseAll() => _open.Clear();

        public bool GetBoolean(string key, bool defValue)
        {
            lock (_values)
                return _values.TryGetValue(key, out var v) ? v : defValue;
        }

        /// <summary>
        /// Edit returns the preferences themselves, so a PutBoolean is visible to GetBoolean at
        /// once, before Commit. Android's editor holds changes back until commit or apply.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;

        public ISharedPreferencesEditor PutBoolean(string key, bool value)
        {
            lock (_values)
                _values[key] = value;
            return this;
        }

        public bool Commit()
        {
            lock (_values)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonSerializer.Serialize(_values));
            }
            // Always returns true; a failed write throws instead.
            return true;
        }

        /// <summary>
        /// Writes the file at once on the calling thread, where Android's apply writes it in the
        /// background.
        /// </summary>
        public void Apply() => Commit();
    }
}

namespace Android.Content.Res
{
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// Density is fixed at 1 on every machine.
        /// </summary>
        public float Density { get; init; } = 1;
    }

    /// <summary>The app's resources: strings from Resources/values, names through the generated constants.</summary>
    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }

        private readonly Type _constants;
        private readonly Dictionary<string, string> _strings;

        internal Resources(Type constants, Dictionary<string, string> strings)
        {
            _constants = constants;
            _strings = strings;
        }

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        /// <summary>
        /// defPackage is ignored, so only the app's own generated constants are searched.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            var kind = _constants?.GetNestedType(char.ToUpperInvariant(defType[0]) + defType.Substring(1));
            return kind?.GetField(name) is { } field ? (int)field.GetValue(null) : 0;
        }

        /// <summary>The name of a resource id of a kind, or null.</summary>
        internal string NameOf(string kind, int id) =>
            _constants?.GetNestedType(kind)?.GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id)?.Name;

        public string GetString(int id) =>
            NameOf("String", id) is { } name && _strings.TryGetValue(name, out var text)
                ? text
                : throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
    }
}
