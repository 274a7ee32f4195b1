// Stand-in for a transport plug-in (the product loads CyviRel.TransportPlugin.<Name>.dll but ships none).
// "LocalFolder{REMOTE}": a local folder REMOTE plays the remote side. Each upload becomes a
// package folder there; a download copies ready package folders into the local directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviRel.DataTransport.LocalFolder
{
    public class LocalFolderTransport : IDirectoryTransport
    {
        private readonly string localDirectory;
        private readonly string remoteDirectory;
        private bool cancelled;

        public LocalFolderTransport(string localDirectory, string options)
        {
            this.localDirectory = localDirectory;
            this.remoteDirectory = options;
            if (!Directory.Exists(remoteDirectory))
                throw new DirectoryNotFoundException("Remote folder not found: " + remoteDirectory);
        }

        public uint OptimalFileSplitSizeInMB { get { return 1; } }

        public IEnumerable<string> DownloadDirectories()
        {
            return DownloadDirectories(new TransportOptions());
        }

        public IEnumerable<string> DownloadDirectories(TransportOptions options)
        {
            var downloaded = new List<string>();
            foreach (string package in Directory.GetDirectories(remoteDirectory).OrderBy(d => d, StringComparer.Ordinal))
            {
                if (cancelled)
                    break;
                if (options.CheckReadyFileExistence && !File.Exists(Path.Combine(package, options.ReadyFileName)))
                    continue;
                if (options.CheckIgnoreFileExistence && File.Exists(Path.Combine(package, options.IgnoreFileName)))
                    continue;
                string name = Path.GetFileName(package);
                string target = Path.Combine(localDirectory, name);
                Directory.CreateDirectory(target);
                foreach (string file in Directory.GetFiles(package, Mask(options)))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                downloaded.Add(name);
            }
            return downloaded;
        }

        public void FinalizeDownload(string ignoreFileName, string directory)
        {
            File.WriteAllText(Path.Combine(remoteDirectory, directory, ignoreFileName), string.Empty);
        }

        public void FinalizeDownload(string ignoreFileName, IEnumerable<string> directories)
        {
            foreach (string directory in directories)
                FinalizeDownload(ignoreFileName, directory);
        }

        public void UploadDirectory()
        {
            UploadDirectory(new TransportOptions());
        }

        public void UploadDirectory(TransportOptions options)
        {
            string package = Path.Combine(remoteDirectory, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(package);
            // The ready file goes last: a package is complete once it is there.
            foreach (string file in Directory.GetFiles(localDirectory, Mask(options)).OrderBy(f => Path.GetFileName(f) == options.ReadyFileName))
            {
                if (cancelled)
                    return;
                File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
                File.Delete(file);
            }
        }

        public void Cancel()
        {
            cancelled = true;
        }

        public void RemoveSuccessfulDownload(IEnumerable<string> directories, string readyFileName)
        {
            foreach (string directory in directories)
                RemoveSuccessfulDownload(directory, readyFileName);
        }

        public void RemoveSuccessfulDownload(string directory, string readyFileName)
        {
            string package = Path.Combine(remoteDirectory, directory);
            if (File.Exists(Path.Combine(package, readyFileName)))
                Directory.Delete(package, true);
        }

        private static string Mask(TransportOptions options)
        {
            return string.IsNullOrEmpty(options.TransportFileMask) ? "*" : options.TransportFileMask;
        }
    }
}
