using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// These are iterator or LINQ extensions: nothing runs, and nothing throws, until the result is
	/// enumerated.
	/// </summary>
	static class EnumerableResponse
	{
		/// <summary>
		/// Returns the enumerable with only successful responses.
		/// </summary>
		/// <typeparam name="TResponse">Type of the response being processed.</typeparam>
		/// <param name="data">The high-level data.</param>
		/// <returns>The properly filtered data.</returns>
		public static IEnumerable<TResponse> WhereSuccessful<TResponse>(this IEnumerable<TResponse> data)
			where TResponse: IResponse
		{
			// Failed responses are silently dropped; the order of the rest is kept.
			return data.Where(d => d.Successful);
		}

		/// <summary>
		/// Unwraps the enumerable response giving access to the result objects instead of the response wrappers.
		/// Never throws if the error is due to missing result.
		/// Use <see cref="UnwrapWithMissing{TResult, TResponse}"/> if missing results should be reported as exceptions.
		/// </summary>
		/// <typeparam name="TResponse">Type of the response being processed.</typeparam>
		/// <typeparam name="TResult">Type of the selected result.</typeparam>
		/// <param name="data">Data to pass to the conversion.</param>
		/// <param name="resultSelector">The result selector. Do not pass null because results must also be supported.</param>
		/// <returns>Sequence of wrapped results the way they should be used.</returns>
		public static IEnumerable<TResult> Unwrap<TResponse, TResult>(this IEnumerable<TResponse> data, Func<TResponse, TResult> resultSelector)
			where TResponse : IResponse
		{
			// Go through the sequence.
			foreach (var d in data)
			{
				// Throw if the response failed, but not for missing results.
				d.ThrowIfFailed(false);

				// If the item is not in err, Convert it.
				yield return resultSelector(d);
			}
		}

		/// <summary>
		/// Converts each response of the enumerable either with the result selector or with the error selector.
		/// Never throws on failed responses.
		/// </summary>
		/// <typeparam name="TResult">The result type of the call.</typeparam>
		/// <typeparam name="TResponse">Type of the response being processed.</typeparam>
		/// <typeparam name="TOutput">Type of the produced values.</typeparam>
		/// <param name="data">Data to pass to the conversion.</param>
		/// <param name="result">Called when there was a valid result</param>
		/// <param name="error">Called when there was an error message.</param>
		/// <returns>Sequence of converted values.</returns>
		public static IEnumerable<TOutput> Switch<TResult, TResponse, TOutput>(this IEnumerable<TResponse> data, Func<TResult, TOutput> result, Func<ErrorInfo, TOutput> error)
			where TResponse : IResponse
		{
			// Go through the sequence.
			foreach (var d in data)
			{
				// Failed responses go to the error selector, and ThrowIfFailed is never called. A
				// successful Result that is not a TResult throws InvalidCastException at the cast.
				if (d.Successful)
				{
					yield return result((TResult)d.Result);
				}
				else
				{
					// The error selector gets the response's ErrorInfo, and its output is yielded
					// in place.
					yield return error(d.Error);
				}
			}
		}

		/// <summary>
		/// Unwraps the enumerable response giving access to the result objects instead of the response wrappers.
		/// Throws if the error is due to missing result.
		/// Use <see cref="Unwrap{TResponse, TResult}"/> if missing results should not be reported as exceptions.
		/// </summary>
		/// <typeparam name="TResult">Type of the result being processed.</typeparam>
		/// <typeparam name="TResponse">Type of the response being processed.</typeparam>
		/// <param name="data">Data to pass to the conversion.</param>
		/// <returns>Sequence of wrapped results the way they should be used.</returns>
		public static IEnumerable<TResult> UnwrapWithMissing<TResult, TResponse>(this IEnumerable<TResponse> data)
			where TResponse : IResponse
		{
			// Go through the sequence.
			foreach (var d in data)
			{
				// Check, passing true to allow missing result exceptions.
				d.ThrowIfFailed(true);

				// Got the successful result - cast it and yield it.
				yield return (TResult)d.Result;
			}
		}
	}
}
