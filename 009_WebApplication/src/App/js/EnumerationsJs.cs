/*
 * Emits a JavaScript file that calls MFNamespace('GARTANO.Enumerations', {...}). The object has
 * one property per listed enum type, holding that type's member names, with the type-name prefix
 * removed, mapped to integer values. ProcessRequest writes the call wrapper straight to the
 * response output and the object through a JsonTextWriter over the same output. WriteEnum adds one
 * nested object per type.
 */
using Newtonsoft.Json;
using System;
using System.Web;

namespace GARTANO.js
{
	public class EnumerationsJs : IHttpHandler
	{
		public void ProcessRequest(HttpContext context)
		{
			context.Response.ContentType = "text/javascript";

			var output = context.Response.Output;
			output.Write("MFNamespace('GARTANO.Enumerations', ");

			var writer = new JsonTextWriter(context.Response.Output);

			// Convert.ToBoolean turns a missing Minified setting into false, so output is indented
			// unless the setting is "true".
			if (!Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Minified"]))
			{
				writer.Formatting = Formatting.Indented;
			}
   
			writer.WriteStartObject();
            
			WriteEnum(writer, typeof(CyviRelAPI.MFDataType));
			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInPropertyDef));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderContentItemType));
			WriteEnum(writer, typeof(CyviRelAPI.MFDataFunction));
			
			WriteEnum(writer, typeof(CyviRelAPI.MFFullTextSearchFlags));
			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInObjectType));
			WriteEnum(writer, typeof(CyviRelAPI.MFAutomaticValueType));
			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInView));
			WriteEnum(writer, typeof(CyviRelAPI.MFBuiltInValueList));
			WriteEnum(writer, typeof(CyviRelAPI.MFObjectVersionFlag));
			WriteEnum(writer, typeof(CyviRelAPI.MFPermission));
			WriteEnum(writer, typeof(CyviRel.Web.Service.Structs.GroupingInfo));

			WriteEnum(writer, typeof(CyviRelAPI.MFACLMode));
			WriteEnum(writer, typeof(CyviRelAPI.MFPredefinedSearchFilterType));

			WriteEnum(writer, typeof(CyviRelAPI.MFFolderUIStateLocationType));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderListingColumnFlags));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderListingViewMode));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderListingItemGroupingMode));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderColumnId));
			WriteEnum(writer, typeof(CyviRelAPI.MFExternalDBRefreshType));
			WriteEnum(writer, typeof(CyviRelAPI.MFAssignmentType));
			WriteEnum(writer, typeof(CyviRelAPI.MFFileInformationType));
			WriteEnum(writer, typeof(CyviRelAPI.MFFolderDefType));


			WriteEnum(writer, typeof(CyviRelAPI.MFSpecialObjectFlag));
			WriteEnum(writer, typeof(CyviRelAPI.MFObjectCapabilityFlag));


			WriteEnum(writer, typeof(CyviRelAPI.MFFolderDefType));
			
			writer.WriteEndObject();

			output.Write(");");
		}

        /// <summary>
        /// Strips as many leading characters from each member name as the type name has. For a type
        /// MFX with member MFXAlpha = 3, it writes "Alpha": 3 inside "MFX". A member name shorter
        /// than the type name makes Substring throw.
        /// </summary>
        public void WriteEnum(JsonWriter writer, Type enumType)
		{
			var name = enumType.Name;
			writer.WritePropertyName(name);

			writer.WriteStartObject();

			foreach (object enumValue in Enum.GetValues(enumType))
			{
				var mfdd = (CyviRelAPI.MFDataType)enumValue;
				string valueName = Enum.GetName(enumType, mfdd).Substring(name.Length);

				writer.WritePropertyName(valueName);
				// Values are written as integers, so script code compares against the numeric
				// constants.
				writer.WriteValue((int)mfdd);
			}

			writer.WriteEndObject();
		}

		/// <summary>
		/// False gives each request a new handler instance.
		/// </summary>
		public bool IsReusable
		{
			get { return false; }
		}
	}
}
