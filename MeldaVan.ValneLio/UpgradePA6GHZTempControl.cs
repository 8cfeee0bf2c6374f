/*
 * Upgrades firmware on up to eight PA temperature control modules that share one communication
 * session, each addressed by an "AMP<n>:" prefix on its commands. OnLoad opens the session and
 * polls every address with *IDN?. The user then picks responding modules in a selection dialog,
 * and OnLoad reports Ready or Error through the upgrade-state callback. UpgradeDeviceThread relies
 * on the Selected flags and Node numbers that CheckForModules stored in ModuleList. It sends an S0
 * header to each module, then every paged S3 record to each selected module in turn, then an S9
 * copy command carrying a running data checksum. Finally it compares each module's reported
 * version with the flash file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MeldaVan.Eng.TelnoNex;


namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Holds one address's probe result. Alive and the identity fields come from its *IDN? reply,
    /// Box is the checkbox handed to the selection dialog, and Selected is copied from that box
    /// after the dialog closes.
    /// </summary>
    public class TemperatureModule
    {
        public string Title;
        public string Description;
        public string Version;
        public int Node;
        public bool Selected;
        public bool Alive;
        public CheckBox Box;
    }

	internal class UpgradePA6GHZTempControl : UpgradeEtherControllerModule
	{
        /// <summary>
        /// Addresses polled run from AMP1 to AMP8; the loops use i + 1, so AMP0 is never queried.
        /// </summary>
        protected const int ModuleCount = 8;
        protected const string ModulePrefixStr = "AMP";

        /// <summary>
        /// Filled by CheckForModules with one entry per address, in address order, whether or not
        /// the module responded; the upgrade thread reads Selected and Node from it.
        /// </summary>
        protected List<TemperatureModule> ModuleList = new List<TemperatureModule>();

		public UpgradePA6GHZTempControl() : base()
		{
			throw new Exception("UpgradePA6GHZTempControl()");
		}

		public UpgradePA6GHZTempControl(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) : base (owner, showProgress, doneUpgrading)
		{
			_DeviceIDString = string.Format("{0}1:*IDN?\n", ModulePrefixStr);
            _SerialBaudRate = 115200;
			DeviceName = "PA Temperature Control Module";
			OnLoad();
		}

        /// <summary>
        /// Returns the number of modules the user ticked, or 0 if anything throws, and OnLoad
        /// treats 0 as an abort. Each address gets its own query with a 2000 ms timeout, and a
        /// thrown query counts as not responding.
        /// </summary>
        protected int CheckForModules()
        {
            int count = 0;
            try
            {
                ModuleList.Clear();

                for (int i = 0; i < ModuleCount; ++i)
                {
                    string identity = null;

                    try
                    {
                        identity = _Session.Query(string.Format("{0}{1}:*IDN?\n", ModulePrefixStr, i + 1), 2000);
                    }
                    catch
                    {
                        identity = null;
                    }

                    TemperatureModule module = new TemperatureModule();
                    module.Box = new CheckBox();
                    // A reply counts only if it contains the module name, ignoring case. Fields
                    // are split on commas, with index 1 as title, 2 as node and 3 as version. For
                    // example, "Vendor,Temperature Control Module,3,1.2" yields the box text
                    // Module 3 - "Temperature Control Module" Firmware Version 1.2.
                    if ((identity != null) && (identity.IndexOf("Temperature Control Module", 0, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        identity = identity.Trim();
                        string[] fields = identity.Split(new char[] { ',' });
                        module.Alive = true;

                        module.Title = fields[1];
                        module.Description = fields[1];
                        // Node comes from the reply, not from the loop index, and the AMP prefixes
                        // in the upgrade thread use this value.
                        module.Node = int.Parse(fields[2]);
                        module.Version = fields[3];
                        module.Box.Content = string.Format("Module {0} - \"{1}\" Firmware Version {2}  ", module.Node, module.Title, module.Version);
                    }
                    else
                    {
                        // Silent addresses are still added, so the list keeps one entry per
                        // address, labelled by address number.
                        module.Alive = false;
                        module.Box.Content = string.Format("Module {0} - Not responding.", i + 1); ;
                    }

                    ModuleList.Add(module);
                }
                // The dialog is modal, so the loop below runs only after it closes and reads each
                // box's final checked state.
                AmplifierModuleSelection window = new AmplifierModuleSelection();
                window.Owner = Application.Current.MainWindow;
                window.AddModules(ModuleList);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.ShowDialog();

                foreach (TemperatureModule module in ModuleList)
                {
                    module.Selected = (bool)module.Box.IsChecked;
                    if (module.Selected)
                    {
                        ++count;
                    }
                }
            }
            catch (Exception e)
            {
                count = 0;
                AppConfig.LogEntry(e);
            }

            return count;
        }

        /// <summary>
        /// Returns the first reply containing the module name. If no address matches, it returns
        /// whatever the eighth query gave, which is null when that query threw.
        /// </summary>
        public override string GetDeviceID()
        {
            try
            {
                string deviceId = null;
                for (int i = 0; i < ModuleCount; ++i)
                {
                    try
                    {
                        deviceId = _Session.Query(string.Format("{0}{1}:*IDN?\n", ModulePrefixStr, i + 1), 2000);
                    }
                    catch
                    {
                        deviceId = null;
                    }
                    if ((deviceId != null) && (deviceId.IndexOf("Temperature Control Module", 0, StringComparison.OrdinalIgnoreCase) >= 0))
                    { 
                        return deviceId;
                    }
                }
                return deviceId;
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);
                throw e;
            }
        }

        /// <summary>
        /// Takes the text after the last comma of the identity. If that text contains "FW", its
        /// first two characters are dropped, so ",FW1.25" parses as 1.25 under App.Culture. Returns
        /// false with 0 when there is no comma past index 0 or parsing fails. It also returns false
        /// when GetDeviceID throws or returns null, since the Trim call then throws and the catch
        /// handles it.
        /// </summary>
        public override bool GetDeviceFirmwareVersion(out double installedVersion)
        {
            string deviceId = null;
            installedVersion = 0;

            try
            {
                deviceId = GetDeviceID().Trim();

                int i = deviceId.LastIndexOf(",");
                if (i > 0)
                {
                    string strVersion = deviceId.Substring(i + 1);

                    if (strVersion.Contains("FW")) 
                        strVersion = strVersion.Substring(2);
                    if (double.TryParse(strVersion, NumberStyles.Float, App.Culture, out installedVersion))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                installedVersion = 0;
            }
            return false;
        }

		public override void OnLoad()
		{
			// CanUpgrade stays false on every early return and in the catch; only the two Ready
			// paths set it.
			CanUpgrade = false;

			try
			{
				_Session = CommPort.CreateSession(App.Port);
				_Session.Open();
				// The baud rate applies only to serial ports and is set after Open. The
				// constructor sets it to 115200.
				if (App.Port.Type == CommPort.PortType.Serial)
				{
					_Session.BaudRate = _SerialBaudRate;
				}

                // Module selection happens before the identity check, so the user picks modules
                // even if the device later turns out to be another type.
                if(CheckForModules() == 0)
                {
                    _DeviceUpgradeState(this, TaskState.Error, "Firmware upgrade aborted - No module selected.", string.Empty);
                    return;
                }

				DeviceID = GetDeviceID();
				// When the identity lacks the device name, the user may still continue; answering
				// Yes leads to the same Ready state as a match.
				if ((DeviceID != null) && (DeviceID.IndexOf(this.DeviceName, 0, StringComparison.OrdinalIgnoreCase) >= 0))
				{
					CanUpgrade = true;
					_DeviceUpgradeState(this, TaskState.Ready, string.Empty, string.Empty);
				}
				else
				{
					string message = string.Format("The device is already programmed as a \n\n{0}\n\nExpecting {1}\n\nDo you wish to continue with this upgrade?\n", DeviceID, this.DeviceName);
					AppConfig.LogEntry(message);
					if (MessageBox.Show(message, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
					{
						_DeviceUpgradeState(this, TaskState.Error, "Firmware upgrade aborted.", string.Empty);
						return;
					}
					
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.Ready, string.Empty, string.Empty);
				}
			}
			catch (Exception e)
			{
				AppConfig.LogEntry(e);
				// Connection failures are shown on the upgrade page rather than reported as a
				// state change, with the exception message placed between the fixed lines.
				Paragraph paragraph = new Paragraph();

				paragraph.Inlines.Add(new Run("The MeldaVan Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
				paragraph.Inlines.Add(new Run(e.Message));
				paragraph.Inlines.Add(new Run("\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));
				paragraph.Inlines.Add(new Run("\n\nClick \"Back\" to review or change any settings.\n\n"));
				_UpgradePage.ShowMessage(paragraph, null);
			}
		}

        /// <summary>
        /// Runs three stages over the selected modules: header, records, then copy and verify. Each
        /// stage checks _UpgradeRunning and skips or stops once it is false. The flag is cleared at
        /// the end after normal completion or a caught ordinary exception.
        /// </summary>
        public override void UpgradeDeviceThread()
        {
            float percent = 0;
            string status, response, data;
            int error = 0, j;
            int count = 0;
            List<SRecord> recordList = null;

            // Sums every data byte sent in S3 records, starting from UPGRADE_CHECKSUM_FEED; the S9
            // command carries its bitwise complement.
            uint checksum = UPGRADE_CHECKSUM_FEED;

            DeviceID = string.Empty;

            try
            {
                count = 0;
                _UpgradeRunning = true;

                App.FlashFile.CreatePagedSRecords(32);
                recordList = App.FlashFile.RecordList;

                // Start address and total length are eight hex digits each. With start 0x8000 and
                // 100 records of 32, the line is "#S0090000800000000C8000\n".
                data = string.Format("#S0{0:X2}{1:X8}{2:X8}00\n", 9, App.FlashFile.StartAddress, App.FlashFile.RecordCount * 32);

                foreach (TemperatureModule module in ModuleList) 
                {
                    if (module.Selected)
                    {
                        if (!_UpgradeRunning)
                        {
                            break;
                        }

                        // Every selected module gets the same header behind its own prefix and
                        // must answer before the next one is addressed.
                        response = string.Format("AMP{0}:", module.Node) + data;

                        _Session.Write(response);

                        status = string.Format("Negotiating with module {0}...Please wait", module.Node);

                        count = 0;

                        // This waits up to about 6 s in 100 ms steps for the first reply byte. The
                        // displayed figure is the percent of that wait, so 3000 ms shows as "(50.0%)".
                        while (_Session.BytesAvailable() == 0)
                        {
                            Thread.Sleep(100);

                            count += 100;

                            _ShowProgress(this, (int)percent, status, string.Format("({0:F1}%)", count * 100.0 / 6000.0));

                            if (count > 6000)
                            {
                                throw new Exception("Bootloader error 000 - Negotiating with device timeout");
                            }
                        }

                        // A reply without "OK:" logs both the header and the reply, then stops the
                        // whole upgrade.
                        response = _Session.ReadLine(2000);

                        if (response.Contains("OK:") == false)
                        {
                            Console.Beep();
                            AppConfig.LogEntry(data);
                            AppConfig.LogEntry(response);
                            throw new Exception(@"Bootloader error 001 - Flash memory error");
                        }
                    }
                }

                count = 0;

                foreach (SRecord record in recordList)
                {
                    if (!_UpgradeRunning)
                    {
                        break;
                    }

                    // In the S-record format, the count 37 covers 4 address bytes, 32 data bytes
                    // and the checksum byte. The checksum is computed by CheckSum over the hex
                    // text built so far.
                    data = string.Format("{0:X2}{1:X8}", 37, record.Address);

                    for (int dataIndex = 0; dataIndex < record.Data.Length; ++dataIndex)
                    {
                        byte value = record.Data[dataIndex];
                        data += string.Format("{0:X2}", value);
                        // Added once per record, even though the same line goes to several
                        // modules.
                        checksum += value;
                    }

                    uint calculatedChecksum = CheckSum(data, 0) & 0xFF;
                    data += string.Format("{0:X2}\n", calculatedChecksum);

                    // count now counts records, not milliseconds, and drives the progress bar.
                    count++;
                    foreach (TemperatureModule module in ModuleList)
                    {
                        if (module.Selected)
                        {
                            // A failing module gets five attempts: j runs from 0 to 4, and after
                            // the fifth reply without "OK:" that reply's text becomes the
                            // exception message.
                            response = string.Format("AMP{0}:#S3{1}", module.Node, data);
                            j = 0;
                            while (true)
                            {
                                status = _Session.Query(response, 2000);
                                if (status.Contains("OK:") == true)
                                {
                                    break;
                                }

                                error++;

                                if (j > 3)
                                {
                                    Console.Beep();
                                    throw new Exception(status);
                                }

                                j++;
                            }

                            // Progress counts records, not modules: record 50 of 200 shows 25% for
                            // each selected module in turn.
                            percent = (float)count / recordList.Count * 100.0f;
                            status = string.Format("Module {0} - Transferring record {1:d4} of {2:d4}", module.Node, count, recordList.Count);
                            _ShowProgress(this, (int)percent, status, string.Format("({0:F1}%)", percent));

                            Thread.Sleep(1);
                        }
                    }
                }

                if (_UpgradeRunning)
                {
                    // Send S9 command to reprogram and reboot the device
                    data = string.Format("{0:X2}{1:X8}{2:X8}\n", 9, App.FlashFile.RecordCount * 32, ~checksum);

                    foreach (TemperatureModule module in ModuleList)
                    {
                        if (module.Selected)
                        {
                            status = string.Format("Module {0} - Sending Copy Command", module.Node);
                            _ShowProgress(this, 10, status, "Please wait...");

                            response = string.Format("AMP{0}:#S9", module.Node) + data;
                            status = _Session.Query(response, 2000);
                            if (status.Contains("OK:") == false)
                            {
                                throw new Exception(status);
                            }                            
                        }
                    }

                    // The copy wait is fixed at ten 250 ms steps, about 2.5 s, with progress going
                    // from 0 to 90. No reply is read during this wait.
                    int delay = 250;

                    for (int i = 0; i < 10; ++i)
                    {
                        // Let the user know whats going on
                        status = string.Format("Module is copying program to main memory.");
                        _ShowProgress(this, i * 10, status, "Please wait...");

                        Thread.Sleep(delay);
                    }
                }

                if (_UpgradeRunning)
                {
                    percent = 0;

                    // Adds 10 to percent for each selected module. A module whose reply has no
                    // number after its last comma gets no state change. Every other module reports
                    // Completed or Warning on its own.
                    foreach (TemperatureModule module in ModuleList)
                    {
                        if (module.Selected)
                        {
                            percent += 10;
                            status = string.Format("Module {0} - Checking upgrade.", module.Node);
                            _ShowProgress(this, (int)percent, status, "Please wait...");

                            response = string.Format("AMP{0}:*IDN?\n", module.Node);
                            data = _Session.Query(response, 1000).Trim();
                            double version;
                            j = data.LastIndexOf(",");
                            if ((j > 0) && (double.TryParse(data.Substring(j + 1), NumberStyles.Float, App.Culture, out version)))
                            {
                                if (App.FlashFile.FirmwareVersion == version)
                                {
                                    status = string.Format("Upgrade Complete: {0}", data);
                                    AppConfig.LogEntry(status);
                                    _DeviceUpgradeState(this, TaskState.Completed, status, string.Empty);
                                }
                                else
                                {
                                    status = string.Format("Flash file version {0} different from current running firmware version {1}", App.FlashFile.FirmwareVersion, version);
                                    AppConfig.LogEntry(status);
                                    _DeviceUpgradeState(this, TaskState.Warning, status, string.Empty);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reached when _UpgradeRunning was cleared before verification.
                    _DeviceUpgradeState(this, TaskState.Error, string.Empty, string.Empty);
                }
            }
            catch (ThreadAbortException ex)
            {
                _DeviceUpgradeState(this, TaskState.Error, string.Empty, string.Empty);
                AppConfig.LogEntry(ex);
            }
            catch (Exception e)
            {
                _DeviceUpgradeState(this, TaskState.Warning, "Upgrade error", e.Message);
                AppConfig.LogEntry(e);
            }
            _UpgradeRunning = false;
        }
	}
}
