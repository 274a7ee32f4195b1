using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Web.Service.Structs.Input
{
    /// <summary>An object to create: its properties, files (uploads, template files or empty files) and permissions.</summary>
    public class ObjectCreationInfo
    {
        public PropertyValue[] PropertyValues { get; set; }
        public List<UploadInfo> Files { get; set; } = new List<UploadInfo>();
        public SourceObjectFile[] SourceObjectFiles { get; set; }
        public ObjVer TemplateForFiles { get; set; }
        public bool IsBlankTemplate { get; set; }
        public int? Workflow { get; set; }
        public int? NamedACL { get; set; }
        public AccessControlListInfo ACL { get; set; }
    }

    /// <summary>Permissions given as user ID to allowed access.</summary>
    public class AccessControlListInfo
    {
        public Dictionary<int, CyviRelAPI.MFObjectAccess> Entries { get; set; } = new Dictionary<int, CyviRelAPI.MFObjectAccess>();

        public CyviRelAPI.AccessControlList ToMFType()
        {
            var acl = new CyviRelAPI.AccessControlList();
            foreach (var entry in Entries)
                acl.SetEntry(entry.Key, entry.Value);
            return acl;
        }
    }

    /// <summary>Changes that an offline client brings back: properties, a comment, and new, changed and kept files.</summary>
    public class OfflineObjectUpdateInfo
    {
        public List<PropertyValue> PropertyValues { get; set; }
        public string Comment { get; set; }
        public ObjectFile[] Files { get; set; }
        public List<ModifiedFileInfo> ModifiedFiles { get; set; }
        public List<UploadInfo> NewFiles { get; set; }
    }

    public class ModifiedFileInfo
    {
        public int FileID { get; set; }
        public string externalRepositoryFileID { get; set; }
        public UploadInfo UploadInfo { get; set; }
    }

    /// <summary>Properties to set on several objects.</summary>
    public class ObjectsUpdateInfo
    {
        public ObjectsUpdateInfo() { }

        public ObjectsUpdateInfo(ObjVer objVer, List<PropertyValue> properties, bool allowNameChange)
        {
            MultipleObjectInfo.Add(new ObjectVersionPropertiesInfo { ObjVer = objVer, Properties = properties, AllowNameChange = allowNameChange });
        }

        public List<ObjectVersionPropertiesInfo> MultipleObjectInfo { get; set; } = new List<ObjectVersionPropertiesInfo>();
        public NamedACL NamedACL { get; set; }
        public bool ChangeACLForAllVersions { get; set; }
    }

    public class ObjectVersionPropertiesInfo
    {
        public ObjVer ObjVer { get; set; }
        public List<PropertyValue> Properties { get; set; }
        public bool AllowNameChange { get; set; }
    }

    /// <summary>What the automatic-metadata providers get: the object (or its draft properties) and its uploads.</summary>
    public class AutomaticMetadataRequestInfo
    {
        public ObjVer ObjVer { get; set; }
        public int ObjectType { get; set; }
        public PropertyValue[] PropertyValues { get; set; }
        public List<int> UploadIds { get; set; }
        public List<string> MetadataProviderIds { get; set; }
        public string CustomData { get; set; }
    }

    /// <summary>An object version or one of its files.</summary>
    public class ObjVerOrFileVer
    {
        public ObjVer ObjVer { get; set; }
        public FileVer FileVer { get; set; }
        public bool IsFile { get { return FileVer != null; } }
    }

    /// <summary>A folder whose UI state is asked for: a location kind or a view path.</summary>
    public class FolderInfo
    {
        public FolderInfo(CyviRelAPI.MFFolderUIStateLocationType location) { Key = "location:" + (int)location; }
        public FolderInfo(string path, bool isView) { Key = (isView ? "view:" : "path:") + path; }

        public string Key { get; private set; }
    }

    /// <summary>The signer's credentials and the answers to the e-signature prompts.</summary>
    public class ESignResult
    {
        public Authentication Authentication { get; set; }
        public List<CyviRelAPIJSON.ESignResponse> ESignResponses { get; set; }
    }
}
