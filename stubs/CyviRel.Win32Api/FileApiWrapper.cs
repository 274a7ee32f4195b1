// Stand-in for the maker's CyviRel.Win32Api assembly (not shipped with these files):
// only the two path helpers that 007's ReplicationClass calls.
using System;
using System.IO;

namespace CyviRel.Win32Api.IO
{
    public static class FileApiWrapper
    {
        private const string LongPathPrefix = @"\\?\";

        /// <summary>Adds the Win32 long-path prefix (\\?\ or \\?\UNC\) to a path that has none.
        /// Other systems know no such prefix: there the path stays as it is.</summary>
        public static string PrependLongPathIdentifier(string path)
        {
            if (Path.DirectorySeparatorChar != '\\' || path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                return path;
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return LongPathPrefix + @"UNC\" + path.Substring(2);
            return LongPathPrefix + path;
        }

        /// <summary>The parent directory of a path, with its trailing separator.</summary>
        public static string GetParentDirectoryName(string path)
        {
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar);
            int index = trimmed.LastIndexOf(Path.DirectorySeparatorChar);
            return index < 0 ? string.Empty : trimmed.Substring(0, index + 1);
        }
    }
}
