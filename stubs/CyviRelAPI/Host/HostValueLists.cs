// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// the items of a vault's value lists, as a vault application reads them (by reference from its AppDomain).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyviRelAPI
{
    public partial class Vault
    {
        public VaultValueListItemOperations ValueListItemOperations { get { return new VaultValueListItemOperations(Data); } }
    }

    public partial class VaultValueListItemOperations : MarshalByRefObject
    {
        private readonly VaultData data;

        internal VaultValueListItemOperations(VaultData data) { this.data = data; }

        /// <summary>The items of the value list, by ID.</summary>
        public ValueListItems GetValueListItems(int valueList)
        {
            ValueListData list = data.ValueLists.FirstOrDefault(l => l.ID == valueList);
            if (list == null)
                throw new COMException("Not found: value list " + valueList + ".", unchecked((int)0x8004000B));
            var items = new ValueListItems();
            foreach (var item in list.Items.OrderBy(i => i.Key))
                items.Add(-1, new ValueListItem { ID = item.Key, Name = item.Value, ValueListID = valueList });
            return items;
        }
    }

    [Serializable]
    public partial class ValueListItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ValueListID { get; set; }
    }

    /// <summary>A 1-based list of value list items.</summary>
    [Serializable]
    public partial class ValueListItems : System.Collections.IEnumerable
    {
        private readonly List<ValueListItem> items = new List<ValueListItem>();

        public int Count { get { return items.Count; } }
        public ValueListItem this[int index] { get { return items[index - 1]; } }

        public void Add(int index, ValueListItem item)
        {
            if (index == -1)
                items.Add(item);
            else
                items.Insert(index - 1, item);
        }

        public System.Collections.IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
