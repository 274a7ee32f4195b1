// Stand-in for the maker's CyviRel.AuthenticationProviders (not shipped with these files):
// the plug-in contract and the string dictionary that 003 passes to a client-side plug-in.
using System;
using System.Collections.Generic;

namespace CyviRel.AuthenticationProviders
{
    public interface IClientAuthentication
    {
        IStringDictionary Authenticate(IStringDictionary loginData, IStringDictionary configuration, ref bool successfulAuthentication);
    }

    public interface IStringDictionary
    {
        string this[string key] { get; set; }
        IStringList Keys { get; }
        bool Contains(string key);
    }

    public interface IStringList
    {
        int Count { get; }
        string this[int index] { get; }
    }

    public class StringDictionary : IStringDictionary
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly StringList keys = new StringList();

        public string this[string key]
        {
            get { return values[key]; }
            set
            {
                if (!values.ContainsKey(key))
                    keys.Items.Add(key);
                values[key] = value;
            }
        }

        public IStringList Keys { get { return keys; } }

        public bool Contains(string key) { return values.ContainsKey(key); }

        public void Add(string key, string value) { this[key] = value; }
    }

    /// <summary>0-based, as the callers index it.</summary>
    public class StringList : IStringList
    {
        internal readonly List<string> Items = new List<string>();

        public int Count { get { return Items.Count; } }
        public string this[int index] { get { return Items[index]; } }
    }
}
