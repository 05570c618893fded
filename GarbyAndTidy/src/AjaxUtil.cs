/*
 * Wraps every call this app makes to its web API and keeps a local Akavache cache of the results
 * it reads. Write calls serialize a model to JSON in a MemoryStream and send it with POST or PUT.
 * They report the outcome as a body, an object or a bool, and return null or false on failure;
 * some also set the shared IsConnectionError flag so callers can tell a transport failure from a
 * rejected request. Read calls look up a key in BlobCache.UserAccount and fetch only when it is
 * absent, then store the result with an expiry and flush. Calls that need an account run
 * EnsureLoginAsync on the same HttpClient first, and the comment-update methods chain the ticket
 * and comment caches and keep one list of ticket ids that received new comments.
 */
using Akavache;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace GarbyAndTidy
{
    /// <summary>
    /// The class is static, so the cache setup and IsConnectionError are shared by every caller.
    /// </summary>
    public static class AjaxUtil
    {
        /// <summary>
        /// Base address of the API, read from the GARBYANDTIDY_API_URL environment variable on
        /// every access, with a built-in address used when the variable is unset. Each request
        /// appends a path that begins with a slash.
        /// </summary>
        private static string URL => Environment.GetEnvironmentVariable("GARBYANDTIDY_API_URL") ?? "https://app.streetcare.example/";
        /// <summary>
        /// Cleared at the start of PostTicketAsync, EncodeAddressAsync, PostTicketCommentAsync,
        /// PostTicketFeedbackAsync and UpdateMessagingToken, and by
        /// GetTicketFeedbackPostabilityAsync after a cache miss. It is set true only when one of
        /// these catches an HttpRequestException, and a non-success status leaves it false.
        /// LoginAsync, RegisterAsync and the cache methods never touch it, so it describes the most
        /// recent of those six calls.
        /// </summary>
        public static bool IsConnectionError;

        /// <summary>
        /// Sends the ticket model as JSON and returns the raw response body on a success status.
        /// Returns null both for a non-success status and for any exception; IsConnectionError is
        /// true only when that exception was an HttpRequestException.
        /// </summary>
        public static async Task<string> PostTicketAsync(HttpClient hc, TicketModel model)
        {
            IsConnectionError = false;
            MemoryStream ms = null;
            StreamWriter sw = null;
            ms = new MemoryStream();
            // A StreamWriter over the stream writes UTF-8 text. Every method here that sends a
            // body repeats the same write, flush and rewind sequence.
            sw = new StreamWriter(ms);
            // POST Request
            var payload = JsonConvert.SerializeObject(model);

            // Write in stream
            sw.Write(payload);
            // Flush moves the buffered text into the MemoryStream; without it the stream would be
            // empty or short when sent.
            sw.Flush();
            // Rewinds so StreamContent reads the payload from its first byte; left at the end, the
            // request would go out with an empty body.
            ms.Seek(0, SeekOrigin.Begin);

            // Write it to request
            var sc = new StreamContent(ms);

            // Set headers
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            try
            {
                // The writer and stream are disposed once the response has arrived, both on this
                // path and in the catch block.
                var resp = await hc.PostAsync(URL + "/api/Ticket/PostTicket", sc);
                sw.Dispose();
                ms.Dispose();
                if (resp.IsSuccessStatusCode)
                {
                    // The body is read as a string and returned unparsed, so the caller decides
                    // how to interpret it.
                    return await resp.Content.ReadAsStringAsync();
                }
                return null;
            }
            catch (Exception e)
            {
                // Only a transport-level failure counts as a connection error. Any other
                // exception, such as a timed-out request surfacing as a cancellation, returns null
                // with the flag left false.
                IsConnectionError = e is HttpRequestException;
                sw.Dispose();
                ms.Dispose();
                return null;
            }
        }
        /// <summary>
        /// Asks the API to geocode an address and returns the parsed GpsLocationModel on a success
        /// status, or null otherwise. The address is sent as the Id of an IdModel with ", Malta"
        /// appended, so "1 Main Street" goes out as "1 Main Street, Malta".
        /// </summary>
        public static async Task<GpsLocationModel> EncodeAddressAsync(HttpClient hc, string address)
        {
            IsConnectionError = false;
            MemoryStream ms = null;
            StreamWriter sw = null;
            ms = new MemoryStream();
            sw = new StreamWriter(ms);
            // POST Request
            var payload = JsonConvert.SerializeObject(new IdModel { Id = address + ", Malta" });

            // Write in stream
            sw.Write(payload);
            sw.Flush();
            ms.Seek(0, SeekOrigin.Begin);

            // Write it to request
            var sc = new StreamContent(ms);

            // Set headers
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            try
            {
                var resp = await hc.PostAsync(URL + "/api/Registry/EncodeAddress?uname=YOUR_GEOCODE_USERNAME&pw=YOUR_GEOCODE_PASSWORD", sc);
                sw.Dispose();
                ms.Dispose();
                if (resp.IsSuccessStatusCode)
                {
                    // A success body is deserialized into GpsLocationModel; a body that is not
                    // valid JSON for that type throws inside the try and so returns null with
                    // IsConnectionError false.
                    return JsonConvert.DeserializeObject<GpsLocationModel>(await resp.Content.ReadAsStringAsync());
                }
                return null;
            }
            catch (Exception e)
            {
                IsConnectionError = e is HttpRequestException;
                sw.Dispose();
                ms.Dispose();
                return null;
            }
        }
        /// <summary>
        /// Posts the credentials and reports only whether the status code was a success; the body
        /// is ignored. Any exception yields false without touching IsConnectionError.
        /// </summary>
        public static async Task<bool> LoginAsync(HttpClient hc, ServiceAuthModel model)
        {
            // Pre-declaration
            MemoryStream ms = null;
            StreamWriter sw = null;
            ms = new MemoryStream();
            sw = new StreamWriter(ms);
            // POST Request
            var payload = JsonConvert.SerializeObject(model);

            // Write in stream
            sw.Write(payload);
            sw.Flush();
            ms.Seek(0, SeekOrigin.Begin);

            StreamContent sc = new StreamContent(ms);
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            try
            {
                var resp = await hc.PostAsync(URL + "/api/Account/Login", sc);

                // Free-up resource
                sw.Dispose();
                ms.Dispose();
                return resp.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                // Free-up resource
                sw.Dispose();
                ms.Dispose();
                return false;
            }
        }
        /// <summary>
        /// Same shape as LoginAsync, against the registration endpoint: true on a success status,
        /// false on a non-success status or any exception.
        /// </summary>
        public static async Task<bool> RegisterAsync(HttpClient hc, ServiceAuthModel model)
        {
            // Pre-declaration
            MemoryStream ms = null;
            StreamWriter sw = null;
            ms = new MemoryStream();
            sw = new StreamWriter(ms);
            // POST Request
            var payload = JsonConvert.SerializeObject(model);
            // Write in stream
            sw.Write(payload);
            sw.Flush();
            ms.Seek(0, SeekOrigin.Begin);

            StreamContent sc = new StreamContent(ms);
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            try
            {
                var resp = await hc.PostAsync(URL + "/api/Account/Register", sc);
                // Free-up resource
                sw.Dispose();
                ms.Dispose();
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                // Free-up resource
                sw.Dispose();
                ms.Dispose();
                return false;
            }
        }
        /// <summary>
        /// Called before every request that needs an account. It tries to log in, and only if that
        /// fails does it register and, when registration succeeds, log in again. Example: login
        /// false, register true, login true gives true after three requests; login false, register
        /// false gives false after two, since &amp;&amp; skips the second login.
        /// </summary>
        public static async Task<bool> EnsureLoginAsync(HttpClient hc, ServiceAuthModel model)
        {
            return await LoginAsync(hc, model) || (await RegisterAsync(hc, model) && await LoginAsync(hc, model));
        }
        /// <summary>
        /// Returns the contact link text, served from the cache for one day after a successful
        /// fetch. Returns null when the request fails; that failure is not cached, so the next call
        /// tries again.
        /// </summary>
        public static async Task<string> GetContactLinkAsync(HttpClient hc)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            // ApplicationName must be set before BlobCache.UserAccount is first used, because
            // Akavache uses it to name its storage. ForcedDateTimeKind makes dates read back from
            // the cache come out as local time. Every cache method repeats these two lines before
            // touching the cache.
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = (await bc.GetAllKeys().ToTask());
            // Presence is tested against the full key list, and a hit returns the stored value
            // without any request.
            if (keys.Contains("contact_link"))
            {
                return await bc.GetObject<string>("contact_link").ToTask();
            }
            try
            {
                // GetStringAsync throws on a non-success status, so only a successful body reaches
                // the cache.
                var resp = await hc.GetStringAsync(URL + "/api/Registry/GetContactLink");
                // Insert in cache
                await bc.InsertObject("contact_link", resp, DateTimeOffset.Now.AddDays(1)).ToTask();
                // Flush writes the insert through to storage before the value is returned.
                await bc.Flush().ToTask();
                return resp;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the signed-in user's tickets from the cache when the list key exists; otherwise
        /// it fetches them, caches them for seven days and returns them. Each ticket's status is
        /// also stored under its own key, the same key CacheTicketStatusAsync writes. On any
        /// failure it returns an empty array, which implements IList but cannot be added to.
        /// </summary>
        public static async Task<IList<UserTicketModel>> GetMyTicketsAsync(HttpClient hc, ServiceAuthModel creds)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = (await bc.GetAllKeys().ToTask());
            if (keys.Contains("my_ticket_cases"))
            {
                return await bc.GetObject<List<UserTicketModel>>("my_ticket_cases").ToTask();
            }
            try
            {
                // Perform request
                await EnsureLoginAsync(hc, creds);
                // Dates in the response are converted to local time, the same kind
                // ForcedDateTimeKind gives values read back from the cache.
                var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetMyTickets");
                var tks = JsonConvert.DeserializeObject<List<UserTicketModel>>(resp, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
                // Insert in cache
                await bc.InsertObject("my_ticket_cases", tks, DateTimeOffset.Now.AddDays(7)).ToTask();
                // Status keys take the form my_ticket_{TicketId}_status, the form
                // CacheMyTicketAsync and CacheTicketStatusAsync also write. Example: ticket "42"
                // is stored under "my_ticket_42_status".
                foreach (var tk in tks)
                {
                    await bc.InsertObject("my_ticket_" + tk.TicketId + "_status", tk.Status, DateTimeOffset.Now.AddDays(7)).ToTask();
                }
                await bc.Flush().ToTask();
                return tks;
            }
            catch
            {
                // Covers network errors, a non-success status (GetStringAsync throws on those) and
                // unparsable JSON; nothing is cached on this path.
                return Array.Empty<UserTicketModel>();
            }
        }

        /// <summary>
        /// Refreshes the ticket list and per-ticket status keys without regard to what is cached.
        /// It has no try/catch, so request or parse failures propagate to the caller, including
        /// through CacheMyTicketAsync and UpdateAllCommentsAsync.
        /// </summary>
        public static async Task CacheMyTicketsAsync(HttpClient hc, ServiceAuthModel creds)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            // Perform request
            await EnsureLoginAsync(hc, creds);
            var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetMyTickets");
            var tks = JsonConvert.DeserializeObject<List<UserTicketModel>>(resp, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
            // Insert in cache
            await bc.InsertObject("my_ticket_cases", tks, DateTimeOffset.Now.AddDays(7)).ToTask();
            foreach (var tk in tks)
            {
                await bc.InsertObject("my_ticket_" + tk.TicketId + "_status", tk.Status, DateTimeOffset.Now.AddDays(7)).ToTask();
            }
            await bc.Flush().ToTask();
        }

        /// <summary>
        /// Refreshes one ticket inside the cached list. When the list key exists, it fetches the
        /// ticket, merges it and rewrites the whole list along with that ticket's status key; when
        /// the key is missing, it loads the full list through CacheMyTicketsAsync instead.
        /// Exceptions are not caught here.
        /// </summary>
        public static async Task CacheMyTicketAsync(HttpClient hc, ServiceAuthModel creds, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = (await bc.GetAllKeys().ToTask());
            if (keys.Contains("my_ticket_cases"))
            {
                var tks = await bc.GetObject<List<UserTicketModel>>("my_ticket_cases").ToTask();
                // Perform request
                await EnsureLoginAsync(hc, creds);
                // An empty body leaves the cache untouched; only a non-empty one is parsed and
                // merged.
                var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetMyTicket/" + id);
                if (!string.IsNullOrEmpty(resp))
                {
                    var tk = JsonConvert.DeserializeObject<UserTicketModel>(resp, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
                    // Tickets are matched by TicketId. With no match the fetched ticket is
                    // appended; otherwise the cached object is updated in place through FromModel,
                    // so its position in the list is kept.
                    var updTk = tks.Where(utm => utm.TicketId == id).FirstOrDefault();
                    if (updTk == null)
                    {
                        tks.Add(tk);
                    }
                    else
                    {
                        updTk.FromModel(tk);
                    }
                    // The list is rewritten with a fresh seven-day expiry, so a merge also extends
                    // the lifetime of every other ticket in it.
                    await bc.InsertObject("my_ticket_cases", tks, DateTimeOffset.Now.AddDays(7)).ToTask();
                    await bc.InsertObject("my_ticket_" + id + "_status", tk.Status, DateTimeOffset.Now.AddDays(7)).ToTask();
                    await bc.Flush().ToTask();
                }
            }
            else
            {
                await CacheMyTicketsAsync(hc, creds);
            }
        }

        /// <summary>
        /// Returns a ticket's comments, cached per ticket under my_ticket_{id}_comments for seven
        /// days. A cache hit skips the network entirely, so new comments appear only after
        /// CacheTicketCommentsAsync or UpdateTicketCommentsAsync rewrites that key. Any failure
        /// returns an empty array and caches nothing.
        /// </summary>
        public static async Task<IList<TicketCommentViewModel>> GetTicketCommentsAsync(HttpClient hc, ServiceAuthModel creds, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = (await bc.GetAllKeys().ToTask());
            if (keys.Contains("my_ticket_" + id + "_comments"))
            {
                return await bc.GetObject<List<TicketCommentViewModel>>("my_ticket_" + id + "_comments").ToTask();
            }
            try
            {
                // Perform request
                await EnsureLoginAsync(hc, creds);
                var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetTicketComments/" + id);
                var comments = JsonConvert.DeserializeObject<List<TicketCommentViewModel>>(resp, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
                // Insert in cache
                await bc.InsertObject("my_ticket_" + id + "_comments", comments, DateTimeOffset.Now.AddDays(7)).ToTask();
                await bc.Flush().ToTask();
                return comments;
            }
            catch
            {
                return Array.Empty<TicketCommentViewModel>();
            }
        }

        /// <summary>
        /// Does a full fetch of one ticket's comments into the cache every time it is called;
        /// unlike GetTicketCommentsAsync, it neither reads the cache nor catches exceptions.
        /// </summary>
        public static async Task CacheTicketCommentsAsync(HttpClient hc, ServiceAuthModel creds, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            await EnsureLoginAsync(hc, creds);
            var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetTicketComments/" + id);
            var comments = JsonConvert.DeserializeObject<List<TicketCommentViewModel>>(resp, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
            // Insert in cache
            await bc.InsertObject("my_ticket_" + id + "_comments", comments, DateTimeOffset.Now.AddDays(7)).ToTask();
            await bc.Flush().ToTask();
        }

        /// <summary>
        /// Brings one ticket's cached comments up to date and reports whether anything new arrived.
        /// A missing key and an empty cached list both run a full fetch and return true when it
        /// holds any comment. Otherwise only comments after the newest cached UpdateTime are
        /// requested and merged. Only that incremental request sits in a try, so a failing full
        /// fetch throws to the caller.
        /// </summary>
        public static async Task<bool> UpdateTicketCommentsAsync(HttpClient hc, ServiceAuthModel creds, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = (await bc.GetAllKeys().ToTask());
            if (keys.Contains("my_ticket_" + id + "_comments"))
            {
                var comments = await bc.GetObject<List<TicketCommentViewModel>>("my_ticket_" + id + "_comments").ToTask();
                // An empty list has no date to ask from, so the whole list is fetched again.
                if (comments.Count == 0)
                {
                    await CacheTicketCommentsAsync(hc, creds, id);
                    comments = await bc.GetObject<List<TicketCommentViewModel>>("my_ticket_" + id + "_comments").ToTask();
                    return comments.Count > 0;
                }
                // Get last stored comment date and ask for updates
                var latestTime = comments.Select(cmt => cmt.UpdateTime).Aggregate(comments[0].UpdateTime, (acc, cur) => cur > acc ? cur : acc);
                // The local time is converted to UTC and serialized as a JSON date string,
                // surrounding quotes included, which becomes the since query value.
                var since = JsonConvert.SerializeObject(latestTime.ToUniversalTime(), new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc });

                try
                {
                    // Perform request
                    await EnsureLoginAsync(hc, creds);
                    var resp = await hc.GetStringAsync($"{URL}/api/Ticket/GetTicketComments/{id}?since={since}");
                    var newComments = JsonConvert.DeserializeObject<List<TicketCommentViewModel>>(resp, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
                    var cachedCount = comments.Count;
                    // Concat puts the cached comments first, so when CommentComparer treats a
                    // cached and a fetched comment as equal, Distinct keeps the cached one; the
                    // result is then sorted by UpdateTime. Example: 3 cached plus 2 fetched, one
                    // equal to a cached comment, gives 4.
                    comments = comments.Concat(newComments).Distinct(new CommentComparer()).OrderBy(c => c.UpdateTime).ToList();

                    // Insert in cache
                    await bc.InsertObject("my_ticket_" + id + "_comments", comments, DateTimeOffset.Now.AddDays(7)).ToTask();
                    await bc.Flush().ToTask();
                    // True only when the merge added comments that were not cached yet; a comment
                    // sent again at the since boundary is no update. A merge that changes nothing
                    // still rewrites the cache.
                    return comments.Count > cachedCount;
                }
                catch
                {
                    // A failed incremental fetch returns false and leaves the cached list as it
                    // was.
                    return false;
                }
            }
            else
            {
                // With no cached key yet, a full fetch fills it, and the result counts as an
                // update when it holds at least one comment.
                await CacheTicketCommentsAsync(hc, creds, id);
                var comments = await bc.GetObject<List<TicketCommentViewModel>>("my_ticket_" + id + "_comments").ToTask();
                return comments.Count > 0;
            }
        }

        /// <summary>
        /// Fetches the status text of one ticket, always from the network, and stores it under the
        /// status key the ticket-list methods write. Returns the text, or null on any failure
        /// without changing the cache.
        /// </summary>
        public static async Task<string> CacheTicketStatusAsync(HttpClient hc, ServiceAuthModel creds, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            try
            {
                // Perform request
                await EnsureLoginAsync(hc, creds);
                var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetTicketStatus/" + id);
                // Insert in cache
                await bc.InsertObject("my_ticket_" + id + "_status", resp, DateTimeOffset.Now.AddDays(7)).ToTask();
                await bc.Flush().ToTask();
                return resp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Refreshes the ticket list, then runs UpdateTicketCommentsAsync for each id returned by
        /// StorageUtil.GetTicketIdsAsync. Ids that got new comments are recorded in the
        /// my_updated_tickets list, which is stored with no expiry. Returns true only when this run
        /// added an id that was not already in that list.
        /// </summary>
        public static async Task<bool> UpdateAllCommentsAsync(HttpClient hc, ServiceAuthModel creds)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            // The key list is read before CacheMyTicketsAsync runs; only the my_updated_tickets
            // check below uses it.
            var keys = await bc.GetAllKeys().ToTask();
            await CacheMyTicketsAsync(hc, creds);
            var ids = await StorageUtil.GetTicketIdsAsync();
            bool retVal = false;
            List<string> dirtyTickets = new();
            List<string> oldDirtyTickets = new();
            // Both lists start from the stored ids, so the result can be measured against what was
            // already marked.
            if (keys.Contains("my_updated_tickets"))
            {
                var dt = await bc.GetObject<List<string>>("my_updated_tickets").ToTask();
                if (dt != null && dt.Count > 0)
                {
                    dirtyTickets.AddRange(dt);
                    oldDirtyTickets.AddRange(dt);
                }
            }
            foreach (var id in ids)
            {
                var val = await UpdateTicketCommentsAsync(hc, creds, id);
                retVal |= val;
                if (val)
                {
                    dirtyTickets.Add(id);
                }
            }
            // Duplicates are dropped before saving. Example: stored ["A"], and this run finds new
            // comments for "A" and "B"; the saved list is ["A", "B"] and Except leaves ["B"], so
            // the method returns true. Had only "A" changed, it would return false even though
            // comments were added.
            var diff = dirtyTickets.Distinct().ToList();
            // Cache the dirty tickets
            await bc.InsertObject("my_updated_tickets", diff).ToTask();
            await bc.Flush().ToTask();
            return (diff.Except(oldDirtyTickets)).Count() > 0;
        }
        /// <summary>
        /// Single-ticket form of UpdateAllCommentsAsync. It refreshes that ticket in the cached
        /// list via CacheMyTicketAsync, updates its comments and adds its id to my_updated_tickets
        /// when new comments arrived. Returns true only when the id was not in that list before.
        /// </summary>
        public static async Task<bool> UpdateCommentsAsync(HttpClient hc, ServiceAuthModel creds, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = await bc.GetAllKeys().ToTask();
            await CacheMyTicketAsync(hc, creds, id);
            await StorageUtil.GetTicketIdsAsync();
            List<string> dirtyTickets = new();
            List<string> oldDirtyTickets = new();
            if (keys.Contains("my_updated_tickets"))
            {
                var dt = await bc.GetObject<List<string>>("my_updated_tickets").ToTask();
                if (dt != null && dt.Count > 0)
                {
                    dirtyTickets.AddRange(dt);
                    oldDirtyTickets.AddRange(dt);
                }
            }
            if (await UpdateTicketCommentsAsync(hc, creds, id))
            {
                dirtyTickets.Add(id);
            }
            var diff = dirtyTickets.Distinct().ToList();
            // Cache the dirty tickets
            await bc.InsertObject("my_updated_tickets", diff).ToTask();
            await bc.Flush().ToTask();
            return diff.Except(oldDirtyTickets).Count() > 0;
        }

        /// <summary>
        /// Returns a comment's image bytes. The server sends the image as base64 text, which is
        /// cached unchanged under comment_image_{id} with no expiry and decoded on every read.
        /// Returns null when the fetch, or the decoding of a fresh response, fails.
        /// </summary>
        public static async Task<byte[]> GetCommentImageAsync(HttpClient hc, ServiceAuthModel creds, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = (await bc.GetAllKeys().ToTask());
            if (keys.Contains("comment_image_" + id))
            {
                var imgBase64 = await bc.GetObject<string>("comment_image_" + id).ToTask();
                return Convert.FromBase64String(imgBase64);
            }
            try
            {
                // Perform request
                await EnsureLoginAsync(hc, creds);
                var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetCommentImage/" + id);
                await bc.InsertObject("comment_image_" + id, resp).ToTask();
                var image = Convert.FromBase64String(resp);
                await bc.Flush().ToTask();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as GetCommentImageAsync for ticket images, keyed by both ticket id and index;
        /// ticket "7" at index 2 is cached as ticket_image_7_2.
        /// </summary>
        public static async Task<byte[]> GetTicketImageAsync(HttpClient hc, ServiceAuthModel creds, string id, int index)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = await bc.GetAllKeys().ToTask();
            if (keys.Contains($"ticket_image_{id}_{index}"))
            {
                var imgBase64 = await bc.GetObject<string>($"ticket_image_{id}_{index}").ToTask();
                return Convert.FromBase64String(imgBase64);
            }
            try
            {
                // Perform request
                await EnsureLoginAsync(hc, creds);
                var resp = await hc.GetStringAsync($"{URL}/api/Ticket/GetTicketImage/{id}?index={index}");
                await bc.InsertObject($"ticket_image_{id}_{index}", resp).ToTask();
                var image = Convert.FromBase64String(resp);
                await bc.Flush().ToTask();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Posts a comment to ticket id and returns the created comment parsed from the response,
        /// with dates in local time, or null on a non-success status or any exception. The comment
        /// cache is not updated here.
        /// </summary>
        public static async Task<TicketCommentViewModel> PostTicketCommentAsync(HttpClient hc, string id, TicketCommentModel model)
        {
            IsConnectionError = false;
            MemoryStream ms = null;
            StreamWriter sw = null;
            ms = new MemoryStream();
            sw = new StreamWriter(ms);
            // POST Request
            var payload = JsonConvert.SerializeObject(model);

            // Write in stream
            sw.Write(payload);
            sw.Flush();
            ms.Seek(0, SeekOrigin.Begin);

            // Write it to request
            var sc = new StreamContent(ms);

            // Set headers
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            try
            {
                var resp = await hc.PostAsync(URL + "/api/Ticket/PostTicketComment/" + id, sc);
                sw.Dispose();
                ms.Dispose();
                if (resp.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<TicketCommentViewModel>(await resp.Content.ReadAsStringAsync(), new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
                }
                return null;
            }
            catch (Exception e)
            {
                IsConnectionError = e is HttpRequestException;
                sw.Dispose();
                ms.Dispose();
                return null;
            }
        }
        
        /// <summary>
        /// Asks whether feedback can be posted for a ticket and caches the answer for one day;
        /// until it expires, the cached true or false is returned without a request. No login is
        /// attempted first.
        /// </summary>
        public static async Task<bool> GetTicketFeedbackPostabilityAsync(HttpClient hc, string id)
        {
            // Setup cache-key and check cache
            BlobCache.ApplicationName = "garbyandtidy";
            BlobCache.ForcedDateTimeKind = DateTimeKind.Local;
            var bc = BlobCache.UserAccount;
            var keys = await bc.GetAllKeys().ToTask();
            if (keys.Contains("ticket_feedback_avail_" + id))
            {
                return await bc.GetObject<bool>("ticket_feedback_avail_" + id).ToTask();
            }
            IsConnectionError = false;
            try
            {
                // Perform request
                var resp = await hc.GetStringAsync(URL + "/api/Ticket/GetTicketFeedbackPostability/" + id);
                // An empty body counts as false and is not cached, so the next call asks again.
                if (!string.IsNullOrEmpty(resp))
                {
                    var canPost = JsonConvert.DeserializeObject<bool>(resp, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
                    // Insert in cache
                    await bc.InsertObject("ticket_feedback_avail_" + id, canPost, DateTimeOffset.Now.AddDays(1)).ToTask();
                    await bc.Flush().ToTask();
                    return canPost;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Every failure returns false, the same value as a real "no"; IsConnectionError is
                // what singles out a transport failure.
                IsConnectionError = ex is HttpRequestException;
                return false;
            }
        }

        /// <summary>
        /// Posts feedback for ticket id and returns true on a success status, false otherwise,
        /// setting IsConnectionError as the other write calls do. It has no login step and changes
        /// no cache.
        /// </summary>
        public static async Task<bool> PostTicketFeedbackAsync(HttpClient hc, string id, TicketFeedbackModel model)
        {
            IsConnectionError = false;
            MemoryStream ms = null;
            StreamWriter sw = null;
            ms = new MemoryStream();
            sw = new StreamWriter(ms);
            // POST Request
            var payload = JsonConvert.SerializeObject(model);

            // Write in stream
            sw.Write(payload);
            sw.Flush();
            ms.Seek(0, SeekOrigin.Begin);

            // Write it to request
            var sc = new StreamContent(ms);

            // Set headers
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            try
            {
                var resp = await hc.PostAsync(URL + "/api/Ticket/PostTicketFeedback/" + id, sc);

                sw.Dispose();
                ms.Dispose();
                return resp.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                IsConnectionError = e is HttpRequestException;
                sw.Dispose();
                ms.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Sends the messaging token to the account endpoint with PUT, wrapped as the Id of an
        /// IdModel. Unlike the other write calls, it runs EnsureLoginAsync first; the PUT is sent
        /// whatever that returns, and the result rests on the PUT's status alone.
        /// </summary>
        public static async Task<bool> UpdateMessagingToken(HttpClient hc, ServiceAuthModel creds, string token)
        {
            IsConnectionError = false;
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            try
            {
                await EnsureLoginAsync(hc, creds);
                // POST Request
                var payload = JsonConvert.SerializeObject(new IdModel { Id = token });

                // Write in stream
                sw.Write(payload);
                sw.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                StreamContent sc = new StreamContent(ms);
                sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var resp = await hc.PutAsync(URL + "/api/Account/UpdateMessagingToken/", sc);

                sw.Dispose();
                ms.Dispose();
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                IsConnectionError = ex is HttpRequestException;
                sw.Dispose();
                ms.Dispose();
                return false;
            }
        }
    }
}
