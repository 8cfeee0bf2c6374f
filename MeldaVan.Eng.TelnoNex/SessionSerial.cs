/*
 * Drives an instrument over a serial line through System.IO.Ports.SerialPort behind the Session
 * interface. The constructor names the port from Port.Name and applies 9600 baud, 8 data bits, no
 * parity, one stop bit and no handshake. Open must succeed before ReadLine or Query, which throw
 * on a closed port. Text replies end at the first carriage return or line feed, while ReceiveData
 * collects a fixed number of raw bytes. ScanForDevices lists the COM ports as SERIAL entries
 * without opening them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using MeldaVan.Eng.NormeTro;

namespace MeldaVan.Eng.TelnoNex
{
	public class SessionSerial : Session
	{
		protected SerialPort _SerialPort;
		protected const int DEFAULT_SPEED = 9600;

		public override int BaudRate
		{
			get { return _SerialPort.BaudRate; }
			set { _SerialPort.BaudRate = value; }
		}

		public override int DataBits
		{
			get { return _SerialPort.DataBits; }
			set { _SerialPort.DataBits = value; }
		}

		public override Parity Parity
		{
			get { return _SerialPort.Parity; }
			set { _SerialPort.Parity = value; }
		}


		public StopBits StopBits
		{
			get { return _SerialPort.StopBits; }
			set { _SerialPort.StopBits = value; }
		}

		public Handshake Handshake
		{
			get { return _SerialPort.Handshake; }
			set { _SerialPort.Handshake = value; }
		}

		public SessionSerial(CommPort port)
			: base(port)
		{
			Discard();
			_SerialPort = new SerialPort();
			_SerialPort.PortName = Port.Name;
			Initialize();
		}

		protected override void Initialize()
		{
			try
			{
				if (_SerialPort != null)
				{
					BaudRate = DEFAULT_SPEED;
					DataBits = 8;
					Parity = Parity.None;
					StopBits = StopBits.One;
					Handshake = Handshake.None;

					// Applies only to direct SerialPort reads; ReadLine overwrites it with its own
					// timeout on each call.
					_SerialPort.ReadTimeout = 1500;
				}
			}
			catch
			{ }
		}

		public override void Open()
		{
			try
			{
				if ((_SerialPort != null) && (!_SerialPort.IsOpen))
					_SerialPort.Open();
			}
			catch
			{
				// Open failures reach the caller, while Close, Flush and Discard swallow theirs.
				throw;
			}
		}

		public override void Close()
		{
			try
			{
				if ((_SerialPort != null) && _SerialPort.IsOpen)
					_SerialPort.Close();
			}
			catch
			{ }
		}

		public override void Flush()
		{
			try
			{
				_SerialPort.DiscardOutBuffer();
				_SerialPort.DiscardInBuffer();

				// Bytes that arrive after the discard are drained in 100 ms steps, so Flush
				// returns only once no byte is waiting at a check.
				while (_SerialPort.BytesToRead > 0)
				{
					_SerialPort.ReadExisting();
					System.Threading.Thread.Sleep(100);
				}
			}
			catch
			{ }

		}

		public override void Discard()
		{
			try
			{
				if (_SerialPort != null)
				{
					if (_SerialPort.IsOpen == true)
					{
						_SerialPort.Close();
					}
				}
			}
			catch
			{ }
		}

		public override bool IsOpen()
		{
			if (_SerialPort == null)
				return false;

			return _SerialPort.IsOpen;
		}

		public override int Write(byte ch)
		{
			byte[] array = new byte[1] { ch };
			return SendData(array, 1);
		}

		public override int Write(string str)
		{
			int bytes = -1;

			try
			{
				_SerialPort.Write(str);
				// The count is in characters of the string, not in bytes sent.
				bytes = str.Length;
			}
			catch
			{ }

			return bytes;
		}

		public override int Write(byte[] buffer)
		{
			int bytes = -1;

			try
			{
				_SerialPort.Write(buffer, 0, buffer.Length);
				bytes = buffer.Length;
			}
			catch
			{ }

			return bytes;
		}

		public override int BytesAvailable()
		{
			int bytes = 0;

			try
			{
				// A failure, such as a closed port, is reported as zero bytes.
				bytes = _SerialPort.BytesToRead;
			}
			catch (Exception)
			{
				bytes = 0;
			}

			return bytes;
		}

		public override byte ReadByte()
		{
			return (byte)_SerialPort.ReadByte();
		}

		public override String ReadLine(double timeout = 2000)
		{
			_SerialPort.ReadTimeout = (int)timeout;

			String str = null;
			double lapsed = 0;
			DateTime start = DateTime.Now;

			if (_SerialPort == null)
				throw new Exception("Serial port does not exist.");

			if (!_SerialPort.IsOpen)
				throw new Exception("Serial port not opened.");

			try
			{
				do
				{
					if (_SerialPort.BytesToRead > 0)
					{
						// The timeout restarts with every byte received, so with a 2000 ms timeout
						// a reply arriving one byte per second never times out while bytes keep
						// coming.
						start = DateTime.Now;
						char ch = Convert.ToChar(_SerialPort.ReadByte());

						// The terminator is appended before the check, so the returned string ends
						// with the carriage return or line feed.
						str += ch.ToString();

						// A NUL byte ends the read with an exception.
						if (ch == '\0')
							throw new Exception("Got Zero");

						if ((ch == '\r') || (ch == '\n'))
							return str;
					}
					else
						System.Threading.Thread.Sleep(5);

					lapsed = (DateTime.Now - start).TotalMilliseconds;

				} while (lapsed < timeout);

				// A timeout throws rather than returning a partial string.
				throw new Exception("Serial port read timeout");
			}
			catch
			{
				throw;
			}
		}

		public override string Query(string buffer, double timeout = 2000)
		{
			try
			{
				Flush();
				_SerialPort.DiscardInBuffer();
				_SerialPort.DiscardOutBuffer();

				// The buffer is sent as given; no line terminator is added.
				_SerialPort.Write(buffer);
				System.Threading.Thread.Sleep(5);
				return ReadLine(timeout);
			}
			catch
			{
				throw;
			}
		}

		public override bool Ping(double timeout = 2000)
		{
			//Cxtensapol does not respond to Id? command...
			return true;
		}

		public override int SendData(byte[] pucData, int count)
		{
			try
			{
				// Unlike the Write overloads, which return -1, a failure here is thrown to the
				// caller.
				_SerialPort.Write(pucData, 0, count);
				return count;
			}
			catch
			{
				throw;
			}
		}

		public override int ReceiveData(byte[] pucData, int ucSize, double timeout = 2000)
		{

			DateTime start = DateTime.Now;
			int bytesReceived = 0;

			try
			{
				double lapsed = 0.0;
				start = DateTime.Now;

				do
				{
					// Elapsed time counts from the start of the call and is not reset per byte.
					// With ucSize 4 and only 3 bytes arriving within the timeout, the loop ends
					// and returns 3. pucData must hold at least ucSize bytes.
					if ((_SerialPort.BytesToRead > 0) && (bytesReceived < ucSize) && (lapsed < timeout))
					{
						pucData[bytesReceived++] = (byte)_SerialPort.ReadByte();
						lapsed = (System.DateTime.Now - start).TotalMilliseconds;
					}
					else
						lapsed = (System.DateTime.Now - start).TotalMilliseconds;
				}
				while ((lapsed < timeout) && (bytesReceived < ucSize));
			}
			catch
			{
				throw;
			}

			return bytesReceived;
		}

		public static List<CommPort> ScanForDevices()
		{
			List<CommPort> deviceList = new List<CommPort>();

			try
			{
				foreach (COMPortInfo comPort in COMPortInfo.GetCOMPortsInfo())
				{
					CommPort port = new CommPort();
					port.Name = comPort.Name;
					port.Description = comPort.Description;
					port.Type = CommPort.PortType.SERIAL;
					deviceList.Add(port);
					AppConfig.LogEntry(string.Format("Found port: {0}", port));
				}
			}
			catch (Exception ex)
			{
				// On a failure, the ports found so far are still returned.
				AppConfig.LogEntry(ex);
			}

			return deviceList;
		}
	}
}
