#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;

    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for Modules/Devices that have both Communication slot and Ethernet slot (e.g. Switch Module w/16 I/O).
	/// </summary>
	public class Upgrade16BitIOCommunicationModule : UpgradeEtherCommunicationModule
	{
        /// <summary>
        /// The parameterless constructor always throws. A usable instance needs the owner page and
        /// both delegates.
        /// </summary>
        public Upgrade16BitIOCommunicationModule()
        {
            throw new Exception("Upgrade2006Ether()");
        }

        /// <summary>
        /// Initializes a new instance of the Upgrade16BitIOCommunicationModule class.
        /// </summary>
        public Upgrade16BitIOCommunicationModule(UpgradePage owner,
                                                ShowProgressDelegate showProgress,
                                                DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            // The name and the 115200 baud rate are set before OnLoad, so OnLoad runs with this
            // device's values.
            this.DeviceName = "16-Bit IO Switch (ETHER-SWITCH)";
            this._SerialBaudRate = 115200;
            this.OnLoad();
        }

	}
}
#pragma warning restore 1591
