/*
 * Runs the object jobs through the REST handlers. Each test logs in with its own RestClient and
 * therefore its own session. Call sends the request, writes it and the reply to the xUnit output,
 * and asserts the expected status. Text, Floating and Lookup build property value JSON, and
 * Multipart builds upload bodies. The tests change shared vault data, such as check-out versions
 * and files of object 2, so some of them put back what they created.
 */
using System;
using System.Linq;
using System.Text;
using CyviRel.Web.Service.Structs;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;

namespace CyviRel.Tests
{
    /// <summary>The jobs on objects (W5 to W11) through RestHandlerFactory, logged in to the stand-in vault as alice.</summary>
    [Collection("Stand-in vault")]
    public class RestObjectJobsTests
    {
        /// <summary>
        /// The same vault GUID that RestDispatcherTests uses.
        /// </summary>
        const string SampleVault = "{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}";
        readonly ITestOutputHelper log;

        public RestObjectJobsTests(ITestOutputHelper log) { this.log = log; }

        /// <summary>
        /// Each call makes a new client and so a new session. That lets W9 and W11 hold the user's
        /// and the admin's logins side by side. Both login steps must return 200.
        /// </summary>
        internal static RestClient LogIn(string user = "alice", string password = "wonderland")
        {
            var client = new RestClient();
            Assert.Equal(200, client.Send("PUT", "/session", "{\"Username\":\"" + user + "\",\"Password\":\"" + password + "\"}").status);
            Assert.Equal(200, client.Send("PUT", "/session/vault", "{\"GUID\":\"" + SampleVault + "\"}").status);
            return client;
        }

        /// <summary>Sends a request and logs it with what came back.</summary>
        JToken Call(RestClient client, string verb, string path, string body = null, string query = "", int expected = 200)
        {
            var (status, result) = client.Send(verb, path, body, query);
            string text = result == null ? "" : result.ToString(Newtonsoft.Json.Formatting.None);
            log.WriteLine("{0} {1}{2} {3} -> {4} {5}", verb, path, query == "" ? "" : "?" + query, body ?? "", status, text.Length > 160 ? text.Substring(0, 160) + "..." : text);
            Assert.True(expected == status, status + " " + text);
            return result;
        }

        /// <summary>
        /// Text quotes the value. Floating inserts it raw, so a caller can pass a quoted string as
        /// a bad number, as W8 does. Lookup nests an item id.
        /// </summary>
        static string Text(int def, string value) { return "{\"PropertyDef\":" + def + ",\"TypedValue\":{\"DataType\":1,\"Value\":\"" + value + "\"}}"; }
        static string Floating(int def, string value) { return "{\"PropertyDef\":" + def + ",\"TypedValue\":{\"DataType\":3,\"Value\":" + value + "}}"; }
        static string Lookup(int def, int item) { return "{\"PropertyDef\":" + def + ",\"TypedValue\":{\"DataType\":9,\"Lookup\":{\"Item\":" + item + "}}}"; }

        /// <summary>
        /// Reads the Title of each entry in a search result's Items.
        /// </summary>
        static string[] Titles(JToken results) { return results["Items"].Select(i => (string)i["Title"]).ToArray(); }

        [Fact]
        public void W5SearchCountViewsAndSearchState()
        {
            var client = LogIn();
            Assert.Contains("Invoice 1001", Titles(Call(client, "GET", "/objects")));
            JToken documents = Call(client, "GET", "/objects/0", query: "p0*=Invoice");
            // The result order is not fixed, so the titles are sorted before comparing.
            Assert.Equal(new[] { "Invoice 1001", "Invoice 1002" }, Titles(documents).OrderBy(t => t));
            Assert.Equal(2, (int)Call(client, "GET", "/objects/10/count")["Value"]);

            // The condition of the new view comes from the query string, and its path is "V" plus
            // the returned id.
            JToken view = Call(client, "PUT", "/views", "{\"Name\":\"My invoices\",\"Common\":false,\"SearchIn\":\"\"}", "p100=1");
            string path = "/views/V" + (int)view["ID"] + "/objects";
            Assert.Equal(new[] { "Invoice 1001", "Invoice 1002" }, Titles(Call(client, "GET", path)).OrderBy(t => t));
            // Updating the view under the same name with a new condition narrows its results to
            // one invoice.
            Call(client, "PUT", "/views/updateview", "{\"Name\":\"My invoices\",\"Common\":false,\"SearchIn\":\"\"}", "p1024=1");
            Assert.Equal(new[] { "Invoice 1002" }, Titles(Call(client, "GET", path)));
            Call(client, "DELETE", "/views/" + (int)view["ID"]);
            // Once the view is deleted, its path answers 404.
            Call(client, "GET", path, expected: 404);

            Call(client, "PUT", "/views/savesearchstate", "{\"Path\":\"_tempsearch\",\"Query\":\"q=invoice\"}");
            Assert.Equal("q=invoice", (string)Call(client, "GET", "/views/searchstate")[0]["Query"]);
            // A non-numeric object type segment is a bad request.
            Call(client, "GET", "/objects/document", expected: 400);
        }

