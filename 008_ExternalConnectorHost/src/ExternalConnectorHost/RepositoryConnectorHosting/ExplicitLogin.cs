using CyviRel.Extensibility.ExternalRepositories;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Denotes whether the vault code is requesting for explicit login
    /// (ExplicitLogin.Yes) or not (ExplicitLogin.No).
    /// If the login is explicit it means that e.g. user has explicitly logged
    /// in from Permissions-dialog. In that case the login should be prompted
    /// if not already available.
    /// </summary>
    public enum ExplicitLogin
    {
        /// <summary>
        /// No is the zero value, so default(ExplicitLogin) means the login is not explicit.
        /// </summary>
        No,
        Yes,
    }

}
