using CyviRel.Extensibility.Authentication;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// A static class containing some empty collections.
	/// </summary>
	public static class EmptyCollections
	{
		/// <summary>
		/// An empty authentication info that can be used instead of null.
		/// </summary>
		public static readonly AuthenticationInfoCollection AuthenticationInfo = new AuthenticationInfoCollection();
	}
}
