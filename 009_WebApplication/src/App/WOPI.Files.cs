/*
 * Serves the WOPI file and lock requests for one file of a vault object. Each file handler first
 * finds the file through GetRequestedFile and answers file-unknown when the object version holds
 * no file with the requested ID. CheckFileInfo writes JSON metadata, GetFile streams the bytes in
 * blocks, and PutFile writes the request body as a new file version. Lock and Unlock keep lock
 * strings in the shared Locks dictionary, keyed by the request's RawID, and PutFile reads that
 * dictionary to decide whether a write may proceed. An entry whose Expired is set counts as no
 * lock at all.
 */
using CyviRel.Web.Service.Structs;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Web;

namespace GARTANO
{
    /// <summary>
    /// WOPI: the file requests (CheckFileInfo, GetFile, PutFile) and the locks (Lock, Unlock) on one file of a vault object.
    /// </summary>
    public partial class wopi
    {
        /// <summary>
        /// Download block size of 1,048,576 bytes; a 2.5 MiB file is read in three calls, at
        /// offsets 0, 1048576 and 2097152.
        /// </summary>
        private const int BlockSize = 1024 * 1024;

        /// <summary>The file that the request names, in the object version it names (the latest when it names none).</summary>
        private CyviRelAPI.ObjectFile GetRequestedFile(WopiRequest requestData, out CyviRelAPI.ObjectVersion version)
        {
            var objVer = requestData.objVer.toMFType();
            // The second argument is true only when the requested version number is -1, which the
            // summary above takes as naming no version.
            version = logicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1);
            foreach (CyviRelAPI.ObjectFile file in version.Files)
            {
                if (file.ID == requestData.File.ID)
                    return file;
            }
            // Every caller turns this null into a file-unknown response.
            return null;
        }

