/*
 * Turns suggested values (display text, object IDs or value-list item references) into TypedValue
 * objects for one property definition, dropping values the property cannot take for the main
 * object's type. The constructor resolves the property definition and sets up two lazily evaluated
 * checks: whether any value may be suggested, and whether new lookup items may be suggested. Every
 * GetTypedValue and GetTypedValues path goes through CanSuggestValue first, builds a candidate
 * through the server data access, and then filters it with CanSuggestThisValue.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.ExternalConnectorHost;
using CyviRel.Extensibility.ExternalRepositories;

#endregion

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
	
	public class MetadataSuggestionMapper
	{
		CyviRel.ExternalConnectorHost.IServerVaultDataAccess serverDataAccess;
		CyviRel.Common.Types.CallInformation callinfo;

		public CyviRel.Common.Types.PropertyDef PropertyDef { get; private set; }
		int objectTypeOfMainObject;
		public MetadataSuggestionMapper(CyviRel.ExternalConnectorHost.IServerVaultDataAccess serverAccess, CyviRel.Common.Types.CallInformation callinfo, int propDef, int objectType)
		{
			if (callinfo == null)
				throw new ArgumentNullException("callinfo");

			this.serverDataAccess = serverAccess;
			PropertyDef pd = null;
			// If the ID is not in PropertyDefs, TryGetValue leaves pd null and PropertyDef stays
			// null.
			serverDataAccess.PropertyDefs.TryGetValue(propDef, out pd);
			this.PropertyDef = pd;
			this.objectTypeOfMainObject = objectType;
			this.callinfo = callinfo;

			// Lazy means the server access checks run only on first use, and the result is then
			// cached for the life of this mapper.
			this.CanSuggestValue = new Lazy<bool>(() => {
				return EvaluateCanSuggestValue();
			});

			this.CanSuggestNewValue = new Lazy<bool>(() => {
				return EvaluateCanSuggestNewValue();
			});
		}


		public TypedValue GetTypedValue(TextPropertyValue value)
		{
			// Returns the first acceptable match, or null when the sequence is empty.
			return GetTypedValues(value.Value).FirstOrDefault();
		}

		public IEnumerable<TypedValue> GetTypedValues(string displayValue)
		{
			// This is an iterator, so nothing runs until enumeration, including the exception
			// below. When suggestions are not allowed, the sequence is simply empty.
			if (this.CanSuggestValue.Value == false)
			{
			}
			else if (this.PropertyDef.Datatype == DataType.MFDatatypeLookup || this.PropertyDef.Datatype == DataType.MFDatatypeMultiSelectLookup)
			{
				// Each search hit becomes a single lookup to the latest version, typed
				// MFDatatypeLookup even when the property is multi-select.
				var results = this.serverDataAccess.SearchForItems(this.callinfo, this.PropertyDef.ID, displayValue);
				foreach (var i in results)
				{
					var tv = new TypedValue(DataType.MFDatatypeLookup, new Lookup(i, ObjVerVersion.Latest()));
					if (CanSuggestThisValue(tv))
						yield return tv;
				}
			}
			else if (this.PropertyDef.Datatype == DataType.MFDatatypeText || this.PropertyDef.Datatype == DataType.MFDatatypeMultiLineText)
			{
				var tv = new TypedValue(this.PropertyDef.Datatype, displayValue);
				if (CanSuggestThisValue(tv))
					yield return tv;
			}
			else
			{
				throw new NotImplementedException(ErrorStrings.UnsupportedDataType);
			}
		}

		public TypedValue GetTypedValue(CyviRelAPI.ObjID objid)
		{
			return GetTypedValue(objid.Type, objid.ID);
		}


		public TypedValue GetTypedValue(CyviRel.Common.Types.ObjID objid)
		{
			return GetTypedValue(objid.Type, objid.ID);
		}

		public TypedValue GetTypedValue(int valueList, int valueListItem)
		{
			if (!CanSuggestValue.Value)
				return null;

			TypedValue tv = null;

			if (this.PropertyDef.Datatype == DataType.MFDatatypeLookup || this.PropertyDef.Datatype == DataType.MFDatatypeMultiSelectLookup)
			{
				// A negative list means the property's own list. For example, valueList -1 on a
				// property whose list is 5 becomes 5 and passes the check below.
				if (valueList < 0)
					valueList = this.PropertyDef.ValueList;

				// A mismatched list is reported through ProviderErrorReporting, and the method
				// returns null.
				if (this.PropertyDef.ValueList == valueList)
				{
					var item = this.serverDataAccess.GetValueListItem(callinfo, -2, this.PropertyDef.ID, valueListItem);
					if (item != null)
						tv = new TypedValue(DataType.MFDatatypeLookup, new Lookup(item, ObjVerVersion.Latest()));
				}
				else
					ProviderErrorReporting.ReportError("CyviRel", ErrorStrings.PropertyTypeMismatchToLookup);
			}
			else if (this.PropertyDef.Datatype == DataType.MFDatatypeText || this.PropertyDef.Datatype == DataType.MFDatatypeMultiLineText)
			{
				// For text properties, the item's name becomes the value, always typed
				// MFDatatypeText, even for multi-line properties.
				var item = this.serverDataAccess.GetValueListItem(callinfo, valueList, -2, valueListItem);
				if (item != null)
					tv = new TypedValue(DataType.MFDatatypeText, item.Name);
			}
			else
			{
				ProviderErrorReporting.ReportError("CyviRel", ErrorStrings.PropertyTypeMismatchToProperty);
			}

			if (tv != null && CanSuggestThisValue(tv) == false)
				tv = null;

			return tv;
		}

		public Lazy<bool> CanSuggestValue { get; }
		bool EvaluateCanSuggestValue()
		{
			// An objectTypeOfMainObject of -1 skips the object-type restriction entirely.
			if (!PropertyDef.AllowForAllObjectTypes && objectTypeOfMainObject != -1)
			{
				if (PropertyDef.AllowedObjectType != objectTypeOfMainObject)
					return false;
			}

			// Properties with automatic values never receive suggestions.
			if (this.PropertyDef.AutomaticPropertyValueType != AutomaticPropertyValueType.APV_None)
				return false;

			if (this.serverDataAccess.CheckPropertyDefAccess(this.callinfo, this.PropertyDef.Acl, PropertyDefAccess.PDAccess_Read) == false)
				return false;

			return true;
		}


		public Lazy<bool> CanSuggestNewValue { get; }
		public bool EvaluateCanSuggestNewValue()
		{
			// Suggesting new items needs ordinary suggestions to be allowed as well, so any rule
			// in EvaluateCanSuggestValue also blocks this.
			if (this.CanSuggestValue.Value == false)
				return false;

			if (this.PropertyDef.Datatype != DataType.MFDatatypeLookup && this.PropertyDef.Datatype != DataType.MFDatatypeMultiSelectLookup)
				return false;

			ObjectTypeBasic ot = null;
			// The property's value list ID is looked up as an object type. Lists that are not
			// object types, or that do not allow adding, give false.
			this.serverDataAccess.ObjectTypes.TryGetValue(this.PropertyDef.ValueList, out ot);
			if (ot == null)
				return false;
			if (ot.ObjectTypeFlags.AllowAdding == false)
				return false;
			if (this.serverDataAccess.CheckObjectTypeAccess(this.callinfo, ot.AccessControlList, ObjectTypeAccess.ObjectTypeAccess_AddObject) == false)
				return false;

			return true;
		}

		protected bool CanSuggestThisValue(TypedValue typedValue)
		{
			// Lookups into the class list must name a known class, and that class must belong to
			// the main object type unless the type is -1.
			if (this.PropertyDef.ValueList == 1 /* classes */)
			{
				if (typedValue.DataType == DataType.MFDatatypeLookup)
				{
					CyviRel.Common.Types.Class cls = null;
					serverDataAccess.Classes.TryGetValue(typedValue.Value.Lookup.ObjID.ID, out cls);
					if (cls == null)
						return false;
					if (objectTypeOfMainObject != -1)
						if (cls.ObjectType != objectTypeOfMainObject)
							return false;
				}
			}

			if (typedValue.DataType == DataType.MFDatatypeLookup)
			{
				// Deleted items are rejected for every lookup, whichever list they come from.
				if (typedValue.Value.Lookup.ItemFlags.IsDeleted == true)
					return false;
			}

			return true;
		}
	}
}
