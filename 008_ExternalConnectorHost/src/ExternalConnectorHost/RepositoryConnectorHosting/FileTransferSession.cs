using System;
using System.IO;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// This class contains information of as download or upload request to the repository service, while providing
	/// convenient methods to transfer the file consecutively without having to calculate the offset.
	/// </summary>
	public abstract class FileTransferSession : IDisposable
	{
		int bytesTransferred;
		CancellationToken stopToken;

		protected abstract Stream Stream { get; }

		internal RepositoryConnectorContext Context { get; private set; }

		public abstract long Size { get; }

		public event EventHandler Disposed;

		public event EventHandler Closed;

		public bool CanSeek { get { return Stream.CanSeek; } }

		
		/// <summary>
		/// Returns true, if you are able to read data from this session.
		/// </summary>
		public abstract bool CanRead { get; }

		/// <summary>
		/// Returns true, if you are able to write data to this session.
		/// </summary>
		public abstract bool CanWrite { get; }

		internal FileTransferSession(RepositoryConnectorContext context, CancellationToken stopToken)
		{
			this.Context = context;
			this.stopToken = stopToken;
		}

		/// <summary>
		/// The returned array always has bytesToRead elements. Only the first bytesReadOut are
		/// data. The loop stops early only when the stream returns 0, which marks the end of the
		/// stream.
		/// </summary>
		public byte[] Read(int bytesToRead, out int bytesReadOut)
		{
			var result = new byte[bytesToRead];

			int readResult = 0;
			int position = 0;
			do
			{
				// Cancellation is checked before every underlying read, not just once per call.
				stopToken.ThrowIfCancellationRequested();
				readResult = Stream.Read(result, position, bytesToRead - position);
				bytesTransferred += readResult;
				position += readResult;
			} while (position < bytesToRead && readResult != 0);

			bytesReadOut = position;
			return result;
		}

		/// <summary>
		/// Returns the full length, because Stream.Write either writes every byte or throws.
		/// </summary>
		public int Write(byte[] bytesToWrite)
		{
			stopToken.ThrowIfCancellationRequested();
			Stream.Write(bytesToWrite, 0, bytesToWrite.Length);
			bytesTransferred += bytesToWrite.Length;
			return bytesToWrite.Length;
		}

		public long Seek(long offset, SeekOrigin origin)
		{
			stopToken.ThrowIfCancellationRequested();
			return Stream.Seek(offset, origin);
		}

		public abstract CyviRel.Common.Types.ObjectVersionEx GetObject();

		public void Flush()
		{
			stopToken.ThrowIfCancellationRequested();
			Stream.Flush();
		}

		/// <summary>
		/// Cancellation is not checked here. Closed is raised after the stream closes. Context is
		/// not disposed until Dispose is called.
		/// </summary>
		public void Close()
		{
			Stream.Close();
			Closed?.Invoke(this, EventArgs.Empty);
		}

		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// Context is disposed only when disposing is true. Disposed is raised once, on the first
		/// call only.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					Context.Dispose();
				}
				
				disposedValue = true;

				Disposed?.Invoke(this, EventArgs.Empty);
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		public abstract CyviRel.Common.Types.ObjVer GetUpdatedObjVer();
	}
}
