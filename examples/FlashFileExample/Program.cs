/*
 * Builds a flash file from an S-record file, then reads it back with a second FlashEncoder so that
 * every printed field comes from the written file. With a host:port argument it also opens an
 * Ethernet session, sends *IDN? and prints the reply.
 */
using System;
using System.IO;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.Eng.TelnoNex.Example
{
	/// <summary>
	/// Writes a .FSHW flash file from an S-record file, reads it back and prints its header.
	/// Given host:port, it also asks that device for its identity.
	/// Usage: mono FlashFileExample.exe FILE.s19 [host:port]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("Usage: FlashFileExample FILE.s19 [host:port]");
				// A nonzero exit code tells the shell the arguments were missing.
				return 1;
			}

			// The output goes next to the input with its extension swapped: data/board.s19 becomes
			// data/board.FSHW.
			string flashFile = Path.ChangeExtension(args[0], ".FSHW");
			new FlashEncoder().CreateFlashFileFromSFile(args[0], flashFile, PRIVALINDeviceType.UPG_NSI_2005,
				Path.GetFileNameWithoutExtension(args[0]), "1.00", "Made by FlashFileExample", "1.00: first release", 0x2005, 0);

			// A fresh encoder reads the file back, so the printed values come from disk, not from
			// the encoder that wrote it.
			FlashEncoder encoder = new FlashEncoder();
			encoder.Load(flashFile);
			Console.WriteLine("File:      {0}", flashFile);
			Console.WriteLine("Type:      {0}", encoder.DeviceType);
			Console.WriteLine("PCA:       {0:X}", encoder.PCA);
			Console.WriteLine("Host:      {0:X}", encoder.HostBoard);
			Console.WriteLine("Label:     {0}", encoder.Label);
			Console.WriteLine("Firmware:  {0}", encoder.FirmwareVersion);
			Console.WriteLine("Comments:  {0}", encoder.Comments);
			Console.WriteLine("History:   {0}", encoder.RevisionHistory);
			Console.WriteLine("Records:   {0}", encoder.RecordCount);
			Console.WriteLine("Addresses: 0x{0:X8} - 0x{1:X8}", encoder.StartAddress, encoder.EndAddress);

			if (args.Length > 1)
			{
				string[] hostPort = args[1].Split(':');
				// For myhost:5025 the name is myhost and the TCP port 5025; an argument without a
				// colon or with a non-numeric port throws here and ends the program.
				CommPort port = new CommPort { Name = hostPort[0], Address = int.Parse(hostPort[1]), Type = CommPort.PortType.ETHER };
				Session session = CommPort.CreateSession(port);
				session.Open();
				// The newline ends the query, and Query waits its default 2000 ms for the reply.
				Console.WriteLine("*IDN?:     {0}", session.Query("*IDN?\n"));
				session.Close();
			}
			return 0;
		}
	}
}
