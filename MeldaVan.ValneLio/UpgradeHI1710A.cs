using System;
using System.Threading;
using System.Windows;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
	/// <summary>
	/// Upgrades the HI-1710A over a serial session: identify with *IDN?, compare versions, send a
	/// length header, stream 256-byte pages, then trigger flashing and re-identify.
	/// </summary>
	internal class UpgradeHI1710A : UpgradeDevice
    {
        protected const int BUFFER_SIZE = 1024;
		protected const int PAGE_SIZE = 256;

		protected const int MAX_RETRIES = 4;
		protected const int ERROR = -1;
		
		protected const string UPDATE_CMD_STR = "!UPDATE\n";
		
		// global read/write buffer
		byte[] g_ucBuffer = new byte[BUFFER_SIZE];

		public UpgradeHI1710A(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
		{
			DeviceName = "HI-1710A Microwave Measurement System";

			_ShowProgress = showProgress;
			_DeviceUpgradeState = doneUpgrading;
			_UpgradePage = owner;

			OnLoad();
		}


		/// <summary>
		/// Opens the session and checks that the *IDN? reply contains "1710A"; any failure is
		/// logged and shown as a message instead of being thrown to the caller.
		/// </summary>
		public override void OnLoad()
		{
			string strResult = null;	// string response from *IDN? query
			CanUpgrade = false;
			try
			{
				_Session = CommPort.CreateSession(App.Port);
				_Session.Open();
				_Session.BaudRate = 9600;

				// check if device is present and powered
				strResult = _Session.Query("*IDN?\n", 2000.0)?.Trim();
				if (strResult == null)
				{
					throw new Exception(string.Format("Please check if the {0} is powered up and connected.", DeviceName));
				}

				// Matching is case-insensitive and anywhere in the reply, so any ID string
				// containing "1710A" is accepted.
				if (strResult.IndexOf("1710A", 0, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					DeviceID = strResult;
					CanUpgrade = true;
					_DeviceUpgradeState(this, TaskState.CanUpgrade, string.Empty, string.Empty);
				}
				else
				{
					throw new Exception(string.Format(@"Incorrect device ID: {0}" +
						"\n\nPlease check for possible flash file type and port connection mismatch.",
						strResult));
				}
			}
			catch (Exception ex)
			{
				AppConfig.LogEntry(ex);

				System.Windows.Documents.Paragraph cPara = new System.Windows.Documents.Paragraph();

				cPara.Inlines.Add(new System.Windows.Documents.Run(
					"The PRIVALIN-Garriza Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
				cPara.Inlines.Add(new System.Windows.Documents.Run(
					ex.Message));
				cPara.Inlines.Add(new System.Windows.Documents.Run(
					"\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));

				cPara.Inlines.Add(new System.Windows.Documents.Run("\n\nClick \"Back\" to review or change any settings.\n\n"));

				_UpgradePage.ShowMessage(cPara, null);
			}
		}


		public override void OnUnload()
		{
			try
			{
				if (_UpgradeThread != null && _UpgradeThread.IsAlive)
				{
					_UpgradeThread.Abort();
					_UpgradeRunning = false;
				}

				if (_Session != null && _Session.IsOpen())
				{
					_Session.Close();
				}
			}
			catch (Exception ex)
			{
				_DeviceUpgradeState(this, TaskState.Error, "Upgrade error", ex.Message);
				AppConfig.LogEntry(ex);
			}
		}


		/// <summary>
		/// Parses the text after the last comma of the *IDN? reply as the version, e.g. "...,2.05"
		/// gives 2.05. Returns false and leaves 0.0 on a short reply, a parse failure or an
		/// exception.
		/// </summary>
		public override bool GetDeviceFirmwareVersion(out double installedVersion)
		{
			string strResult = null;	// string response from *IDN? query
			installedVersion = 0.0;

			try
			{	// read Model Number route response
				strResult = _Session.Query("*IDN?\n", 2000.0).Trim();

				// Replies of 12 characters or fewer are treated as carrying no version.
				if (strResult != null && strResult.Length > 12)
				{					
					// Device responds with version number directly, with no label.
					// take substring from last ',' to end, convert to double, return

					int indx = strResult.LastIndexOf(',') + 1;
					if (double.TryParse(strResult.Substring(indx), System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
					{
						return true;
					}
				}
				else
				{
					return false;
				}
			}
			catch
			{
				installedVersion = 0.0;
			}
			return false;
		}

		/// <summary>
		/// Sends command over to optical link to perform an action
		/// </summary>
		/// <param name="pucCommand">Command bytes, starting with the header byte</param>
		/// <param name="ucSize">Number of bytes in the command</param>
		/// <returns>Total number of bytes in command sent</returns>
		protected int SendCommand(byte[] pucCommand, short ucSize)
		{
			byte[] pucReply = new byte[1];
			short ucReplySize;

			short ucRetry = MAX_RETRIES;
			int indx = 1;

			while (ucRetry-- > 0)
			{
				indx = 1;

				try
				{
					_Session.Flush();

					// send command
					if (SendPacket(pucCommand, ucSize, true) == ERROR)
					{
						throw new Exception(string.Format("Failed to send command 0x{0:X}\n", pucCommand[0]));
					}

					// delay for safety
					Thread.Sleep(100);

					// read the value of the target status byte
					pucReply[0] = (byte)FlashCommand.COMMAND_GET_STATUS;
					if (SendPacket(pucReply, 1, true) == ERROR)
					{
						throw new Exception("Failed to get device status.");
					}

					if (ReceivePacket(pucReply, out ucReplySize) == ERROR)
					{
						throw new Exception("Failed to read status packet from device.");
					}

					// response should be 0x40
					if (pucReply[0] != (byte)FlashCommand.COMMAND_RET_SUCCESS)
					{
						throw new Exception(string.Format("Failed to get download command Return Code: {0:X2}", pucReply[0]));
					}

					return ucSize;
				}
				catch
				{
				}
			}

			// indx is always 1 here, so after four failed attempts this always throws and the
			// return below is never reached.
			if (indx == 1)
			{
				throw new Exception(string.Format("Error sending command 0x{0:X}\n", pucCommand[0]));
			}
			return 0;
		}

		/// <summary>
		/// Builds a 9-byte '!' command with start address and length, each big-endian. For length
		/// 0x00012300 the bytes are 00 01 23 00.
		/// </summary>
		public void Download(uint startAddr, int length)
		{
			g_ucBuffer[0] = (byte)FlashCommand.COMMAND_DOWNLOAD;
			g_ucBuffer[1] = (byte)((startAddr >> 24) & 0xff);
			g_ucBuffer[2] = (byte)((startAddr >> 16) & 0xff);
			g_ucBuffer[3] = (byte)((startAddr >> 8) & 0xff);
			g_ucBuffer[4] = (byte)(startAddr & 0xff);
			g_ucBuffer[5] = (byte)((length >> 24) & 0xff);
			g_ucBuffer[6] = (byte)((length >> 16) & 0xff);
			g_ucBuffer[7] = (byte)((length >> 8) & 0xff);
			g_ucBuffer[8] = (byte)(length & 0xff);

			SendCommand(g_ucBuffer, 9);
		}
 
		private int AckPacket()
		{
			_Session.Write((byte)FlashCommand.COMMAND_ACK);
			
			return 1;
		}

		private int NakPacket()
		{
			_Session.Write((byte)FlashCommand.COMMAND_NAK);
			
			return 1;
		}

        protected byte GetStatus()
        {
            byte[] buffer = new byte[1];
            buffer[0] = (byte)FlashCommand.COMMAND_GET_STATUS;

            if (SendPacket(buffer, 1, true) == ERROR)
            {
                throw new Exception("Failed to get device status.");
            }

            short size;
            if (ReceivePacket(buffer, out size) == ERROR)
            {
                throw new Exception("Failed to read status packet from device.");
            }
            return buffer[0];
        }

        
        /// <summary>
		/// This function computes the check sum of a block of data
		/// </summary>
		/// <param name="pucData">Data array to compute CkS of</param>
		/// <param name="ucSize">Size of the data array</param>
		/// <returns>CkS calculated byte</returns>
		private byte CheckSum(byte[] pucData, int ucSize)
		{
			int ucIndx;
			byte ucCkS = 0;

			for(ucIndx = 0; ucIndx < ucSize; ucIndx++)
			{
				ucCkS += pucData[ucIndx];
			}

			return ucCkS;
		}

		/// <summary>
		/// This function reads a command from the SCB pc link
		/// </summary>
		/// <param name="buffer">The buffer to place the command in</param>
		/// <param name="packetSize">The size of the command read</param>
		/// <returns>Returns ERROR on an error, otherwise the result of sending the ACK or NAK</returns>
		protected int ReceivePacket(byte[] buffer, out short packetSize)
		{
			byte[] ckSum = new byte[1];
			byte[] pktSize = new byte[2];

			packetSize = 0;
			// get the packet size
			if (_Session.ReceiveData(pktSize, 2, 2000.0) != 2)
			{
				return ERROR;
			}

			// convert to rep.header.ucDataSize.ucSize
			short size = (short)(((pktSize[0] << 8) & 0xFF00) + pktSize[1]);

			// read the CkS
			if(_Session.ReceiveData(ckSum, 1, 2000.0) != 1)
			{
				return ERROR;
			}

			// read the DATA fields
			size -= 3;
			if (_Session.ReceiveData(buffer, size, 2000.0) != size)
			{
				return ERROR;
			}

			// check the CkS
			if (CheckSum(buffer, size) != ckSum[0])
			{
				// CkS error - send NAK
				return (NakPacket());
			}
			else
			{
				packetSize = size;
				return (AckPacket());
			}
		}

		/// <summary>
		/// Writes a packet of data for the C161 upgrade process
		/// </summary>
		/// <param name="buffer">A pointer to the information to be sent</param>
		/// <param name="packetSize">Number of bytes to be transacted</param>
		/// <param name="bAck">Boolean of whether an ACK/NAK is expected back on sending packet</param>
		/// <returns>Returns ERROR if the routine did not execute properly, or returns the number of bytes sent</returns>
		protected int SendPacket(byte[] buffer, short packetSize, bool bAck)
		{
			byte bCkSum;
			byte[] reply = new byte[1];
			byte[] size = new byte[2];

			// Compute CkS
			bCkSum = CheckSum(buffer, packetSize);

			// convert size to rep.header.ucDataSize.ucSize
			packetSize += 3;
			size[0] = (byte)((packetSize >> 8) & 0xFF);
			size[1] = (byte)(packetSize & 0xFF);

			// write the size for consistency check
			if(SendData(size, 2) != 2)
			{
				return (ERROR);
			}


			// write the CkS
			if(SendData(new byte[] { bCkSum }, 1) != 1)
			{
				return (ERROR);
			}

			// write the DATA fields
			packetSize -= 3;
			if(SendData(buffer, packetSize) != packetSize)
			{
				return (ERROR);
			}

			if (!bAck)
			{
				return (packetSize);
			}

			// receive the ACK/NAK from the C161
			short retry = MAX_RETRIES;
			do
			{
				_Session.ReceiveData(reply, 1, 2000.0);
				if(reply[0] != 0x00)
				{
					break; //nonzero char read from buffer, exit loop
				}
			} 
			while (retry-- > 0);

			// check packet
			if (reply[0] != (byte)FlashCommand.COMMAND_ACK)
			{
				// NAK - CkS error
				return (ERROR);
			}
			else
			{
				// ACK - transaction successful
				return (packetSize);
			}
		}


		/// <summary>
		/// This function writes to the serial port.
		/// </summary>
		/// <param name="pucData"></param>
		/// <param name="count"></param>
		/// <returns>Number of bytes written, or ERROR</returns>
		public int SendData(byte[] pucData, int count)
		{
			try
			{
				byte[] temp = new byte[count];
				for (int i = 0; i < count; i++) 
				{
					temp[i] = pucData[i];
				}

				_Session.Write(temp);
				return (count);
			}
			catch
			{
				return (ERROR);
			}
		}
 
		/// <summary>
		/// Expects buffer.Length to be a multiple of PAGE_SIZE; otherwise the last page reads past
		/// the end and throws.
		/// </summary>
		public void Transfer(byte [] buffer)
		{
			int size = buffer.Length;

            for (int indx = 0; indx < size; indx += PAGE_SIZE)
            {
                for (int j = 0; j < PAGE_SIZE; j++)
                {
                    g_ucBuffer[j + 1] = buffer[indx + j];
                }

                g_ucBuffer[0] = (byte)FlashCommand.COMMAND_SEND_DATA;
                SendCommand(g_ucBuffer, PAGE_SIZE + 1);
            }
        }
 

		public override void Upgrade()
		{
			try
			{
				App.FlashFile.Load(App.CurrentFileName);

				double installedVersion;
				GetDeviceFirmwareVersion(out installedVersion);

				// Version 0.0 from a failed read always compares as older, so the upgrade goes
				// ahead without asking.
				if ( App.FlashFile.FirmwareVersion <= installedVersion )
				{
					// installed version >= available version
					if (MessageBox.Show(string.Format("The {0} firmware is up-to-date.\n\n" +
						"Installed version = {1:F}  Upgrade Version = {2:F}\n\n" +
						"Do you wish to continue with this upgrade?\n",
						DeviceName, installedVersion, App.FlashFile.FirmwareVersion),
						"Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
					{
						// user wishes to bail
						_DeviceUpgradeState(this, TaskState.Cancel, "Firmware up-to-date.", string.Empty);
						return;
					}
				}

				_DeviceUpgradeState(this, TaskState.InProgress, string.Empty, string.Empty);

				_UpgradeThread = new Thread(new ThreadStart(UpgradeDeviceThread));
				_UpgradeThread.Name = "HI-1710A upgrade thread";
				_UpgradeThread.Start();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		public void Ping()
		{
			g_ucBuffer[0] = (byte)FlashCommand.COMMAND_PING;
			SendCommand(g_ucBuffer, 1);
		}

		public void Reset()
		{
			g_ucBuffer[0] = (byte)FlashCommand.COMMAND_RESET;
			SendCommand(g_ucBuffer, 1);
		}
		
		/// <summary>
		/// Runs on a worker thread. Clearing _UpgradeRunning stops it between steps, and an abort
		/// is reported as Cancel. The session is always closed in finally.
		/// </summary>
		public override void UpgradeDeviceThread()
		{
			double percentDone = 0.0;
			bool retry = false;

			try
			{
				_UpgradeRunning = true;

				_Session.Open();

				_Session.Flush();

				_ShowProgress(this, percentDone += 10.0, "Sending upgrade command", string.Empty);

				short attemptsLeft = MAX_RETRIES;
				while (attemptsLeft-- > 0 )
				{
					if (!_UpgradeRunning)
					{
						_DeviceUpgradeState(this, TaskState.Cancel, string.Empty, string.Empty);
						return;
					}

					try
					{
						retry = true;
						_ShowProgress(this, percentDone += 10.0, "Negotiating with device.", string.Empty);

						// let's see if we can get some sort of response out of it.
						string strResponse = _Session.Query(UPDATE_CMD_STR, 2000.0);

						if (strResponse != null
							&& strResponse.IndexOf("READY") >= 0)
						{
							retry = false;
							break;
						}
					}
					catch
					{
						retry = true;
					}
					// Keeps the negotiation progress within 0-99 while retrying.
					percentDone %= 100;
				}

				// retry is true unless an attempt got READY; then a Ping must succeed or the
				// upgrade stops with an error.
				if (retry)
				{
					try
					{
						retry = false;
						Ping();
					}
					catch
					{
						retry = true;
					}
				}

				if (retry)
				{
					throw (new Exception("Error sending upgrade firmware command to the device."));
				}

				percentDone = 0.0;

				_ShowProgress(this, percentDone = 10.0, "Loading flash file...", string.Empty);

				App.FlashFile.Load(App.CurrentFileName);

				// create 256 byte pages
				_ShowProgress(this, percentDone = 50.0, "Creating file pages...", string.Empty);
				App.FlashFile.CreatePagedSRecords(PAGE_SIZE);

				// send record count
				_ShowProgress(this, percentDone = 90.0, "Sending file size...", string.Empty);
				// The length header must come before the pages; it equals records times 256 bytes.
				Download(startAddr: 0, length: (int)App.FlashFile.RecordCount * PAGE_SIZE);

				int indx = 0;

				foreach (SRecord sRcd in App.FlashFile.RecordList)
				{
					if (!_UpgradeRunning) break;

					percentDone = ++indx * 100.0 / App.FlashFile.RecordCount;

					// update the progress window
					_ShowProgress(this, percentDone,
						string.Format("Transferring record {0:d4} of {1:d4}", indx, App.FlashFile.RecordCount),
						string.Format("({0:F1}%)", percentDone));

					// Assumes every paged record holds at least PAGE_SIZE data bytes; the '$'
					// opcode goes in byte 0 and the page in bytes 1-256.
					for (int j = 0; j < PAGE_SIZE; j++)
					{
						g_ucBuffer[j + 1] = sRcd.Data[j];
					}

					g_ucBuffer[0] = (byte)FlashCommand.COMMAND_SEND_DATA;
					SendCommand(g_ucBuffer, PAGE_SIZE + 1);
                }

				if (_UpgradeRunning)
				{
					// send command to flash
					//		this command may take up to a minute before responding							

					g_ucBuffer[0] = (byte)'&';
					if (SendPacket(g_ucBuffer, 1, true) == ERROR)
					{
						throw (new Exception("Failed to flash memory\n"));
					}
				}

                if (_UpgradeRunning)
                {
					// Fixed wait of about 15 s (100 × 150 ms) for the device to flash before it is
					// queried again.
					for (int i = 0; i < 100; i++)
					{
						if (!_UpgradeRunning) break;

						_ShowProgress(this, i, "Flashing the device. Please wait.", string.Empty);
						Thread.Sleep(150);
					}
                }

                if (_UpgradeRunning)
                {
                    string strResponse = _Session.Query("*IDN?\n", 1000.0).Trim();
                    if (strResponse.IndexOf("1710A", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        DeviceID = strResponse.Trim();
                        AppConfig.LogEntry("Upgrade Complete: " + DeviceID);

                        _DeviceUpgradeState(this, TaskState.IsUpgraded, "Upgrade complete!", DeviceID);
                    }
                    else
                    {
                        AppConfig.LogEntry("Upgrade Error: *IDN query: " + strResponse);
                        _DeviceUpgradeState(this, TaskState.Error, "Upgrade error", "Device did not respond to *IDN? command");
                    }
                }
                else
                {
                    _DeviceUpgradeState(this, TaskState.Cancel, string.Empty, string.Empty);
                }
            }
            catch (ThreadAbortException tex)
            {
                _DeviceUpgradeState(this, TaskState.Cancel, string.Empty, string.Empty);
                AppConfig.LogEntry(tex);
            }
            catch(Exception ex)
            {
				_DeviceUpgradeState(this, TaskState.Error, "Upgrade error", ex.Message.Trim());
                AppConfig.LogEntry(ex);
            }
            finally
            {
                if (_Session != null)
                {
					_Session.Close();
				}
				_UpgradeRunning = false;
            }
        }
    }
}
