// Stand-in for the vault server behind the CyviRelAPI COM client (not shipped with these files):
// the vaults, users and objects that the stand-in serves, kept in memory and seeded from
// vaultdata.json beside this assembly (or the file named by CYVIRELAPI_DATA).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CyviRelAPI
{
    internal partial class ServerData
    {
        public string Version;
        public List<UserData> Users = new List<UserData>();
        public List<PluginData> Plugins = new List<PluginData>();
        public List<VaultData> Vaults = new List<VaultData>();

        private static ServerData current;
        private static readonly object sync = new object();

        /// <summary>The server's data, loaded once per application domain.</summary>
        public static ServerData Current
        {
            get
            {
                lock (sync)
                {
                    if (current == null)
                    {
                        string path = Environment.GetEnvironmentVariable("CYVIRELAPI_DATA");
                        if (string.IsNullOrEmpty(path))
                            path = Path.Combine(Path.GetDirectoryName(typeof(ServerData).Assembly.Location), "vaultdata.json");
                        current = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(path));
                    }
                    return current;
                }
            }
        }

        public UserData FindUser(MFLoginAccountType accountType, string userName, string domain)
        {
            return Users.FirstOrDefault(u => u.AccountType == accountType
                && string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase)
                && (accountType != MFLoginAccountType.MFLoginAccountTypeWindows || string.Equals(u.Domain ?? "", domain ?? "", StringComparison.OrdinalIgnoreCase)));
        }
    }

    internal partial class UserData
    {
        public string UserName;
        public string Password;
        public string Domain;
        public string FullName;
        public MFLoginAccountType AccountType = MFLoginAccountType.MFLoginAccountTypeCyviRel;
    }

    internal partial class PluginData
    {
        public string Name;
        public string AssemblyName;
        public MFLoginAccountType AccountType;
        public Dictionary<string, string> Configuration = new Dictionary<string, string>();
    }

    internal partial class VaultData
    {
        public string Guid;
        public string Name;
        /// <summary>Login account names of the users with access to the vault.</summary>
        public List<string> Users = new List<string>();
        public List<PropertyDefData> PropertyDefs = new List<PropertyDefData>();
        public List<ValueListData> ValueLists = new List<ValueListData>();
        public List<ObjectData> Objects = new List<ObjectData>();

        public ObjectData FindObject(int type, int id)
        {
            return Objects.FirstOrDefault(o => o.Type == type && o.ID == id);
        }
    }

    internal partial class PropertyDefData
    {
        public int ID;
        public string Name;
        public MFDataType DataType;
        public int ValueList;
    }

    internal partial class ValueListData
    {
        public int ID;
        public string Name;
        public Dictionary<int, string> Items = new Dictionary<int, string>();
    }

    internal partial class ObjectData
    {
        public int Type;
        public int ID;
        public List<ObjectVersionData> Versions = new List<ObjectVersionData>();

        /// <summary>A version by number; -1 is the latest.</summary>
        public ObjectVersionData GetVersion(int version)
        {
            return version == -1 ? Versions.Last() : Versions.FirstOrDefault(v => v.Version == version);
        }
    }

    internal partial class ObjectVersionData
    {
        public int Version;
        /// <summary>Property values by property definition ID.</summary>
        public Dictionary<int, object> Properties = new Dictionary<int, object>();
    }
}
