#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for Modules/Devices that have both Controller slot and Ethernet slot
    /// (e.g. 2301 Module w/ Backplane -or- VCI-Cards Precision Positioner Controller
	/// </summary>
    public class Upgrade2303Controller : UpgradeEtherControllerModule
	{
        /// <summary>
        /// Initializes a new instance of the Upgrade2303Controller class.
        /// </summary>
        public Upgrade2303Controller(UpgradePage owner,
                                    ShowProgressDelegate showProgress,
                                    DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            // The display name and the 115200 baud rate are assigned before OnLoad, so OnLoad runs
            // with this controller's values.
            this.DeviceName = "2301 Precision Controller";
            this._SerialBaudRate = 115200;
            OnLoad();
        }

	}
}
#pragma warning restore 1591
