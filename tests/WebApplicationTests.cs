/*
 * Runs integration tests against the web application started by its shell scripts, and against its
 * handler classes called in-process. WebSite is an xUnit class fixture: its constructor runs the
 * start script with fixed ports, a run folder under the temp directory and the pre-shared key, and
 * Dispose runs the stop script, so all tests in WebApplicationTests share one running site.
 * Browser builds HTTP clients, and BrowserExtensions.Send issues blocking requests with an
 * optional JSON body and CSRF header. WebApplicationHandlerTests and WopiTests drive handlers
 * through RestClient instead of over HTTP, and the WOPI lock state they touch is a static field
 * that lives across requests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.Tests
{
    /// <summary>The web application as its start script starts it (nginx + fastcgi-mono-server4), with a pre-shared key.</summary>
    public sealed class WebSite : IDisposable
    {
        public const string Key = "test-key";
        public const string Url = "http://127.0.0.1:18088/";
        /// <summary>
        /// Resolved three directories up from the test binary's base directory, so the scripts are
        /// found only while the build output keeps that depth below the tests folder.
        /// </summary>
        readonly string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../009_WebApplication"));

        public WebSite()
        {
            // A start script that exits non-zero fails the fixture's construction, so no test runs
            // against a site that never came up.
            Assert.Equal(0, Run("start.sh"));
        }

        public void Dispose()
        {
            // The stop script's exit code is ignored, so a failed stop does not fail the run.
            Run("stop.sh");
        }

        int Run(string script)
        {
            // UseShellExecute must stay false for the EnvironmentVariables set below to reach the
            // script.
            var start = new ProcessStartInfo("bash", Path.Combine(folder, script)) { UseShellExecute = false };
            // PORT has to match the port in Url, or every client points at nothing.
            start.EnvironmentVariables["PORT"] = "18088";
            start.EnvironmentVariables["FASTCGI_PORT"] = "19099";
            start.EnvironmentVariables["RUN_DIR"] = Path.Combine(Path.GetTempPath(), "cyvirel-web-tests");
            start.EnvironmentVariables["PRESHARED_KEY"] = Key;
            using (var process = Process.Start(start))
            {
                // Blocks until the script exits, so start.sh has to return once the servers are up
                // rather than stay in the foreground.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>A browser: its own cookies, no redirects followed, the pre-shared key unless told otherwise.</summary>
        public static HttpClient Browser(bool withKey = true)
        {
            // Redirects are not followed so tests can read 302 answers and their Location header.
            // Each client gets its own CookieContainer, so sessions of two browsers never mix.
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };
            // Passing false gives the stranger client of W16, which sees what the site answers
            // without the key.
            if (withKey)
                client.DefaultRequestHeaders.Add("X-PresharedKey", Key);
            return client;
        }
    }

    static class BrowserExtensions
    {
        /// <summary>
        /// Returns the status code and body text, blocking on Result; non-success statuses come
        /// back as values instead of exceptions. A body is sent as UTF-8 application/json, and a
        /// token goes in the gartano-csrftoken header.
        /// </summary>
        public static (int status, string text) Send(this HttpClient client, string method, string path, string body = null, string csrfToken = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (csrfToken != null)
                request.Headers.Add("gartano-csrftoken", csrfToken);
            using (var response = client.SendAsync(request).Result)
                return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Takes the content attribute of the CSRF meta tag up to the next quote: for content="abc"
        /// it returns abc. The tag must appear with name before content, exactly as in the marker.
        /// </summary>
        public static string CsrfToken(string page)
        {
            const string marker = "<meta name=\"gartano-csrftoken\" content=\"";
            int start = page.IndexOf(marker) + marker.Length;
            return page.Substring(start, page.IndexOf('"', start) - start);
        }
    }

    /// <summary>
    /// xUnit creates one WebSite before the first test of this class and disposes it after the
    /// last.
    /// </summary>
    public class WebApplicationTests : IClassFixture<WebSite>
    {
        const string SampleVault = "{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}";

        [Fact]
        public void W1_LogInPickAVaultReachTheListingAndLogOut()
        {
            var browser = WebSite.Browser();
            var (status, text) = browser.Send("GET", "login.aspx");
            Assert.Equal(200, status);
            Assert.Contains("id=\"loginForm\"", text);

            (status, text) = browser.Send("PUT", "REST/session", "{\"Username\":\"alice\",\"Password\":\"wrong\"}");
            Assert.NotEqual(200, status);
            Assert.Equal("Authentication failed.", (string)JObject.Parse(text)["Message"]);

            (status, text) = browser.Send("PUT", "REST/session", "{\"Username\":\"alice\",\"Password\":\"wonderland\"}");
            Assert.Equal(200, status);
            (status, text) = browser.Send("GET", "Vaults.aspx?url=listing.aspx");
            Assert.Contains("vault=" + SampleVault + "\" target=\"_top\">Sample Vault</a>", text);

            // Called through GetAsync because the Location header is needed: choosing a vault
            // answers 302 to the url parameter as a root path.
            var response = browser.GetAsync("Vaults.aspx?url=listing.aspx&vault=" + Uri.EscapeDataString(SampleVault)).Result;
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("/listing.aspx", response.Headers.Location.OriginalString);

            (status, text) = browser.Send("GET", "listing.aspx");
            Assert.Equal(200, status);
            Assert.Contains("<span id=\"userName\">Alice Archer</span>", text);
            Assert.Contains("<span id=\"vaultName\">Sample Vault</span>", text);

            // Logging out needs the token of the listing page; afterwards the session answers 403
            // and the listing redirects to the login page, carrying itself as url.
            Assert.Equal(200, browser.Send("DELETE", "REST/session", null, BrowserExtensions.CsrfToken(text)).status);
            Assert.Equal(403, browser.Send("GET", "REST/session").status);
            Assert.Equal("/login.aspx?url=listing.aspx", browser.GetAsync("listing.aspx").Result.Headers.Location.OriginalString);
            // The page's parameters go along to the login page as they came, a name without a value left out.
            Assert.Equal("/login.aspx?url=listing.aspx&q=a%26b", browser.GetAsync("listing.aspx?flag&q=a%26b").Result.Headers.Location.OriginalString);
        }

        [Fact]
        public void W16_PagesJavaScriptPresharedKeyAndCsrf()
        {
            // Without the pre-shared key only SetPresharedKey.ashx answers; it hands the key out as a cookie.
            var stranger = WebSite.Browser(false);
            Assert.Equal(403, stranger.Send("GET", "login.aspx").status);
            Assert.Equal(403, stranger.Send("GET", "REST/server/version").status);
            Assert.Contains("Not found: shared link abc.", stranger.Send("GET", "REST/sharedlinks/" + Uri.EscapeDataString(SampleVault) + "/abc/sharedfileinfo").text);
            var set = stranger.GetAsync("SetPresharedKey.ashx?presharedKey=" + WebSite.Key).Result;
            Assert.Equal("The pre-shared key was set.", set.Content.ReadAsStringAsync().Result);
            // Single requires exactly one Set-Cookie header; the value starts with the key
            // followed by ';', where the cookie's attributes begin.
            Assert.StartsWith("gartano-presharedkey=" + WebSite.Key + ";", set.Headers.GetValues("Set-Cookie").Single());

            var browser = WebSite.Browser();
            // VaultGuid in the same PUT opens the vault at once, skipping the vault page.
            Assert.Equal(200, browser.Send("PUT", "REST/session", "{\"Username\":\"admin\",\"Password\":\"admin\",\"VaultGuid\":\"" + SampleVault + "\"}").status);
            string token = null;
            // Each page is paired with the data-layout its span must carry; token ends up holding
            // the one from CustomNavigator.aspx, the last page read.
            foreach (var (page, layout) in new[] { ("listing.aspx", 5), ("SearchListing.aspx", 5), ("ManageListing.aspx", 4), ("CustomNavigator.aspx", 3) })
            {
                var (status, text) = browser.Send("GET", page);
                Assert.Equal(200, status);
                Assert.Contains("<span id=\"layout\" data-layout=\"" + layout + "\">", text);
                token = BrowserExtensions.CsrfToken(text);
            }

            // These checks look only at the body text, not at the status.
            Assert.Contains("The session has not been established.", browser.Send("GET", "errorPage.aspx").text);
            Assert.Contains("The resource was not found.", browser.Send("GET", "errorpageloader.aspx").text);
            Assert.Contains("The link is not valid.", browser.Send("GET", "Link.ashx?action=none").text);
            // W10: a download link without an object version opens the file of the latest version.
            Assert.Equal("Invoice 1001: 1300.75 EUR", browser.Send("GET", "Link.ashx?action=download&vault=" + Uri.EscapeDataString(SampleVault) + "&objectType=0&objectID=1&fileID=1").text);

            // The master page switched the CSRF check on: a change needs the page's token.
            Assert.Equal(403, browser.Send("PUT", "REST/session/setusemobilesite", "true").status);
            // A token that does not match is refused like a missing one; only the page's token at
            // the next line passes.
            Assert.Equal(403, browser.Send("PUT", "REST/session/setusemobilesite", "true", "wrong").status);
            Assert.Equal(200, browser.Send("PUT", "REST/session/setusemobilesite", "true", token).status);

            // The ASP.NET AJAX scripts of the login page come through the Net35 wrapper.
            var login = browser.Send("GET", "login.aspx").text;
            // Finds the first ScriptResource.axd address in the page; HtmlDecode turns
            // entity-encoded ampersands in the attribute back into a usable query, and the leading
            // '/' resolves it against the site root.
            int at = login.IndexOf("/ScriptResource.axd?");
            var ajax = browser.GetAsync(WebUtility.HtmlDecode(login.Substring(at, login.IndexOf('"', at) - at))).Result;
            Assert.Equal(HttpStatusCode.OK, ajax.StatusCode);
            Assert.Contains("Sys", ajax.Content.ReadAsStringAsync().Result);

            foreach (var (script, name) in new[] { ("Icons.js", "GARTANO.Icons"), ("I18n.js", "GARTANO.I18n"), ("Enumerations.js", "GARTANO.Enumerations") })
            {
                var response = browser.GetAsync(script).Result;
                // Each script must come as text/javascript and be wrapped as MFNamespace('name',
                // {...}); trailing whitespace is trimmed before the end is checked.
                Assert.Equal("text/javascript", response.Content.Headers.ContentType.MediaType);
                var text = response.Content.ReadAsStringAsync().Result;
                Assert.StartsWith("MFNamespace('" + name + "', {", text);
                Assert.EndsWith(");", text.TrimEnd());
            }
        }
    }

    public class WebApplicationHandlerTests
    {
        [Fact]
        public void W2_ServerAndSessionInformationThroughPrivitorRestHandler()
        {
            // Paths go to the handler without the REST/ prefix that the site's addresses use.
            var client = new RestClient { Handler = new GARTANO.PRIVITORRestHandler() };
            Assert.Equal(200, client.Send("PUT", "/session", "{\"Username\":\"alice\",\"Password\":\"wonderland\",\"VaultGuid\":\"{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}\"}").status);

            var session = client.Send("GET", "/session").body;
            Assert.Equal("alice", (string)session["AccountName"]);
            Assert.Equal("{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}", (string)session["VaultGUID"]);
            Assert.Equal("Alice Archer", (string)client.Send("GET", "/session/sessioninfo").body["FullName"]);
            Assert.True((bool)client.Send("GET", "/server/status").body["Successful"]);
            Assert.Equal("12.0.6400.37", (string)client.Send("GET", "/server/version").body["Value"]);
            // Names are sorted before comparing, so the order in which vaults are listed does not
            // matter.
            Assert.Equal(new[] { "Archive", "Sample Vault" }, client.Send("GET", "/session/vaults").body.Select(v => (string)v["Name"]).OrderBy(n => n));
        }
    }

    /// <summary>W15: wopi.ashx in the test's session, with the access token that the REST service issues.</summary>
    public class WopiTests
    {
        const string SampleVault = "{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}";
        /// <summary>
        /// The last path segment carries the same numbers as the request in Token: type 0, ID 5,
        /// file 51, action EDIT.
        /// </summary>
        const string File = "wopi.ashx/files/" + SampleVault + "/0-5-51-EDIT";

        static string Token(RestClient client)
        {
            string info = "{\"ObjVer\":{\"Type\":0,\"ID\":5,\"Version\":-1},\"fileObj\":{\"ID\":51},\"VaultGUID\":\"" + SampleVault + "\",\"Action\":\"EDIT\",\"HistoryView\":false}";
            // The access token is the Value field of the service's answer.
            return (string)client.Send("POST", "/session/tempauthenticationtokens", info).body["Value"];
        }

        /// <summary>A WOPI request (X-WOPI-Override, X-WOPI-Lock, X-WOPI-OldLock when given): status, X-WOPI-Lock of the answer, body.</summary>
        static (int status, string lockHeader, string text) Wopi(RestClient client, string token, string path, string overrideHeader = null, string lockId = null, string oldLock = null, string body = null)
        {
            // The same client serves every call, so the headers are cleared first; a lock ID from
            // an earlier call would otherwise ride along.
            client.Headers.Clear();
            foreach (var (name, value) in new[] { ("X-WOPI-Override", overrideHeader), ("X-WOPI-Lock", lockId), ("X-WOPI-OldLock", oldLock) })
                if (value != null)
                    client.Headers[name] = value;
            var output = new StringWriter();
            // GET is used only without an override and without a body, so lock operations and
            // content uploads go as POST. A null token gives an empty query, which is how the 401
            // case is produced.
            var (status, lockHeader) = client.Within(path, token == null ? "" : "access_token=" + token, overrideHeader == null && body == null ? "GET" : "POST",
                Encoding.UTF8.GetBytes(body ?? ""), null, output, context =>
                {
                    // A new handler instance per request; locks still persist, because they sit in
                    // the static Locks field read below. Flush runs before status and headers are
                    // read.
                    new GARTANO.wopi().ProcessRequest(context);
                    context.Response.Flush();
                    return (context.Response.StatusCode, context.Response.Headers["X-WOPI-Lock"]);
                });
            return (status, lockHeader, output.ToString());
        }

        [Fact]
        public void W15_CheckFileInfoGetLockPutRefreshRelockUnlock()
        {
            var alice = new RestClient().LogIn("alice", "wonderland", SampleVault);
            string token = Token(alice);
            Assert.Equal(401, Wopi(alice, null, File).status);

            var info = JObject.Parse(Wopi(alice, token, File).text);
            Assert.Equal("Price list.txt", (string)info["BaseFileName"]);
            Assert.True((bool)info["UserCanWrite"]);
            string before = Wopi(alice, token, File + "/contents").text;
            // The reported Size is compared with the character count of the downloaded text.
            Assert.Equal((int)info["Size"], before.Length);

            Assert.Equal(200, Wopi(alice, token, File, "LOCK", "L1").status);
            // An upload is a POST with a body and the lock ID, without an override header.
            Assert.Equal(200, Wopi(alice, token, File + "/contents", lockId: "L1", body: before + "Gizmo 3.10\n").status);
            Assert.Equal(before + "Gizmo 3.10\n", Wopi(alice, token, File + "/contents").text);
            // Version comes as a string; after one upload it is one higher.
            Assert.Equal(int.Parse((string)info["Version"]) + 1, int.Parse((string)JObject.Parse(Wopi(alice, token, File).text)["Version"]));

            Assert.Equal(200, Wopi(alice, token, File, "REFRESH_LOCK", "L1").status);
            // LOCK with an old lock swaps L1 for L2 in one step.
            Assert.Equal(200, Wopi(alice, token, File, "LOCK", "L2", "L1").status);
            Assert.Equal(200, Wopi(alice, token, File, "UNLOCK", "L2").status);
        }

        [Fact]
        public void WopiLockRules()
        {
            var alice = new RestClient().LogIn("alice", "wonderland", SampleVault);
            string token = Token(alice);
            // Reads the private static Locks dictionary by reflection; its keys are the request
            // paths.
            var locks = (System.Collections.IDictionary)typeof(GARTANO.wopi).GetField("Locks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // age moves the lock's DateCreated back by the given minutes to stand for time
            // passing; Single fails unless exactly one key ends with this file's path.
            Action<int> age = minutes =>
            {
                object lockInfo = locks[locks.Keys.Cast<string>().Single(id => id.EndsWith("/0-5-51-EDIT"))]; // the path as the request has it
                var created = lockInfo.GetType().GetProperty("DateCreated");
                created.SetValue(lockInfo, ((DateTime)created.GetValue(lockInfo)).AddMinutes(-minutes));
            };

            // Another lock, a change or a refresh under another lock: 409 with the lock held.
            Assert.Equal(200, Wopi(alice, token, File, "LOCK", "L1").status);
            // Each conflicting request answers 409 and names the holder, L1, in X-WOPI-Lock.
            Assert.Equal((409, "L1"), Pair(Wopi(alice, token, File, "LOCK", "L9")));
            Assert.Equal((409, "L1"), Pair(Wopi(alice, token, File + "/contents", lockId: "L9", body: "x")));
            Assert.Equal((409, "L1"), Pair(Wopi(alice, token, File, "REFRESH_LOCK", "L9")));

            // A refresh starts the 30 minutes again; a lock older than that is gone.
            age(29);
            // At 29 minutes the lock still holds, and the refresh resets its age.
            Assert.Equal(200, Wopi(alice, token, File, "REFRESH_LOCK", "L1").status);
            // Two more minutes: had the refresh not reset the age, the lock would be 31 minutes
            // old and gone; a 409 shows it is only 2 minutes old.
            age(2);
            Assert.Equal((409, "L1"), Pair(Wopi(alice, token, File, "LOCK", "L9")));
            // Past 30 minutes the lock has lapsed, so L9 can take the file.
            age(31);
            Assert.Equal(200, Wopi(alice, token, File, "LOCK", "L9").status);

            // Unlock and relock needs the lock held; the new lock holds as a lock does.
            Assert.Equal((409, "L9"), Pair(Wopi(alice, token, File, "LOCK", "L2", "L1")));
            Assert.Equal(200, Wopi(alice, token, File, "LOCK", "L2", "L9").status);
            Assert.Equal((409, "L2"), Pair(Wopi(alice, token, File, "UNLOCK", "L9")));
            Assert.Equal(200, Wopi(alice, token, File, "UNLOCK", "L2").status);
            // Unlocking a file with no lock answers 409 with no X-WOPI-Lock header, hence the
            // null.
            Assert.Equal((409, (string)null), Pair(Wopi(alice, token, File, "UNLOCK", "L2")));
        }

        /// <summary>
        /// Drops the body so status and lock header compare as one tuple.
        /// </summary>
        static (int, string) Pair((int status, string lockHeader, string text) answer)
        {
            return (answer.status, answer.lockHeader);
        }
    }
}
