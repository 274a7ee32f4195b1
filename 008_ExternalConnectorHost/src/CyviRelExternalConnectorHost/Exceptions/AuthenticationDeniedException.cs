/*
 * Access-denied exception raised when authentication is refused, told apart from other access
 * denials by the CyviRel error code set as its HResult.
 */
using CyviRel.Extensibility.Common.Exceptions;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
    internal class AuthenticationDeniedException
        : AccessDeniedException
    {
        public AuthenticationDeniedException()
        {
            HResult = CyviRelException.GetCyviRelErrorCode(2399u);
        }
    }
}
