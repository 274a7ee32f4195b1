/*
 * Crawls an external repository folder by folder and returns, in batches, the object versions that
 * need indexing. MoveToFirstPosition or MoveToPosition must run first; they set up the folder
 * stack and timestamps that GetNextBatch uses. GetNextBatch pops folders, queues their objects and
 * asks the host which of them count as new or changed. When the stack and queue both empty,
 * CrawlingCompleted records the timings. Once the refresh period has passed, a new pass starts
 * again from the root folder. GetCurrentPosition saves the pending folders, queued objects and
 * timestamps so a later MoveToPosition can resume from them.
 */
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;
using System.Collections.Generic;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using ConnectorCallResult = CyviRel.Extensibility.ExternalRepositories.CallResult<CyviRel.Common.Types.ObjID>;
using System.Linq;
using System.Diagnostics;
using FolderContents = CyviRel.Extensibility.ExternalRepositories.FolderContents;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public partial class FolderCrawler : CustomCrawler<FolderCrawlerPosition>
	{
		/// <summary>
		/// Time limit for one GetNextBatch call. Folders are only listed between checks, so a
		/// single slow listing can run past it.
		/// </summary>
		private const int MaximumBatchProcessingTimeInMilliseconds = 15000;
		/// <summary>
		/// Slack added to an object's last change time when it is compared with the previous
		/// crawl's start.
		/// </summary>
		private const int ModifiedCheckGranularityInMinutes = 3;

		/// <summary>
		/// Supplies the refresh and new-object periods and the folder object-data switch. When it
		/// is null, both periods fall back to 23 hours.
		/// </summary>
		private RemoteHandle<FolderCrawlerOptions> optionsHandle;
		private RemoteHandle<DebugOptionsDeclaration> debugOptionsHandle;
		/// <summary>
		/// False when no debug options are attached. When true, the hour settings below are read as
		/// minutes.
		/// </summary>
		private bool FastRefresh
		{
			get
			{
				if (debugOptionsHandle == null)
					return false;

				return debugOptionsHandle.Value.FastFolderCrawlerRefresh;
			}
		}

		/// <summary>
		/// For example, the 23-hour default gives 23 * 60 = 1380 minutes, or only 23 minutes under
		/// fast refresh.
		/// </summary>
		private int RefreshPeriodInMinutes
		{
			get
			{
				int refreshPeriodInHours = 23;
				if (optionsHandle != null)
					refreshPeriodInHours = optionsHandle.Value.RefreshPeriodInHours;

				if (FastRefresh)
					return refreshPeriodInHours;
				else
					return refreshPeriodInHours*60;
			}
		}

		/// <summary>
		/// Uses the same hour-to-minute rule as RefreshPeriodInMinutes, applied to the interval
		/// between full new-object checks.
		/// </summary>
		private int NewObjectCheckPeriodInMinutes
		{
			get
			{
				int newObjectSearchPeriodInHours = 23;
				if (optionsHandle != null)
					newObjectSearchPeriodInHours = optionsHandle.Value.NewObjectCheckPeriodInHours;

				if (FastRefresh)
					return newObjectSearchPeriodInHours;
				else
					return newObjectSearchPeriodInHours * 60;
			}
		}

		private string ExternalRepositoryName { get; set; }
		private RepositoryConnectorHost Host { get; set; }

		private DateTime CrawlingStartedUtc { get; set; }
		private DateTime? PreviousCrawlingStartedUtc { get; set; }
		private DateTime? PreviousNewObjectCheckStartedUtc { get; set; }
		public DateTime? CrawlingCompletedUtc { get; set; }

		/// <summary>
		/// Folders still to list. A stack gives depth-first order: the subfolders found most
		/// recently are listed next.
		/// </summary>
		private Stack<FolderIdentity> Folders { get; set; }
		/// <summary>
		/// Objects found in listed folders but not yet sent to the host for checking.
		/// </summary>
		private Queue<ObjectVersionIdentity> KnownObjects { get; set; }

		public override bool HasMoreObjects
		{
			get
			{
				if (Folders.Count > 0 || KnownObjects.Count > 0)
					return true;

				// With nothing pending, more work exists only once the refresh period has passed
				// since the last completed pass.
				if (CrawlingCompletedUtc.Value.AddMinutes(RefreshPeriodInMinutes) < DateTime.UtcNow)
					return true;

				return false;
			}
		}

		public override bool CanReturnRemovedObjects
		{
			get
			{
				return false;
			}
		}

		public override CyviRel.Extensibility.ExternalRepositories.CrawlerResponse GetNextBatch(int preferredBatchSize)
		{
			if (!HasMoreObjects)
				return new CyviRel.Extensibility.ExternalRepositories.CrawlerResponse();

			// This point is reached only when the refresh period has expired, so a new pass starts
			// from the root. The current start time becomes the previous one.
			if (Folders.Count == 0 && KnownObjects.Count == 0)
				RestartCrawling(CrawlingStartedUtc);

			FolderIdentity folderIdentityUsed = null;
			try
			{
				var crawlerResult = new CyviRel.Extensibility.ExternalRepositories.CrawlerResponse()
				{
					Iteration = CyviRel.Extensibility.ExternalRepositories.CrawlerResponse.CrawlerIteration.ModificationsOnly,
				};

				// A batch is marked as including new objects only when a check was recorded before
				// and its period has passed since then. Otherwise the batch reports modifications
				// only.
				if (PreviousNewObjectCheckStartedUtc.HasValue)
				{
					if (CrawlingStartedUtc > PreviousNewObjectCheckStartedUtc.Value.AddMinutes(NewObjectCheckPeriodInMinutes))
						crawlerResult.Iteration = CyviRel.Extensibility.ExternalRepositories.CrawlerResponse.CrawlerIteration.NewAndModifiedObjects;
				}

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				List<ObjectVersionIdentity> foundObjects = new List<ObjectVersionIdentity>(preferredBatchSize);
				do
				{
					// A new folder is listed only after every queued object has been checked.
					// folderIdentityUsed is set only while that listing runs, so the catch block
					// names a folder only when the listing itself failed.
					if (KnownObjects.Count == 0)
					{
						folderIdentityUsed = Folders.Pop();
						var folderContents = GetFolderContentsForIndexing(folderIdentityUsed);
						foreach (var folder in folderContents.Item1)
							Folders.Push(folder);

						foreach (var obj in folderContents.Item2)
							KnownObjects.Enqueue(obj);

						folderIdentityUsed = null;
					}

					// We got folder. Go deeper.
					var objectsToBeChecked = new List<ObjectVersionIdentity>(preferredBatchSize);
					// Takes at most preferredBatchSize objects per host call. Any remainder stays
					// queued for the next round or the next batch.
					while (KnownObjects.Count > 0 && objectsToBeChecked.Count < preferredBatchSize)
						objectsToBeChecked.Add(KnownObjects.Dequeue());

					foundObjects.AddRange(GetNewAndModifiedObjects(objectsToBeChecked));

					// Nothing left in this pass. Stops even if the batch is smaller than
					// preferredBatchSize.
					if (Folders.Count <= 0 && KnownObjects.Count <= 0)
						break;
				} while (foundObjects.Count < preferredBatchSize && stopwatch.ElapsedMilliseconds < MaximumBatchProcessingTimeInMilliseconds);
				crawlerResult.NewAndModifiedObjects = foundObjects;

				return crawlerResult;
			}
			catch (Exception ex)
			{
				if (folderIdentityUsed != null)
					throw new Exception(string.Format(ErrorStrings.FolderCrawlingFailed, folderIdentityUsed.ToString()), ex);

				throw;
			}
			finally
			{
				// This runs even when an exception escapes. If everything was consumed, the pass
				// is still recorded as completed.
				if (Folders.Count == 0 && KnownObjects.Count == 0)
					CrawlingCompleted();
			}
		}
		/// <summary>
		/// Drops results the host marks as unsuccessful, then keeps only those that
		/// ShouldObjectBeIndexed accepts.
		/// </summary>
		private IEnumerable<ObjectVersionIdentity> GetNewAndModifiedObjects(IEnumerable<ObjectVersionIdentity> allObjects)
			=> Host.GetObjectInfoForIndexing(CallContext.Background, ExternalRepositoryName, allObjects.ToList()).ToList()
							.Where(o => o.Successful).Where(o => ShouldObjectBeIndexed(o.Result)).Select(o => o.Result.Identity);

		public override FolderCrawlerPosition GetCurrentPosition()
			=> new FolderCrawlerPosition(CrawlingStartedUtc, PreviousCrawlingStartedUtc, PreviousNewObjectCheckStartedUtc,
				CrawlingCompletedUtc, Folders, KnownObjects);

		public override void MoveToFirstPosition()
		{
			// Resets all timings, so the first pass treats every object as new. It also discards
			// any queued objects.
			var rootFolder = Host.GetRootFolder(CallContext.Background, ExternalRepositoryName);
			if (!rootFolder.IsValid())
				throw new ConnectorException(ErrorType.Server, string.Format(ErrorStrings.InvalidRootFolder, ExternalRepositoryName));

			this.CrawlingStartedUtc = DateTime.UtcNow;
			this.PreviousCrawlingStartedUtc = null; 
			this.PreviousNewObjectCheckStartedUtc = null;
			this.CrawlingCompletedUtc = null;

			this.KnownObjects.Clear();
			this.Folders = new Stack<FolderIdentity>();
			this.Folders.Push(rootFolder.Identity);
		}

		public override bool MoveToPosition(FolderCrawlerPosition position)
		{
			try
			{
				// Update timings
				this.Folders = position.GetFoldersAsStack();
				this.KnownObjects = position.GetObjectsAsQueue();
				this.CrawlingCompletedUtc = position.CrawlingCompletedUtc;
				this.PreviousNewObjectCheckStartedUtc = position.PreviousNewObjectCheckStartedUtc;

				// Pending work means the saved pass is resumed with its original start times.
				// Otherwise a new pass begins if the refresh period has passed.
				if (Folders.Count > 0 || KnownObjects.Count > 0)
				{
					this.CrawlingStartedUtc = position.CrawlingStartedUtc;
					this.PreviousCrawlingStartedUtc = position.PreviousCrawlingStartedUtc;
				}
				else if (HasMoreObjects)
				{
					RestartCrawling(position.CrawlingStartedUtc);
				}
				return true;
			}
			catch (Exception ex)
			{
				// Failures are reported and turned into a false return value instead of being
				// thrown.
				ProviderErrorReporting.ReportError(ExternalRepositoryName,
					string.Format(ErrorStrings.FailedMoveToPosition, ex));

				return false;
			}
		}

		private Tuple<List<FolderIdentity>, List<ObjectVersionIdentity>> GetFolderContentsForIndexing(FolderIdentity folder)
		{
			var resultFolders = new List<FolderIdentity>();
			var resultObjects = new List<ObjectVersionIdentity>();

			FolderContents content;
			try
			{
				content = Host.GetFolderContentsForIndexing(CallContext.Background, ExternalRepositoryName, folder);
			}
			catch (ConnectorException ex)
			{
				// A folder that is missing or empty yields empty lists, so the crawl skips it and
				// goes on.
				if (ex.HasErrorOfType(ErrorType.NotFound, ErrorType.NoResults))
					return Tuple.Create(resultFolders, resultObjects);

				// Rethrow
				throw;
			}

			// Check whether this folder contains new folders, which will all need to be returned. 
			// As we are returning folders from top to down, we need to push these before new found objects to the stack.
			foreach (var newFolder in content.Folders)
			{
				resultFolders.Add(newFolder.Identity);

				// When the option is set, a folder's own object data is queued along with the
				// objects it contains.
				if (optionsHandle.Value.IndexObjectDataAssociatedWithFolders && newFolder.ObjectData != null)
				{
					// Add object data associated with the folder
					resultObjects.Add(newFolder.ObjectData.Identity);
				}
			}

			foreach (var newObject in content.Objects)
				resultObjects.Add(newObject.Identity);

			return Tuple.Create(resultFolders, resultObjects);
		}

		/// <summary>
		/// The first two checks decide from timing alone. Only an ordinary modification pass looks
		/// at the object's own change time.
		/// </summary>
		private bool ShouldObjectBeIndexed(ObjectVersionData objectData)
		{
			if (!PreviousCrawlingStartedUtc.HasValue)
				return true; // No prior information, new objects should be always added.

			if (!PreviousNewObjectCheckStartedUtc.HasValue ||
				CrawlingStartedUtc > PreviousNewObjectCheckStartedUtc.Value.AddMinutes(NewObjectCheckPeriodInMinutes))
				return true; // Timeout for checking new objects, index everything.

			// We have previous timestamp, so we can utilize it here to only get changes.
			DateTime lastModifiedDateForIndexing = objectData.GetLastChangeForIndexing(ExtensionMethods.LastChangeUnavailable.UseObjectVersionInfo);
			// Example: the previous pass started at 10:00. A change at 09:58 plus 3 minutes gives
			// 10:01, so the object is indexed. A change at 09:56 gives 09:59, so it is skipped.
			if (lastModifiedDateForIndexing.AddMinutes(ModifiedCheckGranularityInMinutes) > PreviousCrawlingStartedUtc.Value)
				return true; // This object has been changed on a time point when the crawl process was.

			return false;
		}

		private void RestartCrawling(DateTime previousCrawlingStarted)
		{
			var rootFolder = Host.GetRootFolder(CallContext.Background, ExternalRepositoryName);
			if (!rootFolder.IsValid())
				throw new ConnectorException(ErrorType.Server, string.Format(ErrorStrings.InvalidRootFolder, ExternalRepositoryName));

			// Leaves KnownObjects as it is; callers reach this only when the queue is already
			// empty.
			this.PreviousCrawlingStartedUtc = previousCrawlingStarted;
			this.CrawlingStartedUtc = DateTime.UtcNow;
			this.CrawlingCompletedUtc = null;
			this.Folders = new Stack<FolderIdentity>();
			this.Folders.Push(rootFolder.Identity);
		}

		private void CrawlingCompleted()
		{
			this.PreviousCrawlingStartedUtc = CrawlingStartedUtc;
			this.CrawlingCompletedUtc = DateTime.UtcNow;

			// The check start moves forward only on passes where the new-object period had run
			// out, so ModificationsOnly passes keep the older value.
			if (!PreviousNewObjectCheckStartedUtc.HasValue ||
			CrawlingStartedUtc > PreviousNewObjectCheckStartedUtc.Value.AddMinutes(NewObjectCheckPeriodInMinutes))
				this.PreviousNewObjectCheckStartedUtc = CrawlingStartedUtc;
		}
	}
}
