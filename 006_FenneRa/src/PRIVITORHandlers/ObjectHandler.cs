using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;
using PRIVITOR.Utils;
using CyviRelAPI;
using System.Runtime.InteropServices;
using ObjVer = CyviRelAPI.ObjVer;
using ObjID = CyviRelAPI.ObjID;
using FileVer = CyviRelAPI.FileVer;
using ObjectFile = CyviRelAPI.ObjectFile;
using Lookup = CyviRelAPI.Lookup;
using PropertyDef = CyviRelAPI.PropertyDef;
using Vault = CyviRelAPI.Vault;
using PropertyValue = CyviRel.Web.Service.Structs.PropertyValue;
using ObjectVersion = CyviRel.Web.Service.Structs.ObjectVersion;
using TypedValue = CyviRel.Web.Service.Structs.TypedValue;
using VersionComment = CyviRelAPI.VersionComment;

namespace PRIVITOR.RestHandlers
{
    public partial class ObjectHandler : RestHandler
	{
        /// <summary>
        /// Compared with the error code taken from COM exception messages.
        /// </summary>
        private const uint CyviRelErrorNotFound = 11;
        /// <summary>
        /// The property def ID is read on renames when the class name property is filled
        /// automatically.
        /// </summary>
        private const int AutomaticNameOrTitlePropertyDef = 37;

        public PropertyValue[] GetPropertiesForDisplay(ObjVer objVer)
        {
            PropertyValuesForDisplay pvfd = LogicContext.Vault.ObjectPropertyOperations.GetPropertiesForDisplay(objVer);

            var propValues = new List<PropertyValue>();
            foreach (PropertyValueForDisplay pvs in pvfd)
            {
                propValues.Add(new PropertyValue(pvs));
            }
            return propValues.ToArray();
        }

        [RestMethod("/objects/propertycollection", Method = "POST")]
        [RestMethod("/objects/getpropsofmultipleobjects", Method = "POST", Deprecated = true)]
        [RestMethod("/objects/properties", Method = "POST")]
        public PropertyValue[][] GetPropertiesOfMultipleObjects(CyviRel.Web.Service.Structs.ObjVer[] objVers)
        {
            // Display mode is used only when the query value is exactly "true". A missing value or
            // any other text, including "True", returns raw properties.
            return GetPropertiesOfMultipleObjects(objVers, GetParameter("forDisplay", "") == "true");
        }

        /// <summary>
        ///     Returns the properties of multiple objects at the same time, either with or without display support.<br />
        ///     WARNING: This method trusts the client that the client has the access rights to the given objects.
        ///     This method assumes the client is aware what the given object IDs represent and there is not a need to check anything.
        /// </summary>
        /// <param name="objVers">List of objVers as JSON array.</param>
        /// <param name="forDisplay">flag to indicate whether to use GetPropertiesForDisplay (if true) or not (if false)</param>
        /// <returns>Array of arrays of PropertyValues, ordered corresponding to the objVer.<br /></returns>
        public PropertyValue[][] GetPropertiesOfMultipleObjects(CyviRel.Web.Service.Structs.ObjVer[] objVers, bool forDisplay)
        {
            ObjVers objverContainer = new ObjVersClass();
            foreach (CyviRel.Web.Service.Structs.ObjVer objVer in objVers)
            {
                // Objects are added in request order, and the results are read back in that order.
                objverContainer.Add( -1, objVer.toMFType());
            }
            if(forDisplay)
            {
                PropertyValuesOfMultipleObjectsForDisplay pvomofd = LogicContext.Vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjectsForDisplay(objverContainer);

                var propValuesForDisplayArray = new List<PropertyValue[]>();
                foreach (PropertyValuesForDisplay pvs in pvomofd)
                {
                    var propValues = new List<PropertyValue>();
                    foreach (PropertyValueForDisplay pv in pvs)
                    {
                        propValues.Add(new PropertyValue(pv));
                    }
                    propValuesForDisplayArray.Add(propValues.ToArray());
                }
                return propValuesForDisplayArray.ToArray();
            }
            else
            {
                return GetPropertiesOfMultipleObjects(objverContainer);
            }
        }
        
