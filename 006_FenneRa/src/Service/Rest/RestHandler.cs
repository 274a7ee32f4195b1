using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRel.Web.Service.Structs;

namespace PRIVITOR
{
    /// <summary>
    /// Marks a handler method as the target of a REST route: a path pattern with literal segments and tokens, and an HTTP verb.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RestMethodAttribute : Attribute
    {
        public RestMethodAttribute(string pattern)
        {
            Pattern = pattern;
            Method = "GET";
        }

        public string Pattern { get; private set; }
        public string Method { get; set; }
        public bool RequiresWriteLock { get; set; }
        public bool Deprecated { get; set; }
        public bool CaseSensitiveParameters { get; set; }
        public bool RawOutput { get; set; }
    }

    /// <summary>
    /// Base class of the REST handlers: the logic context and the HTTP context of the request.
    /// </summary>
    public class RestHandler
    {
        public MivaLia.LogicContext LogicContext { get; set; }

        public HttpContext HttpContext { get; set; }

        /// <summary>Whether query parameter names must match in case.</summary>
        internal bool CaseSensitiveParameters { get; set; }

        /// <summary>
        /// Creates a handler for the request, with its logic context.
        /// </summary>
        public static T Acquire<T>(HttpContext context) where T : RestHandler, new()
        {
            return new T { HttpContext = context, LogicContext = MivaLia.LogicContext.Acquire(context) };
        }

        /// <summary>
        /// The value of a query (or form) parameter, or the default value when the request has none.
        /// </summary>
        public string GetParameter(string name, string defaultValue)
        {
            var request = HttpContext.Request;
            foreach (var values in new[] { request.QueryString, request.Form })
            {
                foreach (string key in values.AllKeys)
                {
                    if (key != null && string.Equals(key, name, CaseSensitiveParameters ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                    {
                        return values[key];
                    }
                }
            }
            return defaultValue;
        }

        public bool GetBooleanParameter(string name, bool defaultValue)
        {
            string value = GetParameter(name, null);
            bool result;
            if (value == null)
            {
                return defaultValue;
            }
            if (value == "1" || value == "0")
            {
                return value == "1";
            }
            if (!bool.TryParse(value, out result))
            {
                throw new ArgumentException(string.Format("The parameter '{0}' must be a boolean.", name));
            }
            return result;
        }

        /// <summary>
        /// Converts the folder definitions of a path to their REST structures.
        /// </summary>
        public static IEnumerable<FolderDef> APIFolderDefsToStructFolderDef(CyviRelAPI.FolderDefs folderDefs)
        {
            return folderDefs.Cast<CyviRelAPI.FolderDef>().Select(def => new FolderDef(def)).ToList();
        }
    }
}
