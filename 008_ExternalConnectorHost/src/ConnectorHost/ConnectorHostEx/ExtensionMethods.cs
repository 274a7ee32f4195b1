/*
 * Turns either a search hit or a versioned object with properties into a lazily produced sequence
 * of FileInfoForFIX records, one per file the object holds. Both overloads work the same way: they
 * build one collection of file IDs, then yield a record for each file that points to that
 * collection. The search-hit overload carries the hit's score and wraps the hit in a new
 * ObjectVersionExWithProperties with an empty property collection and a minimal indexing time. The
 * object overload passes its item through as is, with a zero score and the indexing time the
 * caller gives.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Common.Definitions.Identity;
using Microsoft.Win32;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using System.Net.Http;
using CyviRel.ExternalConnectorHost.TerminologyProviderHosting;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Extension methods for intelligence service extension methods
    /// </summary>
    static class ExtensionMethods
    {
        /// <summary>
        /// Gets a search results item as FIX fileinfo
        /// </summary>
        /// <param name="item">The search result.</param>
        /// <param name="destroyed">Whether it is destroyed or no.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <returns></returns>
        internal static System.Collections.Generic.IEnumerable<FileInfoForFIX> GetAsFileInfoForFIX(this CyviRel.Common.Types.SearchResultsItem item, bool destroyed, LogicalTimestamp timestamp, bool includeAllFileIds)
        {
            // When includeAllFileIds is true, every record gets the IDs of all the object's files;
            // for example, an object with files 7 and 9 gives both records AllFiles = {7, 9}.
            // Otherwise each record gets an empty collection. The collection is built once, before
            // the loop.
            var fileIds = includeAllFileIds
                ? new FileIdCollection(item.Files.Select(f => f.FileVersion.FileId).ToList())
                : new FileIdCollection();

            // Iterate over files which the object has. 

            foreach (var file in item.Files)
            {
                // Create a connector based file info.
                FileInfoForFIX fileInfo = new FileInfoForFIX()
                {
                    ObjFileVersion = new ObjFileVer(item.ObjectLevelInfo.ObjID, file.FileVersion),
                    Destroyed = destroyed,
                    OldestExtension = file.Extension,
                    RelativeRelevanceScore = (float)item.Score,
                    LogicalSize = file.LogicalSize,
                    AllFiles = fileIds,
                    LogicalVersion = timestamp,
                    ObjectData = new ObjectVersionExWithProperties(item, new PropertyValueCollection(), null),
                    LastModifiedForIndexing = DateTime.MinValue
                };

                // Because of yield, nothing runs until the caller enumerates the sequence, and
                // each new enumeration runs the body again. An object with no files yields
                // nothing.
                yield return fileInfo;
            }
        }

        /// <summary>
        /// Unlike the search-hit overload, the records keep the given item itself as ObjectData and
        /// score zero. They take changeTimeForIndexing as LastModifiedForIndexing instead of
        /// DateTime.MinValue.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<FileInfoForFIX> GetAsFileInfoForFIX(this ObjectVersionExWithProperties item, bool destroyed, LogicalTimestamp timestamp, bool includeAllFileIds, DateTime changeTimeForIndexing)
        {
            // Same rule as in the other overload: the records list all file IDs only when
            // includeAllFileIds is set.
            var fileIds = includeAllFileIds
                ? new FileIdCollection(item.Files.Select(f => f.FileVersion.FileId).ToList())
                : new FileIdCollection();

            // Iterate over files which the object has. 

            foreach (var file in item.Files)
            {
                // Create a connector based file info.
                FileInfoForFIX fileInfo = new FileInfoForFIX()
                {
                    ObjFileVersion = new ObjFileVer(item.ObjectLevelInfo.ObjID, file.FileVersion),
                    Destroyed = destroyed,
                    OldestExtension = file.Extension,
                    RelativeRelevanceScore = 0,
                    LogicalSize = file.LogicalSize,
                    AllFiles = fileIds,
                    LogicalVersion = timestamp,
                    ObjectData = item,
                    LastModifiedForIndexing = changeTimeForIndexing
                };

                // Records are produced one at a time as the caller moves through the sequence.
                yield return fileInfo;
            }
        }
    }
}
