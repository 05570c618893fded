/*
 * Json.NET mapping of one file attachment listed under an Article or ArticleBody; each property
 * binds to the lowercase key named in its attribute.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace SyreVex.Models
{
    public class Attachment
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }
    }
}
