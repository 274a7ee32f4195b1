/*
 * Presents the numbered parts template0.ebin, template1.ebin and so on as one forward-only read
 * stream, following the naming SplitStream writes. The constructor opens part 0 and throws if it
 * cannot. Read moves to the next index whenever a part returns fewer bytes than asked, and the
 * first index that cannot be opened ends the stream. Seeking, length and writing are not
 * supported.
 */
using System;
using System.IO;
using CommonRoutines;

namespace StreamSplitter
{
    public class JoinStream : Stream
    {
        Stream inputStream;
        int index;
        string fileTemplate;
        IntPtr streamHandle;

        public JoinStream(string fileTemplateStr, string directory)
        {
            // fileTemplate is the full path prefix; index starts at 0.
            fileTemplate = FileRoutines.CombinePath(directory, fileTemplateStr);
            streamHandle = FileRoutines.GetFileHandle(fileTemplate + index + ".ebin", false);
            Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(streamHandle, true);
            if (fileHandle.IsInvalid)
                throw new Exception("Unable to open file " + fileTemplate);
            inputStream = new FileStream(fileHandle, FileAccess.Read);
        }


        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// Close errors are swallowed, including the null stream left after the last part.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                inputStream.Close();
            }
            catch
            {

            }
            base.Dispose(disposing);
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    


        /// <summary>
        /// A short read closes the current part, opens the next and fills the rest of the request
        /// from it once, so one call spans at most two parts. Example: asking 100 with 30 left in
        /// part 0 gives those 30, then up to 70 from part 1 at offset plus 30. If the next part
        /// cannot be opened, inputStream becomes null and every later call returns 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = 0;
            if (inputStream != null)
            {
                try
                {
                    read = inputStream.Read(buffer, offset, count);
                }
                catch (Exception)
                {
                    throw;//Stream is in bad state, let the caller see the error
                }
                if (read < count)
                {
                    inputStream.Close();
                    index++;
                    try
                    {
                        streamHandle = FileRoutines.GetFileHandle(fileTemplate + index + ".ebin", false);
                        Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(streamHandle, true);
                        if (fileHandle.IsInvalid)
                            throw new Exception("Unable to open file " + streamHandle.ToString());
                        inputStream = new FileStream(fileHandle, FileAccess.Read);
                    }
                    catch (Exception)
                    {
                        inputStream = null;//No more parts: the end of the stream
                        return read;
                    }

                    read += inputStream.Read(buffer, offset + read, count - read);
                }
            }
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
