using System;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// CheckFileInfo  Result
    ///     http://wopi.readthedocs.io/projects/wopirest/en/latest/files/CheckFileInfo.html#checkfileinfo
    /// </summary>
    public class CheckFileInfoResponse
    {
        //Required
        public string BaseFileName { get; set; }
        /// <summary>
        /// With default Json.NET naming, these property names are the CheckFileInfo field names, so
        /// renaming a property renames the field the client reads.
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// Size is a long, so files beyond the int range fit.
        /// </summary>
        public long Size { get; set; }
        public string Version { get; set; }
        public string SHA256 { get; set; }

        //Brand-related properties are deprecated. Not worth effort anymore.
        public string BreadcrumbBrandName { get; set; }
        public string BreadcrumbBrandUrl { get; set; }
        public string BreadcrumbFolderName { get; set; }
        public string BreadcrumbFolderUrl { get; set; }
        public string BreadcrumbDocName { get; set; }
        public string BreadcrumbDocUrl { get; set; }

        //Optional
        public bool UserCanWrite { get; set; }
        /// <summary>
        /// Bool properties default to false, so any flag left unset is sent as false. UserCanWrite
        /// and ReadOnly are set independently of each other.
        /// </summary>
        public bool ReadOnly { get; set; }

        //File Locking (May never be implemented by the API)
        public bool SupportsLocks { get; set; }
        public bool SupportsUpdate { get; set; }

        //Security
        /// <summary>
        /// Can there be new files created from this document. Not in edit view so definitely not.
        /// </summary>
        public bool UserCanNotWriteRelative { get; set; }

        //User Metadata -> User tracking (Track changes)
        public string UserFriendlyName { get; set; }
        public string UserId { get; set; }

        //This probably doesn't work. Can practically not do web operations
        public string HostName { get; set; }

        //Definitely do not want to allow this to open external marketplaces
        public bool AllowExternalMarketplace { get; set; }
        /// <summary>
        /// AllowExternalMarketplace above is sent as false unless it is set explicitly.
        /// </summary>
        public string ClientUrl { get; set; }

        public string CloseUrl { get; set; }
        public string DownloadUrl { get; set; }

        public string FileSharingUrl { get; set; }
        public string FileUrl { get; set; }

        //The full editor host page, if it is different from what is returned by GetWopiSrc
        public string HostEditUrl { get; set; }

        //Should be the same as what's in HostViewUrl but will possibly differ for different users
        public string HostEmbeddedEditUrl { get; set; }
        public string HostEmbeddedViewUrl { get; set; }

        //The actual URL for Wopi requests
        public string HostRestUrl { get; set; }

        //Read-only version of the full editor host page
        public string HostViewUrl { get; set; }

        //Useless for helping user edit the file. Go read the terms for yourself
        public string PrivacyUrl { get; set; }
        public string SignoutUrl { get; set; }
        public string TermsOfUseUrl { get; set; }

        //Office Online Capability
        public bool ClosePostMessage { get; set; }
        public bool CloseButtonClosesWindow { get; set; }
        public bool EditModePostMessage { get; set; }
        public bool EditNotificationPostMessage { get; set; }
        public bool FileSharingPostMessage { get; set; }

        //This indicates the origin of PostMessages that should be enabled
        //If FileSharingPostMessage is enabled this will probably also be required
        public string PostMessageOrigin { get; set; }

        //This can be used to disable printing but is not a pre-requisite
        public bool DisablePrint { get; set; }
        //Can it be assured that all the users share the same language which is the whole point of a translation service
        public bool DisableTranslation { get; set; }
        //What is it will probably just crash the viewer
        public string HostAuthenticationId { get; set; }

        /// <summary>
        /// Placed in Admin page to dictate Administrative CRUD permissions
        /// </summary>
        public string HostNotes { get; set; }

        //Will never be implemented but this is a Microsoft specific permission. There is no customer need for having this.
        public string IrmPolicyDescription { get; set; }
        public string IrmPolicyTitle { get; set; }

        //Options are "Office365" and "OfficeOnline"
        public string PresenceProvider { get; set; }
        public string PresenceUserId { get; set; }

        /// <summary>
        /// (Optional) Indicates that the host wants the Office Online viewer to be restricted to only use the UI elements
        /// present in the WebEdit action. This can be overridden by the user through the UI.
        /// </summary>
        public bool RestrictedWebViewOnly { get; set; }

        //Cobalt protocol
        public bool SupportsCobalt { get; set; }

        public bool SupportsFolders { get; set; }

        //Can there be a meeting in the editor. No.
        public string TimeZone { get; set; }
        public bool UserCanAttend { get; set; }
        public bool UserCanPresent { get; set; }

        //License Check if Editing Mode is enabled (0 = false, 1 = true) (Default to 0)
        public bool LicenseCheckForEditIsEnabled { get; set; }
    }
}
