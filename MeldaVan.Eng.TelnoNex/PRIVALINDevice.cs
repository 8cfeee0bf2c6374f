using System;
using System.Collections.Generic;
using System.IO;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// A device the wizard upgrades and its picture, from the catalogue PRIVALINDevices.csv
	/// embedded in this library.
	/// </summary>
	public class PRIVALINDevice
	{
		#region Properties
		public static List<PRIVALINDevice> DeviceList { get; private set; }

		public PRIVALINDeviceType Type { get; private set; }
		/// <summary>
		/// Image file name, in the wizard's Images folder.
		/// </summary>
		public string ImageFile { get; private set; }
		#endregion

		#region Methods
		/// <summary>
		/// Reads the catalogue into DeviceList: one "type,image" line per device; lines starting
		/// with '#' are comments.
		/// </summary>
		public static void Load()
		{
			List<PRIVALINDevice> devices = new List<PRIVALINDevice>();
			using (StreamReader reader = new StreamReader(typeof(PRIVALINDevice).Assembly.GetManifestResourceStream("MeldaVan.Eng.TelnoNex.PRIVALINDevices.csv")))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Trim().Length == 0 || line.StartsWith("#"))
						continue;
					string[] fields = line.Split(',');
					devices.Add(new PRIVALINDevice
					{
						Type = (PRIVALINDeviceType)Enum.Parse(typeof(PRIVALINDeviceType), fields[0].Trim()),
						ImageFile = fields[1].Trim()
					});
				}
			}
			DeviceList = devices;
		}
		#endregion
	}
}
