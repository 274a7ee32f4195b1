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
