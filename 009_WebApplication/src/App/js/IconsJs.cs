/*
 * Serves a JavaScript file that registers icon paths under MFNamespace('GARTANO.Icons', ...). The
 * first request that finds the cache empty builds the text: an Extensions object from
 * Icons.GetIcons, then one object per group of the static icons table. Each icon name in a group
 * maps to Icons.GetIconPath of the group and name joined with Path.Combine. The finished text is
 * stored in the static mJSON through the JSON property and reused by later requests while it is
 * non-empty.
 */
using MivaLia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace GARTANO.js
{
	public class IconsJs : IHttpHandler
	{
		/// <summary>
		/// Group name to icon names. Each key becomes a property name in the script and the base
		/// path for its icons. Changes made after the text has been cached do not appear in it.
		/// </summary>
		public static Dictionary<string, List<string>> icons = new Dictionary<string, List<string>>();
        
        /// <summary>
        /// An empty string means the script has not been built yet.
        /// </summary>
        private static string mJSON = "";
		static IconsJs()
		{
            icons["Listing"] = new List<string>()
				{
                    "vault",
					"CommonViewFolder",
					"UserViewFolder",
					"CommonOverlappingViewFolder",
					"UserOverlappingViewFolder",
					"virtual_folder",
					"standard_folder",
					"MultiFileDocument",
					"DocumentCollection",

                    //Icon Only
					"Default",
					"assignment",
					"assignment_completed",
					"RelationshipsFrom",
					"RelationshipsTo",
					"RelationshipsFromAndTo",

					//48 icons
					"CommonViewFolder48",
					"UserViewFolder48",
					"CommonOverlappingViewFolder48",
					"UserOverlappingViewFolder48",
					"PropertyFolder48",
					"TraditionalFolder48",

					"IconFavoritesView48",
                    "MultiFileDocument48",
					"DocumentCollection48",
					"WorkflowStates",
					"favorites",
                    "ArrowDown",
					"ArrowUp",
                    "ArrowDownWhite",
					"ArrowUpWhite",

                    "CollectionMembers",
                    "assigned_to_me",
					"checked_out_to_me",
					"recently_accessed",
					"go_to",
					"IconsAssignedToMe",
                    "IconsRecentlyAccessedByMe",
					"IconsCheckedOutToMe",

					"Assignment32",
                    "AssignmentCompleted32",
					"upload_files",
					"file_transfers",

                    "AssignmentCompleted48",
                    "AssignmentRejected48",
					"AssignmenRejectedt32",
					"assignment_rejected",
                    "Assignment48",
					"MultipleItems48"
				};
			icons["Overlays"] = new List<string>()
				{
					"CheckedOutCurrent",
					"checkedoutotheroverlay",
					"PreviousVersion",
					"waiting_overlay",

					"CheckedOutCurrentGIF",
					"CheckedOutOtherGIF",
					"PreviousVersionGIF",
					"PendingGIF",

					"CheckedOutCurrent48c32",
					"CheckedOutOther48c32",
					"PreviousVersion48c32",
					"Pending48c32"
				};
			icons["Commands"] = new List<string>()
				{
					"Assignments",
					"CheckIn",
					"CheckOut",
					"History",
					"GetShareLink",
					"Properties",
					"Delete",
					"Refresh",
					"UndoCheckOut",
					"new_item_icon",
					"SetFilter",
					"AddRemove",
					"Skydrive",
					"ShareasPDFviaSkyDrive",
					"RemoveProperty",
					"Checked",
					"MakeCopy",
					"LogOut",
					"show_metadata",
					"hide_metadata",
					"Vaults",
					"NewAnnotation",
					"ShowAnnotation",
					"HideAnnotation",
					"EditAnnotation",
					"SaveAnnotation",
					"CommandPalette",
					"download_file",
					"OpenFile",
					"add_file"

				};
			icons["Expand_Collapse"] = new List<string>()
				{
					"FilesandRelatedObjectsCollapsed",
					"FilesandRelatedObjectsExpanded",
					"FilesOnlyCollapsed",
					"FilesOnlyExpanded",
					"RelatedObjectsCollapsed",
					"RelatedObjectsExpanded",
                    "IconGroupsExpanded",
					"IconGroupsCollapsed",
					"IconOnlyRelatedObjectsCollapsed",
					"IconOnlyRelatedObjectsExpanded",
					"Throbber",
					"IconRefinementExpandCollapse"
				};
			icons["Dialog"] = new List<string>()
				{
					"Warning",
					"Information",
					"Close",
					"Close_white"
				};
			icons["Common"] = new List<string>()
				{
					"ImageSpacer"
				};
		}

		public void ProcessRequest(HttpContext context)
		{
			// Text built during one request, including its Extensions entries, is served unchanged
			// to later requests.
			var json = JSON;
            if (json == "")
            {
                var builder = new StringBuilder();
                var writer = new IconWriter(builder, 8);
                
				builder.AppendLine("MFNamespace('GARTANO.Icons', {");
				//File Extensions
				builder.AppendLine("\tExtensions: {");

			    var first = true;
				foreach (var icon in GARTANO.Icons.GetIcons(context, "Extensions"))
				{
					// A comma goes before every extension entry except the first: two entries give
					// "'a': 'x'," on one line and "'b': 'y'" on the next.
					if (!first)
						builder.AppendLine(",");

					builder.Append(string.Format("\t\t'{0}': '{1}'", icon.Key, icon.Value));
					first = false;
				}
				builder.AppendLine();
				builder.AppendLine("\t}");

				foreach (var folder in icons)
				{
					// Each group begins with a comma because the Extensions object always comes
					// before it, as in ",\tListing: {".
					builder.Append(",\t");
					builder.Append(folder.Key);
					builder.AppendLine(": {");
					writer.BasePath = folder.Key;
					for (int i = 0; i < folder.Value.Count; i++)
					{
						// The final icon of a group is flagged as last so that no trailing comma
						// is written.
						writer.WriteIcon(folder.Value[i], i + 1 == folder.Value.Count);
					}
					builder.AppendLine("\t}");
				}
				builder.AppendLine("});");
				
                JSON = builder.ToString();
                json = builder.ToString();
            }

			context.Response.ContentType = "text/javascript";
			context.Response.Write(json);
			
		}

		public string JSON
		{
			get
			{
				lock (mJSON)
				{
					return mJSON;
				}
			}
			set
			{
				lock (mJSON)
				{
					mJSON = value;
				}
			}
		}

		public bool IsReusable
		{
			get { return false; }
		}

		/// <summary>
		/// Writes one "name: 'path'" line per icon with indentCount spaces in front. With BasePath
		/// "Dialog", name "Close" and last false, it writes eight spaces, Close: '&lt;path of
		/// Dialog and Close&gt;', and a comma.
		/// </summary>
		private class IconWriter
		{
			private StringBuilder builder;
			private string indent;

			public IconWriter(StringBuilder builder, int indentCount)
			{
				this.builder = builder;
				indent = new string(' ', indentCount);
				BasePath = "";
			}

			/// <summary>
			/// This overload always treats the icon as not last, so it always appends a comma.
			/// </summary>
			public void WriteIcon(string name)
			{
				WriteIcon(name, false);
			}

			public void WriteIcon(string name, bool last)
			{
				builder
					.Append(indent)
					.Append(name)
					.Append(": '")
					.Append(Icons.GetIconPath(System.IO.Path.Combine(BasePath, name)))
					.Append("'");

				if (!last)
				{
					builder.Append(",");
				}

				builder.AppendLine();
			}

			/// <summary>
			/// Set once per group before its icons are written, so paths resolve inside that group.
			/// </summary>
			public string BasePath
			{
				get;
				set;
			}
		}
	}
}
