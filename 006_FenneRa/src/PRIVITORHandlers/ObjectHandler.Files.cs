/*
 * Reads each posted form file into memory and sends it to the vault's upload area in one block,
 * giving back its upload ID, title, extension and size. The "/filesws" route stops there and
 * answers with those upload records. The other two routes check the object out through a
 * CheckOutScope, commit each upload into a file of the checked-out version, commit the scope and
 * answer with the object version read again. Upload is shared by all three routes, and PostedFiles
 * yields the request's files in form order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using CyviRel.Web.Service.Structs;
using PRIVITOR.Utils;

namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// File uploads as UploadFrame.aspx posts them (a form with one or more files): into the vault's upload area for a
    /// new object ("/filesws"), as new files of an object, or as the new contents of one of its files.
    /// </summary>
    public partial class ObjectHandler
    {
        [RestMethod("/filesws", Method = "POST")]
        public Union<UploadInfo, UploadInfo[]> UploadFiles()
        {
            // ToArray sends every posted file to the upload area before the count is checked; an
            // empty form throws ArgumentException, which RESTError reports as 400.
            UploadInfo[] uploads = PostedFiles().Select(Upload).ToArray();
            if (uploads.Length == 0)
                throw new ArgumentException("No file was posted.");
            // One file is answered as a single UploadInfo and two or more as an array, so the
            // answer's shape depends on how many files were posted.
            return uploads.Length == 1 ? new Union<UploadInfo, UploadInfo[]>(uploads[0]) : new Union<UploadInfo, UploadInfo[]>(uploads);
        }

        /// <summary>Adds the posted files to the object; a file whose name the object already has is not added but reported.</summary>
        [RestMethod("/objects/(type)/(objectid)/(version)/files", Method = "POST")]
        public ExtendedObjectVersion AddFiles(string typeID, string objectID, string version)
        {
            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeID, objectID, version, true);
            var duplicates = new List<string>();
            // Commit runs only after every posted file is handled, so an exception inside the loop
            // skips it.
            using (var scope = new CheckOutScope(LogicContext, LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1)))
            {
                foreach (HttpPostedFile posted in PostedFiles())
                {
                    UploadInfo upload = Upload(posted);
                    // Title and extension come from the upload record, so a clashing file has
                    // already been sent to the upload area; both must match ignoring case, e.g.
                    // "Plan.PDF" clashes with "plan.pdf" but not with "plan.docx".
                    if (scope.ObjectVersion.Files.Any(f => string.Equals(f.Title, upload.Title, StringComparison.OrdinalIgnoreCase) && string.Equals(f.Extension, upload.Extension, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The clash is reported by the posted name without its client path.
                        duplicates.Add(Path.GetFileName(posted.FileName));
                        continue;
                    }
                    // AddEmptyFile creates the file in the checked-out version, then
                    // UploadFileCommitEx fills it from the uploaded block by upload ID and size.
                    CyviRelAPI.FileVer fileVer = LogicContext.Vault.ObjectFileOperations.AddEmptyFile(scope.ObjectVersion.ObjVer, upload.Title, upload.Extension);
                    LogicContext.Vault.ObjectFileOperations.UploadFileCommitEx(upload.UploadID.Value, scope.ObjectVersion.ObjVer.ObjID, fileVer, upload.Size.Value);
                }
                scope.Commit();
                return new ExtendedObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, true), null, null, LogicContext) { DuplicateFilesUploadFailed = duplicates.ToArray() };
            }
        }

        /// <summary>Replaces the contents of a file of the object with the posted file.</summary>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)", Method = "PUT")]
        public ObjectVersion ReplaceFile(string typeID, string objectID, string version, string fileParam)
        {
            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeID, objectID, version, true);
            // Only the first posted file is used; any others are ignored.
            HttpPostedFile posted = PostedFiles().FirstOrDefault();
            if (posted == null)
                throw new ArgumentException("No file was posted.");
            using (var scope = new CheckOutScope(LogicContext, LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1)))
            {
                CyviRelAPI.ObjectFile file = Parser.GetFileByIDOrGUID(scope.ObjectVersion.Files, fileParam, scope.ObjectVersion);
                UploadInfo upload = Upload(posted);
                // The upload is committed into the existing FileVer, so the posted file's own
                // title and extension are not applied.
                LogicContext.Vault.ObjectFileOperations.UploadFileCommitEx(upload.UploadID.Value, scope.ObjectVersion.ObjVer.ObjID, file.FileVer, upload.Size.Value);
                scope.Commit();
                return new ObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, true));
            }
        }

        private IEnumerable<HttpPostedFile> PostedFiles()
        {
            // An index loop is used because enumerating an HttpFileCollection yields its keys, not
            // the files.
            HttpFileCollection files = HttpContext.Request.Files;
            for (int i = 0; i < files.Count; i++)
                yield return files[i];
        }

        /// <summary>Sends a posted file to the vault's upload area.</summary>
        private UploadInfo Upload(HttpPostedFile posted)
        {
            var bytes = new byte[posted.ContentLength];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so it is repeated until ContentLength
            // bytes are in.
            while (read < bytes.Length)
                read += posted.InputStream.Read(bytes, read, bytes.Length - read);
            int uploadID = LogicContext.Vault.ObjectFileOperations.UploadFileBlockBegin();
            LogicContext.Vault.ObjectFileOperations.UploadFileBlock(uploadID, bytes.Length, 0, bytes);
            string name = Path.GetFileName(posted.FileName);
            // For "C:\docs\Plan.v2.docx" the name is "Plan.v2.docx", the title "Plan.v2" and the
            // extension "docx"; a name without a dot gives an empty extension.
            return new UploadInfo { UploadID = uploadID, Title = Path.GetFileNameWithoutExtension(name), Extension = Path.GetExtension(name).TrimStart('.'), Size = bytes.Length };
        }
    }
}
