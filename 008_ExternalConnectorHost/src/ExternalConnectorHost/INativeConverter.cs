using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Single conversion point from the native access control entry collection to the common
    /// AccessControlList type.
    /// </summary>
    public interface INativeConverter
    {
        /// <summary>
        /// Converts native MFAPI ACL to MFES ACL.
        /// </summary>
        CyviRel.Common.Types.AccessControlList ToAccessControlList(CyviRel.Common.Types.Acl.AccessControlEntryCollection aceCollection);
    }
}
