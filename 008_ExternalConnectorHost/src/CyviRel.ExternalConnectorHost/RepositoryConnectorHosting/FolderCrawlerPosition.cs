using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    [DataContract]
    public partial class FolderCrawlerPosition
    {
        [DataMember(IsRequired = false, Name = "createdAtUtc")]
        public DateTime CreatedAtUtc { get; set; }

        /// <summary>
        /// Stack of the folders. (Serialization requires array.)
        /// </summary>
        [DataMember(IsRequired = false, Name = "folders")]
        public FolderIdentity[] Folders { get; set; }

        /// <summary>
        /// Remaining objects in folder.
        /// Filled only if object retrieval needs to be continued.
        /// </summary>
        [DataMember(IsRequired = false, Name = "objects")]
        public ObjectVersionIdentity[] Objects { get; set; }

        /// <summary>
        /// The UTC point-in-time at which crawling started.
        /// This will be old for ongoing crawls.
        /// </summary>
        [DataMember(IsRequired = false, Name = "crawlingStartedUtc")]
        public DateTime CrawlingStartedUtc { get; set; }

		/// <summary>
		/// The UTC point-in-time at which the previous crawl started.
		/// </summary>
		[DataMember(IsRequired = false, Name = "previousCrawlingStartedUtc")]
        public DateTime? PreviousCrawlingStartedUtc { get; set; }

		/// <summary>
		/// The UTC point in-time at which the previous new object check started.
		/// </summary>
		[DataMember(IsRequired = false, Name = "previousNewObjectCheckStartedUtc")]
        public DateTime? PreviousNewObjectCheckStartedUtc { get; set; }

		/// <summary>
		/// The UTC point-in-time at which crawling was completed.
		/// </summary>
		[DataMember(IsRequired = false, Name = "crawlingCompletedUtc")]
        public DateTime? CrawlingCompletedUtc { get; set; }

        internal Stack<FolderIdentity> GetFoldersAsStack()
        {
            // Pushing in array order leaves the last array element on top, so it is popped first;
            // for example, [a, b, c] pops c, then b, then a.
            var s = new Stack<FolderIdentity>(Folders.Length);
            foreach (var f in Folders) s.Push(f);
            return s;
        }

        internal Queue<ObjectVersionIdentity> GetObjectsAsQueue()
        {
            // Objects is filled only when object retrieval continues, so null yields an empty
            // queue.
            if (Objects == null)
                return new Queue<ObjectVersionIdentity>();
            var s = new Queue<ObjectVersionIdentity>(Objects.Length);
            // The queue keeps array order, so the first element is dequeued first.
            foreach (var f in Objects) s.Enqueue(f);
            return s;
        }

        /// <summary>
        /// Equality covers only the crawl start time, the folders and the remaining objects.
        /// CreatedAtUtc and the previous and completed timestamps are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as FolderCrawlerPosition;
            if (other == null)
                return false;
            if (object.ReferenceEquals(this, other))
                return true;
            if (this.CrawlingStartedUtc != other.CrawlingStartedUtc)
                return false;
            if (this.Folders.Length != other.Folders.Length)
                return false;
            if (!this.Folders.SequenceEqual(other.Folders))
                return false;
            // Null and empty Objects count as equal, which matches the hash using 0 for both.
            var o1 = this.Objects ?? new ObjectVersionIdentity[0];
            var o2 = other.Objects ?? new ObjectVersionIdentity[0];
            if (o1.Length != o2.Length)
                return false;
            if (!o1.SequenceEqual(o2))
                return false;
            return true;
        }

        /// <summary>
        /// Uses only the start time and the two counts, so positions that are equal under Equals
        /// always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = this.CrawlingStartedUtc.GetHashCode();
            hash = hash * 127 + Folders.Length;
            hash = hash * 127 + (Objects?.Length ?? 0);
            return hash;
        }
    }
}
