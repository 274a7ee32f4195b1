/*
 * Converts between the identity, version and result types that repository connectors report and
 * the CyviRel platform types, and offers helpers for checking connector responses and errors. Most
 * conversions take a RepositoryConnectorContext, whose MappedDeclaration maps connector object
 * type names to CyviRel object type ids and whose ConnectionId becomes the repository name in
 * every unmanaged ID. Object identities go one way through ConnectorIdAndTypeToCyviRelObjectId
 * into a single "type!id" string and come back through CyviRelObjectIdToConnectorIdAndType, so the
 * two must keep the same format. The enumerable helpers are lazy iterators: their checks and error
 * trapping run only as the caller enumerates them.
 */
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using CyviRel.Common.Definitions.Identity;
    using CyviRel.Common.Types;
    using CyviRel.Extensibility.Authentication;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Extensibility.ExternalRepositories.Exceptions;
    using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using ExtensionAuthenticationSpecialUserType = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType;
    using Latest = CyviRel.Extensibility.Hosting.ExternalRepositories.Latest;

    public static class ExtensionMethods
    {
        /// <summary>
        /// Joins a connector object type and id into one CyviRel repository item id, such as
        /// "doc!42". Types may not contain it, so the first occurrence always marks where the id
        /// begins.
        /// </summary>
        internal const char ObjectTypeSeparator = '!';

        /// <summary>
        /// Disposes the results.
        /// </summary>
        /// <param name="results">The results.</param>
        public static void Dispose(this IndexingResults<FileDataIndexingResult> results)
        {
            // Every Dispose overload tolerates null at each level and simply stops, so partially
            // filled results can be released without checks at the call site.
            if (results == null)
            {
                return;
            }

            // The LastSeenVersion timestamp is released before the result list, so it is cleared
            // even when Results is null.
            Dispose(results.LastSeenVersion);
            if (results.Results == null)
            {
                return;
            }

            // Each result delegates to the FileDataIndexingResult overload, which clears the
            // file's LogicalVersion.
            foreach (var result in results.Results)
            {
                Dispose(result);
            }
        }

        /// <summary>
        /// Disposes the results.
        /// </summary>
        /// <param name="results">The results.</param>
        public static void Dispose(this IndexingResults<MetadataIndexingResult> results)
        {
            if (results == null)
            {
                return;
            }

            // Same shape as the file-data overload; each metadata result releases its object's
            // VersionForMIX timestamp.
            Dispose(results.LastSeenVersion);
            if (results.Results == null)
            {
                return;
            }

            foreach (var result in results.Results)
            {
                Dispose(result);
            }
        }

        /// <summary>
        /// Disposes the result.
        /// </summary>
        /// <param name="result">The result.</param>
        public static void Dispose(this FileDataIndexingResult result)
        {
            if (result == null)
            {
                return;
            }

            if (result.File == null)
            {
                return;
            }

            // Only the file's LogicalVersion timestamp is released; nothing else on the result is
            // touched.
            Dispose(result.File.LogicalVersion);
        }

        /// <summary>
        /// Disposes the result.
        /// </summary>
        /// <param name="result">The result.</param>
        public static void Dispose(this MetadataIndexingResult result)
        {
            if (result == null)
            {
                return;
            }

            if (result.Object == null)
            {
                return;
            }

            // Only the object's VersionForMIX timestamp is released.
            Dispose(result.Object.VersionForMIX);
        }

        /// <summary>
        /// Disposes the timestamp.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <remarks>
        /// This is just doing this for now rather than exposing IDisposable,
        /// because it's safer, and means that the CyviRel.Common.Types
        /// package doesn't get the huge jump in version number
        /// that it would otherwise need.
        /// </remarks>
        public static void Dispose(this LogicalTimestamp timestamp)
        {
            if (timestamp == null)
            {
                return;
            }

            if (timestamp.Value == null)
            {
                return;
            }

            if (timestamp.Value.String == null)
            {
                return;
            }

            // Only the innermost Timestamp reference is set to null; the LogicalTimestamp, its
            // Value and its String stay in place and usable as objects.
            timestamp.Value.String.Timestamp = null;
        }

        internal static FileVersionIdentity GetIdentity(this ObjectFile file)
        {
            return file.FileVersion.ToIdentity();
        }

        internal static ObjectFileInfo GetFileInfo(this ObjectFile file)
        {
            // SizePrecision is always Exact here because the size is taken directly from the
            // file's LogicalSize.
            return new ObjectFileInfo
            {
                Identity = GetIdentity(file),
                CreatedAt = file.CreationTime,
                ModifiedAt = file.LastWriteTime,
                Size = file.LogicalSize,
                SizePrecision = FileSizePrecision.Exact
            };
        }

        /// <summary>
        /// Builds a search result for one external object version, or returns null when its type
        /// maps to no declaration and no "*" entry exists. It throws for invalid details, for a
        /// folder without an icon, or for a missing parent folder; the last two come from
        /// ToObjectLevelInfo.
        /// </summary>
        internal static SearchResultsItem GetAsSearchResultItem(this ObjectVersionInfo externalObjectVersion, RepositoryConnectorContext context)
        {
            if (!externalObjectVersion.IsValid())
            {
                throw new ArgumentException(ErrorStrings.ObjectDetailsNotValid);
            }

            MappedObjectTypeDeclaration objectTypeDeclaration = null;
            // The exact type name is tried first and the "*" entry is the fallback, so a connector
            // can map every unlisted type to one declaration. With neither present, the object is
            // skipped by returning null, not by throwing.
            if (!context.MappedDeclaration.ObjectTypeNameMap.TryGetValue(externalObjectVersion.Type, out objectTypeDeclaration) &&
                !context.MappedDeclaration.ObjectTypeNameMap.TryGetValue("*", out objectTypeDeclaration))
            {
                return null;
            }

            // ToObjVer throws for a type that TryResolveObjectType cannot resolve, even though the
            // lookup above succeeded.
            ObjVer objVer = ToObjVer(externalObjectVersion.Identity, context);

            var item = new SearchResultsItem()
            {
                ObjectLevelInfo = ToObjectLevelInfo(externalObjectVersion, context),

                HasDocRelationshipsFromThis = externalObjectVersion.HasRelationships,
                HasDocRelationshipsToThis = externalObjectVersion.HasRelationships,
                Class = -107,
                LastModified = externalObjectVersion.ModifiedAt.GetValueOrDefault(),
                SingleFile = (externalObjectVersion.FileContainerType == FileContainerType.ObjectIsFile) && (objVer.ObjID.Type == 0),
                Title = externalObjectVersion.Name,
                Version = objVer.Version,
                VersionDisplayName = externalObjectVersion.Identity.VersionId,
                BaseProperties = new PropertyValueCollection()
            };

            // The icon comes from the live connection's info on each call, while the display name
            // comes from the stored declaration.
            var repoInformation = context.Connection.Value.GetConnectionInfo();
            var iconId = repoInformation.IconId;

            // The repository information base property lets the item be traced back to this
            // connection id.
            item.BaseProperties.Add(
                ObjectBaseProperties.GetRepositoryInformation(
                    context.ConnectionId,
                    context.Declaration.Value.DisplayName,
                    iconId));

            item.ObjectVersionFlags.HasRelatedObjects = externalObjectVersion.HasRelationships;

            foreach (ObjectFileInfo file in externalObjectVersion.Files)
            {
                // Latest file identities become FileVer values without a version id; specific ones
                // keep their FileVersionId and SortKey (see ToFileVer).
                FileVer fileVer = file.Identity.ToFileVer();

                if (file.SizePrecision != FileSizePrecision.Exact)
                {
                    throw new NotImplementedException("Non-exact file size.");
                }

                item.Files.Add(
                    new ObjectFile(
                        file.Name,
                        fileVer,
                        file.Size,
                        file.CreatedAt.GetValueOrDefault(),
                        file.ModifiedAt.GetValueOrDefault(),
                        file.ModifiedAt.GetValueOrDefault(),
                        file.CreatedAt.GetValueOrDefault()));
            }

            return item;
        }

        /// <summary>
        /// Returns the requested version as an ObjVer, together with the visibility flag and, when
        /// one exists, the latest version the caller may see.
        /// </summary>
        internal static VersionVisibilityCheckResult GetAsCyviRelType(this VersionVisibilityCheckResponse checkResponse, RepositoryConnectorContext context)
        {
            ObjVer requestedObjVer = ToObjVer(checkResponse.RequestedIdentity, context);
            ObjectVersionEx latestVisibleVersion = null;
            if (checkResponse.LatestVisibleVersion != null)
            {
                // GetAsSearchResultItem can itself return null for an unmapped type, so
                // LatestVisibleVersion may be null even when the response supplied one.
                latestVisibleVersion = GetAsSearchResultItem(checkResponse.LatestVisibleVersion, context);
            }
            return new VersionVisibilityCheckResult()
            {
                ObjVer = requestedObjVer,
                VersionVisible = checkResponse.Visible,
                LatestVisibleVersion = latestVisibleVersion
            };
        }

        internal static ExternalRepositoryID ToExternalRepositoryID(this Identity identity, RepositoryConnectorContext context)
        {
            // An invalid identity yields a null repository name, while ToItemID below uses an
            // empty string for the same case; callers that compare these must allow for the
            // difference.
            string repositoryName = identity.IsValid() ? context.ConnectionId : null;
            return new ExternalRepositoryID
            {
                RepositoryName = repositoryName,
                RepositoryItemId = identity.Id
            };
        }

        internal static ItemID ToItemID(this Identity identity, RepositoryConnectorContext context)
        {
            // The item id is unmanaged, made of the connection id and the connector's raw id, with
            // no type prefix unlike ToObjID.
            var repositoryId = identity.IsValid() ? context.ConnectionId : string.Empty;
            return ItemID.Unmanaged(repositoryId, identity.Id);
        }

        internal static ObjID ToObjID(this ObjectIdentity identity, RepositoryConnectorContext context)
        {
            return ToObjID(identity, context.MappedDeclaration, context.ConnectionId);
        }

        /// <summary>
        /// Resolves the connector type to a CyviRel object type id and packs type and id into one
        /// repository item id, for example type "doc" and id "42" becoming "doc!42".
        /// </summary>
        internal static ObjID ToObjID(this ObjectIdentity identity, MappedRepositoryConnectorDeclaration declaration, string repositoryName)
        {
            MappedObjectTypeDeclaration mappedObjectTypeDeclaration = null;
            // The boolean result is ignored; a null declaration is what triggers the exception
            // below.
            declaration.TryResolveObjectType(identity.Type, out mappedObjectTypeDeclaration);
            if (mappedObjectTypeDeclaration == null)
            {
                throw new ArgumentException(string.Format(
                    ErrorStrings.UnrecognizedObjectType, identity.Type));
            }
            var cyvirelObjectType = mappedObjectTypeDeclaration.ObjectTypeId;
            // ConnectorIdAndTypeToCyviRelObjectId throws if the type contains the separator.
            return ObjID.Unmanaged(cyvirelObjectType, repositoryName, ConnectorIdAndTypeToCyviRelObjectId(identity.Type, identity.Id));
        }

        internal static ObjVer ToObjVer(this ObjectVersionIdentity identity, RepositoryConnectorContext context)
        {
            return ToObjVer(identity, context.MappedDeclaration, context.ConnectionId);
        }

        internal static ObjVer ToObjVer(this ObjectVersionIdentity identity, MappedRepositoryConnectorDeclaration declaration, string repositoryName)
        {
            ObjID objId = ToObjID(identity, declaration, repositoryName);

            // A latest identity drops any version id and sort key; otherwise both are carried into
            // the unmanaged version, so ordering of versions relies on the connector's SortKey.
            if (identity.IsLatest)
            {
                return new ObjVer(objId, ObjVerVersion.Latest());
            }
            else
            {
                return new ObjVer(objId, ObjVerVersion.Unmanaged(identity.VersionId, identity.SortKey));
            }
        }

        internal static FileVer ToFileVer(this FileVersionIdentity identity)
        {
            // Latest file identities keep only the file id; a specific version also carries
            // FileVersionId and SortKey.
            if (identity.IsLatest)
            {
                return FileVer.Unmanaged(identity.Id);
            }
            else
            {
                return FileVer.Unmanaged(identity.Id, identity.FileVersionId, identity.SortKey);
            }
        }

        /// <summary>
        /// Maps the four known special user types one to one; any other value, such as a new enum
        /// member, throws.
        /// </summary>
        internal static CyviRelUserType ToCyviRelUserType(this ExtensionAuthenticationSpecialUserType userType)
        {
            switch (userType)
            {
                case ExtensionAuthenticationSpecialUserType.None:
                    return CyviRelUserType.None;
                case ExtensionAuthenticationSpecialUserType.Guest:
                    return CyviRelUserType.Guest;
                case ExtensionAuthenticationSpecialUserType.Internal:
                    return CyviRelUserType.Internal;
                case ExtensionAuthenticationSpecialUserType.Alias:
                    return CyviRelUserType.Alias;
                default:
                    throw new ArgumentException(String.Format(
                        ErrorStrings.UnexpectedSystemUser, userType));
            }
        }

        internal enum LastChangeUnavailable
        {
            UseDateTimeDefault,
            UseObjectVersionInfo,
        }

        /// <summary>
        /// Prefers the connector's IndexingInfo.LastChange and falls back according to
        /// unavailableBehavior when it is absent.
        /// </summary>
        internal static DateTime GetLastChangeForIndexing(this ObjectVersionData objectData, LastChangeUnavailable unavailableBehavior = LastChangeUnavailable.UseObjectVersionInfo)
        {
            if (objectData.IndexingInfo != null)
            {
                if (objectData.IndexingInfo.LastChange.HasValue)
                {
                    return objectData.IndexingInfo.LastChange.Value;
                }
            }

            // UseDateTimeDefault returns default(DateTime), leaving the caller to detect the
            // missing value.
            switch (unavailableBehavior)
            {
                case LastChangeUnavailable.UseDateTimeDefault:
                    return default(DateTime);
                case LastChangeUnavailable.UseObjectVersionInfo:
                    // A missing ModifiedAt or CreatedAt becomes default(DateTime), the smallest
                    // DateTime, so it never wins the comparison below.
                    var modifiedAt = objectData.ObjectVersionInfo.ModifiedAt.GetValueOrDefault();
                    var createdAt = objectData.ObjectVersionInfo.CreatedAt.GetValueOrDefault();
                    // The later of the two times is returned; if only CreatedAt is set, it is
                    // used, and if both are missing, the result is default(DateTime).
                    return modifiedAt > createdAt ? modifiedAt : createdAt;
                default:
                    throw new ArgumentException(unavailableBehavior.ToString());
            }
        }

        /// <summary>
        /// Reverses ConnectorIdAndTypeToCyviRelObjectId by splitting at the first separator only.
        /// </summary>
        private static void CyviRelObjectIdToConnectorIdAndType(string cyvirelId, out string connectorType, out string connectorId)
        {
            // With a limit of 2, "doc!a!b" splits into "doc" and "a!b", so ids may themselves
            // contain the separator.
            string[] split = cyvirelId.Split(new char[] { ObjectTypeSeparator }, 2);
            // A string without the separator produces a single element and is rejected; "!x"
            // passes with an empty type.
            if (split.Count() != 2)
            {
                throw new ArgumentException(ErrorStrings.InvalidObjectIdFormat);
            }
            connectorType = split.First();
            connectorId = split.Last();
        }

        private static string ConnectorIdAndTypeToCyviRelObjectId(string connectorType, string connectorId)
        {
            // Rejecting a separator in the type is what keeps the split above unambiguous;
            // separators in the id are allowed.
            if (connectorType.IndexOf(ObjectTypeSeparator) >= 0)
            {
                throw new ArgumentException(ErrorStrings.InvalidObjectIdFormat);
            }

            return connectorType + ObjectTypeSeparator + connectorId;
        }

        /// <summary>
        /// Returns a versioned identity when given an ObjVer and includeVersion is true; otherwise
        /// only the type and id are parsed from the repository item id.
        /// </summary>
        internal static ObjectIdentity ToIdentity(this ObjID objId, bool includeVersion = true)
        {
            var objVer = objId as ObjVer;
            // The runtime type decides the path: an ObjID that is really an ObjVer goes to the
            // ObjVer overload, which can also throw for unexpected version specifiers.
            if (includeVersion && null != objVer)
            {
                return ToIdentity(objVer);
            }
            string objectTypeAlias;
            string objectTypeAliasDeclid;
            CyviRelObjectIdToConnectorIdAndType(objId.RepositoryItemId, out objectTypeAlias, out objectTypeAliasDeclid);
            var result = new ObjectIdentity(objectTypeAlias, objectTypeAliasDeclid);
            return result;
        }

        internal static ObjectFileVersionIdentity ToIdentity(this ObjFileVer objFileVer)
        {
            // The object part is taken without its version so that only the file carries version
            // information.
            var objectId = ToIdentity(objFileVer.ObjId, false);
            var fileVersionId = ToIdentity(objFileVer.FileVer);
            return new ObjectFileVersionIdentity(objectId, fileVersionId);
        }

        internal static ObjectIdentity ToObjectIdentity(this FolderIdentity folder, string type)
        {
            return new ObjectIdentity(type, folder.Id);
        }

        /// <summary>
        /// Combines the folder's id with the type, version id and sort key of another object
        /// identity; the original object's id is discarded.
        /// </summary>
        internal static ObjectVersionIdentity ToObjectVersionIdentity(this FolderIdentity folderIdentity, ObjectVersionIdentity objectIdentity)
        {
            return new ObjectVersionIdentity(objectIdentity.Type, folderIdentity.Id, objectIdentity.VersionId, objectIdentity.SortKey);
        }

        internal static ObjectVersionIdentity ToIdentity(this ObjVer objVer)
        {
            string objectTypeAlias;
            string objectTypeDeclid;
            CyviRelObjectIdToConnectorIdAndType(objVer.RepositoryItemId, out objectTypeAlias, out objectTypeDeclid);

            // Only Latest and RepoObjVerId specifiers can be expressed as connector identities;
            // any other specifier throws.
            switch (objVer.Version.VersionSpecifier)
            {
                case ObjVerVersionType.Latest:
                    return Latest.ObjectVersionIdentity(objectTypeAlias, objectTypeDeclid);
                case ObjVerVersionType.RepoObjVerId:
                    return new ObjectVersionIdentity(objectTypeAlias, objectTypeDeclid, objVer.Version.RepositoryObjectVersionId, objVer.Version.SortKey);
                default:
                    throw new ArgumentException(string.Format("Unexpected version specifier: {0}.", objVer.Version.VersionSpecifier));
            }
        }

        internal static FileVersionIdentity ToIdentity(this FileVer fv)
        {
            // Mirrors ToFileVer: Latest keeps only the file id, RepoFileVerId adds version id and
            // sort key, and other types throw.
            switch (fv.FileVerType)
            {
                case FileVerType.Latest:
                    return Latest.FileVersionIdentity(fv.FileId.RepositoryFileId);
                case FileVerType.RepoFileVerId:
                    return new FileVersionIdentity(fv.FileId.RepositoryFileId, fv.RepositoryFileVersionId, fv.VersionSortKey);
                default:
                    throw new ArgumentException(string.Format("Unexpected file version type: {0}", fv.FileVerType));
            }
        }

        internal static FolderIdentity ToFolderIdentity(this ExternalRepositoryID repositoryItemID)
        {
            return new FolderIdentity(repositoryItemID.RepositoryItemId);
        }

        /// <summary>
        /// Builds the object-level part of a search result. Folders become views with their own
        /// identity as the associated view, and the parent folder becomes the primary view.
        /// </summary>
        internal static ObjectLevelInfo ToObjectLevelInfo(this ObjectVersionInfo source, RepositoryConnectorContext context)
        {
            ObjVer objVer = source.Identity.ToObjVer(context);
            ItemID iconItemId = null;
            string iconId = null;
            // A folder must carry an icon id because it is shown as a view; non-folders leave
            // AssociatedViewID and IconID null.
            if (source.IsFolder)
            {
                if (string.IsNullOrEmpty(source.IconId))
                {
                    throw new ArgumentException(string.Format("Icon not specified for object {0} that represents a folder.", objVer.ToString()));
                }
                iconItemId = source.Identity.ToItemID(context);
                iconId = source.IconId;
            }

            // Every object, folder or not, needs a parent folder to supply PrimaryViewID,
            // otherwise the conversion throws.
            if (null == source.ParentFolderId)
            {
                throw new ArgumentException(ErrorStrings.ParentFolderIdMissing);
            }

            // The primary view is addressed by connection id and the parent's raw id, the same
            // form ToItemID produces.
            var primaryView = ItemID.Unmanaged(context.ConnectionId, source.ParentFolderId.Id);

            // ObjID and OriginalObjID share the same ObjVer, and LatestCheckedInVersion reuses its
            // version, so a latest identity marks the object as latest. IsDeleted here depends
            // only on DeletedAt, while GetIsDeleted below also honours the IsDeleted flag.
            return new ObjectLevelInfo
            {
                Created = source.CreatedAt.GetValueOrDefault(),

                ExtIDStatus = ExtIdStatus.Matches,

                // Display/external ID
                ExtID = source.DisplayId,

                ObjID = objVer,
                OriginalObjID = objVer,

                // Version history.
                LatestCheckedInVersion = objVer.Version,

                AssociatedViewID = iconItemId,
                IconID = iconId,
                PrimaryViewID = primaryView,

                ObjectCapabilityFlags = source.ObjectCapabilities.ToCyviRelCapabilities(),

                ItemFlags =
                {
                    IsDeleted = source.DeletedAt.HasValue,
                    IsNormal = true,
                    HasExternalData = true,
                    IsView = source.IsFolder
                }
            };
        }

        /// <summary>
        /// Copies each capability flag across by name, with no defaults or combinations applied.
        /// </summary>
        internal static Common.Types.ObjectCapabilityFlags ToCyviRelCapabilities(this ObjectCapabilities objectCapabilities)
        {
            return new Common.Types.ObjectCapabilityFlags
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
                SingleFileMultiFileConversion = objectCapabilities.SingleFileMultiFileConversion,
                AddAndRemoveFiles = objectCapabilities.AddAndRemoveFiles
            };
        }

        internal static bool GetIsDeleted(this ObjectVersionInfo objectVersionInfo)
        {
            // Either signal is enough: an explicit IsDeleted flag or a DeletedAt time.
            if (objectVersionInfo.IsDeleted || objectVersionInfo.DeletedAt.HasValue)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the response has no error; otherwise throws the most specific
        /// exception available.
        /// </summary>
        internal static void ThrowIfFailed(this IResponse result, bool canAcceptMissingItems = false)
        {
            var error = result.Error;
            if (error != null)
            {
                // With canAcceptMissingItems, ItemNotFound is treated as success, and every other
                // error type still throws.
                if (canAcceptMissingItems && error.Type == ErrorType.ItemNotFound)
                {
                    // Specialization to ignore not found errors.
                    return;
                }

                // A ConnectorException is rethrown as is, so callers can catch its specific type.
                var connectorException = error.Exception as ConnectorException;
                if (connectorException != null)
                {
                    throw connectorException;
                }

                // Other exceptions are wrapped, keeping the error message and the original as the
                // inner exception.
                if (error.Exception != null)
                {
                    throw new Exception(error.Message, error.Exception);
                }
                // Without an exception, the message is used, or failing that the error type name,
                // so the thrown exception always has some text.
                if (!String.IsNullOrEmpty(error.Message))
                {
                    throw new Exception(error.Message);
                }
                else
                {
                    throw new Exception(error.Type.ToString());
                }
            }
        }

        /// <summary>
        /// Selects unique previously new or modified objects.
        /// </summary>
        /// <param name="response">The crawler response.</param>
        /// <returns>A list of unique new and modified objects.</returns>
        /// <remarks>
        /// Note that there is no guarantee on which of duplicate items
        /// will be returned, so if the crawler can report multiple versions
        /// of an object then the only way to find out is to track it later on.
        /// The disadvantage of doing that is that it could drop a notification
        /// if a different version of the object arrives precisely as a change
        /// notification is being handled, leading to the application seeing
        /// a change notification without arriving at the actual change.
        /// </remarks>
        internal static IEnumerable<ObjectVersionIdentity> GetUniqueNewAndModifiedObjects(this CrawlerResponse response)
        {
            // Use a dictionary to eliminate duplicates.
            var entries = new Dictionary<ObjectIdentity, int>(ObjectIdentity.EqualityComparer);
            // Entries that ObjectIdentity.EqualityComparer treats as equal share one key, and each
            // later index overwrites the earlier. For example, A(v1), B, A(v2) leave A mapped to
            // index 2 and B to index 1.
            for (int index = 0; index < response.NewAndModifiedObjects.Count; index++)
            {
                var objectIdentity = response.NewAndModifiedObjects[index];
                entries[objectIdentity] = index;
            }
            // Only one identity per object is yielded. The order follows the dictionary's
            // enumeration, not necessarily the crawler's order.
            foreach (var index in entries.Values)
            {
                yield return response.NewAndModifiedObjects[index];
            }
        }

        /// <summary>
        /// Reports each removed object as a failed call result for its latest version, with an
        /// ItemNotFound error and no data. The ObjVer conversion runs during enumeration, so an
        /// unmapped type throws at that point.
        /// </summary>
        internal static IEnumerable<ConnectorCallResult> GetRemovedObjectsAsCallResults(this CrawlerResponse response, MappedRepositoryConnectorDeclaration declaration, string repositoryName)
        {
            foreach (var removedObject in response.RemovedObjects)
            {
                // Removed objects carry no version, so the request is expressed as the latest
                // version.
                ObjectVersionIdentity requestedIdentity = Latest.ObjectVersionIdentity(removedObject);
                CyviRel.Common.Types.ObjVer objVer = ToObjVer(requestedIdentity, declaration, repositoryName);
                var errorInfo = new ErrorInfo(ErrorType.ItemNotFound, "Crawler reported as removed.");
                var callResult = new ConnectorCallResult(objVer, requestedIdentity, null, null, errorInfo);
                yield return callResult;
            }
        }

        /// <summary>
        /// Gets the supported authentications from a remote connection.
        /// </summary>
        /// <param name="connection">The remote connection.</param>
        /// <param name="reason">The authentication reason.</param>
        /// <returns>The supported authentications as reported by the connection.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if connection is null.</exception>
        /// <remarks>
        /// While IRepositoryConnection.GetSupportedAuthentications doesn't return null,
        /// we best be protecting ourselves from buggy connectors, and they do exist.
        /// </remarks>
        internal static AuthenticationInfoCollection GetSupportedAuthenticationsOrEmpty(this RemoteHandle<IRepositoryConnection> connection, AuthenticationReason reason)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            var result = connection.Value.GetSupportedAuthentications(reason);
            // Substitutes the shared empty collection so callers can enumerate the result without
            // a null check.
            if (result == null)
                return EmptyCollections.AuthenticationInfo;
            return result;
        }

        /// <summary>
        /// Trap errors with an error trap.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="trap">The trap.</param>
        /// <returns>The enumerator.</returns>
        internal static IEnumerable<UpdatedObjectVersionDataResponse> TrapErrors(this UpdatedObjectVersionDataResponseCollection collection, ErrorTrap trap)
        {
            // Being an iterator, this traps errors only as items are enumerated; if the sequence
            // is not consumed, nothing reaches the trap.
            foreach (var item in collection)
            {
                // Failed items are trapped but still yielded, so the caller sees every response
                // and also has the errors recorded.
                if (!item.Successful)
                {
                    var error = item.Error;
                    // The connector's own exception is preferred; otherwise a ConnectorException
                    // is built from the error type.
                    if (error.Exception != null)
                    {
                    trap.TrapError(error.Exception);
                }
                else
                {
                    trap.TrapError(new ConnectorException(error.Type));
                }
            }
            yield return item;
        }
    }

        /// <summary>
        /// Trap errors with an error trap, except those with particular convertor error types.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="trap">The trap.</param>
        /// <param name="errorsToIgnore">The error types to ignore.</param>
        /// <returns>The enumerator.</returns>
        internal static IEnumerable<UpdatedObjectVersionDataResponse> TrapErrorsExcept(this UpdatedObjectVersionDataResponseCollection collection, ErrorTrap trap, HashSet<ErrorType> errorsToIgnore)
        {
            // Works like TrapErrors, but failures whose error type is in errorsToIgnore are passed
            // through without being trapped.
            foreach (var item in collection)
            {
                // The && short-circuit means Error is only read for failed items.
                if (!item.Successful && !errorsToIgnore.Contains(item.Error.Type))
                {
                    var error = item.Error;
                    if (error.Exception != null)
                    {
                        trap.TrapError(error.Exception);
                    }
                    else
                {
                    trap.TrapError(new ConnectorException(error.Type));
                }
            }
            // Every item, ignored or trapped, is yielded to the caller.
            yield return item;
        }
    }

        /// <summary>
        /// Converts an authentication failure into an access denied exception.
        /// </summary>
        /// <typeparam name="T">The task return type.</typeparam>
        /// <param name="previousTask">The task to convert.</param>
        /// <param name="conversionError">Error message explaining the conversion.</param>
        /// <returns>The task that performs error conversion.</returns>
        internal static Task<T> ConvertAuthenticationFailureToAccessDenied<T>(this Task<T> previousTask, string conversionError)
        {
            // The returned task is completed by hand from the continuation, which lets its
            // exception differ from that of previousTask.
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            previousTask.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // Only faults whose parsed error type is AccessDenied are converted; other
                    // faults are passed on as previousTask's exception.
                    if (AggregateConnectorException.ParseErrorType(t.Exception) == ErrorType.AccessDenied)
                    {
                        // A single inner exception is unwrapped and used as the inner exception;
                        // with several, the whole AggregateException is kept as the inner
                        // exception.
                        if (t.Exception.InnerExceptions.Count == 1)
                    {
                            // Single, but try to unpack the aggregate exception.
                            tcs.SetException(
                                new AccessDeniedException(conversionError, t.Exception.InnerException));
                    }
                    else
                    {
                            tcs.SetException(
                                new AccessDeniedException(conversionError, (Exception)t.Exception));
                        }
                    }
                    else
                    {
                        tcs.SetException(previousTask.Exception);
                    }
                }
                else if (t.IsCanceled)
                {
                    // Cancellation is kept as cancellation, not turned into an exception.
                    tcs.SetCanceled();
                }
                else if (t.IsCompleted)
                {
                    // A successful result passes through unchanged.
                    tcs.SetResult(previousTask.Result);
                }
                else
                {
                    tcs.SetException(
                        new InvalidOperationException());
                }
            });
            return tcs.Task;
        }

        internal static IReadOnlyList<ObjectVersionIdentity> ToReadOnlyList(this IEnumerable<ObjectVersionIdentity> itemIds)
        {
            // A sequence that is already a read-only list is returned as the same instance;
            // anything else is enumerated once into a new List.
            var readOnlyList = itemIds as IReadOnlyList<ObjectVersionIdentity>;
            if (null == readOnlyList)
            {
                readOnlyList = itemIds.ToList();
            }
            return readOnlyList;
        }

        internal static IReadOnlyList<FolderIdentity> ToReadOnlyList(this IEnumerable<FolderIdentity> itemIds)
        {
            // Same behaviour as the ObjectVersionIdentity overload: an existing read-only list is
            // returned as is, and other sequences are copied into a new List.
            var readOnlyList = itemIds as IReadOnlyList<FolderIdentity>;
            if (null == readOnlyList)
            {
                readOnlyList = itemIds.ToList();
            }
            return readOnlyList;
        }
    }
}
