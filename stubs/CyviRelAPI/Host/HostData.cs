// Stand-in for the vault server behind the CyviRelAPI COM client (not shipped with these files):
// the data that the external connector host's server side reads (vault applications, object types,
// the server licence), seeded from vaultdata.json, and access to it for the server stand-in.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CyviRel.VaultServer")]

namespace CyviRelAPI
{
    internal partial class ServerData
    {
        /// <summary>The server's licence.</summary>
        public LicenseData License = new LicenseData();
    }

    internal partial class LicenseData
    {
        public string SerialNumber;
        public string LicenseCode;
        public bool Evaluation;
        public DateTime? EvaluationEnds;
    }

    internal partial class VaultData
    {
        /// <summary>The vault applications installed in the vault.</summary>
        public List<VaultApplicationData> Applications = new List<VaultApplicationData>();
    }

    internal partial class VaultApplicationData
    {
        public string Guid;
        public string Name;
        /// <summary>The application's folder, relative to the server's folder.</summary>
        public string Folder;
        public string Assembly;
        public string Class;
        public string LicenseCode;
    }

    public partial class Vault
    {
        /// <summary>The logged-in user's login name.</summary>
        internal string UserName { get { return User?.UserName; } }
    }
}
