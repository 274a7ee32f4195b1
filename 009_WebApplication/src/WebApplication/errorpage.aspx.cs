/*
 * Shows the error that another request left in Session["error"], such as the Link handler, and
 * then clears it so it appears only once. An Exception other than WebAccessException is logged
 * with a new GUID reference, and the visitor sees its message plus only that reference; a
 * WebAccessException shows its message with empty details, and any other value is shown as text.
 * Without a stored error, the page shows the localized SessionNotEstablished text.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CyviRel.Web.Service;
using PRIVITOR.Utils;
using System.Diagnostics;
using System.Web.SessionState;

namespace GARTANO
{
    public partial class ErrorPage : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Session["error"] != null)
            {
                Exception ex;
                var errorDetails = Session["error"].ToString();
                if (Session["error"] is Exception)
                {
                    ex = Session["error"] as Exception;

                    Guid guid = System.Guid.NewGuid();
                    var errorInfo = string.Empty;
                    if (!(ex is WebAccessException))
                    {
                        errorInfo = I18n.GetString("Alerts.ErrorReference") + " " + guid.ToString();
                        Helper.WriteToApplicationLog(string.Format("Exception in DocVault Web:\n\n{0}\n\n", errorInfo) + ex, EventLogEntryType.Error, true, errorInfo);
                    }
                    message.InnerText = ex.Message;
                    errorDetails = errorInfo;
                }

                errorDiv.InnerText = errorDetails;
                Session["error"] = null;
            }
            else
                errorDiv.InnerText = I18n.GetString("SessionNotEstablished");
        }
        
    }
}
