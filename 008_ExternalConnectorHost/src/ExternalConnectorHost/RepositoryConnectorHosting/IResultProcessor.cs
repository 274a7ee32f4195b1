/*
 * Holds results gathered from a connector, converts them into vault-side results through a
 * caller-supplied converter that also receives a connector context, and reports failure
 * afterwards, optionally tolerating missing items.
 */
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    internal interface IResultProcessor<TConnectorIdentity, TConnectorResult, TMFilesResult>
        where TConnectorResult : class
    {
        IReadOnlyCollection<TConnectorResult> Results { get; }
        void AddRange(IEnumerable<TConnectorResult> results);

        /// <summary>
        /// The converter gets the collected results and a context in one call, so conversion works
        /// on the whole batch rather than item by item.
        /// </summary>
        IEnumerable<TMFilesResult> Convert(Func<IEnumerable<TConnectorResult>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> converter);
        void SetContext(RepositoryConnectorContext context);
        /// <summary>
        /// Throws generic <see cref="NativeException"/> if failed
        /// </summary>
        /// <param name="canAcceptMissingItems">whether missing items can be accepted</param>
        void ThrowIfFailed(bool canAcceptMissingItems);
    }
}
