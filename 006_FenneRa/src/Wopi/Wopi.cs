using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using CyviRelAPI;
using Newtonsoft.Json;
using System.Text;
using System.Web.Hosting;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// Defines types of Wopi Requests and their meanings
    /// </summary>
    public class WopiRequest
    {
        /// <summary>
        /// Type is left out of the JSON, and TypeToString carries its name instead.
        /// </summary>
        [JsonIgnore]
        public RequestType Type { get; set; }

        /// <summary>
        /// Return what was the request most likely made according to passed arguments
        /// </summary>
        public string TypeToString { get { return Type.ToString(); } }

        public string VaultGUID { get; set; }
        public ObjVer objVer { get; set; }
        public ObjectFile File { get; set; }
        /// <summary>
        /// One "name&lt;tab&gt;:&lt;tab&gt;value" line per header. It is left out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string HeaderToString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in headers)
                {
                    sb.AppendLine(item.Key + "\t:\t" + item.Value);
                }
                return sb.ToString();
            }
        }

        //HTTP Request params
        public string AccessToken { get; set; }
        public string Action { get; set; }
        public string Id { get; set; }
        public string RawID { get; set; }

        /// <summary>
        /// Header names match case-insensitively, as in HTTP, so "Authorization" and
        /// "authorization" are one key, and adding both throws.
        /// </summary>
        public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Has no storage of its own and always returns Id.
        /// </summary>
        public string FullPath { get { return Id; } }

        /// <summary>
        /// Made a HTTP request to the Wopi host to acquire this information
        /// </summary>
        public JObject objInfo { get; set; }

        public bool HistoryView { get; set; }

        /// <summary>
        /// Base URL of the Web access (ex. https://localhost/REST/ or https://myvault.example/REST/)
        /// </summary>
        public string MainAppURL { get; set; }

        /// <summary>
        /// URL (with port) of the endpoint that will be doing the Wopi serving. This is usually /REST/Wopi but can be anything
        /// </summary>
        /// <example>https://wopiserver.domain.com:1234/App1/Endpoint2</example>
        public string WopiEndPoint { get; set; }
    }
}
