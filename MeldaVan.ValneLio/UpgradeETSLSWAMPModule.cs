/*
 * Upgrades firmware on up to four modules that share one communication session, addressing each
 * through a "MOD<n>:" prefix. The constructor runs OnLoad, which opens the session from App.Port
 * and queries each module's identification. It keeps the modules whose PCA matches the flash file
 * in ModulesPresent, lets the user choose from them in a list window and confirms the device ID.
 * UpgradeDeviceThread then walks ModulesPresent and, for each selected module, sends an S0 start
 * record, 64-byte S3 records and an S9 end record with the complemented byte sum. It then reopens
 * the session and compares the version the module reports with the flash file's. Progress and the
 * final state are reported through the _ShowProgress and _DeviceUpgradeState delegates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    class UpgradeETSLSWAMPModule : UpgradeEtherControllerModule
    {
        /// <summary>
        /// Modules are probed as indexes 1 to 4, giving the prefixes MOD1: to MOD4:.
        /// </summary>
        protected const int ModuleCount = 4;
        protected const String ModulePrefixStr = "MOD";
        /// <summary>
        /// CheckForModules fills this list during OnLoad, and the same list is handed to the module
        /// list window; UpgradeDeviceThread upgrades only the entries whose Selected flag is set.
        /// </summary>
        private List<DeviceInfo> ModulesPresent = new List<DeviceInfo>();

        /// <summary>
        /// The parameterless constructor throws at once, so instances must be built with the
        /// three-argument constructor.
        /// </summary>
        public UpgradeETSLSWAMPModule() { throw new Exception("UpgradeCALSAVIOModule()"); }
        public UpgradeETSLSWAMPModule(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
            base(owner, showProgress, doneUpgrading)
        {
            // Identifies the device through the first module's identification query,
            // "MOD1:*IDN?\n".
            _DeviceIDString = string.Format("{0}1:*IDN?\n", ModulePrefixStr);
            _SerialBaudRate = 115200;
            DeviceName = "Control Module";
            // OnLoad runs last because it uses the baud rate and DeviceName set above.
            OnLoad();
        }

        /// <summary>
        /// Sends "*IDN?" to each module with a 2000 ms timeout. A module is recorded only if it
        /// answers with non-empty text, its reply parses, and its PCA equals App.FlashFile.PCA. An
        /// exception for one module is logged, and the scan moves on to the next index.
        /// </summary>
        protected void CheckForModules()
        {
            try
            {
                // The list is cleared first so that a second scan does not add duplicate entries.
                ModulesPresent.Clear();
                for (int i=0; i<ModuleCount; i++)
                {
                    String deviceID = null;
                    try
                    {
                        double moduleVersion = 0;
                        uint modulePCA = 0;
                        deviceID = _Session.Query(string.Format("{0}{1}:*IDN?\n", ModulePrefixStr, i + 1), 2000);
                        if ((deviceID != null) && (deviceID.Length > 0) )
                        {
                            Console.WriteLine(deviceID);
                            if (GetModuleFirmwareVersion(deviceID, out moduleVersion, out modulePCA))
                            {
                                if (modulePCA == App.FlashFile.PCA)
                                {
                                    DeviceInfo deviceInfo = new DeviceInfo();
                                    deviceInfo.Version = moduleVersion;
                                    deviceInfo.Identification = deviceID;
                                    // The index is stored 1-based so it matches the MOD<n> prefix
                                    // that UpgradeDeviceThread builds from it.
                                    deviceInfo.Index = (uint)i + 1;
                                    deviceInfo.PCA = modulePCA;
                                    ModulesPresent.Add(deviceInfo);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppConfig.LogEntry(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
            }
        }

        #region Upgrade up methods
        /// <summary>
        /// Returns the first module reply that contains DeviceName, ignoring case. A query that
        /// throws counts as a null reply. If no reply matches, it returns the last module's reply,
        /// which can be null.
        /// </summary>
        public override string GetDeviceID()
        {
            try
            {
                string deviceID = null;
                for (int i = 0; i < ModuleCount; i++)
                {
                    try
                    {
                        deviceID = _Session.Query(string.Format("{0}{1}:*IDN?\n", ModulePrefixStr, i + 1), 2000);
                    }
                    catch
                    {
                        deviceID = null;
                    }
                    if ((deviceID != null) && (deviceID.IndexOf(DeviceName, 0, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return deviceID;
                    }
                }
                return deviceID;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Takes the last comma-separated field of idString and splits it on spaces. The first
        /// token, minus its first three characters, is parsed as the PCA, and the last token is
        /// parsed as the version. For example, a last field of "ABC1234 1.50" gives pca 1234 and
        /// version 1.50. A first token shorter than three characters makes Remove throw, which is
        /// logged and returns false with both outputs at 0. If only the version parse fails, pca
        /// keeps its parsed value.
        /// </summary>
        public bool GetModuleFirmwareVersion(String idString, out double installedVersion, out uint pca)
        {
            installedVersion = 0.0;
            pca = 0;
            try
            {
                // Find the firmware revision in the first part of idString
                String[] tokens = idString.Split(new Char[] { ',' });
                int index = tokens.Length - 1;
                String versionRoot = tokens[index];
                tokens = versionRoot.Split(new Char[] { ' ' });
                if (!UInt32.TryParse(tokens[0].Remove(0, 3), System.Globalization.NumberStyles.Integer, App.Culture, out pca))
                    return false;
                index = tokens.Length - 1;
                if (!double.TryParse(tokens[index], System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
                    return false;
                return true;
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                installedVersion = 0.0;
                pca = 0;
            }
            return false;
        }

        /// <summary>
        /// CanUpgrade starts false. It becomes true only when modules were found, the user accepted
        /// the module list, and the device ID either matched DeviceName or the user answered Yes.
        /// Any exception is logged and shown on the upgrade page, and CanUpgrade stays false.
        /// </summary>
        override public void OnLoad()
        {
            CanUpgrade = false;
            try
            {
                // Open the port
                _Session = CommPort.CreateSession(App.Port);
                _Session.Open();
                if (App.Port.Type == CommPort.PortType.Serial)
                    _Session.BaudRate = _SerialBaudRate;
                CheckForModules();
                if (ModulesPresent.Count > 0)
                {
                    // Display a list of modules to upgrade
                    CALSAVIOUpgradeModuleListWindow window = new CALSAVIOUpgradeModuleListWindow(ModulesPresent);
                    // ShowDialog returns a nullable bool, and only an explicit false aborts here.
                    if (window.ShowDialog() == false)
                    {
                        _DeviceUpgradeState(this, TaskState.NotStarted, "Firmware upgrade aborted.", String.Empty);
                        return;     // go back
                    }
                }
                else
                {
                    String msg = "No modules found compatible with this firmware";
                    AppConfig.LogEntry(msg);
                    MessageBox.Show(msg, "Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
                    _DeviceUpgradeState(this, TaskState.NotStarted, "Firmware upgrade aborted.", msg);
                    return;
                }
                // GetDeviceID queries every module again and returns the first reply that names
                // DeviceName.
                DeviceID = GetDeviceID();
                if ((DeviceID != null) && (DeviceID.IndexOf(DeviceName, 0, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Device is a match
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.InProgress, String.Empty, String.Empty);
                }
                else
                {
                    string msg = string.Format(
                        "The device is already programmed as a \n\n{0}\n\nExpecting {1}\n\nDo you wish to continue with this upgrade?\n",
                        DeviceID, DeviceName);
                    AppConfig.LogEntry(msg);
                    if (MessageBox.Show(msg, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        _DeviceUpgradeState(this, TaskState.NotStarted, "Firmware upgrade aborted.", String.Empty);
                        return;     // go back
                    }
                    CanUpgrade = true;
                    _DeviceUpgradeState(this, TaskState.InProgress, String.Empty, String.Empty);
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                Paragraph p = new Paragraph();
                p.Inlines.Add(new Run("The PRIVALIN-Garriza Firmware Upgrade Wizard encountered a problem connecting to your device.\n\n"));
                p.Inlines.Add(new Run(ex.Message));
                p.Inlines.Add(new Run("\n\nPlease make sure your device is powered on and connected to this computer.\n\n"));
                p.Inlines.Add(new Run("\n\nClick \"Back\" to review or change any settings.\n\n"));
                // Display the exception message
                _UpgradePage.ShowMessage(p, null);
            }
        }

        /// <summary>
        /// Runs three rounds, each pausing 100 ms and then querying the status rows #SS1 to #SS8. A
        /// reply containing "ERROR" throws inside the round, and the exception is logged. The loop
        /// does not stop after a clean round, so all three rounds run, and err stays false once any
        /// round completes without error. If no round is clean, the final exception carries the
        /// last reply.
        /// </summary>
        private void GetUpgradeStatus()
        {
            String response = null;
            bool err = true;
            int retries = 3;
            while (retries-- > 0)
            {
                Thread.Sleep(100);
                try
                {
                    // Check status of last flashed record
                    // Loop through each of the 8 rows and check for errors
                    for (int i = 0; i < 8; i++)
                    {
                        response = _Session.Query(string.Format("#SS{0}\n", i + 1), 2000);
                        if (response.Contains("ERROR"))
                        {
                            Console.Beep();
                            AppConfig.LogEntry(response);
                            throw new Exception(response);
                        }
                    }
                    err = false;
                }
                catch (Exception ex)
                {
                    AppConfig.LogEntry(ex);
                }
            }
            if (err) throw new Exception(String.Format("Upgrade error: {0}", response));
        }

        /// <summary>
        /// Handles each selected module in turn, resetting the checksum to UPGRADE_CHECKSUM_FEED
        /// for each one. A general exception reports Error for that module and moves on to the
        /// next. A failed version check, a stopped upgrade or a thread abort ends the whole loop.
        /// </summary>
        override public void UpgradeDeviceThread()
        {
            String code;
            int retransmits = 0;
            List<SRecord> recordList = null;
            // The retransmit count is declared outside the module loop, so it carries over from
            // one module to the next; the checksum starts again for each module.
            DeviceID = String.Empty;
            foreach (DeviceInfo module in ModulesPresent)
            {
                if (!module.Selected) continue;   // only the modules ticked in the module list
                uint checkSum = UPGRADE_CHECKSUM_FEED;
                // Upgrade each module that is registered
                try
                {
                    // This literal prefix matches ModulePrefixStr and the module's 1-based Index.
                    String modulePrefix = string.Format("MOD{0}:", module.Index);
                    String modulePrefixWithQuery = modulePrefix + "#S?\n";
                    int recordIndex = 0;
                    _UpgradeRunning = true;
                    // Records are regenerated as 64-byte pages for every module, and recordList is
                    // read again after each regeneration.
                    App.FlashFile.CreatePagedSRecords(64);
                    recordList = App.FlashFile.RecordList;
                    if (_UpgradeRunning)
                    {
                        // Starting record: #S0<length><starting address><ending address><checksum>
                        code = string.Format("#S0{0:X2}{1:X8}{2:X8}00\n",
                            9, App.FlashFile.StartAddress, App.FlashFile.RecordCount * 64);
                        // The start record gives the start address and an end of RecordCount * 64;
                        // for example, 100 records give 6400, written as 00001900. After a 2000 ms
                        // pause the module's "#S?" status reply must contain "OK:", otherwise the
                        // transfer stops with error 001.
                        _Session.Write(modulePrefix + code);
                        Thread.Sleep(2000);
                        String response = _Session.Query(modulePrefixWithQuery, 2000);
                        if (!response.Contains("OK:"))
                        {
                            Console.Beep();
                            AppConfig.LogEntry(code);
                            AppConfig.LogEntry(response);
                            throw new Exception("Bootloader error 001 - Start of transfer failed.");
                        }
                    }
                    foreach (SRecord record in recordList)
                    {
                        if (!_UpgradeRunning) break;
                        recordIndex++;
                        // Upgrade record: #S3<length><address><64-byte page of data><checksum>
                        code = string.Format("{0:X2}{1:X8}", 64 + 5, record.Address);
                        for (int i = 0; i < record.Data.Length; i++)
                        {
                            byte b = record.Data[i];
                            code += string.Format("{0:X2}", b);
                            // This sums every data byte of this module's records, and its
                            // complement is sent in the S9 end record.
                            checkSum += b;
                        }
                        // The record checksum is computed by CheckSum over the hex text of length,
                        // address and data, and appended as two hex digits after the "#S3" header
                        // and data.
                        UInt32 recordChecksum = CheckSum(code, 0);
                        code = "#S3" + code + string.Format("{0:X2}\n", recordChecksum);
                        int retries = 0;
                        String response = String.Empty;
                        // Sends the record up to UPGRADE_MAX_RETRIES times, pausing 50 ms before
                        // each send. A reply containing "OK" leaves the loop before retries is
                        // incremented, so reaching the limit means every attempt failed, and the
                        // last reply is thrown. Each failed reply adds to retransmits.
                        do
                        {
                            Thread.Sleep(50);
                            // Send the record to the device
                            response = _Session.Query(string.Format("{0}{1}", modulePrefix, code), 2000);
                            if (response.Contains("OK"))
                                break;
                            else
                            {
                                retransmits++;
                                Console.Beep();
                            }
                            retries++;
                        } while (retries != UPGRADE_MAX_RETRIES);
                        if (retries == UPGRADE_MAX_RETRIES)
                            throw new Exception(response);

                        // For example, record 25 of 200 gives 12.5%, which is shown as "(12.5%)"
                        // and passed to the progress bar as 12.
                        float percentComplete = ((float)recordIndex / recordList.Count) * 100;
                        String message = String.Empty;
                        if (retransmits > 0)
                            message = String.Format("({0:F1}%) {1} Retransmissions", percentComplete, retransmits);
                        else
                            message = String.Format("({0:F1}%)", percentComplete);

                        _ShowProgress(this, (int)percentComplete,
                            String.Format("Transferring record {0:d4} of {1:d4} to module {2}", recordIndex, recordList.Count, module.Index), message);
                    }
                    if (_UpgradeRunning)
                    {
                        // Send end code: #S9<two-space byte value><ending address><checksum>
                        code = string.Format("#S9{0:X2}{1:X8}{2:X8}12\n", 9, (App.FlashFile.RecordCount * 64), ~checkSum);
                        _Session.Write(string.Format("{0}{1}", modulePrefix, code));
                        int cycleTime = 250; // 250ms
                        int fullCountCycleTime = 100 * cycleTime;
                        for (int i = 0; i < fullCountCycleTime / cycleTime; i++)
                        {
                            if (!_UpgradeRunning) break;
                            _ShowProgress(this, i, String.Format("Flashing the device. Please wait."), String.Empty);
                            Thread.Sleep(cycleTime);    // sleep for 250ms
                        }
                    }
                    if (_UpgradeRunning)
                    {
                        // Restart the device
                        _Session.Close(); 
                        Thread.Sleep(1000);
                        _Session.Open();
                        double newVersion;
                        UInt32 newPCA = 0;
                        string deviceID = _Session.Query(modulePrefix + "*IDN?\n", 1000).Trim();
                        GetModuleFirmwareVersion(deviceID, out newVersion, out newPCA);
                        if (App.FlashFile.FirmwareVersion == newVersion)
                        {
                            string str = String.Format("Upgrade Complete: {0}", deviceID.Trim());
                            AppConfig.LogEntry(str);
                            _DeviceUpgradeState(this, TaskState.Completed, str, String.Empty);
                        }
                        else
                        {
                            String str = String.Format("Flash file firmware version {0} different from current running version {1}", 
                                App.FlashFile.FirmwareVersion, newVersion);
                            AppConfig.LogEntry(str);
                            _DeviceUpgradeState(this, TaskState.Error, str,String.Empty);   // indicate user must go back
                            _UpgradeRunning = false;
                            // A version mismatch stops the remaining modules from being upgraded.
                            break;                      // Terminate if there is an error starting any of the modules
                        }
                    }
                    else
                    {
                        // Inform MMI that the upgrade has stopped abnormally so it can reset the UPGRADE RUNNING signal.
                        _DeviceUpgradeState(this, TaskState.NotStarted, String.Empty, String.Empty);
                        break;  // Terminate if there is an error starting any of the modules
                    }
                    continue;   // Loop for other modules
                }
                catch (ThreadAbortException ex)
                {
                    _DeviceUpgradeState(this, TaskState.NotStarted, String.Empty, String.Empty);
                    AppConfig.LogEntry(ex);
                    _UpgradeRunning = false;
                    break;      // Terminate if there is an error starting any of the modules
                }
                catch (Exception e)
                {
                    _DeviceUpgradeState(this, TaskState.Error, "Upgrade error", e.Message);
                    AppConfig.LogEntry(e);
                }
            }
            _UpgradeRunning = false;
        }
        #endregion
    }
}
