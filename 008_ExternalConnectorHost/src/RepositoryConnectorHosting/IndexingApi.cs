/*
 * Holds the results of indexing an object: a base result that names an object version, and a
 * subtype that adds file information for it.
 */
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public abstract class IndexingResult
    {
        /// <summary>
        /// Gets or sets the object identity.
        /// </summary>
        public CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity ObjectIdentity { get; set; }
    }

    public class FileDataIndexingResult : IndexingResult
    {
        public CyviRel.Common.Types.FileInfoForFIX File { get; set; }
    }
}