        [Fact]
        public void W6ExportSearchResultsToCsv()
        {
            // The export form gives the columns as property ids with matching header names, and
            // the rows as the ObjVers found by the search.
            var client = LogIn();
            // The client sends the object versions that its search found.
            JToken found = Call(client, "GET", "/objects/0", query: "p100=1")["Items"];
            string form = "timeZoneOffset=0&isPerformSearch=true&viewPath=&PropertyDefIds=" + Uri.EscapeDataString("[0,1020]")
                + "&PropertyNames=" + Uri.EscapeDataString("[\"Name or title\",\"Amount\"]")
                + "&ObjectsDetails=" + Uri.EscapeDataString(new JArray(found.Select(o => o["ObjVer"])).ToString(Newtonsoft.Json.Formatting.None));
            var (status, csv) = client.SendRaw("POST", "/views/exportdatatofile", Encoding.UTF8.GetBytes(form), "application/x-www-form-urlencoded");
            log.WriteLine("POST /views/exportdatatofile {0} -> {1} {2}", form, status, csv);
            Assert.Equal(200, status);
            string[] lines = csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The CSV starts with a separator hint line, followed by the header built from
            // PropertyNames.
            Assert.Equal("sep=,", lines[0]);
            Assert.Equal("Name or title,Amount", lines[1]);
            Assert.Contains(lines, l => l.Contains("Invoice 1001") && l.Contains("1300"));
            Assert.Contains(lines, l => l.Contains("Invoice 1002"));
            // One row per exported object.
            Assert.Equal(found.Count(), lines.Count(l => l.StartsWith("Invoice")));

            // In the URL-encoded JSON this turns "ID":3, into "ID":99,. Exporting an object that
            // does not exist answers 404.
            form = form.Replace("%22ID%22%3A3%2C", "%22ID%22%3A99%2C");
            (status, csv) = client.SendRaw("POST", "/views/exportdatatofile", Encoding.UTF8.GetBytes(form), "application/x-www-form-urlencoded");
            log.WriteLine("POST /views/exportdatatofile (object 0-99) -> {0} {1}", status, csv);
            Assert.Equal(404, status);
        }

        [Fact]
        public void W7ReadAnObject()
        {
            var client = LogIn();
            JToken properties = Call(client, "GET", "/objects/0/1/latest/properties");
            // The amount is read as a decimal, so 1300.75 is compared exactly.
            Assert.Contains(properties, p => (int)p["PropertyDef"] == 1020 && (decimal)p["TypedValue"]["Value"] == 1300.75m);
            JToken display = Call(client, "GET", "/objects/0/1/latest/displayproperties");
            Assert.Contains(display, p => (int)p["PropertyDef"] == 1023 && (string)p["TypedValue"]["DisplayValue"] == "ACME Corporation");
            // The permissions request comes before the effectivePermissions read.
            Call(client, "PUT", "/objects/permissions", "[{\"Type\":0,\"ID\":1,\"Version\":-1}]");
            Assert.True((bool)Call(client, "GET", "/objects/0/1/latest/effectivePermissions")["Edit"]);
            // Comments and relationships are read from version 2, not the latest version.
            Assert.Equal("Amount corrected", (string)Call(client, "GET", "/objects/0/1/2/comments")[0]["Comment"]["TypedValue"]["Value"]);
            Assert.Equal("Invoice 1002", (string)Call(client, "GET", "/objects/0/1/2/relationshipsAsArray").Single()["Title"]);
            Assert.Empty(Call(client, "GET", "/objects/0/1/latest/subobjects"));
            // Given only the lookup on property 100, the server suggests a value for property
            // 1023.
            JToken suggestions = Call(client, "POST", "/objects/automaticmetadata", "{\"ObjectType\":0,\"PropertyValues\":[" + Lookup(100, 1) + "]}");
            Assert.Contains(suggestions, s => (int)s["PropertyDef"] == 1023);
            Call(client, "GET", "/objects/0/99/latest/properties", expected: 404);
        }

