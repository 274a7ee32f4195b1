/*
 * Bundles several login failures into one exception; the first failure becomes the inner
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.API.Authentication
{
	[Serializable]
	public class CombinedAuthenticationException : Exception
	{

		public CombinedAuthenticationException(IEnumerable<Exception> exceptions)
			: this(exceptions.ToArray())
		{
		}

		/// <summary>
		/// Keeps each message up to its first period, so "Bad password. Retry later" becomes "Bad
		/// password."; messages with no period stay whole.
		/// </summary>
		public CombinedAuthenticationException(params Exception[] exceptions)
			: this(string.Join("\n\n", exceptions.Select(e => e.Message.Substring(0, e.Message.IndexOf(".") + 1 == 0 ? e.Message.Length : e.Message.IndexOf(".") + 1)).ToArray()), exceptions)
		{
		}

		public CombinedAuthenticationException(string message, params Exception[] exceptions)
			: base(message, exceptions.FirstOrDefault())
		{
			this.Exceptions = exceptions;
		}

		public IEnumerable<Exception> Exceptions { get; set; }
	}

}
