using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CyviRel.Web.Service.Utils
{
    public static class JSONUtils
    {
        /// <summary>
        /// Changes left in place. Objects merge recursively; any other value, arrays included, is
        /// replaced by right's value.
        /// </summary>
        public static void MergeInto(this JContainer left, JToken right)
        {
            // Note that this merging clones some objects if possible

            foreach (var rProp in right.Children<JProperty>())
            {
                var rLocal = rProp;

                // Find an existing property with the same name         
                var lValue = left.SelectToken(rLocal.Name);

                // If it doesn't exist, clone a new property from the right 
                // and add it to the left.
                if (lValue == null)
                {
                    left.Add(rProp);
                }
                else
                {
                    // First, attempt to merge a pair of objects
                    var lOb = lValue as JObject;
                    if (lOb == null)
                    {
                        // They're not both objects; merge by replacing. by actually changing the value
                        ((JProperty)lValue.Parent).Value = rLocal.Value;
                    }
                    else
                    {
                        // The're both objects, merge these recursively
                        MergeInto(lOb, rLocal.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Never changes either input. A non-object left yields a deep clone of right.
        /// </summary>
        public static JToken Merge(this JToken left, JToken right)
        {
            if (left.Type != JTokenType.Object)
                return right.DeepClone();
            var result = (JContainer)left.DeepClone();
            result.MergeInto(right);
            return result;
        }

        /// <summary>
        /// Null or empty gives null, and a single token comes back uncloned. For example,
        /// {a:1,b:{c:1}}, {b:{d:2}}, {a:3} give {a:3,b:{c:1,d:2}}.
        /// </summary>
        public static JToken MergeAll(List<JToken> tokens)
        {
            if (tokens == null || tokens.Count <= 0)
                return null;
            if (tokens.Count == 1)
                return tokens[0];
            var result = tokens[0];
            for (int k = 1; k < tokens.Count; k++)
            {
                result = result.Merge(tokens[k]);
            }
            return result;
        }
    }
}
