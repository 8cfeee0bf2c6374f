using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// Base of the device sessions. CommPort.CreateSession picks the derived class by port type.
	/// </summary>
	public abstract class Session
	{
		#region Constants
		protected const int BUFFERSIZE = 4096;
		#endregion

		#region Private Members
		protected static List<CommPort> _DeviceList = new List<CommPort>();
		#endregion

		#region Properties
		public CommPort Port { get; private set; }

		// Only serial sessions use these; the others keep the value they are given.
		public virtual int BaudRate { get; set; }
		public virtual int DataBits { get; set; }
		public virtual Parity Parity { get; set; }
		#endregion

		#region Constructor
		protected Session(CommPort port)
		{
			Port = port;
		}
		#endregion

		#region Abstract Methods
		public abstract void Open();
		public abstract void Close();
		public abstract bool IsOpen();
		public abstract void Flush();
		public abstract int BytesAvailable();
		public abstract byte ReadByte();
		public abstract int Write(byte ch);
		public abstract int Write(string str);
		public abstract int Write(byte[] buff);
		public abstract string ReadLine(double timeout = 2000);
		public abstract string Query(string str, double timeout = 2000);
		public abstract bool Ping(double timeout = 2000);
		#endregion

		#region Virtual Methods
		protected virtual void Initialize()
		{
		}

		public virtual void Discard()
		{
			Close();
		}

		/// <summary>
		/// Milliseconds.
		/// </summary>
		public virtual void IOTimeout(double timeout = 2000)
		{
		}

		/// <summary>
		/// Returns a buffer of count bytes; bytes not received within the timeout stay zero.
		/// </summary>
		public virtual byte[] ReadBinary(int count, double timeout = 2000)
		{
			byte[] buffer = new byte[count];
			ReceiveData(buffer, count, timeout);
			return buffer;
		}

		public virtual int SendData(byte[] pucData, int count)
		{
			byte[] buffer = new byte[count];
			Array.Copy(pucData, buffer, count);
			return Write(buffer);
		}

		/// <summary>
		/// Returns the count read within the timeout, which can be less than ucSize.
		/// </summary>
		public virtual int ReceiveData(byte[] pucData, int ucSize, double timeout = 2000)
		{
			int bytesReceived = 0;
			DateTime start = DateTime.Now;

			while ((bytesReceived < ucSize) && ((DateTime.Now - start).TotalMilliseconds < timeout))
			{
				if (BytesAvailable() > 0)
					pucData[bytesReceived++] = ReadByte();
				else
					Thread.Sleep(1);
			}

			return bytesReceived;
		}
		#endregion
	}
}
