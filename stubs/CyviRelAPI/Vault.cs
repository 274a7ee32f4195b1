// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// a logged-in vault and its operations, answered from the vault's data in VaultData.cs.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CyviRelAPI
{
    public partial class Vault
    {
        internal Vault(CyviRelServerApplication application, VaultData data, UserData user)
        {
            Application = application;
            Data = data;
            User = user;
            ObjectPropertyOperations = new VaultObjectPropertyOperations(this);
        }

        internal CyviRelServerApplication Application { get; private set; }
        internal VaultData Data { get; private set; }
        internal UserData User { get; private set; }

        public VaultObjectPropertyOperations ObjectPropertyOperations { get; private set; }

        public string GetGUID() { return Data.Guid; }

        internal ObjectVersionData GetObjectVersion(ObjVer objVer)
        {
            ObjectVersionData version = Data.FindObject(objVer.Type, objVer.ID)?.GetVersion(objVer.Version);
            if (version == null)
                throw new COMException("Not found: object " + objVer.Type + "-" + objVer.ID + " version " + objVer.Version + ".", unchecked((int)0x8004000B));
            return version;
        }
    }

    public partial class VaultClass : Vault
    {
        internal VaultClass(CyviRelServerApplication application, VaultData data, UserData user) : base(application, data, user) { }
    }

    public partial class VaultObjectPropertyOperations
    {
        private readonly Vault vault;

        internal VaultObjectPropertyOperations(Vault vault) { this.vault = vault; }

        /// <summary>The object version's property values under the names that document fields use:
        /// "CyviRel_" and the property name, with every character other than a letter or digit as "_".</summary>
        public NamedValues GetPropertiesForMetadataSync(ObjVer objVer, MFMetadataSyncFormat format)
        {
            ObjectVersionData version = vault.GetObjectVersion(objVer);
            var result = new NamedValuesClass();
            foreach (var property in version.Properties)
            {
                PropertyDefData def = vault.Data.PropertyDefs.First(p => p.ID == property.Key);
                object value = RawValue(def, property.Value);
                string name = "CyviRel_" + Regex.Replace(def.Name, "[^A-Za-z0-9]", "_");
                result[name] = format == MFMetadataSyncFormat.MFMetadataSyncFormatSpecialNames ? SpecialName(value) : value;
            }
            return result;
        }

        private object RawValue(PropertyDefData def, object stored)
        {
            switch (def.DataType)
            {
                case MFDataType.MFDatatypeInteger: return Convert.ToInt32(stored, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeInteger64: return Convert.ToInt64(stored, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeFloating: return Convert.ToDecimal(stored, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeBoolean: return Convert.ToBoolean(stored, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTimestamp: return Convert.ToDateTime(stored, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    ValueListData list = vault.Data.ValueLists.First(l => l.ID == def.ValueList);
                    var ids = stored is Newtonsoft.Json.Linq.JArray array ? array.Select(i => (int)i) : new[] { Convert.ToInt32(stored, CultureInfo.InvariantCulture) };
                    return string.Join("; ", ids.Select(id => list.Items[id]));
                default: return Convert.ToString(stored, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A value as the formula of a spreadsheet name.</summary>
        private static string SpecialName(object value)
        {
            switch (value)
            {
                case bool flag: return flag ? "=TRUE" : "=FALSE";
                case int _:
                case long _:
                case decimal _: return "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
                case DateTime date: return "=\"" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"";
                default: return "=\"" + ((string)value).Replace("\"", "\"\"") + "\"";
            }
        }
    }
}
