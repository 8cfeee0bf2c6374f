using System;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
	public class UpgradeLinearSliderController : UpgradeEtherControllerModule
	{
		public UpgradeLinearSliderController()
		{
			// Only the constructor with owner and delegates may be used; this one always throws.
			throw (new Exception("UpgradeLinearSliderController()"));
		}

		public UpgradeLinearSliderController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
			: base(owner, showProgress, doneUpgrading)
		{
			// OnLoad runs after the base constructor so that it sees this DeviceName.
			DeviceName = "Linear Slide Controller";
			OnLoad();
		}
	}
}
