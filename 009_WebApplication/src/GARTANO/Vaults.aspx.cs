/*
 * Lets a user who is logged on to the application pick a vault. Without an application logon the
 * request goes to login.aspx with the same query string. With a vault request value, the page logs
 * on to that vault, then redirects to the url query value if it passes IsLocalUrl, and to
 * Default.aspx otherwise. With neither, it adds one link per vault on the connection, each
 * pointing back to this page with vault=GUID added to the current query.
 */
using System;
using System.Web;
using System.Web.UI;
using CyviRel.Web.Service.Structs;
using CyviRelAPI;
using System.Web.UI.WebControls;
using PRIVITOR.Utils;
using MivaLia;

namespace GARTANO
{
    public partial class Vaults : System.Web.UI.Page
    {
        public LogicContext LogicContext { get; protected set; }

        public string Message { get; protected set; }
        public string ErrorMessage { get; protected set; }

        protected System.Web.UI.WebControls.Label username;
        protected System.Web.UI.WebControls.PlaceHolder vaultList;
        
        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = LogicContext.Acquire(this.Context);

            if (!LogicContext.IsLoggedOnToApplication)
            {
                Context.Response.Redirect("login.aspx" + Context.Request.Url.Query);
            }
            else if (Context.Request["vault"] != null)
            {
                LogicContext.LogInToVault(this.Context.Request["vault"]);

                if (!String.IsNullOrEmpty(Context.Request.QueryString["url"]) && IsLocalUrl(Context.Request.QueryString["url"]))
                    Context.Response.Redirect(Context.Request.QueryString["url"]);
                else
                    Context.Response.Redirect("Default.aspx");
            }
            else
            {
                foreach (VaultOnServer vault in LogicContext.Connection.Vaults)
                {
                    string qs = "vault=" + vault.GUID;
                    
                    // Url.Query includes its leading '?'. An empty query gives ?vault=G, and an
                    // existing ?x=1 gives ?x=1&vault=G.
                    if (this.Context.Request.Url.Query == "")
                        qs = "?" + qs;
                    else
                        qs = this.Context.Request.Url.Query + "&" + qs;

                    HyperLink link = new HyperLink
                    {
                        Text = vault.Name,
                        NavigateUrl = qs,
                        Target = "_top"
                    };

                    vaultList.Controls.Add(link);
                }
            }
        }

        private static bool IsLocalUrl(string url)
        {
            // A path of this site: no scheme before the query or anchor, no host.
            return url.Split('?', '#')[0].IndexOf(':') < 0
                && !url.StartsWith("//")
                && !url.StartsWith("/\\")
                && !url.StartsWith("\\");
        }
    }
}
