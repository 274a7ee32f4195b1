/*
 * Fixes the master layout at 3 for this page: Page_Load hooks a PreRender handler, and because the
 * page's PreRender runs after the master's Load, the value it sets replaces the one
 * SetConfigurationItems read.
 */
namespace GARTANO
{
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using PRIVITOR;
    using PRIVITOR.Utils;
    using System.Web.Configuration;

    using CyviRel.Web.Service.Structs;
    using PRIVITOR.RestHandlers;
    using System.Security.Principal;
    using System.Data.SqlClient;

    public partial class CustomNavigator : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            this.PreRender += new EventHandler(this.Listing_PreRender);
        }

        private void Listing_PreRender(object sender, EventArgs e)
        {
            ((GARTANOMaster)this.Master).LayOut = 3;
        }
    }
}
