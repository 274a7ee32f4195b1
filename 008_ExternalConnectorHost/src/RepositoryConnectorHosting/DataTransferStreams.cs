// Added for the build: the reading and writing ends of DataTransferBuffer, written from its callers (not in the first commit).
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using System;
    using System.IO;

    /// <summary>The reading end of a <see cref="DataTransferBuffer"/>: reads block until data is written, or return 0 at the end.</summary>
    internal class DataTransferBufferReader : Stream
    {
        private readonly DataTransferBuffer buffer;
        private long position;

        internal DataTransferBufferReader(DataTransferBuffer buffer) { this.buffer = buffer; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => this.position; set => throw new NotSupportedException(); }

        /// <summary>
        /// The buffer parameter is the caller's array, while this.buffer is the shared transfer
        /// buffer. Position takes the value that the transfer buffer reports.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => this.buffer.Read(buffer, offset, count, out this.position);

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>The writing end of a <see cref="DataTransferBuffer"/>; raises <see cref="Closed"/> when all data is written and <see cref="Disposed"/> when disposed.</summary>
    internal class DataTransferBufferWriter : Stream
    {
        private readonly DataTransferBuffer buffer;
        private long position;
        private bool closed;

        internal DataTransferBufferWriter(DataTransferBuffer buffer) { this.buffer = buffer; }

        public event EventHandler Closed;
        public event EventHandler Disposed;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        /// <summary>
        /// CanWrite becomes false once Close has run.
        /// </summary>
        public override bool CanWrite => !this.closed;
        /// <summary>
        /// Length is the number of bytes written so far, as reported by the transfer buffer.
        /// </summary>
        public override long Length => this.position;
        public override long Position { get => this.position; set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => this.buffer.Write(buffer, offset, count, out this.position);

        public override void Flush() => this.buffer.Flush();

        public override void Close()
        {
            // Closed is raised at most once. Stream.Dispose calls Close, which then calls
            // Dispose(true), so Closed always comes before Disposed.
            if (!this.closed)
            {
                this.closed = true;
                this.Closed?.Invoke(this, EventArgs.Empty);
            }
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposed is raised on every Close or Dispose call, not only the first, so handlers
            // must allow repeats.
            if (disposing)
                this.Disposed?.Invoke(this, EventArgs.Empty);
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
