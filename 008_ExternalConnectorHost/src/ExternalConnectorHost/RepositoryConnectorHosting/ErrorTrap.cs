using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Gets the appropriate flags and trapped errors for the operations.
	/// </summary>
	internal class ErrorTrap
	{
		/// <summary>
		/// Determines whether there was an error or not.
		/// </summary>
		public bool HasError
		{
			get
			{
				// True as soon as any non-null exception has been trapped.
				return null != Error;
			}
		}

		/// <summary>
		/// Gets the error that occurred or null when no error occurred.
		/// </summary>
		public Exception Error
		{
			get;
			private set;
		}

		/// <summary>
		/// Traps an error that has occurred.
		/// </summary>
		/// <param name="ex"></param>
		public void TrapError(Exception ex)
		{
			// Trap only the first error.
			if (false == this.HasError)
			{
				// Only the first error is kept. A null argument records nothing, so a later real
				// error is still trapped.
				this.Error = ex;
			}
		}
	}
}
