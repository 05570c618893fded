// Stand-in for Akavache: the BlobCache locator and the IBlobCache members that this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using Akavache.Sqlite3;

namespace Akavache
{
    /// <summary>
    /// A key-value store of objects with optional expiry. Each call does its work when it is made
    /// and returns its outcome as an observable.
    /// </summary>
    public interface IBlobCache : IDisposable
    {
        IObservable<IEnumerable<string>> GetAllKeys();
        IObservable<Unit> InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null);
        IObservable<T> GetObject<T>(string key);
        IObservable<T> GetOrFetchObject<T>(string key, Func<Task<T>> fetchFunc, DateTimeOffset? absoluteExpiration = null);
        IObservable<DateTimeOffset?> GetObjectCreatedAt<T>(string key);
        IObservable<Unit> Invalidate(string key);
        IObservable<Unit> Invalidate(IEnumerable<string> keys);
        IObservable<Unit> InvalidateObject<T>(string key);
        IObservable<Unit> InvalidateObjects<T>(IEnumerable<string> keys);
        IObservable<Unit> InvalidateAll();
        IObservable<Unit> InvalidateAllObjects<T>();
        IObservable<Unit> Flush();
    }

    /// <summary>
    /// Holds the application's caches, made on first use in a folder named after the application
    /// under the user's local application data.
    /// </summary>
    public static class BlobCache
    {
        private static readonly object _gate = new object();
        private static string _applicationName = "Akavache";
        private static IBlobCache _userAccount;
        private static IBlobCache _localMachine;
        private static string _folder;

        /// <summary>Naming another application drops the caches of the one before.</summary>
        public static string ApplicationName
        {
            get => _applicationName;
            set
            {
                lock (_gate)
                {
                    if (value == _applicationName)
                        return;
                    _applicationName = value;
                    _folder = null;
                }
            }
        }

        /// <summary>When set, dates read from a cache come back in this kind.</summary>
        public static DateTimeKind? ForcedDateTimeKind { get; set; }

        public static IBlobCache UserAccount
        {
            get { lock (_gate) { InFolder(); return _userAccount ??= Open("userblobs.db"); } }
            set { lock (_gate) { InFolder(); _userAccount = value; } }
        }

        public static IBlobCache LocalMachine
        {
            get { lock (_gate) { InFolder(); return _localMachine ??= Open("blobs.db"); } }
        }

        /// <summary>The caches are those of the current folder; another folder starts afresh.</summary>
        private static void InFolder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), _applicationName);
            if (folder != _folder)
            {
                _folder = folder;
                _userAccount = null;
                _localMachine = null;
            }
        }

        private static IBlobCache Open(string fileName)
        {
            Directory.CreateDirectory(_folder);
            return new SQLitePersistentBlobCache(Path.Combine(_folder, fileName));
        }
    }
}
