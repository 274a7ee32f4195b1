// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// the items of a vault's value lists, as a vault application reads them (by reference from its AppDomain).
using System;

namespace CyviRelAPI
{
    public partial class VaultValueListItemOperations : MarshalByRefObject
    {
        /// <summary>The items of the value list, by ID.</summary>
        public ValueListItems GetValueListItems(int valueList)
        {
            var items = new ValueListItems();
            foreach (ValueListItem item in Items(valueList))
                items.Add(-1, item);
            return items;
        }
    }

    [Serializable]
    public partial class ValueListItem { }

    [Serializable]
    public partial class ValueListItems { }
}
