/*
 * Maps file extensions to icon directories listed in filetypes.txt under icons/filetype. It then
 * picks the file whose numeric name best fits a requested size. One shared instance loads the
 * mapping lazily on the first lookup, and every lookup scans the chosen directory on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace CyviRel.Web.Service.Utils
{
    public class FileIconCache
    {
        public static FileIconCache Default { get { return instance; } }

        private static FileIconCache instance = new FileIconCache();

        private Dictionary<string, string> fileTypes;

        private string BasePath;

        private void EnsureMapping()
        {
            if (fileTypes != null)
                return;

            var dict = new Dictionary<string, string>();

            var resBaseUrl = Path.Combine("icons", "filetype");
            var resBasePath = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, resBaseUrl);

            var mappingPath = Path.Combine(resBasePath, "filetypes.txt");

            BasePath = resBasePath;

            foreach (var line in File.ReadAllLines(mappingPath))
            {
                // Each line reads dir=ext1,ext2; the text before the first '=' is the icon
                // directory relative to the base path.
                var iconRelPath = line.Substring(0, line.IndexOf('='));

                var extensions = line.Substring(iconRelPath.Length + 1)
                                     .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                var iconFullPath = Path.Combine(resBasePath, iconRelPath);

                foreach (var extension in extensions)
                {
                    // Keys are lowercased to match the lowercased lookup; a repeated extension
                    // makes Add throw.
                    dict.Add(extension.ToLowerInvariant(), iconFullPath);
                }
            }

            fileTypes = dict;
        }

        public string GetFileIconPath(string extension, int requiredSize)
        {
            EnsureMapping();

            extension = extension.ToLowerInvariant();

            string dirPath;

            // Unknown extensions use the default directory.
            if (!fileTypes.TryGetValue(extension, out dirPath))
                dirPath = Path.Combine(BasePath, "default");

            var files = Directory.GetFiles(dirPath);

            string bestCandidate = null;

            int bestSize = 0;

            foreach (var file in files)
            {
                int sizeVal;
                var sizeStr = Path.GetFileNameWithoutExtension(file);
                if (int.TryParse(sizeStr, out sizeVal))
                {
                    // With requiredSize 24 and files 16, 32 and 48: 16 is taken while below
                    // target, 32 replaces it, and 48 loses to the smaller 32.
                    if (bestSize < requiredSize && sizeVal > bestSize)
                    {
                        bestCandidate = file;
                        bestSize = sizeVal;
                    }
                    else if (sizeVal > requiredSize && sizeVal < bestSize)
                    {
                        bestCandidate = file;
                        bestSize = sizeVal;
                    }
                    if (bestSize == requiredSize)
                        break;
                }
            }

            // Null if no file name parses as an integer.
            return bestCandidate;
        }
    }
}
