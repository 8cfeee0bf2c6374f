/*
 * Upgrades device firmware like UpgradeEtherCommunicationModule, but with "!"-prefixed commands
 * and fixed 32-byte records. OnLoad opens the session, setting the baud rate only for serial
 * ports, reports an incompatible flash file as ABORTED, and identifies the device. Upgrade reads
 * the installed version from the identification reply, asks before a reinstall, and starts
 * UpgradeDeviceThread. That thread sends S0, S3 and S9 records, compares the running data checksum
 * with a field of each reply, waits a fixed flash time, reconnects and requires the running
 * version to equal the file's. _Session and _UpgradeRunning are shared with OnUnload, which stops
 * the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Reviewed. Suppression is OK here.")]
    public class UpgradeEtherControllerModule : UpgradeDevice
    {
        #region Constructors

        /// <summary>
        /// Assigns neither the page, the callbacks nor the identification query here.
        /// </summary>
        public UpgradeEtherControllerModule()
        {
        }

        /// <summary>
        /// Besides wiring the page and callbacks, sets the identification query that GetDeviceID
        /// sends.
        /// </summary>
        public UpgradeEtherControllerModule(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
        {
            _ShowProgress = showProgress;
            _DeviceUpgradeState = doneUpgrading;
            _UpgradePage = owner;
            _DeviceIDString = "!*IDN?\n";
        }

        #endregion

        /// <summary>
        /// Failures are logged and rethrown instead of being returned as null; a null reply already
        /// fails at Trim, so OnLoad and GetDeviceFirmwareVersion receive an exception.
        /// </summary>
        public override string GetDeviceID() { string s = null; try { s = _Session.Query(_DeviceIDString, 2000).Trim(); if (s != null) { return s; } throw new Exception(string.Format("Device did not respond to {0} query", _DeviceIDString)); } catch (Exception e) { AppConfig.LogEntry(e); throw e; } }

        /// <summary>
        /// Queries !SYSTEM:PCA? and returns 0 when the reply is not an unsigned integer or the
        /// query fails.
        /// </summary>
        public override uint GetDevicePCA() { uint pca = 0; try { if (!UInt32.TryParse(_Session.Query("!SYSTEM:PCA?\n", 2000).Trim(), out pca)) { pca = 0; } } catch (Exception e) { pca = 0; AppConfig.LogEntry(e); } return pca; }

        /// <summary>
        /// Same parse for !SYSTEM:MOBO?, with 0 meaning no usable answer.
        /// </summary>
        public override uint GetDeviceHostPCA() { uint pca = 0; try { if (!UInt32.TryParse(_Session.Query("!SYSTEM:MOBO?\n", 2000).Trim(), out pca)) { pca = 0; } } catch (Exception e) { AppConfig.LogEntry(e); } return pca; }

        /// <summary>
        /// Called when exiting the page.
        /// </summary>
        public override void OnUnload()
        {
            try
            {
                // Aborting raises ThreadAbortException in the upgrade thread, which reports
                // ABORTED; clearing the flag also stops loops that test it.
                if ((_UpgradeThread != null) && _UpgradeThread.IsAlive)
                {
                    _UpgradeThread.Abort();
                    _UpgradeRunning = false;
                }

                // The session is closed only while it is still open.
                if ((_Session != null) && _Session.IsOpen())
                {
                    _Session.Close();
                }
            }
            catch (Exception e)
            {
                // Stop failures become an error state instead of escaping page navigation.
                _DeviceUpgradeState(this, TaskState.ERROR, "Upgrade error", e.Message);
                AppConfig.LogEntry(e);
            }
        }

        /// <summary>
        /// Called before loading the next page.
        /// </summary>
        public override void OnLoad()
        {
            // Disable the "Next" button by default.
            CanUpgrade = false;

            try
            {
                // The derived class must instantiate a session based on the port type.
                _Session = CommPort.CreateSession(App.Port);

                // Open the session.
                _Session.Open();
                // The baud rate is set only for serial ports; other port types skip it.
                if (App.Port.Type == CommPort.PortType.SERIAL)
                {
                    _Session.BaudRate = _SerialBaudRate;
                }

                // An incompatible flash file is reported as ABORTED through the callback with
                // CanUpgrade left false, and no page message is shown.
                if (!CheckDeviceAssembly())
                {
                    _DeviceUpgradeState(this, TaskState.ABORTED, "Firmware upgrade aborted.", "Firmware is not compatible with device.");
                    return;
                }

                // Query the device to see if it is really the device.
                DeviceID = GetDeviceID();

                // See is the device is the right one or if it's an older version that needs to be upgraded.
                if ((DeviceID != null) && (DeviceID.IndexOf(DeviceName, 0, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // A case-insensitive substring match of DeviceName in the ID enables the
                    // upgrade; no installed-version check is made at load.
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.WAITING, string.Empty, string.Empty);
                }
                else
                {
                    // This is not the device so ask if upgrade is wanted anyway.
                    string s = string.Format("The device is already programmed as a \n\n{0}\n\nExpecting {1}\n\nDo you wish to continue with this upgrade?\n", DeviceID, DeviceName);
                    // The mismatch text is logged before the question, so it is kept even if the
                    // user declines.
                    AppConfig.LogEntry(s);
                    if (MessageBox.Show(s, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        _DeviceUpgradeState(this, TaskState.ABORTED, "Firmware upgrade aborted.", string.Empty);
                        return;
                    }

                    // Agreeing enables the upgrade even though the device reported a different
                    // name.
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.WAITING, string.Empty, string.Empty);
                }
            }
            catch (Exception e)
            {
                // Any failure above, including the exception GetDeviceID rethrows, ends here with
                // CanUpgrade still false and the exception message embedded in the page text.
                AppConfig.LogEntry(e);
                Paragraph pText = new Paragraph();
                pText.Inlines.Add(new Run("The Brightfield Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
                pText.Inlines.Add(new Run(e.Message));
                pText.Inlines.Add(new Run("\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));
                pText.Inlines.Add(new Run("\n\nClick \"Back\" to review or change any settings.\n\n"));
                _UpgradePage.ShowMessage(pText, null);
            }
        }

        /// <summary>
        /// Takes the version from the identification reply: the text after "FW " if present,
        /// otherwise the text after the last comma, parsed as a float in App.Culture. "X,Y,FW 2.05"
        /// gives 2.05 and "X,Y,Z,1.30" gives 1.30; when neither parses or the query throws, it
        /// returns false with 0.
        /// </summary>
        public override bool GetDeviceFirmwareVersion(out double installedVersion)
        {
            string s = null;
            installedVersion = 0;

            try
            {
                // Get the device ID.
                s = GetDeviceID();

                // Get the firmware version number.
                int i = s.IndexOf("FW ");
                // The text after "FW " must be a number alone apart from surrounding spaces; "2.05
                // beta" fails and leaves 0 without trying the comma form.
                if (i >= 0)
                {
                    if (Double.TryParse(s.Substring(i + 3).Trim(), System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
                    {
                        return true;
                    }

                    installedVersion = 0;
                }
                else
                {
                    i = s.LastIndexOf(",");
                    // i > 0 excludes a comma in the first position; the tail is parsed untrimmed,
                    // which NumberStyles.Float allows for surrounding whitespace.
                    if ((i > 0) && Double.TryParse(s.Substring(i + 1), System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, such as the one GetDeviceID rethrows, are logged and turned into
                // false with 0.
                AppConfig.LogEntry(e);
                installedVersion = 0;
            }

            return false;
        }

        public override void Upgrade()
        {
            try
            {
                // Reloads the flash file, so FirmwareVersion reflects the current file.
                App.FlashFile.Load(App.CurrentFileName);

                // Check if the upgrade is of the same version.
                GetDeviceFirmwareVersion(out _DeviceFirmwareVersion);
                // The installed version is kept in _DeviceFirmwareVersion; the question appears
                // only when the file is not newer, e.g. 2.00 against installed 2.00, and No
                // reports ABORTED.
                if (App.FlashFile.FirmwareVersion <= _DeviceFirmwareVersion && 
                    MessageBox.Show(string.Format("The {0} firmware is up-to-date.\n\nInstalled version = {1:F2}  Upgrade Version = {2:F2}\n\nDo you wish to continue with this upgrade?\n", DeviceName, _DeviceFirmwareVersion, App.FlashFile.FirmwareVersion), "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    _DeviceUpgradeState(this, TaskState.ABORTED, "Firmware upgrade aborted.", string.Empty);
                    return;
                }

                // EXECUTING is reported before the thread starts.
                _DeviceUpgradeState(this, TaskState.EXECUTING, string.Empty, string.Empty);
                // The transfer runs in the background, and the kept reference lets OnUnload abort
                // it; the thread name includes DeviceName.
                _UpgradeThread = new Thread(UpgradeDeviceThread);
                _UpgradeThread.Name = string.Format("{0} upgrade thread", DeviceName);
                _UpgradeThread.Start();
            }
            catch (Exception e)
            {
                // Failures before the thread starts are only shown to the user; no state is
                // reported.
                MessageBox.Show(e.Message);
            }
        }

        public override void UpgradeDeviceThread()
        {
            double percent = 0;
            string s = null, command = null, sMessage = null;
            int retransmissions = 0;
            List<SRecord> slist = null;
            // Running sum of all data bytes, seeded with UPGRADE_CHECKSUM_FEED; it is compared
            // with each record reply and complemented into the S9 record.
            uint checksum = UPGRADE_CHECKSUM_FEED;

            // Cleared at the start; this method does not assign it again, even on success.
            DeviceID = string.Empty;

            try
            {
                int count = 0;
                _UpgradeRunning = true;

                // Pages the image into 32-byte records; the S0 and S9 lengths use the same 32.
                App.FlashFile.CreatePagedSRecords(32);
                slist = App.FlashFile.RecordList;

                if (_UpgradeRunning)
                {
                    _ShowProgress(this, (int)percent, "Negotiating with device", "Please wait");

                    // Create the S0 block. This block gives the file size for programming.
                    command = string.Format("!#S0{0:X2}{1:X8}{2:X8}00\n", 9, App.FlashFile.StartAddress, App.FlashFile.RecordCount * 32);

                    // Send starting command
                    _Session.Write(command);
                    
                    count = 0;

                    // Wait for a response from the module.
                    while (_Session.BytesAvailable() == 0)
                    {
                        // Each round sleeps 200 ms and adds 100 toward 3000; the timeout fires
                        // when count reaches 3100, after 31 sleeps or about 6.2 s, with the bar
                        // briefly passing 100 percent.
                        Thread.Sleep(200);
                        count += 100;
                        percent = (count * 100.0) / 3000.0;
                        _ShowProgress(this, (int)percent, "Negotiating with device...Please wait", string.Format("({0:F1}%)", percent));
                        if (count > 3000)
                        {
                            throw new Exception("Bootloader error 000 - Negotiating with device timeout");
                        }
                    }

                    // Here the reply must contain OK:, so an empty or unexpected line also fails
                    // with error 001.
                    s = _Session.ReadLine(2000);
                    if (!s.Contains("OK:"))
                    {
                        Console.Beep();
                        AppConfig.LogEntry(command);
                        AppConfig.LogEntry(s);
                        throw new Exception("Bootloader error 001 - Flash memory error");
                    }
                }

                count = 0;
                // Download the flash records.
                foreach (SRecord record in slist)
                {
                    if (!_UpgradeRunning)
                    {
                        break;
                    }

                    ++count;
                    // Count 32 + 5 = 0x25 covers the 4 address bytes, 32 data bytes and the
                    // checksum byte; address 0x1000 starts the text with 2500001000.
                    command = string.Format("{0:X2}{1:X8}", 32 + 5, record.Address);
                    for (int i = 0; i < record.Data.Length; ++i)
                    {
                        byte val = record.Data[i];
                        command += string.Format("{0:X2}", val);
                        checksum += val;
                    }

                    // The mask keeps the value to one byte, so it always prints as two hex digits.
                    uint sum = CheckSum(command, 0) & 0xff;
                    command = "!#S3" + command + string.Format("{0:X2}\n", sum);

                    int attempts = 0;
                    // attempts is incremented in the loop test, so the check inside sees 1..3 and
                    // the third "ERROR" throws. Any non-ERROR reply breaks out at once.
                    while (attempts++ < UPGRADE_MAX_RETRIES)
                    {
                        s = _Session.Query(command, 2000);
                        if (s.Contains("ERROR"))
                        {
                            retransmissions++;
                            Console.Beep();
                            if (attempts >= UPGRADE_MAX_RETRIES)
                            {
                                throw new Exception(s);
                            }
                        }
                        else
                        {
                            UInt32 crc = 0;
                            // A non-ERROR reply is split on commas and its third field is read as
                            // hex; "a,b,1A2B" gives 0x1A2B, which is compared with the running
                            // checksum.
                            string[] values = s.Split(',');

                            try
                            {
                                // With fewer than three fields, the log entry is written and
                                // values[2] then throws IndexOutOfRangeException, which the catch
                                // rethrows, ending the thread with ERROR.
                                if (values.Length < 3)
                                {
                                    AppConfig.LogEntry(string.Format("Record# {0} - Wrong response from MCU - please make sure that upgrade is the only opened connection to the device", count));
                                }

                                if (UInt32.TryParse(values[2], System.Globalization.NumberStyles.AllowHexSpecifier, new CultureInfo("en-US"), out crc))
                                {
                                    // A mismatch is only logged, and the record still counts as
                                    // sent.
                                    if (checksum != crc)
                                    {
                                        AppConfig.LogEntry(string.Format("Record# {0} - Checksum mismatch. Flash File {1:x} --- MCU {2:x}", count, checksum, crc));
                                    }
                                }
                                // Any non-ERROR reply ends the retries, whether or not the
                                // checksum field parsed.
                                break;
                            }
                            catch (Exception e)
                            {
                                throw e;
                            }
                        }
                    }

                    // Percent after each record, e.g. 50 of 200 gives 25.0; retransmissions
                    // accumulates over the whole download.
                    percent = ((float)count / slist.Count) * 100;
                    sMessage = string.Empty;
                    if (retransmissions > 0)
                    {
                        sMessage = string.Format("({0:F1}%) {1} Retransmissions", percent, retransmissions);
                    }
                    else
                    {
                        sMessage = string.Format("({0:F1}%)", percent);
                    }
                    _ShowProgress(this, (int)percent, string.Format("Transferring record {0:d4} of {1:d4}", count, slist.Count), sMessage);
                }

                if (_UpgradeRunning)
                {
                    // The S9 end record carries count 09, the byte length, the complemented
                    // running checksum as 8 hex digits and a fixed 12; a failed query here
                    // propagates and ends as ERROR.
                    command = string.Format("!#S9{0:X2}{1:X8}{2:X8}12\n", 9, App.FlashFile.RecordCount * 32, ~checksum);
                    s = _Session.Query(command, 2000);

                    if (s.Contains("ERROR"))
                    {
                        throw new Exception(s);
                    }

                    // Wait for the end of the flash (20s).
                    int wait_val = 200;
                    // 100 rounds of 200 ms give the fixed 20 s wait, with the bar at i percent;
                    // clearing the flag cuts it short.
                    for (int i = 0; i < 100; ++i)
                    {
                        if (!_UpgradeRunning)
                        {
                            break;
                        }

                        _ShowProgress(this, i, string.Format("Flashing the device. Please wait."), string.Empty);
                        Thread.Sleep(wait_val);
                    }
                }

                if (_UpgradeRunning)
                {
                    // The session is closed, left for 1 s and reopened before the version is read
                    // again.
                    _Session.Close();
                    Thread.Sleep(1000);
                    _Session.Open();

                    // Update the firmware version for verification.
                    double device_firmware_version;
                    // Reads the running version from the !*IDN? reply; a failed read yields 0,
                    // which will not match the file's version unless that is also 0.
                    GetDeviceFirmwareVersion(out device_firmware_version);

                    // Make sure the new firmware is present.
                    string identity = _Session.Query("!*IDN?\n", 1000).Trim();
                    // Success needs exact equality of the two doubles; any difference is reported
                    // as ERROR with both versions in the text.
                    if (App.FlashFile.FirmwareVersion == device_firmware_version)
                    {
                        s = string.Format("Upgrade Complete: {0}", identity.Trim());
                        AppConfig.LogEntry(s);
                        _DeviceUpgradeState(this, TaskState.COMMAND_COMPLETE, s, string.Empty);
                    }
                    else
                    {
                        s = string.Format("Flash file firmware version {0} different from current running version {1}", App.FlashFile.FirmwareVersion, device_firmware_version);
                        AppConfig.LogEntry(s);
                        _DeviceUpgradeState(this, TaskState.ERROR, s, string.Empty);
                    }
                }
                else
                {
                    // Reached when the flag was cleared during the download or the flash wait.
                    _DeviceUpgradeState(this, TaskState.ABORTED, string.Empty, string.Empty);
                }
            }
            catch (ThreadAbortException e)
            {
                // Thread.Abort from OnUnload lands here and is reported as ABORTED.
                _DeviceUpgradeState(this, TaskState.ABORTED, string.Empty, string.Empty);
                AppConfig.LogEntry(e);
            }
            catch (Exception e)
            {
                _DeviceUpgradeState(this, TaskState.ERROR, "Upgrade error", e.Message);
                AppConfig.LogEntry(e);
            }

            // Cleared after success, a cleared flag or an ordinary error; after Thread.Abort the
            // runtime raises the exception again at the end of its catch, so this line is skipped
            // then.
            _UpgradeRunning = false;
        }
    }
}
