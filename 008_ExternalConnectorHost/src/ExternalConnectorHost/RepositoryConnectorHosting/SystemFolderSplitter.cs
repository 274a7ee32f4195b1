/*
 * Splits an ordered list of external repository ids into per-repository groups so each repository
 * can be queried on its own. The answers are then put back into the original order. SetTargets
 * must run first: it records each id's position and reserves a default slot in ResultObjects, and
 * MergeToResults later fills the slot for each returned id.
 */
using System.Collections.Generic;

using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class SystemFolderSplitter<TMFilesResult>
	{
		public Dictionary<string, List<ExternalRepositoryID>> TargetIdentities { get; private set; }
			= new Dictionary<string, List<ExternalRepositoryID>>();

		public List<TMFilesResult> ResultObjects { get; private set; }
			= new List<TMFilesResult>();

		private Dictionary<ExternalRepositoryID, int> resultPositions = new Dictionary<ExternalRepositoryID, int>();

		public SystemFolderSplitter()
		{
		}

		/// <summary>
		/// Example: ids A@r1, B@r2, C@r1 give TargetIdentities r1:[A, C] and r2:[B], positions A=0,
		/// B=1, C=2, and three default results. A repeated id makes Dictionary.Add throw
		/// ArgumentException.
		/// </summary>
		public void SetTargets(List<ExternalRepositoryID> ids)
		{
			int objectIndex = 0;

			foreach (var id in ids)
			{
				this.resultPositions.Add(id, objectIndex);
				objectIndex += 1;

				var repository = id.RepositoryName;
				List<ExternalRepositoryID> identities = null;

				TargetIdentities.TryGetValue(repository, out identities);

				if (identities == null)
				{
					identities = new List<ExternalRepositoryID>();
					TargetIdentities.Add(repository, identities);
				}

				identities.Add(id);
				ResultObjects.Add(default(TMFilesResult));
			}
		}

		public void MergeToResults(List<System.Tuple<ExternalRepositoryID, TMFilesResult>> subResults)
		{
			foreach (var res in subResults)
			{
				MergeToResults(res.Item1, res.Item2);
			}
		}

		/// <summary>
		/// Overwrites the slot reserved for the id; an id that SetTargets never saw throws
		/// ApplicationException, so a caller cannot add results that were not asked for.
		/// </summary>
		public void MergeToResults(ExternalRepositoryID cyvirelId, TMFilesResult result)
		{
			int index;
			if (this.resultPositions.TryGetValue(cyvirelId, out index))
			{
				this.ResultObjects[index] = result;
				return;
			}
			else
			{
				throw new System.ApplicationException();
			}
		}
	}
}
