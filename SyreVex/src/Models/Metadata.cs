/*
 * Json.NET shape for one metadata field definition inside a contact priority's schema, bound to
 * PascalCase JSON keys.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace SyreVex.Models
{
    public class Metadata
    {
        [JsonProperty("DisplayNames")]
        public Dictionary<int, string> DisplayNames { get; set; }

        [JsonProperty("Moniker")]
        public string Moniker { get; set; }

        /// <summary>
        /// ContactClient orders each schema by this value, ascending.
        /// </summary>
        [JsonProperty("Order")]
        public int Order { get; set; }

        [JsonProperty("Choices")]
        public List<string> Choices { get; set; }

        /// <summary>
        /// Holds a type string; MetadataTuple.GetSanitizedValue branches on strings of this kind,
        /// such as those in MetadataTypes.
        /// </summary>
        [JsonProperty("DataType")]
        public string DataType { get; set; }

        [JsonProperty("Required")]
        public bool Required { get; set; }

        [JsonProperty("Hidden")]
        public bool Hidden { get; set; }

        [JsonProperty("Personal")]
        public bool Personal { get; set; }

        [JsonProperty("AllowOther")]
        public bool AllowOther { get; set; }

        [JsonProperty("AllowOtherInternalOnly")]
        public bool AllowOtherInternalOnly { get; set; }

        [JsonProperty("Pattern")]
        public string Pattern { get; set; }

        /// <summary>
        /// Nullable, so an absent or null JSON value stays null instead of becoming a zero
        /// character or 0.
        /// </summary>
        [JsonProperty("PadChar")]
        public char? PadChar { get; set; }

        [JsonProperty("PadLength")]
        public int? PadLength { get; set; }

        [JsonProperty("CaseMode")]
        public string CaseMode { get; set; }
    }
}
