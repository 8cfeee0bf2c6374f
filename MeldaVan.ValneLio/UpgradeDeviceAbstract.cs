using System;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Base of the upgrade routines; UpgradePage creates one for the flash file's device type.
    /// </summary>
    public abstract partial class UpgradeDevice
    {
        /// <summary>
        /// Opens the session and identifies the device.
        /// </summary>
        public abstract void OnLoad();

        /// <summary>
        /// Stops the upgrade and closes the session.
        /// </summary>
        public abstract void OnUnload();

        /// <summary>
        /// Starts the upgrade.
        /// </summary>
        public abstract void Upgrade();

        /// <summary>
        /// Sends the identity query, _DeviceIDString, and returns the trimmed reply.
        /// </summary>
        public virtual string GetDeviceID()
        {
            return _Session.Query(_DeviceIDString + "\n", 2000).Trim();
        }

        /// <summary>
        /// 0 means the board number is not known.
        /// </summary>
        public virtual uint GetDevicePCA()
        {
            return 0;
        }

        /// <summary>
        /// 0 means the host board number is not known.
        /// </summary>
        public virtual uint GetDeviceHostPCA()
        {
            return 0;
        }

        /// <summary>
        /// Whether the flash file suits the device; the file's header was read when it was chosen.
        /// </summary>
        public virtual bool CheckFlashFile()
        {
            return App.FlashFile != null;
        }
    }
}
