using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Threading.Tasks;

namespace SyreVex.Models
{
    /// <summary>
    /// A menu node that can fetch its children and articles itself, once a context is attached by
    /// MenuClient or a parent.
    /// </summary>
    public class MenuEntry
    {
        /// <summary>
        /// Same bucket and limits as MenuClient, so menu and menu-article requests count together.
        /// </summary>
        private const string _cacheKey = "menuAttempts";
        private const int _maxRequests = 4;
        private const int _expiry = 600;

        [JsonIgnore]
        private PortalContext Context;

        [JsonIgnore]
        private HttpClient Http;

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("effectiveId")]
        public int EffectiveId { get; set; }

        /// <summary>
        /// Capitalized unlike the other JSON names. Renaming this would break deserialization.
        /// </summary>
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("link")]
        public string Link { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        [JsonProperty("fontIcon")]
        public string FontIcon { get; set; }

        [JsonProperty("cssClass")]
        public string CssClass { get; set; }

        [JsonProperty("visibilityMask")]
        public string visibilityMask { get; set; }

        [JsonProperty("hideSubmenus")]
        public bool HideSubmenus { get; set; }

        /// <summary>
        /// Must be called before any fetch method, otherwise Context is null and they throw.
        /// </summary>
        internal void SetContext(PortalContext context, HttpClient http)
        {
            Context = context;
            Http = http;
        }

        /// <summary>Gets any submenus that this menu contains</summary>
        /// <returns>An IList object containing instances of MenuEntry</returns>
        public async Task<IList<MenuEntry>> GetChildrenAsync()
        {
            // The root (0) and negative ids return null, because children are not fetched for the
            // root.
            if (Id < 1)
                return null;

            var url = string.Format("{0}/api/Menu/Menu/{1}?lang={2}", Context.Url, Id, Context.Language);

            var canRequest = await Context.CachingProvider.CheckRateLimit(_cacheKey, _maxRequests);

            var children = await Context.CachingProvider.FetchLatestFromCacheAsync<MenuEntry>(url, Http, canRequest, _expiry);
            if (children != null && children.Count > 0)
                foreach (var child in children)
                    child.SetContext(Context, Http);
            return children;
        }

        /// <summary>Gets some number of articles in this menu</summary>
        /// <param name="offset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <param name="attachments">A bool that determines whether to load file attachments or not. False is default</param>
        /// <param name="embed">A bool that determines whether to load social embed code or not. False is default</param>
        /// <param name="meta">A bool that determines whether to load custom metadata or not. False is default</param>
        /// <param name="bodies">A bool that determines whether to load translated bodies or not. False is default</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetArticlesAsync(int offset, int numArts, int numChars, bool attachments, bool embed, bool meta, bool bodies)
        {
            // Id 0 is allowed here, so the root's articles can be fetched.
            if (Id < 0)
                return null;

            // A negative numArts omits the parameter and lets the server choose the count.
            var artStr = (numArts < 0) ? String.Empty : string.Format("&numArts={0}", numArts);
            // This uses the plural ContentItems endpoint with the menu id in the path.
            var url = string.Format("{0}/api/Article/ContentItems/{1}?numChars={2}{3}&lang={4}&link=false&attachments={5}&embed={6}&offset={7}&meta={8}&bodies={9}", Context.Url, Id, numChars, artStr, Context.Language, attachments.ToString().ToLowerInvariant(), embed.ToString().ToLowerInvariant(), offset, meta.ToString().ToLowerInvariant(), bodies.ToString().ToLowerInvariant());

            var canRequest = await Context.CachingProvider.CheckRateLimit(_cacheKey, _maxRequests);

            // Article reads from a menu count against the menu bucket, not the article one.
            var articles = await Context.CachingProvider.FetchLatestFromCacheAsync<Article>(url, Http, canRequest, _expiry);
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
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetArticlesAsync(int offset, int numArts, int numChars, bool attachments, bool embed, bool meta) => await GetArticlesAsync(offset, numArts, numChars, attachments, embed, meta, bodies: false);

        /// <param name="offset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetArticlesAsync(int offset, int numArts, int numChars) => await GetArticlesAsync(offset, numArts, numChars, attachments: false, embed: false, meta: false, bodies: false);

        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetArticlesAsync(int numArts, int numChars) => await GetArticlesAsync(0, numArts, numChars, attachments: false, embed: false, meta: false, bodies: false);

        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetArticlesAsync(int numChars) => await GetArticlesAsync(0, -1, numChars, attachments: false, embed: false, meta: false, bodies: false);

        // latest

        /// <summary>Gets some number of latest articles that sort with the newest first</summary> 
        /// <param name="offset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <param name="attachments">A bool that determines whether to load file attachments or not. False is default</param>
        /// <param name="embed">A bool that determines whether to load social embed code or not. False is default</param>
        /// <param name="meta">A bool that determines whether to load custom metadata or not. False is default</param>
        /// <param name="bodies">A bool that determines whether to load translated bodies or not. False is default</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetLatestArticlesAsync(int offset, int numArts, int numChars, bool attachments, bool embed, bool meta, bool bodies)
        {
            // Same rules as GetArticlesAsync. Only the trailing latest=true differs, which also
            // gives it its own cache key.
            if (Id < 0)
                return null;

            var artStr = (numArts < 0) ? String.Empty : string.Format("&numArts={0}", numArts);
            // latest=true comes last, so this URL never collides with GetArticlesAsync's cache
            // key.
            var url = string.Format("{0}/api/Article/ContentItems/{1}?numChars={2}{3}&lang={4}&link=false&attachments={5}&embed={6}&offset={7}&meta={8}&bodies={9}&latest=true", Context.Url, Id, numChars, artStr, Context.Language, attachments.ToString().ToLowerInvariant(), embed.ToString().ToLowerInvariant(), offset, meta.ToString().ToLowerInvariant(), bodies.ToString().ToLowerInvariant());

            var canRequest = await Context.CachingProvider.CheckRateLimit(_cacheKey, _maxRequests);

            // Results are null on failure or when rate-limited by a provider.
            var articles = await Context.CachingProvider.FetchLatestFromCacheAsync<Article>(url, Http, canRequest, _expiry);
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
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetLatestArticlesAsync(int offset, int numArts, int numChars, bool attachments, bool embed, bool meta) => await GetLatestArticlesAsync(offset, numArts, numChars, attachments, embed, meta, bodies: false);

        /// <param name="offset">An int of the optional article offset. If not specified, no offset is used</param>
        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetLatestArticlesAsync(int offset, int numArts, int numChars) => await GetLatestArticlesAsync(offset, numArts, numChars, attachments: false, embed: false, meta: false, bodies: false);

        /// <param name="numArts">An int of the number of articles to fetch</param>
        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetLatestArticlesAsync(int numArts, int numChars) => await GetLatestArticlesAsync(0, numArts, numChars, attachments: false, embed: false, meta: false, bodies: false);

        /// <param name="numChars">An integer that determines the total length of the returned body text</param>
        /// <returns>An IList object containing instances of Article</returns>
        public async Task<IList<Article>> GetLatestArticlesAsync(int numChars) => await GetLatestArticlesAsync(0, -1, numChars, attachments: false, embed: false, meta: false, bodies: false);
    }

    /// <summary>
    /// Path holds menu ids as sent by the server.
    /// </summary>
    public class MenuEntryWithPath : MenuEntry
    {
        [JsonProperty("path")]
        public int[] Path { get; set; }
    }
}
