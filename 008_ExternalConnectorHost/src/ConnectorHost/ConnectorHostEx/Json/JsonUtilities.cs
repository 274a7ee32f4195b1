using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.Json
{
    /// <summary>
    /// Static methods to class to handle conversion to and from JSON
    /// </summary>
    public static class JsonUtilities
    {
        /// <summary>
        /// Convert to JSON formatted string
        /// </summary>
        /// <typeparam name="T">Class to convert</typeparam>
        /// <param name="obj">Reference to the object</param>
        /// <returns>JSON string</returns>
        public static string ToJSON<T>(T obj) where T:class
        {
            // camelCase property names, with null members left out. Output differs from
            // ToConfigurationJSON, so the two should not be mixed for the same stored data.
            var settings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        /// <summary>
        /// Default Json.NET settings: property names as declared, and null members written out.
        /// </summary>
        public static string ToConfigurationJSON<T>(T obj) where T : class
        {
            var settings = new JsonSerializerSettings()
            {
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        /// <summary>
        /// Convert from JSON formatted string
        /// </summary>
        /// <typeparam name="T">Class to convert the json string to</typeparam>
        /// <param name="json">Json formatted string</param>
        /// <returns>Class corresponding to the Json string</returns>
        public static T FromJSON<T>(string json) where T : class
        {
            // Default Json.NET settings. Property matching is case-insensitive by default, so
            // camelCase output from ToJSON reads back.
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T FromConfigurationJSON<T>(string json) where T : class
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
