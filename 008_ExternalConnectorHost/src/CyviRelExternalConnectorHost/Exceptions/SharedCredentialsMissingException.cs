using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions
{
    /// <summary>
    ///     Exception type used to indicate a missing or invalid credentials for shared authentication.
    /// </summary>
    internal class SharedCredentialsMissingException
        : AuthenticationFailedException
    {

        /// <summary>
        /// This derives from AuthenticationFailedException, unlike the denial exceptions, which
        /// derive from AccessDeniedException.
        /// </summary>
        public SharedCredentialsMissingException(string message)
            : base(message)
        {
        }
    }
}
