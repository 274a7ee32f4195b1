/*
 * Hooks PreRender to set the master's LayOut to 4, after the master's Load has already applied
 * settings and query overrides.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace GARTANO
{
    public partial class ManageListing : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            this.PreRender += new EventHandler(Listing_PreRender);
        }

        private void Listing_PreRender(object sender, EventArgs e)
        {
            ((GARTANOMaster)this.Master).LayOut = 4;
        }
    }
}
