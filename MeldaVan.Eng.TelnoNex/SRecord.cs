using System;
using System.Linq;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// One S-record: its load address and data bytes. Data may be null while records are paged.
	/// Two records are equal when their addresses and data bytes are.
	/// </summary>
	public class SRecord
	{
		public uint Address { get; set; }
		public byte[] Data { get; set; }

		public override bool Equals(object obj)
		{
			SRecord other = obj as SRecord;
			if (other == null || other.Address != Address)
				return false;
			if (Data == null || other.Data == null)
				return Data == other.Data;
			return Data.SequenceEqual(other.Data);
		}

		public override int GetHashCode()
		{
			int hash = (int)Address;
			if (Data != null)
				foreach (byte b in Data)
					hash = hash * 31 + b;
			return hash;
		}

		public static bool operator ==(SRecord a, SRecord b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(SRecord a, SRecord b)
		{
			return !(a == b);
		}
	}
}
