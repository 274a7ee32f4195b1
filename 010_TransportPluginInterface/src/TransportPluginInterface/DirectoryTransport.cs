using System.Collections.Generic;

namespace CyviRel.DataTransport
{
    /// <summary>Interface for directory transport.</summary>
    public interface IDirectoryTransport
    {
        /// <summary>Optimal file split size, in megabyte.</summary>
        uint OptimalFileSplitSizeInMB { get; }
        
        /// <summary>Method for get list of directory.</summary>
        /// <returns>List of string.</returns>
        IEnumerable<string> DownloadDirectories();

        /// <summary>Method for download using transport option.</summary>
        /// <param name="options">Option for transporting.</param>
        /// <returns>List of string.</returns>
        IEnumerable<string> DownloadDirectories(TransportOptions options);

        /// <summary>Method for finilizing download</summary>
        /// <param name="ignoreFileName">Name of ignore file.</param>
        /// <param name="directory">Path to directory.</param>
        void FinalizeDownload   (string ignoreFileName, string directory);

        /// <summary>Method for finalize download.</summary>
        /// <param name="ignoreFileName">Name of ignore file.</param>
        /// <param name="directories">List of path to directory.</param>
        void FinalizeDownload   (string ignoreFileName, IEnumerable<string> directories);

        /// <summary>Method for upload directoty.</summary>
        void UploadDirectory();

        /// <summary>Method for upload directory using option.</summary>
        /// <param name="options">Option for transporting.</param>
        void UploadDirectory    (TransportOptions options);

        /// <summary>Method for cancel process.</summary>
        void Cancel();

        /// <summary>Method for remove successful downloaded.</summary>
        /// <param name="directories">List of path to directory.</param>
        /// <param name="readyFileName">Name of ready file.</param>
        void RemoveSuccessfulDownload(IEnumerable <string> directories, string readyFileName);

        /// <summary>Method for remove successful downloaded.</summary>
        /// <param name="directory">path to directory.</param>
        /// <param name="readyFileName">Name of ready file.</param>
        void RemoveSuccessfulDownload(string directory, string readyFileName);

    }
}
