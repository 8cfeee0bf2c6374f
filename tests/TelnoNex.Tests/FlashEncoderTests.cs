/*
 * Tests FlashEncoder on files written by TestFiles. A flash file built from two S3 lines is read
 * back both by a full Load and by the header-only LoadFlashFileHeader. A corrupted byte must fail
 * the CRC, and a plain S-record file must be refused. S-records are cut into fixed-size pages
 * padded with 0xFF. S and E lines are generated from a binary file, and every record line must
 * carry a valid checksum.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	public class FlashEncoderTests
	{
		[Fact]
		public void FlashFileRoundTripsThroughLoadAndHeader()
		{
			string path = TestFiles.FlashFile();

			FlashEncoder encoder = new FlashEncoder();
			encoder.Load(path);
			FlashEncoder header = FlashEncoder.LoadFlashFileHeader(path);

			// Both readers must give the same header fields; the non-ASCII label and comments
			// check that the text encoding round-trips.
			foreach (FlashEncoder fe in new[] { encoder, header })
			{
				Assert.Equal(PRIVALINDeviceType.UPG_NSI_2303, fe.DeviceType);
				Assert.Equal(0x2303u, fe.PCA);
				Assert.Equal(0x77u, fe.HostBoard);
				Assert.Equal("Gerät 5µs", fe.Label);
				Assert.Equal(2.15, fe.FirmwareVersion, 6);
				Assert.Equal("±0.5 dB", fe.Comments);
				Assert.Equal("2.15: history", fe.RevisionHistory);
			}
			Assert.Equal(new uint[] { 0x1000, 0x1004 }, encoder.RecordList.Select(r => r.Address));
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, encoder.RecordList[0].Data);
			Assert.Equal(new byte[] { 5, 6 }, encoder.RecordList[1].Data);
			Assert.Equal(0x1000u, encoder.StartAddress);
			// EndAddress is one past the last byte: 0x1004 plus 2 data bytes gives 0x1006.
			Assert.Equal(0x1006u, encoder.EndAddress);
		}

		[Fact]
		public void FlippedRecordByteFailsTheCrc()
		{
			string path = TestFiles.FlashFile();
			byte[] bytes = File.ReadAllBytes(path);
			// The last record's data ends just before the 4-byte CRC.
			bytes[bytes.Length - 5] ^= 0x01;
			File.WriteAllBytes(path, bytes);

			// Assert.Throws needs exactly Exception, not a derived type, while ThrowsAny below
			// accepts any type.
			Exception ex = Assert.Throws<Exception>(() => new FlashEncoder().Load(path));
			Assert.Contains("CRC", ex.Message);
		}

		[Fact]
		public void FileThatIsNotAFlashFileIsRefused()
		{
			string path = TestFiles.SRecordFile(TestFiles.S3(0, 1));

			Assert.ThrowsAny<Exception>(() => new FlashEncoder().Load(path));
			Assert.ThrowsAny<Exception>(() => FlashEncoder.LoadFlashFileHeader(path));
		}

		[Fact]
		public void PagedRecordsCrossPagesAndPadWithFF()
		{
			FlashEncoder encoder = new FlashEncoder();
			encoder.LoadSRecords(TestFiles.SRecordFile(
				TestFiles.S3(0x100C, 1, 2, 3, 4, 5, 6, 7, 8),
				TestFiles.S3(0x1024, 9, 10)));

			// With 16-byte pages, the 8 bytes at 0x100C to 0x1013 span pages 0x1000 and 0x1010,
			// and the 2 bytes at 0x1024 fall in page 0x1020. That gives 3 pages and 48 bytes, with
			// the data at offsets 12 (0x100C - 0x1000) and 36 (0x1024 - 0x1000).
			encoder.CreatePagedSRecords(16);

			Assert.Equal(new uint[] { 0x1000, 0x1010, 0x1020 }, encoder.RecordList.Select(r => r.Address));
			byte[] all = encoder.RecordList.SelectMany(r => r.Data).ToArray();
			byte[] expected = Enumerable.Repeat((byte)0xFF, 48).ToArray();
			new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }.CopyTo(expected, 12);
			new byte[] { 9, 10 }.CopyTo(expected, 36);
			Assert.Equal(expected, all);
			Assert.Equal(0x1000u, encoder.StartAddress);
			// EndAddress is the end of the last whole page, 0x1020 + 16 = 0x1030, not the last
			// data byte.
			Assert.Equal(0x1030u, encoder.EndAddress);

			// A page read back is a new object with the same address and bytes.
			SRecord page = encoder.RecordList[1];
			SRecord copy = new SRecord { Address = page.Address, Data = (byte[])page.Data.Clone() };
			Assert.True(page == copy);
			Assert.Equal(page.GetHashCode(), copy.GetHashCode());
			copy.Data[5] ^= 0x01;
			Assert.True(page != copy);
			// SRecord equality compares address and data contents, so sharing the same Data array
			// still fails when the address differs.
			Assert.False(page.Equals(new SRecord { Address = 0x1020, Data = page.Data }));
		}

		[Fact]
		public void LinesFromBinaryFilesHaveValidChecksums()
		{
			string bin = TestFiles.TempPath(".bin");
			File.WriteAllBytes(bin, Enumerable.Range(0, 40).Select(i => (byte)(i * 7)).ToArray());

			// 40 bytes at 0x2000 in 16-byte records are split 16, 16 and 8, so the E3 lines start
			// at 0x2000, 0x2010 and 0x2020.
			var sLines = FlashEncoder.CreateSFileFromBinaryFile(bin, 0x2000, 16);
			var webLines = FlashEncoder.CreateWebFileFromBin(bin, 0x2000, 16, PRIVALINDeviceType.UPG_NSI_2303, "L", "1.0", "C", "H", 1, 2);

			Assert.Equal("S009000020000000003000", sLines[0]);
			Assert.Contains("#DEVICE:" + (int)PRIVALINDeviceType.UPG_NSI_2303, webLines);
			var records = sLines.Where(l => l.StartsWith("S3")).Concat(webLines.Where(l => l.StartsWith("E3"))).ToList();
			// S3 and E3 record lines are counted together.
			Assert.Equal(7, records.Count);
			// Substring(4, 8) skips the type and the two-digit count and takes the 8-digit
			// address.
			Assert.Equal(new[] { "00002000", "00002010", "00002020" }, webLines.Where(l => l.StartsWith("E3")).Select(l => l.Substring(4, 8)));

			string sFile = TestFiles.TempPath(".s19");
			File.WriteAllLines(sFile, sLines);
			FlashEncoder encoder = new FlashEncoder();
			encoder.LoadSRecords(sFile);
			Assert.Equal(new uint[] { 0x2000, 0x2010, 0x2020, 0x2020 }, encoder.RecordList.Select(r => r.Address));
			foreach (string line in records)
			{
				// Adding every byte after the type, checksum included, must give 0xFF in the low
				// byte, because the checksum is the one's complement of the other bytes' sum, as
				// TestFiles.S3 builds it.
				int sum = 0;
				for (int i = 2; i < line.Length; i += 2)
					sum += int.Parse(line.Substring(i, 2), NumberStyles.HexNumber);
				Assert.Equal(0xFF, sum & 0xFF);
			}
		}
	}
}
