using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;
using PRIVITOR;

namespace CyviRel.Tests
{
    /// <summary>A request with a verb, headers and a body, as the web server hands it over.</summary>
    class TestWorkerRequest : SimpleWorkerRequest
    {
        readonly string verb;
        readonly byte[] body;
        readonly IDictionary<string, string> headers;

        /// <summary>
        /// body and headers must not be null: the header lookups below read both.
        /// </summary>
        public TestWorkerRequest(string page, string query, TextWriter output, string verb, byte[] body, IDictionary<string, string> headers) : base(page, query, output)
        {
            this.verb = verb;
            this.body = body;
            this.headers = headers;
        }

        public bool Secure { get; set; }

        public override string GetHttpVerbName() { return verb; }
        public override bool IsSecure() { return Secure; }
        public override string GetProtocol() { return Secure ? "https" : "http"; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        /// <summary>
        /// The whole body counts as preloaded, so the runtime never asks the request for more.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            // Content-Length always comes from the body, whatever the headers say.
            if (index == HeaderContentLength)
                return body.Length.ToString();
            string value;
            // The dictionary's comparer is case-sensitive, so keys must be spelled as the
            // runtime's known header names (for example "Content-Type").
            return headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : base.GetKnownRequestHeader(index);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            // Known headers are served one at a time above; this returns only the rest.
            return headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
        }
    }

    /// <summary>A web setting in the registry (HKLM) for the length of a test; the value is removed afterwards (Mono keeps the registry in files).</summary>
    class RegistrySetting : IDisposable
    {
        readonly string key, name;

        public RegistrySetting(string key, string name, string value)
        {
            this.key = key;
            this.name = name;
            // CreateSubKey opens the key if it already exists.
            using (var created = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key))
                created.SetValue(name, value);
        }

        public void Dispose()
        {
            // OpenSubKey gives null if the key is gone, and DeleteValue with false ignores a
            // missing value. The key itself is left in place.
            using (var opened = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, true))
                opened?.DeleteValue(name, false);
        }
    }

    /// <summary>Sends requests through the REST dispatcher as 009's PRIVITORRestHandler.ashx does, in one ASP.NET session.</summary>
    class RestClient
    {
        /// <summary>
        /// Runs once, before the first RestClient is used.
        /// </summary>
        static RestClient()
        {
            // Without an ASP.NET host, Mono's web configuration needs the application's paths to read appSettings.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
            AppDomain.CurrentDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
        }

        /// <summary>
        /// One session per client, with a fresh ID, so a login lasts across this client's requests
        /// and two clients never share state. The timeout is 20 minutes.
        /// </summary>
        readonly HttpSessionStateContainer session = new HttpSessionStateContainer("s" + Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);

        /// <summary>Headers sent with every request (e.g. Authorization).</summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        /// <summary>Whether requests come over HTTPS.</summary>
        public bool Secure { get; set; }

        /// <summary>A handler that takes the REST requests (009's PRIVITORRestHandler: "restPath" names the path); none: the dispatcher itself.</summary>
        public IHttpHandler Handler { get; set; }

        public (int status, JToken body) Send(string verb, string path, string body = null, string query = "")
        {
            var (status, text) = SendRaw(verb, path, body, query);
            // An empty body gives null rather than a parse error.
            return (status, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>The status and the body as text.</summary>
        public (int status, string text) SendRaw(string verb, string path, string body = null, string query = "")
        {
            return SendRaw(verb, path, Encoding.UTF8.GetBytes(body ?? ""), null, query);
        }

        /// <summary>Sends a request with a content type (a form or a multipart upload); returns the status and the text written.</summary>
        public (int status, string text) SendRaw(string verb, string path, byte[] body, string contentType, string query = "")
        {
            var output = new StringWriter();
            if (Handler != null)
                query = "restPath=" + HttpUtility.UrlEncode(path.Substring(1)) + (query.Length == 0 ? "" : "&" + query);
            int status = Within(Handler != null ? "PRIVITORRestHandler.ashx" : "REST" + path, query, verb, body, contentType, output, context =>
            {
                // As PRIVITORRestHandler.ashx: the path after /REST, the request's verb.
                if (Handler != null)
                    Handler.ProcessRequest(context);
                else
                    RestHandlerFactory.GetRestHandlerInfo(path, context.Request.HttpMethod, context).ProcessRequest(context);
                // Flush pushes the buffered response into output before it is read.
                context.Response.Flush();
                return context.Response.StatusCode;
            });
            return (status, output.ToString());
        }

        /// <summary>As UploadFrame.aspx: RestHandlerFactory.GetObject for the path, the handler's result unwritten.</summary>
        public object GetObject(string verb, string path, byte[] body, string contentType, string query = "")
        {
            // Only the handler's result matters here; what the response writes goes to a discarded
            // writer.
            return Within("REST" + path, query, verb, body, contentType, new StringWriter(), context => new RestHandlerFactory().GetObject(path, verb, context));
        }

        /// <summary>Runs code in a request of this session (e.g. with the session's LogicContext).</summary>
        public void Within(string query, Action<HttpContext> action)
        {
            Within("REST/", query, action);
        }

        /// <summary>Runs code in a GET request for a page of the web application, in this client's session (as a page's code-behind runs).</summary>
        public T Within<T>(string page, string query, Func<HttpContext, T> action)
        {
            return Within(page, query, "GET", new byte[0], null, new StringWriter(), action);
        }

        void Within(string page, string query, Action<HttpContext> action)
        {
            Within<object>(page, query, context => { action(context); return null; });
        }

        /// <summary>Runs code in a request for a page with a verb and a body; output takes what the response writes.</summary>
        public T Within<T>(string page, string query, string verb, byte[] body, string contentType, TextWriter output, Func<HttpContext, T> action)
        {
            // A copy, so a content type set for one request does not stay in Headers for later
            // ones.
            var headers = new Dictionary<string, string>(Headers);
            if (contentType != null)
                headers["Content-Type"] = contentType;
            var context = new HttpContext(new TestWorkerRequest(page, query, output, verb, body, headers) { Secure = Secure });
            // Every request of this client gets the same session container.
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            try
            {
                return action(context);
            }
            finally
            {
                // Cleared even when the action throws, so later code never sees this request as
                // current.
                HttpContext.Current = null;
            }
        }

        /// <summary>Logs in with a user name and password and picks a vault.</summary>
        public RestClient LogIn(string user, string password, string vault)
        {
            Send("PUT", "/session", "{\"Username\":\"" + user + "\",\"Password\":\"" + password + "\"}");
            Send("PUT", "/session/vault", "{\"GUID\":\"" + vault + "\"}");
            return this;
        }
    }
}
