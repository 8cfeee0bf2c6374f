#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;

    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for Modules/Devices that have both Communication slot and Ethernet slot 
    /// (e.g. 2301 Module w/ Backplane -or- AMS-5705 3-Axis Positioner
	/// </summary>
	public class UpgradeAMS5705 : UpgradeEtherCommunicationModule
	{
        /// <summary>
        /// The parameterless constructor always throws. A usable instance needs the owner page and
        /// both delegates.
        /// </summary>
        public UpgradeAMS5705()
        {
            throw new Exception("UpgradeAMS5705()");
        }

		/// <summary>
		/// Initializes a new instance of the UpgradeAMS5705 class.
		/// </summary>
        public UpgradeAMS5705(UpgradePage owner,
                                ShowProgressDelegate showProgress,
                                DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            // The name and the 115200 baud rate are set before OnLoad, so OnLoad runs with this
            // positioner's values.
            this.DeviceName = "AMS-5705 3-Axis Positioner";
            this._SerialBaudRate = 115200;
            this.OnLoad();
		}

	}
}
#pragma warning restore 1591
