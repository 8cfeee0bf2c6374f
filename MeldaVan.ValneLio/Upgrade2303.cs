#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;

    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for Modules/Devices that have both Communication slot and Ethernet slot 
    /// (e.g. 2301 Module w/ Backplane -or- VCI-Cards Precision Positioner
	/// </summary>
	public class Upgrade2303 : UpgradeEtherCommunicationModule
	{
        /// <summary>
        /// The parameterless constructor always throws. A usable instance needs the owner page and
        /// both delegates.
        /// </summary>
        public Upgrade2303()
        {
            throw new Exception("Upgrade2303Ether()");
        }

		/// <summary>
		/// Initializes a new instance of the Upgrade2303 class.
		/// </summary>
        public Upgrade2303(UpgradePage owner,
                                ShowProgressDelegate showProgress,
                                DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            // The name and the 115200 baud rate are set before OnLoad, so OnLoad runs with this
            // positioner's values.
            this.DeviceName = "2301 Precision Positioner";
            this._SerialBaudRate = 115200;
            this.OnLoad();
		}

	}
}
#pragma warning restore 1591
