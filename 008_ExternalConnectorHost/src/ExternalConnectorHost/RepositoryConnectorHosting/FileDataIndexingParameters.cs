using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Contains indexing parameters for a file data indexer.
    /// </summary>
    public class FileDataIndexingParameters
        : IndexerParameterBase
    {
        /// <summary>
        /// Indicates that the file data indexer should include all file ids
        /// for each object regardless of what was indexed over the version collection.
        /// </summary>
        internal bool IncludeAllFileIds { get; set; }

        /// <summary>
        /// Objects are equal when RequestedObjects and IncludeAllFileIds match. ControlFlags is not
        /// compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;

            var o = obj as FileDataIndexingParameters;
            if (o == null)
                return false;

            if (this.RequestedObjects != o.RequestedObjects)
                return false;

            if (this.IncludeAllFileIds != o.IncludeAllFileIds)
                return false;

            return true;
        }

        
        public override int GetHashCode()
        {
            unchecked
            {
                // Only IncludeAllFileIds feeds the hash, so objects that are equal always hash
                // alike. Only two hash values can occur.
                return 1 * 23 + this.IncludeAllFileIds.GetHashCode();
            }
        }

    }

    /// <summary>
    /// Fields shared by the indexer parameter types.
    /// </summary>
    public abstract class IndexerParameterBase
    {
        public uint RequestedObjects { get; set; }
        public IndexingRequestFlags ControlFlags { get; set; }
    }
}
