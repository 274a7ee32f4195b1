using System;
using System.IO;
using System.Linq;

using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Errors.
	/// </summary>
	public static class RepositoryErrorHandling
	{
		/// <summary>
		/// A connector exception is returned unchanged and keeps its error type. Any other
		/// exception is wrapped as a General error with the original as the inner exception.
		/// </summary>
		internal static Exception ConvertConnectorErrorToMFServerError(Exception originalException)
		{
			// Connector exceptions are passed through as they are.
			if(originalException is CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException)
				return originalException;

			return new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(
					CyviRel.Extensibility.ExternalRepositories.ErrorType.General,
					ErrorStrings.ErrorInExternalRepository,
					originalException);
		}
	}

	/// <summary>
	/// Provides layer between repository back-end and synchronization engine.
	/// </summary>
	public class DownloadSession : FileTransferSession
	{
		/// <summary>
		/// Read-only download session over connector file content.
		/// </summary>
		private ObjectTracker ObjectTracker { get; set; }

		/// <summary>
		/// Gets object <see cref="CyviRel.Extensibility.ExternalRepositories.FileContent"/> of the object version being downloaded.
		/// </summary>
		private CyviRel.Extensibility.ExternalRepositories.FileContent Content { get; set; }

		/// <summary>
		/// Gets data stream.
		/// </summary>
		protected override Stream Stream
		{
			get
			{
				return this.Content.Content;
			}
		}

		/// <summary>
		/// Gets file size in bytes.
		/// </summary>
		public override long Size
		{
			get
			{
				return this.Content.Size;
			}
		}

		/// <summary>
		/// Indicates whether stream can be read from
		/// </summary>
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Indicates whether stream can be written to
		/// </summary>
		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Retrieves the object that the downloaded file belongs to.
		/// </summary>
		public override ObjectVersionEx GetObject()
		{
			// Every call fetches the object again and records it with the tracker.
			var result = this.Content.ObjectVersion.GetAsSearchResultItem(this.Context);
			this.ObjectTracker.TrackObject(Context.ConnectionId, result);
			return result;
		}

		/// <summary>
		/// Retrieves the objver of the object that the downloaded file belongs to.
		/// </summary>
		public override CyviRel.Common.Types.ObjVer GetUpdatedObjVer()
		{
			// This calls GetObject, so each call also tracks the object.
			return this.GetObject().ObjVer;
		}

		internal DownloadSession(RepositoryConnectorContext context, System.Threading.CancellationToken stopToken, CyviRel.Extensibility.ExternalRepositories.FileContent file, ObjectTracker objectTracker)
			: base(context, stopToken)
		{
			this.ObjectTracker = objectTracker;
			this.Content = file;

			// Closing the session also closes the connector context.
			this.Closed += (sender, e) => { this.Context.Close(); };
		}

		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// Content is disposed only once. After that Content is null, so Stream and Size throw. The
		/// base Dispose runs on every call.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					if(this.Content != null)
					{
						Content.Dispose();
					}
				}

				Content = null;
				disposedValue = true;
			}

			base.Dispose(disposing);
		}
	}
}
