using System;
using System.IO;
using System.Linq;
using MeldaVan.Eng.TelnoNex;

namespace TelnoNex.Tests
{
	/// <summary>
	/// Writes the S-record and flash files the tests read.
	/// </summary>
	static class TestFiles
	{
		public static string TempPath(string extension)
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
		}

		/// <summary>
		/// One S3 line with its checksum.
		/// </summary>
		public static string S3(uint address, params byte[] data)
		{
			byte[] bytes = new byte[] { (byte)(data.Length + 5), (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address }
				.Concat(data).ToArray();
			byte checksum = (byte)~bytes.Sum(b => b);
			return "S3" + string.Concat(bytes.Select(b => b.ToString("X2"))) + checksum.ToString("X2");
		}

		/// <summary>
		/// An S-record file with a header, the given S3 lines and an end record.
		/// </summary>
		public static string SRecordFile(params string[] lines)
		{
			string path = TempPath(".s19");
			File.WriteAllLines(path, new[] { "S00600004844521B" }.Concat(lines).Concat(new[] { "S70500000000FA" }));
			return path;
		}

		public static string FlashFile()
		{
			string path = TempPath(".FSHW");
			new FlashEncoder().CreateFlashFileFromSFile(SRecordFile(S3(0x1000, 1, 2, 3, 4), S3(0x1004, 5, 6)), path,
				PRIVALINDeviceType.UPG_NSI_2303, "Gerät 5µs", "2.15", "±0.5 dB", "2.15: history", 0x2303, 0x77);
			return path;
		}
	}
}
