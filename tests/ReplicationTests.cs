/*
 * Tests the replication transport end to end with a local-folder plug-in. ProcessDirectory packs a
 * source folder into the remote folder and empties the source. ProcessPackages unpacks into a
 * target folder under the same key, and ProcessPackagesFinalize removes the package from the
 * remote folder. Other tests check that a different key does not unpack, that TransportInitializer
 * loads a plug-in by the name before the braces of the connection string, and that SplitStream and
 * JoinStream cut and rejoin bytes at a fixed part size.
 */
using System;
using System.IO;
using System.Linq;
using CyviRel.DataTransport;
using CyviRel.ReplicationTransport;
using StreamSplitter;
using Xunit;

namespace CyviRel.Tests
{
    public class ReplicationTests
    {
        /// <summary>
        /// Each call makes a new, uniquely named folder under the temp path, so tests don't share
        /// files.
        /// </summary>
        static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "cyvirel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void ReplicatesAFolderThroughThePlugin()
        {
            string source = NewFolder(), target = NewFolder(), remote = NewFolder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            var data = new byte[1500000]; // over the plug-in's 1 MB part size: the package is split
            // A fixed seed gives the same bytes on every run, so a failure reproduces.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(Path.Combine(source, "sub", "b.bin"), data);
            // The plug-in name comes before the braces, and its argument, here the remote folder,
            // goes inside them.
            string connection = "LocalFolder{" + remote + "}";
            var transport = new CallInterface();

            transport.ProcessDirectory(source, "key", connection);
            // Sending moves the content: the source folder is left empty.
            Assert.Empty(Directory.GetFileSystemEntries(source));
            Assert.Equal(3, Directory.GetFiles(Directory.GetDirectories(remote).Single()).Length); // two parts and Ready.ebin
            transport.ProcessPackages(target, "key", connection, "{VAULT}", "Vault");
            // Unpacking creates a single subfolder in the target; Single fails if there is not
            // exactly one.
            string received = Directory.GetDirectories(target).Single();
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(received, "a.txt")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(received, "sub", "b.bin")));
            // Finalize takes the received folder and clears the package out of the remote folder,
            // leaving no subfolders there.
            transport.ProcessPackagesFinalize(received, connection);
            Assert.Empty(Directory.GetDirectories(remote));
        }

        [Fact]
        public void PackageSentWithAnotherKeyIsNotUnpacked()
        {
            string source = NewFolder(), target = NewFolder(), remote = NewFolder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            string connection = "LocalFolder{" + remote + "}";
            var transport = new CallInterface();

            transport.ProcessDirectory(source, "key", connection);
            var error = Record.Exception(() => transport.ProcessPackages(target, "other", connection, "{VAULT}", "Vault"));
            // With the wrong key, unpacking fails either with a cryptographic exception or with
            // the checksum mismatch message; the full exception text becomes the assertion
            // message.
            Assert.True(error is System.Security.Cryptography.CryptographicException || error.Message == "File MD5 mismatch", error.ToString());
            // The target subfolder is created, but the file in it is not written.
            Assert.False(File.Exists(Path.Combine(Directory.GetDirectories(target).Single(), "a.txt")));
        }

        [Fact]
        public void InitializerLoadsOnlyAValidPlugin()
        {
            string local = NewFolder(), remote = NewFolder();
            var initializer = new TransportInitializer();

            IDirectoryTransport plugin = initializer.Initialize(local, "LocalFolder{" + remote + "}");
            Assert.Equal("LocalFolderTransport", plugin.GetType().Name);

            // The assembly name is built from the name before the braces, as the message shows.
            var unknown = Assert.Throws<ApplicationException>(() => initializer.Initialize(local, "Nowhere{" + remote + "}"));
            Assert.Contains("CyviRel.TransportPlugin.Nowhere.dll", unknown.Message);
            // Empty braces, an empty name and a blank local folder each give
            // ArgumentNullException, while missing braces give ArgumentOutOfRangeException.
            Assert.Throws<ArgumentNullException>(() => initializer.Initialize(local, "LocalFolder{}"));
            Assert.Throws<ArgumentNullException>(() => initializer.Initialize(local, "{" + remote + "}"));
            Assert.Throws<ArgumentOutOfRangeException>(() => initializer.Initialize(local, "LocalFolder"));
            Assert.Throws<ArgumentNullException>(() => initializer.Initialize(" ", "LocalFolder{" + remote + "}"));

            // An assembly under a plug-in name that implements no IDirectoryTransport.
            string binFolder = Path.GetDirectoryName(typeof(TransportInitializer).Assembly.Location);
            // The copy goes next to the initializer's assembly; true overwrites a copy left by an
            // earlier run.
            File.Copy(typeof(TransportOptions).Assembly.Location, Path.Combine(binFolder, "CyviRel.TransportPlugin.Empty.dll"), true);
            var empty = Assert.Throws<ApplicationException>(() => initializer.Initialize(local, "Empty{x}"));
            Assert.Contains("does not contain a class", empty.Message);
        }

        [Fact]
        public void SplitAndJoinAcrossPartBoundaries()
        {
            string folder = NewFolder();
            // 2500 bytes whose values cycle through 0 to 255, so a byte joined in the wrong place
            // changes the data.
            byte[] data = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
            using (var split = new SplitStream(1000, "Part", folder))
            {
                // Writes of 700 bytes against parts of 1000: the second write crosses into part 1
                // at byte 1000 and the fourth into part 2 at byte 2000, giving three files.
                for (int i = 0; i < data.Length; i += 700)
                    split.Write(data, i, Math.Min(700, data.Length - i));
            }
            Assert.Equal(3, Directory.GetFiles(folder, "Part*.ebin").Length);
            // One write larger than two parts fills whole parts too.
            using (var split = new SplitStream(1000, "Whole", folder))
                split.Write(data, 0, data.Length);
            // Part files are named by prefix, index from 0 and .ebin; 2500 bytes give 1000 + 1000
            // + 500.
            Assert.Equal(new long[] { 1000, 1000, 500 }, Enumerable.Range(0, 3).Select(i => new FileInfo(Path.Combine(folder, "Whole" + i + ".ebin")).Length));
            var joined = new MemoryStream();
            // JoinStream reads the files with the Part prefix back into one stream in order.
            using (var join = new JoinStream("Part", folder))
                join.CopyTo(joined);
            Assert.Equal(data, joined.ToArray());
        }
    }
}
