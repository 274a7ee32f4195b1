/*
 * Access-denied exception for a refused authentication that may still succeed interactively,
 * identified by a CyviRel error code in its HResult that differs from
 * AuthenticationDeniedException's.
 */
using CyviRel.Extensibility.Common.Exceptions;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
    /// <summary>
    ///     Authentication failed, but interactive authentication may succeed.
    /// </summary>
    internal class InteractiveAuthenticationDeniedException
        : AccessDeniedException
    {
        public InteractiveAuthenticationDeniedException()
        {
            HResult = CyviRelException.GetCyviRelErrorCode(2398u);
        }
    }
}
