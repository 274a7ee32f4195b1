using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;
using PRIVITOR;
using Xunit;

namespace CyviRel.Tests
{
    /// <summary>A request with a verb and a body, as the web server hands it over.</summary>
    class TestWorkerRequest : SimpleWorkerRequest
    {
        readonly string verb;
        readonly byte[] body;

        public TestWorkerRequest(string page, string query, TextWriter output, string verb, byte[] body) : base(page, query, output)
        {
            this.verb = verb;
            this.body = body;
        }

        public override string GetHttpVerbName() { return verb; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override string GetKnownRequestHeader(int index) { return index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index); }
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

        /// <summary>A handler that takes the REST requests (009's PRIVITORRestHandler: "restPath" names the path); none: the dispatcher itself.</summary>
        public IHttpHandler Handler { get; set; }

        public (int status, JToken body) Send(string verb, string path, string body = null, string query = "")
        {
            var output = new StringWriter();
            if (Handler != null)
                query = "restPath=" + HttpUtility.UrlEncode(path.Substring(1)) + (query.Length == 0 ? "" : "&" + query);
            var context = new HttpContext(new TestWorkerRequest(Handler != null ? "PRIVITORRestHandler.ashx" : "REST" + path, query, output, verb, Encoding.UTF8.GetBytes(body ?? "")));
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            try
            {
                // As PRIVITORRestHandler.ashx: the path after /REST, the request's verb.
                if (Handler != null)
                    Handler.ProcessRequest(context);
                else
                    RestHandlerFactory.GetRestHandlerInfo(path, context.Request.HttpMethod, context).ProcessRequest(context);
                context.Response.Flush();
            }
            finally
            {
                HttpContext.Current = null;
            }
            string text = output.ToString();
            return (context.Response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }
    }

    public class RestDispatcherTests
    {
        const string SampleVault = "{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}";

        [Fact]
        public void DispatcherRoutesBindsSecuresAndReportsErrors()
        {
            var client = new RestClient();

            // "/session/uidata/(:key)" has a literal where "/session/(:guid)/vault" has a token: the literal wins,
            // and that method needs a vault login, so it is refused with a RESTError body.
            var (status, body) = client.Send("GET", "/session/uidata/vault");
            Assert.Equal(403, status);
            Assert.Equal("/session/uidata/vault", (string)body["URL"]);
            Assert.Equal("GET", (string)body["Method"]);
            Assert.Equal(403, (int)body["Status"]);
            Assert.Equal("ForbiddenException", (string)body["Exception"]["Name"]);

            // The token route still answers its own paths (no login needed).
            (status, body) = client.Send("GET", "/session/" + Guid.NewGuid().ToString("D") + "/vault");
            Assert.Equal(200, status);
            Assert.False((bool)body["Value"]);

            // POST with _method=PUT reaches the PUT method; the bare body is bound to its string parameter.
            (status, body) = client.Send("POST", "/session/setusemobilesite", "true", "_method=PUT");
            Assert.Equal(200, status);
            (status, body) = client.Send("GET", "/session/canusemobilesite");
            Assert.True((bool)body["Value"]);

            // No route: 404 with the error body.
            (status, body) = client.Send("GET", "/nosuchresource");
            Assert.Equal(404, status);
            Assert.Equal("NotFoundException", (string)body["Exception"]["Name"]);
        }

        [Fact]
        public void LogInPickAVaultAndReadTheSession()
        {
            var client = new RestClient();

            var (status, body) = client.Send("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"wrong\"}");
            Assert.NotEqual(200, status);
            Assert.Equal("Authentication failed.", (string)body["Message"]);

            (status, body) = client.Send("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"wonderland\"}");
            Assert.Equal(200, status);
            Assert.Contains(body, v => (string)v["Name"] == "Sample Vault" && (string)v["GUID"] == SampleVault);

            (status, body) = client.Send("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}");
            Assert.Equal(200, status);
            Assert.Equal("Sample Vault", (string)body["Name"]);

            (status, body) = client.Send("GET", "/session");
            Assert.Equal(200, status);
            Assert.Equal("alice", (string)body["AccountName"]);
            Assert.Equal("Alice Archer", (string)body["FullName"]);
            Assert.False((bool)body["IsAdminUser"]);

            Assert.Equal(SampleVault, (string)client.Send("GET", "/session/vaultguid").body["Value"]);
            Assert.Equal("Alice Archer", (string)client.Send("GET", "/session/username").body);
            Assert.Equal((int)body["UserID"], (int)client.Send("GET", "/session/userid").body["Value"]);

            (status, body) = client.Send("DELETE", "/session");
            Assert.True((bool)body["Value"]);
            Assert.Equal(403, client.Send("GET", "/session").status);
        }
    }
}
