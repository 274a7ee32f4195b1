using System;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Repository crawler related methods.
    /// </summary>
    interface IRepositoryCrawler : IDisposable
    {
        /// <summary>
        /// Whether more of the repository may be obtained with the given request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>True, if has next results, otherwise false.</returns>
        bool HasMoreObjectsForRequest(IndexingRequest request);

        /// <summary>
        /// Gets next batch of crawler objects.
        /// </summary>
        /// <param name="request">Request contains crawler input data, such as external ids to crawl individually if needed.</param>
        /// <param name="preferredBatchSize">Preferred batch size, actual returned one may be larger.</param>
        /// <returns>Results and the state string for that point in the crawl.</returns>
        CrawlerResponse GetNextBatchForRequest(IndexingRequest request, int preferredBatchSize);
        
        /// <summary>
        /// Moves to given position.
        /// </summary>
        /// <param name="previousStateString">Repository state string to move the crawler to.</param>
        /// <returns>True, if moved successfully, false otherwise.</returns>
        bool MoveToPosition(string previousStateString);


        /// <summary>
        /// Move (reset) to the first position consistently. 
        /// </summary>
        void MoveToFirstPosition();

        /// <summary>
        /// Gets the current position in string representation.
        /// </summary>
        /// <returns>Position state as string.</returns>
        string GetCurrentPositionAsString();
    }

}
