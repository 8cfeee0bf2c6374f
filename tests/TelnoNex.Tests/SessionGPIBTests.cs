/*
 * Tests SessionGPIB against TestDevice, reached through a VISA resource name mapped to its TCP
 * port in NIVISA_STANDIN_GPIB. The variable is process-wide and must be set before the session is
 * created or the scan runs. The tests check queries, reading ahead with BytesAvailable,
 * byte-by-byte reads, a timeout set by IOTimeout, and that a scan finds the configured instrument.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	/// <summary>
	/// The NI-VISA stand-in reaches each instrument named in NIVISA_STANDIN_GPIB over TCP.
	/// </summary>
	public class SessionGPIBTests
	{
		[Fact]
		public void SessionQueriesInstrumentAndTimesOut()
		{
			TcpListener listener = TestDevice.Start();
			// GPIB0::5::INSTR matches the Board 0 and Address 5 given to the CommPort below.
			Environment.SetEnvironmentVariable("NIVISA_STANDIN_GPIB", "GPIB0::5::INSTR=" + TestDevice.PortOf(listener));
			try
			{
				Session session = CommPort.CreateSession(new CommPort { Type = CommPort.PortType.GPIB, Board = 0, Address = 5 });
				Assert.Equal("MeldaVan,2303,1.05", session.Query("*IDN?\n"));

				// What BytesAvailable reads ahead is what the next reads return.
				session.Write("LINE?");
				// 6 counts "READY\n"; ReadLine then returns the text without the newline.
				Assert.Equal(6, session.BytesAvailable());
				Assert.Equal("READY", session.ReadLine());
				session.Write("LINE?");
				int count = session.BytesAvailable();
				byte[] bytes = new byte[count];
				for (int i = 0; i < count; i++)
					bytes[i] = session.ReadByte();
				Assert.Equal(Encoding.ASCII.GetBytes("READY\n"), bytes);
				// Once the read-ahead bytes are used up and no more arrive, ReadByte throws.
				Assert.ThrowsAny<Exception>(() => session.ReadByte());

				session.IOTimeout(300);
				Stopwatch watch = Stopwatch.StartNew();
				Exception ex = Assert.ThrowsAny<Exception>(() => session.Query("MUTE?\n"));
				Assert.Contains("Timeout", ex.Message);
				// The lower bound shows the 300 ms timeout was actually waited out; the upper
				// bound allows slack. This message says "Timeout", unlike the "timeout" of the
				// other sessions.
				Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void ScanListsConfiguredInstrument()
		{
			TcpListener listener = TestDevice.Start();
			Environment.SetEnvironmentVariable("NIVISA_STANDIN_GPIB", "GPIB1::7::INSTR=" + TestDevice.PortOf(listener));
			try
			{
				// The board and address are parsed from the resource name GPIB1::7::INSTR.
				CommPort port = Assert.Single(SessionGPIB.ScanForDevices());
				Assert.Equal(CommPort.PortType.GPIB, port.Type);
				Assert.Equal(1, port.Board);
				Assert.Equal(7, port.Address);
			}
			finally
			{
				listener.Stop();
			}
		}
	}
}
