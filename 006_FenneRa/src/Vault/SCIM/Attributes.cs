using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CyviRel.Web.Service.Structs.Scim
{
    /// <summary>
    /// Attribute selection for a SCIM response. When include is true, setAttr lists the attributes
    /// to return. When it is false, it lists the attributes to leave out.
    /// </summary>
    public class Attributes
    {
        public Attributes(IEnumerable<string> attrList = null, bool include = true)
        {
            // A null list leaves setAttr null, and the static helpers then return inclDefault for
            // every member.
            this.setAttr = (attrList != null ? new HashSet<string>(attrList) : null);
            this.include = include;
        }

        public HashSet<string> setAttr { get; private set; }
        public bool include { get; private set; }

        private bool DoInclude(string member, bool inclDefault)
        {
            // When include is true, unlisted members are dropped. When it is false, they fall back
            // to inclDefault.
            var r = include ? false : inclDefault;
            var m = member.Split('.');
            // For a dotted member such as "name.formatted", a listed first part "name" decides on
            // its own, without checking the full name.
            if (m.Count() > 1 && setAttr.Contains(m.First()))
            { // always include parent if child specified
                return include;
            }
            if (setAttr.Contains(member))
            {
                r = include;
            }
            return r;
        }

        private bool IncludeAll(string member, bool inclDefault)
        {
            // Include if this whole are is requested as an attribute
            if (setAttr.Contains(member)) return include;

            // If not included explicitly, return default unless 
            if (include || !inclDefault) return false;

            // Get here if have not explictly inlcuded but email is implicitly included.
            // Include implicitly if there are no elements in setAttr that start with "emails."
            var empty = true;
            var prefix = (member + ".");
            // A listed child such as "emails.value" for member "emails" means specific children
            // were picked, so the whole member is not implied.
            foreach (var a in setAttr)
            {
                if (a.StartsWith(prefix))
                { // have found a reference to children so if one of youse need this, they're all coming
                    empty = false;
                    break;
                }
            }
            return empty;
        }

        private bool IncludeAny(string member, bool inclDefault)
        {
            // When include is false, the member stays unless its exact name is listed. Listed
            // children alone do not remove it.
            if (!include)
            {
                return !setAttr.Contains(member);
            }

            var r = false;
            // The prefix ends with a dot so that "emailsX" is not taken as a child of "emails".
            var prefix = (member + ".");
            foreach (var a in setAttr)
            {
                if (a == member || a.StartsWith(prefix))
                {
                    r = true;
                    break;
                }
            }

            return r;
        }

        public static bool DoInclude(Attributes attr, string member, bool inclDefault = true)
        {
            // A null Attributes, a null set or an empty set means nothing was selected, so
            // inclDefault decides.
            if (attr?.setAttr == null || !attr.setAttr.Any()) return inclDefault;
            return attr.DoInclude(member, inclDefault);
        }

        public static bool IncludeAny(Attributes attr, string member, bool inclDefault = true)
        {
            if (attr?.setAttr == null || !attr.setAttr.Any()) return inclDefault;
            return attr.IncludeAny(member, inclDefault);
        }

        public static bool IncludeAll(Attributes attr, string member, bool inclDefault = true)
        {
            if (attr?.setAttr == null || !attr.setAttr.Any()) return inclDefault;
            return attr.IncludeAll(member, inclDefault);
        }
    }
}
