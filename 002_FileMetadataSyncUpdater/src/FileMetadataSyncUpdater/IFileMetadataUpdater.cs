namespace CyviRel.FileMetadataSync
{
    using System.Runtime.InteropServices;
    using System;
    using CyviRelAPI;

    /// <summary>
    /// CyviRel File metadata update interface for .NET.
    /// Implemented for example by CyviRel.FileMetadataSync.FileMetadataUpdater.
    /// </summary>
    [ComVisible(true)]
    [Guid("62A477B0-D0BE-575F-97BE-D1DED0E2B3AB")]
    public interface IFileMetadataUpdater
    {
        /// <summary>
        /// Returns true only when the file was rewritten to dstFile. With failOnUnsupportedFile
        /// set, an unknown extension throws instead of returning false.
        /// </summary>
        bool UpdateFileMetadata(Vault vault, ObjVer objVer, string srcFile, string dstFile, bool failOnUnsupportedFile);
    }
}
