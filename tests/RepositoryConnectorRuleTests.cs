/*
 * Checks the rules under the external repository connector host. Some tests build their inputs
 * directly: identity conversions, the ACL mapping (reached through reflection), crawler positions
 * and call results. The session cache and authentication tests take a ConnectorHostFixture for its
 * host, user contexts, connection and credentials, and dispose it at the end. The xUnit collection
 * "ApplicationHost" keeps these tests from running in parallel with other tests of that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using Xunit;
using Easut = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType;
using Fixture = CyviRel.Tests.ConnectorHostFixture;

namespace CyviRel.Tests
{
    /// <summary>The rules the repository jobs rest on: identities, ACLs, crawler positions, the session cache, authentication.</summary>
    [Collection("ApplicationHost")]
    public class RepositoryConnectorRuleTests
    {
        [Fact]
        public void VaultIdsAndConnectorIdentitiesConvertBothWays()
        {
            // The declaration maps external type "file" to object type 0, the type the ObjIDs
            // below use.
            var declaration = new MappedRepositoryConnectorDeclaration(new RemoteHandle<RepositoryConnectorDeclaration>(new RepositoryConnectorDeclaration
            {
                ObjectTypes = { new ObjectTypeDeclaration { ExternalType = "file", ObjectTypeId = 0 } },
            }, null));
            // The repository item id joins the external type and the item id with '!':
            // "file!sub/c.txt" splits into type file and id sub/c.txt, while "v7" with sort key 7
            // becomes VersionId and SortKey.
            var specific = new ObjVer(ObjID.Unmanaged(0, "Repo", "file!sub/c.txt"), ObjVerVersion.Unmanaged("v7", 7));
            var identity = specific.ToIdentity();
            Assert.Equal(("file", "sub/c.txt", "v7", 7L), (identity.Type, identity.Id, identity.VersionId, identity.SortKey));
            // The fixture's file converts to an identity marked as latest.
            Assert.True(Fixture.File("a.txt").ToIdentity().IsLatest);
            // Going back needs the declaration, to map the type, and the repository name; the item
            // id and the version id survive the round trip.
            var back = identity.ToObjVer(declaration, "Repo");
            Assert.Equal((specific.RepositoryItemId, "v7"), (back.RepositoryItemId, back.Version.RepositoryObjectVersionId));

            // A file version adds its own version id, f3, to the identity of its object.
            var file = new ObjFileVer(specific, FileVer.Unmanaged("c.txt", "f3", 3)).ToIdentity();
            Assert.Equal((new ObjectIdentity("file", "sub/c.txt"), "f3"), (file.ObjectIdentity, file.FileVersionIdentity.FileVersionId));
            // A folder's external id becomes a folder identity with the same path.
            Assert.Equal(new FolderIdentity("sub"), new ExternalRepositoryID("Repo", "sub").ToFolderIdentity());

            // An id without the type separator, a type containing it, and a type the declaration does not map are refused.
            Assert.Throws<ArgumentException>(() => new ObjVer(ObjID.Unmanaged(0, "Repo", "sub/c.txt"), ObjVerVersion.Latest()).ToIdentity());
            // Since '!' separates type from id, a type that contains it is refused.
            Assert.Throws<ArgumentException>(() => new ObjectVersionIdentity("a!b", "x", null, 0).ToObjVer(declaration, "Repo"));
            // "folder" is not among the declaration's external types.
            Assert.Throws<ArgumentException>(() => new ObjectVersionIdentity("folder", "x", null, 0).ToObjVer(declaration, "Repo"));
        }

        /// <summary>
        /// Lets a subject carry its vault id directly instead of being looked up in the subject
        /// map.
        /// </summary>
        private class VaultUser : Subject, IInternalIdentity<int>
        {
            public int InternalIdentity { get; set; }
        }

        [Fact]
        public void PermissionsMapToAccessControlEntriesOfResolvedSubjectsAndDenyWins()
        {
            // Builds a group subject whose identity and name both come from the one id.
            Subject Group(string id) => new Subject { Identity = new UserGroupIdentity(id), Name = id, SubjectType = SubjectType.Group };
            // Only "staff" resolves to a vault group, with id 101; "unknown" has an entry without
            // an internal subject.
            var map = new AclSubjectMap(new[]
            {
                new RepositoryAclSubject { RepositoryName = "Repo", RepositorySubjectId = "staff", InternalSubjectType = AccessControlEntrySubjectType.UserGroup, InternalSubjectId = 101 },
                new RepositoryAclSubject { RepositoryName = "Repo", RepositorySubjectId = "unknown" },
            });
            var permissions = new List<Permissions>
            {
                new ObjectPermissions { Subject = Group("staff"), Read = PermissionType.Allow, Edit = PermissionType.Allow },
                new ObjectPermissions { Subject = Group("staff"), Edit = PermissionType.Deny },
                new ObjectPermissions { Subject = Group("unknown"), Read = PermissionType.Allow },
                new ObjectPermissions { Subject = new VaultUser { Identity = new UserIdentity("x"), SubjectType = SubjectType.User, InternalIdentity = -1 }, Delete = PermissionType.Allow },
            };
            // The mapping method is private and static, so it is found and invoked through
            // reflection with the repository name, the permissions and the map.
            var map2 = typeof(MappingHelper).GetMethod("MapPermissionsToAccessControlList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var entries = (AccessControlEntryCollection)map2.Invoke(null, new object[] { "Repo", permissions, map });

            // Four permissions give two entries: the two for staff merge into one, the unknown
            // group is dropped, and the vault user stays.
            Assert.Equal(2, entries.Count);
            Assert.Equal((AccessControlEntrySubjectType.UserGroup, 101u), (entries[0].Subject.Type, entries[0].Subject.Id));
            // Read is allowed from the first permission, and Edit is false because the second
            // permission's Deny wins over the first's Allow. Delete is null because neither set
            // it.
            Assert.Equal((true, false, (bool?)null), (entries[0].Allows(AccessControlEntryPermissions.Read), entries[0].Allows(AccessControlEntryPermissions.Edit), entries[0].Allows(AccessControlEntryPermissions.Delete)));
            // The internal id -1 is kept as an unsigned user id, so it reads back as
            // uint.MaxValue, 4294967295.
            Assert.Equal((uint.MaxValue, (bool?)true), (entries[1].Subject.Data.User, entries[1].Allows(AccessControlEntryPermissions.Delete)));
        }

        [Fact]
        public void FolderCrawlerPositionSurvivesItsJsonForm()
        {
            // The Stack is filled from the array in order, so "sub" ends on top and is popped
            // first after the round trip.
            var folders = new Stack<FolderIdentity>(new[] { new FolderIdentity("/"), new FolderIdentity("sub") });
            var objects = new Queue<ObjectVersionIdentity>(new[] { new ObjectVersionIdentity("file", "a.txt", "v1", 1) });
            var position = new FolderCrawlerPosition(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), null, null, null, folders, objects);
            var serializer = new DataContractJsonSerializer(typeof(FolderCrawlerPosition));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, position);
            // Rewinds before reading, since writing left the stream at its end.
            stream.Position = 0;
            var restored = (FolderCrawlerPosition)serializer.ReadObject(stream);

            // Positions compare by value, so the one read back from JSON equals the one written.
            Assert.Equal(position, restored);
            Assert.Equal("sub", restored.GetFoldersAsStack().Pop().Id);
            Assert.Equal("a.txt", restored.GetObjectsAsQueue().Dequeue().Id);
            // Changing only the queued objects breaks equality, so the queue takes part in the
            // comparison.
            restored.Objects = new[] { new ObjectVersionIdentity("file", "a.txt", "v2", 2) };
            Assert.NotEqual(position, restored);
        }

        [Fact]
        public void SessionCacheReusesAUsersSessionAndDisposesItWhenInvalidated()
        {
            using (var f = new Fixture())
            {
                var cache = new RepositorySessionCache(f.Host);
                var alice = new EffectiveUser(Easut.None, 2, AuthenticationReason.UI);
                // Asks for alice's session on the fixture connection with her credentials and no
                // user interaction; the out value is discarded.
                CacheableSession Take() => cache.GetSession(alice, f.User(), Fixture.Connection, Fixture.Credentials("alice", "rabbit"), true, false,
                    ExplicitLogin.No, DenyUserInteraction.Yes, f.Server.DataAccess, out _);

                var session = Take();
                cache.ReturnSessionToCache(alice, Fixture.Connection, session);
                // A returned session is handed out again to the same user and connection.
                Assert.Same(session, Take());
                // Taking it emptied the cache, so the next request gets a different session.
                Assert.NotSame(session, Take());
                // A user's session store refuses a request made for another user id, 3 instead of
                // 2.
                Assert.Throws<InvalidOperationException>(() => new RepositorySessionsOfUser(alice, f.Host)
                    .GetSessionCacheForConnection(new EffectiveUser(Easut.None, 3, AuthenticationReason.UI), f.User(3), Fixture.Connection, out _));

                cache.ReturnSessionToCache(alice, Fixture.Connection, session);
                cache.InvalidateCachedSessions(Fixture.Connection);
                // Invalidating the connection disposed the session that was returned just before,
                // so using it now throws.
                Assert.Throws<ObjectDisposedException>(() => session.Session.Value.GetCurrentUserData(null));
            }
        }

        [Fact]
        public void AuthenticationHelperResolvesUsersAndDecidesWhatFailuresMean()
        {
            using (var f = new Fixture())
            {
                f.Host.TryGetConnection(Fixture.Connection, out var connection);
                EffectiveUser Resolve(CallContext ctx) => AuthenticationHelper.ResolveEffectiveUser(ctx, Fixture.Connection, connection, out _);
                // A user context resolves to that user's id, 2, for UI use.
                Assert.Equal((Easut.None, 2, AuthenticationReason.UI), Of(Resolve(f.User())));
                // Background and permission contexts resolve to special users, each with
                // int.MinValue as its id.
                Assert.Equal((Easut.IndexerUser, int.MinValue, AuthenticationReason.IndexingUser), Of(Resolve(CallContext.Background)));
                Assert.Equal((Easut.PermissionCacheUpdatingUser, int.MinValue, AuthenticationReason.PermissionCacheUpdatingUser), Of(Resolve(CallContext.Permissions)));

                // Without cached credentials and without asking the user, no session is opened.
                Assert.Throws<AuthenticationDeniedException>(() => AuthenticationHelper.ForUser(Resolve(f.User()), f.User(), Fixture.Connection, null, false, false,
                    ExplicitLogin.No, DenyUserInteraction.Yes, connection, f.Server.DataAccess, info => connection.Value.Open(info)));

                var user = Resolve(f.User());
                // No user means nothing to remove.
                Assert.False(AuthenticationHelper.CanRemoveInvalidCredentials(null, new AuthenticationFailedException()));
                // An authentication failure counts even as the inner exception of a
                // ConnectorException, while missing shared credentials and a missing item do not.
                Assert.True(AuthenticationHelper.CanRemoveInvalidCredentials(user, new ConnectorException("wrapped", new AuthenticationFailedException())));
                Assert.False(AuthenticationHelper.CanRemoveInvalidCredentials(user, new SharedCredentialsMissingException("indexer")));
                Assert.False(AuthenticationHelper.CanRemoveInvalidCredentials(user, new NotFoundException()));
            }
        }

        [Fact]
        public void CallResultsThrowTheirErrorUnlessAMissingItemIsAccepted()
        {
            var missing = new ConnectorCallResult(null, null, null, null, new ErrorInfo(ErrorType.ItemNotFound, "gone"));
            // Accepting a missing item lets an ItemNotFound result pass without throwing.
            missing.ThrowIfFailed(true);
            // Assert.Throws matches the exact type, so ThrowIfFailed must throw a plain Exception
            // that carries the error's message.
            Assert.Equal("gone", Assert.Throws<Exception>(() => missing.ThrowIfFailed(false)).Message);
        }

        /// <summary>
        /// Flattens an effective user into a tuple so one assert compares all three parts.
        /// </summary>
        static (Easut, int, AuthenticationReason) Of(EffectiveUser user) => (user.UserType, user.UserId, user.AuthenticationReason);
    }
}