        /// <summary>
        ///  Last version comment as string
        /// </summary>
        private string GetLatestComment(ObjVer ObjVer)
        {
	        // Read the comment history of this exact version.
	        VersionComments vc = LogicContext.Vault.ObjectPropertyOperations.GetVersionCommentHistory(ObjVer);

	        //If no comments are found, we return an empty string
	        if(vc.Count == 0)
		        return "";

	        //the comments are in [1..X] range thanks to CyviRel, for some reason, so we're not dealing with [0..X-1] (normal) range
	        VersionComment vcText = (VersionComment)vc[1];
	        return vcText.VersionComment.TypedValue.Value.ToString();
        }

        /// <summary>
        ///     Internal method to support retrieving Properties of Multiple Objects.
        ///     Uses the version comment of the current version of the objects instead of the checkin comment.
        /// </summary>
        private PropertyValue[][] GetPropertiesOfMultipleObjects( ObjVers objverContainer )
        {
            PropertyValuesOfMultipleObjects pvs = LogicContext.Vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(objverContainer);

            var propValuesArray = new List<PropertyValue[]>();

            //We have to loop thru each objVer individually, 'coz the comments are in different places
            int propCommentID = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment;
            // index pairs the n-th property set with the n-th objVer, so the result must hold one
            // entry per objVer in the same order.
            int index = 1; //yeah base 1 array here...thanks CyviRel again
            foreach (PropertyValues pvy in pvs)
            {
                var propValues = new List<PropertyValue>();
                foreach (CyviRelAPI.PropertyValue pv in pvy)
                {
                    //exclude the version comments, they will be replaced by the latest comment
                    if(pv.PropertyDef != propCommentID)
                        propValues.Add(new PropertyValue(pv));
                }

                // The comment property is always appended last, even for objects that had no
                // version comment property. Only DisplayValue is set; it is an empty string when
                // the object has no comments.
                PropertyValue pvxy = new PropertyValue();
                TypedValue tvlxy = new TypedValue();
                // This makes one extra history call per object.
                tvlxy.DisplayValue = this.GetLatestComment(objverContainer[index]);

                pvxy.TypedValue = tvlxy;
                pvxy.PropertyDef = propCommentID;
                propValues.Add(pvxy);

                propValuesArray.Add(propValues.ToArray());
                index++;
            }
            return propValuesArray.ToArray();
        }

        /// <summary>
        /// Returns the check-out status of the given object for the current user
        /// </summary>
        /// <param name="typeParam">ID of the object type, point variable is also accepted</param>
        /// <param name="objIdParam">ID of the object</param>
        /// <param name="versionParam">version number. -1 can be used for latest version</param>
        /// <returns>Check-out status</returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/checkedout", Method = "GET")]
        public PrimitiveType<MFCheckOutStatus> GetCheckOutStatus(string typeParam, string objIdParam, string versionParam)
        {
            ObjVer objVer = Parser.GetObjVer(typeParam, objIdParam, versionParam, true);
            CyviRelAPI.ObjectVersion objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true);

            // Order matters: "checked out to this user" is tested first, so the general
            // checked-out flag only reports other users' checkouts.
            if (objVersion.ObjectCheckedOutToThisUser)
            {
                return (PrimitiveType<MFCheckOutStatus>)MFCheckOutStatus.CheckedOutToCurrentUser;
            }
            if (objVersion.ObjectCheckedOut)
            {
                return (PrimitiveType<MFCheckOutStatus>)MFCheckOutStatus.CheckedOut;
            }
            return (PrimitiveType<MFCheckOutStatus>)MFCheckOutStatus.CheckedIn;
        }

