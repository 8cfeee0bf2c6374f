// Stand-in for National Instruments' VISA .NET driver (NationalInstruments.Visa), which no
// package registry serves. It holds only the members that TelnoNex's SessionGPIB calls. On
// Windows the real NI-VISA .NET assembly replaces it.
using System;

namespace NationalInstruments.Visa
{
	/// <summary>
	/// A session to one GPIB instrument, named by a VISA resource such as "GPIB0::5::INSTR".
	/// </summary>
	public class GpibSession
	{
		public string ResourceName { get; private set; }
		public int TimeoutMilliseconds { get; set; }
		public bool ReaddressingEnabled { get; set; }

		public GpibSession(string resourceName)
		{
			ResourceName = resourceName;
			TimeoutMilliseconds = 2000;
		}

		/// <summary>
		/// Device clear.
		/// </summary>
		public void Clear()
		{
		}
	}
}
