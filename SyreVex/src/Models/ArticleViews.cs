/*
 * Json.NET shapes for an article and its translated bodies, with each property bound to the JSON
 * key in its attribute. Clients that deserialize an Article call SetContext afterwards, so the
 * instance carries the portal context and shared HttpClient, which are kept out of serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using Newtonsoft.Json;

namespace SyreVex.Models
{
    public class ArticleBody
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("meta")]
        public Dictionary<string, MetadataTuple> Metadata { get; set; }

        [JsonProperty("attachments")]
        public List<Attachment> Attachments { get; set; }
    }

    public class Article
    {
        /// <summary>
        /// JsonIgnore keeps the context out of the JSON; it stays null until SetContext runs.
        /// </summary>
        [JsonIgnore]
        private PortalContext Context;

        [JsonIgnore]
        private HttpClient Http;

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("author")]
        public string Author { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("embed")]
        public string Embed { get; set; }

        /// <summary>
        /// Keyed by string; the values still need GetSanitizedValue to normalize numbers and dates.
        /// </summary>
        [JsonProperty("meta")]
        public Dictionary<string, MetadataTuple> Metadata { get; set; }

        [JsonProperty("attachments")]
        public List<Attachment> Attachments { get; set; }

        /// <summary>
        /// Each ArticleBody carries its own title, text, metadata and attachments, separate from
        /// the top-level fields.
        /// </summary>
        [JsonProperty("bodies")]
        public List<ArticleBody> Bodies { get; set; }

        internal void SetContext(PortalContext context, HttpClient http)
        {
            Context = context;
            Http = http;
        }
    }
}
