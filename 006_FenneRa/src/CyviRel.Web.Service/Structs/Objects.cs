/*
 * Data types of the REST API, with conversions to and from the server API's COM objects.
 * Constructors that take a CyviRelAPI object copy its fields into plain properties for JSON. The
 * toMFType methods build API objects back; version 0, the JSON default, is sent on as -1.
 * TypedValue chooses between a single lookup, a lookup list and a plain value, and PropertyValue
 * wraps it. ObjectVersion, ExtendedObjectVersion, Results and FolderContentItems assemble the
 * listings that the service returns. View modes and search states are kept in the session under
 * fixed keys, and Union writes out just the value it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>An object version's identity.</summary>
    public class ObjVer
    {
        public ObjVer() { }

        public ObjVer(CyviRelAPI.ObjVer objVer)
        {
            Type = objVer.Type;
            ID = objVer.ID;
            Version = objVer.Version;
            ExternalRepositoryName = objVer.ExternalRepositoryName;
            ExternalRepositoryObjectID = objVer.ExternalRepositoryObjectID;
        }

        public int Type { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }
        public string ExternalRepositoryName { get; set; }
        public string ExternalRepositoryObjectID { get; set; }

        /// <summary>
        /// Round trip to the API type. The external repository fields are copied as given.
        /// </summary>
        public CyviRelAPI.ObjVer toMFType()
        {
            var objVer = new CyviRelAPI.ObjVer { ExternalRepositoryName = ExternalRepositoryName, ExternalRepositoryObjectID = ExternalRepositoryObjectID };
            // A Version of 0 becomes -1; other versions pass through. Example: {Type 0, ID 5,
            // Version 0} gives SetIDs(0, 5, -1), and Version 3 gives SetIDs(0, 5, 3).
            objVer.SetIDs(Type, ID, Version == 0 ? -1 : Version);
            return objVer;
        }
    }

    public class FileVer
    {
        public FileVer() { }
        public FileVer(CyviRelAPI.FileVer fileVer) { ID = fileVer.ID; Version = fileVer.Version; ExternalRepositoryFileID = fileVer.ExternalRepositoryFileID; ExternalRepositoryFileVersionID = fileVer.ExternalRepositoryFileVersionID; }

        public int ID { get; set; }
        public int Version { get; set; }
        public string ExternalRepositoryFileID { get; set; }
        public string ExternalRepositoryFileVersionID { get; set; }

        /// <summary>
        /// The same rule as in ObjVer: Version 0 is sent as -1, and any other version is sent as
        /// is.
        /// </summary>
        public CyviRelAPI.FileVer toMFType() { return new CyviRelAPI.FileVer { ID = ID, Version = Version == 0 ? -1 : Version, ExternalRepositoryFileID = ExternalRepositoryFileID, ExternalRepositoryFileVersionID = ExternalRepositoryFileVersionID }; }
    }

    public class ObjectFile
    {
        public ObjectFile() { }

        public ObjectFile(CyviRelAPI.ObjectFile file)
        {
            ID = file.ID;
            Version = file.Version;
            // Name comes from the API's Title, and Size from LogicalSize.
            Name = file.Title;
            Extension = file.Extension;
            Size = file.LogicalSize;
            LastModified = file.LastModifiedUtc;
            ExternalRepositoryFileID = file.ExternalRepositoryFileID;
            ExternalRepositoryFileVersionID = file.ExternalRepositoryFileVersionID;
        }

        public int ID { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string ExternalRepositoryFileID { get; set; }
        public string ExternalRepositoryFileVersionID { get; set; }
        /// <summary>
        /// Built anew on each read and left out of the JSON. Version is copied unchanged here; 0
        /// becomes -1 only when toMFType is called.
        /// </summary>
        [JsonIgnore]
        public FileVer FileVer { get { return new FileVer { ID = ID, Version = Version, ExternalRepositoryFileID = ExternalRepositoryFileID, ExternalRepositoryFileVersionID = ExternalRepositoryFileVersionID }; } }
    }

    /// <summary>An object version as the REST API returns it.</summary>
    public class ObjectVersion
    {
        public ObjectVersion() { }

        public ObjectVersion(CyviRelAPI.ObjectVersion version)
        {
            ObjVer = new ObjVer(version.ObjVer);
            Title = version.Title;
            Class = version.Class;
            Deleted = version.Deleted;
            SingleFile = version.SingleFile;
            LastModifiedUtc = version.LastModifiedUtc;
            // Checked out to this user gives CheckedOutToCurrentUser, checked out to anyone else
            // gives CheckedOut, and not checked out gives CheckedIn.
            ObjectCheckoutState = version.ObjectCheckedOut ? (version.ObjectCheckedOutToThisUser ? MFCheckOutStatus.CheckedOutToCurrentUser : MFCheckOutStatus.CheckedOut) : MFCheckOutStatus.CheckedIn;
            CheckedOutTo = version.CheckedOutTo;
            // Each file of the version is converted, so the array has one entry per file.
            Files = version.Files.Select(f => new ObjectFile(f)).ToArray();
            VisibleAfterOperation = version.VisibleAfterOperation;
            ObjectCheckedOut = version.ObjectCheckedOut;
            CheckedOutToUserName = version.CheckedOutToUserName;
            CheckedOutAtUtc = version.CheckedOutAtUtc;
            CreatedUtc = version.CreatedUtc;
            // The numeric ID as text, for example 42 becomes "42".
            DisplayID = version.ObjVer.ID.ToString();
        }

        public bool ObjectCheckedOut { get; set; }
        public string CheckedOutToUserName { get; set; }
        public DateTime CheckedOutAtUtc { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string DisplayID { get; set; }

        public ObjVer ObjVer { get; set; }
        public string Title { get; set; }
        public int Class { get; set; }
        public bool Deleted { get; set; }
        public bool SingleFile { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public MFCheckOutStatus ObjectCheckoutState { get; set; }
        public int CheckedOutTo { get; set; }
        public ObjectFile[] Files { get; set; }
        public bool VisibleAfterOperation { get; set; }

        /// <summary>
        /// Converts each version in order and builds the list right away.
        /// </summary>
        public static List<ObjectVersion> ParseVersions(IEnumerable<CyviRelAPI.ObjectVersion> versions)
        {
            return versions.Select(v => new ObjectVersion(v)).ToList();
        }
    }

    /// <summary>An object version with the extensions that the "include" parameter asks for (properties, permissions).</summary>
    public class ExtendedObjectVersion : ObjectVersion
    {
        public ExtendedObjectVersion() { }

        public ExtendedObjectVersion(CyviRelAPI.ObjectVersion version, CyviRelAPI.PropertyValues properties, string include, MivaLia.LogicContext context) : base(version)
        {
            // Properties stays null when none are given, so the JSON then carries null.
            if (properties != null)
                Properties = PropertyValue.ParseProperties(properties, context);
        }

        public PropertyValue[] Properties { get; set; }

        /// <summary>The names of posted files that the object already had (UploadFrame.aspx reports them).</summary>
        public string[] DuplicateFilesUploadFailed { get; set; } = new string[0];

        /// <summary>The version with its properties; those not given are read from the server when "properties" is included.</summary>
        public static ExtendedObjectVersion CreateAndFillMissingExtensionsFromServer(CyviRelAPI.ObjectVersion version, CyviRelAPI.PropertyValues properties, string include, MivaLia.LogicContext context)
        {
            // Looks for "properties" among the comma-separated entries, trimmed and ignoring case.
            // Example: "files, Properties" splits into "files" and " Properties", and the second
            // one matches. A null include never matches.
            bool wanted = (include ?? "").Split(',').Any(i => i.Trim().Equals("properties", StringComparison.OrdinalIgnoreCase));
            // The server is asked for properties only when they are wanted and the caller did not
            // pass them.
            if (properties == null && wanted)
                properties = context.Vault.ObjectPropertyOperations.GetProperties(version.ObjVer);
            // When properties are not wanted, properties that were passed in are dropped, and
            // Properties stays null.
            return new ExtendedObjectVersion(version, wanted ? properties : null, include, context);
        }

        public static ExtendedObjectVersion CreateAndFillMissingExtensionsFromServer(CyviRelAPI.ObjectVersionAndProperties versionAndProperties, string include, MivaLia.LogicContext context)
        {
            // Splits the pair and passes both parts to the overload above.
            return CreateAndFillMissingExtensionsFromServer(versionAndProperties.VersionData, versionAndProperties.Properties, include, context);
        }
    }

    public class Lookup
    {
        public Lookup() { }

        public Lookup(CyviRelAPI.Lookup lookup)
        {
            Item = lookup.Item;
            Version = lookup.Version;
            DisplayValue = lookup.DisplayValue;
            Deleted = lookup.Deleted;
            ExternalRepositoryName = lookup.ExternalRepositoryName;
            ExternalRepositoryObjectID = lookup.ExternalRepositoryObjectID;
        }

        public int Item { get; set; }
        /// <summary>
        /// Defaults to -1 when the JSON omits it. ObjVer does this differently: it keeps 0 and maps
        /// it only in toMFType.
        /// </summary>
        public int Version { get; set; } = -1;
        public string DisplayValue { get; set; }
        public bool Deleted { get; set; }
        public string ExternalRepositoryName { get; set; }
        public string ExternalRepositoryObjectID { get; set; }

        public CyviRelAPI.Lookup toMFType()
        {
            return new CyviRelAPI.LookupClass { Item = Item, Version = Version, DisplayValue = DisplayValue, ExternalRepositoryName = ExternalRepositoryName, ExternalRepositoryObjectID = ExternalRepositoryObjectID };
        }
    }

    public class TypedValue
    {
        public TypedValue() { }

        public TypedValue(CyviRelAPI.TypedValue value)
        {
            DataType = value.DataType;
            // HasValue is false exactly when the server value is NULL.
            HasValue = !value.IsNULL();
            DisplayValue = value.DisplayValue;
            // Checks a single lookup first, then a lookup list, then a plain value. For lookups
            // Value stays null, and a NULL plain value leaves it null as well.
            if (value.Value is CyviRelAPI.Lookup)
                Lookup = new Lookup((CyviRelAPI.Lookup)value.Value);
            else if (value.Value is CyviRelAPI.Lookups)
                Lookups = ((CyviRelAPI.Lookups)value.Value).Select(l => new Lookup(l)).ToArray();
            else if (HasValue)
                Value = value.Value;
        }

        public CyviRelAPI.MFDataType DataType { get; set; }
        public bool HasValue { get; set; }
        public object Value { get; set; }
        public string DisplayValue { get; set; }
        public Lookup Lookup { get; set; }
        public Lookup[] Lookups { get; set; }

        public CyviRelAPI.TypedValue toMFType()
        {
            var value = new CyviRelAPI.TypedValueClass();
            // Sends NULL only when nothing at all was given. A value whose HasValue is false but
            // whose Value is set still goes on to SetValue. A lookup type without Lookup also
            // falls through to SetValue, and a JValue from JSON is first unwrapped to its CLR
            // value.
            if (!HasValue && Value == null && Lookup == null && Lookups == null)
                value.SetValueToNULL(DataType);
            else if (DataType == CyviRelAPI.MFDataType.MFDatatypeLookup && Lookup != null)
                value.SetValueToLookup(Lookup.toMFType());
            else if (DataType == CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup)
            {
                // A null Lookups gives an empty multi-select value; otherwise each lookup is
                // appended with index -1, in order.
                var lookups = new CyviRelAPI.LookupsClass();
                foreach (Lookup lookup in Lookups ?? new Lookup[0])
                    lookups.Add(-1, lookup.toMFType());
                value.SetValueToMultiSelectLookup(lookups);
            }
            else
                value.SetValue(DataType, Value is Newtonsoft.Json.Linq.JValue ? ((Newtonsoft.Json.Linq.JValue)Value).Value : Value);
            return value;
        }
    }

    public class PropertyValue
    {
        public PropertyValue() { }

        public PropertyValue(CyviRelAPI.PropertyValue value)
        {
            PropertyDef = value.PropertyDef;
            TypedValue = new TypedValue(value.TypedValue);
        }

        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; }

        public CyviRelAPI.PropertyValue toMFType()
        {
            // A missing TypedValue becomes a default TypedValue, so the property is sent as NULL
            // with the default data type.
            return new CyviRelAPI.PropertyValueClass { PropertyDef = PropertyDef, TypedValue = (TypedValue ?? new TypedValue()).toMFType() };
        }

        public static PropertyValue[] ParseProperties(CyviRelAPI.PropertyValues values)
        {
            return values.Select(v => new PropertyValue(v)).ToArray();
        }

        public static PropertyValue[] ParseProperties(CyviRelAPI.PropertyValues values, MivaLia.LogicContext context)
        {
            return ParseProperties(values);
        }

        /// <summary>
        /// Converts display-form properties the same way, one PropertyValue each, in order.
        /// </summary>
        public static PropertyValue[] ParseProperties(CyviRelAPI.PropertyValuesForDisplay values)
        {
            return values.Select(v => new PropertyValue(v)).ToArray();
        }

        /// <summary>
        /// Builds a new API collection and appends each value with index -1, keeping the input
        /// order.
        /// </summary>
        public static CyviRelAPI.PropertyValues ParseProperties(IEnumerable<PropertyValue> values)
        {
            var result = new CyviRelAPI.PropertyValuesClass();
            foreach (PropertyValue value in values)
                result.Add(-1, value.toMFType());
            return result;
        }
    }

    public class ObjectVersionAndProperties
    {
        public ObjectVersionAndProperties() { }

        public ObjectVersionAndProperties(CyviRelAPI.ObjectVersionAndProperties value)
        {
            ObjectVersion = new ObjectVersion(value.VersionData);
            // The properties are copied in full, without the "include" check that
            // ExtendedObjectVersion uses.
            Properties = PropertyValue.ParseProperties(value.Properties);
        }

        public ObjectVersion ObjectVersion { get; set; }
        public PropertyValue[] Properties { get; set; }
    }

    public class PropertyDef
    {
        public PropertyDef() { }

        public PropertyDef(CyviRelAPI.PropertyDef def, MivaLia.LogicContext context)
        {
            ID = def.ID;
            Name = def.Name;
            DataType = def.DataType;
            ValueList = def.ValueList;
            // Only the read and edit permissions are copied.
            Permissions = new PropertyDefPermissions { CanRead = def.Permissions.CanRead, CanEdit = def.Permissions.CanEdit };
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public CyviRelAPI.MFDataType DataType { get; set; }
        public int ValueList { get; set; }
        public PropertyDefPermissions Permissions { get; set; }
    }

    public class PropertyDefPermissions
    {
        public bool CanRead { get; set; }
        public bool CanEdit { get; set; }
    }

    public class ObjType
    {
        public ObjType() { }

        public ObjType(CyviRelAPI.ObjectType type, CyviRelAPI.SessionInfo session)
        {
            ID = type.ID;
            // Name holds the singular form and NamePlural the plural.
            Name = type.NameSingular;
            NamePlural = type.NamePlural;
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public string NamePlural { get; set; }
    }

    public class ObjectClass
    {
        public ObjectClass() { }

        public ObjectClass(CyviRelAPI.ObjectClass objectClass, CyviRelAPI.Vault vault)
        {
            ID = objectClass.ID;
            Name = objectClass.Name;
            NamePropertyDef = objectClass.NamePropertyDef;
            // Kept for server-side use; the JsonIgnore attribute keeps it out of responses.
            AssignmentClassInfo = objectClass.AssignmentClassInfo;
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public int NamePropertyDef { get; set; }
        [JsonIgnore]
        public CyviRelAPI.AssignmentClassInfo AssignmentClassInfo { get; set; }
    }

    public class VersionComment
    {
        public VersionComment() { }

        public VersionComment(CyviRelAPI.VersionComment comment)
        {
            ObjVer = new ObjVer(comment.ObjVer);
            // A version without a comment gives Comment null.
            Comment = comment.VersionComment == null ? null : new PropertyValue(comment.VersionComment);
        }

        public ObjVer ObjVer { get; set; }
        public PropertyValue Comment { get; set; }
    }

    public class NamedACL
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsNamedACL { get; set; }
    }

    public class ObjectVersionPermissions
    {
        public ObjVer ObjVer { get; set; }
        public NamedACL NamedACL { get; set; }
    }

    public class EffectivePermissions
    {
        public ObjVer ObjVer { get; set; }
        public bool Read { get; set; }
        public bool Edit { get; set; }
        public bool Delete { get; set; }
        public bool ChangePermissions { get; set; }
    }

    public class IconClue
    {
        public int PropertyDef { get; set; }
        public string Icon { get; set; }
    }

    public class PropertiesWithIconClues
    {
        public PropertiesWithIconClues() { }

        public PropertiesWithIconClues(PropertyValue[] properties, IconClue[] iconClues, object objectIconClue)
        {
            Properties = properties;
            IconClues = iconClues;
            ObjectIconClue = objectIconClue;
        }

        public PropertyValue[] Properties { get; set; }
        public IconClue[] IconClues { get; set; }
        public object ObjectIconClue { get; set; }
    }

    /// <summary>A result that is one of two types; the REST body is the value itself.</summary>
    public class Union
    {
        public object Value { get; protected set; }
        /// <summary>
        /// Without a value this reports object, so callers never get a null type.
        /// </summary>
        public Type ValueType { get { return Value == null ? typeof(object) : Value.GetType(); } }
    }

    /// <summary>
    /// The attribute makes every Union&lt;T1, T2&gt; go through UnionConverter when written.
    /// </summary>
    [JsonConverter(typeof(UnionConverter))]
    public class Union<T1, T2> : Union
    {
        public Union(T1 value) { Value = value; }
        public Union(T2 value) { Value = value; }
    }

    internal class UnionConverter : JsonConverter
    {
        /// <summary>
        /// Applies to Union and every type derived from it.
        /// </summary>
        public override bool CanConvert(Type objectType) { return typeof(Union).IsAssignableFrom(objectType); }
        /// <summary>
        /// Write-only. With CanRead false, Json.NET does not call ReadJson, which throws if
        /// reached.
        /// </summary>
        public override bool CanRead { get { return false; } }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) { throw new NotSupportedException(); }
        /// <summary>
        /// Writes the inner value with no wrapper. Example: a Union&lt;ObjectVersion, string&gt;
        /// holding "x" is written as "x".
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { serializer.Serialize(writer, ((Union)value).Value); }
    }

    /// <summary>A list of results and whether there are more.</summary>
    public class Results<T>
    {
        public Results() { }

        public Results(IEnumerable<T> items, bool moreResults)
        {
            // The items are turned into an array at once, so a lazy query runs here, only once.
            Items = items.ToArray();
            MoreResults = moreResults;
        }

        public Results(IEnumerable<CyviRelAPI.ObjectVersion> versions, bool moreResults)
        {
            // Each version is cast through object, so T must be ObjectVersion or a type it casts
            // to by reference, such as object. Otherwise the cast throws at the first item.
            Items = versions.Select(v => (T)(object)new ObjectVersion(v)).ToArray();
            MoreResults = moreResults;
        }

        public T[] Items { get; set; }
        public bool MoreResults { get; set; }

        /// <summary>Orders object versions by the text of a property's value.</summary>
        public void SortByProperty(int propertyDef, MivaLia.LogicContext context)
        {
            // Any T other than ObjectVersion leaves the items in their order.
            if (typeof(T) != typeof(ObjectVersion))
                return;
            Items = Items.OrderBy(i =>
            {
                // OrderBy computes each key once, so this makes one server read of properties per
                // item.
                var values = context.Vault.ObjectPropertyOperations.GetProperties(((ObjectVersion)(object)i).ObjVer.toMFType());
                var value = values.SearchForProperty(propertyDef);
                // An object without the property sorts as "" and comes first. Text is compared by
                // the current culture, ignoring case.
                return value == null ? "" : value.GetValueAsLocalizedText();
            }, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
    }

    public class SharedLinkInfo
    {
        public SharedLinkInfo() { }

        public SharedLinkInfo(CyviRelAPI.SharedLinkInfo info)
        {
            AccessKey = info.AccessKey;
            ObjVer = new ObjVer(info.ObjVer);
            FileVer = info.FileVer == null ? null : new FileVer(info.FileVer);
            CreatedByUser = info.CreatedByUser;
            // Only year, month and day are kept, so the time of day is dropped. A missing
            // expiration stays null.
            ExpirationTime = info.ExpirationTime == null ? (DateTime?)null : new DateTime((int)info.ExpirationTime.Year, (int)info.ExpirationTime.Month, (int)info.ExpirationTime.Day);
        }

        public string AccessKey { get; set; }
        public ObjVer ObjVer { get; set; }
        public FileVer FileVer { get; set; }
        public int CreatedByUser { get; set; }
        public string CreatedByUserName { get; set; }
        public DateTime? ExpirationTime { get; set; }
        public CyviRelAPI.ObjectVersion objectVersion { get; set; }

        public CyviRelAPI.SharedLinkInfo toMFType()
        {
            // CreatedByUser and CreatedByUserName are not sent back; only the key, the object, the
            // file and the expiration are.
            return new CyviRelAPI.SharedLinkInfoClass
            {
                AccessKey = AccessKey, ObjVer = ObjVer.toMFType(), FileVer = FileVer == null ? null : FileVer.toMFType(),
                ExpirationTime = PRIVITOR.Utils.Helper.DateTimeToTimestamp(ExpirationTime)
            };
        }
    }

    public class SharedFileInfo
    {
        public SharedFileInfo() { }

        public SharedFileInfo(CyviRelAPI.SharedLinkPublicInfo info)
        {
            Title = info.Title;
            Extension = info.Extension;
            // Size is the file's logical size.
            Size = info.LogicalSize;
            ChangeTimeUtc = info.ChangeTimeUtc;
        }

        public string Title { get; set; }
        public string Extension { get; set; }
        public long Size { get; set; }
        public DateTime ChangeTimeUtc { get; set; }
    }

    public class UploadInfo
    {
        public int? UploadID { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
        public long? Size { get; set; }
    }

    public class SourceObjectFile
    {
        public string Title { get; set; }
        public string Extension { get; set; }
        public Input.ObjVerOrFileVer ObjOrFileVer { get; set; }
    }

    public class PropertyValueSuggestion
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; }
        public double Confidence { get; set; }

        public static IEnumerable<PropertyValueSuggestion> ParseSuggestions(CyviRelAPI.PropertyValueSuggestions suggestions)
        {
            return suggestions.Select(s => new PropertyValueSuggestion { PropertyDef = s.PropertyDef, TypedValue = new TypedValue(s.TypedValue), Confidence = s.Confidence });
        }
    }

    /// <summary>A template-selector entry.</summary>
    public class ObjectTemplateSelectorItem
    {
        public ObjectTemplateSelectorItemType Type { get; set; }
        public ObjectVersion ObjectVersion { get; set; }
    }

    /// <summary>A path segment of a view listing.</summary>
    public class FolderDef
    {
        public FolderDef() { }

        public FolderDef(CyviRelAPI.FolderDef def)
        {
            Type = def.FolderDefType;
            View = def.View;
        }

        /// <summary>
        /// The view ID arrives as a long and is narrowed to int.
        /// </summary>
        public FolderDef(CyviRelAPI.MFFolderDefType type, long view)
        {
            Type = type;
            View = (int)view;
        }

        public CyviRelAPI.MFFolderDefType Type { get; set; }
        public int View { get; set; }
    }

    /// <summary>A view as the REST API returns it.</summary>
    public class View
    {
        public View() { }

        public View(CyviRelAPI.View view)
        {
            ID = view.ID;
            Name = view.Name;
            Common = view.Common;
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public bool Common { get; set; }
        /// <summary>The path that a new view searches in.</summary>
        public string SearchIn { get; set; }
    }

    /// <summary>How a listing is shown: grouping and sorting.</summary>
    public class ViewModeInfo
    {
        /// <summary>
        /// By default both flags are set: group objects by type, and group views and folders.
        /// </summary>
        public GroupingInfo DisplayMode { get; set; } = GroupingInfo.GroupingInfoGroupObjectsByObjectType | GroupingInfo.GroupingInfoGroupViewsAndFolders;

        /// <summary>The view mode stored in the session for a path, or the default.</summary>
        public static ViewModeInfo UnserializeViewMode(MivaLia.LogicContext context, string path)
        {
            // Reads the key "ViewMode:" + path. A missing entry, or one of another type, gives a
            // new default mode, which is not stored.
            return context.Session["ViewMode:" + path] as ViewModeInfo ?? new ViewModeInfo();
        }
    }

    /// <summary>The contents of a folder: items, where they are and how they are shown.</summary>
    public class FolderContentItems
    {
        public FolderContentItems() { }

        public FolderContentItems(IEnumerable<ObjectVersion> versions, string path, bool moreResults, string viewPath, ViewModeInfo viewMode, PRIVITOR.Utils.FolderUIState uiState, object unused = null)
        {
            // Every entry becomes an object-version item; views cannot appear in this form.
            Items = versions.Select(v => new FolderContentItem { FolderContentItemType = CyviRelAPI.MFFolderContentItemType.MFFolderContentItemTypeObjectVersion, ObjectVersion = v }).ToArray();
            Path = path;
            MoreResults = moreResults;
            ViewPath = viewPath;
            ViewMode = viewMode;
            UIState = uiState;
        }

        public FolderContentItems(CyviRelAPI.ObjectSearchResults results, CyviRelAPI.Expression expression, string path, string savedViewId, ViewModeInfo viewMode, int limit,
            string savedViewParent, PRIVITOR.Utils.FolderUIState uiState, IEnumerable<FolderDef> resultPath)
            : this(ObjectVersion.ParseVersions(results), path, results.MoreResults, path, viewMode, uiState)
        {
            Limit = limit;
            SavedViewId = savedViewId;
            // A null resultPath leaves PathDefs null, not empty.
            Path2 = resultPath == null ? null : resultPath.ToArray();
        }

        public FolderContentItems(MivaLia.LogicContext context, CyviRelAPI.FolderContentItems items, CyviRelAPI.Expression expression, string path, string savedViewId, ViewModeInfo viewMode,
            int limit, string savedViewParent, PRIVITOR.Utils.FolderUIState uiState, bool a, bool b, IEnumerable<FolderDef> resultPath, bool c)
        {
            // Each entry is converted, and its ObjectVersion and View are set only when the server
            // item has them.
            Items = items.Select(i => new FolderContentItem
            {
                FolderContentItemType = i.FolderContentItemType,
                ObjectVersion = i.ObjectVersion == null ? null : new ObjectVersion(i.ObjectVersion),
                View = i.View == null ? null : new View(i.View)
            }).ToArray();
            Path = path;
            // Unlike the other constructors, ViewPath is not set here.
            MoreResults = items.MoreResults;
            ViewMode = viewMode;
            UIState = uiState;
            Limit = limit;
            SavedViewId = savedViewId;
            Path2 = resultPath == null ? null : resultPath.ToArray();
        }

        public FolderContentItem[] Items { get; set; }
        public string Path { get; set; }
        public string ViewPath { get; set; }
        public bool MoreResults { get; set; }
        public ViewModeInfo ViewMode { get; set; }
        public PRIVITOR.Utils.FolderUIState UIState { get; set; }
        public int Limit { get; set; }
        public string SavedViewId { get; set; }
        /// <summary>
        /// Written to JSON as "PathDefs".
        /// </summary>
        [JsonProperty("PathDefs")]
        public FolderDef[] Path2 { get; set; }
    }

    public class FolderContentItem
    {
        public CyviRelAPI.MFFolderContentItemType FolderContentItemType { get; set; }
        public ObjectVersion ObjectVersion { get; set; }
        public View View { get; set; }
    }

    /// <summary>The search states of the session's listings, stored in the session.</summary>
    public class SearchInfo
    {
        public string Path { get; set; }
        public string Query { get; set; }

        public static object UnserializeSearchInfos(MivaLia.LogicContext context)
        {
            // Without a stored list this returns a new empty list without storing it.
            return context.Session["SearchInfos"] as List<SearchInfo> ?? new List<SearchInfo>();
        }

        public static void SerializeSearchInfos(MivaLia.LogicContext context, SearchInfo info)
        {
            var infos = context.Session["SearchInfos"] as List<SearchInfo> ?? new List<SearchInfo>();
            // Entries with the same Path are removed before the new one is appended. Through this
            // method each path keeps at most one entry, the most recent at the end.
            infos.RemoveAll(i => i.Path == info.Path);
            infos.Add(info);
            // Written back, because a list created above would otherwise not be kept in the
            // session.
            context.Session["SearchInfos"] = infos;
        }
    }

    /// <summary>An assignment's completion (or rejection) with the comment and the e-signature answers.</summary>
    public class AssignmentState
    {
        public bool Value { get; set; }
        public string Comment { get; set; }
        public Input.Authentication Authentication { get; set; }
        public List<CyviRelAPIJSON.ESignResponse> ESignResponses { get; set; }
    }
}

namespace CyviRel.Web.Service.Structs.CyviRelAPIJSON
{
    /// <summary>A state transition as the server's JSON API lists it.</summary>
    public class CMFStateTransitionBasic
    {
        public int id;
        public string name;
        public int fromState;
        public int toState;
        public bool selectable;
    }

    /// <summary>An answer to an e-signing prompt.</summary>
    public class ESignResponse
    {
        public int signatureProofSessionId;
        public string reason;
        public string meaning;

        /// <summary>
        /// Json.NET writes public fields under their declared names, so the text holds
        /// signatureProofSessionId, reason and meaning.
        /// </summary>
        public string ToJSONString() { return JsonConvert.SerializeObject(this); }
    }

    /// <summary>Receives the server's requests during an operation (the e-signing prompt) and carries the answers back.</summary>
    public class ServerDataPushSink
    {
        public string Request { get; set; }
        /// <summary>
        /// Each list is created once per sink. The getter-only properties let callers add entries
        /// but not replace the list.
        /// </summary>
        public List<string> Responses { get; } = new List<string>();
        public List<CyviRelAPI.Vault> VaultClones { get; } = new List<CyviRelAPI.Vault>();
    }
}
