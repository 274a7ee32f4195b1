using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyviRelAPI;
using CyviRel.Web.Service.Structs.Input;

namespace PRIVITOR.Utils
{
    /// <summary>The letters of the search parameters: q[target][words], p[type]id[f func].</summary>
    public static class Mappings
    {
        /// <summary>Where a quick search looks: m metadata, f file data, b both.</summary>
        public static readonly Dictionary<char, object> searchFrom = new Dictionary<char, object>
        {
            { 'm', MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData },
            { 'f', MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData },
            { 'b', MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData | MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData },
        };

        /// <summary>How the words are matched: a all, o any.</summary>
        public static readonly Dictionary<char, object> matchWords = new Dictionary<char, object>
        {
            { 'a', MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords },
            { 'o', MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAnyWords },
        };

        /// <summary>The function applied to a property value before comparing: n none.</summary>
        public static readonly Dictionary<char, object> dataFunctions = new Dictionary<char, object>
        {
            { 'n', MFDataFunction.MFDataFunctionNoOp },
        };
    }

    /// <summary>The letter of each data type in the search parameters (and back).</summary>
    public static class DataTypeCharMapping
    {
        private static readonly Dictionary<MFDataType, char> chars = new Dictionary<MFDataType, char>
        {
            { MFDataType.MFDatatypeText, 'T' }, { MFDataType.MFDatatypeInteger, 'I' }, { MFDataType.MFDatatypeFloating, 'F' },
            { MFDataType.MFDatatypeDate, 'D' }, { MFDataType.MFDatatypeTime, 'E' }, { MFDataType.MFDatatypeTimestamp, 'S' },
            { MFDataType.MFDatatypeBoolean, 'B' }, { MFDataType.MFDatatypeLookup, 'L' }, { MFDataType.MFDatatypeMultiSelectLookup, 'M' },
            { MFDataType.MFDatatypeInteger64, 'J' }, { MFDataType.MFDatatypeFILETIME, 'G' }, { MFDataType.MFDatatypeMultiLineText, 'X' },
            { MFDataType.MFDatatypeUninitialized, 'U' },
        };

        public static char GetDataType(MFDataType dataType)
        {
            char c;
            return chars.TryGetValue(dataType, out c) ? c : 'U';
        }

        public static MFDataType GetDataType(char c)
        {
            foreach (var pair in chars)
                if (pair.Value == char.ToUpperInvariant(c))
                    return pair.Key;
            throw new ArgumentException("Unknown data type '" + c + "'.");
        }
    }

    /// <summary>Turns a search parameter's text into a typed value.</summary>
    public static class TypedValueConverter
    {
        public static TypedValue ToValue(string text, MFDataType dataType)
        {
            var value = new TypedValueClass();
            if (text == null)
            {
                value.SetValueToNULL(dataType);
                return value;
            }
            switch (dataType)
            {
                case MFDataType.MFDatatypeInteger:
                    value.SetValue(dataType, int.Parse(text, CultureInfo.InvariantCulture)); break;
                case MFDataType.MFDatatypeInteger64:
                    value.SetValue(dataType, long.Parse(text, CultureInfo.InvariantCulture)); break;
                case MFDataType.MFDatatypeFloating:
                    value.SetValue(dataType, double.Parse(text, CultureInfo.InvariantCulture)); break;
                case MFDataType.MFDatatypeBoolean:
                    value.SetValue(dataType, text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)); break;
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTimestamp:
                    value.SetValue(dataType, DateTime.Parse(text, CultureInfo.InvariantCulture)); break;
                case MFDataType.MFDatatypeLookup:
                    value.SetValueToLookup(new LookupClass { Item = int.Parse(text, CultureInfo.InvariantCulture) }); break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    var lookups = new LookupsClass();
                    foreach (string item in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        lookups.Add(-1, new LookupClass { Item = int.Parse(item, CultureInfo.InvariantCulture) });
                    value.SetValueToMultiSelectLookup(lookups); break;
                default:
                    value.SetValue(dataType, text); break;
            }
            return value;
        }
    }

    /// <summary>Turns a view path ("V12/L4/..." segments) into folder definitions and back.</summary>
    public static class FolderDefConverter
    {
        /// <summary>Each segment "V&lt;id&gt;" is a view; other segments are not views and are refused.</summary>
        public static FolderDefs ToFolderDefs(string path)
        {
            var defs = new FolderDefsClass();
            foreach (string segment in (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment.StartsWith("_"))
                    continue;
                int view;
                if (segment.Length < 2 || char.ToUpperInvariant(segment[0]) != 'V' || !int.TryParse(segment.Substring(1), out view))
                    throw new ArgumentException("Not a view path: " + path);
                var def = new FolderDefClass();
                def.SetView(view);
                defs.Add(-1, def);
            }
            return defs;
        }

        /// <summary>The last view of the path (its ID as text, "_vaultroot" for none) and the one before it.</summary>
        public static void ExtractViewParametersFromFolderPath(MivaLia.LogicContext context, FolderDefs defs, out string savedViewId, out ExpressionEx folderExpression, out string savedViewParent)
        {
            var views = defs.Where(d => d.View != 0).Select(d => d.View.ToString()).ToList();
            savedViewId = views.Count == 0 ? "_vaultroot" : views[views.Count - 1];
            savedViewParent = views.Count < 2 ? "" : views[views.Count - 2];
            folderExpression = null;
        }
    }

    /// <summary>Orders object versions by title, then by ID.</summary>
    public class ObjectComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            var a = (CyviRelAPI.ObjectVersion)x;
            var b = (CyviRelAPI.ObjectVersion)y;
            int order = string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
            return order != 0 ? order : a.ObjVer.ID.CompareTo(b.ObjVer.ID);
        }
    }

    /// <summary>The UI state of a folder (its column layout and selection), kept in the session by folder.</summary>
    public class FolderUIState
    {
        public FolderUIState() { }
        public FolderUIState(Dictionary<string, object> values) { Values = values; }
        public Dictionary<string, object> Values { get; set; }
    }

    public static class FolderUIStateProvider
    {
        public static Dictionary<string, object> GetUIState(FolderInfo folder, bool refresh, MivaLia.LogicContext context)
        {
            var key = "FolderUIState:" + folder.Key;
            var state = context.Session[key] as Dictionary<string, object>;
            if (state == null)
                context.Session[key] = state = new Dictionary<string, object>();
            return state;
        }
    }

    /// <summary>
    /// Checks an object out for a change and back in afterwards (Commit), or undoes the check-out when the change
    /// did not commit; an object that was already checked out to the user stays so.
    /// </summary>
    public class CheckOutScope : IDisposable
    {
        private readonly MivaLia.LogicContext context;
        private readonly bool checkedOutHere;
        private bool committed;

        public CheckOutScope(MivaLia.LogicContext context, CyviRelAPI.ObjectVersion objectVersion)
        {
            this.context = context;
            checkedOutHere = !objectVersion.ObjectCheckedOutToThisUser;
            ObjectVersion = checkedOutHere ? context.Vault.ObjectOperations.CheckOut(objectVersion.ObjVer.ObjID) : objectVersion;
        }

        public CyviRelAPI.ObjectVersion ObjectVersion { get; private set; }

        public void Commit()
        {
            if (checkedOutHere)
                ObjectVersion = context.Vault.ObjectOperations.CheckIn(ObjectVersion.ObjVer);
            committed = true;
        }

        public void Dispose()
        {
            if (checkedOutHere && !committed)
                context.Vault.ObjectOperations.UndoCheckout(ObjectVersion.ObjVer);
        }
    }
}
