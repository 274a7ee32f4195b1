// Added for the build: extension methods that 008's files call but do not define, written from their callers.
namespace CyviRel.ExternalConnectorHost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CyviRel.Common.Types;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Extensibility.ExternalRepositories.Exceptions;

    public static class HostExtensionMethods
    {
        /// <summary>The exception and every exception inside it (inner and aggregated).</summary>
        private static IEnumerable<Exception> Chain(Exception exception)
        {
            // Walks the chain depth-first with a stack instead of recursion. A null exception
            // gives an empty sequence. Inner exceptions of an aggregate are pushed in order, so
            // the last one is visited first.
            var pending = new Stack<Exception>();
            if (exception != null)
                pending.Push(exception);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                yield return current;
                // For an aggregate, only InnerExceptions are followed; its InnerException is the
                // first of them, and following both would visit it twice.
                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                        pending.Push(inner);
                }
                else if (current.InnerException != null)
                {
                    pending.Push(current.InnerException);
                }
            }
        }

        /// <summary>Whether the exception, or one inside it, is a connector error of one of the given types.</summary>
        public static bool HasErrorOfType(this Exception exception, params ErrorType[] errorTypes)
            => Chain(exception).OfType<ConnectorException>().Any(ce => errorTypes.Contains(ce.ErrorType));

        /// <summary>Whether the exception, or one inside it, is of the given type.</summary>
        public static bool HasExceptionOfType<T>(this Exception exception) where T : Exception
            => Chain(exception).OfType<T>().Any();

        /// <summary>Whether the connector rejected the credentials.</summary>
        public static bool AreCredentialsInvalid(this Exception exception)
            => exception.HasErrorOfType(ErrorType.UserAuthenticationFailed) || exception.HasExceptionOfType<AuthenticationFailedException>();

        /// <summary>Whether the connector reported the item as not found.</summary>
        public static bool IsNotFound(this Exception exception)
            => exception.HasErrorOfType(ErrorType.NotFound);

        /// <summary>Whether the user is one of the server's special users (not a normal vault user).</summary>
        public static bool IsSpecialUser(this ExtensionAuthenticationSpecialUserType userType)
            => userType != ExtensionAuthenticationSpecialUserType.None;

        /// <summary>Whether the authentication response names a configuration and carries fields.</summary>
        public static bool HasValidAuthenticationData(this ExtensionAuthenticationResponse response)
            => response != null && !string.IsNullOrEmpty(response.ConfigurationName) && response.Output != null && response.Output.Count > 0;

        /// <summary>
        /// A null identity or an empty id counts as invalid.
        /// </summary>
        public static bool IsValid(this Identity identity)
            => identity != null && !string.IsNullOrEmpty(identity.Id);

        /// <summary>
        /// Valid only with a valid identity and a non-empty type.
        /// </summary>
        public static bool IsValid(this ObjectVersionInfo info)
            => info != null && info.Identity.IsValid() && !string.IsNullOrEmpty(info.Type);

        /// <summary>The string form of a logical timestamp, or null.</summary>
        public static string GetTimestampAsString(this LogicalTimestamp timestamp)
            => timestamp?.Value?.String?.Timestamp;
    }
}
