#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for Modules/Devices that have both Controller slot and Ethernet slot
    /// (e.g. Signal Gating Module Control Module).
	/// </summary>
    public class UpgradeCustomGatingGenController : UpgradeEtherControllerModule
	{
		/// <summary>
		/// Initializes a new instance of the UpgradeCustomGatingGenController class.
		/// </summary>
        public UpgradeCustomGatingGenController(UpgradePage owner,
                                                ShowProgressDelegate showProgress,
                                                DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            // The display name and the 115200 baud rate are assigned before OnLoad, so OnLoad runs
            // with this control module's values.
            this.DeviceName = "Signal Gating Module Control";
            this._SerialBaudRate = 115200;
            OnLoad();
        }

	}
}
#pragma warning restore 1591
