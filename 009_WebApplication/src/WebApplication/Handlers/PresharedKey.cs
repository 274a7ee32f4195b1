using System;
using System.Web;
using PRIVITOR.Utils;

namespace GARTANO
{
    /// <summary>
    /// HTTP Handler for storing or removing the pre-shared key. The supported query string parameters are: noOutput -> does not write message to the output stream.
    /// The supported HTTP headers are: X-PresharedKey -> the actual pre-shared key value. Supports both empty values as well as missing headers. In both cases the pre-shared key is cleared up.
    /// </summary>
    public class SetPresharedKeyHandler : IHttpHandler
    {
        /// <summary>
        /// An empty or missing key deletes the cookie. Any other value is stored in an HttpOnly,
        /// Secure cookie.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            string cookieKey = "gartano-presharedkey";
            // Only the presence of noOutput matters, not its value.
            var suppressOutput = context.Request.QueryString["noOutput"] != null;
            // Sends a P3P compact policy so Internet Explorer accepts the cookie in a third-party
            // context.
            context.Response.AddHeader("P3P", "CP=\"Empty\"");
            var presharedKey = Helper.GetRequestParameter(context, "X-PresharedKey", "presharedKey");

            if (string.IsNullOrEmpty(presharedKey))
            {
                // Empty header means the key is cleared.
                var cleanCookie = new System.Web.HttpCookie(cookieKey, "");
                // A past expiry makes the browser delete the cookie. The flags match those used
                // when setting it.
                cleanCookie.Expires = DateTime.Now.AddDays(-1);
                cleanCookie.Secure = true;
                cleanCookie.HttpOnly = true;
                context.Response.SetCookie(cleanCookie);

                context.Response.ContentType = "text/plain";
                context.Response.Write(suppressOutput ? "" : "The pre-shared key was cleared.");
            }
            else
            {
                // Defaults to 365 days. A failed parse sets the value to 0, which the lower bound
                // then raises, so "abc", "0" and "-5" all give 1 day.
                var expiresInDays = 365;
                var expiresInDaysString = context.Request["expiresInDays"];
                if (!string.IsNullOrEmpty(expiresInDaysString))
                    int.TryParse(expiresInDaysString, out expiresInDays);
                if (expiresInDays < 1)
                    expiresInDays = 1;
                var cookie = new System.Web.HttpCookie(cookieKey, presharedKey);
                cookie.Expires = DateTime.Now.AddDays(expiresInDays);
                cookie.Secure = true;
                cookie.HttpOnly = true;
                context.Response.SetCookie(cookie);

                context.Response.ContentType = "text/plain";
                context.Response.Write(suppressOutput ? "" : "The pre-shared key was set.");
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