        private void HandleCheckFileInfoRequest(HttpContext context, WopiRequest requestData)
        {
            CyviRelAPI.ObjectVersion version;
            var file = GetRequestedFile(requestData, out version);
            if (file == null)
            {
                ReturnFileUnknown(context.Response);
                return;
            }

            var session = logicContext.Vault.SessionInfo;
            // Writing is offered only for an EDIT action outside history view, with a licence that
            // allows modifications and a vault not opened read-only; ReadOnly is always the
            // opposite of UserCanWrite.
            bool canWrite = !requestData.HistoryView && string.Equals(requestData.Action, "EDIT", StringComparison.OrdinalIgnoreCase)
                && session.LicenseAllowsModifications && !logicContext.Vault.ReadOnlyAccess;
            var info = new CheckFileInfoResponse
            {
                BaseFileName = string.IsNullOrEmpty(file.Extension) ? file.Title : file.Title + "." + file.Extension,
                OwnerId = requestData.VaultGUID,
                Size = file.LogicalSize,
                Version = file.Version.ToString(),
                UserCanWrite = canWrite,
                ReadOnly = !canWrite,
                SupportsLocks = true,
                SupportsUpdate = true,
                UserCanNotWriteRelative = true,
                UserFriendlyName = session.AccountName,
                UserId = session.UserID.ToString(),
                CloseUrl = requestData.MainAppURL
            };
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(info));
            ReturnSuccess(context.Response);
        }

        private void HandleGetFileRequest(HttpContext context, WopiRequest requestData)
        {
            CyviRelAPI.ObjectVersion version;
            var file = GetRequestedFile(requestData, out version);
            if (file == null)
            {
                ReturnFileUnknown(context.Response);
                return;
            }

            var files = logicContext.Vault.ObjectFileOperations;
            var download = files.DownloadFileInBlocks_BeginEx2(version.ObjVer.ObjID, file.FileVer);
            context.Response.ContentType = "application/octet-stream";
            context.Response.AppendHeader("X-WOPI-ItemVersion", file.Version.ToString());
            // The offset grows by BlockSize until it reaches FileSize, so an empty file writes no
            // block but still succeeds.
            for (long offset = 0; offset < download.FileSize; offset += BlockSize)
                context.Response.BinaryWrite(files.DownloadFileInBlocks_ReadBlock(download.DownloadID, BlockSize, offset));
            ReturnSuccess(context.Response);
        }

        /// <summary>Writes the request's body as a new version of the file: check out, upload, check in. Needs the file's lock (an unlocked file only when it is empty).</summary>
        private void HandlePutFileRequest(HttpContext context, WopiRequest requestData)
        {
            CyviRelAPI.ObjectVersion version;
            var file = GetRequestedFile(requestData, out version);
            if (file == null)
            {
                ReturnFileUnknown(context.Response);
                return;
            }

            string lockHeader = context.Request.Headers["X-WOPI-Lock"];
            LockInfo lockInfo;
            bool locked;
            lock (Locks) { locked = Locks.TryGetValue(requestData.RawID, out lockInfo) && !lockInfo.Expired; }
            // A locked file needs the request's X-WOPI-Lock to equal the stored lock; an unlocked
            // file may be written only while it is empty (LogicalSize 0). A mismatch reports the
            // current lock, or none when the file is unlocked.
            if (locked ? lockInfo.Lock != lockHeader : file.LogicalSize != 0)
            {
                ReturnLockMismatch(context.Response, locked ? lockInfo.Lock : null);
                return;
            }

            byte[] bytes;
            using (var body = new MemoryStream())
            {
                // The whole body is buffered, so its length is known for the single upload block
                // and the commit.
                context.Request.InputStream.CopyTo(body);
                bytes = body.ToArray();
            }

            var objects = logicContext.Vault.ObjectOperations;
            var files = logicContext.Vault.ObjectFileOperations;
            // Any failure in the upload or the check-in undoes this checkout and rethrows, so the
            // object is not left checked out.
            var checkedOut = objects.CheckOut(version.ObjVer.ObjID);
            try
            {
                int upload = files.UploadFileBlockBegin();
                files.UploadFileBlock(upload, bytes.Length, 0, bytes);
                files.UploadFileCommitEx(upload, checkedOut.ObjVer.ObjID, file.FileVer, bytes.Length);
                checkedOut = objects.CheckIn(checkedOut.ObjVer);
            }
            catch
            {
                objects.UndoCheckout(checkedOut.ObjVer);
                throw;
            }

            // The checked-in version is searched for the same file ID, and its new version number
            // is returned in X-WOPI-ItemVersion.
            foreach (CyviRelAPI.ObjectFile newFile in checkedOut.Files)
            {
                if (newFile.ID == file.ID)
                    context.Response.AppendHeader("X-WOPI-ItemVersion", newFile.Version.ToString());
            }
            ReturnSuccess(context.Response);
        }

        private void HandleLockRequest(HttpContext context, WopiRequest requestData)
        {
            string lockHeader = context.Request.Headers["X-WOPI-Lock"];
            LockInfo lockInfo;
            // An expired entry counts as absent and is replaced by the request's lock in the else
            // branch.
            if (Locks.TryGetValue(requestData.RawID, out lockInfo) && !lockInfo.Expired)
            {
                if (lockInfo.Lock != lockHeader)
                {
                    ReturnLockMismatch(context.Response, lockInfo.Lock);
                    return;
                }
                // The same lock again renews it.
                lockInfo.DateCreated = DateTime.UtcNow;
            }
            else
            {
                Locks[requestData.RawID] = new LockInfo { Lock = lockHeader, DateCreated = DateTime.UtcNow };
            }
            ReturnSuccess(context.Response);
        }

        private void HandleUnlockRequest(HttpContext context, WopiRequest requestData)
        {
            string lockHeader = context.Request.Headers["X-WOPI-Lock"];
            LockInfo lockInfo;
            // Unlock succeeds only when the request carries the exact lock of an unexpired entry.
            if (!Locks.TryGetValue(requestData.RawID, out lockInfo) || lockInfo.Expired || lockInfo.Lock != lockHeader)
            {
                // The mismatch reply carries the stored lock only while it is still valid; with no
                // entry or an expired one it carries null.
                ReturnLockMismatch(context.Response, lockInfo != null && !lockInfo.Expired ? lockInfo.Lock : null);
                return;
            }
            // Removing the entry makes the file unlocked, so a later PutFile succeeds only while
            // the file is empty.
            Locks.Remove(requestData.RawID);
            ReturnSuccess(context.Response);
        }
    }
}
