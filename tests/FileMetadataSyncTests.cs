/*
 * Tests how the file metadata updater picks a format updater. A normal constructor call fails
 * during type initialization because the licence file is missing. So the second test creates an
 * instance without running its constructor and sets its private updaters dictionary by reflection
 * to hold one extension-keyed updater. It then checks that UpdateFileMetadata passes the source
 * file to the updater for that extension. For an unknown extension it returns false when the last
 * argument is false and throws when it is true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using CyviRel.FileMetadataSync;
using CyviRel.FileMetadataSync.FileFormats;
using CyviRelAPI;
using Xunit;

namespace CyviRel.Tests
{
    public class FileMetadataSyncTests
    {
        /// <summary>
        /// Test double that records each source path it receives, reports success every time, and
        /// claims only the .docx extension.
        /// </summary>
        class RecordingUpdater : IFileUpdater
        {
            public readonly List<string> Files = new List<string>();

            public bool UpdateDocumentMetadata(Vault vault, ObjVer objver, string srcFile, string dstFile)
            {
                Files.Add(srcFile);
                return true;
            }

            public IEnumerable<string> GetSupportedExtensions() { return new[] { ".docx" }; }
        }

        [Fact]
        public void CreatingTheUpdaterStopsAtTheAsposeLicenceCheck()
        {
            // The licence failure surfaces as a TypeInitializationException, so the message naming
            // the licence file is on the inner exception.
            var error = Assert.Throws<TypeInitializationException>(() => new FileMetadataUpdater());
            Assert.Contains("Aspose.Total.lic", error.InnerException.Message);
        }

        [Fact]
        public void UpdateFileMetadataPicksTheUpdaterByExtension()
        {
            // Behind the licence check: an updater whose constructor has not run, with one updater registered.
            var updater = (FileMetadataUpdater)FormatterServices.GetUninitializedObject(typeof(FileMetadataUpdater));
            var recording = new RecordingUpdater();
            // The key includes the leading dot, the same form as the extension in the error
            // message below.
            typeof(FileMetadataUpdater).GetField("updaters", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(updater, new Dictionary<string, IFileUpdater> { { ".docx", recording } });

            Assert.True(updater.UpdateFileMetadata(null, new ObjVer(), "report.docx", "out.docx", true));
            Assert.Equal(new[] { "report.docx" }, recording.Files);
            Assert.False(updater.UpdateFileMetadata(null, new ObjVer(), "notes.txt", "out.txt", false));
            var error = Assert.Throws<ApplicationException>(() => updater.UpdateFileMetadata(null, new ObjVer(), "notes.txt", "out.txt", true));
            Assert.Equal("Unrecognized extension: .txt", error.Message);
            // Still one entry: neither call with the unknown extension reached the recording
            // updater.
            Assert.Single(recording.Files);
        }
    }
}
