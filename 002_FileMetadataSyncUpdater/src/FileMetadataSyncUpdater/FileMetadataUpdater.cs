using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using CyviRel.FileMetadataSync.FileFormats;

namespace CyviRel.FileMetadataSync
{
    /// <summary>
    /// CyviRel File metadata update implementation for .NET.
    /// </summary>
    [ComVisible(true)]
    [Guid("18D4BBD0-78AE-5530-9CB0-7210FD23676D")]
    public class FileMetadataUpdater : IFileMetadataUpdater
    {
        /// <summary>
        /// Extensions compare case-insensitively, so ".XLSX" finds the ".xlsx" updater.
        /// </summary>
        private IDictionary<string, IFileUpdater> updaters = new Dictionary<string, IFileUpdater>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Constructor. Adds assembly resolver.
        /// </summary>
        public FileMetadataUpdater()
        {
            // Registered before the updaters are created, since creating them loads the Aspose
            // types.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // An extension claimed by both updaters goes to the one added last.
            AddUpdater(new Excel());
            AddUpdater(new Word());
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string folderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // "Aspose.Cells, Version=..., Culture=..." becomes "Aspose.Cells", which is looked up
            // as a .dll beside this assembly.
            string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
            string path = System.IO.Path.Combine(folderPath, assemblyName + ".dll");

            if (File.Exists(path))
            {
                return Assembly.LoadFrom(path);
            }

            // Otherwise only this assembly's exact full name is resolved. For any other name, null
            // lets the runtime report the failure.
            return args.Name == Assembly.GetExecutingAssembly().FullName ? Assembly.GetExecutingAssembly() : null;
        }

        private void AddUpdater(IFileUpdater updater)
        {
            foreach (var extension in updater.GetSupportedExtensions())
            {
                updaters[extension] = updater;
            }
        }

        /// <summary>
        /// Updates file metadata using metadata from CyviRel vault.
        /// </summary>
        /// <param name="vault">CyviRel API Vault object</param>
        /// <param name="objVer">CyviRel API ObjVer object to read metadata from</param>
        /// <param name="srcFile">Path to input file</param>
        /// <param name="dstFile">Path to output file</param>
        /// <returns>true if file was updated false otherwise</returns>
        public bool UpdateFileMetadata(CyviRelAPI.Vault vault, CyviRelAPI.ObjVer objVer, string srcFile, string dstFile, bool failOnUnsupportedFile)
        {
            // A file without an extension yields "", which matches no updater.
            string extension = Path.GetExtension(srcFile);
            if (extension.Length > 0 && extension[0] != '.')
                extension = '.' + extension;
            
            if (updaters.ContainsKey(extension))
            {
                return updaters[extension].UpdateDocumentMetadata(vault, objVer, srcFile, dstFile);
            }

            if (failOnUnsupportedFile)
                throw new ApplicationException("Unrecognized extension: " + extension);

            return false;
        }
    }
}
