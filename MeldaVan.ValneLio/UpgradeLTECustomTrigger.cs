using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
	public class UpgradeLTECustomTrigger : UpgradeEtherCommunicationModule
	{
		public UpgradeLTECustomTrigger(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
			: base(owner, showProgress, doneUpgrading)
		{
			// OnLoad runs after base construction with this DeviceName in place.
			DeviceName = "Signal Gating Module - 01";
			OnLoad();
		}
	}
}
