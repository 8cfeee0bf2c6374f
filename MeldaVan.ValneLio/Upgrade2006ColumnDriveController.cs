/*
 * Sets up the 2006 Column Drive Controller upgrade module at 115200 baud, then calls OnLoad.
 */
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class Upgrade2006ColumnDriveController : UpgradeEtherControllerModule
    {
        public Upgrade2006ColumnDriveController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2006 Column Drive Controller";
            _SerialBaudRate = 115200;
            // Runs last, so the name and rate are already set.
            OnLoad();
        }
    }
}
