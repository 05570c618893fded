/*
 * Json.NET shapes for contact-form settings: a flag and a list of priorities, each with its own
 * metadata schema. ContactClient sorts each schema by Order after deserializing, then calls
 * SetContext.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;

namespace SyreVex.Models
{
    public class Priorities {
        [JsonProperty("PriorityId")]
        public int PriorityId { get; set; }

        [JsonProperty("PriorityName")]
        public string PriorityName { get; set; }

        /// <summary>
        /// Keyed by string; the values are Metadata definitions, not MetadataTuple values.
        /// </summary>
        [JsonProperty("MetadataSchema")]
        public Dictionary<string, Metadata> MetadataSchema { get; set; }
    }

    public class ContactSettings
    {
        [JsonIgnore]
        private PortalContext Context;

        [JsonIgnore]
        private HttpClient Http;

        [JsonProperty("EnableImageSubmission")]
        public bool EnableImageSubmission { get; set; }

        [JsonProperty("Priorities")]
        public List<Priorities> Priorities { get; set; }

        internal void SetContext(PortalContext context, HttpClient http)
        {
            Context = context;
            Http = http;
        }
    }
}
