using System;
using System.Collections.Generic;

using CyviRel.Common.Definitions.Identity;
using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Contains a set of metadata-based updates for a present (not destroyed or missing) object.
    /// </summary>
    public class MetadataIndexingResult
        : IndexingResult
    {
        /// <summary>
        /// Neither property has a default, so both are null until assigned.
        /// </summary>
        public ObjIDInfoForMIX Object {get; set; }
    
        public IReadOnlyList<ObjVerDataForMIX> Versions { get ; set ;}
    }
}
