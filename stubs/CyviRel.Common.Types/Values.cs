// Stand-in for the maker's CyviRel.Common.Types assembly (not shipped with these files):
// typed values, property values and the metadata structure items that 008 uses, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Common.Types
{
    /// <summary>Data types of property values. Both naming styles that the callers use are here.</summary>
    public enum DataType
    {
        Uninitialized = 0,
        Text = 1,
        Integer = 2,
        Floating = 3,
        Date = 5,
        Time = 6,
        Timestamp = 7,
        Boolean = 8,
        Lookup = 9,
        MultiSelectLookup = 10,
        Integer64 = 11,
        FILETIME = 12,
        MultiLineText = 13,
        MFDatatypeText = Text,
        MFDatatypeLookup = Lookup,
        MFDatatypeMultiSelectLookup = MultiSelectLookup,
        MFDatatypeBoolean = Boolean,
        MFDatatypeTimestamp = Timestamp,
        MFDatatypeMultiLineText = MultiLineText,
    }

    /// <summary>The external id of an item and its status.</summary>
    [Serializable]
    public class ExtIdInfo
    {
        public string ExtID { get; set; }
        public ExtIdStatus ExtIDStatus { get; set; }
    }

    public enum AutomaticPropertyValueType
    {
        None = 0,
        APV_None = None,
        CalculatedWithVBScript = 1,
        AutoNumber = 2,
    }

    [Serializable]
    public class ObjectTypeFlags
    {
        public bool AllowAdding { get; set; } = true;
    }

    [Serializable]
    public class ItemFlags
    {
        public bool IsDeleted { get; set; }
        public bool IsNormal { get; set; }
        public bool HasExternalData { get; set; }
        public bool IsView { get; set; }
    }

    /// <summary>A reference to an item of a value list or an object.</summary>
    [Serializable]
    public class Lookup
    {
        public Lookup() { }

        /// <summary>A reference to a found item (value list item or object), in the given version.</summary>
        public Lookup(ItemInfo item, ObjVerVersion version)
        {
            ObjID = new ObjID { Type = item.ValueList, ID = item.ID };
            Name = item.Name;
            ObjVerVersion = version;
        }

        public ObjVerVersion ObjVerVersion { get; set; }
        public ObjID ObjID { get; set; } = new ObjID();
        public ExtIdInfo ExtIdInfo { get; set; }
        public string IconID { get; set; }
        public string Name { get; set; }
        public int Version { get; set; } = -1;
        public ItemFlags ItemFlags { get; set; } = new ItemFlags();
    }

    public partial class TypedValue
    {
    [Serializable]
    public class ValueData
    {
        public string Text { get; set; }
        public long? Integer { get; set; }
        public double? Floating { get; set; }
        public bool? Boolean { get; set; }
        public DateTime? DateTime { get; set; }
        public Lookup Lookup { get; set; }
        public Lookup[] Lookups { get; set; }
        public bool IsNull => Text == null && Integer == null && Floating == null && Boolean == null && DateTime == null && Lookup == null && Lookups == null;
    }
    }

    /// <summary>A value with its data type.</summary>
    [Serializable]
    public partial class TypedValue
    {
        public TypedValue() { Value = new ValueData(); }

        public TypedValue(DataType dataType, object value) : this()
        {
            DataType = dataType;
            switch (value)
            {
                case null: break;
                case string s: Value.Text = s; break;
                case bool b: Value.Boolean = b; break;
                case int i: Value.Integer = i; break;
                case long l: Value.Integer = l; break;
                case double d: Value.Floating = d; break;
                case DateTime t: Value.DateTime = t; break;
                case Lookup lookup: Value.Lookup = lookup; break;
                case IEnumerable<Lookup> lookups: Value.Lookups = lookups.ToArray(); break;
                default: throw new ArgumentException("Unsupported value: " + value.GetType());
            }
        }

        public TypedValue(bool value) : this(DataType.Boolean, value) { }

        public TypedValue(int value) : this(DataType.Integer, value) { }

        public DataType DataType { get; set; }
        public ValueData Value { get; set; }

        public static TypedValue Text(string text) => new TypedValue(DataType.Text, text);

        public string GetDisplayValue()
        {
            if (Value == null || Value.IsNull) return "";
            switch (DataType)
            {
                case DataType.Lookup: return Value.Lookup?.Name ?? "";
                case DataType.MultiSelectLookup: return string.Join("; ", (Value.Lookups ?? new Lookup[0]).Select(l => l.Name));
                case DataType.Boolean: return Value.Boolean == true ? "Yes" : "No";
                case DataType.Integer: case DataType.Integer64: return Value.Integer.ToString();
                case DataType.Floating: return Value.Floating.ToString();
                case DataType.Date: case DataType.Time: case DataType.Timestamp: case DataType.FILETIME: return Value.DateTime.ToString();
                default: return Value.Text ?? "";
            }
        }

        public override bool Equals(object obj)
            => obj is TypedValue other && other.DataType == DataType && other.GetDisplayValue() == GetDisplayValue();

        public override int GetHashCode() => DataType.GetHashCode() ^ GetDisplayValue().GetHashCode();
    }

    /// <summary>A property value: the property definition and its typed value.</summary>
    [Serializable]
    public class PropertyValue
    {
        public PropertyValue() { }

        public PropertyValue(int propertyDef, TypedValue value)
        {
            PropertyDef = propertyDef;
            Value = value;
        }

        public int PropertyDef { get; set; }
        public TypedValue Value { get; set; }

        public static IEqualityComparer<PropertyValue> PropertyDefEqualityComparer { get; } = new ByPropertyDef();

        private sealed class ByPropertyDef : IEqualityComparer<PropertyValue>
        {
            public bool Equals(PropertyValue x, PropertyValue y) => x?.PropertyDef == y?.PropertyDef;
            public int GetHashCode(PropertyValue obj) => obj.PropertyDef.GetHashCode();
        }
    }

    [Serializable]
    public class PropertyValueCollection : List<PropertyValue>
    {
        public PropertyValueCollection() { }
        public PropertyValueCollection(IEnumerable<PropertyValue> values) : base(values) { }
    }

    /// <summary>A named value (e.g. a field of authentication data).</summary>
    [Serializable]
    public class NamedValue
    {
        public string Name { get; set; }
        public TypedValue Value { get; set; }
    }

    /// <summary>A suggested property value, with its confidence.</summary>
    [Serializable]
    public class PropertyValueSuggestion
    {
        public PropertyValueSuggestion() { }

        public PropertyValueSuggestion(string displayValue, PropertyValue propertyValue, float quality, bool isTrustedByDefault)
        {
            DisplayValue = displayValue;
            PropertyDef = propertyValue.PropertyDef;
            Value = propertyValue.Value;
            Quality = quality;
            IsTrustedByDefault = isTrustedByDefault;
        }

        /// <summary>A suggestion of a new value list item (or text) that does not exist yet.</summary>
        public PropertyValueSuggestion(int propertyDef, string newValueName, float quality, bool isTrustedByDefault, bool createsNewValue)
            : this(newValueName, new PropertyValue(propertyDef, new TypedValue(DataType.Text, newValueName)), quality, isTrustedByDefault)
        {
            CreatesNewValue = createsNewValue;
        }

        public string DisplayValue { get; set; }
        public int PropertyDef { get; set; }
        public TypedValue Value { get; set; }
        public float Quality { get; set; }
        public bool IsTrustedByDefault { get; set; }
        public bool CreatesNewValue { get; set; }
    }

    [Serializable]
    public class PropertyValueSuggestionCollection : List<PropertyValueSuggestion>
    {
        public PropertyValueSuggestionCollection() { }
        public PropertyValueSuggestionCollection(IEnumerable<PropertyValueSuggestion> items) : base(items) { }
    }

    /// <summary>A property definition of the vault.</summary>
    [Serializable]
    public class PropertyDef
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public DataType Datatype { get; set; }
        public int ValueList { get; set; }
        public bool AllowForAllObjectTypes { get; set; }
        public int AllowedObjectType { get; set; }
        public AutomaticPropertyValueType AutomaticPropertyValueType { get; set; }
        public bool IsOwnerPropertyDef { get; set; }
        public bool IsBasedOnValueList => Datatype == DataType.Lookup || Datatype == DataType.MultiSelectLookup;
        public AccessControlList Acl { get; set; } = new AccessControlList();
    }

    /// <summary>A class of the vault.</summary>
    [Serializable]
    public class Class
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ObjectType { get; set; }
    }

    /// <summary>An object type of the vault.</summary>
    [Serializable]
    public class ObjectTypeBasic
    {
        public int ID { get; set; }
        public string NameSingular { get; set; }
        public string NamePlural { get; set; }
        public bool External { get; set; }
        public ObjectTypeFlags ObjectTypeFlags { get; set; } = new ObjectTypeFlags();
        public AccessControlList AccessControlList { get; set; } = new AccessControlList();
    }

    /// <summary>An item of a value list or an object, as found by a search.</summary>
    [Serializable]
    public class ItemInfo
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ValueList { get; set; }
    }
}
