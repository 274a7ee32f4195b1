/*
 * Runs inside a separate application domain and, as a MarshalByRefObject, is called by reference
 * from the host domain. Initialize sets up the system call contexts, stores the shared exception
 * storage and sponsors its remoting lease. After RegisterEvents, each first-chance exception in
 * this domain is binary-serialized into that storage, so the host can read the last exception
 * across the domain boundary. RegisterEvents only records anything once Initialize has set the
 * storage; before that, the writes fail and are swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using CyviRel.Common.Types;

using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Intelligence;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    public class RemoteHost : MarshalByRefObject
    {
        public CrossDomainExceptionStorage ExceptionStorage { get; protected set; }

        public void RegisterEvents()
        {
            AppDomain.CurrentDomain.FirstChanceException += SerializeLastException;
        }

        /// <summary>
        /// Per-thread guard: serializing can itself throw and raise new first-chance events, and
        /// this flag stops those from re-entering the handler.
        /// </summary>
        public ThreadLocal<bool> SerializingLastException { get; set; } = new ThreadLocal<bool>(() => false);

        private void SerializeLastException(object sender, FirstChanceExceptionEventArgs eventArgs)
        {
            try
            {
                if (SerializingLastException.Value)
                {
                    return;
                }

                SerializingLastException.Value = true;
                try
                {
                    var streamingContext = new StreamingContext(StreamingContextStates.CrossAppDomain);
                    var serializer = new BinaryFormatter(null, streamingContext);
                    var memoryStream = new MemoryStream();
                    serializer.Serialize(memoryStream, eventArgs.Exception);
                    memoryStream.Position = 0;
                    ExceptionStorage.Set(memoryStream.ToArray());
                }
                catch
                {
                    // If the exception cannot be serialized, null is stored, so the storage never
                    // keeps an older exception in its place.
                    ExceptionStorage.Set(null);
                }
                finally
                {
                    // Reset in finally so later exceptions on this thread are recorded again.
                    SerializingLastException.Value = false;
                }
            }
            catch
            {
                // Do not route exceptions from this method, since it can be run by the FirstChanceException subscription on first chance exception events
            }
        }

        internal IApplication CreateAndInitializeApplication(string appInfoAssemblyPath, string appInfoApplicationClassName, IApplicationContext applicationContext, OperationContext operationContext)
        {
            // The assembly is loaded by path into this domain; if the class name is not found,
            // CreateInstance returns null and the Initialize call then throws.
            var application = (IApplication)Assembly.LoadFrom(appInfoAssemblyPath).CreateInstance(appInfoApplicationClassName);
            application.Initialize(operationContext, applicationContext);
            return application;
        }

        internal void Initialize(CallInformation[] systemUsers, IServerVaultDataAccess serverVaultDataAccess, CrossDomainExceptionStorage exceptionStorage)
        {
            CallContext.InitializeSystemContexts(systemUsers, serverVaultDataAccess);
            this.ExceptionStorage = exceptionStorage;
            // Keeps the storage's remoting lease renewed so it stays reachable while this host
            // uses it.
            Sponsor.Register(this.ExceptionStorage);
            // ServicePointManager settings are per domain, so this raises the concurrent
            // connection limit per endpoint to 100 only here.
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        private Sponsor Sponsor { get; } = new Sponsor();
    }
}
