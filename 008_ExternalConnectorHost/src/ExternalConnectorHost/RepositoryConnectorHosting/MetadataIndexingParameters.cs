using System;

using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Contains the indexing parameters for a metadata indexer.
    /// </summary>
    public class MetadataIndexingParameters
        : IndexerParameterBase
    {
        /// <summary>
        /// The previously-known latest object id or a non-existent number to start a sweep over
        /// all the objects in the repository.
        /// </summary>
        public ObjID LastObjectID { get; set; }

        /// <summary>
        /// Objects are equal when RequestedObjects match and LastObjectID is null on both sides or
        /// equal on both. ControlFlags is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;

            var o = obj as MetadataIndexingParameters;
            if (o == null)
                return false;

            if (this.RequestedObjects != o.RequestedObjects)
                return false;

            var leftParamsAreNull = (this.LastObjectID == null);
            var rightParamsAreNull = (o.LastObjectID == null);

            if (leftParamsAreNull != rightParamsAreNull)
                return false;

            // This is reached only when both IDs are null or both are set. The null check covers
            // the null case.
            if ((this.LastObjectID != null) && !this.LastObjectID.Equals(o.LastObjectID))
                return false;

            return true;
        }

        
        public override int GetHashCode()
        {
            unchecked
            {
                // For example, RequestedObjects 5 with a null LastObjectID gives 5 * 23 + 0 = 115.
                return this.RequestedObjects.GetHashCode() * 23 + (this.LastObjectID is object?this.LastObjectID.GetHashCode():0);
            }
        }
    }
}
