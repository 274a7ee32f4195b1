/*
 * Implements part of the REST handler for vault objects. It covers batch reads of object versions,
 * permissions and properties, title and single-file changes, and assignment completion and
 * rejection. It also has a helper that turns client property lists into a batch set-properties
 * request. PrepareSetPropertiesParamsOfMultipleObjects compares each object's JSON properties with
 * its latest vault version and queues a request only when something differs. SetProperties wraps
 * one object into an ObjectsUpdateInfo and hands it to
 * SetPropertiesAndPermissionForMultipleObjects. CompleteAssignment writes through a clone of the
 * vault that has a server data push sink attached, so electronic-signature demands raised during
 * the write can be turned into an ESignException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using PRIVITOR.Utils;
using System.Web;
using PRIVITOR.LicensingIntegration;
using CyviRel.Web.Service;
using Structs = CyviRel.Web.Service.Structs;

namespace PRIVITOR.RestHandlers
{
    public partial class ObjectHandler : RestHandler
    {
        /// <summary>
        /// Builds one SetPropertiesParams per object, but only when updateRequired ends up true.
        /// Unchanged objects add nothing, so the result can be shorter than MultipleObjectInfo, or
        /// empty, and its positions need not match the input positions.
        /// </summary>
        private CyviRelAPI.SetPropertiesParamsOfMultipleObjects PrepareSetPropertiesParamsOfMultipleObjects(Structs.Input.ObjectsUpdateInfo objectsUpdateInfo)
        {
            CyviRelAPI.SetPropertiesParamsOfMultipleObjects setParams = new CyviRelAPI.SetPropertiesParamsOfMultipleObjects();

            // In this method, a property in this set whose vault value is a timestamp is never
            // compared. If one of these properties is missing from the JSON, it neither forces an
            // update nor is added to userNames.
            var techPropertyDefs = new[] { 20, 21, 81, 24, 90 };
            // When property 33 is present in the JSON and matched on the object, it always counts
            // as changed, even if its display value is equal.
            var displayIDPropertyDef = 33;

            //ASM propertyDefs
            var initialApprovalPropertyDef = 45;
            // Together with initialApprovalPropertyDef, a property with this number that is
            // missing from the JSON does not force an update while its vault value is empty.
            var autoCompletionTypePropertyDef = 97;

            for (int i = 0; i < objectsUpdateInfo.MultipleObjectInfo.Count; i++)
            {
                // The ObjVer comes from the client, including its version, and it is the version
                // the set request targets. The comparison below instead reads the latest version
                // of the same ObjID.
                CyviRelAPI.ObjVer objVer = objectsUpdateInfo.MultipleObjectInfo[i].ObjVer.toMFType();

                List<CyviRel.Web.Service.Structs.PropertyValue> properties = objectsUpdateInfo.MultipleObjectInfo[i].Properties;

                // Becomes true when the class property differs. A changed class lifts the
                // disallow-name-change flag even if the client did not set AllowNameChange.
                bool nameChanged = false;
                // Collects the property defs that exist on the object but not in the JSON. The
                // collection is passed to SetWithPermissions together with the parsed client
                // values.
                CyviRelAPI.IDs userNames = new CyviRelAPI.IDsClass();
                bool updateRequired = false;

                var latestVersionAndProperties = LogicContext.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objVer.ObjID, true, false);
                LogicContext.Vault.ObjectOperations.NotifyObjectAccess(objVer.ObjID);

                /*
                 * Check if all the properties sent by the client already exist in the object. 
                 * We want to check only properties that already exist in the object because we don't always have the correct "Set" values from the REST API
                 */
                bool hasWorkflow = false;
                // Starts with every def the client sent. Each def found on the object is removed
                // in the loop below, so what remains are defs the object does not have yet.
                List<int> propertyDefsInJSON = new List<int>();

                foreach (var propVal in properties)
                {
                    // A PropertyDef of 0 in the JSON sets hasWorkflow. That lets the object's own
                    // property 0 join the comparison, which otherwise skips it.
                    if (propVal.PropertyDef == 0)
                        hasWorkflow = true;
                    propertyDefsInJSON.Add(propVal.PropertyDef);
                }

                // Counts JSON properties that matched an existing object property. It is compared
                // with properties.Count to detect JSON properties the object lacks.
                var nativePropertyCount = 0;

                //Cycle through object native properties
                for (int j = 1; j <= latestVersionAndProperties.Properties.Count; j++)
                {
                    /*
                    *If PropertyDef ZERO was in JSON then all properties should be checked.
                    *Otherwise check all except ZERO 
                    */
                    var nativePropertyEntityObject = latestVersionAndProperties.Properties[j];

                    // The vault property collection is 1-based, hence j runs from 1 to Count. A
                    // property 0 on the object is skipped unless the client also sent 0.
                    if ((hasWorkflow || nativePropertyEntityObject.PropertyDef != 0)) //account for all properties except PropertyDef 0
                    {
                        // The def is removed as soon as it exists on the object, whether or not
                        // the values match. This leaves propertyDefsInJSON holding only defs that
                        // are new to the object.
                        propertyDefsInJSON.Remove(nativePropertyEntityObject.PropertyDef);
                        bool found = false;

                        //Cycle through JSON properties
                        foreach (CyviRel.Web.Service.Structs.PropertyValue JSONProperty in properties)
                        {
                            //For updating, drive off JSON properties
                            if (nativePropertyEntityObject.PropertyDef == JSONProperty.PropertyDef) //match based on PropDef
                            {
                                var convmyJSONPropCyviRelPropVal = JSONProperty.toMFType();

                                found = true;
                                nativePropertyCount++;

                                // Values are compared as display text with string.Compare, which
                                // is case-sensitive. For example, "Draft" against "Draft" needs no
                                // update, while "draft" against "Draft" does.
                                if (nativePropertyEntityObject.TypedValue.DataType != CyviRelAPI.MFDataType.MFDatatypeTimestamp ||
                                    !(techPropertyDefs.Contains(nativePropertyEntityObject.PropertyDef)))
                                {

                                    //Update property if JSON Prop value different from Vault value
                                    if (string.Compare(convmyJSONPropCyviRelPropVal.TypedValue.DisplayValue,
                                                        nativePropertyEntityObject.TypedValue.DisplayValue) != 0 ||
                                        nativePropertyEntityObject.PropertyDef == displayIDPropertyDef)//Properties match but values are different.
                                    {
                                        // Only the class property sets nameChanged. Other
                                        // differing properties just set updateRequired.
                                        if (convmyJSONPropCyviRelPropVal.PropertyDef == (int)CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                                        {
                                            nameChanged = true;
                                        }

                                        updateRequired = true;
                                        // Stops scanning the JSON at the first match that differs.
                                        // Equal matches keep scanning in case the same def appears
                                        // again.
                                        break;
                                    }
                                }
                            }
                        }

                        // The object property was not in the JSON and is not technical, so it goes
                        // into userNames. It forces an update unless it is property 33, or it is
                        // an empty initialApprovalPropertyDef or autoCompletionTypePropertyDef.
                        // For example, an empty property 45 missing from the JSON is queued
                        // without forcing an update, while any other missing property with a value
                        // forces one.
                        if (!found && //if object prop wasn't found and Technical Properties cannot be changed
                            !techPropertyDefs.Contains(nativePropertyEntityObject.PropertyDef))
                        {
                            //Update only if property contains a value or is not initial approval or autocompletion type
                            if (nativePropertyEntityObject.PropertyDef != displayIDPropertyDef &&
                                (nativePropertyEntityObject.TypedValue.Value != System.DBNull.Value ||
                                 nativePropertyEntityObject.PropertyDef != initialApprovalPropertyDef &&
                                 nativePropertyEntityObject.PropertyDef != autoCompletionTypePropertyDef))
                            {
                                updateRequired = true;
                            }

                            userNames.Add(-1, nativePropertyEntityObject.PropertyDef);
                        }
                        // Update required by any case there is no point in continuing.
                        if (updateRequired)
                        {
                            // The later checks only ever set updateRequired to true, so leaving
                            // early cannot change whether this object is updated. It does skip
                            // counting and removing for the remaining object properties.
                            break;
                        }
                    }
                }

                //Parse the client values to PropertyValue object
                var cyvirelProperties = Structs.PropertyValue.ParseProperties(properties);


                //Resolve native properties, not all values present in JSON
                foreach (CyviRelAPI.PropertyValue cyvirelProperty in cyvirelProperties)
                {
                    // For timestamp values, the parsed client value is replaced with the object's
                    // current vault value. Any exception from the lookup, such as when the object
                    // lacks the property, is swallowed and the client value is kept.
                    if (cyvirelProperty.TypedValue.DataType == CyviRelAPI.MFDataType.MFDatatypeTimestamp)
                    {
                        CyviRelAPI.TypedValue tvChecker = null;
                        try
                        {
                            tvChecker = latestVersionAndProperties.Properties.SearchForProperty(cyvirelProperty.PropertyDef).TypedValue;
                            cyvirelProperty.TypedValue = tvChecker;
                        }
                        catch { }
                    }
                    // A state property that the client sent with an empty value also counts as
                    // matched. This keeps it from causing the count mismatch checked below.
                    if (cyvirelProperty.PropertyDef == (int)CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefState && propertyDefsInJSON.Contains((int)CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefState) && cyvirelProperty.TypedValue.Value == System.DBNull.Value)
                    {
                        nativePropertyCount++;
                    }
                }

                // Some JSON properties did not match the object. An update is needed only if a
                // leftover def other than 40 remains. For example, 5 sent and 4 matched with
                // leftover [40] gives no update, while leftover [40, 1050] gives one.
                if (nativePropertyCount != properties.Count)
                {
                    if (propertyDefsInJSON.Where(propertyDef => propertyDef != 40).Count() > 0)
                    //Anything else left in the propertyDefsInJSON
                    {
                        updateRequired = true;
                    }
                }


                //Resolve native properties, not all values present in JSON
                foreach (CyviRelAPI.PropertyValue cyvirelProperty in cyvirelProperties)
                {
                    // Same vault-value substitution as the earlier loop, extended to property 86
                    // whatever its data type.
                    if (cyvirelProperty.TypedValue.DataType == CyviRelAPI.MFDataType.MFDatatypeTimestamp || cyvirelProperty.PropertyDef == 86)
                    {
                        CyviRelAPI.TypedValue tvChecker = null;
                        try
                        {
                            tvChecker = latestVersionAndProperties.Properties.SearchForProperty(cyvirelProperty.PropertyDef).TypedValue;
                            cyvirelProperty.TypedValue = tvChecker;
                        }
                        catch { }
                    }
                }

                if (updateRequired)
                {
                    //RE-parse the client values to PropertyValue object
                    var cyvirelProperties2 = Structs.PropertyValue.ParseProperties(properties);

                    //Begin - Set properties for object
                    CyviRelAPI.SetPropertiesParams setPropertiesParam = new CyviRelAPI.SetPropertiesParams();

                    CyviRelAPI.MFObjectOperationFlags updateFlags;

                    // A name change is allowed when the client asked for it or the class changed.
                    // Otherwise the request carries MFObjectOperationFlagsDisallowNameChange.
                    if (objectsUpdateInfo.MultipleObjectInfo[i].AllowNameChange || nameChanged)
                    {
                        updateFlags = CyviRelAPI.MFObjectOperationFlags.MFObjectOperationFlagsNone;
                    }
                    else
                    {
                        updateFlags = CyviRelAPI.MFObjectOperationFlags.MFObjectOperationFlagsDisallowNameChange;
                    }

                    // The request targets the client's ObjVer, carries the freshly parsed client
                    // values and userNames, and uses normal ACL enforcement.
                    setPropertiesParam.SetWithPermissions(
                            objVer,
                            true,
                            true,
                            cyvirelProperties2,
                            true,
                            userNames,
                            updateFlags,
                            CyviRelAPI.MFACLEnforcingMode.MFACLEnforcingModeNormal,
                            null);

                    // Only objects that need an update reach this point. setParams therefore holds
                    // one entry per changed object, in input order.
                    setParams.Add(-1, setPropertiesParam);
                }
            }
            return setParams;
        }

        /// <summary>
        /// Single-object form of the batch update. The string IDs are parsed into an ObjVer, and
        /// element 0 of the batch result is returned.
        /// </summary>
        private Structs.ExtendedObjectVersion SetProperties(
           string typeID,
            string objectID,
            string version,
            bool allowNameChange,
            List<Structs.PropertyValue> properties)
        {
            Structs.Input.ObjectsUpdateInfo updateInfo = new Structs.Input.ObjectsUpdateInfo(
                                                                                new Structs.ObjVer(
                                                                                    Parser.GetObjVer(
                                                                                        typeID,
                                                                                        objectID,
                                                                                        version)),
                                                                                properties,
                                                                                allowNameChange);

            return SetPropertiesAndPermissionForMultipleObjects(updateInfo)[0];
        }

        [RestMethod("/objects/permissions", Method = "put")]
        public Structs.ObjectVersionPermissions[] GetObjectVersionPermissions(Structs.ObjVer[] objVers)
        {
            // Results are built in the same order as objVers, with one vault call per entry.
            List<Structs.ObjectVersionPermissions> returnVals = new List<Structs.ObjectVersionPermissions>();
            foreach (Structs.ObjVer objVer in objVers)
            {
                Structs.ObjectVersionPermissions RetVal = GetObjectVersionPermissions(objVer.toMFType());
                returnVals.Add(RetVal);
            }
            return returnVals.ToArray();
        }

        [RestMethod("/objects", Method = "put")]
        public Structs.ExtendedObjectVersion[] GetObjects(Structs.ObjVer[] objVers)
        {
            List<Structs.ExtendedObjectVersion> returnVals = new List<Structs.ExtendedObjectVersion>();
            foreach (Structs.ObjVer objVer in objVers)
            {
                // Each element is resolved by the GetObject overload that takes a vault ObjVer.
                Structs.ExtendedObjectVersion RetVal = GetObject(objVer.toMFType());
                returnVals.Add(RetVal);
            }
            return returnVals.ToArray();
        }

        [RestMethod("/objects/objectVersionsOrFiles", Method = "put")]
        public Structs.ObjectVersion[] GetObjects(Structs.Input.ObjVerOrFileVer[] objVerOrFileVerArray)
        {
            List<Structs.ObjectVersion> returnVals = new List<Structs.ObjectVersion>();
            // The variable is declared outside the loop and overwritten on every pass. Each entry
            // is wrapped into its own ObjectVersion before the next pass.
            CyviRelAPI.ObjectVersion objVer = null;
            foreach (Structs.Input.ObjVerOrFileVer objVerOrFileVer in objVerOrFileVerArray)
            {
                // Plain ObjVers are read directly. File entries are mapped back to the object
                // version that owns that exact file version.
                if (!objVerOrFileVer.IsFile)
                {
                    objVer = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVerOrFileVer.ObjVer.toMFType(), false, false);
                }
                else
                {
                    objVer = GetObjectVersionFromFile(objVerOrFileVer.FileVer);
                }
                returnVals.Add(new Structs.ObjectVersion(objVer));
            }
            return returnVals.ToArray();
        }

        /// <summary>
        /// Finds the object from the file ID, then walks the object's history in the order
        /// GetHistory returns it. It returns the first version whose file list holds a file with
        /// the same ID, version and external repository IDs, or null if none matches.
        /// </summary>
        private CyviRelAPI.ObjectVersion GetObjectVersionFromFile(Structs.FileVer fileVer)
        {
            CyviRelAPI.ObjectVersion resultObjVer = null;
            //get ObjID from fileVer
            CyviRelAPI.ObjID objId = LogicContext.Vault.ObjectFileOperations.GetObjIDOfFile(fileVer.ID);
            //get objectVersions(history)
            foreach (CyviRelAPI.ObjectVersion objVer in LogicContext.Vault.ObjectOperations.GetHistory(objId))
            {
                //find version which contains the fileVer specified
                foreach (CyviRelAPI.ObjectFile curObjFile in objVer.Files)
                {
                    if ((curObjFile.FileVer.ID == fileVer.ID) &&
                        (curObjFile.FileVer.Version == fileVer.Version) &&
                        (curObjFile.FileVer.ExternalRepositoryFileID == fileVer.ExternalRepositoryFileID) &&
                        (curObjFile.FileVer.ExternalRepositoryFileVersionID == fileVer.ExternalRepositoryFileVersionID)
                        )
                    {
                        resultObjVer = objVer;
                        // Leaves the file loop, and the check below then leaves the history loop,
                        // so the first matching version wins.
                        break;
                    }
                }
                if (resultObjVer != null)
                {
                    break;
                }
            }
            return resultObjVer;
        }

        [RestMethod("/objects/getproperties", Method = "PUT")]
        public Structs.PropertiesWithIconClues[] GetProperties(List<Structs.ObjVer> objVers)
        {
            List<Structs.PropertiesWithIconClues> returnVals = new List<Structs.PropertiesWithIconClues>();
            foreach (Structs.ObjVer objVer in objVers)
            {
                // The cast of x.Value to PropertiesWithIconClues throws InvalidCastException if
                // that overload returns another type in Value.
                var x = GetProperties(objVer.toMFType());
                returnVals.Add((Structs.PropertiesWithIconClues)x.Value);
            }
            return returnVals.ToArray();
        }

        [RestMethod("/objects/effectivePermissions", Method = "put")]
        public Structs.EffectivePermissions[] GetEffectivePermissions(Structs.ObjVer[] objVers)
        {
            List<Structs.EffectivePermissions> returnVals = new List<Structs.EffectivePermissions>();
            foreach (Structs.ObjVer objVer in objVers)
            {
                Structs.EffectivePermissions RetVal = GetEffectivePermissions(objVer.toMFType());
                // The client's own ObjVer is written onto each result, so every entry names the
                // version it was asked for.
                RetVal.ObjVer = objVer;
                returnVals.Add(RetVal);
            }
            return returnVals.ToArray();
        }

        /// <summary>
        /// The three deprecated routes and the current title route all map to this one method, with
        /// the same three path values and body.
        /// </summary>
        [RestMethod("/objects/(int:typeID)/(int:objID)/(latest)/titlews", Method = "PUT", Deprecated = true)]
        [RestMethod("/objects/(int:typeID)/(id:objID)/(ver:version)/titlews", Method = "PUT", Deprecated = true)]
        [RestMethod("/objects/(int:typeID)/(id:objID)/(:version)/rename", Method = "PUT", Deprecated = true)]
        [RestMethod("/objects/(type)/(objectid)/(version)/title", Method = "PUT")]
        public Structs.ObjectVersion RenameObject(
            string typeID,
            string objectID,
            string version,
            Structs.PrimitiveType<string> newObjectName)
        {
            string name = newObjectName.Value;
            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
            CyviRelAPI.ObjectVersionAndProperties objAndProps = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, true);
            CyviRelAPI.ObjectVersion objVerInfo = objAndProps.VersionData;

            // The title already equals the requested name, so the current version is returned
            // without checking anything out.
            if (objVerInfo.Title == name)
                return new Structs.ObjectVersion(objVerInfo);

            int namePropertyDef = 0;
            // For objects outside an external repository, the name property is taken from the
            // object's class. A name property with an automatic value is refused with 403
            // Forbidden. For external repository objects, namePropertyDef stays 0.
            if (objVer.ExternalRepositoryObjectID == null)
            {
                int objClass = objAndProps.Properties.SearchForProperty((int)CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass).TypedValue.GetValueAsLookup().Item;
                namePropertyDef = LogicContext.Vault.ClassOperations.GetObjectClass(objClass).NamePropertyDef;
                CyviRelAPI.PropertyDef propertyDef = LogicContext.Vault.PropertyDefOperations.GetPropertyDef(namePropertyDef);
                if (propertyDef.AutomaticValueType != CyviRelAPI.MFAutomaticValueType.MFAutomaticValueTypeNone)
                {
                    throw new HttpException((int)HttpStatusCode.Forbidden, "The property '" + propertyDef.Name + "' has an automatically generated value.");
                }
            }

            // The property write, the file rename and Commit all happen inside this scope. Its
            // ObjectVersion supplies the ObjVer that each write targets.
            using (PRIVITOR.Utils.CheckOutScope scope = new PRIVITOR.Utils.CheckOutScope(LogicContext, objVerInfo))
            {
                CyviRelAPI.PropertyValue nameProp = new CyviRelAPI.PropertyValueClass();
                nameProp.PropertyDef = namePropertyDef;
                nameProp.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeText, name);

                CyviRelAPI.PropertyValues propertyValues = new CyviRelAPI.PropertyValuesClass();
                propertyValues.Add(1, nameProp);

                objVerInfo = LogicContext.Vault.ObjectPropertyOperations.SetProperties(scope.ObjectVersion.ObjVer, propertyValues).VersionData;
                // For a single-file object, the one file, at index 1 of the 1-based Files
                // collection, is renamed to the new title and keeps its extension.
                if (objVerInfo.SingleFile)
                {
                    CyviRelAPI.ObjectFile objFile = objVerInfo.Files[1];
                    LogicContext.Vault.ObjectFileOperations.RenameFile(objVerInfo.ObjVer, objFile.FileVer, name, objFile.Extension, false);
                }

                scope.Commit();

                CyviRelAPI.ObjectVersion newObjVerInfo;
                // If the object is still checked out after Commit, fresh info is read for that
                // version. Otherwise the scope's version is returned as it stands.
                if (scope.ObjectVersion.ObjectCheckedOut)
                {
                    newObjVerInfo = LogicContext.Vault.ObjectOperations.GetObjectInfo(scope.ObjectVersion.ObjVer, false, false);
                }
                else
                    newObjVerInfo = scope.ObjectVersion;

                return new Structs.ObjectVersion(newObjVerInfo);
            }
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/singlefile", Method = "PUT")]
        public Structs.ObjectVersion SetSingleFileObject(string typeID, string objectID, string version, bool singleFile)
        {
            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
            // Switches the object between single-file and multi-file, then returns info re-read
            // for the same ObjVer.
            LogicContext.Vault.ObjectOperations.SetSingleFileObject(objVer, singleFile);
            return new Structs.ObjectVersion(LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, false, false));

        }

        [RestMethod("/objects/(type)/(objectid)/(version)/setsinglefile", Deprecated = true)]
        public Structs.ObjectVersion SetSingleFileObject(string typeIDParam, string objectIDParam, string versionParam)
        {
            // Deprecated route that fixes singleFile to true.
            return SetSingleFileObject(typeIDParam, objectIDParam, versionParam, true);
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/setmultifile", Deprecated = true)]
        public Structs.ObjectVersion SetMultiFileObject(string typeIDParam, string objectIDParam, string versionParam)
        {
            // Deprecated route that fixes singleFile to false.
            return SetSingleFileObject(typeIDParam, objectIDParam, versionParam, false);
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/complete", Method = "PUT")]
        public Structs.ObjectVersion MarkComplete(string typeIDParam, string objectIDParam, string versionParam, Structs.AssignmentState assignmentState)
        {
            // Only a true value is accepted. False raises ArgumentException naming the parameter
            // "complete".
            if (!assignmentState.Value)
            {
                throw new ArgumentException("Value must be 'true'", "complete");
            }
            CyviRelAPI.ObjectVersion ver = null;
            // Uses property 45, which the CompleteAssignment doc comment gives for completing. A
            // null version from CompleteAssignment, which happens when the new version cannot be
            // read back, is passed on as null.
            ver = CompleteAssignment(typeIDParam, objectIDParam, versionParam, assignmentState, 45);
            if (ver == null) return null;

            return new Structs.ObjectVersion(ver);
        }


        [RestMethod("/objects/(type)/(objectid)/(version)/markcomplete", Deprecated = true)]
        public Structs.ObjectVersion MarkComplete(string typeIDParam, string objectIDParam, string versionParam)
        {
            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);
            // This deprecated route calls MarkAssignmentComplete directly. It has no e-signature
            // handling, no comment and no substitute users.
            return new Structs.ObjectVersion(LogicContext.Vault.ObjectPropertyOperations.MarkAssignmentComplete(objVer).VersionData);
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/reject", Method = "PUT", Deprecated = true)]
        public Structs.ObjectVersion Reject(string typeIDParam, string objectIDParam, string versionParam, Structs.AssignmentState assignmentState)
        {
            if (!assignmentState.Value)
            {
                throw new ArgumentException("Value must be 'true'", "reject");
            }
            // Uses property 97, which the CompleteAssignment doc comment gives for rejecting. A
            // false value raises ArgumentException naming "reject".
            return new Structs.ObjectVersion(CompleteAssignment(typeIDParam, objectIDParam, versionParam, assignmentState, 97));
        }

        /// <summary>
        /// Approves or rejects assignment
        /// </summary>
        /// <param name="typeIDParam">TypeID of the object</param>
        /// <param name="objectIDParam">ObjectID</param>
        /// <param name="versionParam">Version</param>
        /// <param name="assignmentState">Assignment state</param>
        /// <param name="propertyDef">45 - Complete assignment / 97 - Reject assignment</param>
        private CyviRelAPI.ObjectVersion CompleteAssignment(
            string typeIDParam,
            string objectIDParam,
            string versionParam,
            Structs.AssignmentState assignmentState,
            int propertyDef)
        {
            /* OVERVIEW:
             * 1) Clone the current vault to be able to intercept server push notifications
             * 2) get object version and properties using cloned vault
             * 3) if the assignment can be completed, collect the current user and the users substituted by the current user
             * 4) Create new setProperties object to approve or reject the assignment
             */
            var clonedVault = LogicContext.Vault.CloneForParallelActivity();

            //Define event handler with relevant data
            var sink = new CyviRel.Web.Service.Structs.CyviRelAPIJSON.ServerDataPushSink();

            //Set server push sink to intercept server push and modify if applied
            clonedVault.ServerDataPushOperations.SetServerDataPushSink(sink);

            // Holds the session returned by getSignedVault. It is logged out after the property
            // write succeeds.
            CyviRelAPI.Vault myNewVault = null;

            //Electronic signatures
            if (assignmentState.Authentication != null && assignmentState.ESignResponses != null)
            {
                // For each non-null e-sign response, a fresh vault clone is added to
                // sink.VaultClones. A signed session is opened and its LoginSessionID is stamped
                // on the response, and the response JSON is queued in sink.Responses. All of this
                // happens before the write on clonedVault, whose push sink holds these lists.
                for (int i = 0; i < assignmentState.ESignResponses.Count; i++)
                {
                    if (assignmentState.ESignResponses[i] != null)
                    {
                        var clonedVaultInner = LogicContext.Vault.CloneForParallelActivity();
                        myNewVault = getSignedVault(assignmentState.Authentication, assignmentState.Authentication.AuthenticationData);

                        assignmentState.ESignResponses[i].signatureProofSessionId = myNewVault.LoginSessionID;

                        //Add the signature response to the sink as a JSON string
                        var esigh = assignmentState.ESignResponses[i].ToJSONString();
                        sink.Responses.Add(esigh);

                        sink.VaultClones.Add(clonedVaultInner);
                    }
                }
            }

            //Get object version and props
            var objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);
            // Object data is read through the clone, but the class and session details below come
            // from LogicContext.Vault.
            var objAndProps = clonedVault.ObjectOperations.GetObjectVersionAndProperties(objVer, true);
            var objVerInfo = objAndProps.VersionData;
            var objectClass = new Structs.ObjectClass(LogicContext.Vault.ClassOperations.GetObjectClass(objVerInfo.Class), LogicContext.Vault);

            // When CanCompleteAssignment reports false, the current version is returned and no
            // properties are written.
            if (!CanCompleteAssignment(objectIDParam, versionParam).Value)
            {
                // Assignment already complete
                return objVerInfo;
            }

            int secondPropertyDef;
            int firstPropertyDef;
            var rejectedPropertyDef = 97;
            var completedPropertyDef = 45;

            // The user is added to secondPropertyDef and removed from firstPropertyDef, the
            // opposite list. For example, propertyDef 97 gives second 97 and first 45, and any
            // other value, such as 45, gives first 97.
            secondPropertyDef = propertyDef;
            if (propertyDef == rejectedPropertyDef)
            {
                firstPropertyDef = completedPropertyDef;
            }
            else
            {
                firstPropertyDef = rejectedPropertyDef;
            }

            //Get predefined property for Assignment
            var initialApprovalPropVal = objAndProps.Properties.SearchForProperty((int)CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefAssignedTo);
            // Users currently listed in the assigned-to property. Only those the session user is,
            // or substitutes for, may act.
            var approvedLookupsInitial = initialApprovalPropVal.TypedValue.GetValueAsLookups();

            //Users that are ELIGIBLE to approve or reject the assignment.
            List<int> userNames = new List<int>();

            // Adds the session user if listed, plus each listed user the session user is a
            // substitute of. Those users are then moved between the lists below.
            foreach (CyviRelAPI.Lookup approver in approvedLookupsInitial)
            {
                //CHECKIN USER
                if (LogicContext.Vault.SessionInfo.UserID == approver.Item)
                {
                    userNames.Add(LogicContext.Vault.SessionInfo.UserID);
                }
                //SUBSTITUTED USER for USER,
                if (LogicContext.Vault.SessionInfo.IsLoggedOnUserSubstituteOfUser(approver.Item))
                {
                    userNames.Add(approver.Item);
                }
            }

            CyviRelAPI.PropertyValue completedByProperty = null;
            CyviRelAPI.Lookups approvedLookups = null;

            // The opposite list is read only for assignment classes. For non-assignment classes,
            // completedByProperty stays null and is left out of the request.
            if (objectClass.AssignmentClassInfo.AssignmentType != CyviRelAPI.MFAssignmentType.MFAssignmentTypeNonAssignment)
            {
                completedByProperty = objAndProps.Properties.SearchForProperty(firstPropertyDef);
                approvedLookups = completedByProperty.TypedValue.GetValueAsLookups();
            }

            var secondPropertyDefData = objAndProps.Properties.SearchForProperty(secondPropertyDef);
            // These lookups are read from the assigned-to property, not from secondPropertyDef.
            // Removing eligible users from them shrinks the assigned-to list that is written back.
            var rejetedByMyLookups = initialApprovalPropVal.TypedValue.GetValueAsLookups();

            CyviRelAPI.Lookup newLookup = null;
            CyviRelAPI.Lookups multiSelectTypedValue = null;
            CyviRelAPI.TypedValue typedValueInheritedProperty = secondPropertyDefData.Value;

            // An empty target property starts a new lookup list. Otherwise eligible users are
            // appended to its existing entries.
            if (typedValueInheritedProperty.Value == System.DBNull.Value)
            {
                multiSelectTypedValue = new CyviRelAPI.LookupsClass();
            }
            else
            {
                multiSelectTypedValue = typedValueInheritedProperty.GetValueAsLookups();
            }

            //Here we loop through those CHECKIN user/substituted users who are allowed to approve/reject the assignment
            foreach (int initialApproverName in userNames)
            {
                newLookup = new CyviRelAPI.LookupClass();
                newLookup.Item = initialApproverName;
                // Each eligible user is appended at index Count, with no check for a lookup
                // already present.
                multiSelectTypedValue.Add(multiSelectTypedValue.Count, newLookup);

                if (objectClass.AssignmentClassInfo.AssignmentType != CyviRelAPI.MFAssignmentType.MFAssignmentTypeNonAssignment
                    && approvedLookups != null)
                {
                    // GetLookupIndexByItem returns -1 when the user is not in the opposite list,
                    // so Remove is only called for users actually there.
                    var itemIndex = approvedLookups.GetLookupIndexByItem(initialApproverName);
                    if (itemIndex != -1)
                    {
                        approvedLookups.Remove(itemIndex);
                    }
                }

                //Remove snippet
                {
                    var itemIndex = rejetedByMyLookups.GetLookupIndexByItem(initialApproverName);
                    if (itemIndex != -1)
                    {
                        rejetedByMyLookups.Remove(itemIndex);
                    }
                }
            }

            // The updated list is set on the TypedValue taken from secondPropertyDefData, which is
            // the property added to the request below.
            typedValueInheritedProperty.SetValueToMultiSelectLookup(multiSelectTypedValue);


            //If any comment was appended, add it as a multi-line text property
            CyviRelAPI.PropertyValue comment = null;
            if (!string.IsNullOrEmpty(assignmentState.Comment))
            {
                comment = new CyviRelAPI.PropertyValueClass();
                comment.PropertyDef = (int)CyviRelAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment;
                comment.TypedValue.SetValue(CyviRelAPI.MFDataType.MFDatatypeMultiLineText, assignmentState.Comment);
            }

            //Create object for setProperties method
            var multipleObjectsParams = new CyviRelAPI.SetPropertiesParamsOfMultipleObjects();

            //Propval object
            CyviRelAPI.PropertyValues properties = new CyviRelAPI.PropertyValuesClass();

            // The request holds, in order, the assigned-to property, the opposite list when
            // present, the target list and the optional comment, with indexes counting up from 0.
            int index = 0;

            initialApprovalPropVal.TypedValue.SetValueToMultiSelectLookup(rejetedByMyLookups);
            properties.Add(index, initialApprovalPropVal);

            if (completedByProperty != null)
            {
                completedByProperty.TypedValue.SetValueToMultiSelectLookup(approvedLookups);
                properties.Add(++index, completedByProperty);
            }

            properties.Add(++index, secondPropertyDefData);

            //Append the comment if the property exists
            if (comment != null)
            {
                properties.Add(++index, comment);
            }

            CyviRelAPI.SetPropertiesParams setPropertiesParam = new CyviRelAPI.SetPropertiesParams();
            // Unlike the batch helper, no removal list is passed and no operation flags are set.
            // The write targets the version read at the start.
            setPropertiesParam.SetWithPermissions(
                        objVerInfo.ObjVer,
                        true,
                        true,
                        properties,
                        false,
                        null,
                        CyviRelAPI.MFObjectOperationFlags.MFObjectOperationFlagsNone,
                        CyviRelAPI.MFACLEnforcingMode.MFACLEnforcingModeNormal,
                        null);
            multipleObjectsParams.Add(0, setPropertiesParam);

            CyviRelAPI.ObjectVersionAndPropertiesOfMultipleObjects objectsWithProperties;
            try
            {
                // The write runs on the clone, so the attached sink sees server push requests,
                // including e-signature demands, made during this call.
                objectsWithProperties = clonedVault.ObjectPropertyOperations.SetPropertiesOfMultipleObjects(multipleObjectsParams);
            }
            catch (COMException e)
            {
                Exception exceptionToThrow = e;
                // A COM error whose message contains ESignException.ErrorMessage becomes an
                // ESignException carrying the sink's captured request. The client's responses are
                // included when any were sent. The sink is detached before throwing.
                if (e.Message.Contains(ESignException.ErrorMessage))
                {
                    if (assignmentState.ESignResponses != null && assignmentState.ESignResponses.Count > 0)
                    {
                        exceptionToThrow = new ESignException(sink.Request, LogicContext, assignmentState.ESignResponses);
                    }
                    else
                    {
                        exceptionToThrow = new ESignException(sink.Request, LogicContext);
                    }
                }

                clonedVault.ServerDataPushOperations.SetServerDataPushSink(null);
                throw exceptionToThrow;
            }

            // The signed session is ended only on this success path. The failure path above throws
            // before reaching it.
            if (myNewVault != null)
            {
                myNewVault.LogOutSilent();
            }

            try
            {
                // The first result of the 1-based result collection is re-read through the clone
                // to return its latest info.
                objVerInfo = clonedVault.ObjectOperations.GetObjectInfo(objectsWithProperties[1].ObjVer, true, false);
            }
            catch (COMException exception)
            {
                // 11: invalid object version
                if (ErrorHelper.ExtractCyviRelErrorCode(exception.Message) == 11u)
                {
                    objVerInfo = null;
                }
                else
                {
                    throw exception;
                }
            }
            catch
            {
                // Any non-COM exception propagates unchanged.
                throw;
            }

            //Detach the server data push sink from the cloned vault
            clonedVault.ServerDataPushOperations.SetServerDataPushSink(null);
            // Returns null only in the error 11 case above. Otherwise it returns the re-read
            // version.
            return objVerInfo;
        }

        [RestMethod("/objects/(type)/(objectid)/(version)/displayproperties")]
        public Structs.PropertyValue[] GetPropertiesForDisplay(string typeIDParam, string objectIDParam, string versionParam)
        {
            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam);

            // Parses the path values into an ObjVer and delegates to the overload that takes a
            // vault ObjVer.
            return GetPropertiesForDisplay(objVer);
        }
    }
}
