using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.IO;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    /// <summary>
    /// Actual implementation of IFileContentSource that can be inherited with additional source requests to the vault
    /// when run inside the external connector host. This doesn't do actual file requests. Instead it reads local file
    /// this is used when we cannot use generic file underlying implementation of IFIleContentSource to access to the source file
    /// in which case our only alternative is to use the local file found in User vault cache.
    /// </summary>
    public class FileContentSourceOnDisk : MarshalByRefObject, IFileContentSource
    {
        private string filePath;
        private string extractedText = null;
        private int extractedTextMaxLength;
        private object extractedTextLock = new object();
        IServerAccess hostAccess;

        /// <summary>
        /// FileInfo.Extension includes the leading dot, so "report.pdf" gives "pdf" here. A file
        /// with no extension gives "".
        /// </summary>
        public string Extension
        {
            get
            {
                var ext = new FileInfo(filePath).Extension;
                if (string.IsNullOrEmpty(ext))
                {
                    return "";
                }
                return ext.Substring(1);
            }
        }

        /// <summary>
        /// This is re-read from disk on every call, so it throws if the file is removed after
        /// construction.
        /// </summary>
        public long Size
        {
            get { return new FileInfo(filePath).Length; }
        }

        public Stream GetFileStream()
        {
            // FileShare.Read lets other readers open the file but not writers. The caller owns and
            // must dispose the stream.
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public string GetAsText(int maxLength = int.MaxValue)
        {
            lock(extractedTextLock)
            {
                // The cache is keyed only on maxLength. Asking with a different maxLength
                // re-extracts and replaces the cached text, and a null result is re-requested on
                // each call.
                if (this.extractedText == null || this.extractedTextMaxLength != maxLength)
                {
                    this.extractedText = hostAccess.IntelligenceServices.GetTextContent(this.filePath, maxLength);
                    this.extractedTextMaxLength = maxLength;
                }
                return this.extractedText;
            }
        }

        public FileContentSourceOnDisk(IServerAccess hostAccess, string filePath)
        {
            // The file's existence is checked only here. Later calls can still fail if the file
            // disappears.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }

            this.filePath = filePath;
            this.hostAccess = hostAccess;
        }
    }
}
