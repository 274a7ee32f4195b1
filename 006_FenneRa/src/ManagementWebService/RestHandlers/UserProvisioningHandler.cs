/*
 * Serves the SCIM endpoints for users and groups, along with the service provider config, resource
 * type and schema endpoints, over the vault in LogicContext. Each endpoint reads its inputs either
 * from the request (query string or form) or from a posted ScimSearchAttr or patch body. It
 * normalizes the attribute selection and paging, then hands the work to MfUser or MfGroup.
 * Failures become a ScimError object, and HttpContext.Response.StatusCode is set to the matching
 * HTTP status. Patch handlers apply operations one at a time to a single loaded object and persist
 * it only after the whole loop finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using PRIVITOR.RestFilters;
using System.Web.Script.Serialization;
using CyviRel.Web.Service.Structs.Scim;
using Newtonsoft.Json.Linq;

namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// Each public method is bound to a route and verb by its RestMethod attribute; "(idstr)"
    /// segments arrive as the string parameter.
    /// </summary>
    public class UserProvisioningHandler : RestHandler
    {
        /// <summary>
        /// Default page size, used when a caller sends no count or one that does not parse as an
        /// int.
        /// </summary>
        private const int PAGE_SIZE = 1000;

        /// <summary>
        /// Thin wrapper so every list endpoint builds its filter the same way; a null or empty
        /// filter string is passed straight to ScimFilter.
        /// </summary>
        private ScimFilter GetFilter(string attr)
        {
            return ScimFilter.GetFilter(attr);
        }

        /// <summary>
        /// The include list wins: excludedAttributes is read only when attributes is absent, so
        /// sending both ignores the exclusions.
        /// </summary>
        private Attributes GetAttributes(string[] listAttr, string[] listExcludedAttr)
        {
            bool include = true;
            // get included attr, if possible
            List<string> listAttributes = listAttr?.Select(p => p.Trim().ToLower())?.ToList();
            // A null here means the caller sent no attributes at all; an empty or blank parameter
            // still produces a list.
            if (listAttributes == null)
            {
                // No attributes to include, so fall back to the exclusion list and mark the result
                // as excluding.
                listAttributes = listExcludedAttr?.Select(p => p.Trim().ToLower())?.ToList();
                // return full attributes list if nothing provided
                if (listAttributes == null)
                    return new Attributes(null, true);

                include = false;
            }

            // Strips any schema prefix so only the text after the last colon is kept; for example
            // " A:B:UserName " becomes "username" after the trim and lowercase above.
            for (int i = 0; i < listAttributes.Count; i++)
                listAttributes[i] = listAttributes[i].Split(':').Last();
            
            return new Attributes(listAttributes, include);
        }

        private Attributes GetAttributes(HttpRequest request)
        {
            // The HttpRequest indexer looks in the query string, form, cookies and server
            // variables, so these names can come from any of those; values are comma separated.
            return GetAttributes(request["attributes"]?.Split(','), request["excludedattributes"]?.Split(','));
        }

        private Attributes GetAttributes(ScimSearchAttr searchAttr)
        {
            return GetAttributes(searchAttr.attributes, searchAttr.excludedAttributes);
        }

        /// <summary>
        /// Every exception, whether from the lookup or from SelectFields, is reported as 404 not
        /// found.
        /// </summary>
        private object FindUser(string userID, string host, Attributes fields)
        {
            try
            {
                ScimUser user = new ScimUser(MfUser.GetUser(LogicContext.Vault, userID), host, true);
                return user.SelectFields(fields);
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "User " + userID + " not found.", null);
            }
        }

        [RestMethod("/scim/Users/(idstr)", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetUser(string userID)
        {
            // The GET form reads the attribute selection from the request parameters; the .search
            // POST form below reads it from the body.
            Attributes listAttributes = GetAttributes(HttpContext.Request);
            return FindUser(userID, HttpContext.Request.Url.Host, listAttributes);
        }

        [RestMethod("/scim/Users/(idstr)/.search", Method = "POST")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetUser(string userID, ScimSearchAttr searchAttr)
        {
            Attributes listAttributes = GetAttributes(searchAttr);
            return FindUser(userID, HttpContext.Request.Url.Host, listAttributes);
        }
        
        [RestMethod("/scim/Users", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetUsers()
        {
            // Only ArgumentException is translated, always as 400 invalidFilter; other exceptions
            // escape to the caller of this handler.
            try
            {
                PagingInfo page = new PagingInfo(HttpContext.Request);
                Attributes listAttributes = GetAttributes(HttpContext.Request);
                ScimFilter filter = GetFilter(HttpContext.Request["filter"]);
                // The full matching set is fetched and handed to ResourceList together with
                // startIndex and count, which receives the paging values.
                return new ResourceList<ScimUser>(MfUser.GetUsers(LogicContext.Vault, HttpContext.Request.Url.Host, listAttributes, filter), page.startIndex, page.count);
            } 
            catch (ArgumentException ex)
            {
                HttpContext.Response.StatusCode = 400;
                return new ScimError("400", ex.Message, "invalidFilter");
            }
        }

        [RestMethod("/scim/Users/.search", Method = "POST")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetUsers(ScimSearchAttr searchAttr)
        {
            try
            {
                // Nullable body fields fall back to startIndex 1 and PAGE_SIZE through the
                // PagingInfo constructor.
                PagingInfo page = new PagingInfo(searchAttr.startIndex, searchAttr.itemsPerPage);
                Attributes listAttributes = GetAttributes(searchAttr);
                ScimFilter filter = GetFilter(searchAttr.filter);
                return new ResourceList<ScimUser>(MfUser.GetUsers(LogicContext.Vault, HttpContext.Request.Url.Host, listAttributes, filter), page.startIndex, page.count);
            }
            catch (ArgumentException ex)
            {
                HttpContext.Response.StatusCode = 400;
                return new ScimError("400", ex.Message, "invalidFilter");
            }
        }

        [RestMethod("/scim/Users", Method = "POST")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object AddUser(ScimUser newUser)
        {
            string host = HttpContext.Request.Url.Host;
            object newUserObj = null;

            // The null-conditional makes a missing body fail here as 400 rather than throwing.
            if (string.IsNullOrEmpty(newUser?.userName))
            {
                HttpContext.Response.StatusCode = 400;
                return new ScimError("400", "Username missing.", "invalidValue");
            }

            MfUser user = new MfUser(LogicContext.Vault, newUser);
            // The domain is taken from the MfUser built from the SCIM user, so this check runs
            // only after that conversion.
            if (string.IsNullOrEmpty(user?.DomainName))
            {
                HttpContext.Response.StatusCode = 400;
                return new ScimError("400", "Domain part missing.", "invalidValue");
            }
            try
            {
                // An ArgumentException from saving maps to 409 uniqueness; any other exception
                // maps to a generic 500 with no detail.
                newUserObj = user.SaveUser(host);
            }
            catch (ArgumentException ex)
            {
                HttpContext.Response.StatusCode = 409;
                return new ScimError("409", ex.Message, "uniqueness");
            }
            catch
            {
                HttpContext.Response.StatusCode = 500;
                return new ScimError("500", "Internal error.", null);
            }

            // 201 Created, with whatever SaveUser returned as the body.
            HttpContext.Response.StatusCode = 201;
            return newUserObj;
        }

        [RestMethod("/scim/Users/(idstr)", Method = "DELETE")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object DeleteUser(string userID)
        {
            try
            {
                // The user is disabled through DisableUser rather than removed, and any failure is
                // reported as 404.
                MfUser.DisableUser(LogicContext.Vault, userID);
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "User " + userID + " not found.", null);
            }
            // 204 with a null body; PatchUsers also returns through here when it sees
            // active=false.
            HttpContext.Response.StatusCode = 204;
            return null;
        }
        [RestMethod("/scim/Users/(idstr)", Method = "PUT")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object ModifyUser(string userID, ScimUser newUser)
        {
            ScimUser userObj = null;
            string host = HttpContext.Request.Url.Host;
            try
            {
                // PUT passes true as UpdateUser's second argument, while PATCH passes false.
                MfUser user = MfUser.GetUser(LogicContext.Vault, userID);
                if (!user.UpdateUser(newUser, true, out string errMsg))
                {
                    HttpContext.Response.StatusCode = 400;
                    return new ScimError("400", errMsg, "mutability");
                }
                // Saved only after UpdateUser succeeds. Exceptions from the load, update or save
                // all land in the 404 branch below.
                user.SaveLoginInformation();
                userObj = new ScimUser(user, host, true);
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "User " + userID + " not found.", null);
            }
            HttpContext.Response.StatusCode = 200;
            return userObj;
        }
        [RestMethod("/scim/Users/(idstr)", Method = "PATCH")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object PatchUsers(string userID, PatchRequest<ScimUser> patchRequest)
        {
            string host = HttpContext.Request.Url.Host;
            ScimUser userObj = null;
            try
            {
                // Every operation works on this single loaded user, and SaveLoginInformation is
                // reached only once the loop finishes without returning.
                MfUser user = MfUser.GetUser(LogicContext.Vault, userID);
                foreach(var operation in patchRequest.Operations)
                {
                    string path = operation?.path?.ToLower();
                    ScimUser newUser = null;
                    
                    // An op other than add, replace or remove throws ApplicationException, which
                    // the outer catch reports as 404 not found.
                    switch(operation.op.ToLower())
                    {
                        case "add":
                        case "replace":
                            // Setting active handles deactivation directly. A value of "false",
                            // matched in any case, disables the user and returns at once, skipping
                            // the remaining operations and the save.
                            if (path == "active" && operation.value != null)
                            {
                                // An array value is reduced to the "value" field of its first
                                // element; for example [{"value":"False"}] becomes "False", which
                                // lowercases to "false".
                                if (operation.value.GetType() == typeof(JArray))
                                    operation.value = ((JArray)operation.value)[0]["value"].ToString();
                                if (operation.value.ToString().ToLower() == "false")
                                    return DeleteUser(userID);
                            }
                            try
                            {
                                newUser = operation.GetValue(path);
                                // A null partial user means there is nothing to apply for this
                                // path, so the operation is skipped without calling UpdateUser.
                                if (newUser == null)
                                    continue;
                            }
                            catch(ArgumentException ex)
                            {
                                // An ArgumentException from GetValue means the path is not
                                // supported, so the code returns 501 invalidPath.
                                HttpContext.Response.StatusCode = 501;
                                return new ScimError("501 ", "Path not supported.", "invalidPath");
                            }
                            if (!user.UpdateUser(newUser, false, out string errMsg))
                            {
                                HttpContext.Response.StatusCode = 400;
                                return new ScimError("400", errMsg, "mutability");
                            }
                            break;
                        case "remove":
                            // Remove needs a target path; without one it returns 400 noTarget.
                            if(string.IsNullOrEmpty(path))
                            {
                                HttpContext.Response.StatusCode = 400;
                                return new ScimError("400 ", "Path empty for remove.", "noTarget");
                            }
                            // RemoveField returning false is reported as an unsupported path
                            // (501), not as a missing value.
                            if(!user.RemoveField(path))
                            {
                                HttpContext.Response.StatusCode = 501;
                                return new ScimError("501 ", "Path not supported.", "invalidPath");
                            }
                            break;
                        default:
                            throw new ApplicationException("Unknown operation " + operation.op);
                    }
                }
                user.SaveLoginInformation();
                userObj = new ScimUser(user, host, true);
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "User " + userID + " not found.", null);
            }
            HttpContext.Response.StatusCode = 200;
            return userObj;
        }

        private object FindGroup(string groupID, string host, Attributes fields)
        {
            try
            {
                // The group is loaded while ScimGroup is being constructed, so a lookup failure
                // surfaces here and becomes a 404.
                ScimGroup group = new ScimGroup(LogicContext.Vault, groupID, host);
                return group.SelectFields(fields);
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "Group " + groupID + " not found.", null);
            }
        }

        private ResourceList<ScimGroup> FindGroups(string host, Attributes fields, ScimFilter filter, PagingInfo page)
        {
            // Same pattern as the user list: fetch all matches, then give ResourceList the paging
            // values.
            return new ResourceList<ScimGroup>(MfGroup.GetGroups(LogicContext.Vault, host, fields, filter), page.startIndex, page.count);
        }

        [RestMethod("/scim/Groups/(idstr)", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetGroup(string groupID)
        {
            Attributes listAttributes = GetAttributes(HttpContext.Request);
            return FindGroup(groupID, HttpContext.Request.Url.Host, listAttributes);
        }

        [RestMethod("/scim/Groups/(idstr)/.search", Method = "POST")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetGroup(string groupID, ScimSearchAttr searchAttr)
        {
            Attributes listAttributes = GetAttributes(searchAttr);
            return FindGroup(groupID, HttpContext.Request.Url.Host, listAttributes);
        }
        
        [RestMethod("/scim/Groups", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetGroups()
        {
            try
            {
                PagingInfo page = new PagingInfo(HttpContext.Request);
                Attributes listAttributes = GetAttributes(HttpContext.Request);
                ScimFilter filter = GetFilter(HttpContext.Request["filter"]);
                return FindGroups(HttpContext.Request.Url.Host, listAttributes, filter, page);
            } 
            catch (ArgumentException ex)
            {
                HttpContext.Response.StatusCode = 400;
                return new ScimError("400", ex.Message, "invalidFilter");
            }
        }

        [RestMethod("/scim/Groups/.search", Method = "POST")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetGroups(ScimSearchAttr searchAttr)
        {
            try
            {
                PagingInfo page = new PagingInfo(searchAttr.startIndex, searchAttr.itemsPerPage);
                Attributes listAttributes = GetAttributes(searchAttr);
                ScimFilter filter = GetFilter(searchAttr.filter);
                return FindGroups(HttpContext.Request.Url.Host, listAttributes, filter, page);
            }
            catch (ArgumentException ex)
            {
                HttpContext.Response.StatusCode = 400;
                return new ScimError("400", ex.Message, "invalidFilter");
            }
        }

        [RestMethod("/scim/Groups", Method = "POST")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object AddGroup(ScimGroup newGroup)
        {
            string host = HttpContext.Request.Url.Host;
            object newGroupObj = null;

            // Unlike AddUser there is no null-conditional here, so a null body throws instead of
            // producing a 400.
            if (string.IsNullOrEmpty(newGroup.displayName))
            {
                HttpContext.Response.StatusCode = 400;
                return new ScimError("400", "DisplayName missing.", "invalidValue");
            }

            MfGroup group = new MfGroup(LogicContext.Vault, newGroup);
            // Members are resolved before saving. If any cannot be added, errMsg is returned with
            // 404 and nothing is saved.
            if (!group.AddMembers(newGroup.members, out string errMsg))
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", errMsg, null);
            }
            try
            {
                newGroupObj = group.SaveGroup(host);
            }
            catch(System.Runtime.InteropServices.COMException)
            {
                HttpContext.Response.StatusCode = 409;
                return new ScimError("409", "Group " + newGroup.displayName + " exists already.", "uniqueness");
            }

            HttpContext.Response.StatusCode = 201;
            return newGroupObj;
        }

        [RestMethod("/scim/Groups/(idstr)", Method = "DELETE")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object DeleteGroup(string groupID)
        {
            try
            {
                // Groups are deleted outright, unlike users, which are only disabled.
                MfGroup.DeleteGroup(LogicContext.Vault, groupID);
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "Group " + groupID + " not found.", null);
            }
            HttpContext.Response.StatusCode = 204;
            return null;
        }
        [RestMethod("/scim/Groups/(idstr)", Method = "PUT")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object ModifyGroup(string groupID, ScimGroup newGroup)
        {
            string host = HttpContext.Request.Url.Host;
            try
            {
                // Attributes are updated first, then the member list is replaced wholesale; the
                // group is saved only after both succeed.
                MfGroup group = MfGroup.GetGroup(LogicContext.Vault, groupID);
                if (!group.UpdateGroup(newGroup, true, out string errMsg))
                {
                    HttpContext.Response.StatusCode = 400;
                    return new ScimError("400", errMsg, "mutability");
                }
                if (!group.ReplaceMembers(newGroup.members, out errMsg))
                {
                    HttpContext.Response.StatusCode = 404;
                    return new ScimError("404", errMsg, null);
                }
                // This SaveGroup overload takes no host, and the response is a fresh ScimGroup
                // built from the updated object.
                group.SaveGroup();
                HttpContext.Response.StatusCode = 200;
                return new ScimGroup(group, host, LogicContext.Vault);
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "Group " + groupID + " not found.", null);
            }
        }

        [RestMethod("/scim/Groups/(idstr)", Method = "PATCH")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object PatchGroups(string groupID, PatchRequest<ScimGroup> patchRequest)
        {
            try
            {
                // As with users, each operation changes the in-memory group, and SaveGroup runs
                // only after the loop; any early return leaves the earlier operations unsaved.
                MfGroup group = MfGroup.GetGroup(LogicContext.Vault, groupID);

                foreach (PatchOperations<ScimGroup> op in patchRequest.Operations)
                {
                    string path = op?.path?.ToLower();

                    switch (op.op.ToLower())
                    {
                        case "add":
                        case "replace":
                            ScimGroup group2 = null;
                            try
                            {
                                // A null group2 is not skipped here, unlike the user patch; it is
                                // passed on to UpdateGroup.
                                group2 = op.GetValue(path);
                            }
                            catch (ArgumentException ex)
                            {
                                HttpContext.Response.StatusCode = 501;
                                return new ScimError("501 ", "Path not supported.", "invalidPath");
                            }
                            if (!group.UpdateGroup(group2, false, out string errMsg))
                            {
                                HttpContext.Response.StatusCode = 400;
                                return new ScimError("400", errMsg, "mutability");
                            }
                            // Members are handled apart from the other attributes. Replace clears
                            // the current members first, while add appends to them.
                            if (group2?.members != null)
                            {
                                if (op.op.ToLower() == "replace")
                                    group.DeleteMembers();
                                if (!group.AddMembers(group2.members, out errMsg))
                                {
                                    HttpContext.Response.StatusCode = 404;
                                    return new ScimError("404", errMsg, null);
                                }
                            }
                            break;
                        case "remove":
                            if (string.IsNullOrEmpty(path))
                            {
                                HttpContext.Response.StatusCode = 400;
                                return new ScimError("400 ", "Path empty for remove.", "noTarget");
                            }
                            // Without a value the whole path is removed. With a value, each entry
                            // becomes a filtered path, for example path "members" and
                            // [{"value":"12"},{"value":"34"}] give members[value eq "12"] and
                            // members[value eq "34"].
                            List<string> paths = new List<string> { path };
                            if (op.value != null)
                            {
                                if (op.value.GetType() == typeof(JArray))
                                    paths = ((JArray)op.value).Select(v => path + "[value eq \"" + v["value"].ToString() + "\"]").ToList();
                                else
                                    paths[0] = path + "[value eq \"" + op.value + "\"]";
                            }
                            // All stops at the first RemoveField that returns false, so earlier
                            // paths in the list have already been removed from the in-memory
                            // group.
                            if (!paths.All(p => group.RemoveField(p)))
                            {
                                HttpContext.Response.StatusCode = 501;
                                return new ScimError("501 ", "Path not supported.", "invalidPath");
                            }
                            break;
                        default:
                            throw new ApplicationException("Unknown operation: " + op.op + ".");
                    }
                }
                group.SaveGroup();
            }
            catch
            {
                HttpContext.Response.StatusCode = 404;
                return new ScimError("404", "Group " + groupID + " not found.", null);
            }
            // A successful group patch answers 204 with no body, whereas the user patch returns
            // the updated resource with 200.
            HttpContext.Response.StatusCode = 204;
            return null;
        }
        
        [RestMethod("/scim/ServiceProviderConfig", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public ServiceConfig GetServiceProviderConfig()
        {
            // Returns a new ServiceConfig for each request; the handler adds no request-specific
            // data.
            return new ServiceConfig();
        }
        
        [RestMethod("/scim/ResourceTypes", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public List<ResourceTypes.ResourceType> GetResourceTypes()
        {
            return ResourceTypes.GetResourceTypes();
        }
        
        [RestMethod("/scim/Schemas", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public ResourceList<Schema> GetSchemas()
        {
            string host = HttpContext.Request.Url.Host;
            PagingInfo page = new PagingInfo(HttpContext.Request);
            // The schema list is paged like the resource lists, using the request's startIndex and
            // count.
            return new ResourceList<Schema>(Schemas.GetSchemas(host), page.startIndex, page.count);
        }
        
        [RestMethod("/scim/Schemas/(idstr)", Method = "GET")]
        [MethodSecurityAttribute(MethodSecurity.Vault)]
        public object GetSchemas(string path)
        {
            string host = HttpContext.Request.Url.Host;
            // Matched without regard to case, so "User" and "user" both return the user schema.
            switch(path.ToLower())
            {
                case "user":
                    return Schema.GetUserSchema(host);
                case "group":
                    return Schema.GetGroupSchema(host);
            }
            // Any other name returns a ScimError carrying "404" in its body.
            return new ScimError("404", "Getting schema " + path + " not supported.", null);
        }

        /// <summary>
        /// Holds the SCIM paging inputs: a 1-based startIndex defaulting to 1 and a count
        /// defaulting to PAGE_SIZE.
        /// </summary>
        private class PagingInfo
        {
            public PagingInfo(HttpRequest request)
            {
                int startIndex = 1, count = UserProvisioningHandler.PAGE_SIZE;
                string strStartIndex = request["startIndex"];
                // int.TryParse sets its out value to 0 on failure, so the default is restored
                // here; for example startIndex=abc gives 1, not 0. No range check is made, so 0 or
                // negative numbers pass through.
                if (!string.IsNullOrEmpty(strStartIndex) && !int.TryParse(strStartIndex, out startIndex))
                    startIndex = 1;
                string strCount = request["count"];
                // Same reset for count: count=50 gives 50, count=x gives PAGE_SIZE, and a missing
                // count keeps the initial PAGE_SIZE.
                if (!string.IsNullOrEmpty(strCount) && !int.TryParse(strCount, out count))
                    count = UserProvisioningHandler.PAGE_SIZE;
                this.startIndex = startIndex;
                this.count = count;
            }

            public PagingInfo(int? startIndex, int? count)
            {
                // Used for .search bodies, where absent values arrive as null rather than as
                // unparsable strings.
                this.startIndex = startIndex.HasValue ? startIndex.Value : 1;
                this.count = count.HasValue ? count.Value : UserProvisioningHandler.PAGE_SIZE;
            }

            public int startIndex
            {
                get; private set;
            }
            public int count
            {
                get; private set;
            }
        }
    }
}
