// Stand-in for the CyviRelAPI COM client (not shipped with these files): the value types and
// collections that the web service (006_FenneRa) uses. Plain classes, 1-based collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
    public partial class ObjID
    {
        public string ExternalRepositoryName { get; set; }
        public string ExternalRepositoryObjectID { get; set; }
    }

    public partial class ObjVer
    {
        public string ExternalRepositoryName { get; set; }
        public string ExternalRepositoryObjectID { get; set; }
        public ObjVerVersion VersionEx { get { return new ObjVerVersion { Type = Version == -1 ? MFObjVerVersionType.MFObjVerVersionTypeLatest : MFObjVerVersionType.MFObjVerVersionTypeSpecific, Version = Version }; } }
        public bool IsLatest() { return Version == -1; }
    }

    public partial class ObjVerVersion
    {
        public MFObjVerVersionType Type { get; set; }
        public int Version { get; set; }
        public string ExternalRepositoryVersionID { get; set; }
    }

    public partial class ObjVers : ComList<ObjVer> { }
    public partial class ObjVersClass : ObjVers { }
    public partial class IDs : ComList<int> { }
    public partial class IDsClass : IDs { }

    public partial class NamedValues
    {
        public object get_Value(string name) { return this[name]; }
        public void set_Value(string name, object value) { this[name] = value; }
    }

    public partial class PluginInfo
    {
        public NamedValues ConfigurationSource { get; set; }
    }

    public partial class Timestamp
    {
        public uint Year { get; set; }
        public uint Month { get; set; }
        public uint Day { get; set; }
        public uint Hour { get; set; }
        public uint Minute { get; set; }
        public uint Second { get; set; }
    }

    public partial class FileVer
    {
        public int ID { get; set; }
        public int Version { get; set; } = -1;
        public string ExternalRepositoryFileID { get; set; }
        public string ExternalRepositoryFileVersionID { get; set; }
    }

    public partial class ObjectFile
    {
        public int ID { get; set; }
        public int Version { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
        public long LogicalSize { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public string ExternalRepositoryFileID { get; set; }
        public string ExternalRepositoryFileVersionID { get; set; }
        public FileVer FileVer { get { return new FileVer { ID = ID, Version = Version, ExternalRepositoryFileID = ExternalRepositoryFileID, ExternalRepositoryFileVersionID = ExternalRepositoryFileVersionID }; } }
    }

    public partial class ObjectFiles : ComList<ObjectFile> { }

    public partial class SourceObjectFile
    {
        public string Title { get; set; }
        public string Extension { get; set; }
    }

    public partial class SourceObjectFiles : ComList<SourceObjectFile>
    {
        public void AddEmptyFile(string title, string extension) { Add(-1, new SourceObjectFile { Title = title, Extension = extension }); }
    }

    public partial class SourceObjectFilesClass : SourceObjectFiles { }

    public partial class Lookup
    {
        public int Item { get; set; }
        public int ObjectType { get; set; }
        public int Version { get; set; } = -1;
        public string DisplayValue { get; set; }
        public bool Deleted { get; set; }
        public string ExternalRepositoryName { get; set; }
        public string ExternalRepositoryObjectID { get; set; }
        public ObjVerVersion VersionEx { get; set; } = new ObjVerVersion { Type = MFObjVerVersionType.MFObjVerVersionTypeLatest, Version = -1 };
    }

    public partial class LookupClass : Lookup { }

    public partial class Lookups : ComList<Lookup>
    {
        /// <summary>The 1-based index of the lookup of an item, or -1.</summary>
        public int GetLookupIndexByItem(int item)
        {
            int index = Items.FindIndex(l => l.Item == item);
            return index < 0 ? -1 : index + 1;
        }
    }

    public partial class LookupsClass : Lookups { }

    public partial class TypedValue
    {
        public MFDataType DataType { get; set; }
        public object Value { get; set; } = DBNull.Value;
        public string DisplayValue { get; set; }
        public bool IsNULL() { return Value == null || Value == DBNull.Value; }
        public bool HasValue { get { return !IsNULL(); } set { if (!value) Value = DBNull.Value; } }
        public Lookup Lookup { get { return Value as Lookup ?? (Value as Lookups)?.FirstOrDefault(); } set { SetValueToLookup(value); } }
        public Lookups Lookups { get { return Value as Lookups; } }

        public void SetValue(MFDataType dataType, object value)
        {
            DataType = dataType;
            if (dataType == MFDataType.MFDatatypeLookup && value is int)
                value = new Lookup { Item = (int)value };
            Value = Converted(dataType, value) ?? DBNull.Value;
            DisplayValue = Value is Lookup ? ((Lookup)Value).DisplayValue : Convert.ToString(value); // a lookup shows the name that it carries
        }

        public void SetValueToLookup(Lookup lookup)
        {
            DataType = MFDataType.MFDatatypeLookup;
            Value = lookup;
            DisplayValue = lookup?.DisplayValue;
        }

        public void SetValueToMultiSelectLookup(Lookups lookups)
        {
            DataType = MFDataType.MFDatatypeMultiSelectLookup;
            Value = lookups;
            DisplayValue = lookups == null ? "" : string.Join("; ", lookups.Select(l => l.DisplayValue));
        }

        public void SetValueToNULL(MFDataType dataType) { DataType = dataType; Value = DBNull.Value; DisplayValue = ""; }

        public Lookup GetValueAsLookup() { return Lookup; }
        public int GetLookupID() { return Lookup == null ? -1 : Lookup.Item; }

        public Lookups GetValueAsLookups()
        {
            if (Value is Lookups)
                return (Lookups)Value;
            var lookups = new LookupsClass();
            if (Value is Lookup)
                lookups.Add(-1, (Lookup)Value);
            return lookups;
        }

        public string GetValueAsLocalizedText() { return DisplayValue ?? Convert.ToString(Value); }
        public TypedValue Clone() { return (TypedValue)MemberwiseClone(); }
    }

    public partial class TypedValueClass : TypedValue { }

    public partial class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValueClass();
        public string GetValueAsLocalizedText() { return TypedValue.GetValueAsLocalizedText(); }
        public TypedValue Value { get { return TypedValue; } set { TypedValue = value; } }
    }

    public partial class PropertyValueClass : PropertyValue { }

    public partial class PropertyValues : ComList<PropertyValue>
    {
        public PropertyValue SearchForProperty(int propertyDef) { return Items.FirstOrDefault(p => p.PropertyDef == propertyDef); }
        public int IndexOf(int propertyDef) { int i = Items.FindIndex(p => p.PropertyDef == propertyDef); return i < 0 ? -1 : i + 1; }
        public PropertyValues Clone() { var clone = new PropertyValuesClass(); clone.Items.AddRange(Items); return clone; }
    }

    public partial class PropertyValuesClass : PropertyValues { }
    public partial class PropertyValueForDisplay : PropertyValue { public string PropertyDefName { get; set; } }
    public partial class PropertyValuesForDisplay : ComList<PropertyValueForDisplay> { }
    public partial class PropertyValuesOfMultipleObjects : ComList<PropertyValues> { }
    public partial class PropertyValuesOfMultipleObjectsForDisplay : ComList<PropertyValuesForDisplay> { }

    public partial class ObjectVersion
    {
        public ObjVer ObjVer { get; set; } = new ObjVer();
        public string Title { get; set; }
        public int Class { get; set; }
        public bool Deleted { get; set; }
        public bool IsStub { get; set; }
        public bool SingleFile { get; set; }
        public ObjectFiles Files { get; set; } = new ObjectFiles();
        public DateTime LastModifiedUtc { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime CheckedOutAtUtc { get; set; }
        public int CheckedOutTo { get; set; }
        public string CheckedOutToUserName { get; set; }
        public int LatestCheckedInVersion { get; set; }
        public bool ObjectCheckedOut { get { return CheckedOutTo != 0; } }
        public bool ObjectCheckedOutToThisUser { get; set; }
        public bool ObjectCheckedOutToThisUserOnThisComputer { get { return ObjectCheckedOutToThisUser; } }
        public bool ThisVersionCheckedOut { get; set; }
        public bool ThisVersionLatestToThisUser { get; set; }
        public bool VisibleAfterOperation { get; set; } = true;
        public MFObjectFlags ObjectFlags { get; set; }
        public MFObjectCapabilityFlags ObjectCapabilityFlags { get; set; }
        public ObjectVersionAndProperties Properties { get; set; }
    }

    public partial class ObjectVersions : ComList<ObjectVersion>
    {
        public void Sort(IComparer comparer) { Items.Sort((a, b) => comparer.Compare(a, b)); }
    }

    public partial class ObjectVersionAndProperties
    {
        public ObjectVersion VersionData { get; set; }
        public PropertyValues Properties { get; set; }
        public ObjVer ObjVer { get { return VersionData.ObjVer; } }
        public ObjectVersion ObjectVersion { get { return VersionData; } }
    }

    public partial class ObjectVersionAndPropertiesOfMultipleObjects : ComList<ObjectVersionAndProperties> { }

    public partial class ObjectSearchResults : ComList<ObjectVersion>
    {
        public bool MoreResults { get; set; }
        public ObjectVersions ObjectVersions { get { var versions = new ObjectVersions(); versions.Items.AddRange(Items); return versions; } }
    }

    /// <summary>A version's comment (an interface, as in the COM API, so that it can have a member of its own name).</summary>
    public partial interface VersionComment
    {
        ObjVer ObjVer { get; }
        PropertyValue VersionComment { get; }
    }

    public partial class VersionCommentClass : VersionComment
    {
        public ObjVer ObjVer { get; set; }
        public PropertyValue VersionComment { get; set; }
    }

    public partial class VersionComments : ComList<VersionComment> { }

    public partial class State
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool Selectable { get; set; } = true;
    }

    public partial class States : ComList<State> { }

    public partial class StateTransitionForClient
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int FromState { get; set; }
        public int ToState { get; set; }
        public bool Selectable { get; set; } = true;
    }

    public partial class ObjectVersionWorkflowState
    {
        public PropertyValue Workflow { get; set; } = new PropertyValueClass { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow };
        public PropertyValue State { get; set; } = new PropertyValueClass { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState };
        public PropertyValue VersionComment { get; set; } = new PropertyValueClass();
        public ObjVer ObjVer { get; set; }
    }

    public partial class ObjectVersionWorkflowStateClass : ObjectVersionWorkflowState { }

    public partial class PropertyDef
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public MFDataType DataType { get; set; }
        public int ValueList { get; set; }
        public MFAutomaticValueType AutomaticValueType { get; set; }
        public ObjectAccessControl Permissions { get; set; } = new ObjectAccessControl();
    }

    /// <summary>The access of the logged-in user to a definition.</summary>
    public partial class ObjectAccessControl
    {
        public bool CanRead { get; set; } = true;
        public bool CanEdit { get; set; } = true;
    }

    public partial class ObjectType
    {
        public int ID { get; set; }
        public string NameSingular { get; set; }
        public string NamePlural { get; set; }
        public int OwnerPropertyDef { get; set; }
    }

    public partial class ObjectClass
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ObjectType { get; set; }
        public int NamePropertyDef { get; set; }
        public int Workflow { get; set; }
        public AssignmentClassInfo AssignmentClassInfo { get; set; } = new AssignmentClassInfo();
    }

    public partial class AssignmentClassInfo
    {
        public MFAssignmentType AssignmentType { get; set; }
    }

    public partial class ValueListItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
    }

    public partial class ValueListItems : ComList<ValueListItem> { }
    public partial class ValueListItemSearchResults : ComList<ValueListItem> { }

    public partial class UserAccount
    {
        public int ID { get; set; }
        public string LoginName { get; set; }
        public bool Enabled { get; set; } = true;
        public bool InternalUser { get; set; } = true;
        public MFUserAccountVaultRole VaultRoles { get; set; }
    }

    public partial class UserAccountClass : UserAccount { }
    public partial class UserAccounts : ComList<UserAccount> { }

    public partial class LoginAccount
    {
        public string AccountName { get { return string.IsNullOrEmpty(DomainName) ? UserName : DomainName + "\\" + UserName; } }
        public MFLoginAccountType AccountType { get; set; }
        public string UserName { get; set; }
        public string DomainName { get; set; }
        public string FullName { get; set; }
        public string EmailAddress { get; set; }
        public bool Enabled { get; set; } = true;
        public MFLicenseType LicenseType { get; set; }
        public MFLoginServerRole ServerRoles { get; set; }
    }

    public partial class LoginAccountClass : LoginAccount { }
    public partial class LoginAccounts : ComList<LoginAccount> { }

    public partial class SessionInfo
    {
        public int UserID { get; set; }
        public string AccountName { get; set; }
        public string LocalComputerName { get; set; }
        public string VaultGUID { get; set; }
        public bool CanForceUndoCheckout { get; set; }
        public bool LicenseAllowsModifications { get; set; }
        public MFUserAccountVaultRole VaultRoles { get; set; }
        public string TimeZone { get; set; }

        /// <summary>Whether the user's rights in a list allow the access (full-control users may do everything).</summary>
        /// <summary>No substitutes are kept here: only the user stands for the user.</summary>
        public bool IsLoggedOnUserSubstituteOfUser(int userID) { return false; }

        public bool CheckObjectAccess(AccessControlList acl, MFObjectAccess access)
        {
            return acl == null || acl.Allows(UserID, access) || (VaultRoles & MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl) != 0;
        }
    }

    /// <summary>Who may do what to an object: user ID to allowed access; an empty list allows everyone.</summary>
    public partial class AccessControlList
    {
        internal Dictionary<int, MFObjectAccess> Entries = new Dictionary<int, MFObjectAccess>();
        public bool IsNamedACL { get; set; }
        public int NamedACLID { get; set; }

        public void SetEntry(int userID, MFObjectAccess access) { Entries[userID] = access; }

        public bool Allows(int userID, MFObjectAccess access)
        {
            MFObjectAccess allowed;
            return Entries.Count == 0 || (Entries.TryGetValue(userID, out allowed) && (allowed & access) == access);
        }
    }

    public partial class AccessControlListClass : AccessControlList { }

    public partial class ObjectVersionPermissions
    {
        public ObjVer ObjVer { get; set; }
        public AccessControlList AccessControlList { get; set; } = new AccessControlList();
        public NamedACL NamedACL { get; set; }
    }

    public partial class NamedACL
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public AccessControlList AccessControlList { get; set; } = new AccessControlList();
    }

    public partial class SharedLinkInfo
    {
        public string AccessKey { get; set; }
        public ObjVer ObjVer { get; set; }
        public FileVer FileVer { get; set; }
        public int CreatedByUser { get; set; }
        public Timestamp ExpirationTime { get; set; }
    }

    public partial class SharedLinkInfoClass : SharedLinkInfo { }
    public partial class SharedLinkInfos : ComList<SharedLinkInfo> { }

    public partial class SharedLinkPublicInfo
    {
        public string Title { get; set; }
        public string Extension { get; set; }
        public long LogicalSize { get; set; }
        public DateTime ChangeTimeUtc { get; set; }
        public byte[] Content { get; set; }
    }

    public partial class FileDownloadSession
    {
        public int DownloadID { get; set; }
        public long FileSize { get; set; }
    }

    public partial class Expression
    {
        public MFExpressionType Type { get; set; }
        public int DataPropertyValuePropertyDef { get; set; }
        public MFStatusType DataStatusValueType { get; set; }
        public int DataAnyFieldFTSFlags { get; set; }

        public MFDataFunction DataPropertyValueDataFunction { get; set; }
        /// <summary>
        /// Only the expression type is recorded in this stub; the data type, value list,
        /// parent-child behaviour and data function are dropped, whereas the library's expression
        /// keeps them for the search to use.
        /// </summary>
        public void SetTypedValueExpression(MFDataType dataType, int valueList, MFParentChildBehavior behavior, object dataFunctionCall = null) { Type = MFExpressionType.MFExpressionTypeTypedValue; }
        /// <summary>
        /// The parent-child behaviour and data function are ignored here, unlike the library, which
        /// stores them along with the property definition.
        /// </summary>
        public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior behavior, object dataFunctionCall = null) { Type = MFExpressionType.MFExpressionTypePropertyValue; DataPropertyValuePropertyDef = propertyDef; }
        public void SetStatusValueExpression(MFStatusType statusType, object dataFunctionCall = null) { Type = MFExpressionType.MFExpressionTypeStatusValue; DataStatusValueType = statusType; }
        public void SetAnyFieldExpression(MFFullTextSearchFlags flags) { Type = MFExpressionType.MFExpressionTypeAnyField; DataAnyFieldFTSFlags = (int)flags; }
        /// <summary>
        /// This stub records only the expression type and drops the value-list-item property,
        /// behaviour and function that the library's expression keeps.
        /// </summary>
        public void SetValueListItemExpression(MFValueListItemPropertyDef propertyDef, MFParentChildBehavior behavior, object dataFunctionCall = null) { Type = MFExpressionType.MFExpressionTypeValueListItem; }
    }

    public partial class ExpressionEx : Expression { }

    public partial class SearchCondition
    {
        public Expression Expression { get; set; } = new Expression();
        public MFConditionType ConditionType { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValueClass();

        public void Set(Expression expression, MFConditionType conditionType, TypedValue typedValue)
        {
            Expression = expression;
            ConditionType = conditionType;
            TypedValue = typedValue;
        }
    }

    public partial class SearchConditions : ComList<SearchCondition>
    {
        /// <summary>Adds the conditions of an exported search string: "propertyDef=value" pairs separated by ";".</summary>
        public void AppendFromExportedSearchString(string search)
        {
            foreach (string part in search.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                int propertyDef;
                if (pair.Length != 2 || !int.TryParse(pair[0], out propertyDef))
                    throw new ArgumentException("Not an exported search: " + search);
                var condition = new SearchCondition { ConditionType = MFConditionType.MFConditionTypeEqual };
                condition.Expression.SetPropertyValueExpression(propertyDef, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                condition.TypedValue.SetValue(MFDataType.MFDatatypeText, pair[1]);
                Add(-1, condition);
            }
        }
    }

    public partial class SearchConditionsClass : SearchConditions { }

    public partial class SearchCriteriaClass
    {
        public MFPredefinedSearchFilterType PredefinedSearchFilter { get; set; }

        /// <summary>The predefined filter as conditions: "not deleted" unless the filter asks for deleted objects.</summary>
        public SearchConditions GetAsSearchConditions(bool a, bool b, bool c)
        {
            var conditions = new SearchConditions();
            var condition = new SearchCondition { ConditionType = MFConditionType.MFConditionTypeEqual };
            condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
            condition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, (int)PredefinedSearchFilter == 1);
            conditions.Add(-1, condition);
            return conditions;
        }
    }

    public partial class SearchDef
    {
        public SearchConditions Conditions { get; set; } = new SearchConditions();
        public bool LookInAllVersions { get; set; }
        public bool ReturnLatestVisibleVersion { get; set; } = true;
    }

    public partial class FolderDef
    {
        public MFFolderDefType FolderDefType { get; set; }
        public int View { get; set; }
        public SearchDef SearchDef { get; set; }
        public TypedValue PropertyFolder { get; set; }

        public void SetSearchDef(SearchDef searchDef) { FolderDefType = (MFFolderDefType)2; SearchDef = searchDef; }
        public void SetView(int view) { FolderDefType = (MFFolderDefType)1; View = view; }
    }

    public partial class FolderDefClass : FolderDef { }
    public partial class FolderDefs : ComList<FolderDef> { }
    public partial class FolderDefsClass : FolderDefs { }

    public partial class FolderContentItem
    {
        public MFFolderContentItemType FolderContentItemType { get; set; }
        public ObjectVersion ObjectVersion { get; set; }
        public View View { get; set; }
        public TypedValue PropertyFolder { get; set; }
    }

    public partial class FolderContentItems : ComList<FolderContentItem>
    {
        public bool MoreResults { get; set; }
    }

    public partial class View
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool Common { get; set; }
        public bool HasParent { get; set; }
        public int Parent { get; set; }
        public MFViewType ViewType { get; set; }
        public SearchConditions SearchConditions { get; set; } = new SearchConditions();
    }

    public partial class ViewClass : View { }
    public partial class Views : ComList<View> { }

    public partial class SetPropertiesParams
    {
        public ObjVer ObjVer { get; set; }
        public PropertyValues PropertyValuesToSet { get; set; } = new PropertyValuesClass();

        /// <summary>
        /// Only the object version, the values to set, the checked-in flag and the IDs to remove
        /// are kept; the other flags, operation flags, enforcing mode and access control list are
        /// ignored in this stub, while the library applies them when the properties are set.
        /// </summary>
        public void SetWithPermissions(ObjVer objVer, bool allowModifyingCheckedInObject, bool a, PropertyValues propertyValues, bool b, IDs ids, MFObjectOperationFlags flags, MFACLEnforcingMode mode, AccessControlList acl)
        {
            ObjVer = objVer;
            PropertyValuesToSet = propertyValues;
            AllowModifyingCheckedInObject = allowModifyingCheckedInObject;
            PropertyValuesToRemove = ids;
        }
    }

    public partial class SetPropertiesParamsClass : SetPropertiesParams { }
    public partial class SetPropertiesParamsOfMultipleObjects : ComList<SetPropertiesParams> { }
    public partial class SetPropertiesParamsOfMultipleObjectsClass : SetPropertiesParamsOfMultipleObjects { }

    /// <summary>An anonymous connection to the server, for the public shared-link operations.</summary>
    public partial class CyviRelAnonymousConnection { }

    public partial class AutomaticMetadataResult
    {
        public PropertyValueSuggestions PropertyValueSuggestions { get; set; } = new PropertyValueSuggestions();
    }

    public partial class PropertyValueSuggestion
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; }
        public double Confidence { get; set; }
    }

    public partial class PropertyValueSuggestions : ComList<PropertyValueSuggestion> { }
}
