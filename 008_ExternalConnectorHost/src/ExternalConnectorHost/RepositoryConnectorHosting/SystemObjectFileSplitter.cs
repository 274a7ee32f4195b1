/*
 * Groups requested file versions by the repository name of the object they belong to, so each
 * repository can be asked separately. Each answer is written back into the slot of the original
 * request order. SetTargets has to be called before any merge, because it assigns the positions
 * and fills ResultObjects with default placeholders.
 */
using System.Collections.Generic;
using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class SystemObjectFileSplitter<TMFilesResult>
	{
		public Dictionary<string, List<ObjFileVer>> TargetIdentities { get; private set; }
			= new Dictionary<string, List<ObjFileVer>>();

		public List<TMFilesResult> ResultObjects { get; private set; }
			= new List<TMFilesResult>();

		private Dictionary<ObjFileVer, int> resultPositions = new Dictionary<ObjFileVer, int>();

		public SystemObjectFileSplitter()
		{
			
		}

		/// <summary>
		/// Positions follow the list order, and order is kept within each repository group. A file
		/// version listed twice makes Dictionary.Add throw ArgumentException.
		/// </summary>
		public void SetTargets(List<ObjFileVer> ids)
		{
			int objectIndex = 0;

			foreach (var id in ids)
			{
				this.resultPositions.Add(id, objectIndex);
				objectIndex += 1;

				var repository = id.ObjId.RepositoryName;
				List<ObjFileVer> identities = null;

				TargetIdentities.TryGetValue(repository, out identities);

				if (identities == null)
				{
					identities = new List<ObjFileVer>();
					TargetIdentities.Add(repository, identities);
				}

				identities.Add(id);
				ResultObjects.Add(default(TMFilesResult));
			}
		}

		public void MergeToResults(List<System.Tuple<ObjFileVer, TMFilesResult>> subResults)
		{
			foreach (var res in subResults)
			{
				MergeToResults(res.Item1, res.Item2);
			}
		}

		/// <summary>
		/// Example: after SetTargets(f1, f2), merging a result for f2 replaces ResultObjects[1]. A
		/// file version not passed to SetTargets throws ApplicationException.
		/// </summary>
		public void MergeToResults(ObjFileVer cyvirelId, TMFilesResult result)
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
