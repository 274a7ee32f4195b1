/*
 * Sets the master page layout for the search listing view. Page_Load hooks a PreRender handler,
 * which casts the master to GARTANOMaster and assigns LayOut 5 just before rendering.
 */
using System;
using System.Linq.Expressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Web.Script.Serialization;
using CyviRel.Web.Service.Structs;
using PRIVITOR.RestHandlers;
using CyviRelAPI;

namespace GARTANO
{
    public partial class SearchListing : System.Web.UI.Page
    {
       

        protected void Page_Load(object sender, EventArgs e)
        {
            
            this.PreRender += new EventHandler(Listing_PreRender);
        }
        private void Listing_PreRender(object sender, System.EventArgs e)
        {
            ((GARTANOMaster)this.Master).LayOut = 5;

        }
    }
}
