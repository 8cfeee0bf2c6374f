using System;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// State an upgrade routine reports to the upgrade page. The page reacts to Pending,
	/// Confirmed, Okay, Unconfirmed and Aborted; the other names the routines use are aliases of
	/// those values. InProgress changes nothing but the messages.
	/// </summary>
	public enum TaskState
	{
		/// <summary>
		/// Device identified, ready to upgrade.
		/// </summary>
		Pending,
		WAITING = Pending,
		Ready = Pending,
		CanUpgrade = Pending,
		DoUpgrade = Pending,
		UpgradePath = Pending,

		/// <summary>
		/// Upgrade started.
		/// </summary>
		Confirmed,
		EXECUTING = Confirmed,
		Running = Confirmed,
		Started = Confirmed,

		InProgress,

		/// <summary>
		/// Upgrade complete.
		/// </summary>
		Okay,
		Success = Okay,
		COMMAND_COMPLETE = Okay,
		Completed = Okay,
		Done = Okay,
		Finished = Okay,
		IsUpgraded = Okay,
		UpgradeComplete = Okay,

		/// <summary>
		/// Upgrade failed.
		/// </summary>
		Unconfirmed,
		Error = Unconfirmed,
		ERROR = Unconfirmed,
		UpgradeError = Unconfirmed,
		Warning = Unconfirmed,
		Exception = Unconfirmed,

		Aborted,
		ABORTED = Aborted,
		Cancel = Aborted,
		CancelUpgrade = Aborted,
		UserCancel = Aborted,
		NotStarted = Aborted,
		UpToDate = Aborted,
	}
}
