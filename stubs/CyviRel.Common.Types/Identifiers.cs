// Stand-in for the maker's CyviRel.Common.Types assembly (not shipped with these files):
// the identifiers of vault items, objects, versions and files that 008 uses, written from its callers.
using System;
using System.Collections.Generic;

namespace CyviRel.Common.Types
{
    /// <summary>An item of the vault or of an external repository (by repository name and item id).</summary>
    [Serializable]
    public class ItemID
    {
        public string RepositoryName { get; set; }
        public string RepositoryItemId { get; set; }

        public static ItemID Unmanaged(string repositoryName, string repositoryItemId)
            => new ItemID { RepositoryName = repositoryName, RepositoryItemId = repositoryItemId };

        public static IEqualityComparer<ItemID> EqualityComparer { get; } = new ItemIDComparer();

        public override string ToString() => RepositoryName + "/" + RepositoryItemId;

        private sealed class ItemIDComparer : IEqualityComparer<ItemID>
        {
            public bool Equals(ItemID x, ItemID y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return (x as ObjID)?.Type == (y as ObjID)?.Type && (x as ObjID)?.ID == (y as ObjID)?.ID
                    && x.RepositoryName == y.RepositoryName && x.RepositoryItemId == y.RepositoryItemId;
            }

            public int GetHashCode(ItemID obj) => (obj.RepositoryName + "/" + obj.RepositoryItemId + "/" + (obj as ObjID)?.ID).GetHashCode();
        }
    }

    /// <summary>A folder or view of an external repository.</summary>
    [Serializable]
    public class ExternalRepositoryID : ObjID
    {
        public ExternalRepositoryID() { }

        public ExternalRepositoryID(string repositoryName, string repositoryItemId)
        {
            RepositoryName = repositoryName;
            RepositoryItemId = repositoryItemId;
        }
    }

    [Serializable]
    public class ExternalRepositoryIDCollection : List<ExternalRepositoryID> { }

    /// <summary>An object: its type and id (vault objects) or repository name and item id (external objects).</summary>
    [Serializable]
    public class ObjID : ItemID
    {
        public int Type { get; set; }
        public int ID { get; set; }

        public static ObjID Unmanaged(int type, string repositoryName, string repositoryItemId)
            => new ObjID { Type = type, RepositoryName = repositoryName, RepositoryItemId = repositoryItemId };

        public static new IEqualityComparer<ObjID> EqualityComparer { get; } = new ObjIDComparer();

        public override string ToString() => Type + "-" + (RepositoryItemId ?? ID.ToString());

        private sealed class ObjIDComparer : IEqualityComparer<ObjID>
        {
            public bool Equals(ObjID x, ObjID y) => ItemID.EqualityComparer.Equals(x, y);
            public int GetHashCode(ObjID obj) => ItemID.EqualityComparer.GetHashCode(obj);
        }
    }

    public enum ObjVerVersionType
    {
        Latest = 0,
        RepoObjVerId = 1,
    }

    /// <summary>The version part of an object version.</summary>
    [Serializable]
    public class ObjVerVersion
    {
        public ObjVerVersionType VersionSpecifier { get; set; }
        public string RepositoryObjectVersionId { get; set; }
        public long SortKey { get; set; }

        public static ObjVerVersion Latest() => new ObjVerVersion { VersionSpecifier = ObjVerVersionType.Latest };

        public static ObjVerVersion Unmanaged(string repositoryObjectVersionId, long sortKey)
            => new ObjVerVersion { VersionSpecifier = ObjVerVersionType.RepoObjVerId, RepositoryObjectVersionId = repositoryObjectVersionId, SortKey = sortKey };

        public override string ToString() => VersionSpecifier == ObjVerVersionType.Latest ? "latest" : RepositoryObjectVersionId;
    }

    /// <summary>An object version.</summary>
    [Serializable]
    public class ObjVer : ObjID
    {
        public ObjVer() { Version = ObjVerVersion.Latest(); }

        public ObjVer(ObjID objID, ObjVerVersion version)
        {
            Type = objID.Type;
            ID = objID.ID;
            RepositoryName = objID.RepositoryName;
            RepositoryItemId = objID.RepositoryItemId;
            Version = version;
        }

        public ObjVerVersion Version { get; set; }

        public ObjID ObjID => new ObjID { Type = Type, ID = ID, RepositoryName = RepositoryName, RepositoryItemId = RepositoryItemId };

        public override string ToString() => base.ToString() + "-" + Version;
    }

    [Serializable]
    public class ObjVerCollection : List<ObjVer>
    {
        public ObjVerCollection() { }
        public ObjVerCollection(IEnumerable<ObjVer> objVers) : base(objVers) { }
    }

    [Serializable]
    public class FileID
    {
        public string RepositoryFileId { get; set; }
    }

    [Serializable]
    public class FileIdCollection : List<FileID>
    {
        public FileIdCollection() { }
        public FileIdCollection(IEnumerable<FileID> ids) : base(ids) { }
    }

    public enum FileVerType
    {
        Latest = 0,
        RepoFileVerId = 1,
    }

    /// <summary>A file version.</summary>
    [Serializable]
    public class FileVer
    {
        public FileVerType FileVerType { get; set; }
        public FileID FileId { get; set; }
        public string RepositoryFileVersionId { get; set; }
        public long VersionSortKey { get; set; }

        public static FileVer Unmanaged(string repositoryFileId)
            => new FileVer { FileVerType = FileVerType.Latest, FileId = new FileID { RepositoryFileId = repositoryFileId } };

        public static FileVer Unmanaged(string repositoryFileId, string repositoryFileVersionId, long versionSortKey)
            => new FileVer { FileVerType = FileVerType.RepoFileVerId, FileId = new FileID { RepositoryFileId = repositoryFileId }, RepositoryFileVersionId = repositoryFileVersionId, VersionSortKey = versionSortKey };
    }

    /// <summary>A file version of an object.</summary>
    [Serializable]
    public class ObjFileVer
    {
        public ObjFileVer() { }
        public ObjFileVer(ObjID objId, FileVer fileVer)
        {
            ObjId = objId;
            FileVer = fileVer;
        }

        public ObjID ObjId { get; set; }
        public FileVer FileVer { get; set; }
    }
}
