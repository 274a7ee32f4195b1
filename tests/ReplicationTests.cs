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
        static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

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
            string connection = "LocalFolder{" + remote + "}";
            var transport = new CallInterface();

            if (OnMono)
            {
                // FileRoutines calls kernel32, which Mono does not have: packing stops there.
                Assert.Throws<EntryPointNotFoundException>(() => transport.ProcessDirectory(source, "key", connection));
                // Receiving goes through the plug-in first: the package arrives, then unpacking stops at kernel32.
                string package = Path.Combine(remote, "p1");
                Directory.CreateDirectory(package);
                File.WriteAllText(Path.Combine(package, "MFREPacket0.ebin"), "x");
                File.WriteAllText(Path.Combine(package, "Ready.ebin"), "y");
                Assert.Throws<EntryPointNotFoundException>(() => transport.ProcessPackages(target, "key", connection, "{VAULT}", "Vault"));
                Assert.True(File.Exists(Path.Combine(target, "p1", "MFREPacket0.ebin")));
                return;
            }

            transport.ProcessDirectory(source, "key", connection);
            transport.ProcessPackages(target, "key", connection, "{VAULT}", "Vault");
            string received = Directory.GetDirectories(target).Single();
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(received, "a.txt")));
            transport.ProcessPackagesFinalize(received, connection);
        }

        [Fact]
        public void InitializerLoadsOnlyAValidPlugin()
        {
            string local = NewFolder(), remote = NewFolder();
            var initializer = new TransportInitializer();

            IDirectoryTransport plugin = initializer.Initialize(local, "LocalFolder{" + remote + "}");
            Assert.Equal("LocalFolderTransport", plugin.GetType().Name);

            var unknown = Assert.Throws<ApplicationException>(() => initializer.Initialize(local, "Nowhere{" + remote + "}"));
            Assert.Contains("CyviRel.TransportPlugin.Nowhere.dll", unknown.Message);
            Assert.Throws<ArgumentNullException>(() => initializer.Initialize(local, "LocalFolder{}"));
            Assert.Throws<ArgumentNullException>(() => initializer.Initialize(local, "{" + remote + "}"));
            Assert.Throws<ArgumentOutOfRangeException>(() => initializer.Initialize(local, "LocalFolder"));
            Assert.Throws<ArgumentNullException>(() => initializer.Initialize(" ", "LocalFolder{" + remote + "}"));

            // An assembly under a plug-in name that implements no IDirectoryTransport.
            string binFolder = Path.GetDirectoryName(typeof(TransportInitializer).Assembly.Location);
            File.Copy(typeof(TransportOptions).Assembly.Location, Path.Combine(binFolder, "CyviRel.TransportPlugin.Empty.dll"), true);
            var empty = Assert.Throws<ApplicationException>(() => initializer.Initialize(local, "Empty{x}"));
            Assert.Contains("does not contain a class", empty.Message);
        }

        [Fact]
        public void SplitAndJoinAcrossPartBoundaries()
        {
            string folder = NewFolder();
            byte[] data = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
            if (OnMono)
            {
                // The parts are opened through kernel32 handles that a Mono FileStream cannot use.
                Assert.Throws<EntryPointNotFoundException>(() => new SplitStream(1000, "Part", folder));
                return;
            }

            using (var split = new SplitStream(1000, "Part", folder))
            {
                split.Write(data, 0, 700);
                split.Write(data, 700, 1800);
            }
            Assert.Equal(3, Directory.GetFiles(folder, "Part*.ebin").Length);
            var joined = new MemoryStream();
            using (var join = new JoinStream("Part", folder))
                join.CopyTo(joined);
            Assert.Equal(data, joined.ToArray());
        }
    }
}
