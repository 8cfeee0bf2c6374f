/*
 * Sets up a Ring Positioner upgrade on the communication-module base, with its device name and
 * 115200 baud, and runs OnLoad. The parameterless constructor throws, so the three-argument
 * constructor is required.
 */
using System;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeRingPositioner : UpgradeEtherCommunicationModule
    {
        #region Construction
        public UpgradeRingPositioner() { throw new Exception("Upgrade2006Ether()"); }
        public UpgradeRingPositioner(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
            base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Ring Positioner";
            _SerialBaudRate = 115200;
            OnLoad();
        }
        #endregion
    }
}
