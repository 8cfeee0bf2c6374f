using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelnoNex.Tests
{
	/// <summary>
	/// A device on 127.0.0.1 that answers "*IDN?" with its identity, "LINE?" with a line,
	/// "BIN?" with four bytes and "SLOW?" with a line after 3 s, and says nothing to anything
	/// else. What it receives is added to received, when given.
	/// </summary>
	static class TestDevice
	{
		public static TcpListener Start(StringBuilder received = null)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// A thread of its own: the thread pool can take seconds to start one more.
			Task.Factory.StartNew(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					byte[] buffer = new byte[256];
					int count;
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						string text = Encoding.ASCII.GetString(buffer, 0, count);
						if (received != null)
							lock (received)
								received.Append(text);
						byte[] reply = null;
						if (text.Contains("*IDN?"))
							reply = Encoding.ASCII.GetBytes("MeldaVan,2303,1.05\n");
						else if (text.Contains("LINE?"))
							reply = Encoding.ASCII.GetBytes("READY\n");
						else if (text.Contains("BIN?"))
							reply = new byte[] { 0x06, 0x00, 0xFF, 0x15 };
						else if (text.Contains("SLOW?"))
						{
							Thread.Sleep(3000);
							reply = Encoding.ASCII.GetBytes("LATE\n");
						}
						if (reply != null)
							stream.Write(reply, 0, reply.Length);
					}
				}
			}, TaskCreationOptions.LongRunning);
			return listener;
		}

		public static int PortOf(TcpListener listener)
		{
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}
	}
}