        [Fact]
        public void W8CreateAndChangeObjects()
        {
            var client = LogIn();
            // GetObject returns the handler's result unwritten: a Union whose Value is the
            // UploadInfo. Its UploadID and Size go into the create request below.
            var upload = (Union)client.GetObject("POST", "/filesws", Multipart("offer.txt", "Offer 17"), MultipartType);
            var file = (UploadInfo)upload.Value;
            // GetObject invokes the handler by reflection, so the handler's error arrives wrapped
            // as the inner exception.
            var nothing = Assert.Throws<System.Reflection.TargetInvocationException>(() => client.GetObject("POST", "/filesws", Multipart(null, null), MultipartType));
            Assert.Equal("No file was posted.", nothing.InnerException.Message);
            JToken created = Call(client, "POST", "/objects/0", "{\"PropertyValues\":[" + Text(0, "Offer 17") + "," + Lookup(100, 2) + "," + Floating(1020, "99.5")
                + "],\"Files\":[{\"UploadID\":" + file.UploadID + ",\"Title\":\"offer\",\"Extension\":\"txt\",\"Size\":" + file.Size + "}]}");
            string id = (string)created["ObjVer"]["ID"];
            Assert.Equal("offer", (string)created["Files"][0]["Name"]);
            Assert.True((bool)created["SingleFile"]);

            Call(client, "PUT", "/objects/0/" + id + "/latest/properties", "[" + Text(0, "Offer 17") + "," + Lookup(100, 2) + "," + Floating(1020, "120") + "]");
            // A quoted string where a number is expected is rejected with 400.
            Call(client, "PUT", "/objects/0/" + id + "/latest/properties", "[" + Floating(1020, "\"a lot\"") + "]", expected: 400);
            string approved = "{\"PropertyDef\":1022,\"TypedValue\":{\"DataType\":8,\"Value\":true}}";
            // Sets the full property list of two objects in one call: the new offer and object 3.
            // Both get property 1022 set to true, and the search below finds object 3 by it.
            Call(client, "PUT", "/objects/setmultipleobjproperties", "{\"MultipleObjectInfo\":[{\"ObjVer\":{\"Type\":0,\"ID\":" + id + ",\"Version\":-1},\"Properties\":["
                + Text(0, "Offer 17") + "," + Lookup(100, 2) + "," + Floating(1020, "120") + "," + approved + "]},"
                + "{\"ObjVer\":{\"Type\":0,\"ID\":3,\"Version\":-1},\"Properties\":[" + Text(0, "Invoice 1002") + "," + Lookup(100, 1) + "," + Floating(1020, "80") + ","
                + Lookup(1023, 2) + ",{\"PropertyDef\":1024,\"TypedValue\":{\"DataType\":2,\"Value\":1}}," + approved + "]}]}");
            Assert.Contains(Call(client, "GET", "/objects/0", query: "p1022=true")["Items"], o => (int)o["ObjVer"]["ID"] == 3);
            JToken offer = Call(client, "GET", "/objects/0/" + id + "/latest/properties");
            Assert.Contains(offer, p => (int)p["PropertyDef"] == 1020 && (double)p["TypedValue"]["Value"] == 120);
            Assert.Contains(offer, p => (int)p["PropertyDef"] == 1022 && (bool)p["TypedValue"]["Value"]);
            // The title request returns the object with its new title.
            Assert.Equal("Offer 17 (final)", (string)Call(client, "PUT", "/objects/0/" + id + "/latest/title", "{\"Value\":\"Offer 17 (final)\"}")["Title"]);
            // A single-file object's file takes the new name too.
            Assert.Equal("Offer 17 (signed)", (string)Call(client, "PUT", "/objects/0/" + id + "/latest/rename", "{\"Value\":\"Offer 17 (signed)\"}")["Files"][0]["Name"]);
            // The test expects this request on object 2 to fail with 500.
            Call(client, "PUT", "/objects/0/2/latest/singlefile", "true", expected: 500);
            Assert.False((bool)Call(client, "PUT", "/objects/0/" + id + "/latest/singlefile", "false")["SingleFile"]);
            // After the delete the object drops out of the listing. Setting Deleted to false
            // restores it.
            Call(client, "DELETE", "/objects/0/" + id);
            Assert.DoesNotContain("Offer 17 (signed)", Titles(Call(client, "GET", "/objects/0")));
            Assert.False((bool)Call(client, "PUT", "/objects/0/" + id + "/deleted", "{\"Value\":false}")["Deleted"]);
            Call(client, "DELETE", "/objects/0/99", expected: 404);
        }

