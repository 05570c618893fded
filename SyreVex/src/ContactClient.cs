/*
 * Fetches the portal's contact-form settings with a direct GET that bypasses the caching provider
 * and rate limit. It deserializes them with Json.NET, reorders each priority's metadata schema by
 * Order, and attaches the shared context and HttpClient. Any non-success status or thrown
 * exception ends in null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using SyreVex.Models;

namespace SyreVex
{
    public class ContactClient
    {
        private PortalContext Context;
        private HttpClient Http;

        /// <param name="context">An instance of the PortalContext class</param>
        /// <param name="http">An instance of the HttpClient class</param>
        public ContactClient(PortalContext context, HttpClient http)
        {
            Context = context;
            Http = http;
        }

        public async Task<ContactSettings> GetContactSettings()
        {
            try
            {
                var response = await Http.GetAsync(Context.Url + "/api/ContactUs/GetSettings");
                if (response.IsSuccessStatusCode)
                {
                    var settings = JsonConvert.DeserializeObject<ContactSettings>(await response.Content.ReadAsStringAsync());

                    foreach (var item in settings.Priorities)
                    {
                        // Rebuilds the dictionary by inserting entries in ascending Order, so
                        // Order values 3, 1, 2 are inserted as 1, 2, 3.
                        item.MetadataSchema = item.MetadataSchema.OrderBy(y => y.Value.Order).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }

                    if (settings != null)
                        settings.SetContext(Context, Http);
                    return settings;
                }
                else
                    return null;
            }
            catch (Exception) { return null; }
        }
    }
}
