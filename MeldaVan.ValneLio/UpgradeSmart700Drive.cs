/*
 * Sets up the Smart 700 800 Positioner upgrade module at 115200 baud, then calls OnLoad.
 */
using System;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeSmart700Drive : UpgradeEtherCommunicationModule
    {
        public UpgradeSmart700Drive()
        {
            // Building one without arguments always throws; every instance needs the page and both
            // callbacks.
            throw new Exception("UpgradeSmart700Drive()");
        }
        public UpgradeSmart700Drive(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Smart 700 800 Positioner";
            _SerialBaudRate = 115200;
            OnLoad();
        }

    }
}
