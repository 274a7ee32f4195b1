using System;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Common.Types;
using ExtensionAuthenticationSpecialUserType = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// A user for which a session is being authenticated.
	/// </summary>
	public class EffectiveUser
	{
		/// <summary>
		/// The user type.
		/// </summary>
		public ExtensionAuthenticationSpecialUserType UserType { get; set; }

		/// <summary>
		/// The authenticated user's ID. Required if <see cref="UserType"/> is either <see cref="ExtensionAuthenticationSpecialUserType.EAST_RequestingUser"/>
		/// or <see cref="ExtensionAuthenticationSpecialUserType.EAST_BackgroundUser"/>.
		/// </summary>
		public int UserId { get; set; }

		/// <summary>
		/// The reason for authentication.
		/// </summary>
		public AuthenticationReason AuthenticationReason { get; set; }

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public EffectiveUser(
			ExtensionAuthenticationSpecialUserType userType,
			int userId,
			AuthenticationReason reason
		)
		{
			UserType = userType;
			UserId = userId;
			AuthenticationReason = reason;
		}

		/// <summary>
		/// Checks if the two objects are the same.
		/// </summary>
		/// <param name="obj">The other object.</param>
		/// <returns>True if they are the same.</returns>
		public override bool Equals(object obj)
		{
			// Try to cast.
			EffectiveUser other = obj as EffectiveUser;
			// AuthenticationReason is ignored here and in GetHashCode, so two users differing only
			// by reason are equal and hash alike. The hash is UserType's hash times 23 plus
			// UserId's hash: for a type hash of 2 and ID 5, that gives 2*23+5 = 51.
			if (other == null)
				return false;

			// If same object, they are the same.
			if (this == obj)
				return true;

			// Not the same if user types are different
			if (this.UserType != other.UserType)
				return false;

			// Not the same if IDs are different.
			if (this.UserId != other.UserId)
				return false;

			// All are fine.
			return true;
		}

		/// <summary>
		/// Gets a hash code. Same calculation as TData does.
		/// </summary>
		/// <returns>A hash code.</returns>
		public override int GetHashCode()
		{
			// Pick the hash code the same as TData does.
			return UserType.GetHashCode() * 23 + UserId.GetHashCode();
		}

		/// <summary>
		/// Converts a user type to effective authentication reason.
		/// </summary>
		/// <param name="userType">Special user type.</param>
		/// <returns>The authentication reason.</returns>
		/// <exception cref="NotImplementedException">Thrown if an unknown special user type is passed in.</exception>
		public static AuthenticationReason ToAuthenticationReason(ExtensionAuthenticationSpecialUserType userType)
		{
			// Each special user type maps to exactly one reason. A value not listed throws instead
			// of falling back to a default.
			switch (userType)
			{
				case ExtensionAuthenticationSpecialUserType.EAST_RequestingUser:
					return AuthenticationReason.UI;
				case ExtensionAuthenticationSpecialUserType.EAST_BackgroundUser:
					return AuthenticationReason.Background;
				case ExtensionAuthenticationSpecialUserType.EAST_AnonymousUser:
					return AuthenticationReason.Anonymous;
				case ExtensionAuthenticationSpecialUserType.EAST_OtherUser:
					// Any other user is authenticated with the Automatic reason.
					return AuthenticationReason.Automatic;
				default:
					throw new NotImplementedException(string.Format(ErrorStrings.AuthenticationForUserTypeNotImplemented, userType.ToString()));
			}
		}
	}
}
