using System.Linq;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// Members are not declared in numeric order: 16 to 18 come first but follow EnumerateChildren
    /// (15), so the next free value is 19.
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// Unknown (-1) and None (0) are distinct, and default(RequestType) is None, so an unset
        /// field reads as None, not Unknown.
        /// </summary>
        Unknown = -1,
        ExecuteCellStorageRequest = 16,
        ExecuteCellStorageRelativeRequest = 17,
        /// <summary>
        /// Numbers are explicit and C# accepts duplicate enum values, so a new member must take an
        /// unused number.
        /// </summary>
        Rename = 18,
        /// <summary>
        /// The request could not be identified.
        /// </summary>
        None = 0,
        /// <summary>
        /// The request was for RESTfull API info.
        /// </summary>
        CheckFileInfo = 1,
        /// <summary>
        /// The request was an edit.
        /// </summary>
        PutRelativeFile = 2,
        /// <summary>
        /// The request was for the lock information.
        /// </summary>
        Lock = 3,
        /// <summary>
        /// The request was to unlock the document.
        /// </summary>
        Unlock = 4,
        /// <summary>
        /// The request was to refresh the locking of the document.
        /// </summary>
        RefreshLock = 5,
        /// <summary>
        /// The request was to unlock the document and apply a new file to the document. Used to add images to the document.
        /// </summary>
        UnlockAndRelock = 6,
        /// <summary>
        /// The request was something the plugin will handle but is specific from Cobalt. Ex. adding an image.
        /// </summary>
        ExecuteCobaltRequest = 7,
        /// <summary>
        /// Delete the file.
        /// </summary>
        DeleteFile = 8,
        ReadSecureStore = 9,
        /// <summary>
        /// URL injector, should be used for OWA 2013 and OWA 365
        /// </summary>
        GetRestrictedLink = 10,
        /// <summary>
        /// Used for sharing the documents to outside users
        /// </summary>
        RevokeRestrictedLink = 11,
        /// <summary>
        /// Gets the supported actions and the URL for the iFrame
        /// </summary>
        CheckFolderInfo = 12,
        /// <summary>
        /// Returns the actual stream of the CyviRel file.
        /// </summary>
        GetFile = 13,
        /// <summary>
        /// Updates the actual stream of the CyviRel file
        /// </summary>
        PutFile = 14,
        /// <summary>
        /// for cobalt workspaces, you can enumerateChildren(RootChildren, FolderChildren, ObjectChildren, ViewChildren) 
        /// </summary>
        EnumerateChildren = 15
    }
}
