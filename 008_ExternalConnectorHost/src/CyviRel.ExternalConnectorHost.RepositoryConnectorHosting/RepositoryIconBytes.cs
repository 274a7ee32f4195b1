/*
 * Holds an icon's raw bytes with the external repository name and icon id in read-only properties.
 * ToString joins the two names with a dot, so repository "Repo" and icon "a1" give "Repo.a1".
 */
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A container to hold a repository icon and its related identifiers.
    /// </summary>
    public class RepositoryIconBytes
    {
        public RepositoryIconBytes(string externalRepositoryName, string iconId, byte[] iconBytes)
        {
            ExternalRepositoryName = externalRepositoryName;
            IconId = iconId;

            Icon = iconBytes;
        }

        public override string ToString()
        {
            return ExternalRepositoryName + "." + IconId;
        }

        public string ExternalRepositoryName { get; }

        public string IconId { get; }

        public byte[] Icon { get; }
    }
}
