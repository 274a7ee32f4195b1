/*
 * Per-format updater contract: reports handled extensions and rewrites a file's metadata,
 * returning whether output was written.
 */
using System.Collections.Generic;
using CyviRelAPI;

namespace CyviRel.FileMetadataSync.FileFormats
{
    internal interface IFileUpdater
    {
        bool UpdateDocumentMetadata(Vault vault, ObjVer objver, string srcFile, string dstFile);

        IEnumerable<string> GetSupportedExtensions();
    }
}
