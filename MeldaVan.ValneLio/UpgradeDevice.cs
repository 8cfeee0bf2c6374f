/*
 * Upgrades a device's firmware over a Session. It first reads the installed firmware version from
 * the device identification string, then checks that version against ValidVersion and against the
 * loaded flash file's version, PCA and host-board numbers. UpgradeDeviceThread then sends a setup
 * command and streams the flash image as paged records, each with its own checksum. It closes with
 * a command carrying a running byte sum, waits through a fixed flashing delay, and confirms
 * success by querying the identity again. The shared _UpgradeRunning flag lets another thread stop
 * the transfer, and results are reported through the _ShowProgress and _DeviceUpgradeState
 * delegates.
 */
using System;
using System.Windows;
using System.Threading;
using System.Collections.Generic;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public partial class UpgradeDevice
    {

        protected const string _CommunicationErrorMsg = "[{0}] Upgrade failure -- Communication error";


        protected const string _PleaseWaitMsg = "Please wait.";
        /// <summary>
        /// Starting value of the running sum in UpgradeDeviceThread; its bitwise complement goes
        /// into the closing command.
        /// </summary>
        protected const uint UPGRADE_CHECKSUM_FEED = 0x01010101;
        protected const string rcodes = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz+-";
        /// <summary>
        /// Number of attempts made per record before the device's error response is thrown.
        /// </summary>
        protected const int UPGRADE_MAX_RETRIES = 3;

        /// <summary>
        /// Set true when the thread starts. Clearing it through UpgradeRunning makes the thread
        /// stop at its next check and report Aborted.
        /// </summary>
        protected bool _UpgradeRunning;
        protected bool _CanUpgrade = false;
        protected Thread _UpgradeThread;
        /// <summary>
        /// Must be assigned an open session before UpgradeDeviceThread runs, since every command
        /// goes through it.
        /// </summary>
        protected Session _Session = null;
        protected string _DeviceID;
        protected ushort _DevicePCA;
        protected ushort _FirmwarePCA;
        protected string _DeviceName;
        protected ShowProgressDelegate _ShowProgress;
        protected DoneUpgradeDelegate _DeviceUpgradeState;
        protected uint RECORD_SZ = 64;
        protected string _DeviceIDString = "*IDN?";
        protected int _SerialBaudRate = 115200;
        protected UpgradePage _UpgradePage;
        /// <summary>
        /// Minimum installed version that CheckInstalledFirmwareVersion accepts.
        /// </summary>
        protected double _ValidVersion;
        /// <summary>
        /// Overwritten on every GetDeviceFirmwareVersion call, and holds 0.0 when parsing fails.
        /// </summary>
        protected double _DeviceFirmwareVersion;

        public string DeviceID
        {
            get { return this._DeviceID; }
            set {
                this._DeviceID = value;
            }
        }
        public string DeviceName
        {
            get { return this._DeviceName; }
            set { this._DeviceName = value; }
        }

        public int BaudRate
        {
            get { return this._SerialBaudRate; }
            set { this._SerialBaudRate = value; }
        }

        public double ValidVersion
        {
            get { return this._ValidVersion; }
            set { this._ValidVersion = value; }
        }

        public bool UpgradeRunning { get => _UpgradeRunning; set => _UpgradeRunning = value; }
        public bool CanUpgrade { get => _CanUpgrade; set => _CanUpgrade = value; }
        public Thread UpgradeThread { get => _UpgradeThread; }

        /// <summary>
        /// Takes the version from the identification string: the text after "FW " if present,
        /// otherwise the text after the last comma. For example, "X,Y,FW 4.21" gives 4.21 and
        /// "A,B,3.5" gives 3.5, parsed with App.Culture.
        /// </summary>
        public virtual bool GetDeviceFirmwareVersion(out double installedVersion)
        {
            string deviceID;
            bool RetVal = false;
            installedVersion = 0.0;

            try
            {
                deviceID = GetDeviceID();
                int fwIndex = deviceID.IndexOf("FW ");
                if (fwIndex >= 0)
                {
                    if (Double.TryParse(deviceID.Substring(fwIndex + 3).Trim(), System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
                    {
                        RetVal = true;
                    }
                }
                else
                {
                    fwIndex = deviceID.LastIndexOf(",");
                    // A comma at position 0 is rejected. The last field is parsed without Trim
                    // because NumberStyles.Float already allows surrounding white space.
                    if (fwIndex > 0)
                    {
                        if (Double.TryParse(deviceID.Substring(fwIndex + 1), System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
                        {
                            RetVal = true;
                        }
                    }
                }

            }
            catch
            {
                // A null ID or a failing query lands here and gives false with version 0.0.
                installedVersion = 0.0;
                RetVal = false;
            }
            this._DeviceFirmwareVersion = installedVersion;
            return RetVal;
        }

        /// <summary>
        /// Returns false after logging and showing a warning when the installed version is below
        /// ValidVersion. The parse result is not checked, so an unparsable ID counts as 0.0 and
        /// fails against any positive ValidVersion.
        /// </summary>
        public virtual bool CheckInstalledFirmwareVersion()
        {
            bool RetVal = true;
            double installedVersion = 0;

            try
            {
                GetDeviceFirmwareVersion(out installedVersion);
                if (installedVersion < this._ValidVersion)
                {
                    string warning = string.Format("The MeldaVan Firmware Upgrade Wizard has detected an incompatible firmware version.\n" +
                            "{0} must have firmware version {1} or greater installed to be upgradable.\n" +
                            "Installed firmware version = {2}\n", this.DeviceName, this._ValidVersion, installedVersion);
                    AppConfig.LogEntry(warning);
                    MessageBox.Show(warning, "Incompatible firmware version", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppConfig.LogEntry(ex);
                RetVal = false;
            }
            return RetVal;
        }


        /// <summary>
        /// Loads the flash file and compares it with the device. When both versions are 4.0 or
        /// higher, the PCA numbers must match, and from 4.2 the host-board numbers must match too.
        /// Otherwise the user decides. For example, file 4.1 with device 3.9 goes to the Yes/No
        /// prompt.
        /// </summary>
        public virtual bool CheckFirmwareCompatibility(out uint firmwarePCA, out uint devicePCA)
        {
            bool RetVal = true;
            double installedFirmwareVersion = 0;
            devicePCA = 0;
            firmwarePCA = 0;
            try
            {
                App.FlashFile.Load(App.CurrentFileName);
                GetDeviceFirmwareVersion(out installedFirmwareVersion);
                if (App.FlashFile.FirmwareVersion >= 4.0 && installedFirmwareVersion >= 4.0)
                {
                    firmwarePCA = App.FlashFile.PCA;

                    // Writes the device PCA into FlashFile.DevInfo as well as the out parameter,
                    // so later users of FlashFile see the value queried here.
                    App.FlashFile.DevInfo.PCA = devicePCA = GetDevicePCA();

                    if(firmwarePCA == App.FlashFile.DevInfo.PCA)
                    {
                        AppConfig.LogEntry(string.Format("{0}: Firmware PCA-{1} checks with device PCA-{2}",
                            App.CurrentFileName, firmwarePCA, App.FlashFile.DevInfo.PCA));
                        if (installedFirmwareVersion >= 4.2 && App.FlashFile.FirmwareVersion >= 4.2)
                        {
                            App.FlashFile.DevInfo.HostPCA = GetDeviceHostPCA();
                            // A zero on either side skips the host-board comparison, so an
                            // unreported host PCA does not block the upgrade.
                            if (App.FlashFile.DevInfo.HostPCA > 0 && App.FlashFile.HostBoard > 0)
                            {
                                if (App.FlashFile.DevInfo.HostPCA != App.FlashFile.HostBoard)
                                {
                                    // Caught below, logged, and turned into a false result. D6
                                    // pads the numbers, so 1234 prints as 001234.
                                    throw new Exception(String.Format("The flash file is incompatible with the device's HostBoard.\n" +
                                        "The firmare is set to run with the motherboard PCA{0:D6} while the device PCA = {1:D6}", App.FlashFile.HostBoard, App.FlashFile.DevInfo.HostPCA));
                                }

                            }
                        }
                        RetVal = true;
                    }
                    else
                    {
                        throw new Exception(String.Format("{0}: Firmware PCA-{1} not compatible with device PCA-{2}",
                            App.CurrentFileName, firmwarePCA, App.FlashFile.DevInfo.PCA));
                    }

                }
                else
                {
                    // Reached when either version is below 4.0. Here the PCA is never queried, so
                    // both out values stay 0.
                    string notCompatible = string.Format("The upgrade file may not be compatible with the device you are trying to upgrade.\n\n" +
                        "Current installed Firmware is Ver. {1} and upgrade firmware is Ver. {2}\n\n" +
                        "You may download the correct firmware from http://www.vendor.example/softwareupdates\nor contact MeldaVan support by sending an email to " +
                        "\"Software.Support@vendor.example\".\nContinuing with the upgrade may render the device inoperative." +
                        "Are you sure you want to continue with the upgrade?", DeviceName, installedFirmwareVersion, App.FlashFile.FirmwareVersion);
                    AppConfig.LogEntry(notCompatible);
                    if (MessageBox.Show(notCompatible, "Firmware may not compatible with device assembly",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        RetVal = true;
                    }
                    else RetVal = false;
                }

            }
            catch (Exception ex)
            {
                RetVal = false;
                AppConfig.LogEntry(ex);
            }
            return RetVal;
        }

        /// <summary>
        /// Checks if the firmware running on the device is compatible to be updated.
        /// </summary>
        /// <returns>true if firmware can be upgraded</returns>
        public virtual bool CheckDeviceAssembly()
        {
            bool RetVal = false;
            uint firmwareTarget, deviceAssembly;
            // On failure the logged assembly numbers are 0 whenever the check stopped before
            // assigning them, as in the declined-prompt branch.
            RetVal = CheckFirmwareCompatibility(out firmwareTarget, out deviceAssembly);
            if (!RetVal)
            {
                AppConfig.LogEntry(string.Format("The {0} firmware is not compatible with the device assembly you are trying to upgrade.\n\n" +
                    "Firmware target assembly = {1}  Device Assembly = {2}  \n\n" +
                    "You may download the device firmware from http://www.vendor.example/softwareupdates\n" +
                    "or contact MeldaVan support by sending an email to " +
                    "\"Software.Support@vendor.example\".\n", 
                    DeviceName, firmwareTarget, deviceAssembly));
                RetVal = false;
            }
            return RetVal;
        }

        /// <summary>
        /// Adds the hex byte pairs from index to the end of the line, then returns the low byte of
        /// the ones' complement. For example, "0102" sums to 3 and gives ~3 &amp; 0xFF = 0xFC. The
        /// input must be even-length hex.
        /// </summary>
        protected virtual uint CheckSum(string line, int index)
        {
            uint RetVal = 0;
            try
            {
                for (int i = index; i < line.Length; i += 2)
                {
                    uint val = uint.Parse(line.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    RetVal += val;
                }
                RetVal = (~RetVal) & 0xFF;
            }
            catch
            {

            }
            return RetVal;
        }

        /// <summary>
        /// Thread to upgrade MeldaVan device
        /// </summary>
        public virtual void UpgradeDeviceThread()
        {
            string resp, cmd;
            int retries = 0;
            List<SRecord> srecList = null;
            // Only data bytes are added, not addresses, and the uint wraps silently on overflow.
            uint sumOfChecksums = UPGRADE_CHECKSUM_FEED;


            // Cleared so no earlier ID survives; it is set again only when the final identity
            // query succeeds.
            DeviceID = string.Empty;


            try
            {
                int count = 0;
                _UpgradeRunning = true;


                // The literal 64 here matches the multiplier in the setup and closing commands,
                // which send RecordCount * 64.
                App.FlashFile.CreatePagedSRecords(64);
                srecList = App.FlashFile.RecordList;

                if (_UpgradeRunning)
                {
                    // Send the Upgrade setup command
                    // package length does not include checksum packet
                    cmd = string.Format("!#S0{0:X2}{1:X8}{2:X8}00\n", 9, App.FlashFile.StartAddress, App.FlashFile.RecordCount * 64);

                    _Session.Write(cmd);
                    // The device gets a fixed two-second pause, then up to two more seconds to
                    // answer. Any reply without "ERROR" counts as accepted.
                    Thread.Sleep(2000);
                    resp = _Session.ReadLine(2000);
                    if (resp.Contains("ERROR"))
                    {
                        throw new Exception(resp);
                    }
                }

                foreach (var rec in srecList)
                {
                    // Checked before each record so a cleared flag stops the transfer between
                    // records.
                    if (!_UpgradeRunning)
                    {
                        break;
                    }

                    count++;

                    // For example, address 0x8000 with data 01 02 gives body "45000080000102". Its
                    // pair sum is 0xC8, so the checksum is 0x37 and the command is
                    // "!#S34500008000010237\n".
                    cmd = string.Format("{0:X2}{1:X8}", 69, rec.Address);
                    for (int i = 0; i < rec.Data.Length; i++)
                    {
                        byte data = rec.Data[i];
                        cmd += string.Format("{0:X2}", data);
                        sumOfChecksums += data;
                    }


                    // The checksum covers every hex pair of the body, including the leading
                    // two-digit value and the address.
                    uint checksum = CheckSum(cmd, 0);

                    cmd = "!#S3" + cmd + string.Format("{0:X2}\n", checksum);
                    // j is incremented in the test, so the body runs with j = 1, 2 and 3. A third
                    // "ERROR" reply throws, and a non-error reply moves on.
                    for (int j = 0; j++ < UPGRADE_MAX_RETRIES;)
                    {
                        resp = _Session.Query(cmd, 2000);
                        if (!resp.Contains("ERROR"))
                            break;
                        // Counts retransmissions across all records, not per record, so the
                        // progress text shows the running total.
                        retries++;
                        Console.Beep();
                        if (j == UPGRADE_MAX_RETRIES)
                        {
                            throw new Exception(resp);
                        }
                    }

                    // For example, record 25 of 200 gives 12.5. The text shows "(12.5%)" and the
                    // progress value is truncated to 12.
                    float percentCompleted = ((float)count / srecList.Count) * 100;
                    string progressMsg = string.Empty;

                    if (retries > 0)
                    {
                        progressMsg = string.Format("({0:F1}%) {1} Retransmissions", percentCompleted, retries);
                    }
                    else
                    {
                        progressMsg = string.Format("({0:F1}%)", percentCompleted);
                    }

                    _ShowProgress(this, (int)percentCompleted, string.Format("Transferring record {0:d4} of {1:d4}", count, srecList.Count), progressMsg);
                }

                if (_UpgradeRunning)
                {
                    // For example, a starting value of 0x01010101 plus data bytes 01 and 02 gives
                    // 0x01010104, which is sent as FEFEFEFB.
                    cmd = string.Format("!#S9{0:X2}{1:X8}{2:X8}12\n", 9, App.FlashFile.RecordCount * 64, ~sumOfChecksums);
                    resp = _Session.Query(cmd, 2000);
                    if (resp.Contains("ERROR"))
                    {
                        throw new Exception(resp);
                    }

                    // A fixed 100 steps of 35 ms, about 3.5 seconds, tied only to time and not to
                    // any device reply. It stops early if the flag is cleared.
                    for (int i = 0; i < 100; i++)
                    {
                        if (!_UpgradeRunning)
                        {
                            break;
                        }

                        _ShowProgress(this, i, string.Format("Flashing the device. Please wait."), string.Empty);
                        Thread.Sleep(35);
                    }
                }

                if (_UpgradeRunning)
                {
                    // Success requires the reply to contain "Controller" in any letter case. Any
                    // other reply is reported as an error, not an abort.
                    resp = _Session.Query("!*IDN?\n", 1000).Trim();
                    if (resp.IndexOf("Controller", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        DeviceID = resp;
                        AppConfig.LogEntry("Upgrade Complete: " + resp.Trim());
                        _DeviceUpgradeState(this, TaskState.Success, "Upgrade complete!", DeviceID);
                    }
                    else
                    {
                        AppConfig.LogEntry("Upgrade Error: *IDN query: " + resp);
                        _DeviceUpgradeState(this, TaskState.Error, "Upgrade error", "Device did not respond to *IDN? command");
                    }
                }
                else
                {
                    // Reached when the flag was cleared during the transfer or the flashing wait.
                    _DeviceUpgradeState(this, TaskState.Aborted, string.Empty, string.Empty);
                }
            }
            catch (ThreadAbortException ex)
            {
                // Thread.Abort on the upgrade thread is reported as Aborted instead of Error.
                _DeviceUpgradeState(this, TaskState.Aborted, string.Empty, string.Empty);
                AppConfig.LogEntry(ex);
            }
            catch (Exception ex)
            {
                _DeviceUpgradeState(this, TaskState.Error, "Upgrade error", ex.Message);
                AppConfig.LogEntry(ex);
            }
            // Cleared on normal and error exits so UpgradeRunning reads false once the thread
            // finishes.
            _UpgradeRunning = false;
            return;
        }
    }
}