        /// <summary>
        /// Make the given object checked out or checked in to the current user based on its current status
        /// </summary>
        /// <param name="typeParam">ID of the object type, point variable is also accepted</param>
        /// <param name="objIdParam">ID of the object</param>
        /// <param name="versionParam">new version number. -1 can be used for latest version</param>
        /// <param name="checkOutStatus">boolean to indicate status</param>
        /// <returns>Parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/checkedout", Method = "PUT")]
        public ObjectVersion SetCheckOutStatus(string typeParam, string objIdParam, string versionParam, PrimitiveType<MFCheckOutStatus> checkOutStatus)
        {
            ObjVer objVer = Parser.GetObjVer(typeParam, objIdParam, versionParam, true);
            CyviRelAPI.ObjectVersion objVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true);

            // A request for "CheckedOut" becomes "checked out to me". Without this, an object
            // already checked out to the caller would not match the current status, and CheckOut
            // would be called again.
            if (checkOutStatus == MFCheckOutStatus.CheckedOut)
            {
                checkOutStatus = (PrimitiveType<MFCheckOutStatus>)MFCheckOutStatus.CheckedOutToCurrentUser;
            }

            MFCheckOutStatus currentStatus;

            // Test "checked out to this user" before the general checked-out flag, so that when
            // both flags are set the more specific status wins.
            if (objVersion.ObjectCheckedOutToThisUser)
            {
                currentStatus = MFCheckOutStatus.CheckedOutToCurrentUser;
            }
            else if (objVersion.ObjectCheckedOut)
            {
                currentStatus = MFCheckOutStatus.CheckedOut;
            }
            else
            {
                currentStatus = MFCheckOutStatus.CheckedIn;
            }

            // If the intended state and current state matches, then nothing needs to be done
            if (checkOutStatus == currentStatus)
            {
                return new ObjectVersion(objVersion);
            }

            // If the object is checked out, and we are checking in
            if (currentStatus == MFCheckOutStatus.CheckedOut && checkOutStatus == MFCheckOutStatus.CheckedIn)
            {
                if (GetBooleanParameter("force", false))
                {
                    CyviRelAPI.ObjectVersion checkedinObject = LogicContext.Vault.ObjectOperations.ForceUndoCheckout(objVersion.ObjVer);
                    return new ObjectVersion(checkedinObject);
                }
            }