        [Fact]
        public void W9CheckOutAndCheckIn()
        {
            var client = LogIn();
            // Checking out returns the new version, v. Checking in at once leaves it at v. The
            // next check-out gives v+1, and the signed check-in keeps v+1.
            int version = (int)Call(client, "PUT", "/objects/0/2/latest/checkedout", "{\"Value\":2}")["ObjVer"]["Version"];
            Assert.Equal(2, (int)Call(client, "GET", "/objects/0/2/latest/checkedout")["Value"]);
            JToken checkedIn = Call(client, "PUT", "/objects/0/2/latest/checkedout", "{\"Value\":0}");
            Assert.Equal(version, (int)checkedIn["ObjVer"]["Version"]);
            Assert.False((bool)checkedIn["ObjectCheckedOut"]);

            Assert.Equal(version + 1, (int)Call(client, "PUT", "/objects/0/2/latest/checkedout", "{\"Value\":2}")["ObjVer"]["Version"]);
            // The signer logs in once more: that login proves the signature.
            string signature = "{\"Authentication\":{\"Username\":\"alice\",\"Password\":\"wonderland\"},\"ESignResponses\":[{\"reason\":\"Approved\",\"meaning\":\"Final\"}]}";
            Assert.Equal(version + 1, (int)Call(client, "PUT", "/objects/0/2/" + (version + 1) + "/signedcheckin", signature)["ObjVer"]["Version"]);

            Call(client, "PUT", "/objects/0/2/latest/checkedout", "{\"Value\":2}");
            // After one more check-out at v+2, undoing it falls back to v+1.
            Assert.Equal(version + 1, (int)Call(client, "GET", "/objects/0/2/" + (version + 2) + "/forceundocheckout")["ObjVer"]["Version"]);

            Call(client, "PUT", "/objects/0/2/latest/checkedout", "{\"Value\":2}");
            var admin = LogIn("admin", "admin");
            // Another account sees the object as checked out with the value 1. A forced check-in
            // by the admin leaves the version at v+1.
            Assert.Equal(1, (int)Call(admin, "GET", "/objects/0/2/latest/checkedout")["Value"]);
            Assert.Equal(version + 1, (int)Call(admin, "PUT", "/objects/0/2/latest/checkedout", "{\"Value\":0}", "force=true")["ObjVer"]["Version"]);

            // The user's later signed check-in fails, because the admin's check-in ended the
            // user's check-out.
            Assert.Equal("The object is not checked out to the user.", (string)Call(client, "PUT", "/objects/0/2/" + (version + 1) + "/signedcheckin", signature, expected: 500)["Message"]);
        }

        [Fact]
        public void W10FilesDeleteRenameUploadDownload()
        {
            var client = LogIn();
            // The title is sent with its extension, and the file's Name comes back as "Annex A"
            // without it.
            JToken renamed = Call(client, "PUT", "/objects/0/2/latest/files/3/title", "{\"Value\":\"Annex A.txt\"}");
            Assert.Contains(renamed["Files"], f => (int)f["ID"] == 3 && (string)f["Name"] == "Annex A");

            var added = (ExtendedObjectVersion)client.GetObject("POST", "/objects/0/2/latest/files", Multipart("note.txt", "Signed on 2026-12-05"), MultipartType);
            int note = added.Files.Single(f => f.Name == "note").ID;
            var replaced = (ObjectVersion)client.GetObject("PUT", "/objects/0/2/latest/files/" + note, Multipart("note.txt", "Signed in full"), MultipartType);
            log.WriteLine("GetObject POST /objects/0/2/latest/files (note.txt) -> {0} files; GetObject PUT /objects/0/2/latest/files/{1} -> version {2}", added.Files.Length, note, replaced.ObjVer.Version);
            // Replacing the added file's content raises the object's version by exactly one.
            Assert.Equal(added.ObjVer.Version + 1, replaced.ObjVer.Version);

            var link = Call(client, "POST", "/sharedlinks", "{\"ObjVer\":{\"Type\":0,\"ID\":2,\"Version\":-1},\"FileVer\":{\"ID\":" + note + ",\"Version\":-1}}");
            // SendRaw leaves the body unparsed, so the shared link's content is compared as plain
            // text.
            var (status, content) = client.SendRaw("GET", "/sharedlinks/" + SampleVault + "/" + (string)link["AccessKey"] + "/content", new byte[0], null);
            log.WriteLine("GET /sharedlinks/(vault)/(key)/content -> {0} {1}", status, content);
            Assert.Equal("Signed in full", content);

            JToken deleted = Call(client, "DELETE", "/objects/0/2/latest/files/" + note + "/latest");
            Assert.DoesNotContain(deleted["Files"], f => (int)f["ID"] == note);
            // A second delete of the same file answers 404.
            Call(client, "DELETE", "/objects/0/2/latest/files/" + note + "/latest", expected: 404);
        }

