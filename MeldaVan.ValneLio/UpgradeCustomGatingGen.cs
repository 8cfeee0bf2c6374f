#pragma warning disable 1591
namespace MeldaVan.ValneLio
{
	using System;

    using MeldaVan.Eng.TelnoNex;

	/// <summary>
	/// Class for upgrading a Custom Gating Generator Module.
	/// </summary>
	public class UpgradeCustomGatingGen : UpgradeEtherCommunicationModule
	{
		/// <summary>
		/// The parameterless constructor always throws. A usable instance needs the owner page and
		/// both delegates.
		/// </summary>
		public UpgradeCustomGatingGen()
		{
			throw new Exception("UpgradeCustomGatingGen()");
		}

		/// <summary>
		/// Initializes a new instance of the UpgradeCustomGatingGen class.
		/// </summary>
        public UpgradeCustomGatingGen(UpgradePage owner,
                                       ShowProgressDelegate showProgress,
                                       DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            // The name and the 115200 baud rate are set before OnLoad, so OnLoad uses this
            // module's values.
            this.DeviceName = "Signal Gating Module - 01";
            this._SerialBaudRate = 115200;
            this.OnLoad();
		}

	}
}
#pragma warning restore 1591
