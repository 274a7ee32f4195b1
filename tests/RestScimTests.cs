/*
 * Drives SCIM provisioning through the REST dispatcher with clients that carry a bearer token,
 * then tests ScimFilter and PatchOperations directly. The W14 test maps the request host to the
 * sample vault with a registry value that holds only while Provision runs. Provision runs its
 * steps in order: a rejected token, the discovery endpoints, creating users, a uniqueness
 * conflict, creating a group, listing and filtering, replacing and patching, then deleting. Later
 * steps use the user IDs and group ID that earlier steps return, so the steps can't be reordered
 * freely.
 */
using System;
using System.Linq;
using CyviRel.Web.Service.Structs.Scim;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.Tests
{
    /// <summary>Job W14 (SCIM user provisioning) through the REST dispatcher, and the filter and patch rules it rests on.</summary>
    public class RestScimTests
    {
        /// <summary>
        /// The vault's identifier. It is used only in the registry value that binds the host to the
        /// vault.
        /// </summary>
        const string SampleVault = "{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}";

        /// <summary>
        /// Sends the token in an Authorization header with the Bearer scheme and does no session
        /// login.
        /// </summary>
        static RestClient Provisioning(string token)
        {
            var client = new RestClient();
            client.Headers["Authorization"] = "Bearer " + token;
            return client;
        }

        /// <summary>
        /// Escapes the filter for the query string, since filters contain spaces and quotes.
        /// </summary>
        static string Filter(string filter) { return "filter=" + Uri.EscapeDataString(filter); }

        [Fact]
        public void W14_ProvisionUsersAndGroups()
        {
            // The web site's host names its vault (system setting VaultDNSConfig); the vault's SCIM configuration holds the token.
            using (new RegistrySetting(@"SOFTWARE\CyviRel\Web\Settings", "VaultDNSConfig", "127.0.0.1=" + SampleVault))
                Provision();
        }

        static void Provision()
        {
            // A token that doesn't match the vault's SCIM configuration gets 403 with this
            // message.
            var (status, body) = Provisioning("not-the-token").Send("GET", "/scim/Users");
            Assert.Equal(403, status);
            Assert.Equal("Authentication failed: the bearer token is not valid.", (string)body["Message"]);

            var scim = Provisioning("scim-7Q2xN4vK9pL1");
            Assert.Equal("oauthbearertoken", (string)scim.Send("GET", "/scim/ServiceProviderConfig").body["authenticationSchemes"][0]["type"]);
            // The resource types list Users before Groups.
            Assert.Equal(new[] { "/Users", "/Groups" }, scim.Send("GET", "/scim/ResourceTypes").body.Select(t => (string)t["endpoint"]));
            // Exactly two schemas are reported.
            Assert.Equal(2, (int)scim.Send("GET", "/scim/Schemas").body["totalResults"]);

            // Each POST must answer 201 with a numeric id. ids[0] is the first user created and
            // ids[1] the second.
            int[] ids = new[] { "dave", "erin" }.Select(name =>
            {
                var created = scim.Send("POST", "/scim/Users", "{\"userName\":\"" + name + "@SCIM\",\"name\":{\"formatted\":\"" + name + " Provisioned\"},\"emails\":[{\"value\":\"" + name + "@scim.example\",\"primary\":true}]}");
                Assert.Equal(201, created.status);
                return (int)created.body["id"];
            }).ToArray();
            (status, body) = scim.Send("POST", "/scim/Users", "{\"userName\":\"dave@SCIM\"}");
            Assert.Equal(409, status);
            Assert.Equal("uniqueness", (string)body["scimType"]);

            (status, body) = scim.Send("POST", "/scim/Groups", "{\"displayName\":\"Sales\",\"members\":[{\"value\":\"" + ids[0] + "\"}]}");
            Assert.Equal(201, status);
            string group = (string)body["id"];

            // Lists hold the vault's Windows accounts (Carol's among them); a filter picks one, or no one.
            Assert.Superset(new[] { "carol@CORP", "dave@SCIM", "erin@SCIM" }.ToHashSet(), scim.Send("GET", "/scim/Users").body["Resources"].Select(u => (string)u["userName"]).ToHashSet());
            Assert.Equal("erin Provisioned", (string)scim.Send("GET", "/scim/Users/" + ids[1]).body["displayName"]);
            body = scim.Send("GET", "/scim/Users", null, Filter("userName eq \"dave@SCIM\"")).body;
            Assert.Equal(ids[0], (int)body["Resources"].Single()["id"]);
            // Searching by POST carries the filter in the body, and no match gives totalResults 0
            // rather than 404.
            body = scim.Send("POST", "/scim/Users/.search", "{\"filter\":\"userName eq \\\"nobody@SCIM\\\"\"}").body;
            Assert.Equal(0, (int)body["totalResults"]);
            // An unknown operator makes the filter invalid, and the request gets 400.
            Assert.Equal(400, scim.Send("GET", "/scim/Users", null, Filter("userName is dave")).status);

            // Replace and patch a user, patch and replace the group.
            body = scim.Send("PUT", "/scim/Users/" + ids[0], "{\"userName\":\"dave@SCIM\",\"name\":{\"formatted\":\"David Day\"},\"emails\":[{\"value\":\"david@scim.example\"}]}").body;
            Assert.Equal("david@scim.example", (string)body["emails"][0]["value"]);
            // Patching name.formatted also changes displayName, so the two stay linked.
            body = scim.Send("PATCH", "/scim/Users/" + ids[1], "{\"Operations\":[{\"op\":\"replace\",\"path\":\"name.formatted\",\"value\":\"Erin Evans\"}]}").body;
            Assert.Equal("Erin Evans", (string)body["displayName"]);
            // A group PATCH answers 204 with no body.
            Assert.Equal(204, scim.Send("PATCH", "/scim/Groups/" + group, "{\"Operations\":[{\"op\":\"add\",\"path\":\"members\",\"value\":[{\"value\":\"" + ids[1] + "\"}]}]}").status);
            // A filter on the members attribute finds the group that now holds the second user.
            Assert.Equal(group, (string)scim.Send("GET", "/scim/Groups", null, Filter("members[value eq \"" + ids[1] + "\"]")).body["Resources"].Single()["id"]);
            // A removal takes each member it lists; "Replace", in any case, replaces the members.
            Assert.Equal(204, scim.Send("PATCH", "/scim/Groups/" + group, "{\"Operations\":[{\"op\":\"remove\",\"path\":\"members\",\"value\":[{\"value\":\"" + ids[0] + "\"},{\"value\":\"" + ids[1] + "\"}]}]}").status);
            Assert.Empty(scim.Send("GET", "/scim/Groups/" + group).body["members"]);
            // The two operations apply in order, and "Replace" works despite its capital letter.
            // The add is overwritten, so only the second user remains.
            Assert.Equal(204, scim.Send("PATCH", "/scim/Groups/" + group, "{\"Operations\":[{\"op\":\"add\",\"path\":\"members\",\"value\":[{\"value\":\"" + ids[0] + "\"}]},{\"op\":\"Replace\",\"path\":\"members\",\"value\":[{\"value\":\"" + ids[1] + "\"}]}]}").status);
            Assert.Equal(new[] { ids[1].ToString() }, scim.Send("GET", "/scim/Groups/" + group).body["members"].Select(m => (string)m["value"]));
            // PUT returns the stored group, unlike PATCH.
            body = scim.Send("PUT", "/scim/Groups/" + group, "{\"displayName\":\"Sales EMEA\",\"members\":[{\"value\":\"" + ids[1] + "\"}]}").body;
            Assert.Equal(new[] { ids[1].ToString() }, body["members"].Select(m => (string)m["value"]));
            // Removing the last member leaves an empty members list rather than no list.
            Assert.Equal(204, scim.Send("PATCH", "/scim/Groups/" + group, "{\"Operations\":[{\"op\":\"remove\",\"path\":\"members\",\"value\":[{\"value\":\"" + ids[1] + "\"}]}]}").status);
            Assert.Empty(scim.Send("GET", "/scim/Groups/" + group).body["members"]);

            // Deleting disables the user in the vault: it is no longer found.
            Assert.Equal(204, scim.Send("DELETE", "/scim/Users/" + ids[0]).status);
            Assert.Equal(404, scim.Send("GET", "/scim/Users/" + ids[0]).status);
            // Deleting the group also makes it answer 404.
            Assert.Equal(204, scim.Send("DELETE", "/scim/Groups/" + group).status);
            Assert.Equal(404, scim.Send("GET", "/scim/Groups/" + group).status);
        }

        [Fact]
        public void FiltersCompareFieldsArraysAndPresence()
        {
            // The user has no externalId and no name, so the presence and not-equal tests below
            // check absent attributes.
            var user = new ScimUser { userName = "dave@SCIM", displayName = "Dave", id = 7, emails = new[] { new ScimMultiValue { value = "dave@scim.example", type = "work" } }.ToList() };

            // eq compares userName case-sensitively, so the upper-case value on the next line
            // doesn't match.
            Assert.True(ScimFilter.GetFilter("userName eq \"dave@SCIM\"").TestItem(user));
            Assert.False(ScimFilter.GetFilter("userName eq \"DAVE@SCIM\"").TestItem(user));
            // sw matches "Dave" from "da", so the starts-with check ignores case.
            Assert.True(ScimFilter.GetFilter("displayName sw \"da\"").TestItem(user));
            // id compares as a number: 7 is greater than 6.
            Assert.True(ScimFilter.GetFilter("id gt 6").TestItem(user));
            // Brackets test the entries of the multi-valued emails list.
            Assert.True(ScimFilter.GetFilter("emails[type eq \"work\"]").TestItem(user));
            Assert.False(ScimFilter.GetFilter("emails[type eq \"home\"]").TestItem(user));
            // ne is true for an absent attribute, while pr is false for it.
            Assert.True(ScimFilter.GetFilter("externalId ne \"x\"").TestItem(user));
            Assert.False(ScimFilter.GetFilter("externalId pr").TestItem(user));
            // name is null here, and ne still holds for its subattribute.
            Assert.True(ScimFilter.GetFilter("name.formatted ne \"x\"").TestItem(user));

            // An empty filter gives null, meaning no filter, rather than an error.
            Assert.Null(ScimFilter.GetFilter(""));
            // A string value without quotes fails when the filter is parsed.
            Assert.Throws<ArgumentException>(() => ScimFilter.GetFilter("userName eq dave"));
            // gt against a string field parses without error and only fails when tested.
            Assert.Throws<ArgumentException>(() => ScimFilter.GetFilter("userName gt 6").TestItem(user));
        }

        [Fact]
        public void PatchOperationsPutTheirValueAtThePath()
        {
            // GetValue builds a fresh ScimUser with only the value at the path set, so every other
            // field stays null.
            ScimUser user = new PatchOperations<ScimUser> { op = "replace", path = "name.formatted", value = JToken.Parse("\"Erin Evans\"") }.GetValue("name.formatted");
            Assert.Equal("Erin Evans", user.name.formatted);
            Assert.Null(user.userName);

            // With no path, the value is an object whose fields are set as a whole.
            user = new PatchOperations<ScimUser> { op = "add", value = JToken.Parse("{\"displayName\":\"Erin\",\"active\":true}") }.GetValue(null);
            Assert.Equal("Erin", user.displayName);
            Assert.True(user.active);

            // A remove carries no value, so the result is null.
            Assert.Null(new PatchOperations<ScimUser> { op = "remove" }.GetValue("name"));
            // An add whose path carries a filter on group members is refused.
            Assert.Throws<ArgumentException>(() => new PatchOperations<ScimGroup> { op = "add", value = JToken.Parse("[]") }.GetValue("members[value eq \"5\"]"));
        }
    }
}
