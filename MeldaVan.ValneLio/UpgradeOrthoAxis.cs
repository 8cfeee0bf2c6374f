/*
 * Upgrades an Ortho Axis positioner over a 9600-baud session using 32-byte records. It replaces
 * the version parsing, the PCA compatibility check and the host PCA with its own forms; the
 * upgrade thread itself comes from the base class. The constructor assigns the owner and delegates
 * itself and then runs OnLoad.
 */
using System;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    class UpgradeOrthoAxis : UpgradeEtherCommunicationModule
    {
        #region Construction
        public UpgradeOrthoAxis(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
        {
            this.RECORD_SZ = 32;
            DeviceName = "Ortho Axis Positioner";
            _ShowProgress = showProgress;
            _DeviceUpgradeState = doneUpgrading;
            _UpgradePage = owner;
            _SerialBaudRate = 9600;             // Positioner controller defaults to 9600 baud
            OnLoad();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Reads the version from the text after "SW " if it is present, otherwise from the text
        /// after the last comma. For example, "..., SW 1.23" gives 1.23. A comma at position 0 is
        /// not used. Any exception, such as a null device ID, gives 0 and false. The result is
        /// stored in _DeviceFirmwareVersion even when parsing fails.
        /// </summary>
        public override bool GetDeviceFirmwareVersion(out double installedVersion)
        {
            String str = null;
            installedVersion = 0.0;
            bool ok = false;
            try
            {
                str = GetDeviceID();
                int index = str.IndexOf("SW ");
                if (index >= 0)
                {
                    index += 3; // Skip past "SW "
                    if (double.TryParse(str.Substring(index).Trim(), System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
                        ok = true;
                }
                else
                {
                    // Work from the right side of the string
                    index = str.LastIndexOf(",");
                    if (index > 0)
                    {
                        index++;   // Skip past comma
                        if (double.TryParse(str.Substring(index), System.Globalization.NumberStyles.Float, App.Culture, out installedVersion))
                            ok = true;
                    }
                }
            }
            catch
            {
                installedVersion = 0.0;
                ok = false;
            }
            _DeviceFirmwareVersion = installedVersion;
            return ok;
        }

        /// <summary>
        /// Returns true only when the device PCA equals the flash file's PCA. A mismatch is thrown,
        /// logged and returned as false, and the device PCA is also written to
        /// App.FlashFile.DevInfo.PCA.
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
        /// The positioner reports no host PCA, so the result is always 0.
        /// </summary>
        public override UInt32 GetDeviceHostPCA()
        {
            return 0;
        }
        #endregion
    }
}
