using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;

namespace SyreVex
{
    /// <summary>
    /// Special numChars values understood by the server. Positive values limit body length.
    /// </summary>
    public static class BodyText
    {
        public const int All = -1;
        public const int AsPlainText = -2;
        public const int FirstParagraph = -3;
    }

    /// <summary>
    /// A caching strategy. Implementations receive canRequest from CheckRateLimit and decide
    /// whether to call the server.
    /// </summary>
    public interface ICachingProvider
    {
        bool Cache { get; set; }
        Task<T> FetchFromCacheAsync<T>(string url, HttpClient http, bool canRequest, int expiry);
        Task<IList<T>> FetchLatestFromCacheAsync<T>(string url, HttpClient http, bool canRequest, int expiry);

        bool Invalidate(string url);
        bool Invalidate(IEnumerable<string> keys);
        bool InvalidateObject<T>(string url);
        bool InvalidateObjects<T>(IEnumerable<string> keys);

        bool InvalidateAll();
        bool InvalidateAllObjects<T>();

        /// <summary>
        /// Implementations count attempts per key. A true result means a request may go ahead; the
        /// caller hands it on as canRequest.
        /// </summary>
        Task<bool> CheckRateLimit(string key, int limit);
    }
}
