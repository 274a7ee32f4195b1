/*
 * Collects folder responses from a connector and also turns any object data found inside them into
 * object version responses. Convert runs the converter over the stored folder responses, pairs its
 * output with them by position and yields only the converted results. ThrowIfFailed rethrows the
 * failure of each stored response.
 */
using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	internal class FolderResultProcessor<TMFilesResult> : ResultProcessorBase<FolderIdentity, FolderDataResponse, TMFilesResult>
	{
		/// <summary>
		/// Contains the objects requested from the connector.
		/// </summary>
		public List<ObjectVersionDataResponse> Objects { get; private set; } = new List<ObjectVersionDataResponse>();

		/// <summary>
		/// Adds the given range into the processor
		/// </summary>
		public override void AddRange(IEnumerable<FolderDataResponse> results)
		{
			// Context must be set before results are added.
			if (Context == null)
			{
				throw new InvalidOperationException();
			}

			// Failed folder responses are filtered out here and are never stored.
			foreach (FolderDataResponse response in results.WhereSuccessful())
			{
				var objData = response.Result.ObjectData;
				if (response.Successful && objData != null)
				{
					// The object identity is derived from the folder identity together with the
					// identity carried in the object data.
					Objects.Add(new ObjectVersionDataResponse(response.RequestedIdentity.ToObjectVersionIdentity(objData.Identity), objData));
				}

				// Add the result with the original "folder" identity.
				Add(response);
			}
		}

		public override IEnumerable<TMFilesResult> Convert(Func<IEnumerable<FolderDataResponse>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> converter)
		{
			// Zip stops at the shorter sequence, so surplus items on either side are silently
			// dropped.
			foreach (var proxy in converter(this, Context).Zip(this, (cyvirelResult, connectorResult) => new { ConnectorResult = connectorResult, CyviRelResult = cyvirelResult }))
			{
				yield return proxy.CyviRelResult;
			}
		}

		public override void ThrowIfFailed(bool canAcceptMissingItems = false)
		{
			foreach (var result in this)
			{
				result.ThrowIfFailed(canAcceptMissingItems);
			}
		}
	}
}
