/*
 * Implements ICachingProvider without storage. Each fetch performs a fresh GET through the
 * supplied HttpClient and deserializes the body with Json.NET, as one object or a list. Failures
 * at any step become default(T) or null rather than being thrown, so callers only need a null
 * check.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;

namespace SyreVex
{
    /// <summary>
    /// Default provider: every call goes straight to the server. The canRequest and expiry
    /// arguments are ignored, and invalidation always reports success.
    /// </summary>
    public class NullCache : ICachingProvider
    {
        private static NullCache _instance;

        /// <summary>
        /// The private constructor leaves Instance as the only way to obtain one.
        /// </summary>
        private NullCache() { }

        /// <summary>
        /// Gets the singleton instance of NullCache.
        /// </summary>
        public static NullCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NullCache();
                }
                return _instance;
            }
        }

        // dummy-implemented
        public virtual bool Cache { get; set; }
        /// <summary>
        /// The key argument is the full request URL; default(T) is null for the reference types the
        /// clients use.
        /// </summary>
        public virtual async Task<T> FetchFromCacheAsync<T>(string key, HttpClient http, bool canRequest, int expiry)
        {
            try
            {
                return await GetFromServer<T>(key, http);
            }
            catch (Exception) { return default(T); }
        }
        /// <summary>
        /// Deserialization errors escape GetLatestFromServer, which catches only
        /// HttpRequestException, and are turned into null here.
        /// </summary>
        public virtual async Task<IList<T>> FetchLatestFromCacheAsync<T>(string key, HttpClient http, bool canRequest, int expiry)
        {
            try
            {
                return await GetLatestFromServer<T>(key, http);
            }
            catch (Exception) { return null; }
        }
        public bool Invalidate(string url) => true;
        public bool Invalidate(IEnumerable<string> keys) => true;
        public bool InvalidateAll() => true;
        public bool InvalidateAllObjects<T>() => true;
        public bool InvalidateObject<T>(string url) => true;
        public bool InvalidateObjects<T>(IEnumerable<string> keys) => true;
        /// <summary>
        /// Always gives false, which the fetches ignore, so requests are never throttled.
        /// </summary>
        public Task<bool> CheckRateLimit(string key, int limit) => Task.FromResult(false);

        // server-fetches
        private async Task<T> GetFromServer<T>(string url, HttpClient http)
        {
            try
            {
                var response = await http.GetAsync(url);

                // A non-success status, such as 404, yields default(T) without reading the body.
                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                else
                    return default(T);
            }
            catch
            {
                return default(T);
            }
        }
        private async Task<IList<T>> GetLatestFromServer<T>(string url, HttpClient http)
        {
            try
            {
                var response = await http.GetAsync(url);

                // The body must be a JSON array; a JSON null deserializes to null as well.
                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<List<T>>(await response.Content.ReadAsStringAsync());
                else
                    return null;
            }
            catch (HttpRequestException) { return null; }
        }
    }
}
