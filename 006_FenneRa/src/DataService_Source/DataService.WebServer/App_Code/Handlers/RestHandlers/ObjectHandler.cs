using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Structs.Input;
using CyviRelAPI;
using AccessAPI = CyviRelAPI;
using Structs = CyviRel.Web.Service.Structs;
using CyviRel.Web.Resources;
using PRIVITOR.Utils;
using CyviRel.Web.Service.Registry;
using System.IO;

namespace PRIVITOR.RestHandlers
{
    public partial class ObjectHandler : RestHandler
    {       
        /// <summary>
        /// Create a new object.
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="creationInfo"></param>
        /// <response cref="CyviRel.Web.Service.Structs.ObjectVersion">The created object version</response>
        /// <response class="creation">Create new object</response>
        /// <response code="200">OK</response>
        [RestMethod("/objects/(type)", Method = "POST")]
        public Structs.ObjectVersion CreateObject(string typeID, ObjectCreationInfo creationInfo)
        {
            int? type;
            bool checkIn;
            try
            {
                // checkIn defaults to true, and bool.Parse accepts "true" or "false" in any case.
                // A non-numeric type or any other checkIn text becomes an ArgumentException.
                type = int.Parse(typeID);
                checkIn = bool.Parse(GetParameter("checkIn", "true"));
            }
            catch (FormatException e)
            {
                throw new ArgumentException("Could not parse arguments", e);
            }

            //Files:
            if (creationInfo.Files == null)
            {
                // Replacing a null list lets both loops over Files run without null checks.
                creationInfo.Files = new List<UploadInfo>();
            }

            // The order in which empty files are added here (request files, then template files,
            // then source object files) is the order in which the upload loops below read them
            // back by index from the created version. A change to one sequence must be mirrored in
            // the other.
            var sourceFiles = new AccessAPI.SourceObjectFiles();
            foreach (var file in creationInfo.Files)
            {
                sourceFiles.AddEmptyFile(file.Title, file.Extension);
            }

            AccessAPI.ObjectVersion templateObjVer = null;


            // FROM TEMPLATE

            Structs.ObjVer templateFiles = creationInfo.TemplateForFiles;
            if (templateFiles != null)
            {
                templateObjVer = LogicContext.Vault.ObjectOperations.GetObjectInfo(templateFiles.toMFType(), false, false);
                foreach (AccessAPI.ObjectFile file in templateObjVer.Files)
                {
                    //Note: templateObjVer could be used when adding the files but for now we simply check-in empty files
                    // similarly like PRIVITOR or MFClient would normally do
                    sourceFiles.AddEmptyFile(file.Title, file.Extension);
                }
            }

            // FROM REQUEST - from the WF

            if (creationInfo.SourceObjectFiles != null)
            {
                // Add the source files using single file paths.
                foreach (Structs.SourceObjectFile fileInfo in creationInfo.SourceObjectFiles)
                {
                    sourceFiles.AddEmptyFile(fileInfo.Title, fileInfo.Extension);
                }
            }

            //PROPERTIES:

            AccessAPI.PropertyValues propertyValues = new AccessAPI.PropertyValues();

            bool checkInImmediately = false;
            // An object with exactly one file is created as single-file by default. A SingleFile
            // property value in the request overrides this and must hold a bool.
            if (sourceFiles.Count == 1)
                checkInImmediately = true;

            foreach (Structs.PropertyValue inVal in creationInfo.PropertyValues)
            {
                // Property values without a typed value are left out entirely.
                if (inVal.TypedValue != null)
                {
                    propertyValues.Add(-1, inVal.toMFType());

                    if (inVal.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile)
                    {
                        // SingleFile has a priority over the target state
                        checkInImmediately = (bool)inVal.TypedValue.Value;
                    }
                }
            }

            // Transition (we will move to MF_BUILT_IN_PROP_STATE_INIT after check-in)
            if (creationInfo.Workflow != null)
            {
                AccessAPI.Lookup workflow = new AccessAPI.Lookup();
                workflow.Item = creationInfo.Workflow.Value;
                workflow.Version = -1;
                workflow.VersionEx.Type = AccessAPI.MFObjVerVersionType.MFObjVerVersionTypeLatest;
                AccessAPI.TypedValue val = new AccessAPI.TypedValue();
                val.SetValueToLookup(workflow);

                AccessAPI.PropertyValue prop = new AccessAPI.PropertyValue();
                prop.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow;
                prop.Value = val;

                propertyValues.Add(-1, prop);
            }

            //ACL:
            AccessAPI.AccessControlList acl = null;
            // A named ACL takes precedence over an explicit ACL. In compatibility mode, a named
            // ACL that cannot be read is ignored and the object is created without an ACL.
            if (creationInfo.NamedACL.HasValue)
            {
                try
                {
                    acl = LogicContext.Vault.NamedACLOperations.GetNamedACL(creationInfo.NamedACL.Value).AccessControlList;
                }
                catch (Exception)
                {
                    if (!Helper.GARTANOCompatibility)
                        throw;
                }
            }
            else if (creationInfo.ACL != null)
            {
                acl = creationInfo.ACL.ToMFType();
            }

            // CREATE OBJECT 

            AccessAPI.ObjectVersionAndProperties objectVersionAndProperties;

            if (acl == null)
            {
                objectVersionAndProperties = LogicContext.Vault.ObjectOperations.CreateNewObjectEx(type.Value, propertyValues, sourceFiles, checkInImmediately, false, null);
            }
            else
            {
                objectVersionAndProperties = LogicContext.Vault.ObjectOperations.CreateNewObjectEx(
                    type.Value, propertyValues, sourceFiles, checkInImmediately, false, acl
                );
            }

            // In order to be robust, we nede to be able to undo the changes when commiting fails;
            // Interactive UI session does not cope with this.

            var parallelVault = LogicContext.Vault.CloneForParallelActivity() as AccessAPI.Vault;
            // The sink is registered on the parallel vault, and check-in is done through that
            // vault. A push request raised during check-in is therefore captured in sink.Request
            // for the e-signature error below.
            Structs.CyviRelAPIJSON.ServerDataPushSink sink = new Structs.CyviRelAPIJSON.ServerDataPushSink(); // Not set to "this", because this is PRIVITOR
            parallelVault.ServerDataPushOperations.SetServerDataPushSink(sink);

            Structs.ObjectVersion committedObject = null;

            try
            {
                int fileIndex = 1; // including 0 dummy file

                foreach (var file in creationInfo.Files)
                {
                    // Index 0 of the created version's files is skipped. Request files take the
                    // next slots in the order they were listed, and fileIndex carries on into the
                    // template and source-file loops.
                    AccessAPI.FileVer fileVer = objectVersionAndProperties.VersionData.Files[fileIndex++].FileVer;

                    // From resources

                    if (creationInfo.IsBlankTemplate)
                    {
                        string templateFolder = TemplateDialogState.GetTemplatePath(type.Value);
                        string path = Path.Combine(templateFolder, file.Title);
                        // Titles that resolve outside the template folder, such as ones containing
                        // ".." or a rooted path, are skipped, as are missing files. The file then
                        // stays empty unless an upload below fills it. Path.Combine returns the
                        // second argument when it is rooted, which is why the check is made on the
                        // combined path.
                        if (IsPathWithinFolder(templateFolder, path) && File.Exists(path))
                        {
                            LogicContext.Vault.ObjectFileOperations.UploadFileEx(objectVersionAndProperties.ObjVer.ObjID, fileVer, path);
                        }
                    }

                    // An UploadID of null or 0 means there is nothing to commit for this file.
                    if (file.UploadID != null && file.UploadID != 0)
                    {
                        if (file.Size == null)
                        {
                            string startOfExceptionString = file.Title;
                            if (file.Extension != string.Empty)
                                startOfExceptionString += "." + file.Extension;
                            throw new ArgumentException(
                                String.Format("Size must be specified when committing uploads. File '{0}' does not have size specified.", startOfExceptionString)
                            );
                        }

                        // commitSize should be the file size returned from the Upload web service call.
                        LogicContext.Vault.ObjectFileOperations.UploadFileCommitEx(file.UploadID.Value, objectVersionAndProperties.ObjVer.ObjID, fileVer, file.Size.Value);
                    }
                }

                // Copy from version created from object template
                if (templateObjVer != null)
                {
                    foreach (AccessAPI.ObjectFile file in templateObjVer.Files)
                    {
                        AccessAPI.FileVer fileVer = objectVersionAndProperties.VersionData.Files[fileIndex].FileVer;

                        // Content is copied in blocks of 8192 bytes, and the last block is
                        // shorter. For a 20000-byte file the blocks are 8192, 8192 and 3616 bytes,
                        // and count ends at 20000, which is the size passed to the commit.
                        int pChunkSize = 1024 * 8;
                        long count = 0;

                        // Read and write chunk by chunk.
                        int uploadID = LogicContext.Vault.ObjectFileOperations.UploadFileBlockBegin();
                        AccessAPI.FileDownloadSession session = null;
                        if (templateObjVer.ObjectCheckedOutToThisUser && file.Version > 1)
                        {
                            // When existing versions of any file except the last one needs to be downloaded, we must specify it explicitly:
                            // Note: we could decrement the version when counting the file number (above) but we would always need to
                            // download the middle version which does not make sense since we internally download the object always
                            // from the state of its last commit.
                            // (Currently the only way how to download the middle version is to CheckOut and download so that
                            // the latest version becomes an intermediate version too).
                            session = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_Begin(
                                file.ID,
                                file.Version - 1);
                        }
                        else
                        {
                            session = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_BeginEx2(
                                templateObjVer.ObjVer.ObjID,
                                file.FileVer);
                        }

                        while (count < session.FileSize)
                        {
                            // Calculate a safe size for the chunk.
                            int size = (int)Math.Min((long)pChunkSize, (session.FileSize - count));
                            // Write the file to the chunk with the specified size.
                            LogicContext.Vault.ObjectFileOperations.UploadFileBlock(uploadID, size, count,
                                LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(
                                session.DownloadID, size, count));
                            count += size;
                        }

                        // Commit the uploaded file
                        LogicContext.Vault.ObjectFileOperations.UploadFileCommitEx(uploadID, objectVersionAndProperties.ObjVer.ObjID, fileVer, count);

                        fileIndex++;
                    }
                }


                // Copy from server
                if (creationInfo.SourceObjectFiles != null)
                {
                    // Add the source files using single file paths.
                    foreach (Structs.SourceObjectFile sourceFile in creationInfo.SourceObjectFiles)
                    {
                        AccessAPI.FileVer fileVer = objectVersionAndProperties.VersionData.Files[fileIndex].FileVer;
                        AccessAPI.ObjectVersion sourceObj = LogicContext.Vault.ObjectOperations.GetObjectInfo(sourceFile.ObjOrFileVer.ObjVer.toMFType(), false, false);
                        AccessAPI.FileVer sourceFileVer = sourceFile.ObjOrFileVer.FileVer.toMFType();

                        // The requested file version must be one of the files of the stated source
                        // object version, matched on ID, version and both external repository IDs.
                        // Otherwise the copy is refused and the creation is rolled back by the
                        // catch below.
                        bool belongToObject = false;
                        foreach (AccessAPI.ObjectFile oldSourcefile in sourceObj.Files)
                        {
                            if (oldSourcefile.ID == sourceFileVer.ID &&
                                oldSourcefile.Version == sourceFileVer.Version &&
                                oldSourcefile.ExternalRepositoryFileID == sourceFileVer.ExternalRepositoryFileID &&
                                oldSourcefile.ExternalRepositoryFileVersionID == sourceFileVer.ExternalRepositoryFileVersionID
                            )
                            {
                                belongToObject = true;
                                break;
                            }
                        }

                        if (!belongToObject)
                            throw new Exception("Source object file not found");

                        int pChunkSize = 1024 * 8;
                        long count = 0;

                        // Read and write chunk by chunk.
                        int uploadID = LogicContext.Vault.ObjectFileOperations.UploadFileBlockBegin();
                        AccessAPI.FileDownloadSession session = null;
                        if (sourceObj.ObjectCheckedOutToThisUser && sourceFileVer.Version > 1)
                        {
                            // When existing versions of any file except the last one needs to be downloaded, we must specify it explicitly:
                            // Note: we could decrement the version when counting the file number (above) but we would always need to
                            // download the middle version which does not make sense since we internally download the object always
                            // from the state of its last commit.
                            // (Currently the only way how to download the middle version is to CheckOut and download so that
                            // the latest version becomes an intermediate version too).
                            session = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_Begin(
                                sourceFileVer.ID,
                                sourceFileVer.Version - 1);
                        }
                        else
                        {
                            session = LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_BeginEx2(
                                sourceObj.ObjVer.ObjID,
                                sourceFileVer);
                        }

                        while (count < session.FileSize)
                        {
                            // Calculate a safe size for the chunk.
                            int size = (int)Math.Min((long)pChunkSize, (session.FileSize - count));
                            // Write the file to the chunk with the specified size.
                            LogicContext.Vault.ObjectFileOperations.UploadFileBlock(uploadID, size, count,
                                LogicContext.Vault.ObjectFileOperations.DownloadFileInBlocks_ReadBlock(
                                session.DownloadID, size, count));
                            count += size;
                        }

                        // Commit the uploaded file
                        LogicContext.Vault.ObjectFileOperations.UploadFileCommitEx(uploadID, objectVersionAndProperties.ObjVer.ObjID, fileVer, count);

                        fileIndex++;
                    }
                }

                if (creationInfo.Workflow != null)
                {
                    AccessAPI.ObjectVersionWorkflowState workflow = LogicContext.Vault.ObjectPropertyOperations.GetWorkflowState(
                        objectVersionAndProperties.ObjVer,
                        false // Do not refresh, we have just created the object
                    );

                    // To avoid having the state checked up by the server, we will be setting a pseudo value to
                    // the state BEFORE the check-in and set it back to the correct state AFTER the check-in.
                    workflow.State.TypedValue.SetValue(AccessAPI.MFDataType.MFDatatypeLookup, PSEUDOVALUE_FIRSTSTATE);

                    objectVersionAndProperties = LogicContext.Vault.ObjectPropertyOperations.SetWorkflowState(objectVersionAndProperties.ObjVer, workflow);
                }

                // Without check-in, the object is returned as created and stays checked out.
                if (checkIn)
                    committedObject = new Structs.ObjectVersion(parallelVault.ObjectOperations.CheckIn(objectVersionAndProperties.ObjVer));
                else
                    committedObject = new Structs.ObjectVersion(objectVersionAndProperties.VersionData);
            }
            catch (Exception e)
            {
                // Undo the moment that we fail while commiting.
                LogicContext.Vault.ObjectOperations.UndoCheckout(objectVersionAndProperties.ObjVer);

                Exception exceptionToThrow = e;
                // An e-signature failure is recognised only by its message text. It is replaced
                // with an exception carrying the request the sink captured; all other errors are
                // rethrown as they came.
                if (e.Message.Contains(ESignException.ErrorMessage))
                {
                    exceptionToThrow = new ESignException(sink.Request, LogicContext);
                }

                // THIS MUST BE CALLED ON SUCCESS AND ON FAIILIURE AS WELL:
                parallelVault.ServerDataPushOperations.SetServerDataPushSink(null);

                throw exceptionToThrow;
            }

            // THIS MUST BE CALLED ON SUCCESS AND ON FAIILIURE AS WELL:
            parallelVault.ServerDataPushOperations.SetServerDataPushSink(null);

            return committedObject;
        }

