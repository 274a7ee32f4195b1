// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// the exceptions of the repository connector contract, written from 008's callers.
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories.Exceptions
{
    /// <summary>An error reported by a connector, with its error type.</summary>
    [Serializable]
    public class ConnectorException : Exception
    {
        public ConnectorException() : this(ErrorType.General) { }
        public ConnectorException(ErrorType type) : base(type.ToString()) { ErrorType = type; }
        public ConnectorException(ErrorType type, string message) : base(message) { ErrorType = type; }
        public ConnectorException(ErrorType type, string message, Exception inner) : base(message, inner) { ErrorType = type; }
        public ConnectorException(string message) : this(ErrorType.General, message) { }
        public ConnectorException(string message, Exception inner) : this(ErrorType.General, message, inner) { }

        protected ConnectorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ErrorType = (ErrorType)info.GetInt32("ErrorType");
        }

        public ErrorType ErrorType { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorType", (int)ErrorType);
        }
    }

    [Serializable]
    public class AccessDeniedException : ConnectorException
    {
        public AccessDeniedException() : base(ErrorType.AccessDenied) { }
        public AccessDeniedException(string message) : base(ErrorType.AccessDenied, message) { }
        public AccessDeniedException(string message, Exception inner) : base(ErrorType.AccessDenied, message, inner) { }
        protected AccessDeniedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class AuthenticationFailedException : ConnectorException
    {
        public AuthenticationFailedException() : base(ErrorType.UserAuthenticationFailed) { }
        public AuthenticationFailedException(string message) : base(ErrorType.UserAuthenticationFailed, message) { }
        public AuthenticationFailedException(string message, Exception inner) : base(ErrorType.UserAuthenticationFailed, message, inner) { }
        protected AuthenticationFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class NotFoundException : ConnectorException
    {
        public NotFoundException() : base(ErrorType.NotFound) { }
        public NotFoundException(string message) : base(ErrorType.NotFound, message) { }
        protected NotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>Several connector errors at once (e.g. of parallel tasks).</summary>
    [Serializable]
    public class AggregateConnectorException : ConnectorException
    {
        public AggregateConnectorException(AggregateException exception)
            : base(ParseErrorType(exception), exception.Message, exception) { }

        protected AggregateConnectorException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>The error type of the first connector error inside; General if there is none.</summary>
        public static ErrorType ParseErrorType(AggregateException exception)
        {
            foreach (var inner in exception.Flatten().InnerExceptions)
            {
                if (inner is ConnectorException connectorException)
                    return connectorException.ErrorType;
            }
            return ErrorType.General;
        }
    }

    /// <summary>The connection cannot change objects.</summary>
    [Serializable]
    public class ReadOnlyException : ConnectorException
    {
        public ReadOnlyException() : base(ErrorType.General, "The repository is read-only.") { }
        protected ReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class LockOverriddenException : ConnectorException
    {
        public LockOverriddenException() : base(ErrorType.General, "The lock was overridden.") { }
        protected LockOverriddenException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
