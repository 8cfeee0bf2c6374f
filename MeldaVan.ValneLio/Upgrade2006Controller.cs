/*
 * Sets up the 2006 Precision Azimuth Controller upgrade module at 115200 baud, then calls OnLoad.
 */
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class Upgrade2006Controller : UpgradeEtherControllerModule
    {
        public Upgrade2006Controller(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2006 Precision Azimuth Controller";
            _SerialBaudRate = 115200;
            // Called after the name and rate are set.
            OnLoad();
        }
    }
}
