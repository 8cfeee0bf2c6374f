using System;
using System.Threading;
using System.Windows;

using MeldaVan.Eng.TelnoNex;
using System.IO.Ports;

namespace MeldaVan.ValneLio
{
	/// <summary>
	/// Upgrades the HI-2200: identification runs at 7 data bits with odd parity, the transfer runs
	/// at 8N1 using DLE-prefixed single-byte commands.
	/// </summary>
	internal class UpgradeHI2200 : UpgradeDevice
    {
        protected const int BUFFER_SIZE = 1024;
 		protected const int PAGE_SIZE = 256;

        protected const int MAX_RETRIES = 4;
        protected const int ERROR = -1;
        
        protected const string UPDATE_CMD_STR = "!UPDATE\n";
   
        // global read/write buffer
        byte[] g_ucBuffer = new byte[BUFFER_SIZE];


		public UpgradeHI2200(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
		{
			DeviceName = "HI-2200";

			_ShowProgress = showProgress;
			_DeviceUpgradeState = doneUpgrading;
			_UpgradePage = owner;

			OnLoad();
		}


		public override void OnLoad()
		{
			CanUpgrade = false;
			try
			{
				_Session = CommPort.CreateSession(App.Port);
				_Session.Open();
				_Session.BaudRate = 9600;
				_Session.DataBits = 7;
				_Session.Parity = Parity.Odd;

				// check if device is present and powered
				string strResult = _Session.Query("i\r", 2000.0);
				if (strResult == null)
				{
					throw new Exception(string.Format("Please check if the {0} is powered up and connected.", DeviceName));
				}

				// ":i2200" in the reply to "i\r" identifies the device.
				if (strResult.IndexOf(":i2200", 0, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					DeviceID = strResult.Trim();
					CanUpgrade = true;
					_DeviceUpgradeState(this, TaskState.CanUpgrade, string.Empty, string.Empty);
				}
				else
				{
					throw new Exception(string.Format("Incorrect device ID: {0}" +
						"\n\nPlease check for possible flash file type and port connection mismatch.",
						strResult.Trim()));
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


		public override bool GetDeviceFirmwareVersion(out double installedVersion)
		{
			string strResult = null;	// string response from identification query
			installedVersion = 0.0;

			try
			{	// read Model Number route response
				strResult = _Session.Query("i\r", 2000.0).Trim();

				// The version is the two digits at offsets 14 and 15 of the trimmed reply, joined
				// with a point. "21" becomes 2.1.
				if (strResult != null && strResult.Length > 21)
				{					
					// Since there is no command line reply, find the indexes from the version
					// device responds with version number directly, with no label.

					string strVer = strResult.Substring(14, 2);
					strVer = string.Format("{0}.{1}", strVer[0], strVer[1]);

					if (double.TryParse(strVer, System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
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
		/// Sends DLE then the command byte and checks byte [8] of the reply for ACK. Returns 1 on
		/// ACK and 0 on NAK, timeout (four 500 ms polls) or error.
		/// </summary>
		protected int SendCommand(HI2200Command command)
		{
			short retry = MAX_RETRIES;

			try
			{
				_Session.Flush();

				_Session.Write((byte)HI2200Command.DLE);
				_Session.Write((byte)command);

				while (retry-- > 0)
				{
					int bytesInBuffer = _Session.BytesAvailable();

					if (bytesInBuffer < 9)
                    {
						Thread.Sleep(500);
						continue;
                    }

					byte[] rawData = new byte[bytesInBuffer];

					for (int indx = 0; indx < bytesInBuffer; indx++)
					{
						rawData[indx] = _Session.ReadByte();
					}

					// Check the bytes coming back
					// ACK should be
					// 0x10, 0x68, 0x0F, 0x01,
					// 0x00, 0x58, 0x0a, 0x03,
					// 0x06, 0x7b
					//
					// NAK should be
					// 0x10, 0x68, 0x0F, 0x01,
					// 0x00, 0x58, 0x0a, 0x03,
					// 0x15, 0x5f

					if (rawData[8] == (byte)HI2200Command.ACK)
					{
						return 1;
					}
					return 0;
				}
			}
			catch
			{
			}
			finally
			{
				_Session.Flush();
			}
			{
				return 0;
			}
		}

		/// <summary>
		/// Sends the PING command to 2202 RX to check communications availability. 
		/// </summary>
		/// <returns></returns>
		public int Ping()
		{
			return SendCommand(HI2200Command.ENQ);
		}


		/// <summary>
		/// Sends command to abort the current download action.  Returns the 2202 RX to normal operation.
		/// </summary>
		/// <returns></returns>
		public int Reset()
		{
			return SendCommand(HI2200Command.ESC);
		}


		/// <summary>
		/// Sends the data transmission completed command to the 2202 RX.  
		/// Cannot be used to abort upgrade process.  Will cause the device to reboot.
		/// </summary>
		/// <returns></returns>
		public int SendEndOfTransmission()
		{
			return SendCommand(HI2200Command.EOT);
		}


		/// <summary>
		/// Sends the ESC command to the 2202 RX.  ESC command restores the device to normal operation after an error.
		/// </summary>
		/// <returns></returns>
		public int SendAbortCommand()
		{
			return SendCommand(HI2200Command.ESC);
		}


		public override void Upgrade()
		{
			try
			{
                App.FlashFile.Load(App.CurrentFileName);

                double installedVersion;
                GetDeviceFirmwareVersion(out installedVersion);

                if (App.FlashFile.FirmwareVersion <= installedVersion)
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

                // device must be put in upgrade mode prior to performing this action ONLY after beginning the wizard
                if (MessageBox.Show(string.Format("Please place the HI-2200 in upgrade mode\n\n" +
						"   1. Press MISC, then DOWNLOAD\n" +
						"   2. Press the YES softkey when “Are you sure?” is displayed\n" +
						"   3. Press the YES softkey when “Are you really sure?” is displayed.\n\n\n" +
						"Make sure the device displays \"READY\" at the bottom of the screen."),
						"Place device in Upgrade Mode",
					    MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.Cancel)
				{
					// user wishes to bail
					_DeviceUpgradeState(this, TaskState.Cancel, "Firmware upgrade canceled.", string.Empty);
					return;
				}

				_DeviceUpgradeState(this, TaskState.InProgress, string.Empty, string.Empty);
				
				_UpgradeThread = new Thread(new ThreadStart(UpgradeDeviceThread));
				_UpgradeThread.Name = string.Format("{0} upgrade thread", _DeviceID);
				_UpgradeThread.Start();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

		public override void UpgradeDeviceThread()
		{
			string strLabel;
			double percentDone = 0.0;
			bool retry = false;

			try
			{
				_UpgradeRunning = true;

				_Session.Open();
				_Session.BaudRate = 9600;

				// device specific stuff
				_Session.DataBits = 8;
				_Session.Parity = Parity.None;
				_Session.Flush();

				strLabel = "Negotiating with device.";

				short triesLeft = MAX_RETRIES;
				while (triesLeft-- > 0 )
				{
					if (!_UpgradeRunning)
					{
						_DeviceUpgradeState(this, TaskState.Cancel, string.Empty, string.Empty);
						return;
					}

					try
					{
						retry = true;
						_ShowProgress(this, percentDone += 10.0, strLabel, string.Empty);
						// send the ping
						if ((Ping()) == 1)
						{
							retry = false;
							break;
						}

						Thread.Sleep(200);
					}
					catch
					{
					}
					percentDone %= 100;
				}

				if (retry)
				{
					throw (new Exception("Failed to start communication with device\n"));
				}

				percentDone = 0.0;

				_ShowProgress(this, percentDone = 10.0, "Loading flash file...", string.Empty);

				App.FlashFile.Load(App.CurrentFileName);

				// Align records in chunks of PAGE_SIZE bytes
				// create 256 byte pages
				_ShowProgress(this, percentDone = 50.0, "Creating file pages...", string.Empty);
				App.FlashFile.CreatePagedSRecords(PAGE_SIZE);

				int indx = 0;

				foreach (SRecord sRcd in App.FlashFile.RecordList)
				{
					if (!_UpgradeRunning) break;

					// RecordCount of zero would give no iterations, so the division is never
					// reached.
					percentDone = ++indx * 100.0 / App.FlashFile.RecordCount;

					// update the progress window
					_ShowProgress(this, percentDone,
						string.Format("Transferring record {0:d4} of {1:d4}", indx, App.FlashFile.RecordCount),
						string.Format("({0:F1}%)", percentDone));

					uint cksm = 0;

					for (int j = 0; _UpgradeRunning && j < PAGE_SIZE; j++)
					{
						byte data = sRcd.Data[j];

						// Computed for each page but not sent.
						cksm = (cksm + data) & 0xff;

						// A data byte equal to DLE (0x10) is doubled so that the device does not
						// read it as a command prefix.
						if (data == (byte)HI2200Command.DLE)
						{
                            _Session.Write((byte)HI2200Command.DLE);
						}

						_Session.Write(data);
					}
				}

				if (SendEndOfTransmission() == 1)
				{
					// wait for the device to flash and reset

					strLabel = "Flashing the device. Please wait.";
					percentDone = 0.0;

					// Waits about 20 s (25 × 800 ms) after EOT while the device flashes and
					// reboots.
					for (int i = 0; i < 25; i++)
					{
						// update the progress window
						_ShowProgress(this, percentDone += 4.0, strLabel, string.Empty);
						Thread.Sleep(800);
					}
				}
				else
				{
					throw (new Exception("Failed to send Endo Of Transmission command.\n"));
				}

				// device has reset

				// set defaults - could be overwritten by older device
				_Session.BaudRate = 9600;
				_Session.DataBits = 7;
				_Session.Parity = Parity.Odd;

				// Ask for identification:
				triesLeft = MAX_RETRIES;
				while (_UpgradeRunning && triesLeft-- > 0)
				{
					retry = true;
					if (_UpgradeRunning)
					{
						try
						{
							string strResponse = _Session.Query("i\r", 2000.0).Trim();

							if (strResponse.IndexOf("2200", 0, StringComparison.OrdinalIgnoreCase) >= 0)
							{
								DeviceID = strResponse.Trim();
								AppConfig.LogEntry("Upgrade Complete: " + DeviceID);

								_DeviceUpgradeState(this, TaskState.IsUpgraded, "Upgrade complete!", DeviceID);
								retry = false;
								break;
							}
						}
						catch
						{
						}
						Thread.Sleep(300);
					}
					else
					{
						_DeviceUpgradeState(this, TaskState.Cancel, string.Empty, string.Empty);
					}
				}

				if (retry && _UpgradeRunning)
				{
					AppConfig.LogEntry("Upgrade Error - could not get device id back");
					_DeviceUpgradeState(this, TaskState.Error, "Upgrade error", "Device did not respond to identification command");
				}
			}
			catch (ThreadAbortException tex)
			{
				// On abort, ESC tries to return the device to normal operation. It runs before
				// finally closes the session.
				SendAbortCommand();
				_DeviceUpgradeState(this, TaskState.Cancel, string.Empty, string.Empty);
				AppConfig.LogEntry(tex);
			}
			catch (Exception ex)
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
