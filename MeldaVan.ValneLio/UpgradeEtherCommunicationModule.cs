/*
 * Upgrades a device's firmware over a communication session, driven from a wizard page. OnLoad
 * opens the session, checks that the flash file fits the device and identifies the device with
 * *IDN?. It enables the upgrade when the name matches or when the user agrees to continue. Upgrade
 * loads the flash file, compares versions and starts UpgradeDeviceThread, which sends an S0 start
 * record, every paged S3 data record with retries, and an S9 end record, then waits out the flash
 * and reset and re-identifies the device. The thread and OnUnload share _Session and
 * _UpgradeRunning, and progress and results go back through the two callbacks.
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
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Reviewed. Suppression is OK here.")]
    public class UpgradeEtherCommunicationModule : UpgradeDevice
    {
        #region Constructors

        /// <summary>
        /// Assigns none of the page or callbacks here; every upgrade path invokes
        /// _DeviceUpgradeState or _ShowProgress, so the three-argument constructor is the one that
        /// supports an upgrade.
        /// </summary>
        public UpgradeEtherCommunicationModule()
        {
        }

        /// <summary>
        /// Wires the page and the two callbacks that every later step reports through; no session
        /// exists until OnLoad creates one.
        /// </summary>
        public UpgradeEtherCommunicationModule(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
        {
            _ShowProgress = showProgress;
            _DeviceUpgradeState = doneUpgrading;
            _UpgradePage = owner;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sends *IDN? with a 2000 ms timeout and trims the reply; any failure, including a null
        /// reply reaching Trim, is logged and becomes null, which OnLoad treats as no response.
        /// </summary>
        public override string GetDeviceID() { string s = null; try { s = _Session.Query("*IDN?\n", 2000).Trim(); } catch (Exception e) { s = null; AppConfig.LogEntry(e); } return s; }

        /// <summary>
        /// Asks SYSTEM:PCA? and parses the trimmed reply as an unsigned integer; a reply of "1234"
        /// gives 1234, while a non-numeric reply or a failed query gives 0.
        /// </summary>
        public override uint GetDevicePCA() { uint pca = 0; try { if (!UInt32.TryParse(_Session.Query("SYSTEM:PCA?\n", 2000).Trim(), out pca)) { pca = 0; } } catch (Exception e) { AppConfig.LogEntry(e); } return pca; }

        /// <summary>
        /// Same parse as GetDevicePCA but for SYSTEM:MOBO?, with 0 again meaning no usable answer.
        /// </summary>
        public override uint GetDeviceHostPCA() { uint pca = 0; try { if (!UInt32.TryParse(_Session.Query("SYSTEM:MOBO?\n", 2000).Trim(), out pca)) { pca = 0; } } catch (Exception e) { AppConfig.LogEntry(e); } return pca; }

        /// <summary>
        /// Called when exiting the page.
        /// </summary>
        public override void OnUnload()
        {
            try
            {
                // Thread.Abort raises ThreadAbortException inside UpgradeDeviceThread, whose catch
                // reports ABORTED; the flag is also cleared so any loop still testing it stops.
                if ((_UpgradeThread != null) && _UpgradeThread.IsAlive)
                {
                    _UpgradeThread.Abort();
                    _UpgradeRunning = false;
                }

                // The session is closed only while open, so leaving the page before OnLoad opened
                // it, or after it was closed, does not call Close again.
                if ((_Session != null) && _Session.IsOpen())
                {
                    _Session.Close();
                }
            }
            catch (Exception e)
            {
                // Failures while stopping are reported as an upgrade error instead of escaping
                // page navigation.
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
                // The baud rate is applied after Open, for every port type.
                _Session.BaudRate = _SerialBaudRate;

                // An incompatible flash file leaves CanUpgrade false and shows a page message; no
                // state is reported through the callback on this path.
                if (!CheckDeviceAssembly())
                {
                    Paragraph pText = new Paragraph();
                    pText.Inlines.Add(new Run("The Brightfield Firmware Upgrade Wizard encountered a problem.\n\n"));
                    pText.Inlines.Add(new Run("FIRMWARE NOT COMPATIBLE with the device you are trying to upgrade.\n\n"));
                    pText.Inlines.Add(new Run("Please download the correct firmware from http://www.brightfield.example/softwareupdates "));
                    pText.Inlines.Add(new Run("or contact Brightfield support by sending an email to \"software.support@brightfield.example\"\n"));
                    _UpgradePage.ShowMessage(pText, null);
                    return;
                }

                // Query the device to see if it is really the device.
                DeviceID = GetDeviceID();

                // Thrown so that the catch below embeds this text in the connection-problem
                // message.
                if (DeviceID == null)
                {
                    throw new Exception(string.Format("Device did not respond to identification query.\nPlease check if the {0} is powered up and connected.", DeviceName));
                }

                // See is the device is the right one or if it's an older version that needs to be upgraded.
                if (DeviceID.IndexOf(DeviceName, 0, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A case-insensitive substring match of DeviceName anywhere in the ID counts
                    // as the right device; CheckInstalledFirmwareVersion can still end the load
                    // here with the upgrade left disabled.
                    if (!CheckInstalledFirmwareVersion()) { return; }
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.WAITING, string.Empty, string.Empty);
                }
                else
                {
                    // This is not the device so ask if upgrade is wanted anyway.
                    string s = string.Format("The device is already programmed as a \n\n{0}\n\nExpecting {1}\n\nDo you wish to continue with this upgrade?\n", DeviceID, DeviceName);
                    // The prompt text is logged before the question, so the mismatch is recorded
                    // even when the user declines.
                    AppConfig.LogEntry(s);
                    if (MessageBox.Show(s, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        // Declining reports ABORTED and returns before the identification is saved
                        // to the flash file info.
                        _DeviceUpgradeState(this, TaskState.ABORTED, "Firmware upgrade aborted.", string.Empty);
                        return;
                    }
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.WAITING, string.Empty, string.Empty);
                }

                // Save the identification for later use.
                App.FlashFile.DevInfo.Identification = DeviceID;
            }
            catch (Exception e)
            {
                // Every failure above, including open errors and the missing ID, ends here with
                // CanUpgrade still false because it was cleared first.
                AppConfig.LogEntry(e);
                Paragraph pText = new Paragraph();
                pText.Inlines.Add(new Run("The Brightfield Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
                pText.Inlines.Add(new Run(e.Message));
                pText.Inlines.Add(new Run("\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));
                pText.Inlines.Add(new Run("\n\nClick \"Back\" to review or change any settings.\n\n"));
                _UpgradePage.ShowMessage(pText, null);
            }
        }

        public override void Upgrade()
        {
            try
            {
                // The flash file is reloaded from the current file name on each call, so
                // FirmwareVersion below belongs to that file.
                App.FlashFile.Load(App.CurrentFileName);

                double installedVersion;
                // The returned flag is not checked; only the out value is compared below.
                GetDeviceFirmwareVersion(out installedVersion);

                // Check if the upgrade is of the same version.
                if ((App.FlashFile.FirmwareVersion <= installedVersion) && (MessageBox.Show(string.Format("The {0} fimware is up-to-date.\n\nInstalled version = {1:F2}  Upgrade Version = {2:F2}\n\nDo you wish to continue with this upgrade?\n", DeviceName, installedVersion, App.FlashFile.FirmwareVersion), "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No))
                {
                    // Thanks to && short-circuiting, the question appears only when the file is
                    // not newer: file 1.20 against installed 1.20 asks, while 1.30 against 1.20
                    // goes straight on. Answering No reports ABORTED.
                    _DeviceUpgradeState(this, TaskState.ABORTED, "Firmware up-to-date.", string.Empty);
                    return;
                }

                // EXECUTING is reported before the thread starts, so the page changes state before
                // the first progress callback arrives.
                _DeviceUpgradeState(this, TaskState.EXECUTING, string.Empty, string.Empty);
                // The transfer runs on its own thread and Upgrade returns at once; the reference
                // is kept so OnUnload can abort it.
                _UpgradeThread = new Thread(UpgradeDeviceThread);
                _UpgradeThread.Name = "Ether upgrade thread";
                _UpgradeThread.Start();
            }
            catch (Exception e)
            {
                // Errors before the thread starts, such as a flash file that fails to load, are
                // shown with their stack trace and no state is reported.
                MessageBox.Show(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Sums hex byte pairs from index onward and returns the one's complement of the low byte.
        /// For example, "0102" sums to 3, giving 0xFC. An odd-length tail or a non-hex pair throws
        /// inside the try, and the sum built up to that point is returned uncomplemented.
        /// </summary>
        protected override uint CheckSum(string line, int index)
        {
            uint checksum = 0;
            try
            {
                // From index 0 every two-character pair is read, so the caller passes only the hex
                // text that precedes the checksum field.
                for (int i = index; i < (line.Length); i += 2)
                {
                    uint val = UInt32.Parse(line.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    checksum = checksum + val;
                }

                // Only the low byte of the complement is kept, so sums past 255 wrap: a sum of
                // 0x1FE gives 0x01.
                checksum = (~checksum) & 0xff;

            }
            catch
            {
            }
            return checksum;
        }

        public override void UpgradeDeviceThread()
        {
            string s = null;
            string command = null;
            int retransmissions = 0;
            double percent = 0;
            string sMessage = string.Empty;

            List<SRecord> slist = null;
            // Running sum of every data byte across all records, seeded with
            // UPGRADE_CHECKSUM_FEED; it wraps as a uint, and its complement goes into the S9
            // record.
            uint checksum = UPGRADE_CHECKSUM_FEED;

            try
            {
                int count = 0;
                // Set before anything is sent; once OnUnload clears it, each later stage is
                // skipped or stops.
                _UpgradeRunning = true;

                // Splits the loaded image into records of RECORD_SZ data bytes; RecordCount *
                // RECORD_SZ below is the byte length announced to the bootloader.
                App.FlashFile.CreatePagedSRecords(RECORD_SZ);
                slist = App.FlashFile.RecordList;

                // Send starting command
                if (_UpgradeRunning)
                {
                    // The layout is "&S0", count 09, the start address as 8 hex digits, the byte
                    // length as 8 hex digits and a fixed 00; start 0x8000 with length 0x280 gives
                    // &S009000080000000028000.
                    command = string.Format("&S0{0:X2}{1:X8}{2:X8}00\n", 9, App.FlashFile.StartAddress, App.FlashFile.RecordCount * RECORD_SZ);
                    _Session.Write(command);
                    count = 0;

                    // Wait for a response from the module.
                    while (_Session.BytesAvailable() == 0)
                    {
                        // Each round sleeps 500 ms and adds 250 toward 5000, so the bar steps by 5
                        // percent; the timeout fires when count reaches 5250, after 21 sleeps or
                        // about 10.5 s.
                        percent = (100.0 * count) / 5000.0;
                        _ShowProgress(this, (int)percent, "Negotiating with device...Please wait", string.Format("({0:F1}%)", percent));
                        if (count > 5000)
                        {
                            throw new Exception("Bootloader error 000 - Device timeout");
                        }
                        Thread.Sleep(500);
                        count += 250;
                    }

                    // Only a reply containing ERROR fails the start here; any other line lets the
                    // download begin.
                    s = _Session.ReadLine(2000);
                    if (s.Contains("ERROR"))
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
                    // Checked once per record, so clearing the flag stops the download between
                    // records.
                    if (!_UpgradeRunning)
                    {
                        break;
                    }

                    ++count;
                    // The count field RECORD_SZ + 5 covers the 4 address bytes and the checksum
                    // byte, as in an S3 record; the 8-digit address follows, then each data byte
                    // as 2 hex digits.
                    command = string.Format("{0:X2}{1:X8}", RECORD_SZ + 5, record.Address);

                    for (int i = 0; i < record.Data.Length; ++i)
                    {
                        byte val = record.Data[i];
                        command += string.Format("{0:X2}", val);
                        checksum += val;
                    }
                    // The record checksum covers the count, address and data text built so far,
                    // before the "&S3" prefix is added.
                    uint sum = CheckSum(command, 0);
                    command = "&S3" + command + string.Format("{0:X2}\n", sum);

                    int failures = 0;
                    // Resends the same record until a reply contains OK:, throwing error 002 once
                    // failures reach UPGRADE_MAX_RETRIES; if the flag is cleared meanwhile, the
                    // loop exits without a success reply.
                    while (_UpgradeRunning)
                    {
                        s = _Session.Query(command, 2500).Trim();
                        if (s.Contains("OK:"))
                        {
                            break;
                        }
                        Console.Beep();
                        AppConfig.LogEntry(command);
                        AppConfig.LogEntry(s);
                        // retransmissions is never reset, so the progress text shows the total
                        // across all records.
                        ++retransmissions;
                        if (++failures >= UPGRADE_MAX_RETRIES)
                        {
                            throw new Exception(string.Format("Bootloader error 002 - {0}", s));
                        }
                    }

                    // Percent after each record; record 50 of 200 gives 25.0.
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
                    // running checksum as 8 hex digits and a fixed 12.
                    command = string.Format("&S9{0:X2}{1:X8}{2:X8}12\n", 9, App.FlashFile.RecordCount * RECORD_SZ, ~checksum);
                    try
                    {
                        // A failed or timed-out end query is only logged; the empty reply holds no
                        // ERROR, so the flow goes on to the flash wait.
                        s = _Session.Query(command, 2000);
                    }
                    catch (Exception e)
                    {
                        s = string.Empty;
                        AppConfig.LogEntry(e);
                    }

                    if (s.Contains("ERROR"))
                    {
                        Console.Beep();
                        AppConfig.LogEntry(command);
                        AppConfig.LogEntry(s);
                        throw new Exception(s);
                    }
                }

                // Wait for flash completion.
                count = 0;
                // Waits while the device still answers pings, for at most 11 rounds of 300 ms plus
                // ping time, with the bar at count * 10; the next loop then waits while it does
                // not answer, under the same limit.
                while (_UpgradeRunning && _Session.Ping(100) && (count <= 10))
                {
                    _ShowProgress(this, count * 10, string.Format("Flashing the device. Please wait."), string.Empty);
                    Thread.Sleep(300);
                    count += 1;
                }

                // Wait for the end of the reset.
                count = 0;
                while (_UpgradeRunning && (!_Session.Ping(100) && (count <= 10)))
                {
                    _ShowProgress(this, count * 10, string.Format("Reseting communication session. Please wait."), string.Empty);
                    Thread.Sleep(300);
                    count += 1;
                }

                if (_UpgradeRunning)
                {
                    // The session is closed and reopened so the device can be identified again
                    // after its reset.
                    _Session.Close();
                    Console.Beep();
                    Thread.Sleep(150);
                    _ShowProgress(this, count, string.Format("Reestablishing communication session. Please wait."), string.Empty);
                    _Session.Open();

                    s = _Session.Query("*IDN?\n", 1000);
                    // A non-empty *IDN? reply counts as success and becomes the new DeviceID; no
                    // version comparison is made here.
                    if ((s != null) && (s.Length > 0))
                    {
                        DeviceID = s.Trim();
                        AppConfig.LogEntry(string.Concat("Upgrade Complete: ", DeviceID));
                        _DeviceUpgradeState(this, TaskState.COMMAND_COMPLETE, "Upgrade complete!", DeviceID);
                    }
                    else
                    {
                        AppConfig.LogEntry("Upgrade Error: *IDN? query");
                        _DeviceUpgradeState(this, TaskState.ERROR, "Upgrade error", "Device did not respond to identification query");
                    }
                }
                else
                {
                    _DeviceUpgradeState(this, TaskState.ABORTED, string.Empty, string.Empty);
                }
            }
            catch (ThreadAbortException e)
            {
                // Thread.Abort from OnUnload lands here and is reported as ABORTED rather than as
                // an error.
                _DeviceUpgradeState(this, TaskState.ABORTED, string.Empty, string.Empty);
                AppConfig.LogEntry(e);
            }
            catch (Exception e)
            {
                _DeviceUpgradeState(this, TaskState.ERROR, "Upgrade error", e.Message);
                AppConfig.LogEntry(e);
            }

            // Reached after success, a cleared flag or an ordinary error; after Thread.Abort the
            // runtime raises the exception again at the end of its catch, so this line is skipped
            // on that path.
            _UpgradeRunning = false;
        }

        #endregion
    }
}
