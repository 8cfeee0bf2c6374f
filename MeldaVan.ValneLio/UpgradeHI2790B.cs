/*
 * Upgrades the firmware of an HI-2790B device over one session using 32-byte records. The
 * constructor assigns the owner and delegates itself and runs OnLoad. CheckFirmwareCompatibility
 * loads the flash file and compares its PCA with the device's. UpgradeDeviceThread sends
 * "SYSTEM:UPGRADE", an &S0 start record, the &S3 data records and an &S9 end record carrying the
 * complemented byte sum. It then waits about eleven seconds, reopens the session and reports the
 * device's "*IDN?" reply as the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeHI2790B : UpgradeEtherCommunicationModule
    {
        #region Construction
        public UpgradeHI2790B() { throw new Exception("UpgradeAMS5705()"); }
        /// <summary>
        /// This constructor sets the owner and delegates itself instead of passing them to a base
        /// constructor with parameters.
        /// </summary>
        public UpgradeHI2790B(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
        {
            this.RECORD_SZ = 32;    // Bootloader page 0 record size
            _ShowProgress = showProgress;
            _DeviceUpgradeState = doneUpgrading;
            _UpgradePage = owner;
            DeviceName = "HI-2790B";
            _SerialBaudRate = 115200;
            OnLoad();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Returns true only when the PCA read from the device equals the flash file's PCA. A
        /// mismatch throws inside the try, is logged, and returns false. The device PCA is also
        /// stored in App.FlashFile.DevInfo.PCA.
        /// </summary>
        public override bool CheckFirmwareCompatibility(out UInt32 firmwarePCA, out UInt32 devicePCA)
        {
            bool ok = true;
            double dVersion = 0;
            devicePCA = 0;
            firmwarePCA = 0;
            try
            {
                // Get flash file PCA
                App.FlashFile.Load(App.CurrentFileName);
                firmwarePCA = App.FlashFile.PCA;

                GetDeviceFirmwareVersion(out dVersion);
                App.FlashFile.DevInfo.PCA = devicePCA = GetDevicePCA();
                if (devicePCA == App.FlashFile.PCA)
                {
                    AppConfig.LogEntry(string.Format("{0}: PCA Check -> Firmware PCA-{1} Flash File PCA-{2}",
                        App.CurrentFileName, firmwarePCA, App.FlashFile.DevInfo.PCA));
                    ok = true;
                }
                else
                    throw new Exception(
                        string.Format("{0}: Firmware PCA-{1} not compatible with device PCA-{2}", App.CurrentFileName, firmwarePCA, App.FlashFile.DevInfo.PCA));
            }
            catch (Exception ex)
            {
                ok = false;
                AppConfig.LogEntry(ex);
            }
            return ok;
        }

        /// <summary>
        /// This device reports no host PCA, so the result is always 0.
        /// </summary>
        public override UInt32 GetDeviceHostPCA()
        {
            return 0;
        }

        override public void UpgradeDeviceThread()
        {
            String code;
            int retransmits = 0;
            double percentComplete = 0;
            String strMessage = String.Empty;
            List<SRecord> recordList = null;
            uint checkSum = UPGRADE_CHECKSUM_FEED;
            try
            {
                _Session.Write("SYSTEM:UPGRADE\n");
                Thread.Sleep(200);                  // Give device a chance to respond
                int iSleep = 0;
                _UpgradeRunning = true;
                // Generate the S-records to be transferred to the device
                App.FlashFile.CreatePagedSRecords(RECORD_SZ);
                recordList = App.FlashFile.RecordList;
                if (_UpgradeRunning)
                {
                    // Starting record: &S0<length><starting address><ending address><checksum>
                    code = string.Format("&S0{0:X2}{1:X8}{2:X8}00\n",
                        9, App.FlashFile.StartAddress, App.FlashFile.RecordCount * RECORD_SZ);
                    _Session.Write(code);

                    // Wait for a response from the device
                    iSleep = 0;
                    // Each pass sleeps 500 ms but adds only 250 to iSleep. The throw at iSleep >
                    // 5000 therefore comes on the 22nd check, after 21 sleeps or about 10.5 s, and
                    // the shown percentage climbs with iSleep toward 100.
                    while (_Session.BytesAvailable() == 0)
                    {
                        percentComplete = 100.0 * iSleep / 5000.0;
                        _ShowProgress(this, (int)percentComplete,
                            "Negotiating with device...Please wait", String.Format("({0:F1}%)", percentComplete));
                        if (iSleep > 5000) throw new Exception("Bootloader error 000 - Device timeout");
                        Thread.Sleep(500);
                        iSleep += 250;
                    }

                    // Try to read a line from the device within 2 seconds
                    String response = _Session.ReadLine(2000);

                    // Only a reply containing "ERROR" stops the transfer; any other reply is
                    // accepted.
                    if (response.Contains("ERROR"))
                    {
                        Console.Beep();
                        AppConfig.LogEntry(code);
                        AppConfig.LogEntry(response);
                        throw new Exception("Bootloader error 001 - Flash memory error");
                    }
                }
                int recordIndex = 0;
                foreach (SRecord record in recordList)
                {
                    if (!_UpgradeRunning) break;
                    recordIndex++;
                    // Upgrade record: &S3<length><address><page of data><checksum>
                    code = string.Format("{0:X2}{1:X8}", RECORD_SZ + 5, record.Address);
                    for (int i = 0; i < record.Data.Length; i++)
                    {
                        byte b = record.Data[i];
                        code += string.Format("{0:X2}", b);
                        checkSum += b;
                    }
                    UInt32 recordChecksum = CheckSum(code, 0);
                    code = "&S3" + code + string.Format("{0:X2}\n", recordChecksum);
                    int retries = 0;
                    String response = string.Empty;
                    // Each round makes up to four sends with a 100 ms timeout; a successful query
                    // sets attempts to -1 to leave the inner loop. If all four sends throw,
                    // response keeps its earlier value, empty for the first round, and the round
                    // counts as failed. A reply containing "OK:" moves to the next record, and the
                    // third failed round throws error 002.
                    while (_UpgradeRunning)
                    {
                        // Send the record to the device
                        int attempts = 4;
                        do
                        {
                            try
                            {
                                response = _Session.Query(code, 100).Trim();
                                attempts = -1;
                            }
                            catch (Exception ex)
                            {
                                AppConfig.LogEntry(ex.Message);
                                attempts--;
                            }
                        }
                        while (attempts > 0);
                        if (response.Contains("OK:")) break;
                        else
                        {
                            Console.Beep();
                            AppConfig.LogEntry(code);
                            AppConfig.LogEntry(response);
                            retransmits++;
                        }
                        if (++retries >= 3)
                            throw new Exception(String.Format("Bootloader error 002 - {0}", response));
                    }
                    percentComplete = ((float)recordIndex / (float)recordList.Count) * 100;
                    strMessage = String.Empty;
                    if (retransmits > 0)
                        strMessage = String.Format("({0:F1}%) {1} Retransmissions", percentComplete, retransmits);
                    else
                        strMessage = String.Format("({0:F1}%)", percentComplete);
                    _ShowProgress(this, (int)percentComplete, String.Format("Transferring record {0:d4} of {1:d4}", recordIndex, recordList.Count), strMessage);
                }

                if (_UpgradeRunning)
                {
                    // Send end code: &S9<two-space byte value><ending address><checksum>
                    code = string.Format("&S9{0:X2}{1:X8}{2:X8}12\n", 9, App.FlashFile.RecordCount * RECORD_SZ, ~checkSum);
                    String response = string.Empty;
                    try { response = _Session.Query(code, 2000); }
                    catch (Exception ex) { response = String.Empty; AppConfig.LogEntry(ex); }
                    if (response.Contains("ERROR"))
                    {
                        Console.Beep();
                        AppConfig.LogEntry(code);
                        AppConfig.LogEntry(response);
                        throw new Exception(response);
                    }
                }
                _Session.Close();                           // Close communications with the device
                int index = 0;
                // Runs 11 passes of 1 s, showing progress 0 to 100 in steps of 10, unless
                // _UpgradeRunning is cleared.
                while (_UpgradeRunning && (index <= 10))
                {
                    _ShowProgress(this, index * 10, String.Format("Flashing the device. Please wait."), String.Empty);
                    Thread.Sleep(1000);    // sleep for 1000ms
                    index++;
                }
                index = 0;
                if (_UpgradeRunning)
                {
                    _Session.Close();                           // Close communications with the device
                    Console.Beep();
                    _ShowProgress(this, index, String.Format("Reestablishing communication session. Please wait."), String.Empty);
                    // After reopening, the identity query gets up to four tries with a 100 ms
                    // timeout. Any non-empty reply counts as completion and becomes DeviceID; no
                    // version comparison is made.
                    _Session.Open();                            // Open communications with the device

                    // Verify new firmware version by querying ID
                    int attempts = 4;
                    String response = String.Empty;
                    do
                    {
                        try
                        {
                            response = _Session.Query("*IDN?\n", 100).Trim();
                            attempts = -1;
                        }
                        catch (Exception ex)
                        {
                            AppConfig.LogEntry(ex.Message);
                            attempts--;
                        }
                    }
                    while (attempts > 0);
                    if (response.Length > 0)
                    {
                        DeviceID = response;
                        AppConfig.LogEntry("Upgrade Complete: " + DeviceID);
                        _DeviceUpgradeState(this, TaskState.Completed, "Upgrade complete!", DeviceID);
                    }
                    else
                    {
                        AppConfig.LogEntry("Upgrade Error: *IDN? query");
                        _DeviceUpgradeState.Invoke(this, TaskState.Error, "Upgrade error", "Device did not respond to identification query");
                    }
                }
                else
                    _DeviceUpgradeState(this, TaskState.NotStarted, string.Empty, string.Empty);
            }
            catch (ThreadAbortException ex)
            {
                try
                {
                    _Session.Write("SYSTEM:UPSTOP\n");
                    _DeviceUpgradeState(this, TaskState.NotStarted, string.Empty, string.Empty);
                    AppConfig.LogEntry(ex);
                }
                catch { }
            }
            catch (Exception ex)
            {
                _DeviceUpgradeState.Invoke(this, TaskState.Error, "Upgrade error", ex.Message);
                AppConfig.LogEntry(ex);                
            }
            _UpgradeRunning = false;
        }
        #endregion
    }
}
