/*
 * Sets up the Smart 700 800 Controller upgrade module at 115200 baud, then calls OnLoad.
 */
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeSmart700DriveController : UpgradeEtherControllerModule
    {
        public UpgradeSmart700DriveController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Smart 700 800 Controller";
            _SerialBaudRate = 115200;
            // Called only after the name and rate are set.
            OnLoad();
        }
    }
}
