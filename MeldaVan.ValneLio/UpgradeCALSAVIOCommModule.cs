#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;

    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for Modules/Devices that have Serial port 
	/// (e.g. Ping Server Module or Ethernet Communication Module).
	/// </summary>
	public class UpgradeCALSAVIOCommModule : UpgradeEtherCommunicationModule
	{
        /// <summary>
        /// The parameterless constructor always throws. A usable instance needs the owner page and
        /// both delegates.
        /// </summary>
        public UpgradeCALSAVIOCommModule()
        {
            throw new Exception("UpgradeCALSAVIOCommModule()");
        }

		/// <summary>
		/// Initializes a new instance of the UpgradeCALSAVIOCommModule class.
		/// </summary>
		public UpgradeCALSAVIOCommModule(UpgradePage owner,
                                    ShowProgressDelegate showProgress,
									DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
		{
            // The name and the 115200 baud rate are set before OnLoad, so OnLoad runs with this
            // module's values.
            this.DeviceName = "MeldaVan Power Amplifier";
            this._SerialBaudRate = 115200;
            this.OnLoad();
		}

	}
}
#pragma warning restore 1591
