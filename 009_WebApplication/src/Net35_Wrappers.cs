/// HttpHandlerWrapperBase is a class that allows us to exist in both .net 3.5, and .net 4+
using System;
using System.Web;
using System.Web.UI;
using System.Web.Configuration;
using System.Web.Compilation;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Web.Hosting;
using System.Net.Mail;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.UI.WebControls;
using System.Web.Services;
using Microsoft.Reporting.WebForms;

namespace GARTANO.Net35_Wrappers
{
    /// <summary>
    /// Names the System.Web.Extensions 3.5 ScriptResourceHandler by assembly-qualified name, so it
    /// is loaded at run time rather than referenced at compile time.
    /// </summary>
    public class ScriptResourceHandler : HttpHandlerWrapperBase
    {
        public ScriptResourceHandler() : base("System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35")
        {
        }
    }


    /// <summary>
    /// https://weblogs.asp.net/infinitiesloop/the-net-3-5-dilemma-handling-vs-2010-projects-on-a-clean-box
    /// http://stackoverflow.com/questions/244185/how-can-i-wrap-an-httphandler
    /// </summary>
    public abstract class HttpHandlerWrapperBase : IHttpHandler
    {
        /// <summary>
        /// Stays null when loading or casting fails, and the wrapper then does nothing.
        /// </summary>
        readonly IHttpHandler wrappedHandler;

        public HttpHandlerWrapperBase(string handler)
        {
            try
            {
                Match match = Regex.Match(handler, "^(?<typename>[^,]+),(?<assembly>.*)$");
                Assembly assembly = Assembly.Load(match.Groups["assembly"].Value);

                // CreateInstance returns null for an unknown type name, which also leaves the
                // wrapper empty.
                wrappedHandler = (IHttpHandler)assembly.CreateInstance(match.Groups["typename"].Value);
            }
            catch
            {
                // Async runtime may not be installed, in which case we just won't wrap it
                // Handler will just not be available to client code
            }
        }

        public bool IsReusable
        {
            get
            {
                // With nothing wrapped there is no state, so the instance is reported as reusable.
                if (wrappedHandler == null)
                    return true;

                return wrappedHandler.IsReusable;
            }
        }
        public void ProcessRequest(HttpContext context)
        {
            // With nothing wrapped, the request gets no output from this handler.
            if (wrappedHandler != null)
                wrappedHandler.ProcessRequest(context);
        }
    }

    public class ScriptHandlerFactory : HttpHandlerWrapperBase
    {
        /// <summary>
        /// Loads the System.Web.Extensions 3.5 ScriptHandlerFactory by the same name-based route.
        /// </summary>
        public ScriptHandlerFactory() : base("System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35")
        {
        }
    }
}
