using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Denotes whether an operation should fail in the case that one of the values
    /// tried was not found from the repository (for instance a value list item by given id) or
    /// whether the error should be ignored.
    /// </summary>
    enum MissingValues
    {
        /// <summary>
        /// Fail is the zero value, so an unset MissingValues fails on missing items.
        /// </summary>
        Fail,
        Ignore
    }
}
