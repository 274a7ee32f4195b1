using System;
using System.Runtime.InteropServices;

namespace PRIVITOR
{
    /// <summary>The credentials were refused (HTTP 401).</summary>
    public class AuthenticationFailedException : Utils.WebAccessException
    {
        public AuthenticationFailedException() : base(401, CyviRel.Web.Service.I18n.GetString("Login.ErrorAuthenticationFailed")) { }
    }

    /// <summary>The caller may not do this (HTTP 403).</summary>
    public class ForbiddenException : Utils.WebAccessException
    {
        public ForbiddenException(string message) : base(403, message) { }
        public ForbiddenException(string message, Exception inner) : base(403, message, inner) { }
    }

    /// <summary>The resource does not exist (HTTP 404).</summary>
    public class NotFoundException : Utils.WebAccessException
    {
        public NotFoundException(string message) : base(404, message) { }
    }
}

namespace PRIVITOR.Utils
{
    /// <summary>
    /// An error that the web service answers with its own HTTP status.
    /// </summary>
    public class WebAccessException : Exception
    {
        public WebAccessException(string message) : this(500, message) { }
        public WebAccessException(string message, Exception inner) : this(500, message, inner) { }
        public WebAccessException(int status, string message, Exception inner = null) : base(message, inner)
        {
            Status = status;
        }

        public int Status { get; private set; }

        /// <summary>Throws the COM error of the vault server as a WebAccessException: "not found" as 404, "access denied" as 403.</summary>
        public static void ThrowFromCOMException(COMException e)
        {
            switch ((uint)e.ErrorCode)
            {
                case 0x8004000B:
                    throw new WebAccessException(404, e.Message, e);
                case 0x80070005:
                    throw new WebAccessException(403, e.Message, e);
                default:
                    throw new WebAccessException(500, e.Message, e);
            }
        }
    }
}
