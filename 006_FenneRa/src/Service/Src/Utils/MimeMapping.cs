using System;

namespace CyviRel.Web.Service.Utils
{
    /// <summary>The MIME type of a file extension (with or without the dot), or null when it is not known.</summary>
    public static class MimeMapping
    {
        public static string GetMimeMapping(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return null;
            string type = System.Web.MimeMapping.GetMimeMapping("file" + (extension.StartsWith(".") ? extension : "." + extension));
            return type == "application/octet-stream" ? null : type;
        }
    }
}
