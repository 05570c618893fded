// Stand-in for Akavache.Sqlite3: the SQLite-backed caches, on sqlite-net, storing each value as JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;

namespace Akavache.Sqlite3
{
    /// <summary>One stored value: its JSON, type name, creation time and expiry (UTC ticks).</summary>
    public class CacheElement
    {
        [PrimaryKey]
        public string Key { get; set; }
        public string TypeName { get; set; }
        public string Value { get; set; }
        public long CreatedAt { get; set; }
        public long? Expiration { get; set; }
    }

    /// <summary>
    /// A cache in one SQLite file. Calls are serialized on the connection, so the cache may be used
    /// from several threads at once.
    /// </summary>
    public class SqlRawPersistentBlobCache : IBlobCache
    {
        public SQLiteConnection Connection { get; }

        public SqlRawPersistentBlobCache(string databaseFile)
        {
            Connection = new SQLiteConnection(databaseFile);
            Connection.CreateTable<CacheElement>();
        }

        public IObservable<IEnumerable<string>> GetAllKeys() =>
            Run<IEnumerable<string>>(() => Live().Select(e => e.Key).ToList());

        public IObservable<Unit> InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null) =>
            Run(() => Insert(key, value, absoluteExpiration));

        public IObservable<T> GetObject<T>(string key) =>
            Run(() => Read<T>(Find(key) ?? throw new KeyNotFoundException("The given key was not present in the cache: " + key)));

        public IObservable<T> GetOrFetchObject<T>(string key, Func<Task<T>> fetchFunc, DateTimeOffset? absoluteExpiration = null)
        {
            return Fetch().ToObservable();

            async Task<T> Fetch()
            {
                var found = Find(key);
                if (found != null)
                    return Read<T>(found);
                var value = await fetchFunc();
                Insert(key, value, absoluteExpiration);
                return value;
            }
        }

        public IObservable<DateTimeOffset?> GetObjectCreatedAt<T>(string key) =>
            Run<DateTimeOffset?>(() => Find(key) is CacheElement e ? new DateTimeOffset(e.CreatedAt, TimeSpan.Zero) : null);

        public IObservable<Unit> Invalidate(string key) => Invalidate(new[] { key });

        public IObservable<Unit> Invalidate(IEnumerable<string> keys) =>
            Run(() => { foreach (var key in keys) Locked(() => Connection.Delete<CacheElement>(key)); });

        public IObservable<Unit> InvalidateObject<T>(string key) => InvalidateObjects<T>(new[] { key });

        public IObservable<Unit> InvalidateObjects<T>(IEnumerable<string> keys) =>
            Run(() => { foreach (var key in keys) Locked(() => Connection.Execute("DELETE FROM CacheElement WHERE Key = ? AND TypeName = ?", key, typeof(T).FullName)); });

        public IObservable<Unit> InvalidateAll() => Run(() => { Locked(() => Connection.DeleteAll<CacheElement>()); });

        public IObservable<Unit> InvalidateAllObjects<T>() =>
            Run(() => { Locked(() => Connection.Execute("DELETE FROM CacheElement WHERE TypeName = ?", typeof(T).FullName)); });

        /// <summary>Every write is already on disk when its call returns.</summary>
        public IObservable<Unit> Flush() => Observable.Return(Unit.Default);

        public void Dispose() => Locked(() => { Connection.Dispose(); return 0; });

        private void Insert<T>(string key, T value, DateTimeOffset? absoluteExpiration) =>
            Locked(() => Connection.InsertOrReplace(new CacheElement
            {
                Key = key,
                TypeName = typeof(T).FullName,
                Value = JsonConvert.SerializeObject(value),
                CreatedAt = DateTime.UtcNow.Ticks,
                Expiration = absoluteExpiration?.UtcTicks
            }));

        private CacheElement Find(string key) => Locked(() =>
        {
            RemoveExpired();
            return Connection.Find<CacheElement>(key);
        });

        /// <summary>The elements that have not expired; expired ones are removed.</summary>
        private List<CacheElement> Live() => Locked(() =>
        {
            RemoveExpired();
            return Connection.Table<CacheElement>().ToList();
        });

        private void RemoveExpired() =>
            Connection.Execute("DELETE FROM CacheElement WHERE Expiration IS NOT NULL AND Expiration <= ?", DateTime.UtcNow.Ticks);

        private static T Read<T>(CacheElement element)
        {
            var settings = new JsonSerializerSettings();
            if (BlobCache.ForcedDateTimeKind is DateTimeKind kind)
                settings.DateTimeZoneHandling = kind == DateTimeKind.Local ? DateTimeZoneHandling.Local : kind == DateTimeKind.Utc ? DateTimeZoneHandling.Utc : DateTimeZoneHandling.Unspecified;
            return JsonConvert.DeserializeObject<T>(element.Value, settings);
        }

        private TResult Locked<TResult>(Func<TResult> work)
        {
            lock (Connection)
                return work();
        }

        private static IObservable<Unit> Run(Action work) => Run(() => { work(); return Unit.Default; });

        /// <summary>
        /// Unlike Akavache, which queues its SQLite work onto a background scheduler, this stub
        /// runs the work on the calling thread as soon as the method is called. The result or
        /// exception is then replayed to every subscriber.
        /// </summary>
        private static IObservable<TResult> Run<TResult>(Func<TResult> work)
        {
            try
            {
                return Observable.Return(work());
            }
            catch (Exception e)
            {
                return Observable.Throw<TResult>(e);
            }
        }
    }

    /// <summary>The cache that BlobCache makes for UserAccount and LocalMachine.</summary>
    public class SQLitePersistentBlobCache : SqlRawPersistentBlobCache
    {
        public SQLitePersistentBlobCache(string databaseFile) : base(databaseFile) { }
    }

    /// <summary>Named by the app only to keep the type; it stores values as its base does.</summary>
    public class SQLiteEncryptedBlobCache : SqlRawPersistentBlobCache
    {
        /// <summary>
        /// Akavache's encrypted cache encrypts each value through an encryption provider before
        /// writing it; this stub writes the same plain JSON as its base.
        /// </summary>
        public SQLiteEncryptedBlobCache(string databaseFile) : base(databaseFile) { }
    }
}
