using System;
using System.Linq;
using CyviRel.Web.Service.Structs.Input;
using PRIVITOR.Utils;
using Structs = CyviRel.Web.Service.Structs;

namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// ObjectHandler's private helpers: an object version and its permissions, its named ACL, and the vault of a signing login.
    /// </summary>
    public partial class ObjectHandler : RestHandler
    {
        /// <summary>The state ID that stands for "the first state of the workflow".</summary>
        private const int PSEUDOVALUE_FIRSTSTATE = -1;

        /// <summary>An object version with the extensions that the "include" parameter asks for.</summary>
        private Structs.ExtendedObjectVersion GetObject(CyviRelAPI.ObjVer objVer)
        {
            // The version is read from the vault server, and the "include" parameter decides which
            // extensions are added to it.
            var versionAndProperties = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, false);
            return Structs.ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(versionAndProperties, GetParameter("include", ""), LogicContext);
        }

        /// <summary>The named access control list of an object version.</summary>
        private Structs.ObjectVersionPermissions GetObjectVersionPermissions(CyviRelAPI.ObjVer objVer)
        {
            return new Structs.ObjectVersionPermissions { ObjVer = new Structs.ObjVer(objVer), NamedACL = GetNACL(objVer) };
        }

        /// <summary>
        /// Builds the named ACL of an object version. A list that is not a named ACL is reported as
        /// ID 0 with IsNamedACL false, and no named-ACL lookup is made.
        /// </summary>
        private Structs.NamedACL GetNACL(CyviRelAPI.ObjVer objVer)
        {
            CyviRelAPI.AccessControlList acl = LogicContext.Vault.ObjectOperations.GetObjectPermissions(objVer).AccessControlList;
            if (!acl.IsNamedACL)
                return new Structs.NamedACL { ID = 0, IsNamedACL = false };
            CyviRelAPI.NamedACL named = LogicContext.Vault.NamedACLOperations.GetNamedACL(acl.NamedACLID);
            return new Structs.NamedACL { ID = named.ID, Name = named.Name, IsNamedACL = true };
        }

        /// <summary>Gives the object version the named access control list (none: the list is removed).</summary>
        private CyviRelAPI.ObjectVersion SetNACL(CyviRelAPI.ObjVer objVer, bool allVersions, Structs.NamedACL namedACL)
        {
            // A null namedACL, or one with IsNamedACL false, sends ID 0. Per the summary, that
            // removes the named list. allVersions is passed to the vault unchanged.
            return LogicContext.Vault.ObjectOperations.ChangePermissionsToNamedACL(objVer, namedACL != null && namedACL.IsNamedACL ? namedACL.ID : 0, allVersions);
        }

        /// <summary>
        /// Logs in to the vault once more with the signer's credentials, for an e-signature: the new login proves the signature.
        /// </summary>
        private CyviRelAPI.Vault getSignedVault(Authentication authentication, string authenticationData)
        {
            // This logs in to the same vault as the current context, found by its GUID. It is a
            // second login, separate from LogicContext.Vault.
            return LogicContext.CyviRelApplication.LogInAsUserToVaultEx(LogicContext.Vault.GetGUID(), null, authentication.GetMFAuthType(),
                authentication.Username, authentication.Password, authentication.Domain, Helper.GetAdditionalInfoAsJSON());
        }
    }
}
