// Stand-in for the CyviRelAPI COM client (not shipped with these files): the logged-in vault's
// operation groups that the web service (006_FenneRa) calls, answered from the vault's data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyviRelAPI
{
    public partial class Vault
    {
        /// <summary>Error codes of the vault server, as the COM API reports them.</summary>
        internal const int NotFound = unchecked((int)0x8004000B), AccessDenied = unchecked((int)0x80070005), Failed = unchecked((int)0x80004005);

        private bool loggedOut;
        private static int sessions;

        public bool LoggedIn { get { return !loggedOut; } }
        public int CurrentLoggedInUserID { get { return User.GetID(); } }
        public int LoginSessionID { get; } = ++sessions;
        public bool ReadOnlyAccess { get { return User.ReadOnly; } }
        public string Name { get { return Data.Name; } }

        public SessionInfo SessionInfo
        {
            get
            {
                return new SessionInfo
                {
                    UserID = User.GetID(), AccountName = User.AccountName, LocalComputerName = Application.ComputerName, VaultGUID = Data.Guid,
                    CanForceUndoCheckout = User.IsAdmin(Data), LicenseAllowsModifications = !User.ReadOnly, VaultRoles = User.IsAdmin(Data) ? MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl : MFUserAccountVaultRole.MFUserAccountVaultRoleDefaultRoles
                };
            }
        }

        public VaultObjectOperations ObjectOperations { get { return new VaultObjectOperations(this); } }
        public VaultObjectFileOperations ObjectFileOperations { get { return new VaultObjectFileOperations(this); } }
        public VaultObjectSearchOperations ObjectSearchOperations { get { return new VaultObjectSearchOperations(this); } }
        public VaultViewOperations ViewOperations { get { return new VaultViewOperations(this); } }
        public VaultPropertyDefOperations PropertyDefOperations { get { return new VaultPropertyDefOperations(this); } }
        public VaultClassOperations ClassOperations { get { return new VaultClassOperations(this); } }
        public VaultObjectTypeOperations ObjectTypeOperations { get { return new VaultObjectTypeOperations(this); } }
        public VaultValueListItemOperations ValueListItemOperations { get { return new VaultValueListItemOperations(this); } }
        public VaultUserOperations UserOperations { get { return new VaultUserOperations(this); } }
        public VaultLoginAccountOperations LoginAccountOperations { get { return new VaultLoginAccountOperations(Application); } }
        public VaultNamedACLOperations NamedACLOperations { get { return new VaultNamedACLOperations(this); } }
        public VaultNamedValueStorageOperations NamedValueStorageOperations { get { return new VaultNamedValueStorageOperations(this); } }
        public VaultSharedLinkOperations SharedLinkOperations { get { return new VaultSharedLinkOperations(this); } }
        public VaultServerDataPushOperations ServerDataPushOperations { get { return new VaultServerDataPushOperations(this); } }
        public VaultAutomaticMetadataOperations AutomaticMetadataOperations { get { return new VaultAutomaticMetadataOperations(this); } }
        public VaultExternalObjectOperations ExternalObjectOperations { get { return new VaultExternalObjectOperations(this); } }

        public void LogOutSilent() { loggedOut = true; }

        public Vault CloneForParallelActivity() { return new VaultClass(Application, Data, User); }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            if (User.Password != oldPassword)
                throw new COMException("The old password is not correct.", AccessDenied);
            User.Password = newPassword;
        }

        internal void CheckLoggedIn()
        {
            if (loggedOut)
                throw new COMException("Not logged in to the vault.", AccessDenied);
        }

        internal ObjectData GetObjectData(int type, int id)
        {
            CheckLoggedIn();
            ObjectData data = Data.FindObject(type, id);
            if (data == null)
                throw new COMException("Not found: object " + type + "-" + id + ".", NotFound);
            data.Vault = Data;
            return data;
        }

        internal ObjectVersion ToObjectVersion(ObjectData data, ObjectVersionData version)
        {
            ObjectVersionData latest = data.Versions.Last();
            object title, objectClass;
            version.Properties.TryGetValue(0, out title);
            version.Properties.TryGetValue(100, out objectClass);
            var files = new ObjectFiles();
            foreach (FileData file in version.Files)
                files.Add(-1, new ObjectFile { ID = file.ID, Version = file.Version, Title = file.Title, Extension = file.Extension, LogicalSize = file.Bytes.Length, LastModifiedUtc = version.Modified });
            return new ObjectVersion
            {
                ObjVer = new ObjVer { Type = data.Type, ID = data.ID, Version = version.Version },
                Title = Convert.ToString(title, CultureInfo.InvariantCulture),
                Class = Convert.ToInt32(objectClass ?? 0, CultureInfo.InvariantCulture),
                Deleted = data.Deleted,
                Files = files,
                SingleFile = version.Properties.ContainsKey(22) ? Convert.ToBoolean(version.Properties[22], CultureInfo.InvariantCulture) : version.Files.Count == 1,
                LastModifiedUtc = version.Modified,
                CreatedUtc = data.Created,
                CheckedOutTo = data.CheckedOutTo,
                CheckedOutToUserName = Data.VaultUsers().FirstOrDefault(u => u.GetID() == data.CheckedOutTo)?.AccountName,
                ObjectCheckedOutToThisUser = data.CheckedOutTo != 0 && data.CheckedOutTo == User.GetID(),
                ThisVersionCheckedOut = data.CheckedOutTo != 0 && version == latest,
                ThisVersionLatestToThisUser = version == latest,
                LatestCheckedInVersion = (data.CheckedOutTo != 0 && data.Versions.Count > 1 ? data.Versions[data.Versions.Count - 2] : latest).Version,
            };
        }

        internal PropertyValues ToPropertyValues(ObjectVersionData version)
        {
            var values = new PropertyValuesClass();
            foreach (var property in version.Properties)
            {
                PropertyDefData def = Data.PropertyDefs.FirstOrDefault(p => p.ID == property.Key);
                var value = new PropertyValueClass { PropertyDef = property.Key };
                value.TypedValue = ToTypedValue(def, property.Value);
                values.Add(-1, value);
            }
            return values;
        }

        internal static object Stored(TypedValue value)
        {
            if (value == null || value.IsNULL())
                return null;
            if (value.Value is Lookup)
                return ((Lookup)value.Value).Item;
            if (value.Value is Lookups)
                return new Newtonsoft.Json.Linq.JArray(((Lookups)value.Value).Select(l => l.Item));
            if (value.Value is DateTime && value.DataType == MFDataType.MFDatatypeDate)
                return ((DateTime)value.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return value.Value;
        }
    }

    public partial class VaultObjectOperations
    {
        private readonly Vault vault;
        internal VaultObjectOperations(Vault vault) { this.vault = vault; }

        private ObjectVersion Info(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            ObjectVersionData version = data.GetVersion(objVer.Version);
            if (version == null)
                throw new COMException("Not found: version " + objVer.Version + " of object " + objVer.Type + "-" + objVer.ID + ".", Vault.NotFound);
            return vault.ToObjectVersion(data, version);
        }

        public ObjectVersion GetObjectInfo(ObjVer objVer, bool latestVersion = false, bool updateFromServer = false)
        {
            return Info(latestVersion ? new ObjVer { Type = objVer.Type, ID = objVer.ID } : objVer);
        }

        public ObjectVersionAndProperties GetObjectVersionAndProperties(ObjVer objVer, bool updateFromServer = false)
        {
            ObjectVersion info = Info(objVer);
            ObjectVersionData version = vault.GetObjectData(objVer.Type, objVer.ID).GetVersion(info.ObjVer.Version);
            return new ObjectVersionAndProperties { VersionData = info, Properties = vault.ToPropertyValues(version) };
        }

        public ObjectVersionAndProperties GetLatestObjectVersionAndProperties(ObjID objID, bool allowCheckedOut, bool updateFromServer = false)
        {
            return GetObjectVersionAndProperties(new ObjVer { Type = objID.Type, ID = objID.ID });
        }

        public ObjVer GetLatestObjVer(ObjID objID, bool allowCheckedOut, bool updateFromServer = false)
        {
            return Info(new ObjVer { Type = objID.Type, ID = objID.ID }).ObjVer;
        }

        public ObjectVersionAndPropertiesOfMultipleObjects GetObjectVersionAndPropertiesOfMultipleObjects(ObjVers objVers, bool latestVersions, bool allowMissing, bool updateFromServer = false, bool notifyViewedByUser = false)
        {
            var result = new ObjectVersionAndPropertiesOfMultipleObjects();
            foreach (ObjVer objVer in objVers)
                result.Add(-1, GetObjectVersionAndProperties(latestVersions ? new ObjVer { Type = objVer.Type, ID = objVer.ID } : objVer));
            return result;
        }

        public ObjectVersions GetHistory(ObjID objID)
        {
            ObjectData data = vault.GetObjectData(objID.Type, objID.ID);
            var history = new ObjectVersions();
            foreach (ObjectVersionData version in Enumerable.Reverse(data.Versions))
                history.Add(-1, vault.ToObjectVersion(data, version));
            return history;
        }

        /// <summary>Checks the object out to the user: a new version that only the user sees until check-in.</summary>
        public ObjectVersion CheckOut(ObjID objID)
        {
            ObjectData data = vault.GetObjectData(objID.Type, objID.ID);
            if (data.CheckedOutTo != 0 && data.CheckedOutTo != vault.CurrentLoggedInUserID)
                throw new COMException("The object is checked out to another user.", Vault.Failed);
            if (data.CheckedOutTo == 0)
            {
                data.Versions.Add(data.Versions.Last().Copy(data.Versions.Last().Version + 1));
                data.CheckedOutTo = vault.CurrentLoggedInUserID;
            }
            return vault.ToObjectVersion(data, data.Versions.Last());
        }

        public ObjectVersion CheckIn(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            if (data.CheckedOutTo != vault.CurrentLoggedInUserID)
                throw new COMException("The object is not checked out to the user.", Vault.Failed);
            data.CheckedOutTo = 0;
            data.Versions.Last().Modified = DateTime.UtcNow;
            return vault.ToObjectVersion(data, data.Versions.Last());
        }

        public ObjectVersion UndoCheckout(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            if (data.CheckedOutTo != vault.CurrentLoggedInUserID)
                throw new COMException("The object is not checked out to the user.", Vault.Failed);
            return Undo(data);
        }

        public ObjectVersion ForceUndoCheckout(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            if (!vault.User.IsAdmin(vault.Data) && data.CheckedOutTo != vault.CurrentLoggedInUserID)
                throw new COMException("Access denied: only a vault administrator can undo another user's check-out.", Vault.AccessDenied);
            return Undo(data);
        }

        private ObjectVersion Undo(ObjectData data)
        {
            if (data.CheckedOutTo != 0)
            {
                data.CheckedOutTo = 0;
                if (data.Versions.Count > 1)
                    data.Versions.RemoveAt(data.Versions.Count - 1);
            }
            return vault.ToObjectVersion(data, data.Versions.Last());
        }

        public ObjectVersion RemoveObject(ObjID objID)
        {
            ObjectData data = vault.GetObjectData(objID.Type, objID.ID);
            data.Deleted = true;
            return vault.ToObjectVersion(data, data.Versions.Last());
        }

        public ObjectVersion UndeleteObject(ObjID objID)
        {
            ObjectData data = vault.GetObjectData(objID.Type, objID.ID);
            data.Deleted = false;
            return vault.ToObjectVersion(data, data.Versions.Last());
        }

        public ObjectVersionAndProperties CreateNewObjectEx(int objectType, PropertyValues propertyValues, SourceObjectFiles sourceFiles, bool singleFile, bool checkIn, AccessControlList acl)
        {
            vault.CheckLoggedIn();
            int id = vault.Data.Objects.Where(o => o.Type == objectType).Select(o => o.ID).DefaultIfEmpty(0).Max() + 1;
            var version = new ObjectVersionData { Version = 1, Modified = DateTime.UtcNow };
            foreach (PropertyValue value in propertyValues)
                version.Properties[value.PropertyDef] = Vault.Stored(value.TypedValue);
            if (sourceFiles != null)
                foreach (SourceObjectFile file in sourceFiles)
                    version.Files.Add(new FileData { ID = vault.Data.NextFileID(), Version = 1, Title = file.Title, Extension = file.Extension, Bytes = new byte[0] });
            version.Properties[(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile] = singleFile;
            if (objectType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment) // "marked as complete by" and "rejected by", empty
                foreach (int def in new[] { 45, 97 }.Where(d => !version.Properties.ContainsKey(d)))
                    version.Properties[def] = new Newtonsoft.Json.Linq.JArray();
            var data = new ObjectData { Type = objectType, ID = id, Created = version.Modified, CheckedOutTo = checkIn ? 0 : vault.CurrentLoggedInUserID };
            data.Versions.Add(version);
            vault.Data.Objects.Add(data);
            return GetObjectVersionAndProperties(new ObjVer { Type = objectType, ID = id });
        }

        public ObjectVersion SetSingleFileObject(ObjVer objVer, bool singleFile)
        {
            ObjectVersion info = Info(objVer);
            if (singleFile && info.Files.Count != 1)
                throw new COMException("A single-file object must have exactly one file.", Vault.Failed);
            vault.GetObjectData(objVer.Type, objVer.ID).GetVersion(info.ObjVer.Version).Properties[(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile] = singleFile;
            return Info(objVer);
        }

        public ObjectVersionPermissions GetObjectPermissions(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            return new ObjectVersionPermissions { ObjVer = Info(objVer).ObjVer, AccessControlList = data.ACL() };
        }

        /// <summary>Gives the object the named access control list (0 removes it).</summary>
        public ObjectVersion ChangePermissionsToNamedACL(ObjVer objVer, int namedACL, bool changeAllVersions)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            if (!vault.SessionInfo.CheckObjectAccess(data.ACL(), MFObjectAccess.MFObjectAccessChangePermissions))
                throw new COMException("Access denied: the user may not change the permissions of the object.", Vault.AccessDenied);
            if (namedACL != 0 && !vault.Data.NamedACLs.Any(a => a.ID == namedACL))
                throw new COMException("Not found: named access control list " + namedACL + ".", Vault.NotFound);
            data.NamedACL = namedACL;
            return vault.ToObjectVersion(data, data.Versions.Last());
        }

        /// <summary>The objects that the version points to (from this object), that point to it (to this object), or both.</summary>
        public ObjectVersions GetRelationships(ObjVer objVer, MFRelationshipsMode mode)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            var related = new ObjectVersions();
            if (mode != MFRelationshipsMode.MFRelationshipsModeToThisObject)
                foreach (ObjectData target in Targets(data.GetVersion(objVer.Version)))
                    related.Add(-1, vault.ToObjectVersion(target, target.Versions.Last()));
            if (mode != MFRelationshipsMode.MFRelationshipsModeFromThisObject)
                foreach (ObjectData source in vault.Data.Objects.Where(o => !o.Deleted && Targets(o.Versions.Last()).Contains(data)))
                    related.Add(-1, vault.ToObjectVersion(source, source.Versions.Last()));
            return related;
        }

        private IEnumerable<ObjectData> Targets(ObjectVersionData version)
        {
            foreach (var property in version.Properties.Where(p => p.Key != 100))
            {
                PropertyDefData def = vault.Data.PropertyDefs.FirstOrDefault(p => p.ID == property.Key);
                int type = def == null || def.DataType != MFDataType.MFDatatypeLookup ? -1 : vault.Data.ObjectTypeOfValueList(def.ValueList);
                if (type < 0)
                    continue;
                ObjectData target = vault.Data.FindObject(type, Convert.ToInt32(property.Value, CultureInfo.InvariantCulture));
                if (target != null)
                    yield return target;
            }
        }

        public ObjectVersions GetCollectionMembers(ObjVer objVer)
        {
            // This stub only checks that the object exists and always returns an empty list,
            // unlike the COM API, which returns the collection's member objects.
            vault.GetObjectData(objVer.Type, objVer.ID);
            return new ObjectVersions();
        }

        public void NotifyObjectAccess(ObjID objID) { vault.GetObjectData(objID.Type, objID.ID); }

        /// <summary>No thumbnails are rendered here: the file's bytes when it is an image, else the server's refusal.</summary>
        public object GetThumbnailAsBytes(ObjVer objVer, FileVer fileVer, int width, int height, bool getIconIfNoThumbnail)
        {
            FileData file = vault.GetObjectData(objVer.Type, objVer.ID).GetVersion(objVer.Version).Files.FirstOrDefault(f => f.ID == fileVer.ID);
            if (file == null)
                throw new COMException("Not found: file " + fileVer.ID + ".", Vault.NotFound);
            if (!new[] { "png", "jpg", "jpeg", "gif", "bmp" }.Contains((file.Extension ?? "").ToLowerInvariant()))
                throw new COMException("No thumbnail for the file " + file.Title + "." + file.Extension + ".", Vault.NotFound);
            return file.Bytes;
        }
    }

    public partial class VaultObjectPropertyOperations
    {
        public PropertyValues GetProperties(ObjVer objVer, bool updateFromServer = false)
        {
            return vault.ObjectOperations.GetObjectVersionAndProperties(objVer).Properties;
        }

        public PropertyValuesForDisplay GetPropertiesForDisplay(ObjVer objVer, bool updateFromServer = false)
        {
            var result = new PropertyValuesForDisplay();
            foreach (PropertyValue value in GetProperties(objVer))
                result.Add(-1, new PropertyValueForDisplay { PropertyDef = value.PropertyDef, TypedValue = value.TypedValue, PropertyDefName = vault.Data.PropertyDefs.FirstOrDefault(p => p.ID == value.PropertyDef)?.Name });
            return result;
        }

        public PropertyValuesOfMultipleObjects GetPropertiesOfMultipleObjects(ObjVers objVers)
        {
            var result = new PropertyValuesOfMultipleObjects();
            foreach (ObjVer objVer in objVers)
                result.Add(-1, GetProperties(objVer));
            return result;
        }

        public PropertyValuesOfMultipleObjectsForDisplay GetPropertiesOfMultipleObjectsForDisplay(ObjVers objVers)
        {
            var result = new PropertyValuesOfMultipleObjectsForDisplay();
            foreach (ObjVer objVer in objVers)
                result.Add(-1, GetPropertiesForDisplay(objVer));
            return result;
        }

        private ObjectVersionData CheckedOutVersion(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            if (data.CheckedOutTo != vault.CurrentLoggedInUserID)
                throw new COMException("The object must be checked out to the user before it can be changed.", Vault.Failed);
            return data.Versions.Last();
        }

        /// <summary>Sets the values given; the others stay (as SetProperties does, unlike SetAllProperties).</summary>
        public ObjectVersionAndProperties SetProperties(ObjVer objVer, PropertyValues propertyValues)
        {
            ObjectVersionData version = CheckedOutVersion(objVer);
            foreach (PropertyValue value in propertyValues)
                version.Properties[value.PropertyDef] = Vault.Stored(value.TypedValue);
            return vault.ObjectOperations.GetObjectVersionAndProperties(new ObjVer { Type = objVer.Type, ID = objVer.ID });
        }

        public ObjectVersionAndProperties SetProperty(ObjVer objVer, PropertyValue propertyValue)
        {
            CheckedOutVersion(objVer).Properties[propertyValue.PropertyDef] = Vault.Stored(propertyValue.TypedValue);
            return vault.ObjectOperations.GetObjectVersionAndProperties(new ObjVer { Type = objVer.Type, ID = objVer.ID });
        }

        public ObjectVersionAndProperties SetVersionComment(ObjVer objVer, PropertyValue versionComment)
        {
            return SetProperty(objVer, versionComment);
        }

        public ObjectVersionAndPropertiesOfMultipleObjects SetPropertiesOfMultipleObjects(SetPropertiesParamsOfMultipleObjects parameters)
        {
            var result = new ObjectVersionAndPropertiesOfMultipleObjects();
            foreach (SetPropertiesParams item in parameters)
                result.Add(-1, SetPropertiesOf(item));
            return result;
        }

        public VersionComments GetVersionCommentHistory(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            var comments = new VersionComments();
            foreach (ObjectVersionData version in Enumerable.Reverse(data.Versions))
            {
                object text;
                if (!version.Properties.TryGetValue((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment, out text))
                    continue;
                var comment = new PropertyValueClass { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment };
                comment.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, Convert.ToString(text));
                comments.Add(-1, new VersionCommentClass { ObjVer = new ObjVer { Type = data.Type, ID = data.ID, Version = version.Version }, VersionComment = comment });
            }
            return comments;
        }

        public ObjectVersionWorkflowState GetWorkflowState(ObjVer objVer, bool updateFromServer)
        {
            PropertyValues values = GetProperties(objVer);
            var state = new ObjectVersionWorkflowStateClass { ObjVer = objVer };
            state.Workflow = values.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow) ?? state.Workflow;
            state.State = values.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState) ?? state.State;
            return state;
        }

        public ObjectVersionAndProperties SetWorkflowState(ObjVer objVer, ObjectVersionWorkflowState state)
        {
            SetProperty(objVer, state.Workflow);
            return SetProperty(objVer, state.State);
        }

        /// <summary>Marks the user's part of an assignment complete: the user goes from "assigned to" to "marked complete by" (property 45).</summary>
        public ObjectVersionAndProperties MarkAssignmentComplete(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            ObjectVersionData version = data.Versions.Last();
            object assigned;
            int user = vault.CurrentLoggedInUserID;
            var ids = version.Properties.TryGetValue((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefAssignedTo, out assigned) && assigned is Newtonsoft.Json.Linq.JArray
                ? ((Newtonsoft.Json.Linq.JArray)assigned).Select(i => (int)i).ToList() : new List<int>();
            if (!ids.Remove(user))
                throw new COMException("The assignment is not assigned to the user.", Vault.AccessDenied);
            ObjectVersionData next = version.Copy(version.Version + 1);
            next.Properties[(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefAssignedTo] = new Newtonsoft.Json.Linq.JArray(ids);
            object completed;
            next.Properties[45] = new Newtonsoft.Json.Linq.JArray((version.Properties.TryGetValue(45, out completed) && completed is Newtonsoft.Json.Linq.JArray ? ((Newtonsoft.Json.Linq.JArray)completed).Select(i => (int)i) : new int[0]).Concat(new[] { user }));
            data.Versions.Add(next);
            return vault.ObjectOperations.GetObjectVersionAndProperties(new ObjVer { Type = objVer.Type, ID = objVer.ID });
        }

        /// <summary>The permissions that the property values give: those of the class's named list, else none (everyone).</summary>
        public AccessControlList GenerateAutomaticPermissionsFromPropertyValues(PropertyValues propertyValues)
        {
            // This stub ignores the property values and always returns an empty list, unlike the
            // COM API, which works out the automatic permissions from the values given.
            return new AccessControlList();
        }
    }

    public partial class VaultObjectFileOperations
    {
        private readonly Vault vault;
        internal VaultObjectFileOperations(Vault vault) { this.vault = vault; }

        private readonly static Dictionary<int, List<byte>> uploads = new Dictionary<int, List<byte>>();

        public ObjectFiles GetFiles(ObjVer objVer) { return vault.ObjectOperations.GetObjectInfo(objVer, false).Files; }

        public ObjID GetObjIDOfFile(int fileID)
        {
            ObjectData data = vault.Data.Objects.FirstOrDefault(o => o.Versions.Any(v => v.Files.Any(f => f.ID == fileID)));
            if (data == null)
                throw new COMException("Not found: file " + fileID + ".", Vault.NotFound);
            return new ObjID { Type = data.Type, ID = data.ID };
        }

        private ObjectVersionData CheckedOut(ObjVer objVer)
        {
            ObjectData data = vault.GetObjectData(objVer.Type, objVer.ID);
            if (data.CheckedOutTo != vault.CurrentLoggedInUserID)
                throw new COMException("The object must be checked out to the user before its files can be changed.", Vault.Failed);
            return data.Versions.Last();
        }

        /// <summary>Adds an empty file to the checked-out object; returns the new file's identity.</summary>
        public FileVer AddEmptyFile(ObjVer objVer, string title, string extension)
        {
            var file = new FileData { ID = vault.Data.NextFileID(), Version = 1, Title = title, Extension = extension, Bytes = new byte[0] };
            CheckedOut(objVer).Files.Add(file);
            return new FileVer { ID = file.ID, Version = file.Version };
        }

        public ObjectVersion RemoveFile(ObjVer objVer, FileVer fileVer)
        {
            if (CheckedOut(objVer).Files.RemoveAll(f => f.ID == fileVer.ID) == 0)
                throw new COMException("Not found: file " + fileVer.ID + ".", Vault.NotFound);
            return vault.ObjectOperations.GetObjectInfo(objVer, true);
        }

        public ObjectVersion RenameFile(ObjVer objVer, FileVer fileVer, string title, string extension, bool changeFileVersion)
        {
            FileData file = CheckedOut(objVer).Files.FirstOrDefault(f => f.ID == fileVer.ID);
            if (file == null)
                throw new COMException("Not found: file " + fileVer.ID + ".", Vault.NotFound);
            file.Title = title;
            file.Extension = extension;
            if (changeFileVersion)
                file.Version++;
            return vault.ObjectOperations.GetObjectInfo(objVer, true);
        }

        public int UploadFileBlockBegin()
        {
            lock (uploads)
            {
                int id = uploads.Count + 1;
                uploads[id] = new List<byte>();
                return id;
            }
        }

        public void UploadFileBlock(int uploadID, int blockSize, long offset, byte[] block)
        {
            // The offset is ignored in this stub, unlike the COM API, which places each block at
            // its offset; here blocks are appended in the order of the calls, so blocks sent out
            // of order end up out of order.
            lock (uploads)
                uploads[uploadID].AddRange(block.Take(blockSize));
        }

        public ObjectVersion UploadFileCommitEx(int uploadID, ObjID objID, FileVer fileVer, long size)
        {
            byte[] bytes;
            lock (uploads)
            {
                bytes = uploads[uploadID].ToArray();
                uploads.Remove(uploadID);
            }
            return Replace(objID, fileVer, bytes);
        }

        public ObjectVersion UploadFileEx(ObjID objID, FileVer fileVer, string sourcePath)
        {
            return Replace(objID, fileVer, System.IO.File.ReadAllBytes(sourcePath));
        }

        private ObjectVersion Replace(ObjID objID, FileVer fileVer, byte[] bytes)
        {
            var objVer = new ObjVer { Type = objID.Type, ID = objID.ID };
            FileData file = CheckedOut(objVer).Files.FirstOrDefault(f => f.ID == fileVer.ID);
            if (file == null)
                throw new COMException("Not found: file " + fileVer.ID + ".", Vault.NotFound);
            file.Bytes = bytes;
            file.Version++;
            return vault.ObjectOperations.GetObjectInfo(objVer, true);
        }

        public FileDownloadSession DownloadFileInBlocks_Begin(int fileID, int fileVersion)
        {
            FileData file = vault.Data.Objects.SelectMany(o => o.Versions).SelectMany(v => v.Files).LastOrDefault(f => f.ID == fileID && (fileVersion == -1 || f.Version == fileVersion));
            if (file == null)
                throw new COMException("Not found: file " + fileID + ".", Vault.NotFound);
            lock (uploads)
            {
                int id = -(uploads.Count + 1);
                uploads[id] = new List<byte>(file.Bytes);
                return new FileDownloadSession { DownloadID = id, FileSize = file.Bytes.Length };
            }
        }

        public FileDownloadSession DownloadFileInBlocks_BeginEx2(ObjID objID, FileVer fileVer)
        {
            vault.GetObjectData(objID.Type, objID.ID);
            return DownloadFileInBlocks_Begin(fileVer.ID, fileVer.Version);
        }

        public byte[] DownloadFileInBlocks_ReadBlock(int downloadID, int blockSize, long offset)
        {
            lock (uploads)
                return uploads[downloadID].Skip((int)offset).Take(blockSize).ToArray();
        }
    }

    public partial class VaultObjectSearchOperations
    {
        private readonly Vault vault;
        internal VaultObjectSearchOperations(Vault vault) { this.vault = vault; }

        public ObjectSearchResults SearchForObjectsByCondition(SearchCondition condition, bool sortResults)
        {
            var conditions = new SearchConditions();
            conditions.Add(-1, condition);
            return SearchForObjectsByConditionsEx(conditions, MFSearchFlags.MFSearchFlagNone, sortResults, 0, 0);
        }

        public ObjectSearchResults SearchForObjectsByConditions(SearchConditions conditions, MFSearchFlags flags, bool sortResults)
        {
            return SearchForObjectsByConditionsEx(conditions, flags, sortResults, 0, 0);
        }

        /// <summary>The latest versions of the objects that meet every condition (a limit of 0 is none).</summary>
        public ObjectSearchResults SearchForObjectsByConditionsEx(SearchConditions conditions, MFSearchFlags flags, bool sortResults, int maxResults, int timeoutSeconds)
        {
            // In this stub the search flags and timeoutSeconds have no effect, unlike the COM API,
            // which applies them; a long search here is never cut off.
            vault.CheckLoggedIn();
            var results = new ObjectSearchResults();
            bool deletedAsked = conditions.Any(c => c.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && c.Expression.DataStatusValueType == MFStatusType.MFStatusTypeDeleted);
            foreach (ObjectData data in vault.Data.Objects)
            {
                ObjectVersionData version = data.Versions.Last();
                if ((!deletedAsked && data.Deleted) || !conditions.All(c => SearchMatch.Meets(c, data, version)))
                    continue;
                if (maxResults > 0 && results.Count == maxResults)
                {
                    results.MoreResults = true;
                    break;
                }
                results.Add(-1, vault.ToObjectVersion(data, version));
            }
            if (sortResults)
                results.Items.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
            return results;
        }
    }

    public partial class ObjectSearchResults
    {
        /// <summary>Without a full-text index every hit scores the same: keeps the order by title.</summary>
        public void SortByScore(bool descending)
        {
            Items.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase) * (descending ? -1 : 1));
        }
    }

    /// <summary>Whether an object version meets a search condition.</summary>
    internal static class SearchMatch
    {
        public static bool Meets(SearchCondition condition, ObjectData data, ObjectVersionData version)
        {
            object actual;
            Expression expression = condition.Expression;
            switch (expression.Type)
            {
                case MFExpressionType.MFExpressionTypeStatusValue:
                    switch (expression.DataStatusValueType)
                    {
                        case MFStatusType.MFStatusTypeObjectTypeID: actual = data.Type; break;
                        case MFStatusType.MFStatusTypeObjectID: actual = data.ID; break;
                        case MFStatusType.MFStatusTypeDeleted: actual = data.Deleted; break;
                        default: return true;
                    }
                    break;
                case MFExpressionType.MFExpressionTypeValueListItem:
                    version.Properties.TryGetValue(7, out actual);
                    break;
                case MFExpressionType.MFExpressionTypePropertyValue:
                    version.Properties.TryGetValue(expression.DataPropertyValuePropertyDef, out actual);
                    break;
                case MFExpressionType.MFExpressionTypeAnyField:
                    actual = string.Join(" ", version.Properties.Values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
                    // This stub reads a file's raw bytes as UTF-8 text, unlike the server's
                    // full-text index, so text inside compressed formats such as .docx or .xlsx is
                    // not found.
                    if ((expression.DataAnyFieldFTSFlags & (int)MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData) != 0) // and the text of the files
                        actual += " " + string.Join(" ", version.Files.Select(f => System.Text.Encoding.UTF8.GetString(f.Bytes)));
                    break;
                default:
                    return true;
            }
            return Compare(condition.ConditionType, actual, Vault.Stored(condition.TypedValue));
        }

        private static bool Compare(MFConditionType type, object actual, object wanted)
        {
            string a = actual is Newtonsoft.Json.Linq.JArray ? string.Join(",", (Newtonsoft.Json.Linq.JArray)actual) : Convert.ToString(actual, CultureInfo.InvariantCulture) ?? "";
            string w = Convert.ToString(wanted is bool ? wanted.ToString() : wanted, CultureInfo.InvariantCulture) ?? "";
            if (actual is bool || wanted is bool)
            {
                a = a.ToLowerInvariant();
                w = w.ToLowerInvariant();
            }
            double x, y;
            int order = double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                ? x.CompareTo(y) : string.Compare(a, w, StringComparison.OrdinalIgnoreCase);
            switch (type)
            {
                case MFConditionType.MFConditionTypeEqual: return order == 0 || (actual is Newtonsoft.Json.Linq.JArray && a.Split(',').Contains(w));
                case MFConditionType.MFConditionTypeNotEqual: return order != 0;
                case MFConditionType.MFConditionTypeGreaterThan: return order > 0;
                case MFConditionType.MFConditionTypeGreaterThanOrEqual: return order >= 0;
                case MFConditionType.MFConditionTypeLessThan: return order < 0;
                case MFConditionType.MFConditionTypeLessThanOrEqual: return order <= 0;
                case MFConditionType.MFConditionTypeContains: return a.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
                case MFConditionType.MFConditionTypeNotContains: return a.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0;
                case MFConditionType.MFConditionTypeStartsWith: return a.StartsWith(w, StringComparison.OrdinalIgnoreCase);
                case MFConditionType.MFConditionTypeNotStartsWith: return !a.StartsWith(w, StringComparison.OrdinalIgnoreCase);
                case MFConditionType.MFConditionTypeMatchesWildcardPattern:
                case MFConditionType.MFConditionTypeNotMatchesWildcardPattern:
                    bool matches = System.Text.RegularExpressions.Regex.IsMatch(a, "^" + System.Text.RegularExpressions.Regex.Escape(w).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    return type == MFConditionType.MFConditionTypeMatchesWildcardPattern ? matches : !matches;
                default: return false;
            }
        }
    }
}
