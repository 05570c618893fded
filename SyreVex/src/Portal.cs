using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SyreVex.Models;

namespace SyreVex
{
    /// <summary>
    /// Entry point. It owns one HttpClient and cookie handler shared by all clients it creates, so
    /// anti-forgery and login cookies apply to every later request.
    /// </summary>
    public class Portal
    {
        private PortalContext Context;
        private HttpClient Http;
        private HttpClientHandler HttpHandler;

        /// <param name="url">The portal base url</param>
        /// <param name="apiKey">The portal API key</param>
        public Portal(string url, string apiKey)
        {
            Context = new PortalContext(url, apiKey);
            // Reads go uncached until WithCache is called.
            Context.CachingProvider = NullCache.Instance; // no caching by default
            // Cookies must be enabled so GetAntiXSRFAsync can read the token cookie and the login
            // session persists.
            HttpHandler = new HttpClientHandler() { UseCookies = true };
            Http = new HttpClient(HttpHandler);
            // The API key is sent on every request as a default header.
            Http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        }

        /// <summary>Enables caching through a user provided caching provider</summary>
        /// <param name="cachingProvider">An instance of a class that implements ICachingProvider. If null, NullCache is used</param>
        /// <returns>The current Portal instance</returns>
        public Portal WithCache(ICachingProvider cachingProvider)
        {
            // The bool overload already returns this. Its result is discarded and this is returned
            // again.
            WithCache(cachingProvider, true);
            return this;
        }

        /// <summary>Enables caching through a user provided caching provider</summary>
        /// <param name="cachingProvider">An instance of a class that implements ICachingProvider. If null, NullCache is used</param>
        /// <param name="useCache">Optional user bool for enabling cache use, stored to the provider. True is default.</param>
        /// <returns>The current Portal instance</returns>
        public Portal WithCache(ICachingProvider cachingProvider, bool useCache)
        {
            // A null provider falls back to NullCache. Setting Cache on the shared NullCache
            // instance affects every Portal that uses it.
            Context.CachingProvider = cachingProvider ?? NullCache.Instance;
            Context.CachingProvider.Cache = useCache;
            return this;
        }

        /// <summary>Gets an article client for the current portal</summary>
        /// <returns>An instance of the ArticleClient class</returns>
        public ArticleClient Articles() => new ArticleClient(Context, Http);

        /// <summary>Gets a contact client for the current portal</summary>
        /// <returns>An instance of the ContactClient class</returns>
        public ContactClient Contact() => new ContactClient(Context, Http);

        /// <summary>Gets a menu client for the current portal</summary>
        /// <returns>An instance of the MenuClient class</returns>
        public MenuClient Menus() => new MenuClient(Context, Http);

        /// <summary>Gets a search client for the current portal</summary>
        /// <returns>An instance of the SearchClient class</returns>
        public SearchClient Search() => new SearchClient(Context, Http);

        /// <summary>
        /// Requests a token cookie and copies it into the X-XSRF-TOKEN header for later requests.
        /// Call this before LoginAsync.
        /// </summary>
        public async Task<bool> GetAntiXSRFAsync()
        {
            try
            {
                var response = await Http.GetAsync(Context.Url + "/api/Account/GetAntiXSRF");

                // Reads the cookie from the handler rather than the response, so a token stored
                // earlier is also found. The status code is not checked.
                var tokenCookie = HttpHandler.CookieContainer.GetCookies(new Uri(Context.Url)).OfType<System.Net.Cookie>().Where(c => c.Name == "XSRF-TOKEN").FirstOrDefault();

                if (tokenCookie != null)
                {
                    // Removed first because Add would otherwise append a second value.
                    Http.DefaultRequestHeaders.Remove("X-XSRF-TOKEN");
                    Http.DefaultRequestHeaders.Add("X-XSRF-TOKEN", tokenCookie.Value);
                }

                // True means only that no exception was thrown. It does not confirm that a token
                // was found.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Item1 is a LoginCode value. Item2 holds the reasons only on Error, and is null
        /// otherwise.
        /// </summary>
        public async Task<Tuple<int, IEnumerable<string>>> LoginAsync(LoginModel model)
        {
            // prepare request content
            var ms = new MemoryStream();
            var sw = new StreamWriter(ms);

            sw.Write(JsonConvert.SerializeObject(model));
            sw.Flush();
            // The stream is rewound so StreamContent sends it from the start.
            ms.Seek(0, SeekOrigin.Begin);

            var stream = new StreamContent(ms);
            stream.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            try
            {
                var response = await Http.PostAsync(Context.Url + "/api/Account/Login", stream);
                sw.Dispose();
                ms.Dispose();

                if (response.IsSuccessStatusCode)
                {
                    return Tuple.Create<int, IEnumerable<string>>(LoginCode.Success, null);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return Tuple.Create<int, IEnumerable<string>>(LoginCode.Challenge, null);
                }
                else
                {
                    // Other failures expect a JSON string array. A different body throws and falls
                    // into the catch, which reports the connectivity message.
                    var reasons = JsonConvert.DeserializeObject<List<string>>(await response.Content.ReadAsStringAsync());
                    return Tuple.Create<int, IEnumerable<string>>(LoginCode.Error, reasons);
                }
            }
            catch
            {
                // This also runs when the disposals or deserialization in the try block fail.
                // Disposing again is harmless.
                sw.Dispose();
                ms.Dispose();
                return Tuple.Create<int, IEnumerable<string>>(LoginCode.Error, new string[] { "Could not reach SyreVex. Please make sure that you are connected to the internet." });
            }
        }
    }

    /// <summary>
    /// Shared mutable state for all clients of one Portal. Changing Language affects later URLs and
    /// therefore cache keys.
    /// </summary>
    public class PortalContext
    {
        internal string Url;
        internal string ApiKey;
        public ICachingProvider CachingProvider { get; internal set; }
        public int Language;

        /// <param name="url">The portal base url</param>
        /// <param name="apiKey">The portal API key</param>
        public PortalContext(string url, string apiKey)
        {
            Url = url;
            ApiKey = apiKey;
            // Language is a numeric id sent as "lang".
            Language = 1; // default language id
        }
    }
}
