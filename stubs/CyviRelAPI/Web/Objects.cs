// Stand-in for the CyviRelAPI COM client (not shipped with these files): typed values as the COM API converts
// them, the object versions' property values with their lookups and display values, and search conditions
// copied when added (the COM collections hold copies), as the web service's object handlers call them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CyviRelAPI
{
    public partial class TypedValue
    {
        /// <summary>
        /// A value converted to the data type, as the COM API converts a VARIANT: a value that does not convert
        /// is refused with E_INVALIDARG, which the interop layer reports as an ArgumentException.
        /// </summary>
        internal static object Converted(MFDataType dataType, object value)
        {
            if (value == null || value == DBNull.Value || value is Lookup || value is Lookups)
                return value;
            if (value is JValue)
                value = ((JValue)value).Value;
            try
            {
                switch (dataType)
                {
                    case MFDataType.MFDatatypeInteger: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    case MFDataType.MFDatatypeInteger64: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    case MFDataType.MFDatatypeFloating: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case MFDataType.MFDatatypeBoolean: return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    case MFDataType.MFDatatypeDate:
                    case MFDataType.MFDatatypeTimestamp: return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    case MFDataType.MFDatatypeLookup: return value is string ? value : new Lookup { Item = Convert.ToInt32(value, CultureInfo.InvariantCulture) };
                    case MFDataType.MFDatatypeMultiSelectLookup:
                        if (!(value is IEnumerable) || value is string)
                            return value;
                        var lookups = new LookupsClass();
                        foreach (object item in (IEnumerable)value)
                            lookups.Add(-1, new Lookup { Item = Convert.ToInt32(item is JValue ? ((JValue)item).Value : item, CultureInfo.InvariantCulture) });
                        return lookups;
                    default: return value;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new ArgumentException("The value '" + value + "' is not a valid " + dataType + " value.", e);
            }
        }
    }

    public partial class SearchConditions
    {
        /// <summary>Adds a copy of the condition, as the COM collection does: the caller may reuse its condition.</summary>
        public new void Add(int index, SearchCondition condition)
        {
            var typedValue = new TypedValueClass { DataType = condition.TypedValue.DataType, Value = condition.TypedValue.Value, DisplayValue = condition.TypedValue.DisplayValue };
            var expression = condition.Expression == null ? null : (Expression)condition.Expression.MemberwiseCopy();
            base.Add(index, new SearchCondition { Expression = expression, ConditionType = condition.ConditionType, TypedValue = typedValue });
        }
    }

    public partial class Expression
    {
        internal object MemberwiseCopy() { return MemberwiseClone(); }
    }

    public partial class Vault
    {
        /// <summary>A stored property value as a typed value: lookups carry the names of their items.</summary>
        internal TypedValue ToTypedValue(PropertyDefData def, object stored)
        {
            var typed = new TypedValueClass();
            MFDataType dataType = def == null ? MFDataType.MFDatatypeText : def.DataType;
            if (dataType == MFDataType.MFDatatypeLookup || dataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                IEnumerable<int> items = stored is JArray ? ((JArray)stored).Select(i => (int)i) : stored == null ? new int[0] : new[] { Convert.ToInt32(stored, CultureInfo.InvariantCulture) };
                var lookups = new LookupsClass();
                foreach (int item in items)
                    lookups.Add(-1, new Lookup { Item = item, ObjectType = Data.ObjectTypeOfValueList(def.ValueList), DisplayValue = ItemName(def.ValueList, item) });
                if (dataType == MFDataType.MFDatatypeLookup)
                    typed.SetValueToLookup(lookups.Count == 0 ? null : lookups[1]);
                else
                    typed.SetValueToMultiSelectLookup(lookups);
                return typed;
            }
            typed.SetValue(dataType, stored is JToken ? stored.ToString() : stored);
            if (dataType == MFDataType.MFDatatypeDate && typed.Value is DateTime)
                typed.DisplayValue = ((DateTime)typed.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return typed;
        }

        /// <summary>The name of a value list item: a user's name, an item's name or an object's title.</summary>
        private string ItemName(int valueList, int item)
        {
            if (valueList == (int)MFBuiltInValueList.MFBuiltInValueListUsers)
            {
                UserData user = Data.VaultUsers().FirstOrDefault(u => u.GetID() == item);
                return user == null ? null : user.FullName ?? user.UserName;
            }
            ValueListData list = Data.ValueLists.FirstOrDefault(l => l.ID == valueList);
            string name;
            if (list != null)
                return list.Items.TryGetValue(item, out name) ? name : null;
            ObjectData target = Data.FindObject(Data.ObjectTypeOfValueList(valueList), item);
            object title = null;
            if (target != null)
                target.Versions.Last().Properties.TryGetValue(0, out title);
            return title == null ? null : Convert.ToString(title, CultureInfo.InvariantCulture);
        }
    }

    public partial class SetPropertiesParams
    {
        public bool AllowModifyingCheckedInObject { get; set; }
        public IDs PropertyValuesToRemove { get; set; }
    }

    public partial class VaultObjectPropertyOperations
    {
        /// <summary>
        /// Sets the values given and removes those listed, keeping the others; a checked-in object is checked out and
        /// back in (a new version) when the parameters allow changing a checked-in object.
        /// </summary>
        private ObjectVersionAndProperties SetPropertiesOf(SetPropertiesParams parameters)
        {
            ObjVer objVer = parameters.ObjVer;
            bool checkOut = vault.GetObjectData(objVer.Type, objVer.ID).CheckedOutTo == 0 && parameters.AllowModifyingCheckedInObject;
            if (checkOut)
                vault.ObjectOperations.CheckOut(objVer.ObjID);
            ObjectVersionData version = CheckedOutVersion(objVer);
            foreach (PropertyValue value in parameters.PropertyValuesToSet)
                version.Properties[value.PropertyDef] = Vault.Stored(value.TypedValue);
            foreach (int id in parameters.PropertyValuesToRemove ?? new IDs())
                version.Properties.Remove(id);
            if (checkOut)
                vault.ObjectOperations.CheckIn(new ObjVer { Type = objVer.Type, ID = objVer.ID, Version = version.Version });
            return vault.ObjectOperations.GetObjectVersionAndProperties(new ObjVer { Type = objVer.Type, ID = objVer.ID });
        }
    }
}
