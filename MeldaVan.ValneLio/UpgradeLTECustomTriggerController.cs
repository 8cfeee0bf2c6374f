/*
 * Adapts the Ether controller module upgrader to one device by setting its name, then calling
 * OnLoad.
 */
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
	public class UpgradeLTECustomTriggerController : UpgradeEtherControllerModule
	{
		public UpgradeLTECustomTriggerController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
			: base(owner, showProgress, doneUpgrading)
		{
			DeviceName = "Signal Gating Module - 01";
			// This runs after DeviceName is set, so OnLoad sees this name.
			OnLoad();
		}
	}
}
