/*
 * Data-contract snapshot of a RepositoryCrawler: the active phase, each sub-crawler's position
 * string, and the changed and removed objects still pending. Every member is optional and is
 * serialized under a lowercase name.
 */
using CyviRel.Common.Types;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    [DataContract]
    public class RepositoryCrawlerPosition
    {
        [DataMember(IsRequired = false, Name = "type")]
        public CrawlerType Type { get; set; }

        [DataMember(IsRequired = false, Name = "deltaCrawlerPosition")]
        public string DeltaCrawlerPosition { get; set; }

        /// <summary>
        /// Serialized as fullCrawlerPosition; RepositoryCrawler stores its full-crawler position
        /// here.
        /// </summary>
        [DataMember(IsRequired = false, Name = "fullCrawlerPosition")]
        public string FolderCrawlerPosition { get; set; }

        [DataMember(IsRequired = false, Name = "changedObjects")]
        public List<ObjVer> ChangedObjects { get; set; }

        [DataMember(IsRequired = false, Name = "removedObjects")]
        public List<ObjID> RemovedObjects { get; set; }

        public enum CrawlerType
        {
            [EnumMember(Value = "fullCrawler")]
            FullCrawler,
            [EnumMember(Value = "delta")]
            Delta,
        }
    }
}
