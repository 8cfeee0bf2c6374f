/*
 * Flashes firmware into up to six switch boxes over one session, prefixing each command with a
 * ring number. OnLoad opens a session on App.Port and lets SwitchBoxSelectionWindow fill
 * RingSwitchBoxes. It then reports Ready with a per-box summary, or aborts when no box is
 * selected. Upgrade loads the flash file and starts UpgradeDeviceThread for the first selected
 * box. Each thread run sends a header, the paged data records and a trailer, waits, reconnects and
 * compares versions; UpgradeNextSwitchBox then starts a new thread for the next selected box or
 * reports Done. Ring holds the 1-based number of the current box, while the array is 0-based.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Threading;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// One entry per switch box, filled in by the SwitchBoxSelectionWindow dialog; Upgrade marks a
    /// box selected for flashing and StarIDN is the identity text shown in the summary.
    /// </summary>
    public class RingSwitchBox
    {
        public bool Upgrade { get; set; }
        public string StarIDN { get; set; }
        public bool Error { get; set; }
        public int Version { get; set; }
    }

    //==============================================================
    //==============================================================
    //==============================================================
    public class UpgradeRingSwitchBox : UpgradeDevice
    {
        /// <summary>
        /// 1-based box number, the array index plus one, used in every RING prefix; GetDeviceID,
        /// GetDevicePCA and GetDeviceHostPCA read it, so it must be set before they are called.
        /// </summary>
        public int Ring { get; set; }
        public string RingPrefix { get; set; }

        private const int SWBOX_COUNT = 6;
        /// <summary>
        /// Index 0 to 5 corresponds to Ring 1 to 6; elements start null, and GetRingOptions creates
        /// fresh entries before opening the dialog.
        /// </summary>
        public RingSwitchBox[] RingSwitchBoxes = new RingSwitchBox[SWBOX_COUNT];

        public UpgradeRingSwitchBox()
        {
        }

        /// <summary>
        /// Resets all six entries and lets the user choose boxes in the dialog. Once the dialog
        /// closes it starts the dialog's communication and returns true if at least one box has
        /// Upgrade set. Errors are logged and rethrown.
        /// </summary>
        protected bool GetRingOptions()
        {
            bool returnValue = false;

            try
            {
                for (int ringNo = 0; ringNo < SWBOX_COUNT; ringNo++)
                {
                    RingSwitchBoxes[ringNo] = new RingSwitchBox();
                }

                SwitchBoxSelectionWindow dlg = new SwitchBoxSelectionWindow(_Session, ref RingSwitchBoxes, SWBOX_COUNT);
                dlg.Title = DeviceName;
                dlg.ShowDialog();
                dlg.StartCommunication();

                for (int ringNo = 0; ringNo < SWBOX_COUNT; ringNo++)
                {
                    if (RingSwitchBoxes[ringNo].Upgrade)
                    {
                        returnValue = true;
                        break;
                    }
                }

                return returnValue;
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);
                throw e;
            }
        }

        //======================================================
        // Parameterized constuctor
        public UpgradeRingSwitchBox(UpgradePage owner,
                                    ShowProgressDelegate showProgress,
                                    DoneUpgradeDelegate doneUpgrading)
        {
            // Stores the callbacks itself instead of passing them to a base constructor, and must
            // do so before OnLoad, which reports through _DeviceUpgradeState and _UpgradePage.
            try
            {
                AppConfig.LogEntry("UpgradeRingSwitchBox::UpgradeRingSwitchBox()");

                DeviceName = "Ring Switch Box";
                _ShowProgress = showProgress;
                _DeviceUpgradeState = doneUpgrading;
                _UpgradePage = owner;
                OnLoad();
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);
                throw e;
            }
        }


        //======================================================
        // OnLoad()
        public override void OnLoad()
        {
            // Starts false so a failure before the selection loop leaves the device marked as not
            // upgradable.
            CanUpgrade = false;
            try
            {
                // A new session is created and opened on every load; the baud rate is applied only
                // on RS232 ports.
                _Session = CommPort.CreateSession(App.Port);
                _Session.Open();
                if (App.Port.Type == CommPort.PortType.RS232)
                    _Session.BaudRate = _SerialBaudRate;

                SwitchBoxSelectionWindow dlg = new SwitchBoxSelectionWindow(_Session, ref RingSwitchBoxes, SWBOX_COUNT);
                dlg.Title = DeviceName;
                // ShowDialog blocks until the window closes, so the array is read only after the
                // user's choice is final.
                dlg.ShowDialog();

                CanUpgrade = false;
                string msg = "\n";
                for (int ringNo = 0; ringNo < SWBOX_COUNT; ringNo++)
                {
                    if (RingSwitchBoxes[ringNo].Upgrade)
                        CanUpgrade = true;

                    // Builds one summary line per box, selected or not, such as "Switch Box 1 - "
                    // followed by its StarIDN.
                    msg += string.Format("Switch Box {0} - {1}\n", ringNo + 1, RingSwitchBoxes[ringNo].StarIDN);
                }

                if (CanUpgrade)
                {
                    _DeviceUpgradeState(this, TaskState.Ready, msg, string.Empty);
                }
                else
                {
                    // With no box selected, the page receives an Exception state instead of Ready.
                    _DeviceUpgradeState(this, TaskState.Exception, "Firmware upgrade aborted.", "No switch box is selected or present");
                }
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);

                // Connection failures do not propagate; they are logged and shown on the page as a
                // formatted message that includes the exception text.
                Paragraph paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run("The Examplesoft Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
                paragraph.Inlines.Add(new Run(e.Message));
                paragraph.Inlines.Add(new Run("\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));
                paragraph.Inlines.Add(new Run("\n\nClick \"Back\" to review or change any settings.\n\n"));
                _UpgradePage.ShowMessage(paragraph, null);
            }
        }


        //======================================================
        // OnUnload()
        public override void OnUnload()
        {
            try
            {
                // Aborting a live transfer thread raises ThreadAbortException inside it, which
                // UpgradeDeviceThread turns into an aborted state; the session is closed
                // afterwards.
                if (_UpgradeThread != null)
                {
                    if (_UpgradeThread.IsAlive)
                    {
                        _UpgradeThread.Abort();
                        _UpgradeRunning = false;
                    }
                }

                if (_Session != null)
                {
                    if (_Session.IsOpen())
                        _Session.Close();
                }
            }
            catch (Exception e)
            {
                // A failure while stopping is reported as Cancel.
                _DeviceUpgradeState(this, TaskState.Cancel, "Upgrade error", e.Message);
                AppConfig.LogEntry(e);
            }

        }

        public override void Upgrade()
        {
            try
            {
                AppConfig.LogEntry("UpgradeRingSwitchBox::Upgrade()");
                // Loads the flash file named by App.CurrentFileName before any box is flashed.
                App.FlashFile.Load(App.CurrentFileName);

                for (int ringNo = 0; ringNo < SWBOX_COUNT; ringNo++)
                {
                    // Ring is updated for every index before the check, so when the loop breaks it
                    // names the selected box.
                    Ring = ringNo + 1;
                    if (RingSwitchBoxes[ringNo].Upgrade)
                    {
                        // See if we are reinstalling or downgrading
                        GetDeviceFirmwareVersion(out _DeviceFirmwareVersion);
                        // Only the first selected box gets this version prompt; later boxes are
                        // started by UpgradeNextSwitchBox without it. Answering No ends the whole
                        // upgrade with an Exception state.
                        if (App.FlashFile.FirmwareVersion <= _DeviceFirmwareVersion)
                        {
                            string msg = string.Format("Switch Box {0} firmware is up-to-date.\n\n" +
                                                        "Installed version = {1:F2}  Upgrade Version = {2:F2}\n\nDo you wish to continue with this upgrade?\n",
                                                        Ring, _DeviceFirmwareVersion, App.FlashFile.FirmwareVersion);

                            if (MessageBox.Show(msg, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            {
                                _DeviceUpgradeState(this, TaskState.Exception, "Switch Box upgrade aborted.", string.Empty);
                                break;
                            }
                        }

                        _DeviceUpgradeState(this, TaskState.Running, string.Empty, string.Empty);
                        // Only one thread starts here; the loop breaks, and each finishing thread
                        // chains to the remaining boxes.
                        _UpgradeThread = new Thread(UpgradeDeviceThread);
                        _UpgradeThread.Name = string.Format("{0} upgrade thread", DeviceName);
                        _UpgradeThread.Start();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors while loading the file or starting the thread are shown and reported as
                // Error.
                MessageBox.Show(e.Message);
                _DeviceUpgradeState(this, TaskState.Error, "Upgrade error", e.Message);
            }
        }

        /// <summary>
        /// Called by the transfer thread with the 1-based Ring it just finished. Because that value
        /// is also the index of the next box, the search resumes after it: Ring 2, index 1, resumes
        /// at index 2, which is Switch Box 3. Exception ends the chain; any other state, Cancel
        /// included, moves on. Done is reported when no selected box remains.
        /// </summary>
        protected void UpgradeNextSwitchBox(int ring, TaskState state)
        {
            if (state == TaskState.Exception)
            {
                _DeviceUpgradeState(this, TaskState.Exception, "Switch Box upgrade aborted.", string.Empty);
                return;
            }

            for (int ringNo = ring; ringNo < SWBOX_COUNT; ringNo++)
            {
                if (RingSwitchBoxes[ringNo].Upgrade)
                {
                    Ring = ringNo + 1;
                    _DeviceUpgradeState(this, TaskState.Running, string.Empty, string.Empty);

                    // The next transfer runs on a fresh thread started from inside the finishing
                    // one, which then unwinds.
                    _UpgradeThread = new Thread(UpgradeDeviceThread);
                    _UpgradeThread.Name = string.Format("{0} upgrade thread", DeviceName);
                    _UpgradeThread.Start();

                    return;
                }
            }

            string returnMsg = string.Format("Switch Box Upgrade Complete");
            AppConfig.LogEntry(returnMsg);
            _DeviceUpgradeState(this, TaskState.Done, returnMsg, string.Empty);
        }

        //======================================================
        // UpgradeDeviceThread()
        override public void UpgradeDeviceThread()
        {
            string response, cmd;
            int retransmissionCount = 0;
            List<SRecord> slist = null;
            UInt32 checkSum;
            // Running sum of every data byte sent, seeded with UPGRADE_CHECKSUM_FEED; its bitwise
            // complement goes into the trailer command.
            UInt32 sum = UPGRADE_CHECKSUM_FEED;

            DeviceID = string.Empty;
            try
            {
                AppConfig.LogEntry("UpgradeRingSwitchBox::UpgradeDeviceThread()");
                int recordNumber = 0;
                _UpgradeRunning = true;
                // Splits the image into 64-byte records; the header and the trailer both announce
                // RecordCount times 64 as the length.
                App.FlashFile.CreatePagedSRecords(64u);
                slist = App.FlashFile.RecordList;

                _ShowProgress(this, 0.0, string.Format("Upgrading Switch Box {0}", Ring), _PleaseWaitMsg);
                if (_UpgradeRunning)
                {
                    // Ring 2, start address 0x8000 and 300 records give
                    // "RING2:&S00900008000000004B0000" plus a newline, because 300 × 64 = 19200 =
                    // 0x4B00.
                    cmd = string.Format("RING{3}:&S0{0:X2}{1:X8}{2:X8}00\n",
                                9,
                                App.FlashFile.StartAddress,
                                App.FlashFile.RecordCount*64u,
                                Ring);

                    _Session.Write(cmd);
                    // Waits two seconds before reading the reply; any reply without "OK:" ends the
                    // transfer with a bootloader error.
                    Thread.Sleep(2000);
                    response = _Session.ReadLine(2000);
                    if (!response.Contains("OK:"))
                    {
                        System.Console.Beep();
                        AppConfig.LogEntry(cmd);
                        AppConfig.LogEntry(response);
                        throw new Exception(string.Format("Bootloader error 001: {0}", response));
                    }
                }

                foreach (SRecord rec in slist)
                {
                    // OnUnload clears this flag, which ends the loop at the next record.
                    if (!_UpgradeRunning)
                        break;

                    recordNumber++;
                    // Record body as hex text: the fixed value 69 as two digits, the 8-digit
                    // address, then each data byte. CheckSum is taken over this text before the
                    // RING prefix is added.
                    cmd = string.Format("{0:X2}{1:X8}", 69, rec.Address);
                    for (int i = 0; i < rec.Data.Length; i++)
                    {
                        byte b = rec.Data[i];
                        cmd += string.Format("{0:X2}", b);
                        sum += b;
                    }
                    checkSum = CheckSum(cmd, 0);

                    cmd = string.Format("RING{0}:&S3{1}{2:X2}\n", Ring, cmd, checkSum);

                    int retryCount = 0;
                    // Makes at most UPGRADE_MAX_RETRIES attempts, retrying any reply that contains
                    // "ERROR"; with a limit of 3, the third error throws. retransmissionCount
                    // totals retries across all records.
                    while (retryCount++ < UPGRADE_MAX_RETRIES)
                    {
                        response = _Session.Query(cmd, 2000);
                        if (!response.Contains("ERROR"))
                            break;

                        retransmissionCount++;
                        System.Console.Beep();

                        // Throw new exception if we can't send this record
                        if (retryCount == UPGRADE_MAX_RETRIES)
                            throw new Exception(response);
                    }

                    // Record 150 of 300 gives 50.0; the value passed as progress is truncated to
                    // an int.
                    float pct = (float)recordNumber / (float)slist.Count * 100.0f;
                    string statmsg = string.Empty;
                    if (retransmissionCount > 0)
                    {
                        statmsg = string.Format("({0:F1}%) {1} Retransmissions", pct, retransmissionCount);
                    }
                    else
                    {
                        statmsg = string.Format("({0:F1}%)", pct);
                    }

                    _ShowProgress(this, (int)pct, string.Format("Switch Box {0} - Transferring record {1:d4} of {2:d4}", Ring, recordNumber, slist.Count), statmsg);
                }

                if (_UpgradeRunning)
                {
                    // Trailer that repeats the total length and carries ~sum as 8 hex digits.
                    cmd = string.Format("RING{3}:&S9{0:X2}{1:X8}{2:X8}12\n",
                                        9,
                                        App.FlashFile.RecordCount*64u,
                                        ~sum,
                                        Ring);

                    response = _Session.Query(cmd, 2000);
                    if (response.Contains("ERROR"))
                        throw new Exception(response);

                    // Pause while device reprograms
                    int delta = 200;
                    // 100 steps of 200 ms give a 20-second wait with progress 0 to 99; stopping
                    // the upgrade cuts it short.
                    for (int i = 0; i < 100; i++)
                    {
                        if (!_UpgradeRunning)
                            break;

                        _ShowProgress(this, i, string.Format("Flashing the device. Please wait." ), string.Empty);
                        Thread.Sleep(delta);
                    }
                }

                if (_UpgradeRunning)
                {
                    // Reconnect to the device
                    _Session.Close();
                    Thread.Sleep(1000);
                    // The session is reopened after a one-second pause, before the version and
                    // identity queries run.
                    _Session.Open();

                    double installedVersion;
                    GetDeviceFirmwareVersion(out installedVersion);

                    cmd = string.Format("Ring{0}:*IDN?\n", Ring);
                    string starIDN = _Session.Query(cmd, 1000).Trim();
                    // An exact match of file and running versions counts as success and hands over
                    // to the next box; any difference ends the upgrade as failed.
                    if (App.FlashFile.FirmwareVersion == installedVersion)
                    {
                        response = string.Format("Upgrade Complete: {0}", starIDN.Trim());
                        AppConfig.LogEntry(response);
                        UpgradeNextSwitchBox(Ring, TaskState.Done);
                    }
                    else
                    {
                        response = String.Format("Flash file firmware version {0} different from current running version {1}",
                                                    App.FlashFile.FirmwareVersion, installedVersion);
                        AppConfig.LogEntry(response);
                        _DeviceUpgradeState(this, TaskState.Error, response, string.Empty);
                    }
                }
                else
                {
                    // The transfer was stopped, so the chain ends with an aborted state.
                    UpgradeNextSwitchBox(Ring, TaskState.Exception);
                }
            }
            catch (ThreadAbortException tae)
            {
                // Raised by OnUnload's Abort; passing Exception ends the chain.
                UpgradeNextSwitchBox(Ring, TaskState.Exception);
                AppConfig.LogEntry(tae);
            }
            catch (Exception e)
            {
                // Any other failure passes Cancel, which UpgradeNextSwitchBox does not treat as an
                // abort, so the next selected box is still started.
                UpgradeNextSwitchBox(Ring, TaskState.Cancel);
                AppConfig.LogEntry(e);
            }
            // Cleared on every exit path, including after an abort is caught, unless the next
            // box's thread has already been started and owns the flag.
            if (_UpgradeThread == Thread.CurrentThread)
                _UpgradeRunning = false;
        }

        public override string GetDeviceID()
        {
            string idn = null;

            try
            {
                // The query text is rebuilt for the current Ring and stored in _DeviceIDString
                // before use.
                _DeviceIDString = string.Format("RING{0}:*IDN?\n", Ring);
                AppConfig.LogEntry("UpgradeRingSwitchBox::GetDeviceID()");
                idn = _Session.Query(_DeviceIDString, 2000).Trim();
                if (idn != null)
                {
                    return idn;
                }
                else
                {
                    throw new Exception(string.Format("Device did not respond to {0} query", _DeviceIDString));
                }
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);
                throw e;
            }
        }

        public override uint GetDevicePCA()
        {
            uint pcaValue = 0;
            try
            {
                AppConfig.LogEntry("UpgradeRingSwitchBox::GetDevicePCA()");
                string cmd = string.Format("RING{0}:SYSTEM:PCA?\n", Ring);
                string response = _Session.Query(cmd, 2000).Trim();
                // A non-numeric reply or any failure yields 0, so callers get 0 instead of an
                // exception.
                if (!uint.TryParse(response, out pcaValue))
                    pcaValue = 0;
            }
            catch (Exception e)
            {
                pcaValue = 0;
                AppConfig.LogEntry(e);
            }

            return pcaValue;
        }

        public override uint GetDeviceHostPCA()
        {
            uint pcaValue = 0;

            try
            {
                AppConfig.LogEntry("UpgradeRingSwitchBox::GetDevicePCA()");
                // Same pattern as GetDevicePCA but with the MOBO query; failures also give 0.
                string cmd = string.Format("RING{0}:SYSTEM:MOBO?\n", Ring);
                string response = _Session.Query(cmd, 2000).Trim();
                if (!uint.TryParse(response, out pcaValue))
                    pcaValue = 0;
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);
            }

            return pcaValue;
        }
    }
}
