using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;
using PRIVITOR;

namespace CyviRel.Tests
{
    /// <summary>A request with a verb and a body, as the web server hands it over.</summary>
    class TestWorkerRequest : SimpleWorkerRequest
    {
        readonly string verb;
        readonly byte[] body;
        readonly string contentType;

        public TestWorkerRequest(string page, string query, TextWriter output, string verb, byte[] body, string contentType = null) : base(page, query, output)
        {
            this.verb = verb;
            this.body = body;
            this.contentType = contentType;
        }

        public override string GetHttpVerbName() { return verb; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentType && contentType != null)
                return contentType;
            return index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index);
        }
    }

    /// <summary>Sends requests through the REST dispatcher as 009's PRIVITORRestHandler.ashx does, in one ASP.NET session.</summary>
    class RestClient
    {
        static RestClient()
        {
            // Without an ASP.NET host, Mono's web configuration needs the application's paths to read appSettings.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
            AppDomain.CurrentDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
        }

        readonly HttpSessionStateContainer session = new HttpSessionStateContainer("s" + Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);

        public (int status, JToken body) Send(string verb, string path, string body = null, string query = "")
        {
            var (status, text) = SendRaw(verb, path, Encoding.UTF8.GetBytes(body ?? ""), null, query);
            return (status, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>Sends a request with a content type (a form or a multipart upload); returns the status and the text written.</summary>
        public (int status, string text) SendRaw(string verb, string path, byte[] body, string contentType, string query = "")
        {
            string text = null;
            int status = Run(verb, path, body, contentType, query, context =>
            {
                // As PRIVITORRestHandler.ashx: the path after /REST, the request's verb.
                RestHandlerFactory.GetRestHandlerInfo(path, context.Request.HttpMethod, context).ProcessRequest(context);
            }, output => text = output);
            return (status, text);
        }

        /// <summary>As UploadFrame.aspx: RestHandlerFactory.GetObject for the path, the handler's result unwritten.</summary>
        public object GetObject(string verb, string path, byte[] body, string contentType, string query = "")
        {
            object result = null;
            Run(verb, path, body, contentType, query, context => result = new RestHandlerFactory().GetObject(path, verb, context), output => { });
            return result;
        }

        /// <summary>Runs code in a request of this session (e.g. with the session's LogicContext).</summary>
        public void Within(string query, Action<HttpContext> action)
        {
            Run("GET", "/", new byte[0], null, query, action, output => { });
        }

        int Run(string verb, string path, byte[] body, string contentType, string query, Action<HttpContext> handle, Action<string> written)
        {
            var output = new StringWriter();
            var context = new HttpContext(new TestWorkerRequest("REST" + path, query, output, verb, body, contentType));
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            try
            {
                handle(context);
                context.Response.Flush();
            }
            finally
            {
                HttpContext.Current = null;
            }
            written(output.ToString());
            return context.Response.StatusCode;
        }
    }
}
