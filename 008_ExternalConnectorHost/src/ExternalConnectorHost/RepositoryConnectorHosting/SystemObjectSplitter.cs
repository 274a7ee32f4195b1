/*
 * Splits object ids by repository name so each repository can be queried separately, then merges
 * the answers back into the caller's original order. Each merged answer is also passed to the
 * ObjectTracker. SetTargets must come first: it assigns each id a position and reserves a default
 * result slot. MergeToResults fills those slots and records file information for object-version
 * results. AppendToUnorderedResults instead appends after the reserved slots, with no position
 * lookup and no tracking.
 */
using System;
using System.Collections.Generic;

using CyviRel.Common.Types;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    internal class SystemObjectSplitter<TMFilesId, TMFilesResult>
        where TMFilesId : ObjID
    {
        private ObjectTracker FileTracker { get; set; }

        public Dictionary<string, List<TMFilesId>> TargetIdentities { get; private set; }
            = new Dictionary<string, List<TMFilesId>>();

        public List<TMFilesResult> ResultObjects { get; private set; }
            = new List<TMFilesResult>();

        private Dictionary<TMFilesId, int> resultPositions = new Dictionary<TMFilesId, int>();

        public SystemObjectSplitter(ObjectTracker fileTracker)
        {
            FileTracker = fileTracker;
        }

        /// <summary>
        /// Example: ids 1@r1, 2@r2, 3@r1 give groups r1:[1, 3] and r2:[2] and positions 0, 1, 2. A
        /// repeated id makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void SetTargets(List<TMFilesId> objIDs)
        {
            int objectIndex = 0;

            foreach (var id in objIDs)
            {
                this.resultPositions.Add(id, objectIndex);
                objectIndex += 1;

                var repository = id.RepositoryName;
                List<TMFilesId> identities = null;

                TargetIdentities.TryGetValue(repository, out identities);

                if (identities == null)
                {
                    identities = new List<TMFilesId>();
                    TargetIdentities.Add(repository, identities);
                }

                identities.Add(id);
                ResultObjects.Add(default(TMFilesResult));
            }
        }

        public void MergeToResults(string externalRepository, List<System.Tuple<TMFilesId, TMFilesResult>> subResults)
        {
            foreach (var res in subResults)
            {
                MergeToResults(externalRepository, res.Item1, res.Item2);
            }
        }

        public void MergeToResults(string externalRepository, TMFilesId cyvirelId, TMFilesResult res)
        {
            int index;
            if (this.resultPositions.TryGetValue(cyvirelId, out index))
            {
                // The result is stored before tracking, so if tracking throws, the slot is already
                // filled.
                this.ResultObjects[index] = res;

                TrackObject(externalRepository, res);

                return;
            }
            else
            {
                throw new System.ApplicationException();
            }
        }

        /// <summary>
        /// These results go after every placeholder, so they take no part in the ordering set up by
        /// SetTargets.
        /// </summary>
        public void AppendToUnorderedResults(string externalRepository, IEnumerable<TMFilesResult> subResults)
        {
            this.ResultObjects.AddRange(subResults);
        }

        private void TrackObject(string system, TMFilesResult result)
        {
            // Null results and primitive results such as bool or int carry no files, so they are
            // skipped.
            if ((result == null) || result.GetType().IsPrimitive)
                return;

            if (result is ObjectVersionEx)
            {
                var ove = result as ObjectVersionEx;
               
                this.FileTracker.TrackObject(system, ove);
                return;
            }

            if (result is ExtObjectInfo)
            {
                // For object info, the tracker records its latest object version.
                var ove = (result as ExtObjectInfo).LatestObjectVersionInfo;
               
                this.FileTracker.TrackObject(system, ove);
                return;
            }

            // These result types carry no object versions and are accepted without tracking.
            if ((result is PropertyValueCollection) ||
                    (result is VersionVisibilityCheckResult) ||
                    (result is CyviRel.Common.Types.Acl.AccessControlEntryCollection) ||
                    (result is CyviRel.Common.Types.AccessControlList))
                return;


            // Any other result type makes the merge fail, so a new result type needs a branch here
            // before it can be merged.
            throw new NotImplementedException(string.Format("Object tracking not implemented for {0}", result.GetType()));
        }
    }
}
