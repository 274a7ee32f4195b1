/*
 * Loads every share link for the active vault and the object versions they point to, so the page
 * markup can render them. Page_Load first fills the title, version and encoding fields and stops
 * early when active-vault is missing. It then asks the shared-links handler for the links and the
 * object handler for all their versions in a single GetObjects call, and indexes the results by
 * type and ID. Any exception ends the work and puts its message into ShareTitle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using CyviRel.Web.Service;
using PRIVITOR.Utils;
using PRIVITOR.RestHandlers;
using CyviRel.Web.Service.Structs;
using System.Configuration;

namespace GARTANO
{
    public partial class ManageSharedLinks : System.Web.UI.Page
    {
        public string Title = "";
        public string MFVersion = "";
        public string currentUrl = "";
        public string currentVault = "";
        public bool Minified;
        protected bool IsAllCharactersEncodeEnabled;
        /// <summary>
        /// Stays null when active-vault is missing or when GetAllShareLinks fails.
        /// </summary>
        public List<SharedLinkInfo> SharedLinks ;

        public string ShareTitle;

        // Key - objecttype-objectid of shared object.
        // Value - Object details.
        public Dictionary<string, ExtendedObjectVersion> ObjVersionsDetails = new Dictionary<string, ExtendedObjectVersion>();

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                this.currentUrl = System.Web.HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority) + (HttpContext.Current.Request.ApplicationPath == "/" ? HttpContext.Current.Request.ApplicationPath: HttpContext.Current.Request.ApplicationPath+"/");
                var logicContext = MivaLia.LogicContext.Acquire(Context);
                this.Minified = System.Configuration.ConfigurationManager.AppSettings["Minified"] == "true";
                this.MFVersion = System.Configuration.ConfigurationManager.AppSettings["MFVersion"];
                this.Title = MivaLia.LogicContext.Acquire(HttpContext.Current).Options.PageTitleWithVersion;
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EncodeAllCharacters"], out this.IsAllCharactersEncodeEnabled);
                currentVault = Request.QueryString.Get("active-vault");

                if (string.IsNullOrEmpty(currentVault) || string.IsNullOrWhiteSpace(currentVault))
                    return;

                SharedLinksHandlers sharedLinkRESTHandler =  PRIVITOR.RestHandler.Acquire<SharedLinksHandlers>(Context);
                ObjectHandler objectRESTHandler = PRIVITOR.RestHandler.Acquire<ObjectHandler>(Context);

                this.SharedLinks = sharedLinkRESTHandler.GetAllShareLinks();

              
                List<ObjVer> objVersionList = new List<ObjVer>();                

                foreach (SharedLinkInfo link in this.SharedLinks)
                {
                    objVersionList.Add(link.ObjVer);
                }

                ExtendedObjectVersion[] objVersions = objectRESTHandler.GetObjects(objVersionList.ToArray());

                // Keys are 'type-id', e.g. '0-42', with no version, so when two links point to
                // versions of the same object only the first returned version is kept.
                foreach (ExtendedObjectVersion objVer in objVersions)
                {
                    string lookupKey = string.Empty;
                    ObjVer id = objVer.ObjVer;

                    lookupKey = string.Format("{0}-{1}", id.Type, id.ID);

                    if (false == this.ObjVersionsDetails.ContainsKey(lookupKey))
                    {
                        this.ObjVersionsDetails.Add(lookupKey, objVer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in the handlers, ends loading and shows 'Error : '
                // plus the message through ShareTitle; fields set before the failure keep their
                // values.
                this.ShareTitle = "Error : " + ex.Message;
            }
        }
    }
}
