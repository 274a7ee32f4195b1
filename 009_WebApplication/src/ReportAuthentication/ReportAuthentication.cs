/*
 * Supplies report-server credentials to the ReportViewer control through IReportServerCredentials.
 * MFReportServerCredentials reads the vault's report access settings on every property access and
 * chooses among a forms login for an external account, stored network credentials, the current
 * user's specific Windows login, or an impersonated Windows identity.
 * MyReportServerContextCredentials instead always returns the current Windows identity and network
 * credentials built from the logic context's authentication token, and never offers forms
 * credentials. Both hold no fields and acquire the logic context from HttpContext.Current when
 * called.
 */
using Microsoft.Reporting.WebForms;
using System.Net;
using System.Security.Principal;
using System;

namespace GARTANO.ReportAuthentication
{
    #region - Authentication Classes -

    [Serializable]
    public sealed class MFReportServerCredentials : IReportServerCredentials
    {
        /// <summary>
        /// Returns null for an external account or a stored user name that is not blank after
        /// trimming. Otherwise it returns an identity only when the user logged on as the current
        /// Windows user, and null for every other authentication type.
        /// </summary>
        public WindowsIdentity ImpersonationUser
        {
            get
            {
                WindowsIdentity identity = null;

                var logicContext = MivaLia.LogicContext.Acquire(System.Web.HttpContext.Current);

                var ra = logicContext.Vault.DataSetOperations.GetReportAccessCredentials();

                if (ra.ExtAccount)
                    return null;
                if (ra.UserName.Trim().Length > 0)
                    return null;

                //RSA to MF-SERVER is using Kerberos pass-thru
                if (logicContext.CurrentAuthenticationToken.GetMFAuthType() == CyviRelAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser)
                {
                    // The identity is captured inside the impersonation callback and returned
                    // after it completes.
                    logicContext.WithImpersonation(() =>
                    {
                        identity = WindowsIdentity.GetCurrent();


                        return;
                    });
                }

                return (identity);
            }
        }
        /// <summary>
        /// Checked in order: an external account gives null; a stored user name gives credentials
        /// from the stored name, password and domain; a blank name with a specific-Windows-user
        /// logon gives the token's name, password and domain. Every other case gives null.
        /// </summary>
        public ICredentials NetworkCredentials
        {
            get
            {
                var logicContext = MivaLia.LogicContext.Acquire(System.Web.HttpContext.Current);

                var ra = logicContext.Vault.DataSetOperations.GetReportAccessCredentials();

                if (ra.ExtAccount)
                {
                    return null;
                }

                //Credentials are saved in CyviRel
                if (ra.UserName.Length > 0)
                    return (new NetworkCredential(ra.UserName, ra.Password, ra.Domain));

                //Credentials not saved in CyviRel so we will use current CyviRel username.
                //This should work in Azure/ Internal / NT and AD Sync Scenarios
                if (ra.UserName.Trim().Length == 0 && logicContext.CurrentAuthenticationToken.GetMFAuthType() == CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser)
                {
                    var un = logicContext.CurrentAuthenticationToken.GetUsername(logicContext.CurrentAuthenticationToken.GetMFAuthType());
                    var pw = logicContext.CurrentAuthenticationToken.Password;
                    var dom = logicContext.CurrentAuthenticationToken.Domain;
                    return (new NetworkCredential(un,pw, dom));
                }
                else
                {
                    logicContext.CurrentAuthenticationToken.GetMFAuthType();

                    //if vaultauth is ntauth: ntauth, => no need to do anything, because we are using kerberos
                    //else if vaultauth is sqlvaultauth   => shouldnt be here...
                    //else if vaultauth is mixed auth, anonymous is allowed - write login to application user and run as that user
                    logicContext.CurrentAuthenticationToken.GetMFAuthType();
                }
                
                return null;
            }
        }

        /// <summary>
        /// Returns true with the stored name, password and domain only for an external account.
        /// authCookie is null in every case.
        /// </summary>
        public bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority)
        {
            CyviRelAPI.ReportAccessCredentials ra = null;

            ra = MivaLia.LogicContext.Acquire(System.Web.HttpContext.Current).Vault.DataSetOperations.GetReportAccessCredentials();

            authCookie = null;
            if (ra.ExtAccount)
            {
                userName = ra.UserName;
                password = ra.Password;
                authority = ra.Domain;
                return true;
            }
            else// Use default credentials.
            {
                userName = null;
                password = null;
                authority = null;
                return false;
            }
        }
    }
    [Serializable]
    public sealed class MyReportServerContextCredentials : IReportServerCredentials
    {
        public WindowsIdentity ImpersonationUser
        {
            get
            {
                // Uses the Windows identity the request thread is running under.
                return WindowsIdentity.GetCurrent();
            }
        }
        /// <summary>
        /// Built from logicContext.AuthenticationToken whatever the authentication type, using the
        /// user name that matches the token's type.
        /// </summary>
        public ICredentials NetworkCredentials
        {
            get
            {
                var logicContext = MivaLia.LogicContext.Acquire(System.Web.HttpContext.Current);

                var un = logicContext.AuthenticationToken.GetUsername(logicContext.AuthenticationToken.GetMFAuthType());
                var pw = logicContext.AuthenticationToken.Password;
                var dom = logicContext.AuthenticationToken.Domain;
                
                return (new NetworkCredential(un,pw, dom));
            }
        }
        public bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority)
        {
            // Do not use forms credentials to authenticate.
            authCookie = null;
            userName = null;
            password = null;
            authority = null;
            return false;
        }
    }
    #endregion
}
