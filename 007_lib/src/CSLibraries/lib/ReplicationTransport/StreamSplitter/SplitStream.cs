/*
 * Writes one logical stream into numbered files template0.ebin, template1.ebin and so on of at
 * most splitSize bytes each, opening the next part when one fills, so JoinStream can read them
 * back in order. Construction refuses a directory that already holds matching parts and creates
 * part 0. Length, Position and SetLength act on the current part only, and Close closes just that
 * part.
 */
using System;
using System.IO;
using CommonRoutines;

namespace StreamSplitter
{
    public class SplitStream : Stream
    {
        Stream outputStream;
        int splitSize;
        /// <summary>
        /// Bytes in the current part.
        /// </summary>
        int bytesWritten;
        int index;
        string fileTemplate;
        IntPtr streamHandle = IntPtr.Zero;

        public SplitStream(int pacSize, string fileTemplateStr, string directory)
        {
            splitSize = pacSize;
            fileTemplate = FileRoutines.CombinePath(directory, fileTemplateStr);
            if (FileRoutines.GetFiles(directory, fileTemplateStr + "*.ebin").Count > 0)
                throw new Exception("Folder " + directory + " already contains files with template " + fileTemplateStr);
            streamHandle = FileRoutines.GetFileHandle(fileTemplate + index + ".ebin", true);
            Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(streamHandle, true);
            if (fileHandle.IsInvalid)
                throw new Exception("Unable to open file " + fileTemplate + index + ".ebin");
            outputStream = new FileStream(fileHandle, FileAccess.Write);
        }



        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Close()
        {
            outputStream.Close();
        }

        public override void Flush()
        {
            outputStream.Flush();
        }

        public override long Length
        {
            get { return outputStream.Length; }
        }

        public override long Position
        {
            get
            {
                return outputStream.Position;
            }
            set
            {
                outputStream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            outputStream.SetLength(value);
        }

        /// <summary>
        /// A write that keeps the part below splitSize goes straight in and is flushed. Otherwise
        /// the part is filled to exactly splitSize, the next part opens, and the rest is written by
        /// recursion, so a large write can fill several parts. Example: splitSize 10, 8 written,
        /// count 5 writes 2 bytes, opens part 1 and recurses with 3. A write landing exactly on
        /// splitSize still rolls over, leaving an empty new part open.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (bytesWritten + count < splitSize)
            {
                outputStream.Write(buffer, offset, count);
                bytesWritten+= count;
                outputStream.Flush();
            }
            else
            {
                outputStream.Write(buffer, offset, splitSize - bytesWritten);
                outputStream.Flush();
                outputStream.Close();
                index++;
                streamHandle = FileRoutines.GetFileHandle(fileTemplate + index + ".ebin", true);
                Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(streamHandle, true);
                if (fileHandle.IsInvalid)
                    throw new Exception("Unable to open file " + fileTemplate + index + ".ebin");
                outputStream = new FileStream(fileHandle, FileAccess.Write);
                int written = splitSize - bytesWritten;
                bytesWritten = 0;
                Write(buffer, offset + written, count - written);
            }
        }
    }
}
