/*
 * Handles hyperlink requests: it reads the action query parameter, creates the Hyperlink subclass
 * registered for it and lets that subclass transfer to its target. Failures are stored in
 * Session["error"] and the request moves to the error page. HttpExceptions are wrapped in
 * WebAccessException, which ErrorPage shows without logging a reference, while other exceptions
 * are logged there.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace GARTANO
{
    public class Link : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                performAction();
            }
            catch (HttpException httpException)
            {
                HttpContext.Current.Session["error"] = new PRIVITOR.Utils.WebAccessException(httpException.Message, httpException);
                HttpContext.Current.Server.Transfer(hyperlinkConstants.ErrorPage);
            }
            catch (Exception exception) when (!(exception is System.Threading.ThreadAbortException)) // Server.Transfer ends the request by aborting the thread
            {
                HttpContext.Current.Session["error"] = exception;
                HttpContext.Current.Server.Transfer(hyperlinkConstants.ErrorPage);
            }
        }

        /// <summary>
        /// The action is lowercased before lookup, e.g. Download maps to GARTANO.DownloadFile,
        /// which is created through its parameterless constructor; an unknown or missing action
        /// throws a HyperlinkException.
        /// </summary>
        private void performAction()
        {
            //Read the requested Action, by GARTANO User.

            var action = (HttpContext.Current.Request.QueryString[hyperlinkConstants.Action] ?? string.Empty).ToLower();

            //If the action is a Valid GARTANO Action, perform it.

            if (hyperlinkConstants.Actions.ContainsKey(action))
            {
                ((Hyperlink)Activator.CreateInstance(Type.GetType(hyperlinkConstants.Actions[action]))).doRedirect();
            }
            else
            {
                throw Hyperlink.getHyperlinkException(hyperlinkConstants.Action);
            }
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }

}
