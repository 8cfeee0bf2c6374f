// Stand-in for the timeout error of NI-VISA .NET, which the real driver takes from the
// Ivi.Visa assembly.
using System;

namespace Ivi.Visa
{
	public class IOTimeoutException : Exception
	{
		public IOTimeoutException()
			: base("Timeout expired before operation completed.")
		{
		}
	}
}
