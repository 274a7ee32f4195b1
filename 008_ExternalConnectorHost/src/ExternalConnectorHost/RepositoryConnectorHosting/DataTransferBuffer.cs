/*
 * Implements a fixed-size ring buffer that hands bytes from one writer thread to one reader thread
 * through the Writer and Reader streams. Both sides keep running totals (BytesWritten, BytesRead)
 * and turn them into buffer offsets with a modulo. Manual-reset events tell each side when data or
 * space appears, when the buffer is drained, when the writer has closed and every byte is read, or
 * when the transfer has failed. Every blocking call also wakes on the cancellation token. All
 * bookkeeping changes happen under SyncRoot.
 */
using System;
using System.IO;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Represents internal data transfer buffer.
	/// </summary>
	internal class DataTransferBuffer : IDisposable
	{
		/// <summary>
		/// 4096 * 1024 = 4,194,304 bytes is the whole capacity, so unread bytes can never be more
		/// than this.
		/// </summary>
		static private long DefaultBufferSize = 4096 * 1024;
		static private string TransferFailedErrorMessage = "Data transfer failed.";

		private byte[] internalBuffer = new byte[DefaultBufferSize];
		private Exception error;
		/// <summary>
		/// Set while BytesWritten is greater than BytesRead; reset by the read that catches up.
		/// </summary>
		private EventWaitHandle dataAvailable = new EventWaitHandle(false, EventResetMode.ManualReset);
		/// <summary>
		/// Starts set because the buffer starts empty; reset when a write fills it and set again by
		/// every read.
		/// </summary>
		private EventWaitHandle spaceAvailable = new EventWaitHandle(true, EventResetMode.ManualReset);
		/// <summary>
		/// Flush waits on this; it is reset by any write that adds bytes and set when the reader
		/// has drained everything.
		/// </summary>
		private EventWaitHandle bufferEmpty = new EventWaitHandle(true, EventResetMode.ManualReset);
		/// <summary>
		/// Set only when the writer has closed and BytesRead equals BytesWritten; after that Read
		/// returns 0 and WritePass throws.
		/// </summary>
		private EventWaitHandle allDataTransferred = new EventWaitHandle(false, EventResetMode.ManualReset);
		/// <summary>
		/// Set on any recorded failure, or when the writer is disposed before being closed; it
		/// wakes every waiting side.
		/// </summary>
		private EventWaitHandle transferFailed = new EventWaitHandle(false, EventResetMode.ManualReset);
		private bool allDataWritten = false;

		internal DataTransferBuffer(CancellationTokenSource cancellation)
		{
			CancelToken = cancellation.Token;
			SyncRoot = new object();

			Reader = new DataTransferBufferReader(this);
			var writer = new DataTransferBufferWriter(this);
			// The writer stream reports Close and Dispose through these events, which is how end
			// of data and abandoned writes are detected.
			writer.Closed += (sender, e) => { this.WriteStreamClosed(); };
			writer.Disposed += (sender, e) => { this.WriteStreamDisposed(); };
			this.Writer = writer;
		}

		internal bool AllDataWritten
		{
			get
			{
				lock (SyncRoot)
				{
					return this.allDataWritten;
				}
			}
		}

		internal Stream Reader { get; private set; }
		internal Stream Writer { get; private set; }

		private object SyncRoot { get; set; }
		private CancellationToken CancelToken { get; set; }
		/// <summary>
		/// Both totals only grow; their difference is the number of unread bytes, and each total
		/// modulo the buffer length is that side's offset.
		/// </summary>
		private long BytesWritten { get; set; }
		private long BytesRead { get; set; }

		/// <summary>
		/// Reads buffer state and wait for changes.
		/// </summary>
		public int Read(byte[] dstBuffer, int dstOffset, int count, out long position)
		{
			// WaitAny returns the lowest signaled index, so pending data is handled before
			// end-of-data, failure or cancellation.
			WaitHandle[] handles =
			{
				this.dataAvailable,
				this.allDataTransferred,
				this.transferFailed,
				this.CancelToken.WaitHandle
			};

			var waitResult = WaitHandle.WaitAny(handles);

			if (waitResult == 1) // all data transferred
			{
				position = this.BytesRead;
				return 0;
			}

			if (waitResult == 2) // Error occurred
			{
				throw new IOException(TransferFailedErrorMessage, this.error);
			}

			if (waitResult == 3) // User canceled
			{
				throw new OperationCanceledException();
			}

			// The wait and the lock are separate steps, so ReadNTS checks the state again under
			// the lock.
			lock (this.SyncRoot)
			{
				return this.ReadNTS(dstBuffer, dstOffset, count, out position);
			}
		}

		/// <summary>
		/// Writes buffer and wait for changes.
		/// </summary>
		public void Write(byte[] srcBuffer, int srcOffset, int count, out long position)
		{
			// A single pass may copy fewer bytes than asked, because free space or the wrap at the
			// end of the array stops it, so passes repeat until count bytes are written; with
			// count 0 one pass still runs.
			int bytesWritten = 0;
			do
			{
				bytesWritten += WritePass(srcBuffer, srcOffset + bytesWritten, count - bytesWritten, out position);
			}
			while (bytesWritten < count);
		}

		/// <summary>
		/// Waits until all data has been written.
		/// </summary>
		public void Flush()
		{
			// Returns once the reader has drained every written byte, or throws on failure or
			// cancellation.
			WaitHandle[] handles =
			{
				this.bufferEmpty,
				this.transferFailed,
				this.CancelToken.WaitHandle
			};

			var waitResult = WaitHandle.WaitAny(handles);

			if (waitResult == 1) // Error occurred
			{
				throw new IOException(TransferFailedErrorMessage, this.error);
			}

			if (waitResult == 2) // User canceled
			{
				throw new OperationCanceledException();
			}
		}

		public void Dispose()
		{
			(this.allDataTransferred as IDisposable).Dispose();
			(this.dataAvailable as IDisposable).Dispose();
			(this.spaceAvailable as IDisposable).Dispose();
			(this.bufferEmpty as IDisposable).Dispose();
			(this.transferFailed as IDisposable).Dispose();
		}

		/// <summary>
		/// Reports that a failure occurred and the data transfer cannot continue.
		/// </summary>
		public void ReportFailure(Exception ex)
		{

			// The error is stored before the event is set, so any side woken by transferFailed
			// sees it as the inner exception.
			lock (this.SyncRoot)
			{
                this.error = ex;
				this.transferFailed.Set();
			}
		}

		/// <summary>
		/// Called when the write stream is closed. This indicates that all writes have been completed.
		/// </summary>
		private void WriteStreamClosed()
		{
			lock (this.SyncRoot)
			{
				this.allDataWritten = true;

				// If the reader has already caught up, no later read will set allDataTransferred,
				// so it is set here.
				if (this.BytesRead == this.BytesWritten)
				{
					this.allDataTransferred.Set();
				}
			}
		}

		/// <summary>
		/// Called when the write stream is disposed. Unless all data was written, this indicates a failure.
		/// </summary>
		private void WriteStreamDisposed()
		{
			lock (this.SyncRoot)
			{
				// Disposal without an earlier Close counts as a failed transfer, and no error
				// object is stored for it.
				if (!this.allDataWritten)
					this.transferFailed.Set();
			}
		}

		public int WritePass(byte[] srcBuffer, int srcOffset, int count, out long position)
		{
			WaitHandle[] handles =
			{
                this.spaceAvailable,
                this.allDataTransferred, // a write attempted after all data has been transferred fails.
				this.transferFailed,
				this.CancelToken.WaitHandle
			};

            int waitCode = WaitHandle.WaitAny(handles);

			if (waitCode == 1) // all data transferred
			{
                // Writing after the reader has consumed everything from a closed writer ends in
                // ArgumentException.
                throw new ArgumentException();
			}

			if (waitCode == 2) // Error occurred
			{
				throw new IOException(TransferFailedErrorMessage, this.error);
			}

			if (waitCode == 3) // User canceled
			{
				throw new OperationCanceledException();
			}

			int written = 0;
			lock (this.SyncRoot)
			{
				written = this.WritePassNTS(srcBuffer, srcOffset, count, out position);
			}

			return written;
		}

		/// <summary>
		/// Reads buffer state without taking data transfer lock.
		/// </summary>
		private int ReadNTS(byte[] dstBuffer, int dstOffset, int count, out long position)
		{
			// A failure may have been recorded between the wait and taking the lock.
			if (this.error != null)
			{
				throw new IOException(TransferFailedErrorMessage, this.error);
			}

			try
			{
                // Returns 0 as end of stream when the writer is closed and nothing is left to
                // read.
                if (this.allDataWritten && this.BytesRead == this.BytesWritten)
                {
                    position = BytesRead;
                    return 0;
                }

				// Reads stop at the array end, and the next call starts again at offset 0.
				// Example: with BytesRead 4,194,000 and BytesWritten 4,194,500, readStart is
				// 4,194,000, bytes is 500, and readEnd is capped at 4,194,304, so 304 bytes are
				// returned.
				int readStart = (int)(this.BytesRead % this.internalBuffer.Length);
				int bytes = (int)(this.BytesWritten - this.BytesRead);
				int readEnd = Math.Min(readStart + bytes, this.internalBuffer.Length);

				if (readEnd - readStart > count) // Cannot read all data.
				{
					readEnd = readStart + count;
				}

				int bytesRead = readEnd - readStart;

				Buffer.BlockCopy(this.internalBuffer, readStart, dstBuffer, dstOffset, bytesRead);

                BytesRead += bytesRead;

				// Once caught up, the reader blocks again on its next call, and Flush is released.
				if (this.BytesRead == this.BytesWritten)
				{
					this.dataAvailable.Reset();
					this.bufferEmpty.Set();
				}

				if (this.allDataWritten && this.BytesRead == this.BytesWritten)
				{
					this.allDataTransferred.Set();
				}

				// Any read frees space, so a writer blocked on a full buffer can continue.
				this.spaceAvailable.Set();

				position = this.BytesRead;
				return bytesRead;
			}
			catch (Exception ex)
			{
				this.error = ex;
				this.transferFailed.Set();
				throw;
			}
		}

		/// <summary>
		/// Writes buffer without taking data transfer lock.
		/// </summary>
		private int WritePassNTS(byte[] srcBuffer, int srcOffset, int count, out long position)
		{
			if (this.error != null)
			{
				throw new IOException(TransferFailedErrorMessage, this.error);
			}

			int bytesWritten = 0;
			try
			{
				// Example: with BytesWritten 4,194,500 and BytesRead 4,194,000, writeStart is 196
				// and freeSpace is 4,193,804, so writeEnd is min(4,193,999... see the next steps)
				// 4,194,000, leaving 304 unread bytes untouched.
				int writeStart = (int)(this.BytesWritten % this.internalBuffer.Length);
				int freeSpace = (int)(this.internalBuffer.Length - (this.BytesWritten - this.BytesRead));
				int writeEnd = Math.Min(writeStart + freeSpace, (int)this.internalBuffer.Length);

				if (writeEnd - writeStart > count) // Cannot write all data.
				{
					writeEnd = writeStart + count;
				}

				// writeEnd is below writeStart only if the totals differ by more than the
				// capacity; the message carries every input so the state can be traced.
				if (writeEnd < writeStart)
				{
					/* A negative write length indicates an error in the buffer bookkeeping. */
					
					throw new InvalidOperationException(
						String.Format(
							"writeEnd: {0}, writeStart: {1}, BytesWritten: {2}, BytesRead: {3}, srcOffset: {4}, srcCount: {5}", 
							writeEnd,
							writeStart,
							BytesWritten,
							BytesRead,
							srcOffset,
							count
						)
					);
				}

				Buffer.BlockCopy(srcBuffer, srcOffset, this.internalBuffer, writeStart, writeEnd - writeStart);

				bytesWritten = writeEnd - writeStart;

				this.BytesWritten += bytesWritten;

				// Enforces the rule that unread bytes never go over the capacity.
				if (this.BytesWritten > (this.BytesRead + this.internalBuffer.Length)) // just overrun the buffer
				{
					throw new InvalidOperationException();
				}

				// The buffer is exactly full, so the next WritePass blocks until a read frees
				// space.
				if (this.BytesWritten == (this.BytesRead + this.internalBuffer.Length))
				{
					this.spaceAvailable.Reset();
				}

				// A zero-byte pass changes no signals, so the reader is not woken for nothing.
				if (bytesWritten > 0)
				{
					this.dataAvailable.Set();
					this.bufferEmpty.Reset();
				}
				position = this.BytesWritten;
			}
			catch (Exception ex)
			{
				// The failure is recorded and signaled so the other side's wait ends with an
				// IOException, and the caller still gets the original exception.
				this.error = ex;
				this.transferFailed.Set();
				throw;
			}

			return bytesWritten;
		}
	}
}
