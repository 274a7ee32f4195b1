/*
 * Drives the repository connector host through the calls the native server makes, against a
 * fixture folder and the server's notification list. Each test builds its own ConnectorHostFixture
 * in a using block and disposes it at the end. All tests except C9 start from LoggedIn(). FileOf,
 * Current and Listing turn paths into the host's argument types, read the version the host reports
 * now, and read the real files on disk, so each test can check the host's answer and its effect on
 * the folder. xUnit runs the tests of the ApplicationHost collection one after another, not in
 * parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using Xunit;
using Easut = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType;
using Fixture = CyviRel.Tests.ConnectorHostFixture;

namespace CyviRel.Tests
{
    /// <summary>Jobs C3 to C10: the host called as the native server calls it, over a.txt, b.txt and sub/c.txt.</summary>
    [Collection("ApplicationHost")]
    public class RepositoryConnectorTests
    {
        /// <summary>
        /// Pairs the fixture's object ID for the path with an unmanaged file version named by the
        /// same path, which is the shape the host's per-file calls take. C4 passes "missing.txt"
        /// through it and expects the read check to answer false rather than throw.
        /// </summary>
        static ObjFileVer FileOf(string path) => new ObjFileVer(Fixture.File(path).ObjID, FileVer.Unmanaged(path));

        /// <summary>
        /// Asks the host rather than the fixture, so after an upload or a rename the caller gets
        /// the version the host reports now. Single throws if the host returns more or fewer than
        /// one entry.
        /// </summary>
        static ObjVer Current(Fixture f, string path) => f.Host.GetObjectInfo(f.User(), Fixture.Files(path)).Single().ObjVer;

        /// <summary>
        /// Lists every file under the root recursively, cut to a path relative to the root and
        /// sorted, so expected arrays can be written in order. The +1 drops the separator after
        /// Root: Root + "/sub/c.txt" becomes "sub/c.txt". Directories are not listed, so an emptied
        /// subfolder leaves no trace.
        /// </summary>
        static string[] Listing(Fixture f) => Directory.GetFiles(f.Root, "*", SearchOption.AllDirectories).Select(p => p.Substring(f.Root.Length + 1)).OrderBy(p => p).ToArray();

        /// <summary>
        /// The host offers one external view. Its contents are split into the subfolder and the two
        /// top-level files; c.txt appears only under sub. Looking the subfolder up by the id that
        /// GetFolderContents returned yields its location chain from the root.
        /// </summary>
        [Fact]
        public void C3_RootViewFolderContentsAndFolderData()
        {
            using (var f = new Fixture().LoggedIn())
            {
                var view = f.Host.GetExternalViewFolders(f.User()).Single();
                // A tuple compares the item id and the icon id in one assertion.
                Assert.Equal(("/", "localfolder"), (view.Id.RepositoryItemId, view.IconId));

                var contents = f.Host.GetFolderContents(f.User(), view.Id, 0);
                Assert.Equal(new[] { "sub" }, contents.ExternalViewFolders.Select(v => v.DisplayName));
                // Object ids are the relative path with a "file!" prefix; C6 and C8 show the same
                // form for renamed and nested files.
                Assert.Equal(new[] { "file!a.txt", "file!b.txt" }, contents.Objects.Select(o => o.ObjID.RepositoryItemId));
                // Sizes are byte counts of the fixture's contents: b.txt holds 6 bytes, the
                // "bravo!" that C5 downloads.
                Assert.Equal(new[] { 5L, 6L }, contents.Objects.Select(o => o.Files.Single().LogicalSize));

                // The subfolder is found by the id the contents call returned, so this checks that
                // folder ids round-trip between the two calls.
                var sub = f.Host.GetExternalViewFolders(f.User(), null, null, new ExternalRepositoryIDCollection { contents.ExternalViewFolders[0].Id }).Single();
                // The location runs from the root down to the folder itself.
                Assert.Equal(new[] { "/", "sub" }, sub.Location.Select(l => l.ExternalRepositoryID.RepositoryItemId));
            }
        }

        /// <summary>
        /// Missing objects keep their slot in every result. Object calls give null for them and the
        /// checks give false, so callers can match results to requests by position.
        /// </summary>
        [Fact]
        public void C4_ObjectInfoPropertiesDataPermissionsVisibilityAndFileAccess()
        {
            using (var f = new Fixture().LoggedIn())
            {
                var ctx = f.User();
                var ids = Fixture.Files("a.txt", "missing.txt", "sub/c.txt");
                // The title is the file name without its extension. The null-conditional keeps the
                // null entry for missing.txt from throwing.
                Assert.Equal(new[] { "a", null, "c" }, f.Host.GetObjectInfo(ctx, ids).Select(o => o?.Title));
                // Only property def 0 is requested. Its text is the full file name with its
                // extension, unlike the title above.
                var name = f.Host.GetObjectProperties(ctx, Fixture.Files("sub/c.txt"), new[] { 0 }, false, false).Single().Single(p => p.PropertyDef == 0);
                Assert.Equal("c.txt", name.Value.Value.Text);

                // Results stay paired with the requested objects when one of them is missing.
                var all = new ObjectDataRequestFlags { ObjectInfoRequested = true, PropertyValuesRequested = true, AclRequested = true };
                Assert.Equal(new[] { "a", null, "c" }, f.Host.GetObjectDataIfAvailable(ctx, all, all, ids).Select(o => o?.Title));

                // Group permissions become access control entries once the server knows the replicated groups.
                Assert.Empty(f.Host.GetObjectPermissions(ctx, Fixture.Files("a.txt")).Single().Entries);
                f.Host.UpdateGroups(ctx);
                var acl = f.Host.GetObjectPermissions(ctx, Fixture.Files("a.txt")).Single();
                // Each entry is reduced to its subject id and its permission value. The expected
                // pairs follow the fixture's groups and the order in which the host lists them.
                Assert.Equal(new[] { (101u, 3), (102u, 255) }, acl.Entries.Select(e => (e.Subject.Id, (int)e.Permissions)));

                var visibility = f.Host.VerifyVersionVisibility(ctx, Extensibility.ExternalRepositories.VersionVisibilityCheckContext.Default, Fixture.Files("a.txt", "missing.txt")).ToList();
                Assert.Equal(new[] { true, false }, visibility.Select(v => v.VersionVisible));
                // One boolean per requested file version, in the order given.
                Assert.Equal(new[] { true, false }, f.Host.VerifyObjectFileVersionReadAccess(ctx, new[] { FileOf("a.txt"), FileOf("missing.txt") }.ToList()));
            }
        }

        /// <summary>
        /// A download returns the whole file. A completed upload writes the new content to disk and
        /// gives a newer version, which is also the version the host reports afterwards.
        /// </summary>
        [Fact]
        public void C5_DownloadAndUploadANewVersion()
        {
            using (var f = new Fixture().LoggedIn())
            {
                var download = f.Host.DownloadFile(f.User(), FileOf("b.txt"));
                Assert.Equal(6, download.Size);
                // Read asks for up to 100 bytes. read reports the 6 actually returned, and only
                // that prefix is decoded.
                byte[] bytes = download.Read(100, out int read);
                download.Close();
                download.Dispose();
                Assert.Equal("bravo!", Encoding.UTF8.GetString(bytes, 0, read));

                // Taken before either upload. Both uploads start from this version, and the final
                // one must end with a higher sort key.
                var before = Current(f, "b.txt");
                // An upload disposed before it is closed ends, and leaves the file to the next one.
                var aborted = f.Host.UploadFile(f.User(), before, new ObjectFile("b.txt", FileVer.Unmanaged("b.txt"), 11, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow));
                aborted.Write(Encoding.UTF8.GetBytes("bra"));
                aborted.Dispose();
                // This upload reuses the base version of the aborted one, and the test expects it
                // to be accepted.
                var upload = f.Host.UploadFile(f.User(), before, new ObjectFile("b.txt", FileVer.Unmanaged("b.txt"), 11, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow));
                upload.Write(new byte[0]); // an empty write is no end of the data
                // A pause between writes; the upload is expected to stay open across it.
                Thread.Sleep(200);
                upload.Write(Encoding.UTF8.GetBytes("bravo again"));
                upload.Close();
                // The updated version is read after Close and before Dispose.
                var after = upload.GetUpdatedObjVer();
                upload.Dispose();
                Assert.True(after.Version.SortKey > before.Version.SortKey);
                Assert.Equal(after.Version.RepositoryObjectVersionId, Current(f, "b.txt").Version.RepositoryObjectVersionId);
                Assert.Equal("bravo again", File.ReadAllText(Path.Combine(f.Root, "b.txt")));
            }
        }

        /// <summary>
        /// A plain delete moves the file into .deleted under the root. Undelete brings it back. A
        /// destroying delete removes the file for good. Renames change the object's id and notify
        /// the server.
        /// </summary>
        [Fact]
        public void C6_DeleteUndeleteDestroyAndRename()
        {
            using (var f = new Fixture().LoggedIn())
            {
                var ctx = f.User();
                // The first flag is false here. The destroying call below passes true.
                f.Host.DeleteObjects(ctx, Fixture.Files("a.txt"), false, false, out var deleted, out var error);
                Assert.Null(error);
                Assert.False(deleted.Single().ObjectVisible);
                // A soft delete is visible on disk as a move into .deleted/ under the root.
                Assert.Equal(new[] { ".deleted/a.txt", "b.txt", "sub/c.txt" }, Listing(f));
                // The out error stays null on success. For an unknown file it is set, while the
                // result still lists the object as not visible.
                f.Host.DeleteObjects(ctx, Fixture.Files("missing.txt"), false, false, out var missing, out error);
                Assert.NotNull(error);
                Assert.False(missing.Single().ObjectVisible);

                f.Host.UndeleteObjects(ctx, Fixture.Files("a.txt"), false, out var undeleted, out error);
                Assert.True(undeleted.Single().ObjectVisible);
                // After the destroy, sub/c.txt has no .deleted copy: the listing below holds only
                // alpha.md and b.txt.
                f.Host.DeleteObjects(ctx, Fixture.Files("sub/c.txt"), true, false, out var destroyed, out error);
                Assert.Null(error);

                // RenameObject takes a title without an extension and keeps ".txt", so the id
                // becomes "file!alpha.txt".
                Assert.Equal("file!alpha.txt", f.Host.RenameObject(ctx, Current(f, "a.txt"), "alpha").RepositoryItemId);
                // The object now has a new id, so its version is fetched under "alpha.txt".
                // RenameFile takes the title and the extension separately.
                Assert.Equal("file!alpha.md", f.Host.RenameFile(ctx, Current(f, "alpha.txt"), FileVer.Unmanaged("alpha.txt"), "alpha", "md").RepositoryItemId);
                Assert.Equal(new[] { "alpha.md", "b.txt" }, Listing(f));
                // The renames' change events run on a background task: the host stops once each has reached both indexes.
                int Removals() { lock (f.Server.DataAccess.Notifications) return f.Server.DataAccess.Notifications.Count(n => n == "IndexerEvent_QuickRemoveNeeded for LocalFolder"); }
                // Polls at most 50 times at 100 ms, about 5 seconds. Two renames, each reaching
                // two indexes, give 2 × 2 = 4 removal notices.
                for (int wait = 0; wait < 50 && Removals() < 4; wait++)
                    Thread.Sleep(100);
                // Exactly 4 also rules out a notice sent twice.
                Assert.Equal(4, Removals());
            }
        }

        /// <summary>
        /// A lock held by one user makes another user's lock attempt fail with AccessDenied. The
        /// other user's lock check then throws. After a release the other user can lock the file,
        /// and the first user's forced discard removes that lock again.
        /// </summary>
        [Fact]
        public void C7_LockVerifyReleaseAndDiscard()
        {
            using (var f = new Fixture().LoggedIn())
            {
                var alice = f.User();
                var bob = f.User(3);
                // The second user needs its own repository login before it can try to lock.
                f.Host.LoginWithExtensionAuthentication(bob, Fixture.Connection, Fixture.Credentials("bob", "bricks"));

                f.Host.LockObjects(alice, Fixture.Files("b.txt"), false, out var locked, out var error);
                Assert.Null(error);
                Assert.Equal("file!b.txt", locked.Single().RepositoryItemId);
                // For the lock's holder this call returns without throwing.
                f.Host.VerifyObjectLock(alice, Fixture.Files("b.txt"));

                // A second lock by bob, who may edit, is refused by alice's lock: nothing is locked for bob.
                f.Host.LockObjects(bob, Fixture.Files("b.txt"), false, out locked, out error);
                Assert.Empty(locked);
                // The refusal comes back as a ConnectorException in the out error, not as a thrown
                // exception.
                Assert.Equal(Extensibility.ExternalRepositories.ErrorType.AccessDenied, Assert.IsAssignableFrom<Extensibility.ExternalRepositories.Exceptions.ConnectorException>(error).ErrorType);
                Assert.Throws<Extensibility.ExternalRepositories.Exceptions.LockOverriddenException>(() => f.Host.VerifyObjectLock(bob, Fixture.Files("b.txt")));

                f.Host.ReleaseLockForObjects(alice, Fixture.Files("b.txt"), false, out var released, out error);
                // Release succeeds only for the holder's own lock, and returns the one released
                // object.
                Assert.Single(released);
                // Once alice's lock is gone bob's lock is taken; a forced discard by alice removes it.
                f.Host.LockObjects(bob, Fixture.Files("b.txt"), false, out locked, out error);
                Assert.Single(locked);
                // The first flag forces the discard of a lock the caller does not hold.
                f.Host.DiscardLockForObjects(alice, Fixture.Files("b.txt"), true, false, out var discarded, out error);
                Assert.Null(error);
                Assert.Single(discarded);
                // A discarded lock fails verification the same way a refused one did.
                Assert.Throws<Extensibility.ExternalRepositories.Exceptions.LockOverriddenException>(() => f.Host.VerifyObjectLock(bob, Fixture.Files("b.txt")));
            }
        }

        /// <summary>
        /// Metadata is fetched in batches of 2 from the beginning. Each batch moves the request's
        /// cursor to the last version seen. The file index returns every file with its size. A
        /// rename notifies the server and surfaces in the next metadata batch.
        /// </summary>
        [Fact]
        public void C8_IndexesTheWholeFolderAndReindexesAChangeQuickly()
        {
            using (var f = new Fixture().LoggedIn())
            {
                // The configured indexes come in a fixed order: Metadata first, then File.
                Assert.Equal(new[] { "Metadata", "File" }, f.Host.GetConfiguredIndexes().Select(i => i.IndexInfo.IndexedDataType.ToString()));
                // DateTime.MinValue together with FromBeginning makes the first batch start before
                // any object.
                var start = new LogicalTimestamp(new LogicalTimestampString { CreatedAtUtc = DateTime.MinValue }, LogicalTimestampType.FromBeginning);
                var metadata = new IndexingRequest { ExternalRepository = Fixture.Connection, IndexedDataType = IndexedDataType.Metadata, LastVersion = start };
                // The file request copies the metadata request at the same start and only changes
                // the indexed data type.
                var files = new IndexingRequest(metadata, start) { IndexedDataType = IndexedDataType.File };

                // Reassigns the captured metadata request, so each call resumes after the previous
                // batch. Three objects in batches of 2 give 2, then 1, then none.
                string[] NextObjects()
                {
                    var batch = f.Host.GetNextObjectsForMIX(metadata, 2, null);
                    metadata = new IndexingRequest(metadata, batch.LastSeenVersion);
                    return batch.Results.Select(r => r.Object.ObjID.RepositoryItemId + (r.Object.Destroyed ? " destroyed" : "")).ToArray();
                }
                Assert.Equal(new[] { "file!a.txt", "file!b.txt" }, NextObjects());
                Assert.Equal(new[] { "file!sub/c.txt" }, NextObjects());
                Assert.Empty(NextObjects());
                // A batch size of 10 covers all three files at once. The sizes 5, 6 and 7 are the
                // fixture files' byte counts.
                var fileBatch = f.Host.GetNextFilesForFIX(files, 10, true);
                Assert.Equal(new[] { ("a.txt", 5L), ("b.txt", 6L), ("sub/c.txt", 7L) }, fileBatch.Results.Select(r => (r.File.ObjFileVersion.FileVer.FileId.RepositoryFileId, r.File.LogicalSize)));

                // A rename changes the object's identity: the server is told, and the next batch re-indexes it.
                f.Host.RenameObject(f.User(), Current(f, "a.txt"), "alpha");
                // Waits up to about 5 seconds for the removal notice. The update notice is then
                // expected to be there as well.
                for (int wait = 0; wait < 50 && !f.Server.DataAccess.Notifications.Contains("IndexerEvent_QuickRemoveNeeded for LocalFolder"); wait++)
                    Thread.Sleep(100);
                Assert.Contains("IndexerEvent_QuickUpdateNeeded for LocalFolder", f.Server.DataAccess.Notifications);
                // The cursor left after the empty batch picks up both changes: the new id, and the
                // old id flagged as destroyed.
                Assert.Equal(new[] { "file!alpha.txt", "file!a.txt destroyed" }, NextObjects());
            }
        }

        /// <summary>
        /// Starts from a fixture that is not logged in. It checks that a wrong password fails, and
        /// that a test login with the right one leaves the user logged in. It also covers extension
        /// logins and logout for a second user, the indexing account, group replication and subject
        /// lookup.
        /// </summary>
        [Fact]
        public void C9_AuthenticationTargetsLoginsLogoutGroupsAndSubjects()
        {
            using (var f = new Fixture())
            {
                var alice = f.User();
                var target = f.Host.GetAuthenticationTargets(alice).Single();
                // The single target needs a separate repository login for each user.
                Assert.True(target.RequiresUserSpecificAuthentication);
                Assert.Equal("LocalFolder", target.PluginInfos.Single().Name);
                Assert.False(f.Host.IsLoggedIn(alice, Fixture.Connection));

                // A wrong password makes TestAuthentication throw. The correct one below leaves
                // the user logged in, as the next assertion checks.
                Assert.Throws<Extensibility.ExternalRepositories.Exceptions.AuthenticationFailedException>(
                    () => f.Host.TestAuthentication(alice, 2, Easut.None, Fixture.Connection, Fixture.Credentials("alice", "wrong")));
                f.Host.TestAuthentication(alice, 2, Easut.None, Fixture.Connection, Fixture.Credentials("alice", "rabbit"));
                Assert.True(f.Host.IsLoggedIn(alice, Fixture.Connection));
                // Only called here; nothing is asserted after it.
                f.Host.LoginAsDifferentUser(alice, Fixture.Connection);

                var bob = f.User(3);
                // A failed extension login surfaces as InvalidOperationException, not as the
                // authentication exception TestAuthentication throws.
                Assert.Throws<InvalidOperationException>(() => f.Host.LoginWithExtensionAuthentication(bob, Fixture.Connection, Fixture.Credentials("bob", "nope")));
                f.Host.LoginWithExtensionAuthentication(bob, Fixture.Connection, Fixture.Credentials("bob", "bricks"));
                Assert.True(f.Host.IsLoggedIn(bob, Fixture.Connection));
                // The server forgets bob's credentials, then the host drops his session.
                f.Server.DataAccess.RemoveExtensionAuthentication(3, Easut.None, Fixture.Connection);
                f.Host.Logout(bob, Fixture.Connection, 3, Easut.None);
                Assert.False(f.Host.IsLoggedIn(bob, Fixture.Connection));

                // Authenticates the indexing account through the IndexingUser type before groups
                // are updated.
                f.Host.TestAuthentication(f.User(1), int.MinValue, Easut.IndexingUser, Fixture.Connection, Fixture.Credentials("crawler", "crawl"));
                f.Host.UpdateGroups(alice);
                // The notification names each replicated group with its member count.
                Assert.Contains("update groups of LocalFolder: Staff (3 members), Editors (2 members)", f.Server.DataAccess.Notifications);
                var subject = new RepositoryAclSubject { RepositoryName = Fixture.Connection, RepositorySubjectId = "bob", RepositorySubjectType = CyviRel.Common.Types.Acl.AccessControlEntrySubjectType.User };
                // Subject properties come back keyed by name, here "email" for a user subject.
                Assert.Equal("bob@example.com", f.Host.GetSubjectProperties(alice, subject)["email"]);
            }
        }

        /// <summary>
        /// Each known icon id is returned as a PNG of the requested size.
        /// </summary>
        [Fact]
        public void C10_RepositoryIconsAsPng()
        {
            using (var f = new Fixture().LoggedIn())
            {
                // Four ids are requested. "none" is not a known icon and is left out, so three
                // come back in request order.
                var icons = f.Host.GetIcons(f.User(), new[] { "localfolder", "folder", "file", "none" }.Select(id => new ExternalRepositoryID(Fixture.Connection, id)), true, 16).ToList();
                Assert.Equal(new[] { "localfolder", "folder", "file" }, icons.Select(i => i.IconId));
                foreach (var icon in icons)
                {
                    // The first four bytes must be the PNG signature. BitConverter.ToString writes
                    // them as dash-separated hex.
                    Assert.Equal("89-50-4E-47", BitConverter.ToString(icon.Icon, 0, 4));
                    // Decoding with System.Drawing checks that the image is a valid PNG at the
                    // requested 16 by 16.
                    using (var image = System.Drawing.Image.FromStream(new MemoryStream(icon.Icon)))
                        Assert.Equal((16, 16), (image.Width, image.Height));
                }
            }
        }
    }
}
