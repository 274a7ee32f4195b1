// Stand-in for a third-party vault application (not shipped with these files): the users and groups of the
// local folder repository, read from users.json beside this assembly (names, passwords, e-mail addresses,
// group members and the rights each group has on every file and folder), and the object locks, held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Newtonsoft.Json;

namespace CyviRel.VaultApplication.LocalFolder
{
    public class LocalFolderDirectory
    {
        public class User
        {
            public string Name { get; set; }
            public string Password { get; set; }
            public string FullName { get; set; }
            public string Email { get; set; }
        }

        public class Group
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public List<string> Members { get; set; } = new List<string>();
            public List<string> Rights { get; set; } = new List<string>();
        }

        public List<User> Users { get; set; } = new List<User>();
        public List<Group> Groups { get; set; } = new List<Group>();

        /// <summary>The locks: object id to the user who holds the lock.</summary>
        [JsonIgnore]
        public Dictionary<string, string> Locks { get; } = new Dictionary<string, string>();

        /// <summary>The folder of this assembly, where users.json and the icons are.</summary>
        public static string Folder => Path.GetDirectoryName(typeof(LocalFolderDirectory).Assembly.Location);

        public static LocalFolderDirectory Load()
            => JsonConvert.DeserializeObject<LocalFolderDirectory>(File.ReadAllText(Path.Combine(Folder, "users.json")));

        /// <summary>The user whose name and password the authentication data carries; AuthenticationFailedException otherwise.</summary>
        public User Authenticate(IDictionary<string, string> data)
        {
            string name = null, password = null;
            if (data == null || !data.TryGetValue("UserName", out name) || !data.TryGetValue("Password", out password))
                throw new AuthenticationFailedException("A user name and a password are needed.");
            var user = this.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != password)
                throw new AuthenticationFailedException("Wrong user name or password for " + name + ".");
            return user;
        }

        public IEnumerable<Group> GroupsOf(User user)
            => this.Groups.Where(g => g.Members.Contains(user.Name, StringComparer.OrdinalIgnoreCase));

        public bool Can(User user, string right) => GroupsOf(user).Any(g => g.Rights.Contains(right));

        public static Subject SubjectOf(Group group)
            => new Subject { Identity = new UserGroupIdentity(group.Id), Name = group.Name, SubjectType = SubjectType.Group };

        public static Subject SubjectOf(User user)
            => new Subject { Identity = new UserIdentity(user.Name), Name = user.Name, SubjectType = SubjectType.User };

        /// <summary>The permissions of every item: each group's rights, allowed.</summary>
        public ObjectPermissionsCollection Permissions()
        {
            var result = new ObjectPermissionsCollection();
            foreach (var group in this.Groups)
            {
                PermissionType? Of(string right) => group.Rights.Contains(right) ? PermissionType.Allow : (PermissionType?)null;
                result.Add(new ObjectPermissions { Subject = SubjectOf(group), Read = Of("read"), Edit = Of("edit"), Delete = Of("delete"), ChangePermissions = Of("edit") });
            }
            return result;
        }

        public FolderPermissionsCollection FolderPermissions()
        {
            var result = new FolderPermissionsCollection();
            result.AddRange(Permissions());
            return result;
        }

        public UserData UserDataOf(User user) => new UserData
        {
            UserInfo = new UserInfo { Identity = new UserIdentity(user.Name), UserName = user.Name, FullName = user.FullName },
            Memberships = new GroupMemberships { UserGroups = GroupsOf(user).Select(g => new UserGroupInfo { Identity = new UserGroupIdentity(g.Id), Name = g.Name }).ToList() },
            AssociationProperties = new SubjectAssociationPropertyCollection { new SubjectAssociationProperty { Name = "email", Value = user.Email } },
        };

        public UserGroupData GroupDataOf(Group group) => new UserGroupData
        {
            UserGroupInfo = new UserGroupInfo { Identity = new UserGroupIdentity(group.Id), Name = group.Name },
            Members = new GroupMembers { Users = this.Users.Where(u => group.Members.Contains(u.Name, StringComparer.OrdinalIgnoreCase)).Select(SubjectOf).ToList() },
            AssociationProperties = new SubjectAssociationPropertyCollection { new SubjectAssociationProperty { Name = "email", Value = group.Email } },
        };
    }
}
