// Stand-in for the Android platform: AndroidX Core and WorkManager, Firebase Messaging, Google Play
// services tasks and the location service, as far as GarbyAndTidy calls them.
using Android.App;
using Android.Runtime;
using Android.Content;
using Android.Content.PM;

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public double Latitude { get; init; }
        public double Longitude { get; init; }
    }

    public class LocationManager : Java.Lang.Object
    {
        /// <summary>
        /// In this stub the provider is ignored and no location permission is checked; the platform
        /// keeps a last fix per provider and throws SecurityException without the permission.
        /// </summary>
        public const string GpsProvider = "gps";

        /// <summary>The device's last fix (the shell's gps command), or null.</summary>
        public Location GetLastKnownLocation(string provider) => AndroidHost.LastLocation;
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            AndroidHost.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    /// <summary>
    /// Only the manifest's authority is checked here; the platform's FileProvider also throws
    /// IllegalArgumentException for a file outside its configured paths.
    /// </summary>
    public static class FileProvider
    {
        /// <summary>A content address for a file, for an authority that the manifest declares.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            AndroidHost.Manifest.Contains("android:authorities=\"" + authority + "\"")
                ? Android.Net.Uri.ForFile(authority, file.Path)
                : throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>The user grants what is asked; the answer comes back on the UI thread.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            // No prompt is shown and nothing can be refused here, unlike the platform, where the
            // user may deny any permission.
            foreach (var permission in permissions)
                AndroidHost.Granted.Add(permission);
            AndroidHost.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => Permission.Granted).ToArray()));
        }
    }
}

namespace AndroidX.Work
{
    public enum ExistingWorkPolicy { Replace, Keep, Append, AppendOrReplace }
    public enum NetworkType { NotRequired, Connected }
    public enum BackoffPolicy { Exponential, Linear }

    public class Data : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Dictionary<string, string> _values = new();
            public Builder PutString(string key, string value) { _values[key] = value; return this; }
            public Data Build() => new Data(new Dictionary<string, string>(_values));
        }

        private readonly Dictionary<string, string> _values;
        private Data(Dictionary<string, string> values) => _values = values;
        internal static readonly Data Empty = new Data(new Dictionary<string, string>());
        public string GetString(string key) => _values.TryGetValue(key, out var v) ? v : null;
    }

    public class Constraints : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder SetRequiredNetworkType(NetworkType networkType) => this;
            public Constraints Build() => new Constraints();
        }
    }

    public class WorkerParameters : Java.Lang.Object
    {
        public Data InputData { get; init; }
        public int RunAttemptCount { get; init; }
    }

    public abstract class ListenableWorker : Java.Lang.Object
    {
        public class Result : Java.Lang.Object
        {
            internal enum Outcome { Success, Retry, Failure }
            internal Outcome Value { get; private init; }
            public static Result InvokeSuccess() => new Result { Value = Outcome.Success };
            public static Result InvokeRetry() => new Result { Value = Outcome.Retry };
            public static Result InvokeFailure() => new Result { Value = Outcome.Failure };
        }

        protected ListenableWorker(Context context, WorkerParameters workerParams) { }
    }

    public abstract class Worker : ListenableWorker
    {
        protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }
        public abstract Result DoWork();
    }

    public class OneTimeWorkRequest : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly OneTimeWorkRequest _request = new();
            public static Builder From<T>() where T : ListenableWorker => new Builder { _request = { WorkerType = typeof(T) } };
            public Builder SetInputData(Data inputData) { _request.InputData = inputData; return this; }
            /// <summary>
            /// Constraints are discarded here, unlike WorkManager, which holds work until they are
            /// met.
            /// </summary>
            public Builder SetConstraints(Constraints constraints) => this;
            /// <summary>
            /// The policy is dropped and the delay is not clamped, whereas WorkManager keeps it
            /// between 10 seconds and 5 hours.
            /// </summary>
            public Builder SetBackoffCriteria(BackoffPolicy policy, TimeSpan duration) { _request.Backoff = duration; return this; }
            public OneTimeWorkRequest Build() => _request;
        }

        internal Type WorkerType;
        internal Data InputData = Data.Empty;
        internal TimeSpan Backoff = TimeSpan.FromSeconds(30);
    }

    public class WorkContinuation : Java.Lang.Object
    {
        private readonly string _name;
        private readonly ExistingWorkPolicy _policy;
        private readonly OneTimeWorkRequest _request;
        internal WorkContinuation(string name, ExistingWorkPolicy policy, OneTimeWorkRequest request) { _name = name; _policy = policy; _request = request; }
        public void Enqueue() => AndroidHost.EnqueueWork(_name, _policy, _request);
    }

    public class WorkManager : Java.Lang.Object
    {
        public static WorkManager GetInstance(Context context) => new WorkManager();

        /// <summary>Work of one unique name runs in order; Append queues this after the work before it.</summary>
        public WorkContinuation BeginUniqueWork(string uniqueWorkName, ExistingWorkPolicy existingWorkPolicy, OneTimeWorkRequest work) =>
            new WorkContinuation(uniqueWorkName, existingWorkPolicy, work);
    }
}

namespace Android.Gms.Tasks
{
    public class Task : Java.Lang.Object
    {
        internal System.Threading.Tasks.Task<Java.Lang.Object> Inner;
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static async System.Threading.Tasks.Task<T> AsAsync<T>(this Android.Gms.Tasks.Task task) where T : Java.Lang.Object =>
            (T)await task.Inner;
    }
}

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object { }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging : Java.Lang.Object
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        /// <summary>The device's messaging token, kept in the app's data folder.</summary>
        public Android.Gms.Tasks.Task GetToken() =>
            new Android.Gms.Tasks.Task { Inner = System.Threading.Tasks.Task.FromResult<Java.Lang.Object>(new Java.Lang.String(AndroidHost.Token)) };
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token) { }
        public virtual void HandleIntent(Intent intent) { }
    }
}
