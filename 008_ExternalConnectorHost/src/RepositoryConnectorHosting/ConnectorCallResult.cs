/*
 * Wraps the outcome of one external repository connector call as an IResponse, pairing the
 * requested identity with the one the connector ended up with, plus any error. The ConstructFrom
 * overloads turn each connector response shape into this form, converting identities to ObjVer
 * through the given context. Callers can then check HasIdentityChanged and call ThrowIfFailed to
 * raise the error as an exception.
 */
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class ConnectorCallResult
		: IResponse
	{
		public ObjVer OriginalObjVer { get; private set; }

		public ObjectVersionIdentity OriginalObjectVersionIdentity { get; private set; }

		public ObjVer CurrentObjVer { get; private set; }

		public ObjectVersionIdentity CurrentObjectVersionIdentity { get; private set; }

		public ErrorInfo Error { get; private set; }

		/// <summary>
		/// Success depends only on Error being null, so a result with no current identity still
		/// counts as successful.
		/// </summary>
		public bool Successful { get { return this.Error == null; } }

		/// <summary>
		/// Returns null, so IResponse.Result also yields null and the version data itself is never
		/// kept.
		/// </summary>
		public ObjectVersionData ObjectVersionData { get { return null; } }

		/// <summary>
		/// Compares only the Id parts; a null current identity counts as changed unless the
		/// original Id is also null.
		/// </summary>
		internal bool HasIdentityChanged { get { return this.OriginalObjectVersionIdentity.Id != this.CurrentObjectVersionIdentity?.Id; } }

		#region IResponse Members

		Identity IResponse.RequestedIdentity { get { return this.OriginalObjectVersionIdentity; } }

		object IResponse.Result { get { return this.ObjectVersionData; } }

		#endregion

		internal static ConnectorCallResult ConstructFrom(
			RepositoryConnectorContext context,
			VersionVisibilityCheckResponse response)
		{
			// A visibility check yields no new identity, so the requested one fills both the
			// original and current slots and HasIdentityChanged is false.
			var requestedIdentity = response.RequestedIdentity;
			return new ConnectorCallResult(
					requestedIdentity.ToObjVer(context),
					requestedIdentity,
					requestedIdentity.ToObjVer(context),
					requestedIdentity,
					response.Error);
		}

		internal static ConnectorCallResult ConstructFrom(RepositoryConnectorContext context, UpdatedObjectVersionDataResponse result)
		{
			var requestedIdentity = result.RequestedIdentity.ToObjVer(context);
			var requestedObjectVersionIdentity = result.RequestedIdentity;
			var resultObject = result.Result;
			// Leaves both current values null when the response has no result, such as on error.
			var resultObjectObjVer = resultObject?.Identity?.ToObjVer(context);
			return new ConnectorCallResult(
					requestedIdentity,
					requestedObjectVersionIdentity,
					resultObjectObjVer,
					result.Result?.Identity,
					result.Error);
		}

		internal static ConnectorCallResult ConstructFrom(RepositoryConnectorContext context, ObjectVersionDataResponse result)
		{
			var requestedIdentity = result.RequestedIdentity.ToObjVer(context);
			var requestedObjectVersionIdentity = result.RequestedIdentity;
			var resultObject = result.Result;
			var resultObjectObjVer = resultObject?.Identity?.ToObjVer(context);
			return new ConnectorCallResult(
					requestedIdentity,
					requestedObjectVersionIdentity,
					resultObjectObjVer,
					result.Result?.Identity,
					result.Error);
		}

		internal static ConnectorCallResult ConstructFrom(RepositoryConnectorContext context, ObjectVersionIdentity original, ObjectVersionIdentity result)
		{
			// No error is recorded here, so the result is always successful; a null result leaves
			// both current values null.
			return new ConnectorCallResult(
				original.ToObjVer(context),
				original,
				result != null ? result.ToObjVer(context) : null,
				result,
				null);
		}

		public ConnectorCallResult(
			ObjVer originalObjVer,
			ObjectVersionIdentity originalObjectVersionIdentity,
			ObjVer currentObjVer,
			ObjectVersionIdentity currentObjectVersionIdentity,
			ErrorInfo errorInfo)
		{
			this.OriginalObjVer = originalObjVer;
			this.OriginalObjectVersionIdentity = originalObjectVersionIdentity;
			this.CurrentObjVer = currentObjVer;
			this.CurrentObjectVersionIdentity = currentObjectVersionIdentity;
			this.Error = errorInfo;
		}

		public void ThrowIfFailed(bool canAcceptMissingItems)
		{
			if (this.Error != null)
			{
				// An ItemNotFound error returns quietly only when missing items are accepted;
				// every other error type still throws.
				if (canAcceptMissingItems && this.Error.Type == ErrorType.ItemNotFound)
					return;

				// A ConnectorException is rethrown unchanged, any other inner exception is wrapped
				// with the message, otherwise the message alone is used, and failing that the
				// error type name, e.g. a null message with type ItemNotFound throws
				// Exception("ItemNotFound").
				var exception =
					this.Error.Exception != null && this.Error.Exception is ConnectorException
						? this.Error.Exception // already in correct form
						: this.Error.Exception != null // if set then it is exception that the connector user should handle
							? new Exception(this.Error.Message, this.Error.Exception)
							: !string.IsNullOrEmpty(this.Error.Message)
								? new Exception(this.Error.Message)
								: new Exception(this.Error.Type.ToString());
				throw exception;
			}
		}
	}
}
