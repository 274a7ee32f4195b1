// Stand-in for the maker's CyviRel.Common.Types assembly (not shipped with these files):
// access control lists and access checks (namespaces CyviRel.Common.Types and .Acl) that 008 uses, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Common.Types.Acl
{
    public enum AccessControlEntrySubjectType
    {
        User = 1,
        UserGroup = 2,
        Group = UserGroup,
    }

    /// <summary>Flags: each permission bit is followed by its "relevant" bit (allow = both, deny = the permission bit alone).</summary>
    [Flags]
    public enum AccessControlEntryPermissions
    {
        None = 0,
        Read = 1,
        ReadRelevant = 2,
        Edit = 4,
        EditRelevant = 8,
        Delete = 16,
        DeleteRelevant = 32,
        ChangePermissions = 64,
        ChangePermissionsRelevant = 128,
    }

    public enum ObjectAccess
    {
        None = 0,
        View = 1,
        Read = View,
        Write = 2,
        Delete = 3,
        ChangePermissions = 4,
    }

    public enum ObjectTypeAccess
    {
        ObjectTypeAccess_AddObject = 1,
    }

    public enum PropertyDefAccess
    {
        PDAccess_Read = 1,
        PDAccess_Edit = 2,
    }

    [Serializable]
    public class AccessControlEntrySubjectData
    {
        public uint User { get; set; }
        public uint Group { get; set; }
    }

    [Serializable]
    public class AccessControlEntrySubject
    {
        public AccessControlEntrySubjectType Type { get; set; }
        public AccessControlEntrySubjectData Data { get; set; } = new AccessControlEntrySubjectData();

        public static AccessControlEntrySubject User(uint id)
            => new AccessControlEntrySubject { Type = AccessControlEntrySubjectType.User, Data = { User = id } };

        public static AccessControlEntrySubject Group(uint id)
            => new AccessControlEntrySubject { Type = AccessControlEntrySubjectType.UserGroup, Data = { Group = id } };

        public uint Id => Type == AccessControlEntrySubjectType.User ? Data.User : Data.Group;
    }

    [Serializable]
    public class AccessControlEntry
    {
        public AccessControlEntry() { }
        public AccessControlEntry(AccessControlEntrySubject subject) { Subject = subject; }

        public AccessControlEntrySubject Subject { get; set; }
        public AccessControlEntryPermissions Permissions { get; set; }

        /// <summary>Whether this entry allows (true), denies (false) or says nothing (null) about a permission.</summary>
        public bool? Allows(AccessControlEntryPermissions permission)
        {
            if ((Permissions & permission) == 0)
                return null;
            return (Permissions & (AccessControlEntryPermissions)((int)permission << 1)) != 0;
        }
    }

    [Serializable]
    public class AccessControlEntryCollection : List<AccessControlEntry>
    {
        public static AccessControlEntryCollection Empty => new AccessControlEntryCollection();
    }
}

namespace CyviRel.Common.Types
{
    using CyviRel.Common.Types.Acl;

    /// <summary>An access control list: the entries of its custom component.</summary>
    [Serializable]
    public class AccessControlList
    {
        public AccessControlEntryCollection Entries { get; set; } = new AccessControlEntryCollection();
    }
}
