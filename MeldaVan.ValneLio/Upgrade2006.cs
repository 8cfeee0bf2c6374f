/*
 * Sets up the 2006 Precision Azimuth Positioner upgrade module at 115200 baud, then calls OnLoad.
 */
using System;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class Upgrade2006 : UpgradeEtherCommunicationModule
    {
        public Upgrade2006()
        {
            // Building one without arguments always throws; each instance needs the page and both
            // callbacks.
            throw new Exception("Upgrade2006Ether()");
        }
        public Upgrade2006(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2006 Precision Azimuth Positioner";
            _SerialBaudRate = 115200;
            OnLoad();
        }

    }
}
