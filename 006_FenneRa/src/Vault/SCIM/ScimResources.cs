/*
 * Models SCIM 2.0 resources for the vault's users and groups, along with the service's discovery
 * documents. ScimUser and ScimGroup are built from vault objects and trimmed by ScimFields.Select,
 * which round-trips them through JSON and drops the properties not requested. MfGroup holds a
 * vault group's name and member IDs in memory; AddMembers, ReplaceMembers, UpdateGroup and
 * RemoveField edit that copy, and only SaveGroup writes it to the vault. PatchOperations turns a
 * PATCH value at a simple path into a partial resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.Web.Service.Structs.Scim
{
    using Vault = CyviRelAPI.Vault;

    /// <summary>Picks the requested attributes of a resource (SCIM "attributes" / "excludedAttributes").</summary>
    internal static class ScimFields
    {
        public static T Select<T>(T resource, Attributes fields)
        {
            // Null fields are left out before filtering, so a missing property stays missing after
            // the round trip.
            var json = JObject.FromObject(resource, JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            foreach (JProperty property in json.Properties().ToList())
            {
                // schemas and id are kept whatever is requested.
                if (property.Name == "schemas" || property.Name == "id")
                    continue;
                // Names are lower-cased before the check, so "displayName" is tested as
                // "displayname".
                if (!Attributes.IncludeAny(fields, property.Name.ToLowerInvariant()))
                    property.Remove();
            }
            // Deserializing gives a new object of the same type, with the removed fields null.
            return json.ToObject<T>();
        }
    }

    public class ScimName
    {
        public string formatted;
        public string givenName;
        public string familyName;
    }

    public class ScimMultiValue
    {
        public string value;
        public string display;
        public string type;
        public bool? primary;
        /// <summary>
        /// Serialized as "$ref", which is not a valid C# name.
        /// </summary>
        [JsonProperty("$ref")]
        public string reference;
    }

    /// <summary>A user as SCIM 2.0 has it: userName is "user@domain". Fields, as ScimFilter reads them (GetField).</summary>
    public class ScimUser
    {
        public ScimUser() { }

        public ScimUser(MfUser user, string host, bool full)
        {
            schemas = new[] { "urn:ietf:params:scim:schemas:core:2.0:User" };
            id = user.ID;
            // For user name "jdoe" and domain "corp" this gives "jdoe@corp"; without a domain it
            // is the bare name.
            userName = string.IsNullOrEmpty(user.DomainName) ? user.UserName : user.UserName + "@" + user.DomainName;
            name = new ScimName { formatted = user.FullName };
            displayName = user.FullName;
            // emails stays null when the user has no address, so the property is left out when
            // fields are selected.
            if (!string.IsNullOrEmpty(user.EmailAddress))
                emails = new List<ScimMultiValue> { new ScimMultiValue { value = user.EmailAddress, type = "work", primary = true } };
            // Every user built here is reported as active.
            active = true;
            meta = new ScimMetadata(host, ScimMetadata.ResourceType.User, user.ID);
        }

        public string[] schemas;
        public int? id;
        public string externalId;
        public string userName;
        public ScimName name;
        public string displayName;
        public List<ScimMultiValue> emails;
        public bool? active;
        public ScimMetadata meta;

        /// <summary>The primary (or first) e-mail address, or null.</summary>
        public string GetEmail()
        {
            // Prefers an entry whose primary is true, otherwise the first entry; a null or empty
            // list gives null.
            var email = emails == null ? null : emails.FirstOrDefault(e => e.primary == true) ?? emails.FirstOrDefault();
            return email == null ? null : email.value;
        }

        public ScimUser SelectFields(Attributes fields) { return ScimFields.Select(this, fields); }
    }

    /// <summary>A user group as SCIM 2.0 has it; members are user IDs.</summary>
    public class ScimGroup
    {
        public ScimGroup() { }

        /// <summary>
        /// groupID must parse as an integer, or GetGroup throws.
        /// </summary>
        public ScimGroup(Vault vault, string groupID, string host) : this(MfGroup.GetGroup(vault, groupID), host, vault) { }

        public ScimGroup(MfGroup group, string host, Vault vault)
        {
            schemas = new[] { "urn:ietf:params:scim:schemas:core:2.0:Group" };
            id = group.ID;
            displayName = group.Name;
            members = group.Members.Select(m => new ScimMultiValue { value = m.ToString(), reference = "https://" + host + "/REST/scim/Users/" + m }).ToList();
            meta = new ScimMetadata(host, ScimMetadata.ResourceType.Group, group.ID);
        }

        public string[] schemas;
        public int? id;
        public string displayName;
        public List<ScimMultiValue> members;
        public ScimMetadata meta { get; set; }

        public ScimGroup SelectFields(Attributes fields) { return ScimFields.Select(this, fields); }
    }

    /// <summary>A user group of the vault, changed through SCIM and saved back.</summary>
    public class MfGroup
    {
        private readonly Vault vault;

        public MfGroup(Vault vault, ScimGroup group)
        {
            // ID stays 0 and Members stays empty, so SaveGroup adds this as a new group; the SCIM
            // group's members are not taken here.
            this.vault = vault;
            Name = group.displayName;
        }

        private MfGroup(Vault vault, CyviRelAPI.UserGroup group)
        {
            this.vault = vault;
            ID = group.ID;
            Name = group.Name;
            // Copied into a list, so later edits change only this object until SaveGroup.
            Members = group.Members.ToList();
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public List<int> Members { get; private set; } = new List<int>();

        public static MfGroup GetGroup(Vault vault, string groupID)
        {
            return new MfGroup(vault, vault.UserGroupOperations.GetUserGroup(int.Parse(groupID)));
        }

        public static List<ScimGroup> GetGroups(Vault vault, string host, Attributes fields, ScimFilter filter)
        {
            // Builds every group first and then filters in memory; a null filter keeps them all.
            return vault.UserGroupOperations.GetUserGroups().Select(g => new ScimGroup(new MfGroup(vault, g), host, vault))
                .Where(g => filter == null || filter.TestItem(g)).ToList();
        }

        public static void DeleteGroup(Vault vault, string groupID)
        {
            vault.UserGroupOperations.RemoveUserGroup(int.Parse(groupID));
        }

        /// <summary>Adds the members (user IDs); a user that the vault does not have is refused.</summary>
        public bool AddMembers(List<ScimMultiValue> members, out string errorMessage)
        {
            errorMessage = string.Empty;
            // A null list adds nothing and succeeds.
            foreach (ScimMultiValue member in members ?? new List<ScimMultiValue>())
            {
                int id;
                // A value that is not an integer, or that matches no user account of the vault,
                // stops the loop; members added before it stay in Members.
                if (!int.TryParse(member.value, out id) || !vault.UserOperations.GetUserAccounts().Any(u => u.ID == id))
                {
                    errorMessage = "User " + member.value + " not found.";
                    return false;
                }
                // Duplicates are skipped, so each ID appears once.
                if (!Members.Contains(id))
                    Members.Add(id);
            }
            return true;
        }

        public bool ReplaceMembers(List<ScimMultiValue> members, out string errorMessage)
        {
            // Clears first, so after a failed add Members holds only the members accepted before
            // the failure.
            DeleteMembers();
            return AddMembers(members, out errorMessage);
        }

        public void DeleteMembers() { Members.Clear(); }

        public bool UpdateGroup(ScimGroup group, bool emptyAlso, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (group == null)
                return true;
            // An id that differs from this group's is refused; an absent id or the same one
            // passes.
            if (group.id.HasValue && group.id != ID)
            {
                errorMessage = "Attribute 'id' is readOnly.";
                return false;
            }
            // Without emptyAlso, a null or empty displayName leaves the name as it was; with it,
            // even an empty one overwrites the name.
            if (emptyAlso || !string.IsNullOrEmpty(group.displayName))
                Name = group.displayName;
            return true;
        }

        /// <summary>Removes "members" or one member ("members[value eq \"ID\"]").</summary>
        public bool RemoveField(string path)
        {
            if (path == "members")
            {
                DeleteMembers();
                return true;
            }
            // Matches exactly members[value eq "12"] with a quoted decimal ID, and 12 is then
            // removed if present; any other path returns false.
            var match = System.Text.RegularExpressions.Regex.Match(path, "^members\\[value eq \"(\\d+)\"\\]$");
            if (!match.Success)
                return false;
            Members.Remove(int.Parse(match.Groups[1].Value));
            return true;
        }

        /// <summary>Adds or changes the group in the vault; with a host, returns it as a SCIM resource.</summary>
        public ScimGroup SaveGroup(string host = null)
        {
            var group = new CyviRelAPI.UserGroup { ID = ID, Name = Name, Members = Members.ToArray() };
            // An ID of 0 means the group is new and is added; otherwise it is modified. The ID
            // returned by the vault replaces the stored one, so a second save modifies the group
            // just added.
            ID = ID == 0 ? vault.UserGroupOperations.AddUserGroup(group).ID : vault.UserGroupOperations.ModifyUserGroup(group).ID;
            // Without a host, no resource is built and null is returned.
            return host == null ? null : new ScimGroup(this, host, vault);
        }
    }

    /// <summary>A SCIM PATCH request.</summary>
    public class PatchRequest<T>
    {
        public string[] schemas { get; set; }
        public List<PatchOperations<T>> Operations { get; set; } = new List<PatchOperations<T>>();
    }

    public class PatchOperations<T>
    {
        public string op { get; set; }
        public string path { get; set; }
        public object value { get; set; }

        /// <summary>The operation's value as a resource: the whole value, or the value put at a simple path ("a" or "a.b").</summary>
        public T GetValue(string path)
        {
            if (value == null)
                return default(T);
            // A value already parsed as a JToken is used directly; other objects are converted
            // first.
            JToken token = value as JToken ?? JToken.FromObject(value);
            if (!string.IsNullOrEmpty(path))
            {
                // Only one or two letter-only parts joined by a dot are allowed; a filtered path
                // such as members[value eq "1"] throws.
                if (!System.Text.RegularExpressions.Regex.IsMatch(path, "^[a-z]+(\\.[a-z]+)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    throw new ArgumentException("Path not supported: " + path);
                // Wraps from the innermost part outwards: path "name.givenName" with value "Ann"
                // becomes {"name":{"givenName":"Ann"}}.
                foreach (string part in path.Split('.').Reverse())
                    token = new JObject(new JProperty(part, token));
            }
            // The wrapped token fills only that field of a new T.
            return token.ToObject<T>();
        }
    }

    /// <summary>What the SCIM service supports.</summary>
    public class ServiceConfig
    {
        /// <summary>
        /// Fixed capabilities: PATCH and filtering are supported, with filtering up to 1000
        /// results; bulk, password change, sorting and ETags are not.
        /// </summary>
        public string[] schemas { get; } = { "urn:ietf:params:scim:schemas:core:2.0:ServiceProviderConfig" };
        public object patch { get; } = new { supported = true };
        public object bulk { get; } = new { supported = false, maxOperations = 0, maxPayloadSize = 0 };
        public object filter { get; } = new { supported = true, maxResults = 1000 };
        public object changePassword { get; } = new { supported = false };
        public object sort { get; } = new { supported = false };
        public object etag { get; } = new { supported = false };
        /// <summary>
        /// Announces OAuth bearer-token authentication as the only scheme.
        /// </summary>
        public object[] authenticationSchemes { get; } = { new { type = "oauthbearertoken", name = "OAuth Bearer Token", description = "Authentication with an OAuth bearer token" } };
    }

    public class ResourceTypes
    {
        public class ResourceType
        {
            public string[] schemas { get; set; } = { "urn:ietf:params:scim:schemas:core:2.0:ResourceType" };
            public string id { get; set; }
            public string name { get; set; }
            public string endpoint { get; set; }
            public string schema { get; set; }
        }

        public static List<ResourceType> GetResourceTypes()
        {
            // Two resource types, User and Group, each naming its core schema.
            return new List<ResourceType>
            {
                new ResourceType { id = "User", name = "User", endpoint = "/Users", schema = "urn:ietf:params:scim:schemas:core:2.0:User" },
                new ResourceType { id = "Group", name = "Group", endpoint = "/Groups", schema = "urn:ietf:params:scim:schemas:core:2.0:Group" },
            };
        }
    }

    /// <summary>A SCIM schema: its attributes by name and type.</summary>
    public class Schema
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<object> attributes { get; set; }
        public ScimMetadata meta { get; set; }

        private static Schema Make(string host, string id, string name, params string[] attributes)
        {
            // Attribute types come from the names: members, emails and name are complex, active is
            // boolean, everything else is string. The meta entry uses ID 0 together with the
            // schema's URN.
            return new Schema
            {
                id = id, name = name, meta = new ScimMetadata(host, ScimMetadata.ResourceType.Schema, 0, id),
                attributes = attributes.Select(a => (object)new { name = a, type = a == "members" || a == "emails" || a == "name" ? "complex" : a == "active" ? "boolean" : "string" }).ToList()
            };
        }

        /// <summary>
        /// Lists five attributes; id, externalId and meta are not among them.
        /// </summary>
        public static Schema GetUserSchema(string host) { return Make(host, "urn:ietf:params:scim:schemas:core:2.0:User", "User", "userName", "name", "displayName", "emails", "active"); }

        public static Schema GetGroupSchema(string host) { return Make(host, "urn:ietf:params:scim:schemas:core:2.0:Group", "Group", "displayName", "members"); }
    }

    public static class Schemas
    {
        /// <summary>
        /// Both schemas, built for the same host.
        /// </summary>
        public static List<Schema> GetSchemas(string host) { return new List<Schema> { Schema.GetUserSchema(host), Schema.GetGroupSchema(host) }; }
    }
}
