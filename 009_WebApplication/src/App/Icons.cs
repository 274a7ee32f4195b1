using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace GARTANO
{
    /// <summary>
    /// The icons that the pages show: image files in the application's folder UI/Icons, one subfolder per group
    /// (Extensions, Listing, Overlays, ...). Paths are handed out relative to the application.
    /// </summary>
    public static class Icons
    {
        public const string IconFolder = "UI/Icons";

        private static readonly string[] Formats = { ".png", ".gif", ".ico" };

        /// <summary>The icons of one group: the file name (lower case, without its extension) to the icon's path.</summary>
        public static IEnumerable<KeyValuePair<string, string>> GetIcons(HttpContext context, string group)
        {
            string folder = context.Server.MapPath("~/" + IconFolder + "/" + group);
            if (!Directory.Exists(folder))
                yield break;

            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Formats.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    yield return new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(file).ToLowerInvariant(), IconFolder + "/" + group + "/" + Path.GetFileName(file));
            }
        }

        /// <summary>The path of the icon "Group/Name": the first of its formats that is there, else the PNG of that name.</summary>
        public static string GetIconPath(string name)
        {
            name = IconFolder + "/" + name.Replace('\\', '/');
            foreach (string format in Formats)
            {
                string file = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath("~/" + name + format) : null;
                if (file != null && File.Exists(file))
                    return name + format;
            }
            return name + ".png";
        }
    }
}
