// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// what 008 asks of a vault: a copy of a session (CloneFrom), and passing a vault to a vault
// application's AppDomain (by reference).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace CyviRelAPI
{
    /// <summary>A vault session; other AppDomains (vault applications) reach it by reference, as they reach the COM object.</summary>
    public partial class Vault : MarshalByRefObject
    {
        /// <summary>A vault not yet logged in (see <see cref="CloneFrom"/>).</summary>
        protected Vault() { }

        /// <summary>The vault lives as long as the server keeps it.</summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>Makes this vault a second session of the given vault, for the same user.</summary>
        public void CloneFrom(Vault vault)
        {
            if (vault == null || vault.Data == null)
                throw new COMException("The vault to clone from is not logged in.", unchecked((int)0x80004003));
            Application = vault.Application;
            Data = vault.Data;
            User = vault.User;
            ObjectPropertyOperations = new VaultObjectPropertyOperations(this);
        }
    }

    public partial class VaultClass
    {
        public VaultClass() { }
    }
}
