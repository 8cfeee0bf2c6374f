using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	public class SessionEtherTests
	{
		/// <summary>
		/// A device on 127.0.0.1 that answers "*IDN?" with its identity, "LINE?" with a line and
		/// "BIN?" with four bytes, and says nothing to anything else.
		/// </summary>
		static TcpListener StartDevice(StringBuilder received)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					byte[] buffer = new byte[256];
					int count;
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						string text = Encoding.ASCII.GetString(buffer, 0, count);
						lock (received)
							received.Append(text);
						byte[] reply = null;
						if (text.Contains("*IDN?"))
							reply = Encoding.ASCII.GetBytes("MeldaVan,2303,1.05\n");
						else if (text.Contains("LINE?"))
							reply = Encoding.ASCII.GetBytes("READY\n");
						else if (text.Contains("BIN?"))
							reply = new byte[] { 0x06, 0x00, 0xFF, 0x15 };
						if (reply != null)
							stream.Write(reply, 0, reply.Length);
					}
				}
			});
			return listener;
		}

		static Session OpenSession(TcpListener listener)
		{
			CommPort port = new CommPort { Name = "127.0.0.1", Address = ((IPEndPoint)listener.LocalEndpoint).Port, Type = CommPort.PortType.LAN };
			Session session = CommPort.CreateSession(port);
			session.Open();
			return session;
		}

		[Fact]
		public void SessionTalksToTcpDevice()
		{
			StringBuilder received = new StringBuilder();
			TcpListener listener = StartDevice(received);
			Session session = OpenSession(listener);
			try
			{
				Assert.IsType<SessionEther>(session);
				Assert.Equal("MeldaVan,2303,1.05", session.Query("*IDN?\n"));

				Assert.Equal(5, session.Write("LINE?"));
				Assert.Equal("READY", session.ReadLine(2000));

				Assert.Equal(4, session.Write(Encoding.ASCII.GetBytes("BIN?")));
				byte[] binary = session.ReadBinary(4, 2000);
				Assert.Equal(new byte[] { 0x06, 0x00, 0xFF, 0x15 }, new ArraySegment<byte>(binary, 0, 4));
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
			TcpListener listener = StartDevice(new StringBuilder());
			Session session = OpenSession(listener);
			try
			{
				Exception ex = Assert.Throws<Exception>(() => session.Query("MUTE?\n", 500));
				Assert.Contains("timeout", ex.Message);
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
			Assert.IsType<SessionSerial>(CommPort.CreateSession(new CommPort { Name = "COM1", Type = CommPort.PortType.RS232 }));
			Assert.IsType<SessionEther>(CommPort.CreateSession(new CommPort { Type = CommPort.PortType.EMCENTERether }));
			Assert.IsType<SessionGPIB>(CommPort.CreateSession(new CommPort { Type = CommPort.PortType.EMCENTERgpib }));
		}
	}
}