        [Fact]
        public void W11Assignments()
        {
            var client = LogIn();
            // Completing assignment 1 turns canCompleteAssignment off for it. Property 44 keeps
            // user 1, and property 45 records user 2.
            Assert.True((bool)Call(client, "GET", "/objects/1/latest/canCompleteAssignment")["Value"]);
            Call(client, "PUT", "/objects/10/1/latest/complete", "{\"Value\":true,\"Comment\":\"Checked\"}");
            Assert.False((bool)Call(client, "GET", "/objects/1/latest/canCompleteAssignment")["Value"]);
            Assert.Equal(new[] { 1 }, Users(Call(client, "GET", "/objects/10/1/latest/properties"), 44));
            Assert.Equal(new[] { 2 }, Users(Call(client, "GET", "/objects/10/1/latest/properties"), 45));
            // Rejecting assignment 2 records user 2 in property 97.
            Call(client, "PUT", "/objects/10/2/latest/reject", "{\"Value\":true}");
            Assert.False((bool)Call(client, "GET", "/objects/2/latest/canCompleteAssignment")["Value"]);
            Assert.Equal(new[] { 2 }, Users(Call(client, "GET", "/objects/10/2/latest/properties"), 97));
            var admin = LogIn("admin", "admin");
            // The admin's markcomplete appends user 1 after user 2 in property 45.
            Call(admin, "GET", "/objects/10/1/latest/markcomplete");
            Assert.Equal(new[] { 2, 1 }, Users(Call(admin, "GET", "/objects/10/1/latest/properties"), 45));
            // Setting complete to false is rejected with 400.
            Call(admin, "PUT", "/objects/10/1/latest/complete", "{\"Value\":false}", expected: 400);

            // An assignment created with only "Assigned to": its user completes it.
            string created = (string)Call(client, "POST", "/objects/10", "{\"PropertyValues\":[" + Text(0, "Check the offer") + ",{\"PropertyDef\":44,\"TypedValue\":{\"DataType\":10,\"Lookups\":[{\"Item\":2}]}}]}")["ObjVer"]["ID"];
            Call(client, "PUT", "/objects/10/" + created + "/latest/complete", "{\"Value\":true}");
            Assert.Equal(new[] { 2 }, Users(Call(client, "GET", "/objects/10/" + created + "/latest/properties"), 45));
            // Deleting the created assignment keeps the count of seeded assignments unchanged for
            // the other tests.
            Call(client, "DELETE", "/objects/10/" + created); // the other tests count the seeded assignments
        }

        /// <summary>
        /// Returns the lookup item ids of one property, in the order the server lists them.
        /// </summary>
        static int[] Users(JToken properties, int propertyDef)
        {
            return properties.Single(p => (int)p["PropertyDef"] == propertyDef)["TypedValue"]["Lookups"].Select(l => (int)l["Item"]).ToArray();
        }

        const string MultipartType = "multipart/form-data; boundary=XyZ";

        /// <summary>
        /// The boundary XyZ matches MultipartType. A null file name gives a form with only a
        /// comment field, which the upload handler rejects with "No file was posted.".
        /// </summary>
        static byte[] Multipart(string fileName, string content)
        {
            if (fileName == null)
                return Encoding.UTF8.GetBytes("--XyZ\r\nContent-Disposition: form-data; name=\"comment\"\r\n\r\nno file\r\n--XyZ--\r\n");
            return Encoding.UTF8.GetBytes("--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: text/plain\r\n\r\n" + content + "\r\n--XyZ--\r\n");
        }
    }
}
