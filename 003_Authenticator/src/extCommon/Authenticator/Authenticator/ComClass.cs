using System;
using System.Runtime.InteropServices;

namespace CyviRel.API.Authentication
{
	/// <summary>
	/// Creates the server's COM classes by CLSID. Mono on Linux has no COM, and a failed activation aborts its runtime
	/// (an assertion in mono_runtime_try_invoke_array), so ole32.dll is called first: where it is missing, that is
	/// the DllNotFoundException the caller gets.
	/// </summary>
	internal static class ComClass
	{
		[DllImport("ole32.dll")]
		private static extern uint CoGetCurrentProcess();

		internal static object Create(Guid clsid)
		{
			CoGetCurrentProcess();
			return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));
		}
	}
}