        /// <summary>
        /// Synchronize or check-out a single object.
        /// <para>For example, <c>/objects/0/42/latest/sync</c>.</para>
        /// </summary>
        /// <param name="typeID">The type.</param>
        /// <param name="objectID">The object ID.</param>
        /// <param name="version">The version and, optionally, the external repository version ID.
        /// <para>For example, <c>latest</c>, <c>2</c>, <c>-20!externalversionid</c>.</para>
        /// <para>Optionally, the content of most versions (i.e. all except "latest" version) can be edited
        /// without the check-out step. To do that, <c>!CheckedOutOffline_</c> suffix must be added 
        /// to the version part of URL. For example,
        /// <c>/objects/0/42/1!CheckedOutOffline_/sync/</c> will force CyviRel server to look for 
        /// a version 1 which is checked out. After that the file attachments will be abled to be edited.</para>
        /// </param>
        /// <response cref="CyviRel.Web.Service.Structs.ExtendedObjectVersion">Complete extended object version information.</response>
        /// <response class="creation">Check-out, synchronization and modification.</response>
        /// <response code="200">OK</response>
        [RestMethod("/objects/(type)/(objectid)/(version)/sync", Method = "POST")]
        public ExtendedObjectVersion SyncObject(string typeID, string objectID, string version, OfflineObjectUpdateInfo updateInfo)
        {
            // An update without a body is rejected before anything is checked out.
            if (updateInfo == null)
                throw new ArgumentException();

            bool checkedOutOffline = false;
            // The suffix is stripped before parsing, and the flag remembers it for the version
            // check after check-out.
            if (version != null && version.Contains("!CheckedOutOffline_"))
            {
                version = version.Replace("!CheckedOutOffline_", "");
                checkedOutOffline = true;
            }

            AccessAPI.ObjVer objVer = Parser.GetObjVer(typeID, objectID, version, true);
            AccessAPI.ObjectVersion objectVersion = null;

            bool checkedOut = false;

            // True if propertyValues has other properties which are not updated directly.
            bool additionalParse = false;

            try
            {
                objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true, false);

                if (updateInfo.PropertyValues != null)
                {
                    ObjectsUpdateInfo properties = new ObjectsUpdateInfo(new Structs.ObjVer(objectVersion.ObjVer), updateInfo.PropertyValues, true);
                    // additionalParse decides whether the filtered SetProperties step further down
                    // runs at all.
                    additionalParse = PrepareSetPropertiesParamsOfMultipleObjects(properties).Count > 0;
                }

                // This variable is used to remember whether we need to undo check-out if the update operation fails.
                AccessAPI.ObjectVersion objectVersionBeforeCheckOutUpdate = objectVersion;

                // checkedOut records that this call made the check-out, so only such a check-out
                // is undone on failure. An object already checked out to this user on this
                // computer is left as it is.
                if (!objectVersion.ObjectCheckedOutToThisUserOnThisComputer)
                {
                    // Check out the object.
                    AccessAPI.ObjID id = objVer.ObjID;
                    objectVersion = LogicContext.Vault.ObjectOperations.CheckOut(id);
                    checkedOut = true;
                }

                // Check whether specified version is valid. It is important to retrieve the up to date info after adding the update.
                if (checkedOutOffline)
                {
                    // The version part may arrive URL-encoded and prefixed with "/" and "u". For
                    // example, "/u123" becomes "123" before the comparison below.
                    string fixedVersionNumber = System.Web.HttpUtility.UrlDecode(version);
                    if (fixedVersionNumber.StartsWith("/")) fixedVersionNumber = fixedVersionNumber.Substring(1);
                    if (fixedVersionNumber.StartsWith("u")) fixedVersionNumber = fixedVersionNumber.Substring(1);

                    // The request is redirected to the checked-out version when the decoded
                    // version matches the external version ID seen before check-out, or when this
                    // call did not check the object out. objVer and the version string are rebuilt
                    // from that version, so later calls that take typeID, objectID and version
                    // address it.
                    if (fixedVersionNumber == objectVersionBeforeCheckOutUpdate.ObjVer.VersionEx.ExternalRepositoryVersionID || !checkedOut)
                    {
                        objVer = objectVersion.ObjVer;
                        version = "u" + System.Uri.EscapeDataString(objectVersion.ObjVer.VersionEx.ExternalRepositoryVersionID);
                        if (updateInfo.Files != null)
                        foreach (Structs.ObjectFile updatedFile in updateInfo.Files)
                        {
                            // Match external IDs
                            foreach (AccessAPI.ObjectFile file in objectVersion.Files)
                            {
                                // Files sent by the client carry the external version IDs of the
                                // version they were taken from. Copying the checked-out file
                                // versions' IDs onto them lets the exact match further down find
                                // them.
                                if (updatedFile.ExternalRepositoryFileID == file.ExternalRepositoryFileID)
                                {
                                    updatedFile.ExternalRepositoryFileVersionID = file.ExternalRepositoryFileVersionID;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                if (checkedOut)
                {
                    LogicContext.Vault.ObjectOperations.UndoCheckout(objectVersion.ObjVer);
                }
                throw new WebAccessException("Checkout failed", e);
            }

            // objVer still points at the requested version unless it was redirected above. If
            // check-out produced a different version or external version ID, the request was not
            // for the latest version, and a check-out made by this call is undone before failing.
            if (objectVersion.ObjVer.Version != objVer.Version ||
                objectVersion.ObjVer.VersionEx.ExternalRepositoryVersionID != objVer.VersionEx.ExternalRepositoryVersionID)
            {
                // The object is not the latest version, so we cannot change it.
                if (checkedOut)
                {
                    LogicContext.Vault.ObjectOperations.UndoCheckout(objectVersion.ObjVer);
                }
                throw new WebAccessException("Not latest version");
            }

            AccessAPI.ObjectVersionAndProperties view = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, false);

            // Convert the uploads into an easy-to-access dictionary.
            // We need to know if it's a client-side ID or an ExternalRepositoryFileID
            var uploads = new Dictionary<int, UploadInfo>();
            // ModifiedFiles entries with a nonzero FileID are keyed by it, and the others by
            // external repository file ID. A duplicate key makes Dictionary.Add throw.
            var externalUploads = new Dictionary<string, UploadInfo>();
            //Do not save any action if no actions on files have been specified by the offline synchronizer:
            if (updateInfo.ModifiedFiles != null)
            {
                foreach (var fileInfo in updateInfo.ModifiedFiles)
                {
                    if (fileInfo.FileID != 0)
                        uploads.Add(fileInfo.FileID, fileInfo.UploadInfo);
                    else externalUploads.Add(fileInfo.externalRepositoryFileID, fileInfo.UploadInfo);
                }
            }

            bool singleFile = view.VersionData.SingleFile;
            bool newSingleFile = singleFile;

            if (updateInfo.PropertyValues != null)
            {
                foreach (var value in updateInfo.PropertyValues)
                {
                    // Only the first SingleFile value is looked at, and only for objects that can
                    // convert between single-file and multi-file. The requested value is kept in
                    // newSingleFile and the sent value is forced to false, so SetProperties leaves
                    // the object multi-file and the real conversion is done once at the end.
                    if (value.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile && ((objectVersion.ObjectCapabilityFlags & MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion) == MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion))
                    {
                        newSingleFile = (bool)value.TypedValue.Value;

                        // We don't want to set the property using SetProperties because we need to create new version twice (first to convert to multifile, then to singlefile).
                        // So we set it to false
                        value.TypedValue.Value = false;
                        break;
                    }
                }
            }

            if (updateInfo.Files != null)
            {
                foreach (AccessAPI.ObjectFile oldFile in view.VersionData.Files)
                {
                    bool match = false;
                    // match
                    foreach (var file in updateInfo.Files)
                    {
                        if (oldFile.ID == file.ID && oldFile.Version == file.Version && oldFile.ExternalRepositoryFileID == file.ExternalRepositoryFileID && oldFile.ExternalRepositoryFileVersionID == file.ExternalRepositoryFileVersionID)
                        {
                            match = true;
                            if (oldFile.Title != file.Name || oldFile.Extension != file.Extension)
                            {
                                // A single-file object is turned into multi-file before its first
                                // file change. Resetting singleFile makes later renames, uploads,
                                // removals and new files skip the conversion.
                                if (singleFile &&
                                    ((objectVersion.ObjectCapabilityFlags & MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion) == MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion))
                                {
                                    SetSingleFileObject(typeID, objectID, version, false);
                                    singleFile = false;
                                }

                                string newFileName = file.Name;
                                // For Name "report" and Extension "pdf" the new name is
                                // "report.pdf". An empty or null extension adds no dot.
                                if (file.Extension != null && file.Extension.Length > 0)
                                {
                                    newFileName += "." + file.Extension;
                                }
                                RenameFileVersion(oldFile.FileVer, newFileName, objVer);
                            }
                            UploadInfo info = null;
                            // Files from an external repository are looked up by their external ID
                            // and others by file ID, matching how the two dictionaries were
                            // filled.
                            if (oldFile.ExternalRepositoryFileID != null)
                                externalUploads.TryGetValue(oldFile.ExternalRepositoryFileID, out info);
                            else
                                uploads.TryGetValue(oldFile.ID, out info);
                            if (info != null)
                            {
                                if (info.UploadID != null && info.UploadID != 0)
                                {
                                    if (info.Size == null)
                                    {
                                        string startOfExceptionString = info.Title;
                                        if (info.Extension != string.Empty)
                                            startOfExceptionString += "." + info.Extension;
                                        throw new ArgumentException(
                                            String.Format("Size must be specified when committing uploads. File '{0}' does not have size specified.", startOfExceptionString)
                                        );
                                    }
                                    if (singleFile &&
                                            ((objectVersion.ObjectCapabilityFlags & MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion) == MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion))
                                    {
                                        SetSingleFileObject(typeID, objectID, version, false);
                                        singleFile = false;
                                    }
                                    LogicContext.Vault.ObjectFileOperations.UploadFileCommitEx(info.UploadID.Value, objVer.ObjID, oldFile.FileVer, info.Size.Value);
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    // Every existing file not listed in updateInfo.Files is removed, so a client
                    // that sends Files must send all the files it wants to keep. When Files is
                    // null, no file is renamed, replaced or removed.
                    if (!match) // Not found in updateInfo => must be deleted.
                    {
                        if (singleFile &&
                                ((objectVersion.ObjectCapabilityFlags & MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion) == MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion))
                        {
                            SetSingleFileObject(typeID, objectID, version, false);
                            singleFile = false;
                        }
                        LogicContext.Vault.ObjectFileOperations.RemoveFile(objVer, oldFile.FileVer);
                    }
                }
            }

            if ((updateInfo.PropertyValues != null) & (additionalParse))
            {   //filter out the property values that will be simply updated because in offline sync some values are not supposed to be updated (because of their nature)
                List<Structs.PropertyValue> filteredPropertyValues = new List<Structs.PropertyValue>();
                // Values on properties the user can edit and read are passed on as sent. Values on
                // read-only properties are replaced with the object's current value. Values on
                // unreadable properties, or whose definition cannot be loaded, are dropped.
                foreach (Structs.PropertyValue val in updateInfo.PropertyValues)
                {
                    try
                    {
                        Structs.PropertyDef valPropertyDef = new CyviRel.Web.Service.Structs.PropertyDef(LogicContext.Vault.PropertyDefOperations.GetPropertyDef(val.PropertyDef), LogicContext);

                        if (valPropertyDef.Permissions.CanEdit && valPropertyDef.Permissions.CanRead)
                        {
                            filteredPropertyValues.Add(val);
                            if (val.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile)
                            {
                                // Tracks the single-file state SetProperties will leave, so the
                                // final comparison knows whether a conversion is still needed.
                                singleFile = (bool)val.TypedValue.Value;
                            }
                        }
                        else if (valPropertyDef.Permissions.CanRead)
                        {
                            foreach (AccessAPI.PropertyValue oldvalue in view.Properties)
                            {
                                if (val.PropertyDef == oldvalue.PropertyDef)
                                {
                                    filteredPropertyValues.Add(new CyviRel.Web.Service.Structs.PropertyValue(oldvalue));
                                    break;
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
                this.SetProperties(typeID, objectID, version, true, filteredPropertyValues);
            }

            if (updateInfo.Comment != null)
            {

                AccessAPI.PropertyValue commentVal = new AccessAPI.PropertyValue();
                commentVal.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment;
                commentVal.TypedValue.SetValue(AccessAPI.MFDataType.MFDatatypeMultiLineText, updateInfo.Comment);
                // view is refreshed from the comment call; SetProperties above does not update it.
                view = LogicContext.Vault.ObjectPropertyOperations.SetVersionComment(objVer, commentVal);
            }

            if (updateInfo.NewFiles != null)
            {
                foreach (var fileInfo in updateInfo.NewFiles)
                {
                    // New files without an UploadID are not added.
                    if (fileInfo.UploadID != null && fileInfo.UploadID != 0)
                    {
                        if (fileInfo.Size == null)
                        {
                            string startOfExceptionString = fileInfo.Title;
                            if (fileInfo.Extension != string.Empty)
                                startOfExceptionString += "." + fileInfo.Extension;
                            throw new ArgumentException(
                                String.Format("Size must be specified when committing uploads. File '{0}' does not have size specified.", startOfExceptionString)
                            );
                        }
                        if (singleFile &&
                                ((objectVersion.ObjectCapabilityFlags & MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion) == MFObjectCapabilityFlags.MFObjectCapabilityFlagMultiFileAndSingleFileConversion))
                        {
                            SetSingleFileObject(typeID, objectID, version, false);
                            singleFile = false;
                        }

                        // The file is created empty and its content is then committed from the
                        // upload.
                        var file = LogicContext.Vault.ObjectFileOperations.AddEmptyFile(objVer, fileInfo.Title, fileInfo.Extension);
                        LogicContext.Vault.ObjectFileOperations.UploadFileCommitEx(fileInfo.UploadID.Value, objVer.ObjID, file, fileInfo.Size.Value);
                    }
                }
            }

            if (singleFile != newSingleFile)
            {
                // singleFile/multiFile conversion must be the last operation as it causes new version creation
                SetSingleFileObject(typeID, objectID, version, newSingleFile);
            }

            // Unlike creation, checkIn defaults to false here, and only the exact lowercase string
            // "true" checks the object in.
            if (GetParameter("checkIn", "false") == "true")
            {
                objectVersion = LogicContext.Vault.ObjectOperations.CheckIn(objVer);
                objVer = objectVersion.ObjVer;
            }

            // When the object is not visible after the operation, only the basic version info is
            // returned and full data is not read.
            if (!objectVersion.VisibleAfterOperation)
            {
                //  Return the basic up-to-date info
                return new ExtendedObjectVersion(objectVersion, null, null, LogicContext);
            }
            else
            {
                // Return full versiondata.
                view = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, false);
                return ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(view, GetParameter("include", ""), LogicContext);
            }
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/comments")]
        public List<Structs.VersionComment> GetVersionCommentHistory(string typeID, string objectID, string version)
        {
            AccessAPI.ObjVer sourceObjVer = Parser.GetObjVer(typeID, objectID, version);
            return GetVersionCommentHistory(sourceObjVer);
        }

        public List<Structs.VersionComment> GetVersionCommentHistory(AccessAPI.ObjVer objVer)
        {
            var comments = this.LogicContext.Vault.ObjectPropertyOperations.GetVersionCommentHistory(objVer);
            var versionComments = new List<Structs.VersionComment>();
            foreach (CyviRelAPI.VersionComment comment in comments)
            {
                versionComments.Add(new Structs.VersionComment(comment));
            }
            return versionComments;
        }

        private static bool IsPathWithinFolder(string folder, string path)
        {
            // An empty or null folder means the current directory. The folder gets exactly one
            // trailing separator, so "C:\tpl" does not accept "C:\tpl2\a.docx". GetFullPath
            // resolves ".." segments before the prefix test, which ignores case.
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }



    }
}
