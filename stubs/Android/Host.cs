// Stand-in for the Android platform: the host that runs an app's activities on one UI thread, with
// its activity stack, resources, data folder, permissions, background work and messaging, and the
// shell that drives it one command a line.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.Work;
using Firebase.Messaging;

namespace Android.Runtime
{
    /// <summary>
    /// The UI thread: callbacks, lifecycle calls and await continuations run here one at a time.
    /// It counts what is queued, running, awaited by an async void method, or working in the
    /// background; the host is idle when the count is zero.
    /// </summary>
    internal sealed class UiLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();
        private readonly Thread _thread;
        private int _busy;

        public UiLoop()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool OnThread => Thread.CurrentThread == _thread;
        public bool Idle => Volatile.Read(ref _busy) == 0;
        public bool Drained => _queue.Count == 0 && Volatile.Read(ref _running) == 0;
        private int _running;

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref _busy);
            _queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (OnThread)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
            done.Wait();
            if (error is not null)
                throw error;
        }

        public override void OperationStarted() => Interlocked.Increment(ref _busy);
        public override void OperationCompleted() => Interlocked.Decrement(ref _busy);
        public override SynchronizationContext CreateCopy() => this;

        public void BeginBackground() => Interlocked.Increment(ref _busy);
        public void EndBackground() => Interlocked.Decrement(ref _busy);

        public void Stop() => _queue.CompleteAdding();

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref _running);
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    AndroidHost.Fail(e);
                }
                finally
                {
                    Interlocked.Decrement(ref _running);
                    Interlocked.Decrement(ref _busy);
                }
            }
        }
    }

    /// <summary>Runs an app: its launcher activity, the screens it starts, its work and messages.</summary>
    public static class AndroidHost
    {
        private static UiLoop _loop;
        private static Assembly _app;
        private static FirebaseMessagingService _service;
        private static readonly ConcurrentDictionary<string, Task<bool>> _work = new();
        private static (Activity Activity, int RequestCode)? _pendingPick;
        private static (Activity Activity, int RequestCode, Android.Net.Uri Output)? _pendingCamera;

        internal static readonly List<Activity> Stack = new();
        internal static readonly HashSet<string> Granted = new();
        internal static string AppFolder;
        internal static string PackageName;
        internal static string Manifest;
        internal static string DataFolder;
        internal static string Token;
        internal static Android.Content.Res.Resources Resources;
        internal static Location LastLocation;

        /// <summary>The links the app sent out of itself, to the browser.</summary>
        public static List<string> SentOut { get; } = new();

        /// <summary>What the app threw on its UI thread or in its work.</summary>
        public static List<Exception> Errors { get; } = new();

        public static Activity Top => Stack.Count > 0 ? Stack[^1] : null;

        internal static void Fail(Exception e)
        {
            lock (Errors)
                Errors.Add(e);
            Console.Error.WriteLine("error: " + e);
        }

        internal static void Post(Action action) => _loop.Post(_ => action(), null);

        private static void Send(Action action) => _loop.Send(_ => action(), null);

        /// <summary>
        /// Starts the app's launcher activity. With a data home, the user's local application data
        /// (and so the app's data folder) lies under it.
        /// </summary>
        public static void Start(Assembly app, string dataHome = null)
        {
            if (dataHome is not null)
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            _app = app;
            AppFolder = Path.GetDirectoryName(app.Location);
            Manifest = File.ReadAllText(Path.Combine(AppFolder, "AndroidManifest.xml"));
            PackageName = Regex.Match(Manifest, "package=\"([^\"]+)\"").Groups[1].Value;
            DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), PackageName);
            Directory.CreateDirectory(DataFolder);
            var strings = new Dictionary<string, string>();
            foreach (var file in Directory.GetFiles(Path.Combine(AppFolder, "Resources", "values"), "*.xml"))
                foreach (var element in XDocument.Load(file).Root.Elements("string"))
                    strings[(string)element.Attribute("name")] = Regex.Replace(element.Value, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
            Resources = new Android.Content.Res.Resources(app.GetType("_Microsoft.Android.Resource.Designer.ResourceConstant"), strings);
            var tokenFile = Path.Combine(DataFolder, "messaging_token");
            if (!File.Exists(tokenFile))
                File.WriteAllText(tokenFile, Guid.NewGuid().ToString("N"));
            Token = File.ReadAllText(tokenFile);
            _loop = new UiLoop();
            var launcher = app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Start(null, new Intent(null, launcher), -1);
        }

        /// <summary>Finishes every activity, waits for the work in hand, and forgets the app.</summary>
        public static void Stop()
        {
            Send(() =>
            {
                foreach (var activity in Stack.AsEnumerable().Reverse().ToList())
                {
                    activity.Dialogs.Clear();
                    activity.OnDestroy();
                }
                Stack.Clear();
            });
            WaitForIdle();
            _loop.Stop();
            _service = null;
            _pendingPick = null;
            _pendingCamera = null;
            LastLocation = null;
            Granted.Clear();
            SentOut.Clear();
            lock (Errors)
                Errors.Clear();
            Android.Content.SharedPreferences.CloseAll();
        }

        /// <summary>Waits until nothing is queued, running, awaited or working in the background.</summary>
        public static void WaitForIdle(int timeoutSeconds = 120)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            var quiet = 0;
            while (quiet < 2)
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The app did not become idle.");
                Thread.Sleep(10);
                quiet = _loop.Idle ? quiet + 1 : 0;
            }
        }

        /// <summary>Waits until the first screen has its content, or the app is idle.</summary>
        private static void WaitForFirstScreen()
        {
            while (!_loop.Idle && (Top?.Content is null || !_loop.Drained))
                Thread.Sleep(10);
        }

        /// <summary>
        /// A component intent always creates a new instance and pushes it on the stack. There are
        /// no launch modes or flags, so starting a screen already on the stack adds a second copy.
        /// An image chooser or capture is only held until the shell's pick or camera command
        /// answers it. A view intent only adds its address to SentOut. Any other intent throws
        /// InvalidOperationException, where Android throws ActivityNotFoundException.
        /// </summary>
        internal static void Start(Activity from, Intent intent, int requestCode)
        {
            if (intent.Component is not null)
            {
                Post(() =>
                {
                    var activity = (Activity)Activator.CreateInstance(intent.Component);
                    activity.Intent = intent;
                    activity.Caller = from;
                    activity.RequestCode = requestCode;
                    Stack.Add(activity);
                    activity.OnCreate(null);
                    activity.OnResume();
                });
            }
            else if (intent.Action == Intent.ActionChooser && intent.Target?.Action == Intent.ActionGetContent)
                _pendingPick = (from, requestCode);
            else if (intent.Action == Android.Provider.MediaStore.ActionImageCapture)
                _pendingCamera = (from, requestCode, (Android.Net.Uri)intent.GetExtra(Android.Provider.MediaStore.ExtraOutput));
            else if (intent.Action == Intent.ActionView && intent.Data is not null)
                SentOut.Add(intent.Data.ToString());
            else
                throw new InvalidOperationException("No Activity found to handle Intent { act=" + intent.Action + " }");
        }

        /// <summary>
        /// Only OnDestroy runs here, because the stub activity has no pause or stop callbacks.
        /// Android calls onPause and onStop before onDestroy.
        /// </summary>
        internal static void FinishActivity(Activity activity)
        {
            if (!Stack.Contains(activity))
                return;
            var wasTop = Top == activity;
            activity.Dialogs.Clear();
            activity.OnDestroy();
            Stack.Remove(activity);
            if (activity.RequestCode >= 0 && activity.Caller is { } caller && Stack.Contains(caller))
                caller.OnActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
            if (wasTop && Top is { } top)
                top.OnResume();
        }

        /// <summary>Saves the activity's state, destroys it, and makes a new one from that state.</summary>
        internal static void RecreateActivity(Activity old)
        {
            // Recreation skips the onPause, onStop and onStart calls that Android makes around
            // these steps. Open dialogs are dropped, not restored. Screens it started, and any
            // pending pick or camera, are moved over to the new instance.
            var index = Stack.IndexOf(old);
            if (index < 0)
                return;
            var state = new Android.OS.Bundle();
            old.OnSaveInstanceState(state);
            old.Dialogs.Clear();
            old.OnDestroy();
            var activity = (Activity)Activator.CreateInstance(old.GetType());
            activity.Intent = old.Intent;
            activity.Caller = old.Caller;
            activity.RequestCode = old.RequestCode;
            Stack[index] = activity;
            foreach (var other in Stack.Where(a => a.Caller == old))
                other.Caller = activity;
            if (_pendingPick?.Activity == old)
                _pendingPick = (activity, _pendingPick.Value.RequestCode);
            if (_pendingCamera?.Activity == old)
                _pendingCamera = (activity, _pendingCamera.Value.RequestCode, _pendingCamera.Value.Output);
            activity.OnCreate(state);
            activity.OnRestoreInstanceState(state);
            activity.OnResume();
        }

        /// <summary>
        /// Queues the work after the work before it of the same name. As on the platform, work
        /// appended after work that fails fails too without running, unless AppendOrReplace finds
        /// the work before it already failed and starts a new chain.
        /// </summary>
        internal static void EnqueueWork(string name, ExistingWorkPolicy policy, OneTimeWorkRequest request)
        {
            // Every policy other than AppendOrReplace is treated as an append here, so
            // WorkManager's other policies all act as an append. Work of one name runs in order on
            // the thread pool, and the loop counts it as busy until RunWork ends.
            _loop.BeginBackground();
            lock (_work)
            {
                var before = _work.TryGetValue(name, out var last) ? last : Task.FromResult(true);
                if (policy == ExistingWorkPolicy.AppendOrReplace && before.IsCompleted && !before.Result)
                    before = Task.FromResult(true);
                _work[name] = before.ContinueWith(done => RunWork(request, done.Result), TaskScheduler.Default);
            }
        }

        /// <summary>Runs the work, again with the attempt count raised while it asks to retry; false when it fails.</summary>
        private static bool RunWork(OneTimeWorkRequest request, bool beforeSucceeded)
        {
            try
            {
                if (!beforeSucceeded)
                    return false;
                for (var attempt = 0; ; attempt++)
                {
                    // Each attempt gets a fresh worker and a bare Context. No constraints are
                    // checked, so work starts as soon as the work before it ends.
                    var worker = (Worker)Activator.CreateInstance(request.WorkerType, new Context(), new WorkerParameters { InputData = request.InputData, RunAttemptCount = attempt });
                    var outcome = worker.DoWork().Value;
                    if (outcome != ListenableWorker.Result.Outcome.Retry)
                        return outcome == ListenableWorker.Result.Outcome.Success;
                    // The delay is the backoff doubled for each attempt and capped at 2000 ms.
                    // With a 500 ms backoff the waits are 500, 1000, 2000, 2000 ms. WorkManager
                    // never waits less than ten seconds between retries.
                    Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(2000, request.Backoff.TotalMilliseconds * Math.Pow(2, attempt))));
                }
            }
            catch (Exception e)
            {
                Fail(e);
                return false;
            }
            finally
            {
                _loop.EndBackground();
            }
        }

        private static FirebaseMessagingService Service =>
            _service ??= (FirebaseMessagingService)Activator.CreateInstance(_app.GetTypes().Single(t => t.IsSubclassOf(typeof(FirebaseMessagingService))));

        private static View FindView(string name)
        {
            var id = Resources.GetIdentifier(name, "id", null);
            return View.Find(Top?.Content, id) ?? throw new ArgumentException("No view " + name + " on the screen");
        }

        /// <summary>Runs one shell command and waits until the app is idle again.</summary>
        public static void Command(string line)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var argument = words.Length > 2 ? words[1] + " " + words[2] : words.Length > 1 ? words[1] : null;
            Send(() =>
            {
                switch (words[0])
                {
                    case "screen":
                        break;
                    case "tap":
                        var view = FindView(words[1]);
                        if (!view.Shown || !view.Enabled)
                            throw new InvalidOperationException(words[1] + " is hidden or disabled");
                        Post(view.PerformClick);
                        break;
                    case "type":
                        var edit = (EditText)FindView(words[1]);
                        Post(() => edit.Text = words.Length > 2 ? words[2] : string.Empty);
                        break;
                    case "item":
                        var list = (ListView)FindView(words[1]);
                        Post(() => list.PerformItemClick(int.Parse(words[2])));
                        break;
                    case "select":
                        var spinner = (Spinner)FindView(words[1]);
                        Post(() => spinner.SetSelection(int.Parse(words[2])));
                        break;
                    case "dialog":
                        var dialog = Top?.Dialogs.LastOrDefault() ?? throw new InvalidOperationException("No dialog is open");
                        Post(() => dialog.Press(argument));
                        break;
                    case "back":
                        var top = Top;
                        if (top?.Dialogs.LastOrDefault() is { Cancelable: true } open)
                            open.Dismiss();
                        else if (top is not null)
                            Post(top.OnBackPressed);
                        break;
                    case "rotate":
                        var current = Top;
                        Post(() => RecreateActivity(current));
                        break;
                    case "gps":
                        LastLocation = new Location { Latitude = double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture), Longitude = double.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture) };
                        break;
                    case "pick":
                        var pick = _pendingPick ?? throw new InvalidOperationException("No image chooser is open");
                        _pendingPick = null;
                        var picked = new Intent { Data = Android.Net.Uri.ForFile("media", Path.GetFullPath(argument)) };
                        Post(() => Deliver(pick.Activity, pick.RequestCode, picked));
                        break;
                    case "camera":
                        var camera = _pendingCamera ?? throw new InvalidOperationException("No camera capture is open");
                        _pendingCamera = null;
                        File.Copy(Path.GetFullPath(argument), camera.Output.FilePath, true);
                        Post(() => Deliver(camera.Activity, camera.RequestCode, null));
                        break;
                    case "push":
                        var message = new Intent("com.google.android.c2dm.intent.RECEIVE").PutExtra("action", words[1]);
                        if (words.Length > 2)
                            message.PutExtra("id", words[2]);
                        Post(() => Service.HandleIntent(message));
                        break;
                    case "token":
                        // A new token is a random GUID in hex, not a Firebase registration token.
                        // It is written to the data folder so the next Start reads it back.
                        Token = Guid.NewGuid().ToString("N");
                        File.WriteAllText(Path.Combine(DataFolder, "messaging_token"), Token);
                        var token = Token;
                        Post(() => Service.OnNewToken(token));
                        break;
                    default:
                        throw new ArgumentException("Unknown command " + words[0]);
                }
            });
            WaitForIdle();
        }

        private static void Deliver(Activity activity, int requestCode, Intent data)
        {
            if (!Stack.Contains(activity))
                return;
            // Picks and captures always report Result.Ok. The stub has no way for the user to
            // cancel them, which on Android would give Result.Canceled.
            activity.OnActivityResult(requestCode, Result.Ok, data);
            if (Top == activity)
                activity.OnResume();
        }

        /// <summary>The top activity's name and its visible views, its dialog, and the links sent out.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            Send(() =>
            {
                sb.AppendLine("== " + (Top?.GetType().Name ?? "(no activity)"));
                if (Top is null)
                    return;
                Describe(sb, Top.Content, "  ");
                foreach (var dialog in Top.Dialogs)
                    sb.AppendLine($"  dialog \"{dialog.Title}\": \"{dialog.Message}\" [{string.Join("] [", dialog.Buttons.Select(b => b.Text))}]");
                foreach (var link in SentOut)
                    sb.AppendLine("  sent out: " + link);
            });
            return sb.ToString();
        }

        private static void Describe(StringBuilder sb, View view, string indent)
        {
            if (view is null || view.Visibility != ViewStates.Visible)
                return;
            var name = Resources.NameOf("Id", view.Id);
            var line = view switch
            {
                WebView web => $" \"{web.PageText}\"",
                TextView text => $" \"{text.Text}\"" + (text.Text.Length == 0 && text.Hint is not null ? $" hint \"{text.Hint}\"" : ""),
                ImageView image => " " + (image.Image ?? "no image"),
                Spinner spinner => spinner.Adapter is null ? "" : $" \"{spinner.Adapter.GetText(spinner.SelectedItemPosition)}\" ({spinner.SelectedItemPosition + 1} of {spinner.Adapter.Count})",
                _ => ""
            };
            if (!view.Enabled)
                line += " disabled";
            var plain = view.GetType() == typeof(ViewGroup) || view.GetType() == typeof(View);
            if (name is not null || !plain)
                sb.AppendLine(indent + (name ?? "-") + " " + view.Kind + line);
            if (view is ListView { Adapter: { } adapter })
                for (var i = 0; i < adapter.Count; i++)
                    sb.AppendLine($"{indent}    #{i} {adapter.GetText(i)}");
            if (view is RecyclerView)
            {
                for (var i = 0; i < view.Children.Count; i++)
                {
                    sb.AppendLine($"{indent}    #{i}");
                    Describe(sb, view.Children[i], indent + "      ");
                }
                return;
            }
            foreach (var child in view.Children)
                Describe(sb, child, name is not null || !plain ? indent + "  " : indent);
        }

        /// <summary>
        /// The shell: starts the app, prints the screen, then runs one command a line from standard
        /// input, printing the screen after each.
        /// </summary>
        public static int RunShell(Assembly app, string[] args)
        {
            Start(app);
            WaitForFirstScreen();
            Console.Write(Screen());
            WaitForIdle();
            Console.Write(Screen());
            string line;
            while ((line = Console.ReadLine()) is not null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                if (line == "quit")
                    break;
                Console.WriteLine("> " + line);
                try
                {
                    Command(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                    WaitForIdle();
                }
                Console.Write(Screen());
            }
            var failed = Errors.Count > 0;
            Stop();
            return failed ? 1 : 0;
        }
    }
}
