/*
 * Streams a client's file upload to a repository connector through an in-memory pipe: bytes
 * written to this write-only session go into a DataTransferBuffer, while a background task hands
 * the buffer's read end to the connector's UploadFile. StartUpload must run before the session is
 * closed or GetUpdatedObjVer is called, because waiting relies on the two tasks it creates. A
 * continuation either fails the buffer or closes the context, then raises UploadCompleted. Closing
 * the session or asking for the updated version blocks until the connector finishes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class UploadSession
		: FileTransferSession
	{
		private IRepositorySession Provider
		{
			get { return Context.Session; }
		}
		
		private ObjectVersionIdentity ObjectVersionID { get; set; }

		private ObjVer OriginalObjVer { get; set; }

		private readonly ObjectFileInfo fileInfo;

		private ObjectFile File { get; set; }

		private DataTransferBuffer TransferBuffer { get; set; }
		
		private Task<ObjVer> UploadTask { get; set; }

		private Task UploadCompletion { get; set; }

        internal event EventHandler<UploadCompletedEventArgs> UploadCompleted;
		
		/// <summary>
		/// Client writes go straight into the buffer's writer end, which the connector task reads
		/// from.
		/// </summary>
		protected override Stream Stream
		{
			get
			{
				return TransferBuffer.Writer;
			}
		}

		public override long Size
		{
			get
			{
				return fileInfo.Size;
			}
		}

		public override bool CanRead
		{
			get
			{
				return false;
			}
		}
		
		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}
		
		internal UploadSession(RepositoryConnectorContext context, CancellationToken stopToken, ObjectVersionIdentity objectVersionIdentity, ObjVer objVerOriginal, ObjectFile file, CancellationTokenSource stop)
			:base(context, stopToken)
		{
			ObjectVersionID = objectVersionIdentity;
			OriginalObjVer = objVerOriginal;
			File = file;
			fileInfo = file.GetFileInfo();
			TransferBuffer = new DataTransferBuffer(stop);

			// A reported size of zero, for example, is exposed through Size as -1.
			if (fileInfo.Size < 1)
			{
				//Size unknown.
				fileInfo.Size = -1;
			}
			
			//Upload is done when we receive Close from the client. 

			Closed += (sender, e) => {
				WaitForProviderUpload();
			};
		}

		public override ObjectVersionEx GetObject()
		{
			return null;
		}
		
		public override ObjVer GetUpdatedObjVer()
		{
			return WaitForProviderUpload();
		}
		
		public void StartUpload()
		{
			Stream reader = TransferBuffer.Reader;

			// Runs on the task scheduler so the connector can read from the buffer while the
			// client is still writing to it.
			UploadTask = Task.Factory.StartNew(() => {
				IObjectController storageProvider = Provider as IObjectController;

				if (storageProvider == null)
				{
					throw new NotSupportedException(string.Format("{0} is not a object controller.", Provider.GetType().Name));
				}
				else
				{
					return storageProvider.UploadFile(ObjectVersionID, fileInfo.Identity, reader).ToObjVer(Context);
				}
			});

			// NOTE: If the upload fails, we need to close the writer end of the buffer,
			// so the data transfer stream's Write() raises an exception and aborts the data transfer.
			UploadCompletion = UploadTask.ContinueWith((previous) => {
				if(previous.IsFaulted)
				{
					// Task.Exception is an AggregateException, so the connector's own exception is
					// passed on to the writer side.
					TransferBuffer.ReportFailure(previous.Exception.InnerException);
				}
				else
				{
					//Close the TransferSession.
					Context.Close();
				}

				// Raised after either branch, so listeners hear about both failed and successful
				// uploads.
				OnUploadCompleted(previous);
			});
		}

		private ObjVer WaitForProviderUpload()
		{
		    // Waiting before the client finishes writing would block on a reader that still
		    // expects more data.
		    if (!TransferBuffer.AllDataWritten)
		    {
		        throw new IOException("Cannot wait for reader until all data has been written to the buffer.");
		    }

			UploadCompletion.Wait(); // the session goes back to the cache before the caller may dispose this upload
			UploadTask.Wait();

			if (UploadTask.IsFaulted)
			{
				throw new IOException(ErrorStrings.RepositoryUploadFailed, UploadTask.Exception);
			}
			else
			{
				return UploadTask.Result;
			}
		}

        private void OnUploadCompleted(Task uploadtask)
        {
            if (UploadCompleted != null)
            {
                // Only IsFaulted is checked, so a canceled upload task is reported as success.
                UploadCompleted(this, new UploadCompletedEventArgs(!uploadtask.IsFaulted));
            }
        }

        /// <summary>
        /// Guards the cleanup so that a second Dispose does nothing here, although base.Dispose is
        /// still called each time.
        /// </summary>
        private bool disposedValue = false;
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
				    if (UploadTask != null && !UploadTask.IsCompleted)
				    {
				        // Disposed before Close: fail the transfer, so that the connector's read ends.
				        TransferBuffer.ReportFailure(new OperationCanceledException());
				        // Waits for the continuation so UploadCompleted has fired before the task
				        // and buffer are disposed.
				        UploadCompletion.Wait();
				    }
				    UploadTask?.Dispose();
				    TransferBuffer.Dispose();
                }
                this.disposedValue = true;
            }
            base.Dispose(disposing);
        }
    }
}
