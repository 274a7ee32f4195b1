using System;
using System.Web;
using System.Web.SessionState;
using PRIVITOR;

namespace GARTANO
{
    /// <summary>
    /// This handler handles all intermediate requests. The request URL should be of the form: ~/PRIVITORRestHandler.ashx?restPath=/relativeUrl/foo/bar
    /// </summary>
    public class PRIVITORRestHandler : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // restPath takes precedence. Otherwise the path after "~/REST/" is used, so
            // "~/REST/objects/1" becomes "/objects/1".
            string REQUEST_URL = "/" + (context.Request["restPath"] ?? context.Request.AppRelativeCurrentExecutionFilePath.Substring("~/REST/".Length));
            // Problem: sometimes there is the trailing ".aspx" (a handler in some situations) which cannot be used.
            // In those cases we remove the part and continue with URL.
            if (REQUEST_URL.EndsWith(".aspx"))
                REQUEST_URL = REQUEST_URL.Substring(0, REQUEST_URL.LastIndexOf('.'));

            // The handler is chosen by both the path and the HTTP method.
            var handlerInfo = RestHandlerFactory.GetRestHandlerInfo(REQUEST_URL, context.Request.HttpMethod, context);
            handlerInfo.ProcessRequest(context);
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }
}
