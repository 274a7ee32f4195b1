/*
 * Processes object data results. On conversion it can first fill in object locations and then
 * check each converted item against its connector response. It throws when a successful response
 * reports an object type that differs from the requested type. ThrowIfFailed rethrows the failure
 * of each stored response.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	internal class ObjectDataResultProcessor<TConnectorIdentity, TConnectorResult, TMFilesResult> 
		: ResultProcessorBase<TConnectorIdentity, TConnectorResult, TMFilesResult>
		where TConnectorResult : class, IResponse
	{
		protected LocationRequired LocationRequired { get; private set; }

		/// <summary>
		/// The location requirement is fixed at construction and only read by Convert.
		/// </summary>
		internal ObjectDataResultProcessor(LocationRequired locationRequired)
		{
			LocationRequired = locationRequired;
		}

		public override IEnumerable<TMFilesResult> Convert(Func<IEnumerable<TConnectorResult>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> converter)
		{
			// Convert is an iterator, so this check and the location fetch run only when
			// enumeration starts, not when Convert is called.
			if (Context == null)
			{
				throw new InvalidOperationException();
			}

			if (LocationRequired == LocationRequired.Yes)
			{
				// Locations are set on this collection before the converter runs, because the
				// converter receives this same collection.
				FetchLocations();
			}

			// The pairing is positional, so the converter must yield one result per stored
			// response in the same order.
			var zipped = converter(this, Context).Zip(this, (cyvirelResult, connectorResult) => new { ConnectorResult = connectorResult, CyviRelResult = cyvirelResult });

			foreach (var proxy in zipped)
			{
				var objectResult = proxy.ConnectorResult.Result as ObjectVersionData;
				var objectRequest = proxy.ConnectorResult.RequestedIdentity as ObjectVersionIdentity;
				// The check applies only when both casts succeed and the response is successful;
				// for example, a request for type 0 that returns data of type 1 throws.
				if (objectResult != null && objectRequest != null && proxy.ConnectorResult.Successful && objectResult.Identity.Type != objectRequest.Type)
				{
					throw new ApplicationException(string.Format(ErrorStrings.UnexpectedObjectTypeChange, objectResult.Identity.Type, objectRequest.Type));
				}

				yield return proxy.CyviRelResult;
			}
		}

		public override void ThrowIfFailed(bool canAcceptMissingItems)
		{
			foreach (var result in this)
			{
				result.ThrowIfFailed(canAcceptMissingItems);
			}
		}

		private void FetchLocations()
		{
			RepositoryConnectorHost.EnsureLocationsAreSet(Context, this);
		}
	}
}
