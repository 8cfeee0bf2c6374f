using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;

namespace MeldaVan.Eng.NormeTro
{
	/// <summary>
	/// A serial port and its description.
	/// </summary>
	public class COMPortInfo
	{
		public string Name { get; set; }
		public string Description { get; set; }

		/// <summary>
		/// Lists the serial ports. Each description comes from WMI, whose captions end with the
		/// port name, as in "USB Serial Port (COM3)"; where WMI does not answer it is the port name.
		/// </summary>
		public static List<COMPortInfo> GetCOMPortsInfo()
		{
			Dictionary<string, string> captions = new Dictionary<string, string>();
			try
			{
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
				{
					foreach (ManagementBaseObject device in searcher.Get())
					{
						string caption = device["Caption"] as string;
						int start = caption.LastIndexOf("(COM");
						int end = caption.IndexOf(')', start);
						captions[caption.Substring(start + 1, end - start - 1)] = caption;
					}
				}
			}
			catch
			{
			}

			List<COMPortInfo> ports = new List<COMPortInfo>();
			foreach (string name in SerialPort.GetPortNames())
			{
				string description;
				if (!captions.TryGetValue(name, out description))
					description = name;
				ports.Add(new COMPortInfo { Name = name, Description = description });
			}
			return ports;
		}
	}
}
