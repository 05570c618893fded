using System;
using System.Threading.Tasks;
using System.Net.Http;
using SyreVex.Models;

namespace SyreVex
{
    /// <summary>
    /// Menu lookups share the "menuAttempts" bucket with MenuEntry's own requests, and the
    /// constants are repeated there.
    /// </summary>
    public class MenuClient
    {
        private PortalContext Context;
        private HttpClient Http;

        private const string _cacheKey = "menuAttempts";
        private const int _maxRequests = 4;
        private const int _expiry = 600;

        /// <param name="context">An instance of the PortalContext class</param>
        /// <param name="http">An instance of the HttpClient class</param>
        public MenuClient(PortalContext context, HttpClient http)
        {
            Context = context;
            Http = http;
        }

        /// <summary>Gets a menu reference</summary>
        /// <param name="id">The id of the menu to fetch</param>
        /// <returns>A single instance of class MenuEntry</returns>
        public MenuEntry GetReference(int id)
        {
            // Id 0 is the portal root and is valid here, unlike in GetChildrenAsync. Negative ids
            // give null.
            if (id < 0)
                return null;
            // Builds a local reference without any request, so Name and other fields stay unset
            // except for the root.
            var entry = new MenuEntry();
            entry.Id = id;
            entry.SetContext(Context, Http);

            // Set name explicitly for root
            if (id == 0)
                entry.Name = "Portal";

            return entry;
        }

        /// <summary>Gets a menu reference to the portal root (same as calling GetReference with id = 0)</summary>
        /// <returns>A single instance of class MenuEntry</returns>
        public MenuEntry GetRoot() => GetReference(0);

        /// <summary>Gets a single menu</summary>
        /// <param name="id">The id of the menu to fetch</param>
        /// <returns>A single instance of class MenuEntry</returns>
        public async Task<MenuEntry> GetAsync(int id)
        {
            // The root is never fetched from the server. A synthetic entry named "Portal" is
            // returned instead.
            if (id < 0)
                return null;
            else if (id == 0)
                return GetReference(0);

            // The URL doubles as the cache key and includes the language, so switching language
            // does not return cached entries from another language.
            var url = string.Format("{0}/api/Menu/MenuItem/{1}?lang={2}", Context.Url, id, Context.Language);

            var canRequest = await Context.CachingProvider.CheckRateLimit(_cacheKey, _maxRequests);

            var menu = await Context.CachingProvider.FetchFromCacheAsync<MenuEntry>(url, Http, canRequest, _expiry);
            if (menu != null)
                menu.SetContext(Context, Http);
            return menu;
        }
    }
}
