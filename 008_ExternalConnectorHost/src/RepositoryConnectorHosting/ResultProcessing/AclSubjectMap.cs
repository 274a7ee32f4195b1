/*
 * Translates connector-side ACL subjects into internal access control entry subjects. The
 * constructor indexes user and group mappings by the pair of repository name and repository
 * subject id. GetSubject either builds a subject directly from an integer internal identity or
 * looks that pair up in the index, returning null when neither route gives a match.
 */
using System.Collections.Generic;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.Common.Definitions;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Holds the ACL subjects.
	/// </summary>
	public class AclSubjectMap
	{
		/// <summary>
		/// Tuple keys compare by component values, so a lookup built from new strings with the same
		/// repository name and id still finds the entry.
		/// </summary>
		private readonly Dictionary<System.Tuple<string, string>, AccessControlEntrySubject> subjectsByRepoNameAndId = new Dictionary<System.Tuple<string, string>, AccessControlEntrySubject>();

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="subjects">The subject mappings retrieved from the repository.</param>
		public AclSubjectMap(System.Collections.Generic.IEnumerable<RepositoryAclSubject> subjects)
		{
			// A repeated repository name and subject id pair makes Dictionary.Add throw, so the
			// subject list must not contain the same pair twice.
			foreach (var subject in subjects)
			{
				AccessControlEntrySubject acesSubject = null;
				if (subject.InternalSubjectType == AccessControlEntrySubjectType.UserGroup)
				{
					acesSubject = AccessControlEntrySubject.Group(subject.InternalSubjectId);
				}
				else if (subject.InternalSubjectType == AccessControlEntrySubjectType.User)
				{
					acesSubject = AccessControlEntrySubject.User(subject.InternalSubjectId);
				}
				else
				{
					// Mappings whose internal type is neither user nor user group are dropped and
					// can never be found by GetSubject.
					continue;
				}

				this.subjectsByRepoNameAndId.Add(System.Tuple.Create(subject.RepositoryName, subject.RepositorySubjectId), acesSubject);
			}
		}

		/// <summary>
		/// Gets the subject from ACL mapping.
		/// </summary>
		/// <param name="repositoryName">The repository name.</param>
		/// <param name="subject">The subject.</param>
		/// <returns>The ACE subject when successful, otherwise null.</returns>
		public AccessControlEntrySubject GetSubject(string repositoryName, Subject subject)
		{
			AccessControlEntrySubject targetSubject = null;

			// A subject that carries an integer internal identity skips the map entirely and is
			// converted directly.
			var subjectAsInternalIdentity = subject as IInternalIdentity<int>;
			if (subjectAsInternalIdentity != null)
			{
				targetSubject = new AccessControlEntrySubject();
				if (subject.SubjectType == SubjectType.User)
				{
					targetSubject.Type = AccessControlEntrySubjectType.User;

					// Any negative identity values are considered invalid.
					if (subjectAsInternalIdentity.InternalIdentity < 0)
					{
						// A negative identity is stored as uint.MaxValue, because Convert.ToUInt32
						// would throw an overflow for it; for example, -5 becomes 4294967295.
						targetSubject.Data.User = uint.MaxValue;
					}
					else
					{
						targetSubject.Data.User = System.Convert.ToUInt32(subjectAsInternalIdentity.InternalIdentity);
					}
				}
				else if (subject.SubjectType == SubjectType.Group)
				{
					targetSubject.Type = AccessControlEntrySubjectType.UserGroup;

					// Any negative identity values are considered invalid.
					if (subjectAsInternalIdentity.InternalIdentity < 0)
					{
						targetSubject.Data.Group = uint.MaxValue;
					}
					else
					{
						targetSubject.Data.Group = System.Convert.ToUInt32(subjectAsInternalIdentity.InternalIdentity);
					}
				}
				else
				{
					// Any integer-identity subject that is neither a user nor a group throws here
					// rather than returning null.
					throw new System.NotImplementedException("Only users and user groups are supported for permissions.");
				}
			}
			else
			{
				// On a miss, TryGetValue sets targetSubject to null, so unmapped subjects come
				// back as null.
				this.subjectsByRepoNameAndId.TryGetValue(System.Tuple.Create(repositoryName, subject.Identity.Id), out targetSubject);
			}

			return targetSubject;
		}
	}
}
