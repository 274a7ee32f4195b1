/*
 * Turns download query parameters into a server-side path to openfile.aspx, and runs when Link
 * dispatches action=download. generateRedirectlink reads every parameter, requires a vault, then
 * appends the object part, the file part and the version in that order. When a required parameter
 * is absent it throws a HyperlinkException naming it, and doRedirect in the base class transfers
 * to the finished path.
 */
namespace GARTANO
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Web;

    public class DownloadFile : Hyperlink
    {
        string vault;
        string action;
        string objectID;
        string objectType;
        string objectVersion;
        string fileID;
        public static string ShowOpenDialog;

        /// <summary>
        /// These formats are appended in sequence, e.g. vault {AB}, objectType 0, objectID 5,
        /// fileID 7 and no version give ~/openfile.aspx?V=AB/object/0/5/7/-1.
        /// </summary>
        public static string vaultFormat = "?V={0}";
        public static string objectIDFormat = "/object/{0}/{1}";
        public static string objectGUIDFormat = "/object/{0}";
        public static string fileGuIDFormat = "/file/{0}";

        public static string versionOrFileIDFormat = "/{0}";

        string objectGUID;
        string fileGUID;

        //Properties
        public override string RedirectLink
        {
            get
            {
                return hyperlinkConstants.DownloadURL;
            }
        }

        /// <summary>
        /// Removes the braces, e.g. {AB} becomes AB.
        /// </summary>
        string objectGUIDStripped
        {
            get
            {
                return objectGUID.ToString().Replace("{", "").Replace("}", "");
            }
        }

        string vaultGUIDStripped
        {
            get
            {
                return vault.ToString().Replace("{", "").Replace("}", "");
            }
        }

        string fileGUIDStripped
        {
            get
            {
                return fileGUID.ToString().Replace("{", "").Replace("}", "");
            }
        }

        public DownloadFile()
        {
            var queryString = HttpContext.Current.Request.QueryString;
        }

        public override string generateRedirectlink()
        {
            //Get Parameters.
            action = getParameter(hyperlinkConstants.Action);
            vault = getParameter(hyperlinkConstants.Vault);
            objectID = getParameter(hyperlinkConstants.ObjectID);
            objectType = getParameter(hyperlinkConstants.ObjectType);
            objectVersion = getParameter(hyperlinkConstants.ObjectVersion);
            fileID = getParameter(hyperlinkConstants.FileID);
            objectGUID = getParameter(hyperlinkConstants.ObjectGUID);
            fileGUID = getParameter(hyperlinkConstants.FileGUID);
            ShowOpenDialog = getParameter(hyperlinkConstants.ShowOpenDialog);

            var builder = new StringBuilder(RedirectLink);

            // hasValidVault checks presence only, so an empty vault value still passes and yields
            // ?V=.
            if (!hasValidVault)
                throw getHyperlinkException(hyperlinkConstants.Vault);

            builder.Append(string.Format(vaultFormat, vaultGUIDStripped));

            // A GUID takes precedence over type and ID. objectIDFormat has only two placeholders,
            // so objectVersion is not written here; it is appended at the end.
            if (!string.IsNullOrEmpty(objectGUID))
                builder.Append(string.Format(objectGUIDFormat, objectGUIDStripped));
            else if (!string.IsNullOrEmpty(objectID) && !string.IsNullOrEmpty(objectType))
                builder.Append(string.Format(objectIDFormat, objectType, objectID, objectVersion));
            else
            {
                throw getHyperlinkException(hyperlinkConstants.ObjectGUID + "/" + hyperlinkConstants.ObjectID
                                                                    + ", " + hyperlinkConstants.ObjectType);
            }

            // The file part follows the same precedence: fileGUID before fileID, and one of them
            // is required.
            if (!string.IsNullOrEmpty(fileGUID))
                builder.Append(string.Format(fileGuIDFormat, fileGUIDStripped));
            else if (!string.IsNullOrEmpty(fileID))
                builder.Append(string.Format(versionOrFileIDFormat, fileID));
            else
                throw getHyperlinkException(hyperlinkConstants.FileGUID + "/" + hyperlinkConstants.FileID);

            // -1 is just the Most Recent ObjectVersion.So its not required for that.
            if (string.IsNullOrEmpty(objectVersion))
                objectVersion = hyperlinkConstants.LatestObjectVersion;

            builder.Append(string.Format(versionOrFileIDFormat, objectVersion));

            // Appended with '&' because the vault part has already opened the query with '?'.
            if (!string.IsNullOrEmpty(ShowOpenDialog))
                builder.Append("&showopendialog=" + ShowOpenDialog);

            return builder.ToString();
        }
    }
}
