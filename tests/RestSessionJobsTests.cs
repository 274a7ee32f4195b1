/*
 * Exercises session and server jobs through the REST dispatcher: password change and reset
 * requests, public-key and MAC-key exchange, authentication tokens, UI data, annotation settings,
 * shared links and vault settings. Each test logs in its own RestClient. Some tests also call
 * handlers directly inside a request context through Within, to do what the web pages do. Registry
 * values are changed only inside using blocks through RegistrySetting. The password test changes a
 * user's password in the archive vault, so its later logins depend on the new password.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Authentication = CyviRel.Web.Service.Structs.Input.Authentication;

namespace CyviRel.Tests
{
    /// <summary>Jobs W3, W4, W12 and W13 through the REST dispatcher.</summary>
    public class RestSessionJobsTests
    {
        /// <summary>
        /// The sample vault holds the objects, links and annotation configuration used below.
        /// </summary>
        const string SampleVault = "{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}";
        /// <summary>
        /// The archive vault hosts the password test and has no annotation configuration, which
        /// gives the 500 checked later.
        /// </summary>
        const string ArchiveVault = "{0C1D2E3F-4A5B-4C6D-8E7F-9A0B1C2D3E4F}";

        [Fact]
        public void W3_PasswordResetKeysTokensAndProtocols()
        {
            // This user logs in to the archive vault, whose password the next steps change.
            var bob = new RestClient().LogIn("bob", "builder", ArchiveVault);

            // A wrong old password is refused; the right one changes it, and the old one no longer logs in.
            var (status, body) = bob.Send("PUT", "/session/password", "{\"OldPassword\":\"wrong\",\"NewPassword\":\"mason\"}");
            Assert.Equal(403, status);
            Assert.Equal("The old password is not correct.", (string)body["Message"]);
            Assert.Equal(200, bob.Send("PUT", "/session/password", "{\"OldPassword\":\"builder\",\"NewPassword\":\"mason\"}").status);
            // After the change, the old password fails and the new one succeeds.
            Assert.NotEqual(200, new RestClient().Send("PUT", "/session", "{\"Username\":\"bob\",\"Password\":\"builder\"}").status);
            Assert.Equal(200, new RestClient().Send("PUT", "/session", "{\"Username\":\"bob\",\"Password\":\"mason\"}").status);

            // Password reset requests: the login page offers them over HTTPS when switched on.
            var anonymous = new RestClient();
            // The registry switch is on only inside this block.
            using (new RegistrySetting(@"SOFTWARE\CyviRel\Web", "ForgotPasswordLink", "1"))
            {
                // Over plain HTTP, a reset request is refused even with the switch on.
                Assert.Equal("This operation is not allowed.", (string)anonymous.Send("POST", "/session/resetpasswordrequest", "{\"UserName\":\"alice\",\"EmailAddress\":\"alice@example.com\"}").body["Message"]);
                anonymous.Secure = true;
                Assert.Equal(200, anonymous.Send("POST", "/session/resetpasswordrequest", "{\"UserName\":\"alice\",\"EmailAddress\":\"alice@example.com\"}").status);
                // A name and e-mail address that don't belong together give this message rather
                // than 200.
                Assert.Equal("No login account with that name and e-mail address.", (string)anonymous.Send("POST", "/session/resetpasswordrequest", "{\"UserName\":\"alice\",\"EmailAddress\":\"bob@example.com\"}").body["Message"]);
            }

            // The public key encrypts the file-transfer MAC key that the client sends back.
            var alice = new RestClient().LogIn("alice", "wonderland", SampleVault);
            // The server key comes as JSON with base64 Modulus and Exponent.
            JToken publicKey = alice.Send("GET", "/server/publickey").body;
            // The session endpoint returns the same key as XML containing that modulus.
            Assert.Contains("<Modulus>" + (string)publicKey["Modulus"] + "</Modulus>", (string)alice.Send("GET", "/session/publickey").body["Value"]);
            string encryptedKey;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String((string)publicKey["Modulus"]), Exponent = Convert.FromBase64String((string)publicKey["Exponent"]) });
                // Encrypts 16 ASCII bytes with PKCS#1 v1.5 padding, because the false argument
                // turns OAEP off.
                encryptedKey = Convert.ToBase64String(rsa.Encrypt(Encoding.ASCII.GetBytes("0123456789abcdef"), false));
            }
            (status, body) = alice.Send("PUT", "/session/mackey", "\"" + encryptedKey + "\"");
            Assert.Equal(200, status);
            Assert.Equal(encryptedKey, (string)body["Value"]);

            // An authentication token, issued for credentials, logs a request in as X-Authentication.
            string token = (string)anonymous.Send("POST", "/server/authenticationtokens", "{\"Username\":\"alice\",\"Password\":\"wonderland\",\"VaultGuid\":\"" + SampleVault + "\"}").body["Value"];
            var withToken = new RestClient();
            withToken.Headers["X-Authentication"] = Uri.EscapeDataString(token); // header values are URL-decoded (Helper.GetRequestParameter)
            Assert.Equal("alice", (string)withToken.Send("GET", "/session").body["AccountName"]);
            // The session's own token decodes back to the logged-in user.
            Assert.Equal("alice", Authentication.Decode((string)alice.Send("GET", "/session/authenticationtoken").body["Value"]).Username);
            // A temporary token keeps what the client posts, e.g. the object information that WOPI.cs reads back by its access_token.
            string wopiInfo = "{\"ObjVer\":{\"Type\":0,\"ID\":5,\"Version\":-1},\"fileObj\":{\"ID\":51},\"VaultGUID\":\"" + SampleVault + "\",\"Action\":\"EDIT\",\"HistoryView\":false}";
            // The posted JSON is stored in application state under the returned token.
            string temporary = (string)alice.Send("POST", "/session/tempauthenticationtokens", wopiInfo).body["Value"];
            // Within runs a request with that token as access_token and reads the stored JSON
            // back, so the file ID 51 comes through unchanged.
            Assert.Equal(51, (int)JObject.Parse((string)alice.Within("wopi.ashx/files/x", "access_token=" + temporary, context => context.Application[temporary]))["fileObj"]["ID"]);

            // The server's authentication plug-ins with their protocols.
            (status, body) = anonymous.Send("GET", "/server/authenticationprotocols");
            // The list is sorted before comparing, because the server's order isn't fixed.
            Assert.Equal(new[] { "EntraID:OAuth 2.0", "Okta:SAML 2.0" }, body.Select(p => (string)p["Name"] + ":" + (string)p["Protocol"]).OrderBy(n => n));
        }

        [Fact]
        public void AuthenticationTokensRoundTripAndExpire()
        {
            var auth = new Authentication { Username = "alice", Password = "wonderland", VaultGuid = SampleVault, AuthenticationType = "cyvirel" };
            string token = auth.Encode();
            // Encode doesn't leave the password readable in the token.
            Assert.DoesNotContain("wonderland", token);
            Authentication decoded = Authentication.Decode(token);
            Assert.Equal(new[] { "alice", "wonderland", SampleVault, "cyvirel" }, new[] { decoded.Username, decoded.Password, decoded.VaultGuid, decoded.AuthenticationType });

            // An expiry one minute in the past makes Decode throw on a token that is otherwise
            // valid.
            auth.Expiration = DateTime.UtcNow.AddMinutes(-1);
            Assert.Throws<ArgumentException>(() => Authentication.Decode(auth.Encode()));

            // A token that is not one of ours is refused with 403.
            var client = new RestClient();
            // A base64 value that decodes but wasn't issued by the server is refused with 403 and
            // ForbiddenException.
            client.Headers["X-Authentication"] = Convert.ToBase64String(new byte[48]);
            var (status, body) = client.Send("GET", "/session");
            Assert.Equal(403, status);
            Assert.Equal("ForbiddenException", (string)body["Exception"]["Name"]);
        }

        [Fact]
        public void W4_UIStateTemplatesAndAnnotations()
        {
            var alice = new RestClient().LogIn("alice", "wonderland", SampleVault);

            // A UI data key that was never set reads back as JSON null.
            Assert.Equal(JTokenType.Null, alice.Send("GET", "/session/uidata/propertiesopen").body.Type);
            // The body is raw JSON, so true is stored as a boolean.
            alice.Send("PUT", "/session/uidata/propertiesopen", "true");
            Assert.True((bool)alice.Send("GET", "/session/uidata/propertiesopen").body);
            alice.Send("PUT", "/session/useruidata/compactlist", "false");
            Assert.False((bool)alice.Send("GET", "/session/useruidata/compactlist").body);
            // User UI data is the user's own: another user does not see it.
            Assert.Equal(JTokenType.Null, new RestClient().LogIn("admin", "admin", SampleVault).Send("GET", "/session/useruidata/compactlist").body.Type);

            // A user with no template history gets empty lists.
            Assert.Empty(alice.Send("GET", "/session/templates/0/recent").body);
            Assert.Empty(alice.Send("GET", "/session/templates/0/default").body);

            JToken configuration = alice.Send("GET", "/vaults/" + SampleVault + "/annotationConfiguration").body;
            Assert.True((bool)configuration["AnnotationsEnabled"]);
            // The configuration names the property that points to the target file.
            Assert.Equal(1031, (int)configuration["TargetFilePropDefID"]);
            Assert.Equal(500, alice.Send("GET", "/vaults/" + ArchiveVault + "/annotationConfiguration").status);

            // The state is posted as a JSON string and read back the same way.
            alice.Send("POST", "/vaults/annotationState", "\"collapsed\"");
            Assert.Equal("collapsed", (string)alice.Send("GET", "/vaults/annotationState").body);
            Assert.Equal("pdftron", (string)alice.Send("GET", "/vaults/annotationApp").body);
        }

        [Fact]
        public void W12_SharedLinksCreateListReadDownloadDelete()
        {
            var alice = new RestClient().LogIn("alice", "wonderland", SampleVault);
            // The expiry is seven days ahead, in yyyy-MM-dd form.
            string expires = DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-dd");
            // The file ID is the object ID with 1 appended, so objects 5 and 6 get files 51 and
            // 61. Each POST returns the link's AccessKey.
            string[] keys = new[] { 5, 6 }.Select(id => (string)alice.Send("POST", "/sharedlinks", "{\"ObjVer\":{\"Type\":0,\"ID\":" + id + ",\"Version\":-1},\"FileVer\":{\"ID\":" + id + "1},\"ExpirationTime\":\"" + expires + "\"}").body["AccessKey"]).ToArray();

            JToken links = alice.Send("GET", "/sharedlinks").body;
            // Each key must appear exactly once in the list, and the creator's full name is filled
            // in.
            Assert.Equal(new[] { "Alice Archer", "Alice Archer" }, keys.Select(k => (string)links.Single(l => (string)l["AccessKey"] == k)["CreatedByUserName"]));

            // Anyone with the key reads the file's information and content.
            var anonymous = new RestClient();
            // Public routes take the vault GUID without braces.
            string vault = SampleVault.Trim('{', '}');
            JToken info = anonymous.Send("GET", "/sharedlinks/" + vault + "/" + keys[0] + "/sharedfileinfo").body;
            Assert.Equal("Price list", (string)info["Title"]);
            Assert.Equal("txt", (string)info["Extension"]);
            // SendRaw returns the file content as text, not JSON.
            Assert.Equal("Agenda: budget, hiring.\n", anonymous.SendRaw("GET", "/sharedlinks/" + vault + "/" + keys[1] + "/content").text);

            // What ManageSharedLinks.aspx and SharedLinks.aspx do with the same handlers.
            var listed = alice.Within("ManageSharedLinks.aspx", "active-vault=" + SampleVault, context => PRIVITOR.RestHandler.Acquire<PRIVITOR.RestHandlers.SharedLinksHandlers>(context).GetAllShareLinks());
            // Subset is used because the list may also hold links from other tests.
            Assert.Subset(listed.Select(l => l.AccessKey).ToHashSet(), keys.ToHashSet());
            var shared = anonymous.Within("SharedLinks.aspx", "accesskey=" + keys[0] + "&VaultGUID=" + vault, context => PRIVITOR.RestHandler.Acquire<PRIVITOR.RestHandlers.SharedLinksPublicHandlers>(context).GetSharedFileInfo(SampleVault, keys[0]));
            Assert.Equal("Price list", shared.Title);
            // The link's access key also logs in to the vault (the "CyviRel AccessKey" login) to read the link with its object.
            var byKey = anonymous.Within("SharedLinks.aspx", "", context => new PRIVITOR.RestHandlers.SharedLinksHandlers { HttpContext = context }.GetShareLinks(vault, keys[1]));
            Assert.Equal("Meeting notes", byKey.objectVersion.Title);

            // Deleting one link leaves the other one working, as the last line checks.
            Assert.Equal(200, alice.Send("DELETE", "/sharedlinks/" + keys[1]).status);
            Assert.DoesNotContain(alice.Send("GET", "/sharedlinks").body, l => (string)l["AccessKey"] == keys[1]);
            var (status, body) = anonymous.Send("GET", "/sharedlinks/" + vault + "/" + keys[1] + "/sharedfileinfo");
            Assert.Equal(404, status);
            Assert.Equal("Not found: shared link " + keys[1] + ".", (string)body["Message"]);
            Assert.Equal(200, anonymous.Send("GET", "/sharedlinks/" + vault + "/" + keys[0] + "/sharedfileinfo").status);
        }

        [Fact]
        public void W13_VaultSettings()
        {
            var alice = new RestClient().LogIn("alice", "wonderland", SampleVault);
            JToken settings = alice.Send("GET", "/vault/settings/").body;
            // Settings values come back as strings.
            Assert.Equal("2", (string)settings["LayOut"]);
            Assert.Equal("14", (string)settings["DefaultShareExpireIn"]);

            // The registry value overrides AllowOffline for this vault's mobile group only while
            // the request runs.
            using (new RegistrySetting(@"SOFTWARE\CyviRel\Web\Settings\Vaults\" + SampleVault + @"\mobile", "AllowOffline", "0"))
                settings = alice.Send("GET", "/vault/settings/mobile").body;
            Assert.Equal("0", (string)settings["AllowOffline"]);
            Assert.Equal("6", (string)settings["PIN.Length"]);
            // A settings group that doesn't exist gives JSON null rather than an error.
            Assert.Equal(JTokenType.Null, alice.Send("GET", "/vault/settings/nosuchsettings").body.Type);
        }
    }
}
