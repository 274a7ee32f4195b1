/*
 * Dispatches REST requests by reflection. GetRestHandlerInfo splits and URL-decodes the path,
 * matches it against every route built from [RestMethod] attributes, and keeps the most specific
 * route for the verb. The RestHandlerInfo it returns then creates the handler and binds the token
 * values and the body to its parameters. It runs the registered filters and the security check,
 * holds a reader or writer lock of the logic context around the call, and writes the result or a
 * RESTError as JSON. The filter list and the lazily built route list are static state shared by
 * all requests and guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using CyviRel.Web.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRIVITOR.RestFilters;
using PRIVITOR.Utils;

namespace PRIVITOR
{
    /// <summary>
    /// The REST dispatcher: finds the handler method whose [RestMethod] pattern matches a request path and verb,
    /// binds the path tokens and the request body to its parameters, enforces its [MethodSecurity] after the
    /// filters have run, holds the session's reader or writer lock while it runs, and writes its result as JSON
    /// (or a RESTError body with the status when it fails).
    /// </summary>
    public class RestHandlerFactory
    {
        /// <summary>
        /// Shared by all requests; it changes only under sync, and Filters hands out a copy.
        /// </summary>
        private static readonly List<IRestFilter> filters = new List<IRestFilter>();
        /// <summary>
        /// Null until Routes first builds it; after that the same list serves every request.
        /// </summary>
        private static List<Route> routes;
        /// <summary>
        /// One lock guards both the filter list and the first build of routes.
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>Runs a filter before the filters already registered.</summary>
        public static void PrependFilter(IRestFilter filter)
        {
            lock (sync)
            {
                // Index 0 puts the new filter ahead of all earlier ones, so the filter prepended
                // last runs first.
                filters.Insert(0, filter);
            }
        }

        public static JsonSerializer GetJsonSerializer()
        {
            // Creates a new serializer on each call; ReferenceLoopHandling.Ignore leaves out a
            // property whose value refers back to an object already being written, instead of
            // throwing.
            return JsonSerializer.Create(new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }

        /// <summary>
        /// Resolves the route of a request; the returned object runs it. The verb may be overridden by the
        /// "_method" query parameter (for clients that can send GET and POST only).
        /// </summary>
        public static RestHandlerInfo GetRestHandlerInfo(string url, string verb, HttpContext context)
        {
            // Only the query string is read for the override, so a POST to a URL with
            // ?_method=DELETE is routed as DELETE.
            string overridden = context.Request.QueryString["_method"];
            if (!string.IsNullOrEmpty(overridden))
            {
                verb = overridden;
            }
            // The verb is upper-cased here and on the attribute side, so verb matching ignores
            // case.
            verb = verb.ToUpperInvariant();
            // Drops any query string, so "/objects/0?x=1" gives the path "/objects/0".
            string path = url.Split('?')[0];
            // Empty entries are removed, so doubled or trailing slashes create no segments. Each
            // segment is URL-decoded after splitting, so an encoded slash (%2F) stays inside one
            // segment.
            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(HttpUtility.UrlDecode).ToArray();
            Route best = null;
            string[] bestValues = null;
            // Records whether any route matched the path whatever its verb, so Invoke can answer
            // 405 instead of 404.
            bool pathKnown = false;
            foreach (Route route in Routes)
            {
                string[] values = route.Match(segments);
                if (values == null)
                {
                    continue;
                }
                pathKnown = true;
                // Among routes for this verb, a later route replaces the best one only when it is
                // strictly more specific, so on a tie the route met first in Routes is kept.
                if (route.Attribute.Method.ToUpperInvariant() == verb && (best == null || route.CompareTo(best) > 0))
                {
                    best = route;
                    bestValues = values;
                }
            }
            // best and bestValues stay null when no route fits the verb; Invoke turns that into
            // the error.
            return new RestHandlerInfo(path, verb, best, bestValues, pathKnown);
        }

        /// <summary>
        /// Runs the handler of a path and returns its result without writing it. A failure comes as the reflection
        /// call reports it: a TargetInvocationException around the handler's exception (UploadFrame.aspx shows its InnerException).
        /// </summary>
        public object GetObject(string path, string verb, HttpContext context)
        {
            try
            {
                // Runs the handler without writing the response, unlike ProcessRequest.
                return GetRestHandlerInfo(path, verb, context).Invoke(context);
            }
            catch (Exception e)
            {
                // Every failure arrives wrapped in this one exception type, including the 404 and
                // 405 errors of unresolved routes.
                throw new TargetInvocationException(e);
            }
        }

        private static List<Route> Routes
        {
            get
            {
                lock (sync)
                {
                    if (routes == null)
                    {
                        // Scans the assembly that declares RestHandler for concrete subclasses and
                        // their public instance methods. Each [RestMethod] attribute yields its
                        // own Route, so a method with several attributes serves several patterns.
                        // Passing true also finds attributes declared on an overridden base
                        // method.
                        routes = typeof(RestHandler).Assembly.GetTypes()
                            .Where(type => typeof(RestHandler).IsAssignableFrom(type) && !type.IsAbstract)
                            .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                            .SelectMany(method => method.GetCustomAttributes(typeof(RestMethodAttribute), true)
                                .Cast<RestMethodAttribute>().Select(attribute => new Route(method, attribute)))
                            .ToList();
                    }
                    return routes;
                }
            }
        }

        internal static IEnumerable<IRestFilter> Filters
        {
            // Returns a copy taken under the lock, so a filter prepended while a request iterates
            // does not change the list being iterated.
            get { lock (sync) { return filters.ToList(); } }
        }

        /// <summary>
        /// A route: the segments of a [RestMethod] pattern. A token is a segment in parentheses; "(path)" takes one
        /// or more segments (none at the end), "(int:x)" and "(id:x)" take a number, "(latest)" takes "latest", the others one segment.
        /// </summary>
        internal class Route
        {
            /// <summary>
            /// Pattern segments, split the same way as request paths with empty entries removed.
            /// </summary>
            private readonly string[] segments;

            public Route(MethodInfo method, RestMethodAttribute attribute)
            {
                Method = method;
                Attribute = attribute;
                segments = attribute.Pattern.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            }

            public MethodInfo Method { get; private set; }
            public RestMethodAttribute Attribute { get; private set; }

            private static bool IsToken(string segment) { return segment.StartsWith("(") && segment.EndsWith(")"); }

            private static bool IsPath(string segment) { return segment == "(path)"; }

            /// <summary>The token values, or null when the path does not match.</summary>
            public string[] Match(string[] path)
            {
                var values = new List<string>();
                // values is filled in token order and trimmed again on backtracking. For pattern
                // "objects/(int:type)/(path)" and path "objects/0/a/b" the result is ["0", "a/b"].
                return Match(path, 0, 0, values) ? values.ToArray() : null;
            }

            private bool Match(string[] path, int i, int j, List<string> values)
            {
                // All pattern segments are used up, so the match holds only if the path is used up
                // too.
                if (j == segments.Length)
                {
                    return i == path.Length;
                }
                if (i == path.Length)
                {
                    // A trailing "(path)" may be empty.
                    if (j == segments.Length - 1 && IsPath(segments[j]))
                    {
                        // The empty string still gives the parameter of the trailing "(path)" a
                        // value.
                        values.Add("");
                        return true;
                    }
                    return false;
                }
                string segment = segments[j];
                if (IsPath(segment))
                {
                    // Tries the longest run of segments first and shortens it until the rest of
                    // the pattern matches, so "(path)" is greedy. Here it takes at least one
                    // segment; the empty case is accepted above, and only at the end of the
                    // pattern.
                    for (int end = path.Length; end > i; end--)
                    {
                        values.Add(string.Join("/", path, i, end - i));
                        if (Match(path, end, j + 1, values))
                        {
                            return true;
                        }
                        // Undoes the value added for this try before a shorter run is attempted.
                        values.RemoveAt(values.Count - 1);
                    }
                    return false;
                }
                if (IsToken(segment))
                {
                    // A typed token rejects a candidate before any value is recorded; for
                    // "(int:id)", the segment "abc" fails here.
                    if (!TokenAccepts(segment, path[i]))
                    {
                        return false;
                    }
                    values.Add(path[i]);
                    if (Match(path, i + 1, j + 1, values))
                    {
                        return true;
                    }
                    values.RemoveAt(values.Count - 1);
                    return false;
                }
                // A literal segment adds no value. It must equal the path segment, ignoring case,
                // and the rest of the pattern must match.
                return string.Equals(segment, path[i], StringComparison.OrdinalIgnoreCase) && Match(path, i + 1, j + 1, values);
            }

            private static bool TokenAccepts(string token, string value)
            {
                int number;
                // int.TryParse decides: "42" and "-7" pass, "4.2" and "abc" do not.
                if (token.StartsWith("(int:") || token.StartsWith("(id:"))
                {
                    return int.TryParse(value, out number);
                }
                if (token == "(latest)")
                {
                    return string.Equals(value, "latest", StringComparison.OrdinalIgnoreCase);
                }
                // A "(ver:...)" token takes either a whole number or "latest" in any case.
                if (token.StartsWith("(ver:"))
                {
                    return int.TryParse(value, out number) || string.Equals(value, "latest", StringComparison.OrdinalIgnoreCase);
                }
                // Any other token, for example "(name)", accepts any single segment.
                return true;
            }

            /// <summary>Positive when this route is the more specific: the first segment where the two differ in kind
            /// decides, a literal segment winning over a token and a token over "(path)".</summary>
            public int CompareTo(Route other)
            {
                // Only the common prefix of the two patterns is compared; if its kinds agree
                // throughout, the result is 0 whatever the lengths. For "(x)/files" against
                // "objects/(x)" the first segment decides: token rank 1 minus literal rank 2 gives
                // -1, so "objects/(x)" is the more specific.
                for (int k = 0; k < Math.Min(segments.Length, other.segments.Length); k++)
                {
                    int difference = Rank(segments[k]) - Rank(other.segments[k]);
                    if (difference != 0)
                    {
                        return difference;
                    }
                }
                return 0;
            }

            private static int Rank(string segment)
            {
                // "(path)" ranks 0, other tokens 1, literals 2; higher means more specific.
                return IsPath(segment) ? 0 : IsToken(segment) ? 1 : 2;
            }
        }
    }

    /// <summary>
    /// A resolved request: runs the handler method and writes its result or the error.
    /// </summary>
    public class RestHandlerInfo
    {
        /// <summary>
        /// The path, the verb, the chosen route and its token values, fixed at resolution; route is
        /// null when no route fits the verb.
        /// </summary>
        private readonly string url;
        private readonly string verb;
        private readonly RestHandlerFactory.Route route;
        private readonly string[] values;
        private readonly bool pathKnown;

        internal RestHandlerInfo(string url, string verb, RestHandlerFactory.Route route, string[] values, bool pathKnown)
        {
            this.url = url;
            this.verb = verb;
            this.route = route;
            this.values = values;
            this.pathKnown = pathKnown;
        }

        /// <summary>
        /// Null when the request resolved to no route.
        /// </summary>
        public MethodInfo Method { get { return route == null ? null : route.Method; } }

        public void ProcessRequest(HttpContext context)
        {
            var response = context.Response;
            object result;
            try
            {
                result = Invoke(context);
            }
            catch (Exception e)
            {
                // Reports the inner exception when the error is a TargetInvocationException that
                // carries one, so the handler's own exception shapes the RESTError.
                WriteError(context, e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                return;
            }
            // A void handler gets nothing more written; the response holds whatever the handler
            // wrote itself.
            if (route.Method.ReturnType == typeof(void))
            {
                return;
            }
            // RawOutput sends a string result unchanged, with no JSON content type; any other
            // result of a raw route is still serialized as JSON.
            if (route.Attribute.RawOutput && result is string)
            {
                response.Write((string)result);
                return;
            }
            response.ContentType = "application/json";
            response.ContentEncoding = Encoding.UTF8;
            // A null result is written as the JSON literal null.
            RestHandlerFactory.GetJsonSerializer().Serialize(response.Output, result);
        }

        /// <summary>Runs the handler method and returns its result.</summary>
        internal object Invoke(HttpContext context)
        {
            if (route == null)
            {
                // The path matched some route but not with this verb, so the answer is 405;
                // otherwise it is 404.
                if (pathKnown)
                {
                    throw new WebAccessException(405, "Method " + verb + " is not allowed for " + url + ".");
                }
                throw new NotFoundException("No REST resource at " + url + ".");
            }
            if (route.Attribute.Deprecated)
            {
                // 299 is the HTTP warning code for a miscellaneous persistent warning; the call
                // still runs.
                context.Response.AppendHeader("Warning", "299 - \"Deprecated API\"");
            }
            // Creates a fresh handler for each request through the declaring type's parameterless
            // constructor. Its properties are set here, instead of through Acquire, so the route's
            // CaseSensitiveParameters reaches GetParameter.
            var handler = (RestHandler)Activator.CreateInstance(route.Method.DeclaringType);
            handler.HttpContext = context;
            handler.CaseSensitiveParameters = route.Attribute.CaseSensitiveParameters;
            handler.LogicContext = MivaLia.LogicContext.Acquire(context);
            // Arguments, the request body included, are bound before the filters and the security
            // check run, so a malformed body fails before the check.
            object[] arguments = BindArguments(context);

            // A method without [MethodSecurity] falls back to Vault, so by default a vault login
            // is required; when there are several attributes, the first one returned wins.
            var security = route.Method.GetCustomAttributes(typeof(MethodSecurityAttribute), true).Cast<MethodSecurityAttribute>()
                .Select(attribute => attribute.Security).DefaultIfEmpty(MethodSecurity.Vault).First();
            foreach (IRestFilter filter in RestHandlerFactory.Filters)
            {
                // Each filter sees the required security and the logic context before
                // CheckSecurity; an exception from a filter stops the request.
                filter.BeforeInvoke(security, handler.LogicContext);
            }
            CheckSecurity(security, handler.LogicContext);

            // Only routes marked RequiresWriteLock take the writer lock. The lock is taken after
            // the security check, so a refused request takes no lock, and the returned action
            // releases whichever lock was taken.
            Action release = route.Attribute.RequiresWriteLock ? handler.LogicContext.AcquireWriterLock() : handler.LogicContext.AcquireReaderLock();
            try
            {
                return route.Method.Invoke(handler, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the handler's own exception with its original stack trace instead of
                // the reflection wrapper.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so the lock is not left held.
                release();
            }
        }

        private static void CheckSecurity(MethodSecurity security, MivaLia.LogicContext logicContext)
        {
            // Application and LoginAccount need an application login; Vault and
            // LoginAccountToVault need a vault login; any other value passes unchecked.
            switch (security)
            {
                case MethodSecurity.Application:
                case MethodSecurity.LoginAccount:
                    if (!logicContext.IsLoggedOnToApplication)
                    {
                        throw new ForbiddenException("Login to application required.");
                    }
                    break;
                case MethodSecurity.Vault:
                case MethodSecurity.LoginAccountToVault:
                    if (!logicContext.IsLoggedOnToVault)
                    {
                        throw new ForbiddenException("Login to vault required.");
                    }
                    break;
            }
        }

        /// <summary>The path tokens go to the leading parameters in order; the body goes to the next one.</summary>
        private object[] BindArguments(HttpContext context)
        {
            ParameterInfo[] parameters = route.Method.GetParameters();
            var arguments = new object[parameters.Length];
            int i = 0;
            // Token values go to the parameters in order. For "objects/(int:type)/(int:id)" and a
            // method (int type, int id, ObjectData body), the first two parameters get converted
            // values and body is read from the request.
            for (; i < parameters.Length && i < values.Length; i++)
            {
                arguments[i] = Convert(values[i], parameters[i].ParameterType);
            }
            // Only the one parameter right after the tokens receives the body, and only when such
            // a parameter exists.
            if (i < parameters.Length)
            {
                arguments[i] = ReadBody(context, parameters[i].ParameterType);
                i++;
            }
            for (; i < parameters.Length; i++)
            {
                // Any remaining parameters take their declared default, or null.
                arguments[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
            }
            return arguments;
        }

        private static object Convert(string value, Type type)
        {
            // String and object parameters get the decoded segment unchanged.
            if (type == typeof(string) || type == typeof(object))
            {
                return value;
            }
            // A Nullable<T> parameter is converted as T, so int? with "42" gives 42. The invariant
            // culture keeps number parsing independent of the server's settings. A value that
            // cannot be converted, such as "abc" for int, throws.
            return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The request body as the parameter's type: JSON, or a bare boolean or string.</summary>
        private static object ReadBody(HttpContext context, Type type)
        {
            var stream = context.Request.InputStream;
            if (stream.CanSeek)
            {
                // Rewinds when the stream allows it, so the whole body is read even if the stream
                // was read before.
                stream.Position = 0;
            }
            string body = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            if (string.IsNullOrWhiteSpace(body))
            {
                // An empty or whitespace body gives the value type's default (0, false), or null
                // otherwise.
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            try
            {
                JToken token = JToken.Parse(body);
                // A string parameter given non-string JSON such as {"a":1} gets the raw body text;
                // a JSON string such as "abc" gets its content without the quotes.
                if (type == typeof(string) && token.Type != JTokenType.String && token.Type != JTokenType.Null)
                {
                    return body;
                }
                // Converts the token with the same serializer settings used for output.
                return token.ToObject(type, RestHandlerFactory.GetJsonSerializer());
            }
            catch (JsonReaderException)
            {
                // For text that is not JSON, a string parameter takes it as it is, a bool
                // parameter parses the trimmed text (bool.Parse throws on anything else), and any
                // other type is refused.
                if (type == typeof(string))
                {
                    return body;
                }
                if (type == typeof(bool))
                {
                    return bool.Parse(body.Trim());
                }
                throw new ArgumentException("The request body is not valid JSON.");
            }
        }

        private void WriteError(HttpContext context, Exception e)
        {
            // RESTError supplies the status code set below.
            var error = new RESTError(url, verb, e);
            var response = context.Response;
            // Drops any output written before the failure, so the body holds the error alone.
            response.Clear();
            response.StatusCode = error.Status;
            response.ContentType = "application/json";
            response.ContentEncoding = Encoding.UTF8;
            RestHandlerFactory.GetJsonSerializer().Serialize(response.Output, error);
        }
    }
}
