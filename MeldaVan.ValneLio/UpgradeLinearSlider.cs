using System;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
	public class UpgradeLinearSlider : UpgradeEtherCommunicationModule
	{
		public UpgradeLinearSlider()
		{
			// Only the constructor with owner and delegates may be used; this one always throws.
			throw (new Exception("UpgradeLinearSliderEther()"));
		}

		public UpgradeLinearSlider(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
			: base(owner, showProgress, doneUpgrading)
		{
			// OnLoad runs after the base constructor so that it sees this DeviceName.
			DeviceName = "Linear Slide Positioner";
			OnLoad();
		}
	}
}
