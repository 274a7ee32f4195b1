using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Exposes methods to log errors
    /// </summary>
    public static class ProviderErrorReporting
    {
        /// <summary>
        /// P/Invoke into the Win32 event log API. SetLastError keeps the native error code
        /// available through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ReportEvent(
            IntPtr eventLog,
            ushort type,
            ushort category,
            [MarshalAs(UnmanagedType.U4)]
            uint eventId,
            IntPtr userSid,
            ushort numStrings,
            [MarshalAs(UnmanagedType.U4)]
            uint dataSize,
            [MarshalAs(UnmanagedType.LPArray)]
            string[] msg,
            IntPtr data);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern IntPtr RegisterEventSource(string serverName, string sourceName);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeregisterEventSource(IntPtr eventLogHandle);

        /// <summary>
        /// Report a general event to the windows event log.
        /// </summary>
        /// <param name="source">The source (assembly) of the event</param>
        /// <param name="message">The message</param>
        /// <param name="type">The event type</param>
        public static void Report(string source, string message, EventLogEntryType type = EventLogEntryType.Error)
        {
            // The source is only a message prefix, e.g. "Indexer: disk full". The event itself is
            // always logged under "CyviRel".
            var errorStr = source + ": " + message;

            // Throw exceptions in unit test context
            if (UnitTestStatus.Testing)
            {
                // Under unit tests nothing reaches the event log, and warnings throw as well as
                // errors.
                throw new Exception(errorStr);
            }
            // A null server name registers on the local machine. A zero handle means registration
            // failed.
            IntPtr eventLogHandle = RegisterEventSource(null, "CyviRel");
            if (eventLogHandle != IntPtr.Zero)
            {
                try
                {
                    string[] strings = { errorStr };
                    short category = 0; // No category
                    uint event_id = 0xC0002003;
                    // Writes one string with no category, user SID or raw data. If the native
                    // write fails, the managed EventLog API is tried instead, with the message
                    // wrapped in ErrorStrings.EventLogError.
                    if (!ReportEvent(eventLogHandle, (ushort)1, (ushort)category, event_id, IntPtr.Zero, (ushort)1, (uint)0, strings, IntPtr.Zero))
                    {
                        EventLog.WriteEntry("CyviRel", string.Format(ErrorStrings.EventLogError, errorStr), type);
                    }
                }
                finally
                {
                    // The handle is released even if the write or the fallback throws.
                    DeregisterEventSource(eventLogHandle);
                }
            }
            else
            {
                // Registration failed, so the managed EventLog API is used directly.
                EventLog.WriteEntry("CyviRel", string.Format(ErrorStrings.EventLogError, errorStr), type);
            }
        }

        /// <summary>
        /// Report an error to the windows event log.
        /// </summary>
        /// <param name="source">The source (assembly) of the error</param>
        /// <param name="message">The error message</param>
        public static void ReportError(string source, string message)
        {
            Report(source, message, EventLogEntryType.Error);
        }

        /// <summary>
        /// Report a warning to the windows event log
        /// </summary>
        /// <param name="source">The source (assembly) of the warning</param>
        /// <param name="message">The warning message</param>
        public static void ReportWarning(string source, string message)
        {
            Report(source, message, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Reports an exception through <see cref="IServerVaultDataAccess.ReportException(string, Exception, bool)"/>.
        /// </summary>
        /// <param name="contextName">The context name for the report to be used.</param>
        /// <param name="ex">Exception object that was the cause for the error.</param>
        /// <param name="serverVaultDataAccess">An instance of server vault data access.</param>
        public static void ReportError(string contextName, Exception ex, IServerVaultDataAccess serverVaultDataAccess)
        {
            // This overload and the next go to the server's exception reporting, not the Windows
            // event log.
            serverVaultDataAccess.ReportException(contextName, ex, false);
        }

        /// <summary>
        /// Executes the given function and reports any errors in execution an exception through <see cref="IServerVaultDataAccess.ReportException(string, Exception, bool)"/>.
        /// </summary>
        /// <param name="contextName">The context name for the report to be used.</param>
        /// <param name="function">The function to execute.</param>
        /// <param name="serverVaultDataAccess">An instance of server vault data access.</param>
        public static void ReportError(string contextName, Action function, IServerVaultDataAccess serverVaultDataAccess)
        {
            try
            {
                // Any exception from function is reported and swallowed, so the caller cannot tell
                // that it failed.
                function();
            }
            catch (Exception ex)
            {
                ReportError(contextName, ex, serverVaultDataAccess);
            }
        }
    }
}
