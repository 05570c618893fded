using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using SyreVex.Models;

namespace SyreVex
{
    /// <summary>
    /// Search uses its own rate-limit bucket with a higher limit.
    /// </summary>
    public class SearchClient
    {
        private PortalContext Context;
        private HttpClient Http;

        private const string _cacheKey = "searchAttempts";
        private const int _maxRequests = 10;
        private const int _expiry = 200;

        /// <param name="context">An instance of the PortalContext class</param>
        /// <param name="http">An instance of the HttpClient class</param>
        public SearchClient(PortalContext context, HttpClient http)
        {
            Context = context;
            Http = http;
        }

        /// <summary>Searches for arts using a query string. To include/exclude words, use the symbols + / and -, including as part of the query string.</summary>
        /// <param name="queryString">The query string to use, in UTF8 or comparable format. The string will be interpreted as one single word</param>
        /// <param name="articleoffset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetAsync(string queryString, int articleoffset, int numArts, int numChars)
        {
            // A null query or a count of zero returns null. A negative numArts, as the
            // two-argument overload passes, drops the parameter and leaves the count to the server.
            if (queryString == null || numArts == 0)
                return null;

            try
            {
                var artStr = (numArts < 0) ? String.Empty : string.Format("numArts={0}&", numArts);
                // The query is lowercased and escaped as one value, so "+" and "-" reach the
                // server encoded as part of the text. The path has a trailing slash before "?",
                // unlike the other endpoints.
                var url = string.Format("{0}/api/Article/Search/?{1}numChars={2}&lang={3}&offset={4}&query={5}&includeBody=true", Context.Url, artStr, numChars, Context.Language, articleoffset, Uri.EscapeDataString(queryString.ToLowerInvariant()));

                var canRequest = await Context.CachingProvider.CheckRateLimit(_cacheKey, _maxRequests);

                var articles = await Context.CachingProvider.FetchLatestFromCacheAsync<Article>(url, Http, canRequest, _expiry);
                if (articles != null && articles.Count > 0)
                    foreach (var article in articles)
                        article.SetContext(Context, Http);
                return articles;
            }
            catch (Exception) { return null; }
        }

        /// <param name="queryString">The query string to use, in UTF8 or comparable format. The string will be interpreted as one single word</param>
        /// <param name="articleoffset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetAsync(string queryString, int articleoffset) => await GetAsync(queryString, articleoffset, -1, BodyText.All);
    }
}
