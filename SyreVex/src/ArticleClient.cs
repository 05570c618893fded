using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using SyreVex.Models;

namespace SyreVex
{
    /// <summary>
    /// Builds request URLs from the shared PortalContext and sends them through its caching
    /// provider. It holds no state of its own beyond the rate-limit constants, so clients created
    /// from the same Portal share one context and one HttpClient.
    /// </summary>
    public class ArticleClient
    {
        private PortalContext Context;
        private HttpClient Http;

        /// <summary>
        /// Rate-limit bucket name passed to the caching provider. Single-article and latest-article
        /// requests count against the same bucket.
        /// </summary>
        private const string _cacheKey = "articleAttempts";
        /// <summary>
        /// Limit passed to CheckRateLimit. How it is applied is up to the provider; NullCache
        /// ignores it.
        /// </summary>
        private const int _maxRequests = 3;
        /// <summary>
        /// Expiry handed to the provider with every fetch. Units and meaning are up to the
        /// provider.
        /// </summary>
        private const int _expiry = 200;

        /// <param name="context">An instance of the PortalContext class</param>
        /// <param name="http">An instance of the HttpClient class</param>
        public ArticleClient(PortalContext context, HttpClient http)
        {
            Context = context;
            Http = http;
        }

        /// <summary>Gets a single portal article, including attachments, embed code, metadata and all existing translations</summary>
        /// <param name="id">The id of the article to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <param name="attachments">A bool that determines whether to load file attachments or not</param>
        /// <param name="embed">A bool that determines whether to load social embed code or not</param>
        /// <param name="meta">A bool that determines whether to load custom metadata or not</param>
        /// <param name="bodies">A bool that determines whether to load translated bodies or not</param>
        /// <returns>A single instance of class Article</returns>
        public async Task<Article> GetAsync(int id, int numChars, bool attachments, bool embed, bool meta, bool bodies)
        {
            // Ids below 1 return null without a request, so the rate limit is not consumed.
            if (id < 1)
                return null;

            // Booleans are lowered because bool.ToString() gives "True"/"False". The URL is also
            // the cache key, so any change to parameter order or spelling splits existing cache
            // entries. "link=false" is fixed and is not a caller option.
            var url = string.Format("{0}/api/Article/ContentItem/{1}?numChars={2}&lang={3}&link=false&attachments={4}&embed={5}&meta={6}&bodies={7}", Context.Url, id, numChars, Context.Language, attachments.ToString().ToLowerInvariant(), embed.ToString().ToLowerInvariant(), meta.ToString().ToLowerInvariant(), bodies.ToString().ToLowerInvariant());

            // The rate check runs before the fetch so the provider can decide whether to hit the
            // server or serve stale data. Every call counts, including cache hits.
            var canRequest = await Context.CachingProvider.CheckRateLimit(_cacheKey, _maxRequests);

            var article = await Context.CachingProvider.FetchFromCacheAsync<Article>(url, Http, canRequest, _expiry);
            // Null means not found, request failure or a provider error. Only returned objects get
            // the context.
            if (article != null)
                article.SetContext(Context, Http);
            return article;
        }

        /// <param name="id">The id of the article to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <param name="attachments">A bool that determines whether to load file attachments or not</param>
        /// <param name="embed">A bool that determines whether to load social embed code or not</param>
        /// <param name="meta">A bool that determines whether to load custom metadata or not</param>
        /// <returns>A single instance of class Article</returns>
        public async Task<Article> GetAsync(int id, int numChars, bool attachments, bool embed, bool meta) => await GetAsync(id, numChars, attachments, embed, meta, bodies: true);

        /// <param name="id">The id of the article to fetch</param>
        /// <returns>A single instance of class Article</returns>
        public async Task<Article> GetAsync(int id) => await GetAsync(id, numChars: BodyText.All, attachments: true, embed: true, meta: true, bodies: true);

        /// <summary>Gets a number of the latest portal articles, including attachments, embed code, metadata and all existing translations</summary>
        /// <param name="offset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <param name="attachments">A bool that determines whether to load file attachments or not. False is default</param>
        /// <param name="embed">A bool that determines whether to load social embed code or not. False is default</param>
        /// <param name="meta">A bool that determines whether to load custom metadata or not. False is default</param>
        /// <param name="bodies">A bool that determines whether to load translated bodies or not. False is default</param>
        /// <returns>A collection class containing multiple instances of Article</returns>
        public async Task<IList<Article>> GetLatestAsync(int offset, int numArts, int numChars, bool attachments, bool embed, bool meta, bool bodies)
        {
            // A negative numArts drops the parameter entirely and leaves the count to the server.
            // For example, -1 gives "...numChars=200&lang=1..." with no numArts.
            var artStr = (numArts < 0) ? String.Empty : string.Format("&numArts={0}", numArts);
            // Unlike the single-article URL, this one also carries offset. Bools are lowercased
            // for the query string.
            var url = string.Format("{0}/api/Article/LatestItems?numChars={1}{2}&lang={3}&link=false&attachments={4}&embed={5}&offset={6}&meta={7}&bodies={8}", Context.Url, numChars, artStr, Context.Language, attachments.ToString().ToLowerInvariant(), embed.ToString().ToLowerInvariant(), offset, meta.ToString().ToLowerInvariant(), bodies.ToString().ToLowerInvariant());

            var canRequest = await Context.CachingProvider.CheckRateLimit(_cacheKey, _maxRequests);

            var articles = await Context.CachingProvider.FetchLatestFromCacheAsync<Article>(url, Http, canRequest, _expiry);
            // The result can be null on failure or empty when there are no articles. Both are
            // returned as is.
            if (articles != null && articles.Count > 0)
                foreach (var article in articles)
                    article.SetContext(Context, Http);
            return articles;
        }

        /// <param name="offset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <param name="attachments">A bool that determines whether to load file attachments or not. False is default</param>
        /// <param name="embed">A bool that determines whether to load social embed code or not. False is default</param>
        /// <param name="meta">A bool that determines whether to load custom metadata or not. False is default</param>
        /// <returns>A collection class containing multiple instances of Article</returns>
        public async Task<IList<Article>> GetLatestAsync(int offset, int numArts, int numChars, bool attachments, bool embed, bool meta) => await GetLatestAsync(offset, numArts, numChars, attachments, embed, meta, bodies: false);

        /// <param name="offset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>A collection class containing multiple instances of Article</returns>
        public async Task<IList<Article>> GetLatestAsync(int offset, int numArts, int numChars) => await GetLatestAsync(offset, numArts, numChars, attachments: false, embed: false, meta: false, bodies: false);

        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>A collection class containing multiple instances of Article</returns>
        public async Task<IList<Article>> GetLatestAsync(int numArts, int numChars) => await GetLatestAsync(0, numArts, numChars, attachments: false, embed: false, meta: false, bodies: false);

        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>A collection class containing multiple instances of Article</returns>
        public async Task<IList<Article>> GetLatestAsync(int numChars) => await GetLatestAsync(0, -1, numChars, attachments: false, embed: false, meta: false, bodies: false);
    }
}
