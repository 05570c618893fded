/*
 * Defines the data-type strings that GetSanitizedValue compares against, and a label/value pair
 * that Json.NET fills from a metadata entry, with a method that normalizes the loosely typed Value
 * by type.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace SyreVex
{
    public static class MetadataTypes
    {
        public const string Text = "text";
        public const string TextArea = "textarea";
        public const string Number = "number";
        public const string Boolean = "boolean";
        public const string DateTime = "datetime";
        public const string Date = "date";
        public const string File = "file";
        public const string Combo = "combo";
    }
}

namespace SyreVex.Models
{
    public class MetadataTuple
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("value")]
        public object Value { get; set; }

        /// <summary>
        /// Converts Value in place and returns it, so later calls see the converted object; text,
        /// boolean and unknown type strings come back unchanged.
        /// </summary>
        public object GetSanitizedValue(string dataType)
        {
            if (dataType == MetadataTypes.Text || dataType == MetadataTypes.TextArea || dataType == MetadataTypes.Combo)
                return Value;
            else if (dataType == MetadataTypes.Number)
            {
                // Json.NET reads a whole JSON number into an object property as long, so 5 becomes
                // 5.0 as a double and matches fractional values.
                if (Value.GetType().Equals(typeof(long)))
                    Value = (double)(long)Value;
                return Value;
            }
            else if (dataType == MetadataTypes.Boolean)
            {
                return Value;
            }
            else if (dataType == MetadataTypes.DateTime || dataType == MetadataTypes.Date)
            {
                // The string is re-quoted as a JSON literal and parsed as a DateTime with
                // Unspecified kind, so no UTC or local shift is applied.
                if (Value.GetType().Equals(typeof(string)))
                    Value = JsonConvert.DeserializeObject<DateTime>(JsonConvert.ToString((string)Value), new JsonSerializerSettings() { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified });
                return Value;
            }

            return Value;
        }
    }
}
