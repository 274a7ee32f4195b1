using System;
using System.Linq;
using CyviRel.Common.Types;
using ExtensionMethods = CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.ExtensionMethods;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Common.Types.Acl;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using FolderData = CyviRel.Extensibility.ExternalRepositories.FolderData;
using PropertyValue = CyviRel.Common.Types.PropertyValue;
using ExternalPropertyValue = CyviRel.Extensibility.ExternalRepositories.PropertyValue;


namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Mappings between external repository data and CyviRel types.
	/// </summary>
	internal static class MappingHelper
	{
		internal enum MissingMappings
		{
			/// <summary>
			/// Ignore missing mappings and return null results.
			/// </summary>
			Ignore,

			/// <summary>
			/// Fail on missing mappings.
			/// </summary>
			Fail,
		}

		/// <summary>
		/// Collects the distinct subjects of one batch so that a single
		/// ResolveRepositoryAclSubjects call resolves them all. Duplicates are merged with
		/// Subject.EqualityComparer.
		/// </summary>
		private class MappingContext
		{
			internal MappingContext()
			{
				UniqueSubjects = new HashSet<Subject>(Subject.EqualityComparer);
			}

			internal HashSet<Subject> UniqueSubjects { get; private set; }

			internal AclSubjectMap SubjectMapping { get; set; }

			internal void CollectSubjects(IEnumerable<Permissions> permissions)
			{
				if (permissions == null)
					return;
				foreach (var perm in permissions)
				{
					UniqueSubjects.Add(perm.Subject);
				}
			}

			/// <summary>
			/// The server lookup runs only once per context. Subjects collected after the first
			/// call are never resolved, so all CollectSubjects calls must come before the first ACL
			/// conversion.
			/// </summary>
			internal void ResolveCyviRelSubjects(CallContext callContext, RepositoryConnectorContext context)
			{
				if (SubjectMapping != null)
					return; // already mapped

				// Subjects that implement IInternalIdentity<int> are not sent to the server. Every
				// subject type other than User is sent as a group.
				var toResolve = UniqueSubjects
					.Where(s => !(s is IInternalIdentity<int>))
					.Select(s => new RepositoryAclSubject()
					{
						RepositoryName = context.ConnectionId,
						RepositoryDisplayName = context.Declaration.Value.DisplayName,
						RepositorySubjectId = s.Identity.Id,
						RepositorySubjectType = s.SubjectType == SubjectType.User ? AccessControlEntrySubjectType.User : AccessControlEntrySubjectType.Group,
						RepositorySubjectName = s.Name,
					}).ToList();

				var resolved = context.ServerAccess.ResolveRepositoryAclSubjects(callContext.CallInformation, toResolve);

				// Make the resolved list a mapping for faster lookup later
				SubjectMapping = new AclSubjectMap(resolved);
			}
		}

		/// <summary>
		/// This is the number of responses mapped per server subject lookup. For example, 4500
		/// responses run as batches of 2000, 2000 and 500.
		/// </summary>
		private const int BatchSize = 2000;

		/// <summary>
		/// Sentinel for TryMapObjectDataToCyviRel that turns the object type check off; it must not
		/// equal any real object type id.
		/// </summary>
		private const int NoExpectedObjectType = -2;
		private const int PropertyDefNameOrTitle = 0;
		private const int PropertyDefCreated = 20;
		private const int PropertyDefLastModified = 21;
		private const int PropertyDefSingleFileObject = 22;
		private const int PropertyDefStatusChanged = 24;
		private const int PropertyDefDeleted = 27;
		private const int PropertyDefSizeOnServerThisVersion = 30;
		private const int PropertyDefSizeOnServerAllVersions = 31;
		private const int PropertyDefOriginalPath = 75;
		private const int PropertyDefOriginalPath2 = 77;
		private const int PropertyDefOriginalPath3 = 78;
		private const int PropertyDefObjectChanged = 89;
		private const int PropertyDefClass = 100;
		private const int PropertyDefRepositoryLocation = 103;
		private const int PropertyDefIncompleteObject = 104;
		private const int ValueListClasses = 1;
		private const int ValueListRepositoryFolders = 18;
		private const int ClassUnmanagedObject = -107;

		/// <summary>
		/// Maps external object data to CyviRel item information.
		/// </summary>
		/// <param name="callContext">Current thread context.</param>
		/// <param name="context">Current repository context</param>
		/// <param name="response">External responses from connector.</param>
		///     <param name="updateUnsetPermissions">True to update unset permissions, false to leave them as is.</param>
		/// <param name="missingMappings">Instruction on how to handle missing mappings.</param>
		/// <returns>Enumerable of CyviRel item infos.</returns>
		internal static IEnumerable<MappedObjectInfoAndProperties> MapObjectDataToCyviRel(CallContext callContext, RepositoryConnectorContext context, IEnumerable<ObjectVersionDataResponse> response, bool updateUnsetPermissions, MissingMappings missingMappings)
		{
			// The batch list is reused. It is cleared only after the lazy batch mapper has been
			// enumerated to its end, because that mapper reads the list while yielding.
			var batch = new List<ObjectVersionDataResponse>();
			foreach (var data in response)
			{
				batch.Add(data);
				if (batch.Count >= BatchSize)
				{
					foreach (var mapped in MapObjectDataBatchToCyviRel(callContext, context, batch, updateUnsetPermissions, missingMappings))
						yield return mapped;

					batch.Clear();
				}
			}

			// Maps the remaining responses; an empty batch yields nothing. Output count and order
			// follow the input, with null for each skipped entry.
			foreach (var mapped in MapObjectDataBatchToCyviRel(callContext, context, batch, updateUnsetPermissions, missingMappings))
				yield return mapped;
		}

		/// <summary>
		/// Works in three passes. The first checks every response and resolves its type before
		/// anything is yielded; the second gathers the subjects of all mapped objects; the third
		/// maps. objectTypes stays index-aligned with responses, and a null slot means no result.
		/// </summary>
		private static IEnumerable<MappedObjectInfoAndProperties> MapObjectDataBatchToCyviRel(CallContext callContext, RepositoryConnectorContext context, IReadOnlyList<ObjectVersionDataResponse> responses, bool updateUnsetPermissions, MissingMappings missingMappings)
		{
			var objectTypes = new List<MappedObjectTypeDeclaration>(responses.Count);

			for (var i = 0; i < responses.Count; i++)
			{
				// Extension data verification and translation
				responses[i].ThrowIfFailed(canAcceptMissingItems: (missingMappings == MissingMappings.Ignore));

				// A response that passes ThrowIfFailed without success keeps a null slot, so the
				// indexes stay aligned.
				if (!responses[i].Successful)
				{
					objectTypes.Add(null);
					continue;
				}

				var externalObject = responses[i].Result;

				// Resolve object type mapping
				if (!context.MappedDeclaration.TryResolveObjectType(externalObject.ObjectVersionInfo.Type, out MappedObjectTypeDeclaration objectTypeDeclaration))
				{
					// With Fail, an unmapped type throws before any result of this batch is
					// yielded.
					switch (missingMappings)
					{
						case MissingMappings.Ignore:
							objectTypes.Add(null);
							continue;
						case MissingMappings.Fail:
							throw new NotFoundException();
						default:
							throw new ArgumentException($"Unknown instruction: \"{missingMappings}\" for missing mappings.", nameof(missingMappings));
					}
				}

				objectTypes.Add(objectTypeDeclaration);
			}

			var mappingContext = new MappingContext();

			for (var i = 0; i < responses.Count; i++)
			{
				if (objectTypes[i] != null)
				{
					// We can safely access the result as we know our response instance from the above throwIfFailed call.
					ObjectVersionData externalObject = responses[i].Result;
					// Only objects that will be mapped contribute subjects, matching the objects
					// whose ACLs are converted below.
					mappingContext.CollectSubjects(externalObject.Permissions);
				}
			}

			for (var i = 0; i < responses.Count; i++)
			{
				if (objectTypes[i] == null)
					{ yield return null; continue; }

				MappedObjectTypeDeclaration objectTypeDeclaration = objectTypes[i];

				// We can safely access the result as we know our response instance from the above throwIfFailed call.
				ObjectVersionData externalObject = responses[i].Result;

				// Class
				SearchResultsItem objVersion = ConvertExternalObjectToSearchResultItem(externalObject.ObjectVersionInfo, context);

				// Properties
				PropertyValueCollection propertyValues = MapExternalPropertiesToCyviRelProperties(context, objectTypeDeclaration, externalObject);

				// Permissions
				var permissionResults = ConvertPermissionsToAcl(callContext, new[] { externalObject.Permissions }, context, updateUnsetPermissions, mappingContext);
				// The call above resolves the subjects of the whole batch on the first object, and
				// later objects reuse the cached map. Each input yields one ACL, which is null
				// when the existing ACL is to be kept.
				var acl = permissionResults.FirstOrDefault();

				var resultItem = new MappedObjectInfoAndProperties(objectTypeDeclaration.ObjectTypeId, responses[i].RequestedIdentity, externalObject.Identity, objVersion, propertyValues, acl, externalObject.GetLastChangeForIndexing(), responses[i]);

				yield return resultItem;
			}
		}

		/// <summary>
		/// Returns false with a null result when the type has no mapping. Throws when the type maps
		/// to an id other than the expected one, unless the expected type is NoExpectedObjectType.
		/// </summary>
		private static bool TryMapObjectDataToCyviRel(CallContext callContext, RepositoryConnectorContext context, ObjectVersionDataResponse response, int expectedObjectType, bool updateUnsetPermissions, MappingContext mappingContext, out MappedObjectInfoAndProperties result)
		{
			// Class
			ObjectVersionData objectVersionInfoAndProperties = response.Result;
			if (context.MappedDeclaration.TryResolveObjectType(objectVersionInfoAndProperties.ObjectVersionInfo.Type, out MappedObjectTypeDeclaration objectTypeDeclaration))
			{
				if (expectedObjectType != NoExpectedObjectType && objectTypeDeclaration.ObjectTypeId != expectedObjectType)
					throw new ArgumentException(string.Format(ErrorStrings.ObjectTypeChanged, expectedObjectType, objectTypeDeclaration.ObjectTypeId));

				SearchResultsItem objVersion = ConvertExternalObjectToSearchResultItem(objectVersionInfoAndProperties.ObjectVersionInfo, context);

				// Properties
				PropertyValueCollection propertyValues = MapExternalPropertiesToCyviRelProperties(context, objectTypeDeclaration, objectVersionInfoAndProperties);

				// Permissions
				var permissionResults = ConvertPermissionsToAcl(callContext, new[] { objectVersionInfoAndProperties.Permissions }, context, updateUnsetPermissions, mappingContext);
				var acl = permissionResults.FirstOrDefault();

				result = new MappedObjectInfoAndProperties(objectTypeDeclaration.ObjectTypeId, response.RequestedIdentity, objectVersionInfoAndProperties.Identity, objVersion, propertyValues, acl, objectVersionInfoAndProperties.GetLastChangeForIndexing(), response);
				return true;
			}

			result = null;
			return false;
		}

		internal static IEnumerable<ExternalView> ConvertExternalViews(CallContext ctx, IReadOnlyList<FolderData> externalViews, Location location, RepositoryConnectorContext context)
		{
			// The folder data is dropped and only the views are kept, in input order.
			return ConvertExternalViewsBatch(ctx, externalViews, location, context).Select(x => x.Item2);
		}

		/// <summary>
		/// Every view is validated before any result is yielded. Subjects are gathered only from
		/// object data whose type maps, because ConvertExternalView maps only those.
		/// </summary>
		internal static IEnumerable<Tuple<FolderData, ExternalView>> ConvertExternalViewsBatch(CallContext ctx, IReadOnlyList<FolderData> externalViews, Location location, RepositoryConnectorContext context)
		{
			var mappingContext = new MappingContext();

			foreach (var externalView in externalViews)
			{
				Validation.AssertValidity(externalView);
				if (externalView.ObjectData != null && context.MappedDeclaration.TryResolveObjectType(externalView.ObjectData.ObjectVersionInfo.Type, out MappedObjectTypeDeclaration _))
					mappingContext.CollectSubjects(externalView.ObjectData.Permissions);
			}

			foreach (var externalView in externalViews)
			{
				// The given location replaces the object's own location, even when it is null, and
				// the input object data is changed in place. A null location is then looked up
				// from the parent folder.
				if (externalView.ObjectData != null)
					externalView.ObjectData.Location = location;

				yield return new Tuple<FolderData, ExternalView>(externalView, ConvertExternalView(ctx, externalView, context, mappingContext));
			}
		}

		private static ExternalView ConvertExternalView(CallContext ctx, FolderData externalView, RepositoryConnectorContext context, MappingContext mappingContext)
		{
			ObjectVersionExWithProperties cyvirelDetails = null;

			if (externalView.ObjectData != null)
			{
				if (externalView.ObjectData.Location == null)
				{
					var parentFolderId = externalView.ObjectData.ObjectVersionInfo.ParentFolderId;
					// Single throws unless the folder source returns exactly one location for the
					// parent folder.
					externalView.ObjectData.Location = context.AcquireFolderSource().GetFoldersAsLocations(new List<FolderIdentity> { parentFolderId }.ToList()).Single();
				}

				// An unmapped object type leaves the view without object data instead of failing.
				if (TryMapObjectDataToCyviRel(ctx, context, new ObjectVersionDataResponse(externalView.ObjectData.Identity, externalView.ObjectData), expectedObjectType: NoExpectedObjectType, updateUnsetPermissions: false, mappingContext: mappingContext, out MappedObjectInfoAndProperties cyvirelIDP))
				{
					cyvirelDetails = new ObjectVersionExWithProperties(cyvirelIDP.ObjectInfo, cyvirelIDP.Properties, cyvirelIDP.Acl);
					if (!cyvirelDetails.ObjectLevelInfo.ItemFlags.IsView)
						throw new ArgumentException("Objects associated with views must have IsView flag set.");
				}
				else
				{
					cyvirelDetails = null;
				}
			}

			var folderInfo = externalView.FolderInfo;

			// Denote root folder as repository name
			string displayName = folderInfo.Name;

			if (folderInfo.IsRoot)
			{
				// The root takes the repository's display name, or the connection id when that
				// name is null.
				displayName = context.Declaration.Value.DisplayName ?? context.ConnectionId;
			}
			else if (string.IsNullOrEmpty(folderInfo.Name))
			{
				throw new ArgumentException($"No display name was defined for the folder \"{folderInfo.Identity.Id}\".");
			}
			
			// Take parent folder identity from second last element of path
			var parentFolderIdentity = new FolderIdentity(null);
			// A path [root, A, B] gives the parent A. A path of one folder or none gives a parent
			// with a null id.
			if (folderInfo.Path.Folders.Count > 1)
			{
				parentFolderIdentity = folderInfo.Path.Folders[folderInfo.Path.Folders.Count - 2];
			}

			var mv = new ExternalView()
			{
				DisplayName = displayName,
				Id = folderInfo.Identity.ToExternalRepositoryID(context),
				IconId = folderInfo.IconId,
				ParentId = parentFolderIdentity.ToExternalRepositoryID(context),
				ObjectData = cyvirelDetails,
			};
			return mv;
		}

		/// <summary>
		/// Uses the same batching as MapObjectDataToCyviRel. No location is passed, so each
		/// object's location is looked up from its parent folder.
		/// </summary>
		internal static IEnumerable<CyviRel.Common.Types.FolderData> ConvertToFolderData(CallContext ctx, IEnumerable<FolderData> externalViews, RepositoryConnectorContext context)
		{
			var batch = new List<FolderData>();
			foreach (var folderData in externalViews)
			{
				batch.Add(folderData);
				if (batch.Count >= BatchSize)
				{
					foreach (var result in ConvertExternalViewsBatch(ctx, batch, null /* no path as only single object loaded */, context))
					{
						var ret = new CyviRel.Common.Types.FolderData();
						ret.SetExternalView(result.Item2);
						// Result no longer needs path as explicit location will be written out by converter
						if (result.Item1.FolderInfo.Path != null)
							ret.Location = ConvertLocation(result.Item1.FolderInfo.Path, context);
						yield return ret;
					}

					batch.Clear();
				}
			}

			foreach (var result in ConvertExternalViewsBatch(ctx, batch, null /* no path as only single object loaded */, context))
			{
				var ret = new CyviRel.Common.Types.FolderData();
				ret.SetExternalView(result.Item2);
				// Result no longer needs path as explicit location will be written out by converter
				if (result.Item1.FolderInfo.Path != null)
					ret.Location = ConvertLocation(result.Item1.FolderInfo.Path, context);
				yield return ret;
			}
		}

		/// <summary>
		/// Lists the results once and collects all their subjects into one context first, so a
		/// single server lookup serves every entry.
		/// </summary>
		internal static IEnumerable<AccessControlList> ConvertPermissionsToAcl<TPermissionsCollection>(CallContext ctx, IEnumerable<TPermissionsCollection> results, RepositoryConnectorContext context, bool updateUnsetPermissions)
			where TPermissionsCollection : IEnumerable<Permissions>
		{
			var resultList = results.ToList();
			var mappingContext = new MappingContext();
			foreach (var res in resultList)
			{
				mappingContext.CollectSubjects(res);
			}

			return ConvertPermissionsToAcl(ctx, resultList, context, updateUnsetPermissions, mappingContext);
		}

		/// <summary>
		/// Returns one ACL per input, in input order; a null entry means the existing ACL is to be
		/// kept.
		/// </summary>
		private static IEnumerable<AccessControlList> ConvertPermissionsToAcl<TPermissionsCollection>(CallContext ctx, IEnumerable<TPermissionsCollection> results, RepositoryConnectorContext context, bool updateUnsetPermissions, MappingContext mappingContext)
			where TPermissionsCollection : IEnumerable<Permissions>
		{
			// Check the named ACL related options for the repository.
			AccessControlList namedAcl = null;
			var aclOptions = context.Declaration.Value.AclOptions;
			// Any usage other than Disabled needs a named ACL id. Without one this throws before
			// anything is converted.
			if (aclOptions.NamedAclUsage != NamedAclUsage.Disabled)
			{
				if (!aclOptions.NamedAclId.HasValue)
				{
					// Unexpected.
					throw new InvalidOperationException();
				}

				// Fetch existing named ACL definition.
				namedAcl = context.ServerAccess.GetNaclAsAccessControlList(aclOptions.NamedAclId.Value);
			}

			var resultsList = results.ToList();

			// Override returns the same named ACL instance for every input and never asks the
			// server to resolve subjects.
			if (aclOptions.NamedAclUsage == NamedAclUsage.Override)
			{
				// The named ACL definitions just override the permissions given by the repository.
				var toReturn = new List<AccessControlList>();
				foreach (var _ in resultsList)
					toReturn.Add(namedAcl);
				return toReturn;
			}

			// Otherwise, continue with the conversion.
			// Mapping is done in batch as we may need to resolve multiple subjects in the server.
			mappingContext.ResolveCyviRelSubjects(ctx, context);

			// Perform the conversion to CyviRel permissions.
			var mappedPermissions = new List<AccessControlEntryCollection>(resultsList.Select(r => r == null ? null : MapPermissionsToAccessControlList(context.ConnectionId, r, mappingContext.SubjectMapping)));

			// Inputs with null permissions stay null in the mapping and are decided below.
			var toReturn2 = new List<AccessControlList>();
			// Perform the conversion to the native CyviRel type.
			foreach (var singleAccessControlEntry in mappedPermissions)
			{
				if (singleAccessControlEntry != null)
				{
					// Just a regular conversion.
					toReturn2.Add(context.NativeConverter.ToAccessControlList(singleAccessControlEntry));
					continue;
				}

				// For an input without permissions the order of rules is: the named ACL (Fallback
				// with update), then an empty ACL (update only), then null (keep the existing
				// ACL).
				if (updateUnsetPermissions && aclOptions.NamedAclUsage == NamedAclUsage.Fallback)
				{
					// The repository definition didn't state the permissions
					// for this object but the named ACL definitions do allow
					// us to infer that.
					toReturn2.Add(namedAcl);
					continue;
				}

				if (updateUnsetPermissions)
				{
					// Clear any existing permissions.
					toReturn2.Add(context.NativeConverter.ToAccessControlList(AccessControlEntryCollection.Empty));
					continue;
				}

				// Leave existing permissions untouched.
				toReturn2.Add(null /* to keep untouched ACL */);
			}

			return toReturn2;
		}

		/// <summary>
		/// Convert an object search result item from an external repository into an CyviRel item information.
		/// </summary>
		/// <param name="externalObject">The object search result item from the external repository.</param>
		/// <param name="context">Current repository context.</param>
		/// <returns>The CyviRel item information.</returns>
		internal static SearchResultsItem ConvertExternalObjectToSearchResultItem(ObjectVersionDataResponse externalObject, RepositoryConnectorContext context)
		{
			// A failed response gives an empty item rather than an exception.
			if (externalObject.Successful)
				return ConvertExternalObjectToSearchResultItem(externalObject.Result.ObjectVersionInfo, context);
			return new SearchResultsItem();
		}

		/// <summary>
		/// Convert an object search result item from an external repository into an CyviRel item information.
		/// </summary>
		/// <param name="externalObjectVersion">The object search result item from the external repository.</param>
		/// <param name="context">Current repository context.</param>
		/// <returns>The CyviRel item information.</returns>
		internal static SearchResultsItem ConvertExternalObjectToSearchResultItem(ObjectVersionInfo externalObjectVersion, RepositoryConnectorContext context)
		{
			return externalObjectVersion.GetAsSearchResultItem(context);
		}

		/// <summary>
		/// This is lazy, so the null check on callcontext runs on the first MoveNext, not at the
		/// call. Null entries from the mapper stay null, which keeps the output aligned with the
		/// input.
		/// </summary>
		internal static IEnumerable<Tuple<ObjectVersionExWithProperties, ObjectVersionData>> ConvertExternalObjectsToObjectVersionExWithProperties(CallContext callcontext, RepositoryConnectorContext context,
			IEnumerable<ObjectVersionDataResponse> response, bool updateUnsetPermissions, MissingMappings missingMappings)
		{
			if (callcontext == null)
				throw new ArgumentNullException(nameof(callcontext));

			foreach (var data in MapObjectDataToCyviRel(callcontext, context, response, updateUnsetPermissions, missingMappings))
			{
				var res = data == null ? null : Tuple.Create(new ObjectVersionExWithProperties(data.ObjectInfo, data.Properties, data.Acl), data.Response.Result);
				yield return res;
			}
		}

		/// <summary>
		/// Convert an object update information from an external repository into an CyviRel external object information.
		/// </summary>
		/// <param name="ctx">Current call context</param>
		/// <param name="response">The object update information from the external repository.</param>
		/// <param name="context">Current repository context.</param>
		/// <param name="updateUnsetPermissions">True to update unset permissions, false to leave them as is.</param>
		/// <returns>The CyviRel external object information.</returns>
		internal static ExtObjectInfo ConvertUpdateInfoToExtObjectInfo(CallContext ctx, ObjectVersionDataResponse response, RepositoryConnectorContext context, bool updateUnsetPermissions)
		{
			ExtObjectInfo doInfo = null;
			var externalObject = response.Result;

			// Class
			if (response.Successful && response.Result.ObjectVersionInfo != null && response.Result.Properties != null)
			{
				// If the object is marked as deleted it is possible that the external repository says that that object
				// does not exist. In that case we want to still say the object is there but is no longer visible.
				// (A system admin may still be able to see the delete object).
				// We do not check for properties because an object may be deleted even if it does not have all properties.
				if (!response.Result.ObjectVersionInfo.GetIsDeleted() || ctx.CallInformation.UserCanSeeAllObjects)
				{
					ObjectVersionInfo objVersionInfo = externalObject.ObjectVersionInfo;

					if (!objVersionInfo.IsValid())
						throw new ArgumentException(ErrorStrings.ObjectDetailsNotValid);

					// A type without its own mapping falls back to the "*" entry. With neither,
					// the result is null rather than an invisible object.
					var objectTypeExists = context.MappedDeclaration.ObjectTypeNameMap.TryGetValue(objVersionInfo.Type, out MappedObjectTypeDeclaration objectTypeDeclaration);
					if (!objectTypeExists)
					{
						objectTypeExists = context.MappedDeclaration.ObjectTypeNameMap.TryGetValue("*", out objectTypeDeclaration);
						if (!objectTypeExists)
						{
							return null; // Object type not present in declared object types.
						}
					}

					MapExternalPropertiesToCyviRelProperties(context, objectTypeDeclaration, externalObject);

					// External ID as CyviRelObjVer.
					objVersionInfo.Identity.ToObjVer(context);

					// LatestObjectVersionInfo uses MissingMappings.Fail, so an unmapped type
					// throws here, and Single requires exactly one result.
					doInfo = new ExtObjectInfo() 
					{ 
						ObjectVisible = true,
						ObjectLevelInfo = objVersionInfo.ToObjectLevelInfo(context),
						LatestVisible = true,
						// Get full ObjectVersionEx. 
						LatestObjectVersionInfo = ConvertExternalObjectsToObjectVersionExWithProperties(ctx, context, new[] { response }, updateUnsetPermissions, MissingMappings.Fail)
							.Select(d => d.Item1).Single(),
					};

					// Overwrite original definition to be complete
					doInfo.ObjectLevelInfo = doInfo.LatestObjectVersionInfo.ObjectLevelInfo;

					// The original version comes from the requested identity, not the returned
					// one.
					doInfo.OriginalObjVer = response.RequestedIdentity.ToObjVer(context);
				}
				else
				{
					// In the invisible form, the ids come from the returned identity and the
					// version number from the requested one.
					doInfo = new ExtObjectInfo()
					{
						ObjectVisible = false,
						ObjectLevelInfo = new ObjectLevelInfo()
						{
							ExtIDStatus = ExtIdStatus.ExtIDStatusInvalid,
							ObjID = externalObject.Identity.ToObjID(context),
							OriginalObjID = externalObject.Identity.ToObjID(context),
							LatestCheckedInVersion = response.RequestedIdentity.ToObjVer(context).Version,
							ObjectCapabilityFlags = new ObjectCapabilityFlags()
							{
								// Will remain invisible, so set capabilities to false for deleted object.
							},
						},
						LatestVisible = false,
						// Metadata description shall notify that object is no longer visible.
						LatestObjectVersionInfo = new ObjectVersionExWithProperties(),
						OriginalObjVer = response.RequestedIdentity.ToObjVer(context),
					};
				}
			}
			else
			{
				// Failed or incomplete responses use the returned identity when there is one, and
				// otherwise the requested one.
				doInfo = new ExtObjectInfo() 
				{
					ObjectVisible = false,
					ObjectLevelInfo = new ObjectLevelInfo()
					{
						ExtIDStatus = ExtIdStatus.ExtIDStatusInvalid,
						ObjID = (externalObject?.Identity ?? response.RequestedIdentity).ToObjID(context),
						OriginalObjID = (externalObject?.Identity ?? response.RequestedIdentity).ToObjID(context),
						LatestCheckedInVersion = response.RequestedIdentity.ToObjVer(context).Version,
						ObjectCapabilityFlags = new ObjectCapabilityFlags()
						{
							// Will remain invisible, so set capabilities to false for deleted object.
						},
					},
					LatestVisible = false,
					// Metadata description shall notify that object is no longer visible.
					LatestObjectVersionInfo = new ObjectVersionExWithProperties(),
					OriginalObjVer = response.RequestedIdentity.ToObjVer(context),
				};
			}

			return doInfo;
		}

		/// <summary>
		/// Convert the external object property values to CyviRel property values.
		/// </summary>
		/// <param name="context">Current repository context.</param>
		/// <param name="objectVersionData">The properties of the external repository object.</param>
		///     <param name="allowIncompleteObjectProperties">True to allow output with light error flags, false to blankly fail on error state.</param>
		/// <returns>Collection of CyviRel property values.</returns>
		internal static PropertyValueCollection MapExternalPropertiesToCyviRelProperties(RepositoryConnectorContext context, ObjectVersionDataResponse objectVersionData, bool allowIncompleteObjectProperties)
		{
			// A successful response with an unmapped type throws InvalidOperationException. A
			// failed one gives the incomplete-object properties or rethrows the connector's error,
			// depending on allowIncompleteObjectProperties.
			if (objectVersionData.Successful)
			{
				if (context.MappedDeclaration.TryResolveObjectType(objectVersionData.Result.ObjectVersionInfo.Type, out MappedObjectTypeDeclaration objectTypeDeclaration))
				{
					return MapExternalPropertiesToCyviRelProperties(context, objectTypeDeclaration, objectVersionData.Result);
				}

				throw new InvalidOperationException();
			}

			if (allowIncompleteObjectProperties)
			{
				return MapErrorToCyviRelIncompleteProperties();
			}

			// Unable to apply incomplete status and have to blankly fail
			throw objectVersionData.Error.Exception;
		}

		/// <summary>
		/// Holds only the class, set to the unmanaged-object class, and the incomplete-object flag
		/// set to true.
		/// </summary>
		internal static PropertyValueCollection MapErrorToCyviRelIncompleteProperties()
		{
			var pvc = new PropertyValueCollection();
			// Class
			pvc.Add(new PropertyValue()
			{
				PropertyDef = PropertyDefClass,
				Value = new TypedValue(DataType.MFDatatypeLookup, new Lookup()
				{
					ObjID = new ObjID()
					{
						Type = ValueListClasses,
						ID = ClassUnmanagedObject
					},
					Name = Strings.UnmanagedObject
				})
			});
			pvc.Add(new PropertyValue(PropertyDefIncompleteObject, new TypedValue(true)));
			return pvc;
		}

		/// <summary>
		/// Convert an object's path information from an external repository into an CyviRel folder collection information.
		/// </summary>
		/// <param name="path">The external repository object's path.</param>
		/// <param name="context">Current repository context.</param>
		/// <returns>The CyviRel folder collection information.</returns>
		private static FolderCollection ConvertLocation(RepositoryPath path, RepositoryConnectorContext context)
		{
			FolderCollection fc = new FolderCollection();
			foreach (FolderIdentity f in path.Folders)
			{
				Folder folder = new Folder();
				folder.SetExternalRepositoryID(f.ToExternalRepositoryID(context));
				fc.Add(folder);
			}
			return fc;
		}

		/// <summary>
		/// Convert the external object property values to CyviRel property values.
		/// </summary>
		/// <param name="context">Current repository context.</param>
		/// <param name="objectTypeDeclaration">Current object's type declaration.</param>
		/// <param name="objectVersionInfoAndProperties">Current loaded external object and its property values from the external repository.</param>
		/// <returns>Collection of CyviRel property values.</returns>
		private static PropertyValueCollection MapExternalPropertiesToCyviRelProperties(RepositoryConnectorContext context, MappedObjectTypeDeclaration objectTypeDeclaration, ObjectVersionData objectVersionInfoAndProperties)
		{
			// A location is required even though it is read only for the repository location
			// property.
			if (objectVersionInfoAndProperties.Location == null)
				throw new ArgumentException("Location not specified.");
			var properties = new HashSet<PropertyValue>(PropertyValue.PropertyDefEqualityComparer);

			// Mapped external properties are added first; later values with the same property definition do not replace them.
			if (objectVersionInfoAndProperties.Properties != null)
			{
				foreach (var extProperty in objectVersionInfoAndProperties.Properties)
				{
					// A property handled as the original path, even one that mapped to nothing, is
					// not mapped a second time.
					if (extProperty == null || MapOriginalPathProperty(context, objectTypeDeclaration, extProperty, properties))
						continue;

					var cyvirelProperty = MapPropertyValue(context, objectTypeDeclaration, extProperty);
					// Properties without a definition or without a mapped value are left out.
					if (cyvirelProperty != null)
						properties.Add(cyvirelProperty);
				}
			}

			// Calculate file sizes.
			long totalFileSize = 0;
			// Example: files of 10 and 20 bytes plus one of unknown size give a total of 30.
			if (objectVersionInfoAndProperties.ObjectVersionInfo.Files != null)
			{
				foreach (var file in objectVersionInfoAndProperties.ObjectVersionInfo.Files)
				{
					// Skip those unknown file sizes as the file size system properties wouldn't make sense at all.
					if (file.SizePrecision == FileSizePrecision.Unknown)
						continue;
					totalFileSize += file.Size;
				}
			}

			properties.Add(new PropertyValue()
			{
				PropertyDef = PropertyDefNameOrTitle, 
				Value = new TypedValue(DataType.MFDatatypeText, objectVersionInfoAndProperties.ObjectVersionInfo.Name)
			});
			// Missing dates become default(DateTime).
			properties.Add(new PropertyValue()
			{
				PropertyDef = PropertyDefCreated, 
				Value = new TypedValue(DataType.MFDatatypeTimestamp, objectVersionInfoAndProperties.ObjectVersionInfo.CreatedAt.GetValueOrDefault())
			});
			properties.Add(new PropertyValue()
			{ 
				PropertyDef = PropertyDefLastModified, 
				Value = new TypedValue(DataType.MFDatatypeTimestamp, objectVersionInfoAndProperties.ObjectVersionInfo.ModifiedAt.GetValueOrDefault())
			});

			if (objectVersionInfoAndProperties.ObjectVersionInfo.DeletedAt.HasValue)
			{
				properties.Add(new PropertyValue()
				{ 
					PropertyDef = PropertyDefDeleted, 
					Value = new TypedValue(DataType.MFDatatypeTimestamp, objectVersionInfoAndProperties.ObjectVersionInfo.DeletedAt.Value)
				});
			}

			properties.Add(new PropertyValue()
			{ 
				PropertyDef = PropertyDefSingleFileObject, 
				Value = new TypedValue(objectVersionInfoAndProperties.ObjectVersionInfo.FileContainerType == FileContainerType.SingleFile && objectTypeDeclaration.ObjectTypeId == 0)
			});
			properties.Add(new PropertyValue()
			{ 
				PropertyDef = PropertyDefStatusChanged, 
				Value = new TypedValue(DataType.MFDatatypeTimestamp, objectVersionInfoAndProperties.ObjectVersionInfo.ModifiedAt.GetValueOrDefault())
			});
			properties.Add(new PropertyValue() 
			{
				PropertyDef = PropertyDefStatusChanged, 
				Value = new TypedValue(DataType.MFDatatypeTimestamp, objectVersionInfoAndProperties.ObjectVersionInfo.ModifiedAt.GetValueOrDefault())
			});
			// Both size properties receive the same total, counting only files of known size.
			properties.Add(new PropertyValue()
			{ 
				PropertyDef = PropertyDefSizeOnServerThisVersion, 
				Value = new TypedValue((int)totalFileSize)
			});
			properties.Add(new PropertyValue()
			{ 
				PropertyDef = PropertyDefSizeOnServerAllVersions, 
				Value = new TypedValue((int)totalFileSize)
			});
			properties.Add(new PropertyValue()
			{ 
				PropertyDef = PropertyDefObjectChanged, 
				Value = new TypedValue(DataType.MFDatatypeTimestamp, objectVersionInfoAndProperties.ObjectVersionInfo.ModifiedAt.GetValueOrDefault())
			});
			// Class
			properties.Add(new PropertyValue()
			{
				PropertyDef = PropertyDefClass,
				Value = new TypedValue(DataType.MFDatatypeLookup, new Lookup()
				{
					ObjID = new ObjID()
					{
						Type = ValueListClasses,
						ID = ClassUnmanagedObject
					},
					Name = Strings.UnmanagedObject
				})
			});

			// Original repository path

			var icoId = context.Connection.Value.GetConnectionInfo().IconId;
			properties.Add(ObjectBaseProperties.GetRepositoryInformation(context.ConnectionId, context.Declaration.Value.DisplayName, icoId));

			// The repository location lookup is added only when the path has a display name. Its
			// item id is the parent folder's id.
			if (!String.IsNullOrEmpty(objectVersionInfoAndProperties.Location?.Path.DisplayName))
				properties.Add(new PropertyValue()
				{
					PropertyDef = PropertyDefRepositoryLocation,
					Value = new TypedValue(DataType.MFDatatypeLookup, new Lookup()
					{
						ObjID = new ExternalRepositoryID()
						{
							Type = ValueListRepositoryFolders,
							RepositoryName = context.ConnectionId,
							RepositoryItemId = objectVersionInfoAndProperties.ObjectVersionInfo.ParentFolderId.Id
						},
						Name = objectVersionInfoAndProperties.Location.Path.DisplayName,
						IconID = objectVersionInfoAndProperties.Location.IconId
					})
				});
			
			return new PropertyValueCollection(properties);
		}

		/// <summary>
		/// Entries are grouped by subject, so each subject gets one entry combining all its
		/// permissions. Edit, delete and change-permission settings come only from
		/// ObjectPermissions; for other entries they are unset. Subjects missing from the map are
		/// left out.
		/// </summary>
		private static AccessControlEntryCollection MapPermissionsToAccessControlList(String repositoryName, IEnumerable<Permissions> objectPermissions, AclSubjectMap subjectMapping)
		{
			var result = new AccessControlEntryCollection();

			foreach (var grouping in objectPermissions.GroupBy(op => op.Subject, Subject.EqualityComparer))
			{
				var acesi = subjectMapping.GetSubject(repositoryName, grouping.Key);
				if (acesi != null)
				{
					var ace = new AccessControlEntry(acesi);

					// Read
					ace.Permissions |= ExtensionPermissionToCyviRelPermission(grouping, AccessControlEntryPermissions.Read, perm => perm.Read);

					// write
					ace.Permissions |= ExtensionPermissionToCyviRelPermission(grouping, AccessControlEntryPermissions.Edit, perm => (perm as ObjectPermissions)?.Edit);

					// delete
					ace.Permissions |= ExtensionPermissionToCyviRelPermission(grouping, AccessControlEntryPermissions.Delete, perm => (perm as ObjectPermissions)?.Delete);

					// change permissions
					ace.Permissions |= ExtensionPermissionToCyviRelPermission(grouping, AccessControlEntryPermissions.ChangePermissions, perm => (perm as ObjectPermissions)?.ChangePermissions);

					result.Add(ace);
				}
			}

			return result;
		}

		/// <summary>
		/// Among all entries of one subject, a deny wins over any allow. An allow sets the flag
		/// plus its companion bit one position higher, a deny sets the flag alone, and no setting
		/// gives 0. For a flag of 0x4, allow gives 0x4 | 0x8 = 0xC and deny gives 0x4. Each
		/// companion bit must stay directly above its flag.
		/// </summary>
		private static AccessControlEntryPermissions ExtensionPermissionToCyviRelPermission<TPermissions>(IEnumerable<TPermissions> allPermissions, AccessControlEntryPermissions definedFlag, Func<TPermissions, PermissionType?> getPermission)
			where TPermissions : Permissions
		{
			var allowing = false;
			var blocking = false;
			foreach (var permission in allPermissions)
			{
				var perm = getPermission(permission);
				if (perm == PermissionType.Allow)
					allowing = true;
				else if (perm == PermissionType.Deny)
					blocking = true;
			}

			// A 'deny' definition validly overrides everything else.
			if (blocking)
				return definedFlag;

			// An 'allow' definition only takes effect if no 'deny' definition exists.
			if (allowing)
			{
				var flagRelevance = (AccessControlEntryPermissions)((int)definedFlag << 1);
				return definedFlag | flagRelevance;
			}

			// Other definitions (e.g. unset) provide no access privileges.
			return 0;
		}

		/// <summary>
		/// Convert an external object's capabilities into CyviRel's object capabilities.
		/// </summary>
		/// <param name="objectCapabilities">Capabilities of the external object.</param>
		/// <returns>CyviRel object capabilities.</returns>
		private static ObjectCapabilityFlags ConvertExternalCapabilitiesToCyviRelCapabilities(ObjectCapabilities objectCapabilities)
		{
			return new ObjectCapabilityFlags()
			{
				CanHaveHistory = objectCapabilities.CanHaveHistory,
				CanHaveRelationships = objectCapabilities.CanHaveRelationships,
				EditableOldVersionDetails = objectCapabilities.EditableOldVersionDetails,
				CanBeDeleted = objectCapabilities.CanBeDeleted,
				CanBeDestroyed = objectCapabilities.CanBeDestroyed,
				CanBeUndeleted = objectCapabilities.CanBeUndeleted,
				CanBeRenamed = objectCapabilities.CanBeRenamed,
				EditableMetadata = objectCapabilities.EditableMetadata,
				EditableAssignments = objectCapabilities.EditableAssignments,
				EditableWorkflows = objectCapabilities.EditableWorkflows,
				EditableFiles = objectCapabilities.EditableFiles,
				EditableVersionComments = objectCapabilities.EditableVersionComments,
				// Calculated by CyviRel
				SingleFileMultiFileConversion = false,
				AddAndRemoveFiles = false,
			};
		}

		/// <summary>
		/// Convert a specific value of a specific property of an external object to a CyviRel property value.
		/// </summary>
		/// <param name="context">Current repository context.</param>
		/// <param name="objectTypeDeclaration">Current object's type declaration.</param>
		/// <param name="propertyValue">Current property value of the external object from the external repository.</param>
		/// <returns>The CyviRel property value.</returns>
		private static PropertyValue MapPropertyValue(RepositoryConnectorContext context, MappedObjectTypeDeclaration objectTypeDeclaration, ExternalPropertyValue propertyValue)
		{
			// Returns null, which drops the property, when the name has no mapping for this object
			// type or no value could be mapped.
			PropertyValue mappedProperty = null;
			var successful = objectTypeDeclaration.ExtPropertyNameToPropertyDefId.TryGetValue(propertyValue.PropertyName, out int propertyDefId);
			if (successful)
			{
				// Definitions are read as the background user. CallContext.Background must have
				// been set with an indexing user, otherwise this throws NullReferenceException.
				var metadataSuggestionMapper = new MetadataSuggestionMapper(context.ServerAccess, CallContext.Background.CallInformation, propertyDefId, objectTypeDeclaration.ObjectTypeId);
				TypedValue mappedValue = null;
				var propertyDef = metadataSuggestionMapper.PropertyDef;

				// Mapping for CyviRel meta data declared as a type that has options.
				// The CyviRel properties expect the values of the mapped options, instead of the string name, to be returned by the connector.
				// This is because CyviRel properties cannot be directly linked to another values.
				if (propertyDef.Datatype == DataType.MFDatatypeMultiSelectLookup
					|| propertyDef.Datatype == DataType.MFDatatypeLookup)
				{
					var lookup = new Lookup()
					       {
							   Name = propertyValue.DisplayValue,
							   ObjID = new ObjID()
							           {
								           ID = -1
							           },
							   ExtIdInfo = new ExtIdInfo()
							               {
								               ExtIDStatus = ExtIdStatus.ExtIDStatusValid
							               }
				           };
					// The lookup keeps the connector's display value as its name and points to the
					// definition's value list.
					lookup.ObjID.Type = propertyDef.ValueList;

					mappedValue = new TypedValue()
					              {
									  DataType = propertyDef.Datatype,
									  Value = new TypedValue.ValueData()
									          {
												  Lookups = new Lookup[] { lookup }
											  }
								  };
				}
				else
					mappedValue = metadataSuggestionMapper.GetTypedValue(propertyValue as TextPropertyValue);

				// If mapping was successful, sent to CyviRel (for example drop "wrong" type items)
				if (mappedValue != null)
				{
					mappedProperty = new PropertyValue()
										{
											PropertyDef = propertyDefId,
											Value = mappedValue
										};
				}
			}

			return mappedProperty;
		}

		/// <summary>
		/// Map the metadata property value that refer to the original path onto CyviRel into three separate properties.
		/// </summary>
		/// <param name="context">Current repository context.</param>
		/// <param name="objectTypeDeclaration">Current object's type declaration.</param>
		/// <param name="extProperty">Current property in the external object.</param>
		/// <param name="properties">The set the mapped properties are added to.</param>
		/// <returns>True if the property was mapped as the original path, otherwise false.</returns>
		private static bool MapOriginalPathProperty(RepositoryConnectorContext context, MappedObjectTypeDeclaration objectTypeDeclaration, ExternalPropertyValue extProperty, HashSet<PropertyValue> properties)
		{
			// Only text values mapped to PropertyDefOriginalPath are handled here. Everything else
			// returns false and goes through MapPropertyValue.
			var textValue = extProperty as TextPropertyValue;

			// We are dealing only with text, if not text return
			if (textValue == null)
				return false;

			var success = objectTypeDeclaration.ExtPropertyNameToPropertyDefId.TryGetValue(extProperty.PropertyName, out int propertyDefId);

			// Not map if name does not match
			if (!success || propertyDefId != PropertyDefOriginalPath)
				return false;

			// Uses the background user, with the same precondition on CallContext.Background as
			// MapPropertyValue.
			var metadataSuggestionMapper = new MetadataSuggestionMapper(context.ServerAccess, CallContext.Background.CallInformation, propertyDefId, objectTypeDeclaration.ObjectTypeId);
			var mapped = metadataSuggestionMapper.GetTypedValue(textValue);
			// A value that maps to nothing still counts as handled, so nothing is added for it.
			if (mapped == null)
				return true;

			// Any data 100 units will be divided into the separate properties
			var dataChunks = SplitStringIntoPropertyChunks(mapped.Value.Text);

			int[] propDefs = {PropertyDefOriginalPath,
				PropertyDefOriginalPath2,
				PropertyDefOriginalPath3};

			// At most three chunks are stored, in PropertyDefOriginalPath, 2 and 3. With the
			// suffix, text of up to 299 characters fits; longer text loses its end.
			for (int i = 0; i < Math.Min(dataChunks.Count, 3); i++)
			{
				PropertyValue propertyValue = null;
				var typedValue = new TypedValue(DataType.MFDatatypeText, dataChunks[i]);
				propertyValue = new PropertyValue()
									{
										PropertyDef = propDefs[i],
										Value = typedValue
									};
				properties.Add(propertyValue);
			}

			return true;
		}

		// Split given text data into array of string sizes of 100, and add suffix | to last chunk
		private static List<string> SplitStringIntoPropertyChunks(string data, int chunkSize = 100, char suffix = '|')
		{
			// The suffix is appended before splitting, so it ends the last chunk, and null text
			// becomes the suffix alone. For example, 250 characters give chunks of 100, 100 and
			// 51, and 100 characters give 100 and 1, the suffix alone.
			var returnList = new List<string>();

			data += suffix;
			do
			{
				var temp = data.Substring(0, Math.Min(chunkSize, data.Length));
				data = data.Substring(Math.Min(chunkSize, data.Length));
				returnList.Add(temp);
			} while (data.Length > chunkSize);

			// Leftover string add to data to add
			if (data.Length > 0) { returnList.Add(data); }

			return returnList;
		}
	}
}
