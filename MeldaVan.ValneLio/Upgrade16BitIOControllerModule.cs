#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for Modules/Devices that have both Controller slot and Ethernet slot (e.g. Switch Controller w/16 I/O).
	/// </summary>
	public class Upgrade16BitIOControllerModule : UpgradeEtherControllerModule
	{
        /// <summary>
        /// Initializes a new instance of the Upgrade16BitIOControllerModule class.
        /// </summary>
        public Upgrade16BitIOControllerModule(UpgradePage owner,
                                           ShowProgressDelegate showProgress,
                                           DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            // The display name and the 115200 baud rate are assigned before OnLoad, so OnLoad runs
            // with this controller's values.
            this.DeviceName = "16-Bit IO Controller (ETHER-SWITCH)";
            this._SerialBaudRate = 115200;
            this.OnLoad();
        }

	}
}
#pragma warning restore 1591
