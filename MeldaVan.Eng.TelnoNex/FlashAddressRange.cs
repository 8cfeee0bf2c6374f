using System;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// The flash addresses a file covers, from StartAddress up to, not including, EndAddress.
	/// </summary>
	public class FlashAddressRange
	{
		public uint StartAddress { get; set; }
		public uint EndAddress { get; set; }

		public FlashAddressRange(uint start, uint end)
		{
			StartAddress = start;
			EndAddress = end;
		}

		/// <summary>
		/// Start and end address, each as 4 bytes, most significant first.
		/// </summary>
		public byte[] GetAddressSpace()
		{
			byte[] buffer = new byte[8];
			BitConverter.GetBytes(FlashEncoder.FlipDWord(StartAddress)).CopyTo(buffer, 0);
			BitConverter.GetBytes(FlashEncoder.FlipDWord(EndAddress)).CopyTo(buffer, 4);
			return buffer;
		}
	}
}
