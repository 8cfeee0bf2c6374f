// Stand-in for NI-VISA .NET's raw I/O of a message-based session (GpibSession.RawIO). The
// instrument is reached over TCP on 127.0.0.1, at the port that ResourceManager's setting gives
// its resource; the connection is made on the first write or read.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Ivi.Visa;

namespace NationalInstruments.Visa
{
	public class MessageBasedRawIO
	{
		readonly GpibSession _Session;
		TcpClient _Client;

		internal MessageBasedRawIO(GpibSession session)
		{
			_Session = session;
		}

		NetworkStream Connect()
		{
			if (_Client == null)
				_Client = new TcpClient("127.0.0.1", ResourceManager.Instruments()[_Session.ResourceName]);
			return _Client.GetStream();
		}

		public void Write(byte[] buffer)
		{
			Connect().Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Reads until count bytes or the end of the instrument's message. On GPIB the instrument
		/// marks its last byte with EOI; over TCP that last byte is '\n'. Throws IOTimeoutException
		/// when the message is not complete within TimeoutMilliseconds, or the instrument hangs up.
		/// </summary>
		public byte[] Read(long count)
		{
			NetworkStream stream = Connect();
			List<byte> data = new List<byte>();
			DateTime end = DateTime.Now.AddMilliseconds(_Session.TimeoutMilliseconds);
			int b = 0;
			while (data.Count < count && b != '\n')
			{
				while (!_Client.Client.Poll(1000, SelectMode.SelectRead))
					if (DateTime.Now > end)
						throw new IOTimeoutException();
				if ((b = stream.ReadByte()) < 0)
					throw new IOTimeoutException();
				data.Add((byte)b);
			}
			return data.ToArray();
		}

		public byte[] Read()
		{
			return Read(long.MaxValue);
		}

		public string ReadString()
		{
			return Encoding.ASCII.GetString(Read());
		}
	}
}
