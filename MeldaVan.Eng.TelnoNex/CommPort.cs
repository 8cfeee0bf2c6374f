using System;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// A port a device is reached through: a serial port, a TCP host and port, or a GPIB address.
	/// </summary>
	public class CommPort
	{
		public enum PortType
		{
			SERIAL,
			Serial = SERIAL,
			RS232 = SERIAL,
			ETHER,
			LAN = ETHER,
			Telnet = ETHER,
			EMCENTERether,
			EMCENTERgpib,
			GPIB,
		}

		#region Properties
		/// <summary>
		/// COM port name, host name or IP address.
		/// </summary>
		public string Name { get; set; }
		public string Description { get; set; }
		public PortType Type { get; set; }
		/// <summary>
		/// TCP port for Ethernet, primary address for GPIB.
		/// </summary>
		public int Address { get; set; }
		/// <summary>
		/// GPIB board number.
		/// </summary>
		public int Board { get; set; }
		/// <summary>
		/// Text sent before each command to EMCENTER ports.
		/// </summary>
		public string Prefix { get; set; }
		#endregion

		#region Constructor
		public CommPort()
		{
			Name = string.Empty;
			Description = string.Empty;
			Prefix = string.Empty;
		}
		#endregion

		#region Methods
		public static Session CreateSession(CommPort port)
		{
			switch (port.Type)
			{
				case PortType.SERIAL:
					return new SessionSerial(port);
				case PortType.ETHER:
				case PortType.EMCENTERether:
					return new SessionEther(port);
				case PortType.GPIB:
				case PortType.EMCENTERgpib:
					return new SessionGPIB(port);
				default:
					throw new Exception(string.Format("Unsupported port type: {0}", port.Type));
			}
		}

		public override string ToString()
		{
			return string.Format("{0} ({1}) {2} {3}:{4}", Name, Description, Type, Board, Address);
		}
		#endregion
	}
}
