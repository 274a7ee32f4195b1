/*
 * Base for result processors in which the collection itself is the list of connector results. The
 * list is filled by Add or AddRange and exposed read-only through Results, which returns this same
 * instance. Subclasses turn the results into TMFilesResult values with a supplied converter and
 * decide in ThrowIfFailed whether to throw, optionally accepting missing items. SetContext stores
 * the context that subclasses read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Aggregates extensibility results.
	/// </summary>
	abstract class ResultProcessorBase<TConnectorIdentity, TConnectorResult, TMFilesResult>
		: Collection<TConnectorResult>, IResultProcessor<TConnectorIdentity, TConnectorResult, TMFilesResult>
		where TConnectorResult : class
	{
		protected RepositoryConnectorContext Context { get; private set; }

		public IReadOnlyCollection<TConnectorResult> Results => this;
		public virtual void AddRange(IEnumerable<TConnectorResult> results)
		{
			foreach (TConnectorResult result in results)
			{
				Add(result);
			}
		}

		public abstract IEnumerable<TMFilesResult> Convert(Func<IEnumerable<TConnectorResult>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> converter);

		public void SetContext(RepositoryConnectorContext context)
		{
			this.Context = context;
		}

		public abstract void ThrowIfFailed(bool canAcceptMissingItems);
	}
}
