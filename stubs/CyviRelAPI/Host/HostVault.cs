// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// what 008 asks of a vault: its name, named value storage, a copy of a session (CloneFrom),
// typed values, and passing a vault to a vault application's AppDomain (by reference).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace CyviRelAPI
{
    /// <summary>A vault session; other AppDomains (vault applications) reach it by reference, as they reach the COM object.</summary>
    public partial class Vault : MarshalByRefObject
    {
        /// <summary>A vault not yet logged in (see <see cref="CloneFrom"/>).</summary>
        protected Vault() { }

        /// <summary>The vault lives as long as the server keeps it.</summary>
        public override object InitializeLifetimeService() { return null; }

        public string Name { get { return Data.Name; } }

        public VaultNamedValueStorageOperations NamedValueStorageOperations { get { return new VaultNamedValueStorageOperations(Data); } }

        /// <summary>Makes this vault a second session of the given vault, for the same user.</summary>
        public void CloneFrom(Vault vault)
        {
            if (vault == null || vault.Data == null)
                throw new COMException("The vault to clone from is not logged in.", unchecked((int)0x80004003));
            Application = vault.Application;
            Data = vault.Data;
            User = vault.User;
            ObjectPropertyOperations = new VaultObjectPropertyOperations(this);
        }
    }

    public partial class VaultClass
    {
        public VaultClass() { }
    }

    internal partial class VaultData
    {
        /// <summary>Named values by storage type and namespace.</summary>
        public Dictionary<string, Dictionary<string, string>> NamedValues = new Dictionary<string, Dictionary<string, string>>();
    }

    /// <summary>The vault's named value storage (reached from other AppDomains by reference).</summary>
    public partial class VaultNamedValueStorageOperations : MarshalByRefObject
    {
        private readonly VaultData data;

        internal VaultNamedValueStorageOperations(VaultData data) { this.data = data; }

        private Dictionary<string, string> Storage(MFNamedValueType type, string ns, bool create)
        {
            string key = type + "/" + ns;
            if (!data.NamedValues.TryGetValue(key, out var values) && create)
                data.NamedValues[key] = values = new Dictionary<string, string>();
            return values;
        }

        public NamedValues GetNamedValues(MFNamedValueType type, string ns)
        {
            var result = new NamedValuesClass();
            foreach (var entry in Storage(type, ns, false) ?? new Dictionary<string, string>())
                result[entry.Key] = entry.Value;
            return result;
        }

        public void SetNamedValues(MFNamedValueType type, string ns, NamedValues values)
        {
            var storage = Storage(type, ns, true);
            foreach (string name in values.Names)
                storage[name] = Convert.ToString(values[name]);
        }

        public void RemoveNamedValues(MFNamedValueType type, string ns, Strings names)
        {
            var storage = Storage(type, ns, false);
            if (storage == null)
                return;
            foreach (string name in names)
                storage.Remove(name);
        }
    }

    /// <summary>A value with its data type.</summary>
    [Serializable]
    public partial class TypedValue
    {
        public MFDataType DataType { get; private set; }
        public object Value { get; private set; }

        public void SetValue(MFDataType dataType, object value)
        {
            DataType = dataType;
            Value = value;
        }

        public string DisplayValue { get { return Convert.ToString(Value); } }
    }

    [Serializable]
    public partial class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValue();
    }

    /// <summary>A 1-based list of property values.</summary>
    [Serializable]
    public partial class PropertyValues : System.Collections.IEnumerable
    {
        private readonly List<PropertyValue> items = new List<PropertyValue>();

        public int Count { get { return items.Count; } }
        public PropertyValue this[int index] { get { return items[index - 1]; } }

        public void Add(int index, PropertyValue value)
        {
            if (index == -1)
                items.Add(value);
            else
                items.Insert(index - 1, value);
        }

        public System.Collections.IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>A user account of the vault.</summary>
    [Serializable]
    public partial class UserAccount
    {
        public int ID { get; set; }
        public string LoginName { get; set; }
        public bool Enabled { get; set; } = true;
        public bool InternalUser { get; set; } = true;
    }
}
