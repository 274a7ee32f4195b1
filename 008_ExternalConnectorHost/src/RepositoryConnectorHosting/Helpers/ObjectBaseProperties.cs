/*
 * Builds the lookup property value with definition 102 that points at an item of type 18. The
 * system name serves as both the repository name and the repository item id, and the display name
 * and root icon are attached to the lookup.
 */
using CyviRel.Common.Types;
using System;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Provides helper methods for setting up common properties on object bases.
	/// </summary>
	public static class ObjectBaseProperties
	{
		/// <summary>
		/// The lookup is written through the ObjID initializer, so it fills the object id instance
		/// that the new Lookup already holds.
		/// </summary>
		internal static PropertyValue GetRepositoryInformation(string systemName, string systemDisplayName, string rootIconId)
		{
			return new PropertyValue
			{
				PropertyDef = 102,
				Value = new TypedValue(DataType.Lookup, new Lookup
				{
					ObjID =
					{
						Type = 18,
						RepositoryName = systemName,
						RepositoryItemId = systemName,
					},
					Name = systemDisplayName,
					IconID = rootIconId
				}),
			};
		}
	}
}