            // This is also reached for someone else's checkout when force is not set, and a plain
            // CheckIn is attempted.
            if (checkOutStatus == MFCheckOutStatus.CheckedIn)
            {
                // Use the ObjVer returned by GetObjectInfo rather than the one parsed from the
                // request, which may stand for "latest".
                CyviRelAPI.ObjectVersion checkedinObject = LogicContext.Vault.ObjectOperations.CheckIn(objVersion.ObjVer);
                return new ObjectVersion(checkedinObject);
            }
            else
            {
                // Any other target status leads here. Only the ObjID is passed, so the version in
                // the URL does not choose what gets checked out.
                CyviRelAPI.ObjectVersion checkoutObject = LogicContext.Vault.ObjectOperations.CheckOut(objVer.ObjID);
                return new ObjectVersion(checkoutObject);
            }
            
        }

        /// <summary>
        /// Check the given Object out or in
        /// </summary>
        /// <param name="typeID">ID of the object type</param>
        /// <param name="objID">ID of the object</param>
        /// <param name="state">boolean to indicate status</param>
        /// <returns>Parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/checkedout", Method = "PUT")]
        public ObjectVersion SetCheckedOut(string typeID, string objID, bool state)
        {
            // This shortcut always targets the latest version.
            return SetCheckOutStatus(typeID, objID, "latest", (PrimitiveType<MFCheckOutStatus>)(state ? MFCheckOutStatus.CheckedOut : MFCheckOutStatus.CheckedIn));
        }

        /// <summary>
        ///     Finish a signed check-in of an object previously checked out.
        /// </summary>
        /// <param name="typeID">ID of the object type</param>
        /// <param name="objectID">ID of the object</param>
        /// <param name="version">version of the object</param>
        /// <returns>Parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/signedcheckin", Method = "PUT")]
        public ObjectVersion PerformSignedCheckedin(string typeID, string objectID, string version, CyviRel.Web.Service.Structs.Input.ESignResult eSignResult)
        {
            // Create a cloned vault for the whole operation to use the same ESignature
            // Send the created ESignature to the PRIVITOR server for verification.
            // This throws an exception if the verification fails
            // Do the actual check-in with the successfully identified user

            ObjectVersion newObjVer;

            // The check-in runs on this clone so that the push sink attached to it does not touch
            // the shared vault.
            Vault vaultWhichUsedESig = LogicContext.Vault.CloneForParallelActivity();
            CyviRel.Web.Service.Structs.CyviRelAPIJSON.ServerDataPushSink serverSink = new CyviRel.Web.Service.Structs.CyviRelAPIJSON.ServerDataPushSink();
            vaultWhichUsedESig.ServerDataPushOperations.SetServerDataPushSink(serverSink);

            Vault secondaryVaultCloneForListeningSession = null;

            if (eSignResult.ESignResponses != null)
            {
                for (int i = 0; i < eSignResult.ESignResponses.Count; i++)
                {
                    // Each response gets its own clone, handed to the sink together with the
                    // response string. Responses and clones are added in the same order, so their
                    // indexes match.
                    Vault secondClone = LogicContext.Vault.CloneForParallelActivity();

                    // Get a new login token. The original one can not be used
                    secondaryVaultCloneForListeningSession = this.getSignedVault(eSignResult.Authentication, eSignResult.Authentication.AuthenticationData);

                    // Add the new token to the eSigning response
                    eSignResult.ESignResponses[i].signatureProofSessionId = secondaryVaultCloneForListeningSession.LoginSessionID;
                    string responseString = eSignResult.ESignResponses[i].ToJSONString();

                    // Send the response and the clone used on it to the server data push sink
                    serverSink.Responses.Add(responseString);
                    serverSink.VaultClones.Add(secondClone);
                }
            }

            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
            CyviRelAPI.ObjectVersion cco = null;
            try
            {
                // The check-in must run on the clone that carries the sink, or the sink would not
                // see the signature request.
                cco = vaultWhichUsedESig.ObjectOperations.CheckIn(objVer);
            }
            catch (COMException comEx)
            {
                // The original COM exception is rethrown unless it turns out to be a signature or
                // not-found error.
                Exception exToThrow = comEx;
                // Ensure it is indeed an ESignException since no other exception has this error message.
                if (comEx.Message.Contains(ESignException.ErrorMessage))
                {
                    exToThrow = new ESignException(serverSink.Request, LogicContext, eSignResult.ESignResponses);
                }
                // The sink is detached on every error path before rethrowing, as it is after
                // success below.
                vaultWhichUsedESig.ServerDataPushOperations.SetServerDataPushSink(null);
                if (exToThrow is ESignException)
                {
                    // Rethrow the signature exception
                    throw exToThrow;
                }
                // Convert a not-found error to WebAccessException for consistency
                if (ErrorHelper.ExtractCyviRelErrorCode(comEx.Message) == CyviRelErrorNotFound)
                {
                    WebAccessException.ThrowFromCOMException(comEx);
                }
                else
                {
                    throw comEx;
                }
            }
            // Detach the sink before the clone is left behind.
            vaultWhichUsedESig.ServerDataPushOperations.SetServerDataPushSink(null);

            // Dispose the vault used as the listening session for the data push that isn't done elsewhere
            if (secondaryVaultCloneForListeningSession != null)
            {
                // Log out the session that supplied the signature proof session IDs.
                secondaryVaultCloneForListeningSession.LogOutSilent();
            }

            newObjVer = new ObjectVersion(cco);

            //Fix weird times, in case of computer time problems
            if (newObjVer.LastModifiedUtc.CompareTo(DateTime.Now.ToUniversalTime()) > 0)
                newObjVer.LastModifiedUtc = DateTime.Now.ToUniversalTime();

            //Set cache header to help Internet Explorer
            HttpContext.Response.Cache.SetLastModified(newObjVer.LastModifiedUtc.ToLocalTime());
            //That's hard to understand but, due to Internet Explorer bugs, we have to add a version to the WE-ETag
            HttpContext.Response.Cache.SetETag("Version" + newObjVer.ObjVer.Version.ToString());

            return newObjVer;
        }

        /// <summary>
        /// <p>Check the given Object out</p>
        /// <p>Deprecated; use /checkedout (PUT) instead.</p>
        /// </summary>
        /// <param name="typeIDParam">ID of the object type</param>
        /// <param name="objectIDParam">ID of the object</param>
        /// <returns>Parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/checkout", Deprecated = true)]
        public ObjectVersion CheckOut(string typeIDParam, string objectIDParam)
        {
            // Routed through SetCheckedOut, so this behaves exactly like a PUT of true on
            // /checkedout.
            return SetCheckedOut(typeIDParam, objectIDParam, true);
        }

        /// <summary>
        /// <p>Check the given Object in</p>
        /// <p>Deprecated; use /checkedout (PUT) instead.</p>
        /// </summary>
        /// <param name="typeIDParam">ID of the object type</param>
        /// <param name="objectIDParam">ID of the object</param>
        /// <param name="versionParam">version of the object</param>
        /// <returns>Parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/checkin", Deprecated = true)]
        public ObjectVersion CheckIn(string typeIDParam, string objectIDParam, string versionParam)
        {
            return SetCheckOutStatus(typeIDParam, objectIDParam, versionParam, (PrimitiveType<MFCheckOutStatus>)MFCheckOutStatus.CheckedIn);
        }


        [RestMethod("/objects/(type)/(objectid)/(version)/forceundocheckout", Deprecated = true)]
        public ObjectVersion ForceUndoCheckOut(string typeIDParam, string objectIDParam, string versionParam)
        {
            ObjVer objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);
            CyviRelAPI.ObjectVersion objectVersion = LogicContext.Vault.ObjectOperations.ForceUndoCheckout(objVer);
            // A null result from the vault becomes a null response.
            if (objectVersion != null)
            {
                return new ObjectVersion(objectVersion);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Delete the given Object, making it appear deleted - for all users. Not for single-user only.
        /// </summary>
        /// <param name="typeID">ID of the object type</param>
        /// <param name="objectID">ID of the object</param>
        /// <returns>Parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)", Method = "DELETE")]
        public ObjectVersion DeleteObject(string typeID, string objectID)
        {
            ObjID objID = Parser.GetObjID(typeID, objectID);
            
            CyviRelAPI.ObjectVersion objVer = LogicContext.Vault.ObjectOperations.RemoveObject(objID);

            //if not visible after operation show only as deleted
            if ((objVer.Deleted) && ((int)objVer.ObjectFlags & (int)(MFObjectFlags.MFObjectFlagShowAsDeleted)) == (int)MFObjectFlags.MFObjectFlagShowAsDeleted)
                return new ObjectVersion(objVer);

            //if actually deleted or not visible after operation show as deleted
            if (objVer.Deleted || !objVer.VisibleAfterOperation)
                return null;
            else
                return new ObjectVersion(objVer);
        }

        /// <summary>
        /// <p>Undelete the given Object - for all users.</p>
        /// <p>Deprecated; use /deleted (PUT) instead.</p>
        /// </summary>
        /// <param name="typeID">ID of the object type</param>
        /// <param name="objectID">ID of the object</param>
        /// <returns>Parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/undelete", Deprecated = true)]
        public ObjectVersion UndeleteObject(string typeID, string objectID)
        {
            ObjID objID = Parser.GetObjID(typeID, objectID);
            return new ObjectVersion(LogicContext.Vault.ObjectOperations.UndeleteObject(objID));
        }

        /// <summary>
        /// Delete or undelete the given Object, making it appear deleted - for all users. Not for single-user only.
        /// PUT  /objects/(type)/(objectid)/deleted
        /// </summary>
        /// <param name="typeID">ID of the object type</param>
        /// <param name="objectID">ID of the object</param>
        /// <returns>Returns the parsed json object</returns>
        [RestMethod("/objects/(type)/(objectid)/deleted", Method = "PUT")]
        public ObjectVersion ChangeDeletedState(string typeID, string objectID, PrimitiveType<bool> deleteFlag)
        {
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, "latest", true);
            ObjectVersion objVersion = new ObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true));

            // Asking for the state the object already has returns its current version without
            // calling the vault again.
            if (deleteFlag == objVersion.Deleted)
            {
                return objVersion;
            }

            if (deleteFlag)
            {
                // DeleteObject can return null, so this endpoint can too.
                objVersion = DeleteObject(typeID, objectID);
            }
            else if (!deleteFlag)
            {
                objVersion = UndeleteObject(typeID, objectID);
            }
            return objVersion;
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/(version)", Method = "DELETE")]
        public ObjectVersion DeleteFile(string typeID, string objectID, string version, string fileParam, string fileVersion)
        {
            ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
            FileVer fileVer = Parser.GetFileVer(fileParam, fileVersion);

            CyviRelAPI.ObjectVersion objectVersion;

            // Object info is fetched for the latest version only when the request asked for the
            // latest.
            CyviRelAPI.ObjectVersion objectVersionInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.IsLatest());
            // If the object is already checked out, just skip the overhead and perform the file operation.
            if (objectVersionInfo.ObjectCheckedOut)
            {
                // An object already checked out, by anyone, is changed directly with the parsed
                // FileVer and no checkout scope.
                objectVersion = LogicContext.Vault.ObjectFileOperations.RemoveFile(objVer, fileVer);
            }
            // Else, automatically check out, delete files, and check back in using checkoutscope.
            else
            {
                using (CheckOutScope checkOutScope = new CheckOutScope( LogicContext, objectVersionInfo ))
                {
                    // Without a prior checkout, the file is resolved against the checked-out
                    // version's file list rather than the parsed FileVer.
                    ObjectFile objFile = Parser.GetFileByIDOrGUID(checkOutScope.ObjectVersion.Files, fileParam, checkOutScope.ObjectVersion);

                    try
                    {
                        LogicContext.Vault.ObjectFileOperations.RemoveFile(checkOutScope.ObjectVersion.ObjVer, objFile.FileVer);
                    } catch (COMException cyvirelEx)
                    {
                        // Ignore not found errors.
                        if (ErrorHelper.ExtractCyviRelErrorCode(cyvirelEx.Message) != CyviRelErrorNotFound)
                        {
                            throw;
                        }
                    }

                    checkOutScope.Commit();

                    // After Commit, the object is read again only if it is still checked out.
                    // Otherwise the scope's version is returned.
                    if (checkOutScope.ObjectVersion.ObjectCheckedOut)
                    {
                        objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(checkOutScope.ObjectVersion.ObjVer);
                    } else
                    {
                        objectVersion = checkOutScope.ObjectVersion;
                    }
                }
            }

            return new ObjectVersion(objectVersion);
        }

        /// <summary>
        /// Renames the given File by fileParam.For example : when fileParam=123234 (that is an ID), the method select the corresponding file representated by the ID.
        /// Alternatively,a file can be given as a GUID( for example GUID:93773841-d5ca-401c-9e08-810036dbe01e).IF file param could not be found,the method uses the ID to find the matching file. 
        /// This method deprecates /files/(int:fileID)/(int:fileVersion)/rename.
        /// </summary>
        /// <param name="typeID">Id of the type of the object whose file is being renamed</param>
        /// <param name="objectID">Id of the object whose file is being renamed</param>
        /// <param name="version">Version of the parent object where the file being renamed is</param>
        /// <param name="fileParam">File ID or GUID of the file being renamed</param>
        /// <param name="fileNewName">new file'name.</param>
        /// <returns>Returns parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/title", Method = "PUT")]
        public ObjectVersion RenameFile(string typeID, string objectID, string version, string fileParam, PrimitiveType<string> fileNewName)
        {
            ObjVer objVerParameter = Parser.GetObjVer(typeID, objectID, version);
            ObjectFiles objFiles = LogicContext.Vault.ObjectFileOperations.GetFiles(objVerParameter);

            ObjectFile fileParamObj = Parser.GetFileByIDOrGUID(objFiles, fileParam);

            return RenameFileVersion(fileParamObj.FileVer, fileNewName, objVerParameter);
        }

        /// <summary>
        ///     <p>Deprecated; /title (PUT) instead.</p>
        ///  Renames the given File by fileID using File ID and File version. 
        /// </summary>
        /// <param name="typeID">Id of the type of the object whose file is being renamed</param>
        /// <param name="objectID">Id of the object whose file is being renamed</param>
        /// <param name="version">Version of the parent object where the file being renamed is</param>
        /// <param name="fileID">The file ID of the file being renamed</param>
        /// <param name="fileVersion">the version of the file being renamed - defaults to the latest version</param>
        /// <param name="fileNewName">new file name</param>
        /// <returns>Returns parsed object</returns>
        [RestMethod("/objects/(type)/(objectid)/(version)/files/(file)/(version)/title", Method = "PUT")]
        [RestMethod("/objects/(int:typeID)/(int:objID)/(:version)/files/(int:fileID)/(int:fileVersion)/rename", Method = "PUT", Deprecated = true)]
        public ObjectVersion RenameFile(string typeID, string objectID, string version, string fileID, string fileVersion, PrimitiveType<string> fileNewName)
        {
            ObjVer objVerParameter = Parser.GetObjVer(typeID, objectID, version);
            FileVer fileVer = Parser.GetFileVer(fileID, fileVersion);
            
            return RenameFileVersion(fileVer, fileNewName, objVerParameter);
        }

        internal ObjectVersion RenameFileVersion(FileVer fileVer, PrimitiveType<string> fileNewName, ObjVer objVer)
        {
            string fileTitle = fileNewName.Value;
            
            // fileTitle may come already with extension as a part of the title string
            string fileExt = "";

            // Get the file extension
            int pos = fileTitle.LastIndexOf('.');
            if (pos != -1)
            {
                fileTitle = fileTitle.Substring(0, pos);
                fileExt = fileNewName.Value.Substring(pos + 1);
            }
                
            // The third argument also returns the properties. They are needed when the object type
            // has a name-or-title property definition.
            CyviRelAPI.ObjectVersion objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true, true); // returns the properties as well, needed when objtype has name_or_title property definition
            foreach (ObjectFile file in objectVersion.Files)
            {
                // Files are matched on ID and external repository file ID only. The file version
                // is ignored, so any version of the file counts as the same file.
                if (file.FileVer.ID == fileVer.ID && file.FileVer.ExternalRepositoryFileID == fileVer.ExternalRepositoryFileID)
                {
                    // Nothing is checked out when the name is unchanged, so a repeated request
                    // leaves no trace.
                    if (file.Title == fileTitle && file.Extension == fileExt)
                    {
                        // New name already, nothing to do here. Works for UNDO as well
                        return new ObjectVersion(objectVersion);
                    }
                    // Stop at the first matching file even when its name differs.
                    break;
                }
            }

            // Initialize the target title property def to null and overwrite it with the name property def of the class of a single-file object.
            int? singleFileTargetDef = null;
            // Only a single-file object whose title differs from the new file title also gets its
            // name property rewritten, so title and file name stay in step.
            if (objectVersion.SingleFile && fileTitle != objectVersion.Title)
            {
                // Solve what is the property def of single-file objects target title. Clone can be ignored here since the values are read-only.
                PropertyValues propVal = LogicContext.Vault.ObjectPropertyOperations.GetProperties(objectVersion.ObjVer, false);
                
                // The class lookup and name property are resolved only for objects with no
                // external repository ID.
                if (objVer.ExternalRepositoryObjectID == null)
                {
                    // internal object class lookup property def
                    Int32 classID = ((Lookup)propVal.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass).TypedValue.GetValueAsLookup()).Item;
                    Int32 propID = LogicContext.Vault.ClassOperations.GetObjectClass(classID).NamePropertyDef;

                    PropertyDef prDef = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(propID);

                    // When the name property is filled automatically, a rename is allowed only if
                    // property 37 is present, not null and true. Anything else throws before any
                    // checkout is made.
                    if (prDef.AutomaticValueType != CyviRelAPI.MFAutomaticValueType.MFAutomaticValueTypeNone)
                    {
                        object OriginalAutoName = null;

                        try
                        {
                            // Get the original AutomaticNameOrTitle value
                            OriginalAutoName = propVal.SearchForProperty(AutomaticNameOrTitlePropertyDef).TypedValue.Value;
                        }
                        catch (Exception e)
                        {
                            // Throw an internal server error as a side effect of internal API error
                            throw new Exception("The property '" + prDef.Name + "' has an automatically generated value.", e);
                        }
                        
                        // IsNULL is tested first, so the bool cast runs only on a non-null value.
                        if (propVal.SearchForProperty(AutomaticNameOrTitlePropertyDef)
                            .TypedValue.IsNULL() || !(bool)OriginalAutoName)
                        {
                            // The default value is unknown...
                            throw new Exception("The property '" + prDef.Name + "' has an automatically generated value.");
                        }
                    }

                    // A zero property def leaves singleFileTargetDef null, so only the file itself
                    // is renamed.
                    if (propID != 0) 
                    {
                        singleFileTargetDef = propID;
                    }
                }
            }
            
            // the checkout case
            Boolean wasCheckedOut = objectVersion.ObjectCheckedOutToThisUser;
            if (!wasCheckedOut)
            {
                objectVersion = LogicContext.Vault.ObjectOperations.CheckOut(objVer.ObjID);
            }
            try
            {
                // fileVer given by client does not have the MFVersion and IMFVersion which needs to be used on the GetByID function. 
                // therefore,lets pull them,from the checked-out version
                foreach (ObjectFile of in objectVersion.Files)
                {
                    if (of.FileVer.ID == fileVer.ID && of.FileVer.ExternalRepositoryFileID == fileVer.ExternalRepositoryFileID)
                    {
                        // Keep the first match on ID and external repository ID. If none matches,
                        // the client's FileVer is used as it was given.
                        fileVer = of.FileVer;
                        break;
                    }
                }

                // The name property is written before the file rename, within the same checkout,
                // so both go into one check-in.
                if (objectVersion.SingleFile && singleFileTargetDef != null)
                {
                    //  rename the target title that was constructed above
                    CyviRelAPI.PropertyValue prop = new CyviRelAPI.PropertyValue();
                    prop.PropertyDef = (int)singleFileTargetDef;
                    prop.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeText, fileTitle);
                    LogicContext.Vault.ObjectPropertyOperations.SetProperty(objectVersion.ObjVer, prop);
                }

                objectVersion = LogicContext.Vault.ObjectFileOperations.RenameFile(objectVersion.ObjVer, fileVer, fileTitle, fileExt, true);

                if (wasCheckedOut)
                {
                    return new ObjectVersion(objectVersion);
                }
                else
                {
                    // checkin changes
                    return new ObjectVersion(LogicContext.Vault.ObjectOperations.CheckIn(objectVersion.ObjVer));
                }
            } 
            catch (Exception ex)
            {
                // undo the checkout if it was made here
                if (!wasCheckedOut)
                {
                    LogicContext.Vault.ObjectOperations.UndoCheckout(objectVersion.ObjVer);
                }
                throw;
            }
        }
    }
}
