// Stand-in for the CyviRelAPI COM client's value types (not shipped with these files):
// plain classes with 1-based collections, as the COM API has them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CyviRelAPI
{
    public partial class ObjID
    {
        public int Type { get; set; }
        public int ID { get; set; }

        public void SetIDs(int objType, int id)
        {
            Type = objType;
            ID = id;
        }
    }

    public partial class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        /// <summary>The version number; -1 is the latest.</summary>
        public int Version { get; set; } = -1;

        public ObjID ObjID { get { return new ObjID { Type = Type, ID = ID }; } }

        public void SetIDs(int objType, int id, int version)
        {
            Type = objType;
            ID = id;
            Version = version;
        }
    }

    /// <summary>A 1-based collection, as the COM API has them; Add(-1, item) appends.</summary>
    public partial class ComList<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count { get { return Items.Count; } }
        public T this[int index] { get { return Items[index - 1]; } set { Items[index - 1] = value; } }

        public void Add(int index, T item)
        {
            if (index == -1 || index > Items.Count)
                Items.Add(item);
            else
                Items.Insert(Math.Max(index - 1, 0), item);
        }

        public void Remove(int index) { Items.RemoveAt(index - 1); }
        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
    }

    public partial class Strings : ComList<string> { }

    /// <summary>Values by name; names compare without case, as in the COM API.</summary>
    public partial class NamedValues
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> order = new List<string>();

        public object this[string name]
        {
            get { return values[name]; }
            set
            {
                if (!values.ContainsKey(name))
                    order.Add(name);
                values[name] = value;
            }
        }

        public bool Contains(string name) { return values.ContainsKey(name); }

        public Strings Names
        {
            get
            {
                var names = new Strings();
                foreach (string name in order)
                    names.Add(-1, name);
                return names;
            }
        }
    }

    public partial class NamedValuesClass : NamedValues { }

    public partial class TimeZoneInformation { }

    public partial class CyviRelVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Patch { get; set; }
        public string Display { get { return Major + "." + Minor + "." + Build + "." + Patch; } }
    }
}
