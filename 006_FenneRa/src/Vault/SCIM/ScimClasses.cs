/*
 * Parses SCIM filter strings into a small tree, evaluates them against objects by reading public
 * fields through reflection, builds resource location metadata, and cuts result lists into SCIM
 * list responses. GetFilter is the entry point for filters: it tries the simple forms first, then
 * the bracketed array form, which wraps one simple filter as a sub-filter. TestItem hands off to
 * TestArray when a sub-filter is present, and TestArray calls the sub-filter's TestItem on each
 * element. ResourceList works from a 1-based start index and an optional page size. ScimSearchAttr
 * only carries the fields of a search request body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Runtime;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.Web.Service.Structs.Scim
{
    /// <summary>
    /// Defines SCIM resource schema & rfc https://tools.ietf.org/html/rfc7643#section-3.7
    /// </summary>
    public class ScimFilter
    {
        /// <summary>
        /// Presence form, such as `title pr`: an attribute path followed by the literal operator
        /// pr.
        /// </summary>
        private static Regex filterRegex1 = new Regex(@"^(\S+)\s+(pr)$");
        /// <summary>
        /// Quoted-value form, such as `userName eq "bjensen"`. The greedy group takes everything
        /// between the first quote after the operator and the final quote.
        /// </summary>
        private static Regex filterRegex2 = new Regex(@"^(\S+)\s+(\w+)\s+""(.*)""$");
        /// <summary>
        /// Numeric form, such as `count gt 5`. Only unsigned digit strings match, and the value is
        /// stored as an int.
        /// </summary>
        private static Regex filterRegex3 = new Regex(@"^(\S+)\s+(\w+)\s+(\d+)$");
        /// <summary>
        /// Array form, such as `emails[type eq "work"]`. Group 1 is the array attribute, and group
        /// 2 must itself be a simple filter.
        /// </summary>
        private static Regex filterRegexA = new Regex(@"^(\S+)\[(.+)\]$");

        public string field { get; private set; }
        public string oper { get; private set; }
        /// <summary>
        /// Holds the string operand. It is null for numeric and presence filters, so TestItem falls
        /// back to intValue.
        /// </summary>
        public object value { get; private set; }
        public int? intValue { get; private set; }
        /// <summary>
        /// Set only by the array form. When present, field, oper and the operands of this node are
        /// unused, and evaluation goes through TestArray.
        /// </summary>
        public ScimFilter subFilter { get; private set; }

        private ScimFilter(string field, string oper, string value)
        {
            this.field = field;
            this.oper = oper;
            this.value = value;
            this.intValue = null;
            this.subFilter = null;
        }

        private ScimFilter(string field, string oper, int value)
        {
            this.field = field;
            this.oper = oper;
            this.value = null;
            this.intValue = value;
            this.subFilter = null;
        }

        private ScimFilter(string field, ScimFilter memberFilter)
        {
            this.field = field;
            this.oper = null;
            this.value = null;
            this.intValue = null;
            this.subFilter = memberFilter;
        }

        /// <summary>
        /// Returns null when none of the three forms match, which lets GetFilter go on to try the
        /// array form.
        /// </summary>
        private static ScimFilter GetSimpleFilter(string filter)
        {
            var m = filterRegex1.Match(filter);
            if (m.Success)
            {
                return new ScimFilter(m.Groups[1].Value, m.Groups[2].Value, (string)null);
            }
            m = filterRegex2.Match(filter);
            if (m.Success)
            {
                return new ScimFilter(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
            }
            m = filterRegex3.Match(filter);
            if (m.Success)
            {
                // Convert.ToInt32 throws OverflowException for digit strings outside the int
                // range.
                var num = Convert.ToInt32(m.Groups[3].Value);
                return new ScimFilter(m.Groups[1].Value, m.Groups[2].Value, num);
            }
            return null;
        }

        /// <summary>
        /// An empty or null filter string returns null, which callers treat as "no filter". For
        /// example, `emails[type eq "work"]` gives field "emails" with a sub-filter on "type". Any
        /// other unrecognised text throws ArgumentException.
        /// </summary>
        public static ScimFilter GetFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter)) return null;

            var f = GetSimpleFilter(filter);
            if (f != null) return f;

            var m = filterRegexA.Match(filter);
            if (m.Success)
            {
                var m2 = GetSimpleFilter(m.Groups[2].Value);
                if (m2 != null)
                {
                    return new ScimFilter(m.Groups[1].Value, m2);
                }
            }

            throw new ArgumentException("Invalid filter received: " + filter);
        }

        /// <summary>
        /// Walks a dotted path such as "name.formatted" one public instance field at a time,
        /// ignoring case. Properties are not searched. A null value or a missing field at any step
        /// returns null.
        /// </summary>
        private static Object GetPropValue(Object obj, string name)
        {
            BindingFlags bf = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

            var fields = name.Split('.');
            foreach (var field in fields)
            {
                if (obj == null)
                    return null;

                Type type = obj.GetType();
                FieldInfo info = type.GetField(field, bf);
                if (info == null)
                    return null;

                obj = info.GetValue(obj);
            }
            return obj;
        }

        /// <summary>
        /// Strings are compared culture-sensitively and case-insensitively. Other values must
        /// implement IComparable, or an ArgumentException is thrown.
        /// </summary>
        private int Compare(object o1, object o2)
        {
            if (o1.GetType() == typeof(string))
                return String.Compare((string)o1, (string)o2, true);
            if (o1 is IComparable)
                return ((IComparable)o1).CompareTo((IComparable)o2);
            throw new ArgumentException("Value types not comparable");
        }

        public bool TestItem(object obj)
        {
            if (subFilter != null)
                return TestArray(obj);

            var data = GetPropValue(obj, this.field);
            // Whichever operand the constructor set becomes the comparison value; an int is boxed
            // here.
            var match = value ?? (object)intValue;

            // If value doesn't exist
            if (data == null)
                return this.oper.ToLower() == "ne"; // ...return true if we want it to not exist

            // present
            if (this.oper.ToLower() == "pr")
            {
                // Any non-string value counts as present, but a string must be non-empty.
                return (data.GetType() != typeof(string)) || (!String.IsNullOrEmpty((string)data));
            }

            // Throw an exception if the two items are of different types
            if (!match.GetType().IsAssignableFrom(data.GetType()))
                throw new ArgumentException("Different types");

            // Operators are lowercased, so "EQ" and "eq" behave the same. eq and ne use Equals,
            // which is case-sensitive for strings, while co, sw and ew ignore case.
            switch (this.oper.ToLower())
            {
                case "eq": return data.Equals(match);
                case "ne": return !data.Equals(match);
                case "co": return ((string)data).IndexOf((string)match, StringComparison.InvariantCultureIgnoreCase) >= 0;
                case "sw": return ((string)data).StartsWith((string)match, StringComparison.InvariantCultureIgnoreCase);
                case "ew": return ((string)data).EndsWith((string)match, StringComparison.InvariantCultureIgnoreCase);
                // The ordering operators rely on Compare, so strings use case-insensitive culture
                // ordering.
                case "gt": return Compare(data, match) > 0;
                case "ge": return Compare(data, match) >= 0;
                case "lt": return Compare(data, match) < 0;
                case "le": return Compare(data, match) <= 0;
            }
            throw new ArgumentException("Invalid operator: " + this.oper);
        }

        /// <summary>
        /// Succeeds if at least one element of the array field passes the sub-filter. A missing
        /// field gives false, and a non-enumerable field throws.
        /// </summary>
        public bool TestArray(object obj)
        {
            var jArray = GetPropValue(obj, this.field);
            if (jArray == null)
            {
                return false;
            }
            // The check uses covariance of IEnumerable<object>, so arrays and lists of reference
            // types qualify, but collections of value types throw here.
            if (!typeof(System.Collections.Generic.IEnumerable<Object>).IsAssignableFrom(jArray.GetType()))
            {
                throw new ArgumentException("Not an array: " + this.field);
            }

            foreach (var item in (System.Collections.Generic.IEnumerable<Object>)jArray)
            {
                if (subFilter.TestItem(item)) return true;
            }
            return false;
        }
    }

    public class ScimMetadata
    {

        public enum ResourceType { User, Group, Schema }

        public string resourceType;
        public Uri location;

        public ScimMetadata() { }
        /// <summary>
        /// Metadata of a resource containing host, resource type and id.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="type"></param>
        /// <param name="id"></param>
        /// <param name="name"></param>
        public ScimMetadata(string host, ResourceType type, int id, string name = null)
        {
            // Create location
            string path = null;
            // Defaults to the numeric id; for Schema, the name replaces it in the path.
            string ids = id.ToString();

            // Determine type
            switch (type)
            {
                case ResourceType.User:
                    this.resourceType = "User";
                    path = "Users";
                    break;
                case ResourceType.Group:
                    this.resourceType = "Group";
                    path = "Groups";
                    break;
                case ResourceType.Schema:
                    this.resourceType = "Schema";
                    path = "Schemas";
                    ids = name;
                    break;
                default:
                    throw new ApplicationException("Unknown type " + type);

            }
            this.location = new Uri(String.Format("https://" + host + "/REST/scim/{0}/{1}", path, ids));
        }
    }

    /// <summary>
    /// SCIM list response, containing the total number of results, and a list of returned resources
    /// </summary>
    /// <typeparam name="T">Resource type</typeparam>
    public class ResourceList<T>
    {

        public string[] schemas { get; private set; }
        public int totalResults { get; private set; }
        public int? startIndex { get; private set; }
        public int? itemsPerPage { get; private set; }
        public List<T> Resources { get; private set; }

        /// <summary>
        /// startIdx is 1-based and values below 1 are treated as 1. A negative pageSize means all
        /// rows from start onward.
        /// </summary>
        public ResourceList(List<T> Resources, int startIdx = 1, int pageSize = -1)
        {
            this.schemas = new string[] { "urn:ietf:params:scim:api:messages:2.0:ListResponse" };
            this.totalResults = Resources.Count();
            int start = Math.Max(startIdx, 1);  // Convert to value >= 1
            // Rows available from start onward. Example: 10 resources, startIdx 3, pageSize 4
            // gives start 3, sizel 8, sizei 4, so GetRange(2, 4) returns items 3 to 6. If start
            // exceeds the total, sizel is 0.
            int sizel = Math.Max(totalResults - start + 1, 0);
            int sizei = pageSize < 0 ? sizel : Math.Min(pageSize, sizel);

            if (sizel > 0) // false when no rows in view, in which case we return only totalResults, leaving the Resources property as well as startIndex and itemsPerPage absent
            {
                if (start == 1 && sizei == sizel)
                { // not paging, return everything
                    // The caller's list itself is returned here, and startIndex and itemsPerPage
                    // stay null, so they are left out of the response.
                    this.Resources = Resources;
                }
                else
                { // paging, add the startIndex and itemsPerPage properties, and return only required resources
                    this.startIndex = start;
                    this.itemsPerPage = sizei;
                    this.Resources = Resources.GetRange(start - 1, sizei); // note param is index (from zero) rather than start
                }
            }
        }
    }

    /// <summary>
    /// http://www.simplecloud.info/specs/draft-scim-rest-api-00.html#search-resource
    /// 
    /// 
    /// POST /Users/{id}/.search
    /// Host: example.com
    /// Content-Type: application/scim+json
    /// Accept: application/scim+json
    /// 
    /// { 
    ///   "schemas":
    ///     ["urn:scim:api:messages:2.0:SearchRequest"],
    ///   "attributes": ["attributeA", "attributeB"],
    ///   "excludedAttributes": ["attributeC", "attributeD"],
    ///   "filter": "userName eq \"bjensen\" and department eq \"Tour Guides\""
    ///   "startIndex": 1,
    ///   "itemsPerPage": 10
    ///  }
    /// </summary>
    public class ScimSearchAttr
    {
        public string[] schemas { get; set; }
        public string[] attributes { get; set; }
        public string[] excludedAttributes { get; set; }
        public string filter { get; set; }
        public int? startIndex { get; set; }
        public int? itemsPerPage { get; set; }
    }
}
