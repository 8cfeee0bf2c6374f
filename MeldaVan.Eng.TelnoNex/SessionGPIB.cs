using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NationalInstruments.Visa;
using System.Threading;
using MeldaVan.Eng.NormeTro;
using System.Management;

namespace MeldaVan.Eng.TelnoNex
{
	public class SessionGPIB : Session
	{
		protected byte[] _GPIBBuffer;
		protected GpibSession _Device;
		protected byte EOS = 0x0A; // '\n'

		public SessionGPIB(CommPort port)
			: base(port)
		{

			// A failure to build the session is thrown to the caller.
			try
			{
				// The address is cast to a byte first; board 0 with address 5 gives
				// "GPIB0::5::INSTR".
				string resourceName = string.Format("GPIB{0}::{1}::INSTR", port.Board, (byte)port.Address);
				_Device = new GpibSession(resourceName);

				lock (_Device)
				{
					_Device.TimeoutMilliseconds = 1000;
					_Device.ReaddressingEnabled = true;
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		public override void IOTimeout(double timeout)
		{
			// Milliseconds, as for the other sessions; any fraction of a millisecond is dropped.
			_Device.TimeoutMilliseconds = (int)timeout;
		}

		protected override void Initialize()
		{

		}

		public override void Open()
		{
		}

		public override void Close()
		{
		}

		public override bool IsOpen()
		{
			// This only tells whether a session object exists. Discard is the only way to make it
			// false again.
			if (_Device != null)
				return true;

			return false;
		}

		public override void Flush()
		{
			try
			{
				lock (_Device)
				{
					_Device.Clear();
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		public override void Discard()
		{
			// After this, IsOpen returns false and any method that locks _Device throws, because a
			// lock on null is not allowed.
			_Device = null;
		}

		public override byte[] ReadBinary(int count, double timeout = 2000)
		{
			byte[] data = null;
			try
			{
				lock (_Device)
				{
					// A message that BytesAvailable read ahead is returned first.
					data = _GPIBBuffer ?? _Device.RawIO.Read(count);
					_GPIBBuffer = null;
				}
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception)
			{
				throw;
			}

			return data;
		}

		public override int Write(byte ch)
		{
			byte[] array = { ch };
			return (Write(array));
		}

		public override int Write(byte[] buff)
		{
			try
			{
				// The prefix is sent only to EMCENTERgpib ports. For example, a 2-character prefix
				// and a 3-byte buffer give 5 bytes, with the buffer starting at offset 2.
				byte[] packet = System.Text.Encoding.UTF8.GetBytes(this.Port.Prefix);

				// Only add the request prefix if working with an EMCenter
				if (this.Port.Type == CommPort.PortType.EMCENTERgpib)
				{
					// Expand the prefix array by the required buffer size to append it correctly
					Array.Resize(ref packet, Port.Prefix.Length + buff.Length);
					buff.CopyTo(packet, Port.Prefix.Length);
				}
				else
				{
					Array.Resize(ref packet, buff.Length);
					buff.CopyTo(packet, 0);
				}

				lock (_Device)
				{
					_Device.RawIO.Write(packet);
				}
			}
			catch
			{
				// Failures are reported as -1, not thrown. On success the count is buff.Length and
				// leaves out the prefix.
				return -1;
			}

			return buff.Length;
		}

		public override int Write(string buff)
		{
			try
			{
				return Write(System.Text.Encoding.UTF8.GetBytes(buff));
			}
			catch (Exception)
			{
				throw;
			}
		}

		public override string ReadLine(double timeout = 2000)
		{
			string str = null;
			try
			{
				lock (_Device)
				{
					// A message that BytesAvailable read ahead is returned first.
					byte[] pending = _GPIBBuffer;
					_GPIBBuffer = null;
					str = (pending != null ? Encoding.ASCII.GetString(pending) : _Device.RawIO.ReadString()).Split((char)EOS)[0];
				}
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception)
			{
				throw;
			}

			return str;
		}

		public override string Query(string buffer, double timeout = 2000)
		{
			string str = null;
			try
			{
				lock (_Device)
				{
					Write(buffer);
					str = ReadLine(timeout);
				}
			}
			catch (Exception)
			{
				throw;
			}

			return str;
		}

		public override bool Ping(double timeout = 2000)
		{
			return true;//EmContols do not have the Id? command
		}

		public override int BytesAvailable()
		{
			try
			{
				lock (_Device)
				{
					if (_GPIBBuffer == null)
						_GPIBBuffer = _Device.RawIO.Read();
				}

				if (_GPIBBuffer != null)
					return _GPIBBuffer.Length;

				return 0;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public override byte ReadByte()
		{
			// The first pending byte is returned and the rest stay pending. A null buffer
			// means nothing is pending.
			if (_GPIBBuffer != null)
			{
				byte temp = _GPIBBuffer[0];
				_GPIBBuffer = _GPIBBuffer.Length > 1 ? _GPIBBuffer.Skip(1).ToArray() : null;

				return temp;
			}
			else
				throw new Exception("Error reading GPIB device");
		}

		/// <summary>
		/// Never returns null. On error it logs the exception and returns the instruments found so
		/// far.
		/// </summary>
		public static List<CommPort> ScanForDevices()
		{
			List<CommPort> deviceList = new List<CommPort>();

			try
			{
				using (ResourceManager manager = new ResourceManager())
				{
					foreach (string resource in manager.Find("GPIB?*INSTR"))
					{
						GpibSession device = new GpibSession(resource);
						AddEMControlsToDeviceList(deviceList, device, device.HardwareInterfaceNumber);
					}
				}
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);
			}

			return deviceList;
		}

		static private void AddEMControlsToDeviceList(List<CommPort> deviceList, GpibSession device, int board)
		{
			CommPort port = new CommPort();
			port.Type = CommPort.PortType.GPIB;
			port.Board = board;
			port.Address = device.PrimaryAddress;
			port.Description = device.ResourceName;
			deviceList.Add(port);
			AppConfig.LogEntry(string.Format("Found port: {0}", port));
		}
	}
}
