using System;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// One S-record: its load address and data bytes. Data may be null while records are paged.
	/// </summary>
	public class SRecord
	{
		public uint Address { get; set; }
		public byte[] Data { get; set; }
	}
}
