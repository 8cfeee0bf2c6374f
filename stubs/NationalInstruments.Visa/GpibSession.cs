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
		public MessageBasedRawIO RawIO { get; private set; }

		/// <summary>
		/// The board number, 0 in "GPIB0::5::INSTR".
		/// </summary>
		public short HardwareInterfaceNumber
		{
			get { return short.Parse(ResourceName.Split(new[] { "::" }, StringSplitOptions.None)[0].Substring(4)); }
		}

		/// <summary>
		/// 5 in "GPIB0::5::INSTR".
		/// </summary>
		public short PrimaryAddress
		{
			get { return short.Parse(ResourceName.Split(new[] { "::" }, StringSplitOptions.None)[1]); }
		}

		public GpibSession(string resourceName)
		{
			ResourceName = resourceName;
			TimeoutMilliseconds = 2000;
			RawIO = new MessageBasedRawIO(this);
		}

		/// <summary>
		/// Device clear.
		/// </summary>
		public void Clear()
		{
		}
	}
}
