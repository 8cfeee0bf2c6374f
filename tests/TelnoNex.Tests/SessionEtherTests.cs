/*
 * Tests sessions over TCP against TestDevice on loopback. CreateSession builds a session from a
 * CommPort, Open connects it, and Query, Write, ReadLine and ReadBinary then exchange data.
 * Replies that never come or come late exercise the timeouts, and the last test checks which
 * session class each port type produces.
 */
using System;
using System.Net.Sockets;
using System.Text;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	public class SessionEtherTests
	{
		static Session OpenSession(TcpListener listener)
		{
			// For a LAN port, Name holds the host and Address holds the TCP port.
			CommPort port = new CommPort { Name = "127.0.0.1", Address = TestDevice.PortOf(listener), Type = CommPort.PortType.LAN };
			Session session = CommPort.CreateSession(port);
			session.Open();
			return session;
		}

		[Fact]
		public void SessionTalksToTcpDevice()
		{
			StringBuilder received = new StringBuilder();
			TcpListener listener = TestDevice.Start(received);
			Session session = OpenSession(listener);
			try
			{
				Assert.IsType<SessionEther>(session);
				// The device ends its reply with "\n", which Query leaves out of the string it
				// returns.
				Assert.Equal("MeldaVan,2303,1.05", session.Query("*IDN?\n"));

				// Write returns the number of bytes sent: 5 for "LINE?", 4 for the 4-byte array.
				Assert.Equal(5, session.Write("LINE?"));
				Assert.Equal("READY", session.ReadLine(2000));

				Assert.Equal(4, session.Write(Encoding.ASCII.GetBytes("BIN?")));
				byte[] binary = session.ReadBinary(4, 2000);
				// Only the first 4 bytes are compared, so the returned array may be longer than
				// requested.
				Assert.Equal(new byte[] { 0x06, 0x00, 0xFF, 0x15 }, new ArraySegment<byte>(binary, 0, 4));
				// The device thread appends to received, so reading it needs the same lock.
				lock (received)
					Assert.Equal("*IDN?\nLINE?BIN?", received.ToString());
			}
			finally
			{
				session.Close();
				listener.Stop();
			}
		}

		[Fact]
		public void QueryToSilentDeviceTimesOut()
		{
			TcpListener listener = TestDevice.Start();
			Session session = OpenSession(listener);
			try
			{
				// TestDevice never answers MUTE?, so the 500 ms timeout is what ends the query.
				Exception ex = Assert.Throws<Exception>(() => session.Query("MUTE?\n", 500));
				Assert.Contains("timeout", ex.Message);

				// The reply comes after 3 s, past the 2 s default.
				Assert.Equal("LATE", session.Query("SLOW?\n", 6000));

				// Nothing is pending after the late reply, so a binary read times out too.
				Assert.Contains("timeout", Assert.Throws<Exception>(() => session.ReadBinary(2, 500)).Message);
			}
			finally
			{
				session.Close();
				listener.Stop();
			}
		}

		[Fact]
		public void PortTypeChoosesTheSession()
		{
			// No session is opened here, so choosing the class needs no reachable device.
			Assert.IsType<SessionSerial>(CommPort.CreateSession(new CommPort { Name = "COM1", Type = CommPort.PortType.RS232 }));
			Assert.IsType<SessionEther>(CommPort.CreateSession(new CommPort { Type = CommPort.PortType.EMCENTERether }));
			Assert.IsType<SessionGPIB>(CommPort.CreateSession(new CommPort { Type = CommPort.PortType.EMCENTERgpib }));
		}
	}
}
