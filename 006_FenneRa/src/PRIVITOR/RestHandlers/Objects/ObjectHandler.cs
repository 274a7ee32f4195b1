/*
 * REST endpoints on an object identified by type, ID and version. They cover its relationships,
 * subobjects, a single-object folder listing, properties, effective permissions and property
 * updates, including a bulk update that can also set permissions on many objects. Each endpoint
 * resolves the route strings through Parser.GetObjVer and then calls vault operations on
 * LogicContext.Vault. Several endpoints change their result according to request parameters read
 * with GetParameter, such as "iconClues", "forDisplay", "forEachObjectType", "parentView" and
 * "include". Subobject searches are shared through SearchSubObjects, and GetSubobjectsCount builds
 * the whole folder listing in order to count it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyviRel.Web.Resources.Dialogs;
using CyviRel.Web.Service.Structs;
using PRIVITOR.Comparers;
using PRIVITOR.LogicalViews;
using PRIVITOR.Utils;
using CyviRelAPI;
using CyviRel.Web.Service.Structs.CyviRelAPIJSON;
using SFPDFExport;
using EncodingAnalyzer;
using System.Web;
using Newtonsoft.Json;
using System.Web.UI.WebControls;
using SFGInterop;
using SFPDFExport.Structs;
using CyviRel.Web.Service.Structs.Input;
using System.Runtime.InteropServices;
using CyviRel.Web.Service.Structs.UriWrappers;
using Ionic.Zlib;
using SFTextPreview;
using ObjVer = CyviRelAPI.ObjVer;
using ObjectVersion = CyviRel.Web.Service.Structs.ObjectVersion;
using PropertyValue = CyviRel.Web.Service.Structs.PropertyValue;
using FolderContentItems = CyviRel.Web.Service.Structs.FolderContentItems;
using Vault = CyviRelAPI.Vault;
using ObjectVersionAndProperties = CyviRelAPI.ObjectVersionAndProperties;
namespace PRIVITOR.RestHandlers
{
	public partial class ObjectHandler : RestHandler
	{
		///<summary>
		/// Retrieves relationships of a specified object
		///</summary>
		///<param name="typeID">The type id of the object to retrieve.</param>    
		///<param name="objectID">The id of the object to retrieve.</param> 
		///<param name="version">The version of the object to retrieve.</param>
		[RestMethod("/objects/(type)/(objectid)/(version)/relationshipsForPropertiespane")]
		public ObjectVersion[] GetRelationshipForPropertiespane(string typeID, string objectID, string version)
		{
			// Parser.GetObjVer turns the three route strings into the vault's object-version key
			// that every later call on this object uses.
			ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);

			ObjectVersions objectVersions = LogicContext.Vault.ObjectOperations.GetRelationships(objVer, MFRelationshipsMode.MFRelationshipsModeAll);

			List<ObjectVersion> allObjectVersions = new List<ObjectVersion>();

			// Relationships are kept only if this version is the latest the user can see or the
			// object is checked out to this user, so older versions drop out.
			foreach (CyviRelAPI.ObjectVersion item in objectVersions)
			{

				if (item.ThisVersionLatestToThisUser || item.ObjectCheckedOutToThisUser)
				{
					// Stub objects are skipped even when they pass the version filter.
					if (IsSpecialObject(item))
					{
						continue;
					}
					allObjectVersions.Add(new ObjectVersion(item));
				}
			}


			// For document collections the members are appended as well. Unlike relationships,
			// they are not filtered by version, checked-out state or stub status.
			if (objVer.Type == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)
			{
				ObjectVersions collectionPage = LogicContext.Vault.ObjectOperations.GetCollectionMembers(objVer);
				foreach (CyviRelAPI.ObjectVersion item in collectionPage)
				{
					allObjectVersions.Add(new ObjectVersion(item));
				}
			}
			// The condition compares a multi-select lookup expression keyed by the numeric typeID
			// against a one-item lookup list. int.Parse throws a FormatException if typeID is not
			// numeric. Results are appended after the relationships, with no duplicate removal.
			SearchCondition sc = new SearchCondition();
			sc.ConditionType = MFConditionType.MFConditionTypeEqual;
			Expression ex = new Expression();
			ex.SetTypedValueExpression(MFDataType.MFDatatypeMultiSelectLookup, int.Parse(typeID), MFParentChildBehavior.MFParentChildBehaviorNone, null);
			Lookups lookups = new Lookups();
			CyviRelAPI.Lookup lookup = new CyviRelAPI.Lookup();
			lookup.Item = -1000;
			// The index -1 passed to Add places the lookup at the end of the collection.
			lookups.Add(-1, lookup);
			TypedValueClass typedValue = new TypedValueClass();
			typedValue.SetValueToMultiSelectLookup(lookups);
			sc.Set(ex, MFConditionType.MFConditionTypeEqual, typedValue);

			ObjectSearchResults objectSearchResults = LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByCondition(sc, false);
			foreach (CyviRelAPI.ObjectVersion item in objectSearchResults)
			{
				// Search hits are kept only when they are the user's latest version and not
				// deleted.
				if (item.ThisVersionLatestToThisUser && item.Deleted == false)
				{
					allObjectVersions.Add(new ObjectVersion(item));
				}
			}

			return allObjectVersions.ToArray();
		}

		/// <summary>
		/// Returns true only for stub objects. GetRelationshipForPropertiespane uses it to drop
		/// entries from the relationship list.
		/// </summary>
		protected bool IsSpecialObject(CyviRelAPI.ObjectVersion objectVersion)
		{
			if (objectVersion.IsStub) {
				return true;
			}
			return false; 
		}

		///<summary>
		/// Get relationships as array
		///</summary>
		///<param name="typeID">The type id of the object to retrieve.</param>    
		///<param name="objectID">The id of the object to retrieve.</param> 
		///<param name="version">The version of the object to retrieve.</param>
		[RestMethod("/objects/(type)/(objectid)/(version)/relationshipsAsArray")]
		public ObjectVersion[] GetRelationshipAsArray(string typeID, string objectID, string version)
		{
			ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);	
			ObjectVersions objectVersions = LogicContext.Vault.ObjectOperations.GetRelationships(objVer, MFRelationshipsMode.MFRelationshipsModeAll);
			
			List<ObjectVersion> allObjectVersions = new List<ObjectVersion>();
			
			// Relationships are sorted with ObjectComparer before conversion, so the returned
			// array follows that comparer's order.
			objectVersions.Sort(new ObjectComparer());

			foreach (CyviRelAPI.ObjectVersion item in objectVersions)
			{
				allObjectVersions.Add(new ObjectVersion(item));
			}
			return allObjectVersions.ToArray();
		}
		
		///<summary>
		///Check if an object can be completed
		///(=if the current user is listed as a substitute for an assignee).
		///</summary>
		
		///<param name="objectID">The id of the object to retrieve.</param> 
		///<param name="version">The version of the object to retrieve.</param>

		[RestMethod("/objects/(objectid)/(version)/canCompleteAssignment")]
		public PrimitiveType<bool> CanCompleteAssignment(string objectID, string version)
		{
			// The object type is always the built-in assignment type, so this route takes no type
			// segment.
			string typeID = ((int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment).ToString();
			PropertyValues properties = LogicContext.Vault.ObjectPropertyOperations.GetProperties(Parser.GetObjVer(typeID, objectID, version));
			bool result = false;
			foreach (CyviRelAPI.PropertyValue item in properties)
			{
				bool breakLoop = false;
				// Only the AssignedTo property decides the result. The other properties are passed
				// over until it is found.
				if (item.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefAssignedTo)
				{
					CyviRel.Web.Service.Structs.TypedValue tv = new CyviRel.Web.Service.Structs.TypedValue(item.TypedValue);
					// An AssignedTo value with no lookups, or an empty list, ends the search at
					// once, so the result stays false.
					if (tv.Lookups == null)
					{
						break;
					}
					if (tv.Lookups.Length == 0)
					{
						break;
					}
					foreach (var lookup in tv.Lookups)
					{

						// Completion is allowed when the session user is one of the assignees or
						// is a substitute for one. For example, assignees {5, 9} with a user ID of
						// 9 give true on the second lookup.
						if (LogicContext.Vault.SessionInfo.UserID == lookup.Item ||
						    LogicContext.Vault.SessionInfo.IsLoggedOnUserSubstituteOfUser(lookup.Item))
						{
							result = true;
							// The inner break only leaves the lookup loop, so breakLoop carries
							// the match out to stop the property loop as well.
							breakLoop = true;
							break;
						}

					}
				}
				if (breakLoop)
				{
					break;
				}
			}
			return result;
		}

		///<summary>
		/// Get subobjects.
		///</summary>
		///<param name="typeID">The type id of the object to retrieve.</param>    
		///<param name="objectID">The id of the object to retrieve.</param> 
		///<param name="version">The version of the object to retrieve.</param> 
		[RestMethod("/objects/(type)/(objectid)/(version)/subobjects")]
		public ObjectVersion[] GetSubobjectVersions(string typeID, string objectID, string version)
		{

			// SearchSubObjects returns owned objects that are not deleted. They are sorted with
			// ObjectComparer before conversion, in the same way as GetRelationshipAsArray.
			ObjectVersions objectVersions = SearchSubObjects(typeID, objectID, version);
			List<ObjectVersion> allObjectVersions = new List<ObjectVersion>();

			objectVersions.Sort(new ObjectComparer());

			foreach (CyviRelAPI.ObjectVersion objectVersion in objectVersions)
			{
				allObjectVersions.Add(new ObjectVersion(objectVersion));
			}
			return allObjectVersions.ToArray();

		}


		[RestMethod("/objects/(type)/(objectid)/(version)/subobjectsws")]
		public FolderContentItems GetSubobjects(string typeID, string objectID, string version)
		{
			ObjectVersions objectVersions = SearchSubObjects(typeID, objectID, version);
			// The fixed path "_subobjects" is used both as the listing's view path and as the key
			// under which the stored view mode is unserialized.
			var viewPath = "_subobjects";

			ViewModeInfo viewModeInfo = ViewModeInfo.UnserializeViewMode(LogicContext, viewPath);

			// UI state comes from a folder info with the full location type, not from the object's
			// own view.
			return new FolderContentItems(ObjectVersion.ParseVersions(objectVersions),
			                              viewPath,
			                              false, 
			                              viewPath,
			                              viewModeInfo,
			                              new FolderUIState(FolderUIStateProvider.GetUIState(new FolderInfo(MFFolderUIStateLocationType.MFFolderUIStateLocationTypeFull), false, LogicContext)),
			                              null
			                              );
		}



		protected ObjectVersions SearchSubObjects(string typeID, string objectID, string version)
		{
			// The owner property definition of the object's type links subobjects to their owner.
			// The object type is fetched here to read it.
			ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
			ObjectType objectType = LogicContext.Vault.ObjectTypeOperations.GetObjectType(objVer.Type);

			SearchConditions conditions = new SearchConditions();

			SearchCondition sc = new SearchCondition();
			sc.Expression.SetPropertyValueExpression(objectType.OwnerPropertyDef, MFParentChildBehavior.MFParentChildBehaviorNone, null);
			sc.ConditionType = MFConditionType.MFConditionTypeEqual;
			// The lookup copies ID, version and external-repository identity from objVer, so owned
			// objects of external repositories match as well as vault objects.
			CyviRelAPI.Lookup lookup = new CyviRelAPI.Lookup();
			lookup.Item = objVer.ID;
			lookup.Version = objVer.Version;
			lookup.ExternalRepositoryName = objVer.ExternalRepositoryName;
			lookup.ExternalRepositoryObjectID = objVer.ExternalRepositoryObjectID;
			lookup.VersionEx.ExternalRepositoryVersionID = objVer.VersionEx.ExternalRepositoryVersionID;
			lookup.VersionEx.Type = objVer.VersionEx.Type;
			sc.TypedValue.SetValueToLookup(lookup);



			// Both conditions go into one SearchConditions collection, so a result must pass both:
			// owned by this object and not deleted.
			conditions.Add(-1, sc);

			sc = new SearchCondition();
			sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
			sc.ConditionType = MFConditionType.MFConditionTypeEqual;
			sc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
			conditions.Add(-1, sc);


			MFSearchFlags flags = MFSearchFlags.MFSearchFlagNone;
			// The flag is added only for the exact string "true". Any other value, including
			// "True", keeps the object type and class filters in force.
			string forEachObjectType = GetParameter("forEachObjectType", "");
			if (forEachObjectType == "true")
			{
				flags |= MFSearchFlags.MFSearchFlagIgnoreObjectTypeAndClassFilters;
			}

			return LogicContext.Vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, flags, false).ObjectVersions;

		}

		[RestMethod("/objects/(type)/(objectid)/(version)/subobjects/count")]
		public PrimitiveType<int> GetSubobjectsCount(string typeID, string objectID, string version) 
		{
			// The count comes from the full folder listing built by GetSubobjects, so it costs as
			// much as fetching the listing itself.
			FolderContentItems folderContentItems = GetSubobjects(typeID, objectID, version);
			return folderContentItems.Items.Length;
		}

		///<summary>
		/// Get Contents for MFD View
		///</summary>
		///<param name="typeID">The type id of the object to retrieve.</param>    
		///<param name="objectID">The id of the object to retrieve.</param> 
		///<param name="version">The version of the object to retrieve.</param>         
		[RestMethod("/objects/(type)/(objectid)/(version)/mfdcontents")]
		public FolderContentItems GetMFDContents(string typeID, string objectID, string version)
		{
			ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
			CyviRelAPI.ObjectVersion objectVersion = LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, false, true);
			// parentView defaults to "/". The view path appends "O", so the default gives "/O".
			string parentView = GetParameter("parentView", "/");


			string viewPath = "";
			viewPath = parentView + "O";

			FolderInfo folderInfo = new FolderInfo(parentView, true);
			// UI state is looked up only for a nonzero object ID. An ID of 0 passes null UI state
			// to the listing.
			var folderUIState = objVer.ID != 0 ? new FolderUIState(FolderUIStateProvider.GetUIState(folderInfo, false, LogicContext)) : null;
			ViewModeInfo viewModeInfo = ViewModeInfo.UnserializeViewMode(LogicContext, viewPath);

			// The listing holds just the requested object, under the path "_mfdcontents".
			return new FolderContentItems(new List<ObjectVersion>() { new ObjectVersion(objectVersion) }, "_mfdcontents", true, viewPath, viewModeInfo, folderUIState);

		}

		///<summary>
		/// Retrieves the properties of a specified object
		///</summary>
		///<param name="typeID">The type id of the object to retrieve.</param>    
		///<param name="objectID">The id of the object to retrieve.</param> 
		///<param name="version">The version of the object to retrieve.</param>
		[RestMethod("/objects/(type)/(objectid)/(version)/properties")]
		public Union<PropertyValue[], PropertiesWithIconClues> GetProperties(string typeID, string objectID, string version)
		{
			ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
			return GetProperties(objVer);
		}

		private Union<PropertyValue[], PropertiesWithIconClues> GetProperties(ObjVer objVer)
		{
			// iconClues="true" takes precedence over forDisplay. In that case the properties are
			// wrapped with an empty icon-clue array and the object's version key.
			string iconClue = GetParameter("iconClues", "");
			if (iconClue == "true")
			{
				PropertiesWithIconClues propertyWithIcon = new PropertiesWithIconClues(PropertyValue.ParseProperties(LogicContext.Vault.ObjectPropertyOperations.GetProperties(objVer), LogicContext), new IconClue[0], new CyviRel.Web.Service.Structs.ObjVer(objVer));
				return new Union<PropertyValue[], PropertiesWithIconClues>(propertyWithIcon);
					
			}
			else
			{
				string forDisplay = GetParameter("forDisplay", "");
				if (forDisplay == "true")
				{
					// The display variant is parsed without LogicContext, unlike the other two
					// branches.
					return new Union<PropertyValue[], PropertiesWithIconClues>(PropertyValue.ParseProperties(LogicContext.Vault.ObjectPropertyOperations.GetPropertiesForDisplay(objVer)));
				}
				else
				{
					return new Union<PropertyValue[], PropertiesWithIconClues>(PropertyValue.ParseProperties(LogicContext.Vault.ObjectPropertyOperations.GetProperties(objVer), LogicContext));
				}
			}
		}
		///<summary>
		/// Retrieves the effective permissions of the logged-in user for a specified object
		///</summary>
		///<param name="typeID">The type id of the object to retrieve.</param>    
		///<param name="objectID">The id of the object to retrieve.</param> 
		///<param name="version">The version of the object to retrieve.</param>
		[RestMethod("/objects/(type)/(objectid)/(version)/effectivePermissions")]
		public EffectivePermissions GetEffectivePermissions(string typeID, string objectID, string version)
		{
			ObjVer objVer = Parser.GetObjVer(typeID, objectID, version);
			return GetEffectivePermissions(objVer);
		}

		public EffectivePermissions GetEffectivePermissions(ObjVer objVer)
		{
			var effectivePermissions = new EffectivePermissions();
			// The ACL is read once and then checked separately for read, edit, delete and
			// change-permissions access of the session user.
			AccessControlList acl = LogicContext.Vault.ObjectOperations.GetObjectPermissions(objVer).AccessControlList;
			effectivePermissions.Read = LogicContext.Vault.SessionInfo.CheckObjectAccess(acl, MFObjectAccess.MFObjectAccessRead);
			effectivePermissions.Edit = LogicContext.Vault.SessionInfo.CheckObjectAccess(acl, MFObjectAccess.MFObjectAccessEdit);
			effectivePermissions.Delete = LogicContext.Vault.SessionInfo.CheckObjectAccess(acl, MFObjectAccess.MFObjectAccessDelete);
			effectivePermissions.ChangePermissions = LogicContext.Vault.SessionInfo.CheckObjectAccess(acl, MFObjectAccess.MFObjectAccessChangePermissions);
			return effectivePermissions;
		}


		///<summary>
		/// Sets the properties of a specified object
		///</summary>
		///<param name="typeID">The type id of the object to modify.</param>    
		///<param name="objectID">The id of the object to modify.</param> 
		///<param name="version">The version of the object to modify.</param>
		///<param name="properties">the properties to set.</param>
		[RestMethod("/objects/(type)/(objectid)/(version)/properties", Method = "PUT")]
		public ExtendedObjectVersion SetPropertiesAllowingNameChange(string typeID, string objectID, string version, List<PropertyValue> properties)
		{
			// The only difference from SetPropertiesDisallowingNameChange is the true flag passed
			// to the shared SetProperties overload.
			return SetProperties(typeID, objectID, version, true, properties);
		}
		#region "SetPropertiesActual"


		///<summary>
		/// Sets the properties of a specified object
		///</summary>
		///<param name="typeID">The type id of the object to modify.</param>    
		///<param name="objectID">The id of the object to modify.</param> 
		///<param name="version">The version of the object to modify.</param>
		///<param name="properties">the properties to set.</param>
		[RestMethod("/objects/(type)/(objectid)/(version)/propertiesnonamechange", Method = "PUT")]
		public ExtendedObjectVersion SetPropertiesDisallowingNameChange(string typeID, string objectID, string version, List<PropertyValue> properties)
		{
			return SetProperties(typeID, objectID, version, false, properties);
		}

        #endregion
		
		///<summary>
		/// Set properties and permissions for multiple objects
		///</summary>
		///<param name="objectsUpdateInfo">Wrapper containing values for multiple objects.</param>
		
		[RestMethod("/objects/setmultipleobjproperties", Method = "PUT")]
		public ExtendedObjectVersion[] SetPropertiesAndPermissionForMultipleObjects(ObjectsUpdateInfo objectsUpdateInfo)
		{
			// Entries with a nonzero object ID go through the bulk SetPropertiesOfMultipleObjects
			// call. Entries with ID 0 are handled one at a time further down.
			List<ObjectVersionPropertiesInfo> updatedObjsWithIDs = objectsUpdateInfo.MultipleObjectInfo.Where(x => x.ObjVer.ID != 0).ToList();
			ObjectsUpdateInfo updatedObjsViaPromoteUpdate = new ObjectsUpdateInfo()
			{
				ChangeACLForAllVersions = objectsUpdateInfo.ChangeACLForAllVersions,
				MultipleObjectInfo = updatedObjsWithIDs,
				NamedACL = objectsUpdateInfo.NamedACL
			};
			// Except leaves every input entry that was not placed in the nonzero-ID group, so the
			// two groups together cover the whole input.
			ObjectsUpdateInfo updatedObjsViaPropUpdate = new ObjectsUpdateInfo()
			{
				ChangeACLForAllVersions = objectsUpdateInfo.ChangeACLForAllVersions,
                
				MultipleObjectInfo = objectsUpdateInfo.MultipleObjectInfo.Except(updatedObjsViaPromoteUpdate.MultipleObjectInfo).ToList(),
				NamedACL = objectsUpdateInfo.NamedACL
			};

			// The list is pre-filled with nulls to the input length, so each result can be written
			// at its original input index whichever group produced it.
			List<ExtendedObjectVersion> eovs = new List<ExtendedObjectVersion>(new ExtendedObjectVersion[objectsUpdateInfo.MultipleObjectInfo.Count]);

			SetPropertiesParamsOfMultipleObjects promoteSPOMO = PrepareSetPropertiesParamsOfMultipleObjects(updatedObjsViaPromoteUpdate);
			SetPropertiesParamsOfMultipleObjects propertySPOMO = PrepareSetPropertiesParamsOfMultipleObjects(updatedObjsViaPropUpdate);

			// Updates run on a cloned vault with its own push sink. The sink captures the server's
			// push request, which an e-signature exception is built from.
			Vault clonedVault = LogicContext.Vault.CloneForParallelActivity();

			ServerDataPushSink serverDataPushSink = new ServerDataPushSink();
			clonedVault.ServerDataPushOperations.SetServerDataPushSink(serverDataPushSink);

			ObjectVersionAndPropertiesOfMultipleObjects errorHandlingResult;
			try
			{
				foreach (SetPropertiesParams promoteSetPropertiesParam in propertySPOMO)
				{
					string proExternalObjectID = promoteSetPropertiesParam.ObjVer.ExternalRepositoryObjectID.ToString();
					string proExternalRepository = promoteSetPropertiesParam.ObjVer.ExternalRepositoryName.ToString();
					// Each ID-0 entry is matched back to its input position by external repository
					// name and external object ID.
					var getIndex = objectsUpdateInfo.MultipleObjectInfo.FindIndex(x => x.ObjVer.ExternalRepositoryName == proExternalRepository && 
					                                                                                 x.ObjVer.ExternalRepositoryObjectID == proExternalObjectID);
					CyviRelAPI.PropertyValue proCheckedInOut = promoteSetPropertiesParam.PropertyValuesToSet.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
					ObjectVersionAndProperties resultEOV;

					// The object is promoted when a class property is present and its lookup ID is
					// not -107. Otherwise only its properties are set.
					if (proCheckedInOut != null && proCheckedInOut.TypedValue.GetLookupID() != -107)
					{
						resultEOV = clonedVault.ExternalObjectOperations.PromoteObject(
							promoteSetPropertiesParam.ObjVer, 
							promoteSetPropertiesParam.PropertyValuesToSet, 
							MFACLEnforcingMode.MFACLEnforcingModeNone, 
							null);
						eovs[getIndex] = ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(
							resultEOV.VersionData, 
							resultEOV.Properties, 
							GetParameter("include", ""), 
							LogicContext);
					}
					else
					{
						resultEOV = clonedVault.ObjectPropertyOperations.SetProperties(
							promoteSetPropertiesParam.ObjVer, 
							promoteSetPropertiesParam.PropertyValuesToSet);
						eovs[getIndex] = ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(
							resultEOV.VersionData, 
							resultEOV.Properties, 
							GetParameter("include", ""), 
							LogicContext);
					}
				}
				// The bulk update for the nonzero-ID entries runs only after every ID-0 entry has
				// been handled. An exception from either part skips everything after it.
				errorHandlingResult = clonedVault.ObjectPropertyOperations.SetPropertiesOfMultipleObjects(promoteSPOMO);
			}
			catch (COMException ec)
			{
				Exception exc = ec;
				// A COM error whose message contains the e-signature marker is replaced by an
				// ESignException built from the captured push request. The sink is detached before
				// either exception is thrown.
				if (ec.Message.Contains(ESignException.ErrorMessage))
				{
					exc = new ESignException(serverDataPushSink.Request, LogicContext);
				}

                clonedVault.ServerDataPushOperations.SetServerDataPushSink(null);
				throw exc;
			}
            // The sink is detached on the success path too, so the cloned vault holds no sink
            // after the call.
            clonedVault.ServerDataPushOperations.SetServerDataPushSink(null);
			CyviRelAPI.ObjectVersion objVer = null;
			int errorHandlingCounter = 1;
			foreach (ObjectVersionPropertiesInfo item in updatedObjsWithIDs)
			{
				int itemID = item.ObjVer.ID;
				// Each nonzero-ID entry is matched back to its input position by object ID and
				// type.
				int errHandlIndex = objectsUpdateInfo.MultipleObjectInfo.FindIndex(x => x.ObjVer.ID == itemID && x.ObjVer.Type == item.ObjVer.Type);
				ObjVer itemObjVer = item.ObjVer.toMFType();
				ObjectVersionAndProperties eovap = null;
				// When the bulk result has one entry per object, results are read in order,
				// starting at index 1 where the counter begins. If the counts differ, every
				// object's version and properties are fetched again from the vault.
				if (errorHandlingResult.Count == updatedObjsWithIDs.Count)
				{
					eovap = errorHandlingResult[errorHandlingCounter];
					errorHandlingCounter++;
				}
				else
				{
					eovap = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(itemObjVer);
				}
				// Without a named ACL the result is built straight from the bulk or refetched
				// data.
				if (objectsUpdateInfo.NamedACL == null)
				{
					eovs[errHandlIndex] = ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(eovap, GetParameter("include", ""), LogicContext);
				}
				else
				{
					objVer = eovap.VersionData;
					// The ACL step runs only for objects that are still visible and not deleted. A
					// null from UpdateACLIfNecessary keeps the version already in hand.
					if (objVer.VisibleAfterOperation && !objVer.Deleted)
					{
						var updatedObjVer = UpdateACLIfNecessary(itemObjVer, objVer.ObjVer, objectsUpdateInfo.NamedACL);
						if (updatedObjVer != null) objVer = updatedObjVer;
					}
					eovs[errHandlIndex] = ExtendedObjectVersion.CreateAndFillMissingExtensionsFromServer(objVer, eovap.Properties, GetParameter("include", ""), LogicContext);
				}
			}
			return eovs.ToArray();
		}
		private CyviRelAPI.ObjectVersion UpdateACLIfNecessary(ObjVer oldObjVer, ObjVer newObjVer, CyviRel.Web.Service.Structs.NamedACL accessControlList)
		{
			// The ACL of the updated version and the ACL of the version that was sent are both
			// read, so the two can be compared.
			var permissionsNew = GetNACL(newObjVer);
			var permissionsOld = GetNACL(oldObjVer);
			// Returns null when a named ACL was requested and the new version already carries it,
			// so no further change is made.
			if (accessControlList != null && accessControlList.IsNamedACL && permissionsNew.ID == accessControlList.ID)
			{
				return null;
			}
			// The requested ACL is applied only when the update left the ACL ID and the named flag
			// unchanged from the old version. For example, old {ID 3, named} and new {ID 3, named}
			// lead to SetNACL, while new {ID 4} returns null.
			if (permissionsNew.ID == permissionsOld.ID &&
			    permissionsNew.IsNamedACL == permissionsOld.IsNamedACL)
			{
				return SetNACL(newObjVer, false, accessControlList);
			}
			return null;
		}
	}
}
