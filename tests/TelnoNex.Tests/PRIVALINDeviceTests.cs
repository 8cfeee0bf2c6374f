/*
 * Checks that after PRIVALINDevice.Load, DeviceList has exactly one entry for each
 * PRIVALINDeviceType except FFT_Unknown, and that each entry's ImageFile exists in the
 * MeldaVan.ValneLio Images folder.
 */
using System;
using System.IO;
using System.Linq;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	public class PRIVALINDeviceTests
	{
		[Fact]
		public void CatalogueGivesAnImageForEveryDeviceType()
		{
			// Climbs five levels up from the test binaries' folder to reach the project's Images
			// folder.
			string images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "MeldaVan.ValneLio", "Images");

			PRIVALINDevice.Load();

			foreach (PRIVALINDeviceType type in Enum.GetValues(typeof(PRIVALINDeviceType)).Cast<PRIVALINDeviceType>().Where(t => t != PRIVALINDeviceType.FFT_Unknown))
			{
				PRIVALINDevice device = Assert.Single(PRIVALINDevice.DeviceList, d => d.Type == type);
				Assert.True(File.Exists(Path.Combine(images, device.ImageFile)), device.ImageFile);
			}
		}
	}
}
