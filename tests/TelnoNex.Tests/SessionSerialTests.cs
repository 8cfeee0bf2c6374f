/*
 * Tests SessionSerial against TestDevice through a pseudo-terminal that socat links to the
 * device's TCP port, so socat must be installed. A second test checks that a scan lists every
 * serial port the system reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	public class SessionSerialTests
	{
		[Fact]
		public void SessionTalksToDeviceOnPty()
		{
			TcpListener listener = TestDevice.Start();
			string link = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
			// raw and echo=0 pass bytes through unchanged, so nothing written is echoed back as a
			// reply.
			Process socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} tcp:127.0.0.1:{1}", link, TestDevice.PortOf(listener)));
			Session session = null;
			try
			{
				// Waits up to 5 s (500 × 10 ms) for socat to create the link.
				for (int i = 0; i < 500 && !File.Exists(link); i++)
					Thread.Sleep(10);
				session = CommPort.CreateSession(new CommPort { Name = link, Type = CommPort.PortType.SERIAL });
				session.Open();
				// Unlike the TCP session, this Query keeps the trailing newline.
				Assert.Equal("MeldaVan,2303,1.05\n", session.Query("*IDN?\n"));

				session.Write("BIN?");
				byte[] binary = new byte[4];
				Assert.Equal(4, session.ReceiveData(binary, 4, 2000));
				Assert.Equal(new byte[] { 0x06, 0x00, 0xFF, 0x15 }, binary);

				// Nothing is pending, so the line read ends with the 300 ms timeout.
				Exception ex = Assert.Throws<Exception>(() => session.ReadLine(300));
				Assert.Contains("timeout", ex.Message);
			}
			finally
			{
				if (session != null)
					session.Close();
				socat.Kill();
				File.Delete(link);
				listener.Stop();
			}
		}

		[Fact]
		public void ScanListsEverySerialPort()
		{
			var ports = SessionSerial.ScanForDevices();
			// Names must match GetPortNames in the same order.
			Assert.Equal(SerialPort.GetPortNames(), ports.Select(port => port.Name));
			Assert.All(ports, port => Assert.Equal(CommPort.PortType.SERIAL, port.Type));
		}
	}
}
