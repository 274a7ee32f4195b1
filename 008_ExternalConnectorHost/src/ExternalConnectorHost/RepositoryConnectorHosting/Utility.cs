using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Denotes whether location is required, i.e., not an empty string.
    /// </summary>
    public enum LocationRequired
    {
        /// <summary>
        /// No is the zero value, so default(LocationRequired) accepts an empty location.
        /// </summary>
        No,
        Yes,
    }

}
