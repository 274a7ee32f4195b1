// Stand-in for the maker's CyviRel.Common.Types assembly (not shipped with these files):
// folders and views of external repositories, indexes, authentication targets and automatic
// metadata requests as the vault server sees them, written from 008's callers.
using System;
using System.Collections.Generic;

namespace CyviRel.Common.Types
{
    /// <summary>A folder on a path of an external repository.</summary>
    [Serializable]
    public class Folder
    {
        public ExternalRepositoryID ExternalRepositoryID { get; private set; }

        public void SetExternalRepositoryID(ExternalRepositoryID id) { ExternalRepositoryID = id; }
    }

    [Serializable]
    public class FolderCollection : List<Folder> { }

    /// <summary>A folder as the vault shows it: the view and where it is.</summary>
    [Serializable]
    public class FolderData
    {
        public ExternalView ExternalView { get; private set; }
        public FolderCollection Location { get; set; }

        public void SetExternalView(ExternalView view) { ExternalView = view; }
    }

    /// <summary>The contents of a folder: subfolders as views, and objects.</summary>
    [Serializable]
    public class FolderContents
    {
        public ExternalViewCollection ExternalViewFolders { get; set; } = new ExternalViewCollection();
        public SearchResultsItemCollection Objects { get; set; } = new SearchResultsItemCollection();
        public FolderCollection Location { get; set; }
    }

    /// <summary>Which parts of folder data the server asks for.</summary>
    [Serializable]
    public class FolderDataRequestFlags
    {
        public bool AclRequested { get; set; }
    }

    /// <summary>Which parts of object data the server asks for.</summary>
    [Serializable]
    public class ObjectDataRequestFlags
    {
        public bool ObjectInfoRequested { get; set; }
        public bool PropertyValuesRequested { get; set; }
        public bool AclRequested { get; set; }
    }

    public enum RelationshipType
    {
        None = 0,
        From = 1,
        To = 2,
    }

    /// <summary>An index of an external repository and whether it indexes access control lists.</summary>
    [Serializable]
    public class RepositoryIndexerOptions
    {
        public IndexInfo IndexInfo { get; set; }
        public bool IndexAccessControlLists { get; set; }
    }

    [Serializable]
    public class RepositoryIndexerOptionsCollection : List<RepositoryIndexerOptions> { }

    /// <summary>A repository a user can authenticate to.</summary>
    [Serializable]
    public class ExtensionAuthenticationTarget
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public string IconID { get; set; }
        public bool RequiresUserSpecificAuthentication { get; set; }
        public PluginInfoCollection PluginInfos { get; set; } = new PluginInfoCollection();
    }

    /// <summary>A request for automatic metadata.</summary>
    [Serializable]
    public class AutomaticMetadataRequest
    {
        public int ObjectType { get; set; }
        public PropertyValueCollection PropertyValues { get; set; } = new PropertyValueCollection();
        public string CustomData { get; set; }
        public List<string> IntelligenceServices { get; set; } = new List<string>();
    }

    [Serializable]
    public class AutomaticMetadataResult
    {
        public PropertyValueSuggestionCollection PropertyValueSuggestions { get; set; } = new PropertyValueSuggestionCollection();
    }
}
