/*
 * Turns an exception into the body of a failed REST request: URL and method, an HTTP status chosen
 * from the exception's type, its message and stack trace, and its type name with the message again
 * in a nested RESTException.
 */
using System;
using Newtonsoft.Json;
using PRIVITOR.Utils;

namespace CyviRel.Web.Service
{
    /// <summary>The body of a failed REST request.</summary>
    public class RESTError
    {
        public RESTError() { }

        public RESTError(string url, string method, Exception exception)
        {
            URL = url;
            Method = method;
            Status = StatusOf(exception);
            Message = exception.Message;
            Stack = exception.StackTrace;
            // Name is the short type name, such as "NotFoundException", without its namespace.
            Exception = new RESTException { Name = exception.GetType().Name, Message = exception.Message };
        }

        public string URL { get; set; }
        public string Method { get; set; }
        public int Status { get; set; }
        public string Message { get; set; }
        public string Stack { get; set; }
        public RESTException Exception { get; set; }

        /// <summary>
        /// Kept out of the JSON, where the name already appears under Exception.
        /// </summary>
        [JsonIgnore]
        public string ExceptionName { get { return Exception == null ? null : Exception.Name; } }

        private static int StatusOf(Exception exception)
        {
            // The first matching test wins, so a WebAccessException keeps its own status, e.g.
            // ForbiddenException gives 403.
            if (exception is WebAccessException)
                return ((WebAccessException)exception).Status;
            if (exception is UnauthorizedAccessException)
                return 403;
            // The vault server's "not found" and "access denied", as WebAccessException.ThrowFromCOMException maps them.
            if (exception is System.Runtime.InteropServices.COMException && (uint)((System.Runtime.InteropServices.COMException)exception).ErrorCode == 0x8004000B)
                return 404;
            if (exception is System.Runtime.InteropServices.COMException && (uint)((System.Runtime.InteropServices.COMException)exception).ErrorCode == 0x80070005)
                return 403;
            // Subclasses count too: ArgumentNullException and ArgumentOutOfRangeException also
            // give 400.
            if (exception is ArgumentException || exception is FormatException || exception is JsonException)
                return 400;
            if (exception is NotImplementedException || exception is NotSupportedException)
                return 501;
            return 500;
        }
    }

    public class RESTException
    {
        public string Name { get; set; }
        public string Message { get; set; }
    }
}
