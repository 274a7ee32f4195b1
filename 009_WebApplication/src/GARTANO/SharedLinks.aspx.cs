/*
 * Prepares the public page for a shared file link. Page_Load reads the accesskey and VaultGUID
 * query values, checks and normalizes them, and asks the SharedLinksPublicHandlers REST handler
 * for the file's info. It then fills the public fields that the page reads: the relative REST
 * content and info URLs, the display title and extension, and canDownload. Any failure along the
 * way is logged, and ErrorMessage is set to the localized invalid-link text, so the page shows
 * either file details or that message.
 */
using System;
using System.Configuration;
using System.Net.Mime;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using PRIVITOR.RestHandlers;
using PRIVITOR.Utils;
using CyviRel.Web.Service.Structs;

namespace GARTANO
{
    public partial class SharedLinks : System.Web.UI.Page
    {
        public bool Minified = false;
        public String ShareTitle;
        public bool canDownload = false;
        public bool canPreview = false;
        public String Extension = "";
        public SharedFileInfo sharedFileInfo = null;
        public String ErrorMessage = "";
        public String MFVersion = "";
        public String currentUrl = "";
        public String fileDowloadUrl = "";
        public String fileInfoUrl = "";
        public String SharedLinkInvalid = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            // Loaded before the try, so the catch block has the message ready to assign.
            SharedLinkInvalid = CyviRel.Web.Service.I18n.GetString("SharedLinkInvalid");
            try
            {
                currentUrl = "REST/";
                Minified = ConfigurationManager.AppSettings["Minified"] == "true";
                MFVersion = ConfigurationManager.AppSettings["MFVersion"];
                Title = MivaLia.Options.Default.PageTitleWithVersion;
                
                string accessKey = Request.QueryString.Get("accesskey");
                string vaultGUID = Request.QueryString.Get("VaultGUID");

                // A key that HTML encoding would alter, for example one holding < or &, is
                // rejected before it is used in URLs.
                if (accessKey != HttpUtility.HtmlEncode(accessKey))
                {
                    throw new Exception("Invalid access key: " + accessKey);
                }

                Guid gData;
                if (!String.IsNullOrEmpty(vaultGUID))
                {
                    // Guid.ToString() gives the hyphenated form without braces, so input with or
                    // without braces comes out as lowercase 8-4-4-4-12 hex. The next two lines
                    // then wrap it in braces.
                    if (Guid.TryParse(vaultGUID, out gData))
                        vaultGUID = gData.ToString();
                    else    
                        throw new Exception("Invalid vault GUID given: " + vaultGUID);
                }
                else
                {
                    throw new Exception("Invalid vault GUID given: " + vaultGUID);
                }

                if (!vaultGUID.StartsWith("{")) vaultGUID = "{" + vaultGUID; 
                if (!vaultGUID.EndsWith("}")) vaultGUID = vaultGUID + "}"; 

                SharedLinksPublicHandlers obj = PRIVITOR.RestHandler.Acquire<SharedLinksPublicHandlers>(Context);
                ObjectHandler objObject = PRIVITOR.RestHandler.Acquire<ObjectHandler>(Context);

                // A key that is empty or whitespace reaches the else branch, which throws into the
                // same catch and shows the same message.
                if (!String.IsNullOrWhiteSpace(accessKey) && !String.IsNullOrWhiteSpace(vaultGUID))
                {
                    SharedFileInfo fileInfo = obj.GetSharedFileInfo(vaultGUID, accessKey);

                    // Both parts are URL-encoded, so the GUID's braces are escaped in the path.
                    // The result is relative, shaped like REST/sharedlinks/<encoded guid>/<encoded
                    // key>/content.
                    fileDowloadUrl = currentUrl + "sharedlinks/" + Helper.UrlEncode(vaultGUID) + "/" + Helper.UrlEncode(accessKey) + "/content";
                    fileInfoUrl = currentUrl + "sharedlinks/" + Helper.UrlEncode(vaultGUID) + "/" + Helper.UrlEncode(accessKey) + "/sharedfileinfo";
                    Extension = fileInfo.Extension;
                    ShareTitle = fileInfo.Title;
                    // A title Report with extension pdf shows as Report.pdf; an empty extension
                    // leaves the bare title.
                    if (!String.IsNullOrEmpty(fileInfo.Extension))
                    {
                        ShareTitle = String.Format("{0}.{1}", ShareTitle, fileInfo.Extension);
                    }
                    canDownload = true;
                }
                else
                {
                    throw new Exception(String.Format("Invalid link access key {0} or vault GUID {1}.", accessKey, vaultGUID));
                }
            }
            catch (Exception ee)
            {
                // Logged at Information level. The visitor sees only the generic localized
                // message, not the exception text.
                Helper.WriteToApplicationLog(Helper.FormatExceptionDetailsForEventLog(ee), System.Diagnostics.EventLogEntryType.Information, true);
                ErrorMessage = SharedLinkInvalid;
            }
        }
    }
}
