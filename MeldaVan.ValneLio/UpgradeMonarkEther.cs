/*
 * Adapts the Ethernet communication-module upgrade to a positioner. The working constructor sets
 * the device name and runs OnLoad at once; the parameterless one always throws.
 */
using System;
using System.Windows.Controls;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
	internal class UpgradeMonarkEther : UpgradeEtherCommunicationModule
	{
		public UpgradeMonarkEther() : base()
		{
			throw new Exception("UpgradeMonarkEther()");
		}
		
		public UpgradeMonarkEther(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) : base (owner, showProgress, doneUpgrading)
		{
			DeviceName = "Monark Positioner";
			OnLoad();
		}

	}
}
