/*
 * Builds a directory transport plugin from a configuration string of the form Type{options}. It
 * loads the assembly CyviRel.TransportPlugin.Type.dll from the executing assembly's directory. It
 * then creates the one type in that assembly that implements IDirectoryTransport, passing the
 * local directory and the options text to its constructor. Any failure is written to the Windows
 * Application event log and rethrown to the caller.
 */
using System.Reflection;
using System.Diagnostics;
using System;
using System.IO;
using System.Linq;

namespace CyviRel.DataTransport
{
	/// <summary>
	/// Used for initiating a transport plugin.
	/// </summary>
    public class TransportInitializer
    {
		/// <summary>
		/// Constructor
		/// </summary>
        public TransportInitializer()
        {
        }

		/// <summary>
		/// Loads the transport plugin.
		/// </summary>
		/// <param name="localDirectory">Local CyviRel Vault directory.</param>
		/// <param name="transportConfiguration">Transport configuration thing.</param>
        public IDirectoryTransport Initialize( string localDirectory, string transportConfiguration )
        {
            try
            {
                // Check arguments
                if( string.IsNullOrWhiteSpace( localDirectory ) )
                {
                    throw new ArgumentNullException( "localDirectory" );
                }

                if( string.IsNullOrWhiteSpace( transportConfiguration ) )
                {
                    throw new ArgumentNullException( "transportConfiguration" );
                }

                // For "Ftp{host=x}" this gives ["Ftp", "host=x}"]. The type is "Ftp" and the
                // options are "host=x". Text after the first '}' is dropped. Without a '{',
                // split[1] throws ArgumentOutOfRangeException, which is logged and rethrown like
                // the other errors.
                var split = transportConfiguration.Split( new char[]{ '{' } ).ToList();

                var transportType = split.First();
                var transportOptions = split[ 1 ].Split( new char[]{ '}' } ).First();

                if( string.IsNullOrWhiteSpace( transportType ) )
                {
                    throw new ArgumentNullException( "transportType" );
                }

                if( string.IsNullOrWhiteSpace( transportOptions ) )
                {
                    throw new ArgumentNullException( "transportOptions" );
                }

                // The plugin type must have a constructor taking (string, string) in this order
                // for Activator.CreateInstance to succeed.
                object[] args = new object[ 2 ];
                args[ 0 ] = localDirectory;
                args[ 1 ] = transportOptions;

                // Load the plugin assembly
                Assembly pluginAssembly;

                try
                {
                    // The plugin is resolved next to the running assembly, not from the current
                    // working directory.
                    pluginAssembly = Assembly.LoadFrom( Path.Combine( Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ), string.Format( "CyviRel.TransportPlugin.{0}.dll", transportType ) ) );
                }
                catch( FileNotFoundException ex )
                {
                    // Only a missing file is turned into this friendlier message; other load
                    // errors propagate unchanged.
                    throw new ApplicationException( string.Format( "Could not load transport plugin \"{0}\", make sure that the plugin name is correct.", string.Format( "CyviRel.TransportPlugin.{0}.dll", transportType ) ), ex );
                }

                // Found a matching type?
                Type principalTransportType = pluginAssembly.GetTypes().SingleOrDefault( obj => obj.GetInterfaces().Contains( typeof( IDirectoryTransport ) ) );
                // SingleOrDefault yields null when no type matches and throws
                // InvalidOperationException when several do.
                if( principalTransportType != null )
                {
                    // Found an implementation, create an instance
                    return ( IDirectoryTransport )Activator.CreateInstance( principalTransportType, args );
                }
                else
                {
                    // Not found
                    throw new ApplicationException( "A transport plugin class library was loaded but it does not contain a class that implements the directory transport interface." );
                }
            }
            catch( Exception ex )
            {
                CreateEventLogErrorEntry( ex );
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

		/// <summary>
		/// Create an error entry into the eventlog.
		/// </summary>
        private void CreateEventLogErrorEntry( Exception ex )
        {
            // Only one level of inner exception is included in the logged text.
            string message = ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace;

            if( ex.InnerException != null )
            {
                message += Environment.NewLine + Environment.NewLine + "Inner exception: " + ex.InnerException.Message + Environment.NewLine + Environment.NewLine + ex.InnerException.StackTrace;
            }

            CreateEventLogErrorEntry( message );
        }

		/// <summary>
		/// Create an error entry into the eventlog.
		/// </summary>
        private void CreateEventLogErrorEntry( string message )
        {
            string logName = "Application";
            string source = "CyviRel Transport Plugin";

            // The source is registered under the Application log the first time it is used. An
            // exception raised here escapes Initialize's catch block in place of the original
            // error.
            if( !EventLog.SourceExists( source ) )
            {
                EventLog.CreateEventSource( source, logName );
            }

            EventLog.WriteEntry( source, message, EventLogEntryType.Error );
        }
    }
}
